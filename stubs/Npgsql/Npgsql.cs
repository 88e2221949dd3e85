// Stand-in for Npgsql 2.x, which no package registry serves any more: an assembly named Npgsql with
// only the types and members that PELBETOR.Gas.CommonPg calls by reflection, each handing on to the
// real Npgsql 4.1.3.1 (extern alias "real"). It translates the 2.x connection string keys and the
// 2.x large-object API (NpgsqlTypes.LargeObjectManager / LargeObject) onto Npgsql 4.1.
extern alias real;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Npgsql
{
    public class NpgsqlConnection
    {
        internal readonly real::Npgsql.NpgsqlConnection Real;

        public NpgsqlConnection(string connectionString)
        {
            Real = new real::Npgsql.NpgsqlConnection(ToRealConnectionString(connectionString));
        }

        /// <summary>Drops the 2.x keys that 4.1 refuses or reads otherwise; SSL=true becomes SSL Mode=Prefer.</summary>
        static string ToRealConnectionString(string connectionString)
        {
            var parts = new List<string>();
            foreach (var part in (connectionString ?? "").Split(';').Where(x => x.Contains("=")))
            {
                var key = part.Substring(0, part.IndexOf('=')).Trim();
                var value = part.Substring(part.IndexOf('=') + 1).Trim();
                if (key.Equals("Preload Reader", StringComparison.OrdinalIgnoreCase) || key.Equals("encoding", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.Equals("SSL", StringComparison.OrdinalIgnoreCase))
                {
                    if (value.Equals("true", StringComparison.OrdinalIgnoreCase)) parts.Add("SSL Mode=Prefer;Trust Server Certificate=true");
                    continue;
                }
                parts.Add(key + "=" + value);
            }
            return string.Join(";", parts);
        }

        public void Open() { Real.Open(); }

        public void Close() { Real.Close(); }

        public NpgsqlTransaction BeginTransaction() { return new NpgsqlTransaction(Real.BeginTransaction()); }
    }

    public class NpgsqlTransaction
    {
        internal readonly real::Npgsql.NpgsqlTransaction Real;

        internal NpgsqlTransaction(real::Npgsql.NpgsqlTransaction transaction) { Real = transaction; }

        public void Commit() { Real.Commit(); }

        public void Rollback() { Real.Rollback(); }
    }

    public class NpgsqlCommand
    {
        internal readonly real::Npgsql.NpgsqlCommand Real;
        NpgsqlTransaction transaction;

        public NpgsqlCommand(string cmdText, NpgsqlConnection connection)
        {
            Real = new real::Npgsql.NpgsqlCommand(cmdText, connection.Real);
        }

        public NpgsqlTransaction Transaction
        {
            get => transaction;
            set { transaction = value; Real.Transaction = value?.Real; }
        }

        public int ExecuteNonQuery() { return Real.ExecuteNonQuery(); }

        public object ExecuteScalar() { return Real.ExecuteScalar(); }
    }

    public class NpgsqlDataAdapter
    {
        readonly real::Npgsql.NpgsqlDataAdapter Real;

        public NpgsqlDataAdapter() { Real = new real::Npgsql.NpgsqlDataAdapter(); }

        public NpgsqlDataAdapter(NpgsqlCommand selectCommand) { Real = new real::Npgsql.NpgsqlDataAdapter(selectCommand.Real); }

        public int Fill(DataTable dataTable) { return Real.Fill(dataTable); }
    }
}

namespace NpgsqlTypes
{
    using Npgsql;

    public class LargeObjectManager
    {
        public static readonly int READWRITE = 0x00060000;

        readonly real::Npgsql.NpgsqlLargeObjectManager Real;

        public LargeObjectManager(NpgsqlConnection connection)
        {
            Real = new real::Npgsql.NpgsqlLargeObjectManager(connection.Real);
        }

        /// <summary>
        /// The mode argument is ignored here, while Npgsql 2.x passes it to the server's lo_creat.
        /// </summary>
        public int Create(int mode) { return (int)Real.Create(); }

        /// <summary>
        /// The mode argument is ignored and the object is always opened read-write, while Npgsql
        /// 2.x opens it with the mode given.
        /// </summary>
        public LargeObject Open(int oid, int mode) { return new LargeObject(Real.OpenReadWrite((uint)oid)); }

        public void Delete(int oid) { Real.Unlink((uint)oid); }
    }

    public class LargeObject
    {
        readonly real::Npgsql.NpgsqlLargeObjectStream Real;

        internal LargeObject(real::Npgsql.NpgsqlLargeObjectStream stream) { Real = stream; }

        public int Size() { return (int)Real.Length; }

        /// <summary>As in 2.x: reads at most len bytes, never past the end of buf.</summary>
        public int Read(byte[] buf, int off, int len) { return Real.Read(buf, off, Math.Min(len, buf.Length - off)); }

        public void Write(byte[] buf) { Real.Write(buf, 0, buf.Length); }

        public void Close() { Real.Close(); }
    }
}
