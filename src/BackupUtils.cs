/*
 * Tests a connection, lists user tables, and copies tables out to or back in from .dat files,
 * using a BackupProfile and running bcp once per table. Every method reports progress through the
 * shared static Logger. Backup writes into a dated subfolder under the given path, but restore
 * reads straight from the folder it is given. Both copy methods retry each table and stop at the
 * first table that keeps failing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace TorraDex.SqlAzureBackup.Client.Code
{
    public class BackupUtils
    {
        private static Action<string> _logger;
        public static Action<string> Logger
        {
            get { return BackupUtils._logger; }
            set { BackupUtils._logger = value; }
        }

        /// <summary>
        /// With an empty lambda installed here, the methods can call Logger without a null check
        /// unless a caller sets it to null.
        /// </summary>
        static BackupUtils()
        {
            Logger = (x) => { };
        }

        public static bool CheckConnection(BackupProfile prof)
        {
            return CheckConnection(prof.Server, prof.Catalog, prof.User, prof.Password);
        }

        public static string[] GetTables(BackupProfile prof)
        {
            List<string> rs = new List<string>();
            Logger("Obtaining table list...");

            // The setting is a format string whose placeholders 0 to 3 take server, catalog, user
            // and password in that order, the same order CheckConnection uses.
            SqlConnection conn = new SqlConnection(String.Format(Properties.Settings.Default.ConnectionString, prof.Server, prof.Catalog, prof.User, prof.Password));
            using (conn)
            {
                Logger("Opening connection...");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;

                // xtype 'U' keeps only user tables, and GetString(0) reads the first column of
                // sysobjects, the object name.
                cmd.CommandText = "select * from sysobjects where xtype='U'";
                var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    Logger("Found: " + rd.GetString(0));
                    rs.Add(rd.GetString(0));
                }
            }

            return rs.ToArray();
        }
        public static bool CheckConnection(string server, string catalog, string user, string password)
        {
            SqlConnection conn = new SqlConnection(String.Format(Properties.Settings.Default.ConnectionString, server, catalog, user, password));

            // Any exception from Open, such as bad credentials or an unreachable server, becomes
            // false instead of being thrown.
            try
            {
                Logger("Connecting...");
                conn.Open();
                conn.Close();
                Logger("Connection successful");
                return true;
            }
            catch (Exception)
            {
                Logger("Connection refused!");
                return false;
            }
        }

        /// <summary>
        /// Returns false at the first command that cannot be started; a command that does start is
        /// waited on, but its exit code is not examined. An empty list returns true.
        /// </summary>
        public static bool CheckPrerequisites(params string[] commands)
        {
            Logger("Checking pre-requisites...");
            foreach(var c in commands)
            {
                using var proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = c;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;

                try
                {
                    proc.Start();
                }
                catch (Exception)
                {
                    Logger("Failed!");
                    return false;
                }

                proc.WaitForExit();
            }
            Logger("Success!");
            return true;
        }

        /// <summary>
        /// Quotes a value by Windows argument rules: backslashes are doubled only before a quote or
        /// the closing quote, and a quote gets one more to escape it. So a\"b becomes "a\\\"b", c:\
        /// becomes "c:\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null) return "\"\"";
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\') { backslashes++; continue; }
                if (c == '"') sb.Append('\\', backslashes * 2 + 1);
                else sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public static bool BackupDatabase(string path, BackupProfile prof, IEnumerable<string> tbs, int retries = 3)
        {
            var date = DateTime.Now;
            // Year, then month and day padded to two digits, so month 3 day 5 ends in 0305;
            // same-day runs reuse the existing folder.
            string tgt = date.Year.ToString() + date.Month.ToString().PadLeft(2, '0') + date.Day.ToString().PadLeft(2, '0');
            Logger("Backup in folder: " + tgt);
            Directory.CreateDirectory(Path.Combine(path, tgt));

            // Placeholder 4 appears twice, as the login suffix in user@server and as the tcp host;
            // -n selects bcp native format.
            string cmdPattern = "{0}.dbo.{1} out {2} -U {3}@{4} -S tcp:{4}.database.windows.net -P {5} -n -q";
            Logger("Connecting...");

            var total = Stopwatch.StartNew();
            var st = Stopwatch.StartNew();
            foreach (var t in tbs)
            {
                Logger("Processing " + t);
                // Only the text before the first dot of Server is kept, so x.database.windows.net
                // and a bare x both give x.
                string cmd = String.Format(cmdPattern, QuoteArgument(prof.Catalog), QuoteArgument(t), QuoteArgument(Path.Combine(path, tgt, t + ".dat")), QuoteArgument(prof.User), QuoteArgument(prof.Server.Split('.')[0]), QuoteArgument(prof.Password));

                // The first zero exit code moves on to the next table, and failing the last
                // attempt returns false with later tables left unprocessed. With retries of 0 the
                // loop never runs and the table counts as done.
                for (int i = 0; i < retries; i++)
                {
                    using Process proc = new Process();
                    proc.StartInfo.FileName = "bcp";
                    proc.StartInfo.Arguments = cmd;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.Start();
                    // Stderr is read while stdout is drained, so neither pipe can fill and stall
                    // the child.
                    var errRead = proc.StandardError.ReadToEndAsync();
                    Logger(proc.StandardOutput.ReadToEnd());
                    Logger(errRead.Result);
                    proc.WaitForExit();
                    if (proc.ExitCode == 0) break;
                    else
                    {
                        if (i == retries - 1) return false;
                    }
                }
                // st times one table including its retries; total spans the run.
                Logger("Elapsed: " + st.Elapsed.TotalSeconds.ToString());
                st.Restart();
            }
            total.Stop();

            Logger("Completed in: " + total.Elapsed.ToString());
            return true;
        }

        private static void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Logger("BCP: " + e.Data);
        }

        private static void proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            Logger("Error: " + e.Data);
        }

        public static RestoreIssue RestoreDatabase(string path, BackupProfile prof, IEnumerable<string> tbs, int retries = 3)
        {
            Logger("Restoring from folder: " + path);

            // -E keeps the identity values stored in the file instead of generating new ones.
            string cmdPattern = "{0}.dbo.{1} in {2} -U {3}@{4} -S tcp:{4}.database.windows.net -P {5} -n -q -E";
            Logger("Connecting...");

            var total = Stopwatch.StartNew();
            var st = Stopwatch.StartNew();
            foreach (var t in tbs)
            {
                Logger("Processing " + t);
                string cmd = String.Format(cmdPattern, QuoteArgument(prof.Catalog), QuoteArgument(t), QuoteArgument(Path.Combine(path, t + ".dat")), QuoteArgument(prof.User), QuoteArgument(prof.Server.Split('.')[0]), QuoteArgument(prof.Password));

                for (int i = 0; i < retries; i++)
                {
                    using Process proc = new Process();
                    proc.StartInfo.FileName = "bcp";
                    proc.StartInfo.Arguments = cmd;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.Start();
                    var errRead = proc.StandardError.ReadToEndAsync();
                    var msg = proc.StandardOutput.ReadToEnd();
                    Logger(msg);
                    Logger(errRead.Result);
                    proc.WaitForExit();
                    if (proc.ExitCode == 0) break;
                    else
                    {
                        // Only the last attempt's stdout is searched for the duplicate-key text;
                        // any other failure is GenericIssue.
                        if (i == retries - 1)
                        {
                            if (msg.Contains("Cannot insert duplicate key")) return RestoreIssue.DuplicateKey;
                            return RestoreIssue.GenericIssue;
                        }
                    }
                }
                Logger("Elapsed: " + st.Elapsed.TotalSeconds.ToString());
                st.Restart();
            }
            total.Stop();

            Logger("Completed in: " + total.Elapsed.ToString());
            return RestoreIssue.None;
        }
    }

    /// <summary>
    /// Returned by RestoreDatabase for the first table that failed every attempt, or None.
    /// </summary>
    public enum RestoreIssue
    {
        None = 0,
        DuplicateKey = 1,
        GenericIssue = 2
    };
}
