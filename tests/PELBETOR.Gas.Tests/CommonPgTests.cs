/*
 * Tests CommonPg: connection settings read encrypted from an XML file beside the exe, SQL run on
 * the main, app and a named database, rollback of a failing batch of statements, and large objects
 * on the main and app databases.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PELBETOR.Gas.Tests
{
    public class CommonPgTests
    {
        [Fact]
        public void Settings_AreReadEncryptedFromTheExeXml()
        {
            // Encrypt and Decrypt must round-trip Vietnamese text.
            Assert.Equal("mật khẩu", CommonPg.Decrypt(CommonPg.Encrypt("mật khẩu")));
            var pathExe = Path.Combine(Pg.NewDir(), "App.exe");
            Pg.WriteXml(pathExe + ".xml", "db.local", "5433", "u1", "p'1", "Main");

            var pg = new CommonTblExe(pathExe);

            // DataBase_app is the main database name with _app appended, Main giving Main_app; the
            // quote in the password must come back as written.
            Assert.Equal(new[] { "db.local", "5433", "u1", "p'1", "Main", "Main_app" }, new[] { pg.Server, pg.Port, pg.Username, pg.Password, pg.DataBase, pg.DataBase_app });
            // A missing XML leaves the settings empty rather than throwing.
            Assert.Equal("", new CommonPg(pathExe + ".missing").Server);
        }

        [Fact]
        public void Sql_RunsOnMainAppAndNamedDatabase()
        {
            Pg.Recreate("gaspg", "gaspg_app", "gaspg_other");
            var pg = Pg.Connect("gaspg");
            Assert.True(pg.CheckConnectDb(v_PGDatabase.MainDb));
            Assert.True(pg.CheckConnectNoDb());

            pg.ExecuteSQL("CREATE TABLE t(id int, name text); INSERT INTO t VALUES (1, 'Bệnh viện'), (2, 'Quầy');", v_PGDatabase.MainDb);
            pg.ExecuteSQL("CREATE TABLE t(id int); INSERT INTO t VALUES (7);", v_PGDatabase.AppDb);
            pg.ExecuteSQL("CREATE TABLE t(id int); INSERT INTO t VALUES (9);", "gaspg_other");

            Assert.Equal("Bệnh viện", pg.GetString("SELECT name FROM t WHERE id = 1", v_PGDatabase.MainDb));
            Assert.Equal("7", pg.GetString("SELECT id FROM t", v_PGDatabase.AppDb));
            Assert.Equal("9", pg.GetString("SELECT id FROM t", "gaspg_other"));
            // A query that returns no row gives an empty string.
            Assert.Equal("", pg.GetString("SELECT id FROM t WHERE id = 0", "gaspg_other"));
            var dt = pg.GetDataTable("SELECT id, name FROM t ORDER BY id", v_PGDatabase.MainDb);
            Assert.Equal(new[] { "Bệnh viện", "Quầy" }, dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["name"]));
            Assert.Single(pg.GetDataTable("SELECT * FROM t", "gaspg_other").Rows);

            // Dropped through NoneDb, since PostgreSQL refuses to drop the database a session is
            // connected to.
            pg.ExecuteSQL("DROP DATABASE gaspg_other", v_PGDatabase.NoneDb);
            Assert.False(pg.CheckConnectDb("gaspg_other"));

            // Mono.Security.dll beside the loaded Npgsql.dll is read and loaded once, not at each query or CommonPg
            var pathMonoSecurity = Path.Combine(Path.GetTempPath(), "PELBETOR", "LoadNpgsql", "Mono.Security.dll");
            // Mono.Security.dll is taken from the runtime's folder, next to the assembly of
            // object, overwriting any earlier copy.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "Mono.Security.dll"), pathMonoSecurity, true);
            try
            {
                pg = Pg.Connect("gaspg");
                var countAssembly = AppDomain.CurrentDomain.GetAssemblies().Length;
                Assert.Equal("7", Pg.Connect("gaspg").GetString("SELECT id FROM t", v_PGDatabase.AppDb));
                // An unchanged assembly count after a new connection and query shows that nothing
                // more was loaded.
                Assert.Equal(countAssembly, AppDomain.CurrentDomain.GetAssemblies().Length);
            }
            finally
            {
                File.Delete(pathMonoSecurity);
            }
        }

        [Fact]
        public void ExecuteSql_FailingStatement_ThrowsAndLeavesNothingBehind()
        {
            Pg.Recreate("gaspg");
            var pg = Pg.Connect("gaspg");
            pg.ExecuteSQL("CREATE TABLE t(id int);", v_PGDatabase.MainDb);

            // The first INSERT succeeds before the second fails; the count of 0 below shows the
            // whole batch was rolled back.
            Assert.ThrowsAny<Exception>(() => pg.ExecuteSQL("INSERT INTO t VALUES (1); INSERT INTO missing VALUES (2);", v_PGDatabase.MainDb));

            Assert.Equal("0", pg.GetString("SELECT count(*) FROM t", v_PGDatabase.MainDb));
            Assert.ThrowsAny<Exception>(() => pg.GetString("SELECT * FROM missing", v_PGDatabase.MainDb));
            // gaspg_none was not created here, and the check must give false rather than throw.
            Assert.False(Pg.Connect("gaspg_none").CheckConnectDb(v_PGDatabase.MainDb));
        }

        [Fact]
        public void LargeObject_SaveGetDelete_OnMainAndAppDb()
        {
            Pg.Recreate("gaslo", "gaslo_app");
            var pg = Pg.Connect("gaslo");
            // 450 KB spans many rows of pg_largeobject, which stores a large object in chunks of 2
            // KB by default.
            var bytes = Pg.Bytes(450 * 1024, 1);

            var noid = pg.SaveLargeObject(bytes, v_PGDatabase.MainDb, "");
            var noidApp = pg.SaveLargeObjectAppDb(bytes.Take(1000).ToArray());

            Assert.Equal(bytes, pg.GetLargeObject(noid, v_PGDatabase.MainDb, ""));
            Assert.Equal(bytes.Take(1000), pg.GetLargeObjectAppDb(noidApp));
            pg.DeleteLargeObject(noid, v_PGDatabase.MainDb, "");
            pg.DeleteLargeObjectAppDb(noidApp);
            // Deletion must remove the large objects themselves, leaving no metadata rows in
            // either database.
            Assert.Equal("0", pg.GetString("SELECT count(*) FROM pg_largeobject_metadata", v_PGDatabase.MainDb));
            Assert.Equal("0", pg.GetString("SELECT count(*) FROM pg_largeobject_metadata", v_PGDatabase.AppDb));
            // Reading a deleted large object must throw.
            Assert.ThrowsAny<Exception>(() => pg.GetLargeObject(noid, v_PGDatabase.MainDb, ""));
        }
    }
}
