/*
 * Runs SQL against a SQL Server through one connection string. Each public call opens its own
 * connection through OpenConnection, switches to the named database, runs one or more commands
 * with the shared timeout and disposes everything before returning. The connection string and
 * timeout are the only state, so they must be set before the calls they should affect. Errors
 * reach the caller, except in createFolderOnServer, which logs them and returns false.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// Runs the installer's queries against SQL Server. A database records its version in the
    /// table dbo.DatabaseVersion (DatabaseVersion.sql beside this file).
    /// </summary>
    public class ConfigureSQL
    {
        private string connectionString;
        /// <summary>
        /// Seconds copied into each SqlCommand's CommandTimeout; 0 lets a command wait without
        /// limit.
        /// </summary>
        private int sqlTimeout = 30;

        /// <summary>
        /// Until a connection string is given, the one GlobalPropertyStore published is used.
        /// </summary>
        public ConfigureSQL()
        {
            connectionString = AppDomain.CurrentDomain.GetData("PM_INST_GLOBAL_CONNECTION_STRING") as string;
        }

        public void SetConnectionString(string newConnectionString)
        {
            connectionString = newConnectionString;
        }

        public void setSQLTimeout(int seconds)
        {
            sqlTimeout = seconds;
        }

        /// <summary>
        /// Runs the query in the database and returns the first column of the first row.
        /// </summary>
        public long executeBigIntQuery(string query, string dbName)
        {
            using (SqlConnection conn = OpenConnection(dbName))
            using (SqlCommand command = new SqlCommand(query, conn))
            {
                command.CommandTimeout = sqlTimeout;
                // A query that returns no rows gives null, which Convert.ToInt64 turns into 0; a
                // NULL value arrives as DBNull and throws instead.
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A database without a recorded version counts as older than any expected version.
        /// </summary>
        public bool IsCurrentVersionLessThanExpected(string dbName, double expectedVersion)
        {
            using (SqlConnection conn = OpenConnection(dbName))
            using (SqlCommand command = new SqlCommand(
                "IF OBJECT_ID(N'dbo.DatabaseVersion', N'U') IS NOT NULL SELECT MAX(Version) FROM dbo.DatabaseVersion", conn))
            {
                command.CommandTimeout = sqlTimeout;
                // The IF guard returns no result set when the table is absent, so ExecuteScalar
                // gives null; an empty table gives a NULL MAX, which is DBNull. Both count as
                // older.
                object version = command.ExecuteScalar();
                if (version == null || version == DBNull.Value)
                    return true;
                // E.g. a recorded 2.5 against an expected 3.0 gives true; 3.0 against 3.0 gives
                // false.
                return Convert.ToDouble(version, CultureInfo.InvariantCulture) < expectedVersion;
            }
        }

        public bool createFolderOnServer(string path)
        {
            try
            {
                // xp_create_subdir creates the folder on the SQL Server machine, so the path is
                // read from that server's side; any failure, including opening the connection, is
                // logged and turned into false.
                using (SqlConnection conn = OpenConnection("master"))
                using (SqlCommand command = new SqlCommand("master.dbo.xp_create_subdir", conn))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandTimeout = sqlTimeout;
                    command.Parameters.AddWithValue("@path", path);
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "ConfigureSQL.createFolderOnServer could not create {0}", path);
                return false;
            }
        }

        public bool databaseExists(string dbName)
        {
            using (SqlConnection conn = OpenConnection("master"))
            using (SqlCommand command = new SqlCommand("SELECT DB_ID(@name)", conn))
            {
                command.CommandTimeout = sqlTimeout;
                command.Parameters.AddWithValue("@name", dbName);
                object id = command.ExecuteScalar();
                // DB_ID gives NULL for an unknown name, and that arrives as DBNull.
                return id != null && id != DBNull.Value;
            }
        }

        /// <summary>
        /// Runs a script in the database, batch by batch; batches are split at lines holding only GO.
        /// </summary>
        public void executeScript(string script, string dbName)
        {
            using (SqlConnection conn = OpenConnection(dbName))
            {
                // Multiline makes ^ and $ match at each line, and IgnoreCase also splits at go or
                // Go, while GO inside a longer line is left alone. E.g. "CREATE TABLE t(a int)", a
                // GO line, "INSERT t VALUES(1)" and a final GO line give two batches plus an empty
                // tail.
                foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0)
                        continue;
                    using (SqlCommand command = new SqlCommand(batch, conn))
                    {
                        command.CommandTimeout = sqlTimeout;
                        // Batches run in order on one connection with no transaction here, so a
                        // failing batch throws and stops the rest while earlier batches keep their
                        // effects.
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        private SqlConnection OpenConnection(string dbName)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
                conn.ChangeDatabase(dbName);
                return conn;
            }
            catch
            {
                // When Open or ChangeDatabase fails, the connection is disposed before the
                // exception is rethrown; on success the caller owns the connection and must
                // dispose it.
                conn.Dispose();
                throw;
            }
        }
    }
}
