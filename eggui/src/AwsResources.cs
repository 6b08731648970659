/*
 * Supplies shared UI colors and cached pixel-sized fonts built from two embedded font byte arrays,
 * one for regular and one for bold. GetFont picks the bold or regular cache and collection by
 * style. InnerGetFont returns the cached Font for that size or builds one through CreateFont and
 * stores it. CreateFont loads the bytes into the style's PrivateFontCollection, registers them
 * with GDI, and probes the new Font. Calls to GetFont are serialized, so the shared caches are
 * only touched under one lock.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;


namespace eg.gui
{
    internal class AwsResources
    {
        /// <summary>
        /// The last argument receives the number of fonts GDI installed from the memory block.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, [In] ref uint pcFonts);

        public static class AmazonColors
        {
            public static readonly Color Black = Color.FromArgb(34, 34, 34);
            public static readonly Color Gray = Color.FromArgb(51, 51, 51);
            public static readonly Color GrayBackground = Color.FromArgb(68, 68, 68);
            public static readonly Color MediumGray = Color.FromArgb(110, 110, 110);
            public static readonly Color GrayForeground = Color.FromArgb(132, 132, 132);
            public static readonly Color LightGray = Color.FromArgb(220, 220, 220);

            public static readonly Color Green = Color.FromArgb(0, 178, 0);
            public static readonly Color Red = Color.FromArgb(255, 77, 77);
            public static readonly Color Yellow = Color.FromArgb(255, 191, 0);
        }

        public static class AmazonFonts
        {
            private static bool m_initialized;
            private static Dictionary<int,Font> m_awsRegular;
            private static Dictionary<int,Font> m_awsBold;

            private static PrivateFontCollection m_pfcRegular;
            private static PrivateFontCollection m_pfcBold;

            /// <summary>
            /// A static constructor runs once per type, so the flag check always passes; it only
            /// creates the empty caches and font collections.
            /// </summary>
            static AmazonFonts()
            {
                m_initialized = false;

                if (!m_initialized)
                {
                    m_awsRegular = new Dictionary<int, Font>();
                    m_awsBold = new Dictionary<int, Font>();
                    m_pfcRegular = new PrivateFontCollection();
                    m_pfcBold = new PrivateFontCollection();
                    
                    m_initialized = true;
                }
            }

            /// <summary>
            /// On a static method this locks on the type, so concurrent callers cannot both miss
            /// the cache and add the same size twice.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public static Font GetFont(FontStyle style, int size)
            {
                Font font;
                switch (style)
                {
                    case FontStyle.Bold:
                        font = InnerGetFont(m_awsBold, size, m_pfcBold, Properties.Resources.AmazonEmber_Bd);
                        break;
                    case FontStyle.Regular:
                    // FontStyle is a flags enum, so a combination such as Bold | Italic is not
                    // equal to Bold and gets the regular face.
                    default:
                        font = InnerGetFont(m_awsRegular, size, m_pfcRegular, Properties.Resources.AmazonEmber_Rg);
                        break;
                }
                if (font == null)
                {
                    Console.WriteLine("Null Font retrieved");
                }
                return font;
            }

            private static Font InnerGetFont(Dictionary<int,Font> fontGallery, int size, PrivateFontCollection pfc, byte[] fontData)
            {
                // The cache is keyed by size alone, so GetFont(FontStyle.Bold, 12) called twice
                // returns the same Font instance to both callers.
                if (fontGallery.ContainsKey(size))
                    return fontGallery[size];

                Font font = CreateFont(pfc, fontData, size);
                fontGallery.Add( size, font );

                return font;
            }

            private static Font CreateFont(PrivateFontCollection pfc, byte[] fontData, int size)
            {
                // pass font to the system
                uint dummy = 0;
                // The bytes are copied to unmanaged memory because both AddMemoryFont and
                // AddFontMemResourceEx take a pointer rather than a managed array.
                IntPtr pFont = Marshal.AllocCoTaskMem(fontData.Length);
                Marshal.Copy(fontData, 0, pFont, fontData.Length);
                pfc.AddMemoryFont(pFont, fontData.Length);
                AddFontMemResourceEx(pFont, (uint) fontData.Length, IntPtr.Zero, ref dummy);
            
                // The size is taken in pixels, not points, so a size of 12 gives a 12-pixel em.
                Font font = new Font(pfc.Families[0], size, GraphicsUnit.Pixel);
                try
                {
                    // The measured height is discarded; the call only tests whether this font can
                    // be measured.
                    font.GetHeight();
                }
                catch (ArgumentException)
                {
                    // libgdiplus (Mono) cannot measure a family of a private collection; the
                    // installed family of the same name, if any, stands in for it.
                    font = new Font(font.Name, size, GraphicsUnit.Pixel);
                }
                return font;
            }
            
        }
    }
}
