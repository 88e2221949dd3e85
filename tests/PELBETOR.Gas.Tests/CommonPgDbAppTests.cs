/*
 * Tests CommonPgDbApp, which stores files of a program in the app database as large objects. The
 * constructor gives each test a real assembly under the name PrinterSmartOut.exe, so the stored
 * exe has a file version. The tests count rows of pg_largeobject_metadata, where PostgreSQL keeps
 * one row per large object, to see that the old content of a replaced file is removed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace PELBETOR.Gas.Tests
{
    public class CommonPgDbAppTests
    {
        readonly string dir = Pg.NewDir();
        readonly string pathExe;

        public CommonPgDbAppTests()
        {
            Pg.Recreate("gasapp", "gasapp_app");
            pathExe = Path.Combine(dir, "PrinterSmartOut.exe");
            File.Copy(typeof(CommonPg).Assembly.Location, pathExe);
        }

        CommonPgDbApp NewDbApp() => new CommonPgDbApp("127.0.0.1", Pg.Port, "postgres", "postgres", "gasapp", pathExe);

        string WriteFile(string name, int length, int seed)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, Pg.Bytes(length, seed));
            return path;
        }

        string LargeObjectCount(CommonPgDbApp app) => app.GetString("SELECT count(*) FROM pg_largeobject_metadata", v_PGDatabase.AppDb);

        [Fact]
        public void SyncDbFile_StoresFiles_AndReplacesAChangedOne()
        {
            var app = NewDbApp();
            // Creating the object is expected to have set up module_buffer in the app database.
            Assert.Equal("module_buffer", app.GetString("SELECT table_name FROM information_schema.tables WHERE table_name = 'module_buffer'", v_PGDatabase.AppDb));
            var pathDll = WriteFile("a.dll", 300 * 1024, 1);

            var exe = app.SyncDbFile(pathExe);
            var dll = app.SyncDbFile(pathDll);

            Assert.Equal(new[] { "PrinterSmartOut.exe", "a.dll" }, app.ListFile.Select(x => x.name));
            Assert.Equal(File.ReadAllBytes(pathDll), app.GetLargeObjectAppDb((int)dll.noid));
            Assert.Equal("PrinterSmartOut", exe.module);
            // Syncing an unchanged file gives back the stored noid rather than storing a new copy.
            Assert.Equal(dll.noid, app.SyncDbFile(pathDll).noid);
            Assert.Equal(dll.noid, app.FindFile("a.dll", CommonMethod.GetMD5Checksum(pathDll)).noid);
            Assert.Null(app.FindFile("a.dll", "0"));

            WriteFile("a.dll", 1000, 2);
            var changed = app.SyncDbFile(pathDll);

            // After a.dll changes it gets a new noid, and the count of 2, the exe plus the new
            // a.dll, shows that the old content was deleted.
            Assert.NotEqual(dll.noid, changed.noid);
            Assert.Equal(CommonMethod.GetMD5Checksum(pathDll), app.ListFile.Single(x => x.name == "a.dll").md5checksum);
            Assert.Equal("2", LargeObjectCount(app));
            // A missing file gives null rather than throwing.
            Assert.Null(app.SyncDbFile(Path.Combine(dir, "missing.dll")));
        }

        [Fact]
        public void AddBufferSingleFile_KeepsOneVersionPerFile()
        {
            var app = NewDbApp();
            var path = WriteFile("single.txt", 5000, 3);

            var first = app.AddBufferSingleFile(path);
            Assert.Equal(first.noid, app.AddBufferSingleFile(path).noid);
            Assert.Equal(first.noid, app.FindFileSingleFile("single.txt").noid);

            WriteFile("single.txt", 10, 4);
            var second = app.AddBufferSingleFile(path);

            Assert.NotEqual(first.noid, second.noid);
            // The lookup by name ignores case, so SINGLE.TXT finds single.txt.
            Assert.Equal(second.md5checksum, app.FindFileSingleFile("SINGLE.TXT").md5checksum);
            // One large object after two versions: the first was removed when the second was
            // stored.
            Assert.Equal("1", LargeObjectCount(app));
            Assert.Null(app.FindFileSingleFile("other.txt"));
        }

        [Fact]
        public void ResetVertionModule_VersionsRemovesAndSyncsModule()
        {
            var app = NewDbApp();
            app.SyncDbFile(pathExe);
            app.SyncDbFile(WriteFile("a.dll", 100, 5));
            app.SyncDbFile(WriteFile("b.txt", 100, 6));
            var culture = CultureInfo.CurrentCulture;
            // a Vietnamese regional format writes decimals with a comma
            CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
            try
            {
                // A null list keeps all three synced files, giving three module rows.
                app.ResetVertionModule(null);
                Assert.Equal("3", app.GetString("SELECT count(*) FROM public.module", v_PGDatabase.AppDb));
                // A module row old.dll with noid 0 has no file behind it; the asserts below expect
                // it gone after the second reset.
                app.ExecuteSQL("INSERT INTO public.module(name, run, noid) VALUES ('old.dll', 'PrinterSmartOut.exe', 0);", v_PGDatabase.AppDb);
                // without the main exe's file version, its stored assembly gives it
                app.ExecuteSQL("UPDATE public.module_buffer SET content = regexp_replace(content, '\"version_file\":\"[^\"]*\"', '\"version_file\":\"\"', 'g');", v_PGDatabase.AppDb);

                // B.TXT matches b.txt despite case: the asserts expect b.txt dropped from
                // ListFile, its large object deleted, leaving 2, and every remaining row carrying
                // the exe's file version.
                app.ResetVertionModule(new List<string> { "B.TXT" });
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            var version = CommonMethod.GetVersionStringFile(pathExe);
            Assert.NotEqual("", version);
            Assert.All(app.ListFile, x => Assert.Equal(version, x.version));
            Assert.Equal(new[] { "PrinterSmartOut.exe", "a.dll" }, app.ListFile.Select(x => x.name));
            Assert.Equal("2", LargeObjectCount(app));
            var rows = app.GetDataTable("SELECT name, version FROM public.module", v_PGDatabase.AppDb).Rows.Cast<System.Data.DataRow>();
            Assert.Equal(new[] { "PrinterSmartOut.exe|" + version, "a.dll|" + version }, rows.Select(r => r["name"] + "|" + r["version"]).OrderBy(x => x, System.StringComparer.Ordinal));
        }
    }
}
