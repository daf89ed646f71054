/*
 * Runs every SQL statement of the access-control code against one SQLite database, opening a new
 * connection for each call and disposing it when the call ends. Query, Execute and Scalar all take
 * the same lock, so calls from several threads run one at a time. Each call binds its arguments by
 * position to @p0, @p1 and so on after converting them with ToDb. The first connection after
 * start-up, or after ConnectionString is set, first runs schema.sql against the database,
 * including one that already exists.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

[assembly: InternalsVisibleTo("AccessTrackControlManager.Tests")]

namespace AccessLogic
{
    /// <summary>
    /// Does all the SQL of AccessLogic on the SQLite file named by the connection string "AccessTrack".
    /// Arguments are bound as @p0, @p1, …; dates travel as TEXT yyyy-MM-dd HH:mm:ss and flags as 0/1.
    /// On its first use in a process it runs schema.sql (found beside the binaries).
    /// </summary>
    internal static class DataBase
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        private static readonly object _lock = new object();
        private static string _connectionString;
        private static bool _schemaDone;

        public static string ConnectionString
        {
            get
            {
                if (_connectionString == null)
                {
                    ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["AccessTrack"];
                    // Without an "AccessTrack" entry in the configuration, the file accesstrack.db
                    // is used.
                    _connectionString = cs != null ? cs.ConnectionString : "Data Source=accesstrack.db";
                }
                return _connectionString;
            }
            // Clearing _schemaDone makes the next connection run schema.sql on the newly named
            // database.
            set { lock (_lock) { _connectionString = value; _schemaDone = false; } }
        }

        public static DataTable Query(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (SqliteConnection con = Open())
                using (SqliteCommand cmd = Command(con, sql, args))
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    // The reader is copied fully into a DataTable before the connection is
                    // disposed, so callers can use the table afterwards.
                    return ToTable(reader);
                }
            }
        }

        public static int Execute(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (SqliteConnection con = Open())
                using (SqliteCommand cmd = Command(con, sql, args))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (SqliteConnection con = Open())
                using (SqliteCommand cmd = Command(con, sql, args))
                {
                    object value = cmd.ExecuteScalar();
                    // A SQL NULL becomes null, as does a query that returns no row, so callers
                    // such as Users and Rm_GetString only test for null.
                    return value == DBNull.Value ? null : value;
                }
            }
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        private static SqliteConnection Open()
        {
            if (!_schemaDone)
                SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());
            SqliteConnection con = new SqliteConnection(ConnectionString);
            con.Open();
            if (!_schemaDone)
            {
                string schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql");
                try
                {
                    using (SqliteCommand cmd = new SqliteCommand(File.ReadAllText(schema), con))
                        cmd.ExecuteNonQuery();
                }
                catch
                {
                    // If the schema fails, the connection is closed and the error is passed on.
                    // _schemaDone stays false, so the next call tries the schema again.
                    con.Dispose();
                    throw;
                }
                _schemaDone = true;
            }
            return con;
        }

        private static SqliteCommand Command(SqliteConnection con, string sql, object[] args)
        {
            SqliteCommand cmd = new SqliteCommand(sql, con);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, ToDb(args[i]));
            return cmd;
        }

        private static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is DateTime) return ((DateTime)value).ToString(DateFormat);
            // Flags become 1 or 0 to match comparisons such as enable = 1. Enums are stored by
            // name, so ParkingLotsStates.State.FULL is written as "FULL".
            if (value is bool) return (bool)value ? 1 : 0;
            if (value is Enum) return value.ToString();
            return value;
        }

        // Columns are typed after the first value found in them (long, double, string or byte[]).
        private static DataTable ToTable(SqliteDataReader reader)
        {
            DataTable table = new DataTable();
            List<object[]> rows = new List<object[]>();
            Type[] types = new Type[reader.FieldCount];
            // Rows are buffered first because a column's type is only known once a non-null value
            // in it has been read.
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                for (int i = 0; i < values.Length; i++)
                    if (types[i] == null && values[i] != DBNull.Value) types[i] = values[i].GetType();
                rows.Add(values);
            }
            for (int i = 0; i < reader.FieldCount; i++)
                table.Columns.Add(reader.GetName(i), types[i] ?? typeof(string));
            foreach (object[] values in rows)
                table.Rows.Add(values);
            return table;
        }
    }
}
