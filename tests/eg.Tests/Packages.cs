using System.Diagnostics;
using System.IO;
using CPI.DirectoryServices;
using Xunit;

namespace eg.Tests
{
    /// <summary>
    /// Installer packages for the agent: copies of a small PE file, signed through
    /// stubs/signing/sign-package.sh with a certificate this run trusts.
    /// </summary>
    static class Packages
    {
        static readonly string s_keys = TestSettings.NewFolder("keys");

        static string SourceFile
        {
            get { return typeof(DN).Assembly.Location; }
        }

        public static string Signed(string path)
        {
            string script = Path.Combine(StubServer.RepositoryRoot, "stubs", "signing", "sign-package.sh");
            var info = new ProcessStartInfo("sh", string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\"", script, SourceFile, path, s_keys));
            info.UseShellExecute = false;
            using (Process signing = Process.Start(info))
            {
                signing.WaitForExit();
                Assert.Equal(0, signing.ExitCode);
            }
            return path;
        }

        public static string Unsigned(string path)
        {
            File.Copy(SourceFile, path);
            return path;
        }
    }
}
