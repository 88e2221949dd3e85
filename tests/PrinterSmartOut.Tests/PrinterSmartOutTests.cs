/*
 * End-to-end tests of PrinterSmartOut against a local PostgreSQL. The constructor runs before each
 * test, so every test starts from freshly created databases and a seeded outtv table. Most tests
 * run copied builds through AppRun and check them from outside: windows found by xdotool, process
 * ids, file contents and LogException.log. The last test builds the TV form inside the test
 * process and pumps its messages by hand.
 */
using PELBETOR.Gas;
using PELBETOR.Gas.Tests;
using PELBETOR.XForms.HosPrinter.Inputs;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrinterSmartOut.Tests
{
    public class PrinterSmartOutTests
    {
        const string Db = "psotest";
        readonly CommonPg pg;

        public PrinterSmartOutTests()
        {
            // xUnit makes a new class instance for each test, so both databases are dropped and
            // recreated before every test.
            Pg.Recreate(Db, Db + "_app");
            pg = Pg.Connect(Db);
            pg.ExecuteSQL(File.ReadAllText(Path.Combine(CommonVar.PathDirExeRunning, "../../../../../sql/outtv.sql")), v_PGDatabase.MainDb);
            // Unit '02' has two rows and unit '01' has one, so a unit's form must filter out the
            // other unit's rows.
            pg.ExecuteSQL("INSERT INTO public.outtv(mabvbh, quay, stt) VALUES ('01', 'Quầy 1', 15), ('02', 'Quầy 9', 99), ('02', 'Quầy 8', 7);", v_PGDatabase.MainDb);
        }

        [Fact]
        public void Start_OpensOneTvWindow_TitledWithTheVersions()
        {
            using (var app = new AppRun(Db, "02"))
            {
                var process = app.Start();

                // Windows waits up to 30 s for exactly one matching window, then the sleep and
                // second check show it stays single and the process keeps running.
                Assert.Single(AppRun.Windows(app.Title));
                Thread.Sleep(2000);
                Assert.False(process.HasExited);
                Assert.Single(AppRun.Windows(app.Title));

                // the window's form is the one of madonvi.config's unit: its next failed load says so in the log
                pg.ExecuteSQL("DROP TABLE public.outtv;", v_PGDatabase.MainDb);
                // Seven seconds leaves time for at least one reload after the drop, so the failure
                // reaches the log.
                Thread.Sleep(7000);
                // The quoted unit code in the log shows the form loads for the unit written to
                // madonvi.config.
                Assert.Contains("\"02\"", File.ReadAllText(Path.Combine(app.Dir, "LogException.log")));
            }
        }

        [Fact]
        public void SecondStart_ShowsTheMessage_OpensNoWindow_AndEnds()
        {
            using (var app = new AppRun(Db, "01"))
            {
                app.Start();
                Assert.Single(AppRun.Windows(app.Title));

                var second = app.Start();
                // The second instance shows a message window titled "PELBETOR"; Single fails
                // unless there is exactly one.
                var message = AppRun.Windows("PELBETOR").Single();
                // Pressing Return dismisses the message so the second instance can end.
                AppRun.Run("xdotool", "windowfocus --sync " + message + " key Return");

                Assert.True(second.WaitForExit(20000));
                Assert.Single(AppRun.Windows(app.Title));
                // Only the first instance is left running.
                Assert.Single(app.Pids);
            }
        }

        /// <summary>The publishing side: stores the program and a changed copy of its .config for PrinterSmartOut.exe</summary>
        static EModule PublishChangedConfig(AppRun publish)
        {
            var pathConfig = Path.Combine(publish.Dir, "PrinterSmartOut.exe.config");
            // A trailing XML comment changes the file's bytes while keeping it valid XML.
            File.AppendAllText(pathConfig, "<!-- v2 -->");
            var dbApp = new CommonPgDbApp("127.0.0.1", Pg.Port, "postgres", "postgres", Db, publish.PathExe);
            dbApp.SyncDbFile(publish.PathExe);
            // The config's returned EModule carries the noid that the failed-check test unlinks.
            return dbApp.SyncDbFile(pathConfig);
        }

        [Fact]
        public void SelfUpdate_ReplacesTheChangedFile_Restarts_ThenReplacesNothing()
        {
            using (var app = new AppRun(Db, "01"))
            using (var publish = new AppRun(Db, "01"))
            {
                // The published config now differs from the app copy's, so the app's start finds
                // one file to replace.
                PublishChangedConfig(publish);

                var first = app.Start();

                // The first process exits, and a restarted process owns the window, so its pid
                // differs.
                Assert.True(first.WaitForExit(30000));
                Assert.Single(AppRun.Windows(app.Title));
                var pids = app.Pids;
                Assert.DoesNotContain(first.Id, pids);
                Assert.Equal(File.ReadAllText(Path.Combine(publish.Dir, "PrinterSmartOut.exe.config")), File.ReadAllText(Path.Combine(app.Dir, "PrinterSmartOut.exe.config")));
                // Write times taken after the restart let the later check prove that the next
                // update check rewrites nothing and restarts nothing.
                var written = Directory.GetFiles(app.Dir).ToDictionary(x => x, File.GetLastWriteTimeUtc);
                Thread.Sleep(5000);
                Assert.Equal(pids, app.Pids);
                Assert.All(written, x => Assert.Equal(x.Value, File.GetLastWriteTimeUtc(x.Key)));
            }
        }

        [Fact]
        public void FailedUpdateCheck_IsLogged_AndTheProgramGoesOn()
        {
            using (var app = new AppRun(Db, "01"))
            using (var publish = new AppRun(Db, "01"))
            {
                var pathConfig = Path.Combine(app.Dir, "PrinterSmartOut.exe.config");
                var config = File.ReadAllText(pathConfig);
                // Removing the large object leaves a stored file whose contents can't be read, so
                // the update check fails.
                pg.ExecuteSQL("SELECT lo_unlink(" + PublishChangedConfig(publish).noid + ");", v_PGDatabase.AppDb);

                var process = app.Start();
                Assert.Single(AppRun.Windows(app.Title));
                Thread.Sleep(3000);

                Assert.False(process.HasExited);
                Assert.Equal(config, File.ReadAllText(pathConfig));
                Assert.Contains("large object", File.ReadAllText(Path.Combine(app.Dir, "LogException.log")));
            }
        }

        [Fact]
        public void TvForm_ShowsOnlyItsUnitsRows_Reloads_AndKeepsThemWhenALoadFails()
        {
            // The form runs in this process, so it reads the test program's .xml and logs beside
            // it; deleting the old log keeps earlier runs out of the assertion.
            var pathLog = Path.Combine(CommonVar.PathDirExeRunning, "LogException.log");
            File.Delete(pathLog);
            Pg.WriteXml(Path.Combine(CommonVar.PathDirExeRunning, CommonVar.NameExeRunning) + ".xml", Db);
            using (var form = new XFrmOuttv_TVRpt("02"))
            {
                var grid = form.Controls.OfType<DataGridView>().Single();
                string Rows() => string.Join(";", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value));
                void Pump(int seconds)
                {
                    // No message loop runs here, so DoEvents lets the form's timers fire and
                    // repaint.
                    for (var stop = DateTime.Now.AddSeconds(seconds); DateTime.Now < stop; Thread.Sleep(50)) Application.DoEvents();
                }

                form.Show();
                Pump(1);
                // Only unit '02' rows appear, Quầy 8 before Quầy 9.
                Assert.Equal("Quầy 8=7;Quầy 9=99", Rows());
                Assert.True(grid.ReadOnly);

                pg.ExecuteSQL("UPDATE public.outtv SET stt = 100 WHERE quay = 'Quầy 9';", v_PGDatabase.MainDb);
                // Six seconds is enough for the form to reload and show the new counter.
                Pump(6);
                Assert.Equal("Quầy 8=7;Quầy 9=100", Rows());

                pg.ExecuteSQL("DROP TABLE public.outtv;", v_PGDatabase.MainDb);
                Pump(6);
                // After the failed load the grid keeps its last rows, and the log names the
                // missing table.
                Assert.Equal("Quầy 8=7;Quầy 9=100", Rows());
                Assert.Contains("outtv", File.ReadAllText(pathLog));
            }
        }
    }
}
