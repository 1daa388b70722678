/*
 * Runs one installer request that either restores a SQL Server database from a backup file or
 * backs one up to a file, using SMO. DoJob reads the action, timeout and names from the request
 * XML, resolving variables against the client request, and dispatches to RestoreDatabase or
 * BackupDatabase. Those two log their failures and return false instead of throwing. Restore first
 * forces the database into single-user mode through SetSingleUser and runs on that same
 * connection. Both operations relay SMO progress events into the progress text through
 * UpdateMessageText.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Installer.InstallerUtil;
using System.Threading;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace Installer.InstallRequests
{
    public class BackupRestoreDatabaseRequest : Request
    {
        #region Constructors

        public BackupRestoreDatabaseRequest(XElement xmlRequest, XElement clientRequest, int sequenceId)
            : base(xmlRequest, clientRequest, sequenceId)
        {
        }

        #endregion

        #region Execute
        /// <summary>
        /// SetSingleUser replaces the db-name token with the bracket-quoted database name. ROLLBACK
        /// IMMEDIATE rolls back and disconnects other sessions instead of waiting for them.
        /// </summary>
        private const string SingleUserCmd = @"alter database db-name set SINGLE_USER WITH ROLLBACK IMMEDIATE";
        private const string MultiUserCmd = @"alter database db-name  set MULTI_USER WITH ROLLBACK IMMEDIATE";
        /// <summary>
        /// The outcome is reported only through the return element, as cancelled, failed with a
        /// message, or successful; nothing is thrown to the caller.
        /// </summary>
        public override void DoJob()
        {
            // The request's cultures are set on the running thread, so the timeout parse below and
            // the localized strings use them.
            Thread.CurrentThread.CurrentCulture = Culture;
            Thread.CurrentThread.CurrentUICulture = UiCulture;

            // init return value
            InitReturnElement();

            // check if cancelled
            if (IsCanceled)
            {
                SetReturnElementCancelled(LocalizationString.GetGeneralString("RequestCancelled"));
                return;
            }

            // A missing request element makes Element return null, and the .Value access then
            // throws. That and any other exception end in the catch below, which reports the full
            // exception text.
            try
            {
                string connectionString = GetGlobalProperty("globalConnectionString", "");
                string action = RequestElement.Element("action").Value;
                // The value becomes the SMO statement timeout, in seconds.
                int sqlTimeout = Convert.ToInt32(RequestElement.Element("sqlTimeout").Value, CultureInfo.CurrentUICulture);
                XmlVariableLookup variableLookup = new XmlVariableLookup(ClientRequestElement);
                string dbName = variableLookup.ResolveVariable(RequestElement.Element("dbName").Value);
                // Any action other than restore, compared without case, is treated as a backup:
                // RESTORE restores, while backup or an unknown word both back up.
                if (action.ToLowerInvariant().Equals("restore"))
                {
                    string backupFile = variableLookup.ResolveVariable(RequestElement.Element("backupFile").Value);
                    string logicalDataFileName = variableLookup.ResolveVariable(RequestElement.Element("logicalDataFileName").Value);
                    string physicalDataFileName = variableLookup.ResolveVariable(RequestElement.Element("physicalDataFileName").Value);
                    string logicalLogFileName = variableLookup.ResolveVariable(RequestElement.Element("logicalLogFileName").Value);
                    string physicalLogFileName = variableLookup.ResolveVariable(RequestElement.Element("physicalLogFileName").Value);
                    if (!RestoreDatabase(dbName, backupFile, logicalDataFileName, physicalDataFileName, logicalLogFileName, physicalLogFileName, connectionString, sqlTimeout))
                    {
                        SetReturnElementFail(string.Format(LocalizationString.GetGeneralString("Unabletorestoredatabase"), dbName));
                        return;
                    }
                }
                else
                {
                    // The parent folder of the target file is created before BackupDatabase runs.
                    // DirectoryName is null only for a root path, which skips this step.
                    string destinationPath = variableLookup.ResolveVariable(RequestElement.Element("destinationPath").Value);
                    var destinationPathFile = new FileInfo(destinationPath);
                    if (destinationPathFile.DirectoryName != null)
                    {
                        var destinationPathDirectory = new DirectoryInfo(destinationPathFile.DirectoryName);
                        if (!destinationPathDirectory.Exists)
                        {
                            destinationPathDirectory.Create();
                        }
                    }
                    if (!BackupDatabase(dbName, destinationPath, connectionString, sqlTimeout))
                    {
                        SetReturnElementFail(string.Format(LocalizationString.GetGeneralString("Unabletobackupdatabase"), dbName));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                SetReturnElementFail( ex.ToString()); 
                return;
            }
            // A cancel requested while the database work ran is reported as cancelled, even though
            // the restore or backup has already finished.
            if (IsCanceled)
            {
                SetReturnElementCancelled(LocalizationString.GetGeneralString("RequestCancelled"));
                return;
            }
            else
                SetReturnElementSuccessful( LocalizationString.GetGeneralString("Success"));
        }
        #endregion

        #region Restore database file to database
        private  bool RestoreDatabase(string dbName, string backupFile, string logicalDataFileName, string physicalDataFileName, string logicalLogFileName, string physicalLogFileName, string connectionString, int sqlTimeout)
        {
            SqlConnection singleUserConnection = null;
            try
            {

                BackupDeviceItem restore_device = new BackupDeviceItem(backupFile,DeviceType.File);
                // SetSingleUser hands back its still-open connection. The restore runs on that
                // same connection, so this session keeps the single-user slot and no other session
                // can get in between the ALTER and the RESTORE.
                singleUserConnection = SetSingleUser(dbName, true , connectionString);
                Server svr = new Server(new ServerConnection(singleUserConnection));
                svr.ConnectionContext.StatementTimeout = sqlTimeout; 

                Restore res = new Restore();
                res.Action = RestoreActionType.Database;
                res.Database = dbName;
                res.Devices.Add(restore_device);

                // Each RelocateFile maps one logical file named inside the backup to a new
                // physical path, so the data and log files are written where the request says.
                RelocateFile datarf = new RelocateFile();
                datarf.LogicalFileName = logicalDataFileName;

                datarf.PhysicalFileName = physicalDataFileName;

                res.RelocateFiles.Add(datarf);

                RelocateFile logrf = new RelocateFile();

                logrf.LogicalFileName = logicalLogFileName;

                logrf.PhysicalFileName = physicalLogFileName;

                res.RelocateFiles.Add(logrf);

                // ReplaceDatabase lets the restore overwrite an existing database of the same
                // name.
                res.ReplaceDatabase = true;

                UpdateMessageText(0 + "% " + LocalizationString.GetGeneralString("Completed"));

                // relay percent complete and completed notifications
                res.PercentCompleteNotification = 1;

                // With PercentCompleteNotification at 1, PercentComplete fires at each percent.
                // The handlers are attached before the blocking SqlRestore call, so every event
                // reaches UpdateMessageText.
                res.PercentComplete += Restore_PercentComplete;
                res.Complete += Restore_Complete;
                res.SqlRestore(svr);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "BackupRestoreDatabaseRequest.RestoreDatabase encountered a problem");
                return false;
            }
            finally
            {
                // Disposing ends the session that held single-user mode, on success and on failure
                // alike.
                singleUserConnection?.Dispose();
            }
            return true;
        }
        #endregion

        #region Backup database in file
        /// <summary>
        /// When the target file already exists, this returns true without contacting the server.
        /// The file is kept and the skip is only logged, so DoJob reports success.
        /// </summary>
        private bool BackupDatabase(string dbName, string destinationPath, string connectionString, int sqlTimeout)
        {
            ServerConnection svrConnection = null;
            try
            {
                if (File.Exists(destinationPath))
                {
                    GlobalLog.LogError("BackupRestoreDatabaseRequest.BackupDatabase could not back up to file '{0}' because it already exists. Delete the file if you wish to perform a backup of this database.", destinationPath);
                    return true; 
                }

                svrConnection = new ServerConnection(new SqlConnection(connectionString));
                Server svr = new Server(svrConnection);
                svr.ConnectionContext.StatementTimeout = sqlTimeout;

                Backup bkp = new Backup();

                bkp.Action = BackupActionType.Database;

                bkp.Database = dbName;
                BackupDeviceItem destination = new BackupDeviceItem(destinationPath, DeviceType.File);
                bkp.Devices.Add(destination);

                UpdateMessageText(0 + "% " + LocalizationString.GetGeneralString("Completed"));

                // relay percent complete and completed notifications
                bkp.PercentCompleteNotification = 1;
                // Progress arrives at each percent during SqlBackup, and Complete then forces
                // 100%.
                bkp.PercentComplete += Backup_PercentComplete;
                bkp.Complete += Backup_Complete;

                bkp.SqlBackup(svr);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "BackupRestoreDatabaseRequest.BackupDatabase encountered a problem");                
                return false;
            }
            finally
            {
                svrConnection?.Disconnect();
            }
            return true;
        }
        #endregion

        #region Set/un set single user
        /// <summary>
        /// On success the caller receives the open connection and must dispose it, since the mode
        /// change belongs to that session. On failure the connection is disposed here and the
        /// exception is rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Too difficult to refactor at this time.")]
        private SqlConnection SetSingleUser(string dbName, bool singleUser, string connectionString)
        {
            // Closing brackets are doubled and the name is wrapped in brackets so it stays one
            // identifier: a]b becomes [a]]b], and null becomes [].
            string quotedDbName = "[" + (dbName ?? string.Empty).Replace("]", "]]") + "]";
            string lcCmd = singleUser == true ? SingleUserCmd.Replace("db-name", quotedDbName) : MultiUserCmd.Replace("db-name", quotedDbName);
            SqlConnection connection = new SqlConnection(connectionString);
            using (SqlCommand command = new SqlCommand(lcCmd, connection))
            {
                try
                {
                    command.Connection.Open();
                    command.ExecuteNonQuery();
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
            }
            return connection;
        }

        #endregion

        #region Call back event handlers
        /// <summary>
        /// Complete always reports 100%, whatever the last PercentComplete value was.
        /// </summary>
        void Backup_Complete(object sender, ServerMessageEventArgs e)
        {
            UpdateMessageText(100 + "% " + LocalizationString.GetGeneralString("Completed"));
        }
        void Backup_PercentComplete(object sender, PercentCompleteEventArgs e)
        {
            UpdateMessageText(e.Percent + "% " + LocalizationString.GetGeneralString("Completed"));
        }
        void Restore_Complete(object sender, ServerMessageEventArgs e)
        {
            UpdateMessageText(100 + "% " + LocalizationString.GetGeneralString("Completed"));
        }
        void Restore_PercentComplete(object sender, PercentCompleteEventArgs e)
        {
            UpdateMessageText(e.Percent + "% " + LocalizationString.GetGeneralString("Completed"));
        }
        /// <summary>
        /// Empty messages are dropped. Every non-empty one fires the change event, even when the
        /// text is unchanged.
        /// </summary>
        private void UpdateMessageText(string newMessage)
        {
            if (!string.IsNullOrEmpty(newMessage))
            {
                ProgressInfoText = newMessage;
                FireProgressInfoTextChangedEvent();
            }
        }
        #endregion
    }
}
