/*
 * The fixture loads the worker's shipped settings, creates the schema in archive.db inside a fresh
 * working folder and runs the worker on a background thread. Each test drops serialized
 * ArchiveMessage files into queue/archivequeue, waits for the worker to delete them, then reads
 * rows back from SQLite.
 */
namespace AzureZenonArchiveWorker.Tests
{
    using AzureServiceBusShared;
    using Microsoft.Data.Sqlite;
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Starts one worker as the host does, with the shipped settings, in a temporary folder
    /// </summary>
    public class WorkerFixture
    {
        public WorkerFixture()
        {
            // Pointing APP_CONFIG_FILE at the worker's config lets the ConfigurationManager-based
            // settings stub read the shipped keys.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(AppContext.BaseDirectory, "AzureZenonArchiveWorker.dll.config"));
            string strSchema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ArchiveTable.sql"));
            // Later relative paths (archive.db, the queue folder, message.tmp) resolve in this
            // empty folder, so earlier runs leak nothing in.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            WorkerRoleTests.Query(strSchema);
            var workerRole = new WorkerRole();
            Assert.True(workerRole.OnStart());
            new Thread(workerRole.Run) { IsBackground = true }.Start();
        }
    }

    public class WorkerRoleTests : IClassFixture<WorkerFixture>
    {
        private static int _nMessage;

        public static string Query(string strSql)
        {
            using (var sqliteConnection = new SqliteConnection("Data Source=archive.db"))
            {
                sqliteConnection.Open();
                var reader = new SqliteCommand(strSql, sqliteConnection).ExecuteReader();
                var values = new object[reader.FieldCount];
                // Gives the first row's columns joined by |, DBNull as NULL, or null when no row
                // matches.
                return reader.Read() && reader.GetValues(values) > 0 ? string.Join("|", values.Select(v => v is DBNull ? "NULL" : v)) : null;
            }
        }

        private static string Send(int nVarID, string strArvName = "ARCHIVE", string strValue = null)
        {
            WaitFor(() => Directory.Exists("queue/archivequeue"));
            // Writing outside the queue and then moving in keeps the worker from reading a
            // half-written file; names 0001, 0002 break write-time ties in send order.
            using (var stream = File.Create("message.tmp"))
            {
                new DataContractSerializer(typeof(ArchiveMessage)).WriteObject(stream, new ArchiveMessage { strArvProject = "PROJECT", strArvName = strArvName, strVarProject = "guid", nVarID = nVarID, nCalc = 2, nTime_s = 1765000000, nTime_milli = 250, nStatus = 64, fValue = 21.5, bValueIsString = strValue != null, strValue = strValue });
            }
            string strFile = "queue/archivequeue/" + Interlocked.Increment(ref _nMessage).ToString("D4");
            File.Move("message.tmp", strFile);
            return strFile;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, then asserts once more so a
            // timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void QueuedRecordsBecomeRows()
        {
            string strNumeric = Send(1), strString = Send(2, strValue: "open");
            WaitFor(() => !File.Exists(strNumeric) && !File.Exists(strString));
            // Record 1 has no string value, so its last column is NULL; record 2 sets
            // bValueIsString and stores open.
            Assert.Equal("1|2|1765000000|250|21.5|64|guid|NULL", Query("SELECT * FROM PROJECT_ARCHIVE WHERE VARIABLE = 1"));
            Assert.Equal("2|2|1765000000|250|21.5|64|guid|open", Query("SELECT * FROM PROJECT_ARCHIVE WHERE VARIABLE = 2"));
        }

        [Fact]
        public void RecordWithoutTableStaysAndLaterRecordsAreWritten()
        {
            // The record for archive MISSING is expected to stay queued while record 4 behind it
            // is still written.
            string strMissing = Send(3, "MISSING");
            string strGood = Send(4);
            WaitFor(() => !File.Exists(strGood));
            Assert.True(File.Exists(strMissing));
            Assert.NotNull(Query("SELECT * FROM PROJECT_ARCHIVE WHERE VARIABLE = 4"));
        }
    }
}
