/*
 * Sets up shared process state once in the static constructor: a temporary data folder, the login
 * the server accepts, and PATH with stubs first. It also creates two SQLite catalogs, "source"
 * with rows and "target" empty with the same schema, and starts the listener. Each test instance
 * then routes BackupUtils.Logger into its own list, so tests can assert on logged text. The tests
 * call the library exactly as the example driver does, going through the TCP listener and the bcp
 * script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using TorraDex.SqlAzureBackup.Client.Code;
using Xunit;

namespace TorraDex.SqlAzureBackup.Tests
{
    /// <summary>
    /// Runs the library against the stand-ins in stubs/: the SQL Azure server, started here, and
    /// bcp, found on PATH. The password holds a space, a quote and a trailing backslash.
    /// </summary>
    public class BackupUtilsTests
    {
        /// <summary>
        /// Static, so one folder is created per run and shared by the static constructor, Sql and
        /// every test; catalog X lives in X.db.
        /// </summary>
        private static readonly string Data = Directory.CreateTempSubdirectory().FullName;
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// User and Password match the environment values set below; Catalog "source" maps to
        /// source.db.
        /// </summary>
        private readonly BackupProfile _prof = new BackupProfile { Server = "myserver", Catalog = "source", User = "admin", Password = "p w\"d\\" };

        static BackupUtilsTests()
        {
            Environment.SetEnvironmentVariable("SQLAZURE_DATA", Data);
            Environment.SetEnvironmentVariable("SQLAZURE_USER", "admin");
            Environment.SetEnvironmentVariable("SQLAZURE_PASSWORD", "p w\"d\\");
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            // Prepending the stubs folder makes its bcp the first one found.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Table a gets 2 rows and b gets 1 row; the backup test checks those line counts. The
            // unique column of b later produces the duplicate-key case.
            Sql("source", "create table a (id integer primary key, name text); create table b (code text unique); insert into a values (1, 'one'), (2, 'two'); insert into b values ('x y')");
            Sql("target", "create table a (id integer primary key, name text); create table b (code text unique)");
            // Runs once because the static constructor runs once; Start returns after spawning
            // background threads that bind port 1433.
            SqlAzure.Program.Start();
        }

        public BackupUtilsTests()
        {
            // Logger is static, so the most recently constructed test instance's list receives
            // messages.
            BackupUtils.Logger = _log.Add;
        }

        private static object Sql(string catalog, string sql)
        {
            // No Mode is given, so the default read-write-create opens the file and creates it if
            // absent. The server opens catalogs only with Mode=ReadWrite, so the files must exist
            // first.
            using (var conn = new SqliteConnection("Data Source=" + Path.Combine(Data, catalog + ".db")))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs a job with a bcp first on PATH that writes more to stderr than a pipe holds.
        /// </summary>
        private static T WithLoudBcp<T>(Func<T> job)
        {
            var bcp = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bcp");
            // The script ignores its arguments, writes no data file and exits with status 0.
            File.WriteAllText(bcp, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\n");
            File.SetUnixFileMode(bcp, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            var path = Environment.GetEnvironmentVariable("PATH");
            // Placed ahead of stubs, so this script shadows the stub bcp for the duration of the
            // job.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(bcp) + Path.PathSeparator + path);
            try
            {
                // Running on the pool lets a stalled job show up as a failed 30-second wait
                // instead of a test that never ends.
                var run = System.Threading.Tasks.Task.Run(job);
                Assert.True(run.Wait(30000));
                return run.Result;
            }
            finally
            {
                // Restored even when the assertion throws, so later tests find the stub bcp again.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void CheckPrerequisitesStartsEachCommand()
        {
            Assert.True(BackupUtils.CheckPrerequisites("dotnet", "bcp"));
            // One unknown command makes the whole check false even though bcp exists.
            Assert.False(BackupUtils.CheckPrerequisites("bcp", "no-such-command"));
            Assert.Contains("Failed!", _log);
        }

        [Fact]
        public void CheckConnectionChecksTheLogin()
        {
            Assert.True(BackupUtils.CheckConnection(_prof));
            Assert.False(BackupUtils.CheckConnection("myserver", "source", "admin", "wrong"));
            Assert.Contains("Connection refused!", _log);
        }

        [Fact]
        public void GetTablesListsUserTables()
        {
            // The server lists only user tables, leaving out SQLite internal ones.
            Assert.Equal(new[] { "a", "b" }, BackupUtils.GetTables(_prof));
            Assert.Contains("Found: a", _log);
        }

        [Fact]
        public void BackupWritesEachTableIntoTheDatedFolder()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;

            Assert.True(BackupUtils.BackupDatabase(dir, _prof, new[] { "a", "b" }, retries: 1));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd"), "a.dat")).Length);
            Assert.Single(File.ReadAllLines(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd"), "b.dat")));
            // One failing table makes the whole result false even though "a" can be exported.
            Assert.False(BackupUtils.BackupDatabase(dir, _prof, new[] { "missing", "a" }));
            Assert.True(WithLoudBcp(() => BackupUtils.BackupDatabase(dir, _prof, new[] { "a" }, retries: 1)));
        }

        [Fact]
        public void RestoreReportsDuplicateKeysApart()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            BackupUtils.BackupDatabase(dir, _prof, new[] { "a", "b" }, retries: 1);
            var target = new BackupProfile { Server = "myserver", Catalog = "target", User = "admin", Password = _prof.Password };
            var folder = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd"));

            Assert.Equal(RestoreIssue.None, BackupUtils.RestoreDatabase(folder, target, new[] { "a", "b" }, retries: 1));
            Assert.Equal("two", Sql("target", "select name from a where id = 2"));
            // Restoring b again repeats 'x y' into its unique column, and bcp reports a duplicate
            // key.
            Assert.Equal(RestoreIssue.DuplicateKey, BackupUtils.RestoreDatabase(folder, target, new[] { "b" }, retries: 1));
            // No missing.dat exists, so bcp fails for a reason other than a duplicate key.
            Assert.Equal(RestoreIssue.GenericIssue, BackupUtils.RestoreDatabase(folder, target, new[] { "missing" }, retries: 1));
            // The script exits with 0 without inserting, so a restored again raises no
            // duplicate-key error.
            Assert.Equal(RestoreIssue.None, WithLoudBcp(() => BackupUtils.RestoreDatabase(folder, target, new[] { "a" }, retries: 1)));
        }
    }
}
