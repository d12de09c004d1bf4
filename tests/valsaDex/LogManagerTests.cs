/*
 * Checks request logging and archiving by starting a ServiceDomain whose config/Logging.xml turns
 * on logging to a per-test temporary folder. That file sets a one-day archive span and the size
 * limits each test passes in. Tests write tab-separated lines through ServiceHost.Log, which
 * queues them, writes the queue out and runs the archive check. They then inspect Address.log and
 * the single Address.log_*.zip. Archiving leaves Address.log empty and stores its former contents
 * in an archive entry named Address.log.tmp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Tests.valsaDex
{
    /// <summary>
    /// The request log's writing and archive rules through LogManager, with logging enabled in the
    /// app's logging configuration. A log is archived when it reaches the upper size limit, or when
    /// its first entry is older than the archive time span and it holds the lower size limit.
    /// </summary>
    public class LogManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; Dispose
        /// deletes it with everything in it.
        /// </summary>
        private readonly string m_logDir = Path.Combine(Path.GetTempPath(), "valsaDex-log-" + Guid.NewGuid().ToString("N"));

        public LogManagerTests()
        {
            Directory.CreateDirectory(m_logDir);
        }

        public void Dispose()
        {
            Directory.Delete(m_logDir, true);
        }

        private string LogFile
        {
            get { return Path.Combine(m_logDir, "Address.log"); }
        }

        private ServiceDomain StartLogging(int lowerLimit, int upperLimit)
        {
            string configuration = string.Format(
                "<loggingConfiguration><enabled>true</enabled><logFilePath>{0}</logFilePath><maxQueueSize>100</maxQueueSize>"
                + "<logArchiveTimeSpan><days>1</days></logArchiveTimeSpan><lowerLogFileSizeLimit>{1}</lowerLogFileSizeLimit>"
                + "<upperLogFileSizeLimit>{2}</upperLogFileSizeLimit></loggingConfiguration>", LogFile, lowerLimit, upperLimit);
            // This Logging.xml replaces the copy taken from the app's config folder, because
            // ServiceDomain writes the extra files after copying that folder.
            return new ServiceDomain(new Dictionary<string, string>(), new Dictionary<string, string> { {"config/Logging.xml", configuration} });
        }

        private static string[] Lines(DateTime time, int count)
        {
            // Each line holds a time, an address, a user and then the request fields; the number i
            // makes ADDRESS1 differ from line to line, e.g. a count of 3 gives 1, 2 and 3 High St.
            return Enumerable.Range(1, count).Select(i => string.Format("{0}\t127.0.0.1\tuser\tADDRESS1:{1} High St;COUNTRY:GB\tLOCALITY:LONDON", time, i)).ToArray();
        }

        private string[] ArchivedLines()
        {
            string zip = Directory.GetFiles(m_logDir, "Address.log_*.zip").Single();
            using (ZipArchive archive = new ZipArchive(File.OpenRead(zip)))
            using (StreamReader reader = new StreamReader(archive.Entries.Single(e => e.Name == "Address.log.tmp").Open()))
            {
                // Splitting on the platform newline and dropping empty entries gives one element
                // per logged line, with no trailing blank.
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void AYoungLogIsWrittenAndArchivedWhenItReachesTheUpperSizeLimit()
        {
            using (ServiceDomain domain = StartLogging(100, 600))
            {
                // Three young lines stay under the 600-byte upper limit, so they are written but
                // not archived.
                Assert.True(domain.Host.Log(Lines(DateTime.Now, 3), true));
                Assert.Equal(3, File.ReadAllLines(LogFile).Length);
                Assert.Empty(Directory.GetFiles(m_logDir, "*.zip"));

                // Five more lines take the file past the upper limit, so all eight lines are
                // archived together and the log is emptied.
                domain.Host.Log(Lines(DateTime.Now, 5), true);

                Assert.Equal(0, new FileInfo(LogFile).Length);
                Assert.Equal(8, ArchivedLines().Length);
            }
        }

        [Fact]
        public void AnOldLogIsArchivedOnceItHoldsTheLowerSizeLimit()
        {
            // The log is seeded before the domain starts, with one entry dated three days back,
            // which is older than the one-day archive span.
            File.WriteAllLines(LogFile, Lines(DateTime.Now.AddDays(-3), 1));
            using (ServiceDomain domain = StartLogging(300, 100000))
            {
                // An empty batch only runs the archive check; the single old line is below the
                // 300-byte lower limit, so nothing is archived yet.
                Assert.True(domain.Host.Log(new string[0], true));
                Assert.Empty(Directory.GetFiles(m_logDir, "*.zip"));

                // Three more lines reach the lower limit; because the first entry is old, the
                // whole log is archived.
                domain.Host.Log(Lines(DateTime.Now, 3), true);

                Assert.Equal(0, new FileInfo(LogFile).Length);
                string[] archived = ArchivedLines();
                Assert.Equal(4, archived.Length);
                // Comparing field 3, which holds the request fields, shows that the seeded old
                // entry is the first archived line.
                Assert.Equal(Lines(DateTime.Now.AddDays(-3), 1)[0].Split('\t')[3], archived[0].Split('\t')[3]);
            }
        }
    }
}
