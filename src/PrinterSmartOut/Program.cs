/*
 * Starts a full-screen WinForms output display. After default form setup, it either takes the
 * active-user start path or builds an XFrmOuttv_TVRpt form for a unit code read from
 * madonvi.config (default "01"). It then passes the form to ClsCustom.StartCustom and shows it
 * borderless and maximized, on a non-primary screen when one exists.
 */
using PELBETOR.Common;
using System;
using System.IO;
using System.Linq;
using PELBETOR.Gas;
using PELBETOR.UpdaterNet;
using PELBETOR.XForms.HosPrinter.Inputs;
using System.Windows.Forms;

namespace PELBETOR.PrinterSmartOut
{
    internal static class Program
    {
        /// <summary>
        ///The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            CommonSystem.SetDefaultWindowForms();

            // When this check returns true, the output form is never created.
            if (CommonSystem.RunCheckActiveUser())
            {
                RunStartActiveUser();
                return;
            }

            RunSubMain();
        }

        private static void RunStartActiveUser()
        {
            ClsCustom.StartActiveUser(CommonSystem.mabvbh);
        }

        private static void RunSubMain()
        {
            var mabvbh = "01";

            var pathConfig = Path.Combine(CommonVar.PathDirExeRunning, "madonvi.config");
            if (File.Exists(pathConfig))
            {
                // The whole file text is used as the code, including any trailing newline or
                // spaces.
                mabvbh = File.ReadAllText(pathConfig);

            }

            var frmOut = new XFrmOuttv_TVRpt(mabvbh);

            frmOut.Text += $" [v.{CommonVar.VersionExeRunning}]/[v.{frmOut.GetType().Assembly.GetName().Version}]";

            ClsCustom.StartCustom(CommonSystem.mabvbh, false, frmOut, 5, true);
            var screens = Screen.AllScreens;
            if (screens != null && screens.Any())
            {
                // Only the first non-primary screen is used; with a single monitor the form keeps
                // its default position.
                var s = Screen.AllScreens.Where(screen => screen.Primary == false);
                if (s != null && s.Any())
                {
                    frmOut.Location = s.First().WorkingArea.Location;
                    var bounds = s.First().Bounds;
                    // Bounds cover the whole screen, replacing the working-area location set
                    // above.
                    frmOut.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                    frmOut.StartPosition = FormStartPosition.Manual;
                }
            }
            frmOut.FormBorderStyle = FormBorderStyle.None;
            frmOut.WindowState = FormWindowState.Maximized;
            frmOut.ShowInTaskbar = false;
            // Blocks until the form closes.
            Application.Run(frmOut);
        }
    }
}
