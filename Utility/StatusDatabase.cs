using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace Utility
{
    /// <summary>
    /// The SQLite file that keeps which server calendar, event and contact belongs to which Outlook folder or item.
    /// </summary>
    public static class StatusDatabase
    {
        /// <summary>
        /// The open connection (initDbConnection), used by the status classes.
        /// </summary>
        public static SqliteConnection connection;

        private const string sSchema =
            "CREATE TABLE IF NOT EXISTS CalendarStatus (" +
            "nCalendarStatusDbID INTEGER PRIMARY KEY AUTOINCREMENT, sM2KCalendarID TEXT, nType INTEGER, " +
            "sRDOEntryID TEXT, sDisplayNameAtOutlook TEXT);" +
            "CREATE TABLE IF NOT EXISTS EventStatus (" +
            "nEventStatusDbID INTEGER PRIMARY KEY AUTOINCREMENT, nCalendarStatusDbID INTEGER, sICalUID TEXT, " +
            "sRDOEntryID TEXT, nLastModified INTEGER);" +
            "CREATE TABLE IF NOT EXISTS ContactStatus (" +
            "nContactStatusDbID INTEGER PRIMARY KEY AUTOINCREMENT, sAdbID TEXT, sM2KContactID TEXT, " +
            "sRDOEntryID TEXT, nLastModified INTEGER, nRDOLastModified INTEGER);";

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string sPath);

        static StatusDatabase()
        {
            // On Windows the package copies e_sqlite3.dll only to runtimes\win-x86|win-x64\native\, where
            // .NET Framework does not look: the process's own bitness is loaded first, and the provider's
            // import of "e_sqlite3" then reuses that module.
            string sNative = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", Environment.Is64BitProcess ? "win-x64" : "win-x86", "native", "e_sqlite3.dll");
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && File.Exists(sNative))
            {
                LoadLibrary(sNative);
            }
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        }

        /// <summary>
        /// Creates the file (when missing) with its tables.
        /// </summary>
        public static bool CreateDatabase(string path)
        {
            try
            {
                string sDir = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(sDir);
                using (SqliteConnection conn = open(path))
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sSchema;
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Create database {0} failed: {1}", path, e.ToString());
                return false;
            }
        }

        public static void initDbConnection(string path)
        {
            closeDbConnection();
            connection = open(path);
        }

        public static void closeDbConnection()
        {
            if (connection == null) { return; }
            connection.Dispose();
            connection = null;
        }

        /// <summary>
        /// A command on the open connection with its parameters (@p0, @p1, ... in order).
        /// </summary>
        public static SqliteCommand command(string sql, params object[] args)
        {
            if (connection == null) { throw new InvalidOperationException("Status database is not open"); }
            SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>
        /// Runs an insert and gives the new row's id.
        /// </summary>
        public static int insert(string sql, params object[] args)
        {
            using (SqliteCommand cmd = command(sql + "; SELECT last_insert_rowid();", args))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public static void execute(string sql, params object[] args)
        {
            using (SqliteCommand cmd = command(sql, args))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static SqliteConnection open(string path)
        {
            // No pooling: closing releases the file, so the migration can delete it.
            SqliteConnection conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            }.ToString());
            conn.Open();
            return conn;
        }
    }
}
