/*
 * When EGInquirer.UseIMDSOnly is set and no EG is available, this logs and exits; otherwise it
 * shows the tray icon, starts GuiManager's polling, and runs a message loop.
 */
using System;
using System.Windows.Forms;
using NLog;

namespace eg.gui
{
    static class GuiLauncher
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.SetCompatibleTextRenderingDefault(true);

            Logger logger = LogManager.GetLogger("GUIEventLogger");
            EGInquirer inquirer = new EGInquirer();
            if (EGInquirer.UseIMDSOnly && !inquirer.IsEGAvailable())
            {
                logger.Info("Not an EG instance, quitting");
                return;
            }

            using (var manager = new GuiManager(inquirer))
            {
                manager.Start();
                // Blocks until the application exits; the using block then stops the poll timer.
                Application.Run();
            }
        }
    }
}
