/*
 * Upgrades a database by running a SQL script file batch by batch, and reports progress from two
 * row-count queries. DoJob reads the script location, database, target version, timeout and poll
 * interval from the request element. It runs the script only when the database's current version
 * is below the target; otherwise it reports success without running anything. RunScriptFromFile
 * loads the file and passes its text to RunQuery, which starts each batch asynchronously and polls
 * until HandleCallback sets the shared opComplete flag. Progress is the destination count as a
 * percentage of the source count, and the remaining time is extrapolated from the time elapsed
 * since timerStart.
 */
#define CODE_ANALYSIS
using System;
using System.Xml.Linq;
using System.Threading;
using System.Globalization;
using System.IO;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using Installer.InstallTools;
using Installer.InstallerUtil;

namespace Installer.InstallRequests
{
    /// <summary>
    /// Runs the database upgrade script and reports its progress by comparing row counts.
    /// </summary>
    public class ConfigureDBUpgradeRequest : Request
    {
        /// <summary>
        /// Used for the version check and for the progress queries, which run while the script
        /// executes on the separate connection held in conn.
        /// </summary>
        private ConfigureSQL configureSql;
        private string sqlScriptPath;
        private string sqlScriptFile;
        private string dbName;
        private string connectionString;
        /// <summary>
        /// Passed to each batch's CommandTimeout, which counts in seconds, and also to
        /// configureSql.
        /// </summary>
        private int sqlTimeout;
        /// <summary>
        /// Denominator for the progress percentage. It is read once before the script starts and
        /// then refreshed on every poll, so a changing source count moves the percentage.
        /// </summary>
        private long sourceRowCount;
        /// <summary>
        /// Both progress queries are run against dbName and read as a single bigint count; progress
        /// is the destination count over the source count.
        /// </summary>
        private string progressQueryDest;
        private string progressQuerySource;
        /// <summary>
        /// Pause between polls, passed to Thread.Sleep, so it is in milliseconds.
        /// </summary>
        private int updateInterval;
        /// <summary>
        /// Set once before the first batch and never reset per batch, so time estimates use the
        /// time elapsed across the whole script.
        /// </summary>
        private long timerStart;
        /// <summary>
        /// Written by HandleCallback on the callback thread and read by the polling loop in
        /// RunQuery; it is reset to false before each batch starts.
        /// </summary>
        private bool opComplete;
        /// <summary>
        /// Set by HandleCallback when a batch fails; the polling loop then ends the script.
        /// </summary>
        private bool opFailed;
        /// <summary>
        /// Opened at the start of RunQuery and closed in its finally block on every exit path.
        /// </summary>
        private SqlConnection conn;

        /// <summary>
        /// Only the helper is created here; DoJob gives it the connection string and timeout before
        /// its first use.
        /// </summary>
        public ConfigureDBUpgradeRequest(XElement xmlRequest, XElement clientRequest, int sequenceId)
            : base(xmlRequest, clientRequest, sequenceId)
        {
            configureSql = new ConfigureSQL();
        }

        public override void DoJob()
        {
            // Need to do this for multi-thread use
            Thread.CurrentThread.CurrentCulture = this.Culture;
            Thread.CurrentThread.CurrentUICulture = this.UiCulture;

            this.InitReturnElement();

            if (this.IsCanceled)
            {
                this.SetReturnElementCancelled(LocalizationString.GetGeneralString("RequestCancelled"));
                return;
            }

            // A total of 100 lets every later progress value act directly as a percentage.
            TotalNumberOfProgressSteps = 100;
            FireProgressTotalChangeEvent();
            UpdateMessageText(LocalizationString.GetGeneralString("PrepareUpgrade"));

            try
            {
                // Element returns null for a missing child, so .Value throws; the catch below
                // reports that as a failure with the full exception text.
                progressQuerySource = RequestElement.Element("progressQuerySource").Value;
                progressQueryDest = RequestElement.Element("progressQueryDest").Value;
                sqlScriptPath = RequestElement.Element("sqlScriptPath").Value;
                sqlScriptFile = RequestElement.Element("sqlScriptFile").Value;
                dbName = RequestElement.Element("dbName").Value;
                double resolvedInVersion = Convert.ToDouble(RequestElement.Element("resolvedInVersion").Value, CultureInfo.InvariantCulture);
                // The timeout and interval are parsed with the culture set on this thread, while
                // the version above uses the invariant culture, so a value such as 6.5 reads the
                // same in every culture.
                sqlTimeout = Convert.ToInt32(RequestElement.Element("sqlTimeout").Value);
                updateInterval = Convert.ToInt32(RequestElement.Element("updateInterval").Value);

                connectionString = GetGlobalProperty("globalConnectionString", "");
                string globalSRCDIR = GetGlobalProperty("globalSRCDIR", "");
                // Replaces a token with the source folder. For example, "@globalSRCDIR/@Scripts"
                // with a source folder of "D:\Setup\" becomes "D:\Setup\Scripts".
                sqlScriptPath = sqlScriptPath.Replace("@globalSRCDIR/@", globalSRCDIR);

                configureSql.SetConnectionString(connectionString);
                configureSql.setSQLTimeout(sqlTimeout);

                // When the version is not lower, nothing is run and control falls through to the
                // success result.
                if (configureSql.IsCurrentVersionLessThanExpected(dbName, resolvedInVersion))
                {
                    // Baseline source count taken before the script starts, so the first poll
                    // already has a denominator.
                    sourceRowCount = configureSql.executeBigIntQuery(progressQuerySource, dbName);
                    TotalNumberOfProgressSteps = 100;
                    FireProgressTotalChangeEvent();
                    timerStart = DateTime.Now.Ticks;

                    if (!RunScriptFromFile())
                    {
                        // RunQuery also returns false when a cancellation stops it between
                        // batches, so cancellation is checked first and reported as a cancellation
                        // rather than as a script problem.
                        if (this.IsCanceled)
                        {
                            this.SetReturnElementCancelled(LocalizationString.GetGeneralString("RequestCancelled"));
                            return;
                        }
                        SetReturnElementFail(LocalizationString.GetGeneralString("ProblemRunningScript"), RequestElement);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                SetReturnElementFail(ex.ToString(), null);
                return;
            }

            // A cancellation may arrive after the last batch has finished, so it is checked again
            // before success is reported.
            if (this.IsCanceled)
            {
                this.SetReturnElementCancelled(LocalizationString.GetGeneralString("RequestCancelled"));
                return;
            }

            SetReturnElementSuccessful(LocalizationString.GetGeneralString("Success"), null);
            // Forces the bar to 100 even when the last poll reported less, or when no script ran.
            UpdateProgress(100);
        }

        /// <summary>
        /// Increments the progress step by one, or sets it to the given value.
        /// </summary>
        private void UpdateProgress(int val = 1)
        {
            // A value of 1 increments rather than sets the step. If the step is 5 and the
            // percentage rounds to 1 because the source count grew, the step becomes 6, not 1.
            if (val == 1)
            {
                CurrentProgressStep++;
            }
            else
            {
                CurrentProgressStep = val;
            }

            FireProgressChangeEvent();
        }

        /// <summary>
        /// Shows a new progress message when it is not empty.
        /// </summary>
        private void UpdateMessageText(string newMessage)
        {
            // Null or empty text is ignored, so the current message stays on screen.
            if (!string.IsNullOrEmpty(newMessage))
            {
                ProgressInfoText = newMessage;
                FireProgressInfoTextChangedEvent();
            }
        }

        /// <summary>
        /// Reads the upgrade script and runs it.
        /// </summary>
        public bool RunScriptFromFile()
        {
            try
            {
                string scriptFile = Path.Combine(sqlScriptPath, sqlScriptFile);
                // A missing file skips the read and returns false without logging anything.
                if (new FileInfo(scriptFile).Exists)
                {
                    // The whole script is read into memory before it is split into batches.
                    StreamReader reader = new StreamReader(scriptFile);
                    string script = reader.ReadToEnd();
                    reader.Close();
                    return RunQuery(script);
                }
            }
            catch (Exception ex)
            {
                // Read errors are logged and turned into a false result, which DoJob reports as a
                // script problem.
                GlobalLog.LogError(ex, "ConfigureDBUpgradeRequest.RunScriptFromFile encountered a problem.");
            }
            return false;
        }

        /// <summary>
        /// Runs each batch of the script asynchronously while polling the row counts to report progress.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Too difficult to refactor at this time.")]
        public bool RunQuery(string sqlQuery)
        {
            string statement;
            char[] lineBreaks = new char[] { '\r', '\n' };
            try
            {
                // The text is appended directly, so the global connection string must already end
                // with a semicolon. BeginExecuteNonQuery needs this asynchronous setting on this
                // connection.
                conn = new SqlConnection(connectionString + "Asynchronous Processing=true");
                conn.Open();
                // Statements in the script that name no database run against dbName.
                conn.ChangeDatabase(dbName);

                SqlCommand command = null;
                // Splits on GO separators. "A\r\nGO\r\nB\r\n" becomes "A\r\n" and "B\r\n", which
                // the trim below reduces to "A" and "B".
                foreach (string batch in sqlQuery.Split(new string[] { "GO\r\n", "GO ", "GO\t" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    statement = batch.Trim(lineBreaks);
                    // A piece that is only "GO", such as a final GO with no line break after it,
                    // or that is empty after trimming, is skipped without running anything.
                    if (statement != "GO" && statement != string.Empty)
                    {
                        command = new SqlCommand(statement, conn);
                        command.CommandTimeout = sqlTimeout;
                        // Both flags are reset before the batch starts, so a previous batch's
                        // completion cannot end this batch's polling loop early.
                        opComplete = false;
                        opFailed = false;
                        // The command is passed as the async state so that HandleCallback can call
                        // EndExecuteNonQuery on it.
                        command.BeginExecuteNonQuery(new AsyncCallback(HandleCallback), command);

                        double percentComplete = 0d;
                        long destRowCount = 0L;
                        // Reset for each batch, so the first non-zero destination count in every
                        // batch triggers an update.
                        long lastDestRowCount = 0L;
                        // The loop waits until HandleCallback sets opComplete, whether the batch
                        // succeeded or failed; a failed batch then ends the script below.
                        while (!opComplete)
                        {
                            // The sleep comes before the first poll, so even a batch that finishes
                            // at once holds the loop for one interval.
                            Thread.Sleep(updateInterval);
                            destRowCount = configureSql.executeBigIntQuery(progressQueryDest, dbName);
                            long currentSourceRowCount = configureSql.executeBigIntQuery(progressQuerySource, dbName);
                            // The source count is refreshed on every poll, and the newest value is
                            // used as the denominator.
                            if (currentSourceRowCount != sourceRowCount)
                            {
                                sourceRowCount = currentSourceRowCount;
                            }

                            // Progress and text change only when the destination count has moved
                            // since the last poll.
                            if (lastDestRowCount != destRowCount)
                            {
                                lastDestRowCount = destRowCount;
                                // Both counts must be positive; this keeps the division below and
                                // the per-row time estimate from dividing by zero.
                                if (destRowCount > 0L && sourceRowCount > 0L)
                                {
                                    double sourceCount = sourceRowCount;
                                    // Example: a destination count of 1000 and a source count of
                                    // 5000 give 20, so the step is set to 20.
                                    percentComplete = destRowCount / sourceCount * 100d;
                                    UpdateProgress(Convert.ToInt32(percentComplete));

                                    // Estimate the remaining time from the average time per row so far
                                    long remainingRows = sourceRowCount - destRowCount;
                                    // Integer division truncates the ticks per row before the
                                    // multiplication. With 100,000,000 ticks (10 s) elapsed, 1000
                                    // rows done and 4000 left, this gives 100,000 × 4000 =
                                    // 400,000,000 ticks, which is 40 seconds.
                                    long remainingTicks = (DateTime.Now.Ticks - timerStart) / destRowCount * remainingRows;
                                    double seconds = TimeSpan.FromTicks(remainingTicks).TotalSeconds;
                                    double minutes = TimeSpan.FromTicks(remainingTicks).TotalMinutes;
                                    double hours = TimeSpan.FromTicks(remainingTicks).TotalHours;

                                    string completed = LocalizationString.GetGeneralString("Completed");
                                    // Unit choice uses rounded values. Over 60 minutes shows
                                    // hours, over 60 rounded hours shows the percentage only, over
                                    // 60 seconds shows minutes, and anything else shows seconds;
                                    // 40 s reads "40 secs" and 120 s reads "2 mins".
                                    if (Convert.ToInt32(minutes) > 60)
                                    {
                                        if (Convert.ToInt32(hours) > 60)
                                        {
                                            UpdateMessageText(string.Format("{0} {1:N0}%", completed, percentComplete));
                                        }
                                        else
                                        {
                                            UpdateMessageText(string.Format("{0} {1:N0}% {2} {3:N0} {4}", completed, percentComplete, LocalizationString.GetGeneralString("EstTime"), hours, LocalizationString.GetGeneralString("hours")));
                                        }
                                    }
                                    else if (Convert.ToInt32(seconds) > 60)
                                    {
                                        UpdateMessageText(string.Format("{0} {1:N0}% {2} {3:N0} {4}", completed, percentComplete, LocalizationString.GetGeneralString("EstTime"), minutes, LocalizationString.GetGeneralString("mins")));
                                    }
                                    else
                                    {
                                        UpdateMessageText(string.Format("{0} {1:N0}% {2} {3:N0} {4}", completed, percentComplete, LocalizationString.GetGeneralString("EstTime"), seconds, LocalizationString.GetGeneralString("secs")));
                                    }
                                }
                            }
                        }
                        // A failed batch stops the script: the remaining batches are not run, and
                        // the finally block closes the connection.
                        if (opFailed)
                        {
                            return false;
                        }
                    }

                    // Cancellation is checked only between batches; a batch that is already
                    // running is always waited out.
                    if (this.IsCanceled)
                    {
                        return false;
                    }
                }

                // True only after every batch has completed without a failure or a cancellation.
                return true;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "ConfigureDBUpgradeRequest.RunQuery encountered a problem.");
                return false;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Completes the asynchronous command and signals the polling loop.
        /// </summary>
        private void HandleCallback(IAsyncResult result)
        {
            try
            {
                SqlCommand command = (SqlCommand)result.AsyncState;
                // EndExecuteNonQuery throws the batch's SQL error here, which marks the batch as
                // failed.
                command.EndExecuteNonQuery(result);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "ConfigureDBUpgradeRequest.HandleCallback encountered a problem.");
                opFailed = true;
            }
            finally
            {
                // Set in finally so the polling loop ends on success and on failure alike;
                // opFailed is written before this flag.
                opComplete = true;
            }
        }
    }
}
