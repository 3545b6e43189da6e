/*
 * Runs stored jobs through JobHandler.Process for each action: writing a file, mailing through a
 * local SMTP test server, and printing to a print queue. Stored inserts a daily job whose report
 * package declares three parameters, then reads the job back. Ran processes the job and checks its
 * last result, its run times, a next run at 08:00 and a trace that matches. Filled gives the
 * report text expected after parameter substitution. A disabled job, or one without a report, is
 * not run and keeps its stored record unchanged.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using netDumbster.smtp;
using SymeVia;
using TSLog21Jobs;
using Xunit;

namespace Tests
{
    public class JobTests
    {
        /// <summary>
        /// The body joins the three parameter values with spaces; Cs declares its own value in the
        /// package, and the filled text shows the connection string there, not the job's value "x".
        /// </summary>
        const string PACKAGE = "{\"Parameters\":[{\"Name\":\"Year\",\"Type\":\"Integer\"},{\"Name\":\"Lit\",\"Type\":\"String\"}," +
            "{\"Name\":\"Cs\",\"Type\":\"String\",\"Value\":\"%CONNECTION_STRING%\"}],\"Body\":\"{Year} {Lit} {Cs}\"}";

        /// <summary>A daily job at 08:00 inserted on a fresh database and read back as Job(id).</summary>
        static JOB Stored(DatabaseMySql database, JOB.ACTION action, string destination, bool report = true)
        {
            // The repeat starts yesterday, with one range from 08:00 to 09:00, which is why Ran
            // expects the next run at 08:00 within a day.
            var daily = new SHIFT.REPEAT_DAY { Start = DateTime.Today.AddDays(-1) };
            daily.TimeRanges.Add(0, new SHIFT.REPEAT.TIME_RANGE(DateTime.Today.AddHours(8).Ticks, DateTime.Today.AddHours(9).Ticks));
            JOB job = new JOB { Name = "Daily", Enabled = true, Action = action, Destination = destination, Format = JOB.FORMAT.CSV, Repeat = daily,
                Parameters = new() { { "Year", "%YEAR%" }, { "Lit", "@%DAY%" }, { "Cs", "x" } }, Report = report ? Encoding.UTF8.GetBytes(PACKAGE) : null };
            Assert.True(database.Insert(job));
            // The job is read back with Job(id), so the handler gets the stored job rather than
            // the object built here.
            return database.Job(job.Id);
        }

        /// <summary>
        /// %YEAR% becomes the current year, the leading @ leaves %DAY% unexpanded, and Cs becomes
        /// the connection string; in 2025, with connection string S, the text is "2025 %DAY% S".
        /// </summary>
        static string Filled(Database database) => DateTime.Now.Year + " %DAY% " + database.ConnectionString;

        /// <summary>Runs the job and reads it back: it ran now, and runs next at 08:00 within a day.</summary>
        static JOB Ran(DatabaseMySql database, JOB job, string result, TRACE.ACTION action)
        {
            // LastRun must lie between one second before this moment and the end of the run.
            DateTime before = DateTime.Now;
            Assert.True(new JobHandler(database).Process(job));
            JOB read = database.Job(job.Id);
            Assert.Equal(result, read.LastResult);
            Assert.InRange(read.LastRun.Value, before.AddSeconds(-1), DateTime.Now);
            // NextRun must equal the repeat's Next of LastRun, at most one day later.
            Assert.Equal(read.Repeat.Next(read.LastRun), read.NextRun);
            Assert.InRange(read.NextRun.Value - read.LastRun.Value, TimeSpan.Zero, TimeSpan.FromDays(1));
            Assert.Equal(8, read.NextRun.Value.Hour);
            // The run must have left a trace with the given action and the result text as What,
            // within one second of the run window.
            Assert.Contains(database.Traces(before.AddSeconds(-1), DateTime.Now.AddSeconds(1), null, null, Database.AUDIT_MODE.ALL), t => t.Action == action && t.What == result);
            return read;
        }

        [Fact]
        public void FileJobWritesTheFilledReportUnderTheExpandedNameAndSchedulesTheNextDailyRun()
        {
            using DatabaseMySql database = DatabaseInstallTests.Install();
            string dir = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid());
            // %YEAR% is expanded in the destination and the extension becomes the format name, so
            // "r_%YEAR%.txt" turns into, for example, "r_2025.CSV".
            string file = Path.Combine(dir, "r_" + DateTime.Now.Year + ".CSV");
            Ran(database, Stored(database, JOB.ACTION.FILE, Path.Combine(dir, "r_%YEAR%.txt")), "Written file " + file, TRACE.ACTION.SERVICE_FILE);
            Assert.Equal(Filled(database), File.ReadAllText(file));
        }

        [Fact]
        public void EmailJobMailsTheReportAsAnAttachmentAndFailsWithoutSendingToANonAddress()
        {
            using SimpleSmtpServer server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(20255).Build();
            using DatabaseMySql database = DatabaseInstallTests.Install();
            // The email settings point at the loopback test server on port 20255 and are stored as
            // a configuration row.
            var settings = new CONFIGURATION_SETTINGS_ALARM_EMAIL_MK(DateTime.Now) { From = "tslog@example.com", Smtp = "127.0.0.1", Port = 20255 };
            Assert.True(database.Insert(new CONFIGURATION(CONFIGURATION.TYPE.ALARM_SENDER_EMAIL_MK) { Data = settings.Data }));

            Ran(database, Stored(database, JOB.ACTION.EMAIL, "boss@example.com"), "Message sent to boss@example.com", TRACE.ACTION.SERVICE_EMAIL);
            var mail = SenderTests.Mail(server);
            var attachment = (MimeKit.MimePart)mail.Attachments.Single();
            using var content = new MemoryStream();
            attachment.Content.DecodeTo(content);
            // The attachment is named after the job with the format as extension, "Daily.CSV", and
            // holds the filled report.
            Assert.Equal(("Daily.CSV", Filled(database)), (attachment.FileName, Encoding.UTF8.GetString(content.ToArray())));

            // "boss" is not an address: Process returns false, the server still holds only the
            // first mail, and every field of the stored job is unchanged.
            JOB job = Stored(database, JOB.ACTION.EMAIL, "boss");
            Assert.False(new JobHandler(database).Process(job));
            Assert.Single(server.ReceivedEmail);
            Assert.Equal(RecordTests.Dump(job), RecordTests.Dump(database.Job(job.Id)));
        }

        static int Queued(string queue)
        {
            // lpstat -W all -o lists the queue's jobs, completed ones included, one per line, so
            // each printed report adds one line.
            var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-W all -o " + queue) { RedirectStandardOutput = true });
            return lpstat.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>.ci/run adds the cups queues TSLOG21 (the default) and REPORTS.</summary>
        [Fact]
        public void PrintJobPrintsToTheNamedQueueOrElseToTheDefault()
        {
            using DatabaseMySql database = DatabaseInstallTests.Install();
            // The queue counts are taken before printing, because the queues keep jobs from
            // earlier runs.
            int reports = Queued("REPORTS"), standard = Queued("TSLOG21");
            Ran(database, Stored(database, JOB.ACTION.PRINT, "reports"), "Report printed to REPORTS", TRACE.ACTION.SERVICE_PRINT);
            // "reports" reaches the REPORTS queue despite its case, while the unknown name
            // "nowhere" falls back to the default queue TSLOG21.
            Ran(database, Stored(database, JOB.ACTION.PRINT, "nowhere"), "Report printed to TSLOG21", TRACE.ACTION.SERVICE_PRINT);
            Assert.Equal((reports + 1, standard + 1), (Queued("REPORTS"), Queued("TSLOG21")));
        }

        [Fact]
        public void DisabledJobOrOneWithoutAReportIsNotRunAndKeepsItsRecord()
        {
            using DatabaseMySql database = DatabaseInstallTests.Install();
            // One job is disabled after insertion; the other is stored without a report package.
            JOB disabled = Stored(database, JOB.ACTION.FILE, "/tmp/x"), empty = Stored(database, JOB.ACTION.FILE, "/tmp/x", false);
            disabled.Enabled = false;
            Assert.True(database.Update(disabled));
            // The disabled job is read back after Update, so its Enabled flag comes from storage.
            foreach (JOB job in new[] { database.Job(disabled.Id), empty })
            {
                Assert.False(new JobHandler(database).Process(job));
                // Dump compares every field, so this shows that no run time or result was written.
                Assert.Equal(RecordTests.Dump(job), RecordTests.Dump(database.Job(job.Id)));
            }
        }
    }
}
