using PELBETOR.Gas;
using PELBETOR.Gas.Tests;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace PrinterSmartOut.Tests
{
    /// <summary>
    /// A copy of the built program, run with mono as a user runs it, on the test's X display
    /// </summary>
    sealed class AppRun : IDisposable
    {
        static readonly string PathBuilt = Path.GetFullPath(Path.Combine(CommonVar.PathDirExeRunning, "../../../../../src/PrinterSmartOut/bin/Debug/net48"));
        public readonly string Dir = Path.Combine(Pg.NewDir(), "app");
        public string PathExe => Path.Combine(Dir, "PrinterSmartOut.exe");

        public AppRun(string db, string mabvbh)
        {
            foreach (var path in Directory.GetFiles(PathBuilt, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the build folder, sub-folders included.
                var pathCopy = Dir + path.Substring(PathBuilt.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(pathCopy));
                File.Copy(path, pathCopy);
            }
            // Written after the copy, so these replace any settings that came from the build.
            Pg.WriteXml(PathExe + ".xml", db);
            File.WriteAllText(Path.Combine(Dir, "madonvi.config"), mabvbh + "\n");
        }

        /// <summary>
        /// The path is quoted so that a temp folder with spaces still runs.
        /// </summary>
        public Process Start() => Process.Start(new ProcessStartInfo("mono", "\"" + PathExe + "\"") { UseShellExecute = false });

        public static string Run(string file, string args)
        {
            var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read before WaitForExit, so a full pipe cannot block the child while we
            // wait.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>The ids of the windows with that name, once there are count of them (or after seconds)</summary>
        public static string[] Windows(string name, int count = 1, int seconds = 30)
        {
            var ids = new string[0];
            // Polls every 300 ms. At the timeout it gives whatever it found, which may be fewer or
            // more than count.
            for (var stop = DateTime.Now.AddSeconds(seconds); DateTime.Now < stop && ids.Length != count; Thread.Sleep(300))
                ids = Run("xdotool", "search --name .").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(id => Run("xdotool", "getwindowname " + id).TrimEnd('\n') == name).ToArray();
            return ids;
        }

        /// <summary>The processes that run this copy (after a restart, others than the one started)</summary>
        public int[] Pids => Run("pgrep", "-f \"" + PathExe + "$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();

        /// <summary>The TV window's title: the form's, with the program's and the form's versions</summary>
        public string Title => $"Màn hình gọi số [v.{Version("PrinterSmartOut.exe")}]/[v.{Version("PELBETOR.XForms.dll")}]";

        string Version(string name) => System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(Dir, name)).Version.ToString();

        /// <summary>
        /// Kills every process of this copy, including ones the program started again itself.
        /// </summary>
        public void Dispose() => Run("pkill", "-f \"" + PathExe + "$\"");
    }
}
