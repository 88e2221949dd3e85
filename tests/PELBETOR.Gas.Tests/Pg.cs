/*
 * Helpers that point the tests at a local PostgreSQL server and at throwaway files. Connect opens
 * a CommonPg connection to a named database, Recreate resets databases through the "postgres"
 * database, and WriteXml writes the encrypted connection settings a program reads from its .xml.
 * NewDir and Bytes give fresh temp folders and repeatable byte data. The assembly attribute runs
 * tests one at a time, so a test's drop and re-create of the shared databases never overlaps
 * another test's.
 */
using PELBETOR.Gas;
using System;
using System.IO;
using System.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PELBETOR.Gas.Tests
{
    /// <summary>
    /// The server that scripts/pg-start.sh starts (127.0.0.1, PGPORT or 5432, user postgres, trust)
    /// </summary>
    static class Pg
    {
        /// <summary>
        /// When PGPORT is unset, the port is "5432".
        /// </summary>
        public static string Port => Environment.GetEnvironmentVariable("PGPORT") ?? "5432";

        public static CommonPg Connect(string db) => new CommonPg("127.0.0.1", Port, "postgres", "postgres", db);

        /// <summary>Drops and creates the databases, through the no-database connection</summary>
        public static void Recreate(params string[] dbs)
        {
            var pg = Connect("postgres");
            foreach (var db in dbs)
            {
                // IF EXISTS lets the first run succeed when the database is not there yet; names
                // go into the SQL unquoted, so they must be plain identifiers.
                pg.ExecuteSQL("DROP DATABASE IF EXISTS " + db, v_PGDatabase.NoneDb);
                pg.ExecuteSQL("CREATE DATABASE " + db, v_PGDatabase.NoneDb);
            }
        }

        /// <summary>Writes the encrypted entries that CommonPg reads from a program's .xml</summary>
        public static void WriteXml(string path, string server, string port, string user, string password, string db)
        {
            // Names and values alternate, so entry i takes indexes 2i and 2i+1; for example, i = 1
            // gives "Port" with the port value.
            var entries = new[] { "Server", server, "Port", port, "UserName", user, "Password", password, "DataBase", db };
            File.WriteAllLines(path, new[] { "<settings>" }
                .Concat(Enumerable.Range(0, 5).Select(i => $"  <entry name=\"{entries[2 * i]}\">{CommonPg.Encrypt(entries[2 * i + 1])}</entry>"))
                .Concat(new[] { "</settings>" }));
        }

        public static void WriteXml(string path, string db) => WriteXml(path, "127.0.0.1", Port, "postgres", "postgres", db);

        public static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "pelbetor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static byte[] Bytes(int length, int seed)
        {
            var bytes = new byte[length];
            // A fixed seed gives the same bytes on each call with that seed and length.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }
    }
}
