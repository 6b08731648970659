using System.Drawing;
using System.Windows.Forms;
using eg.gui.Properties;

namespace eg.gui
{
    /// <summary>
    /// A row of five stars for the feedback score. Hovering lights the stars up to the pointer; a
    /// click sets the score and unlocks the notes and Submit button of the owning dialog.
    /// </summary>
    internal class StarPanel : Panel
    {
        private const int STAR_COUNT = 5;
        private const int STAR_SIZE = 40;

        private readonly FeedbackDialog m_dialog;
        private readonly PictureBox[] m_starBoxes = new PictureBox[STAR_COUNT];

        /// <summary>
        /// The chosen score, 1 to 5; 0 until a star is clicked.
        /// </summary>
        public int score { get; private set; }

        public StarPanel(FeedbackDialog dialog)
        {
            m_dialog = dialog;
            Size = new Size(STAR_COUNT * STAR_SIZE, STAR_SIZE);
            for (int i = 0; i < STAR_COUNT; i++)
            {
                int value = i + 1;
                PictureBox star = new PictureBox();
                star.Size = new Size(STAR_SIZE, STAR_SIZE);
                star.Location = new Point(i * STAR_SIZE, 0);
                star.SizeMode = PictureBoxSizeMode.CenterImage;
                star.MouseEnter += (sender, e) => ShowStars(value, Resources.LightGrayStar);
                star.MouseLeave += (sender, e) => ShowStars(score, Resources.GreenStar);
                star.Click += (sender, e) => SetScore(value);
                m_starBoxes[i] = star;
                Controls.Add(star);
            }
            ShowStars(0, null);
        }

        /// <summary>
        /// Puts the score back to 0 and every star to unlit.
        /// </summary>
        public void clearSelection()
        {
            score = 0;
            ShowStars(0, null);
        }

        private void SetScore(int value)
        {
            score = value;
            ShowStars(score, Resources.GreenStar);
            m_dialog.EnableControls();
        }

        /// <summary>
        /// The first count stars show the lit image, the others the unlit gray star.
        /// </summary>
        private void ShowStars(int count, Image lit)
        {
            for (int i = 0; i < STAR_COUNT; i++)
            {
                m_starBoxes[i].Image = i < count ? lit : Resources.GrayStar;
            }
        }
    }
}
