/*
 * Buffers usage log entries in memory, appends them to a text log file, and zips that file when it
 * grows too large or too old. A single lazily created instance reads its settings from a file
 * named in the app settings. It uses the configured log file, or falls back to a fixed file under
 * the common application data folder. LogItem queues entries and calls ProcessQueue once
 * MaxQueueSize is reached. RunArchiveLog zips a copy of the file and truncates it when due. The
 * buffer, current file and first log time change under s_logSync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Web;
using lanvaTro2Service;

namespace valsaDex.Logging
{
    public class LogManager
    {
        private static LogManager s_instance;
        private bool m_isEnabled = false;
        public bool m_hasLogFailed = false;
        private LogManagerConfiguration m_configuration = null;
        private List<LogItem> m_logItems = new List<LogItem>();
        /// <summary>
        /// Set once the fallback file is in use; after that, a failed write is not retried on
        /// another file.
        /// </summary>
        private bool m_defaultLogUsed = false;
        private static object s_initSync = new object();
        /// <summary>
        /// Guards m_logItems, m_logFile and m_firstLogTime across LogItem, ProcessQueue and
        /// RunArchiveLog.
        /// </summary>
        private static object s_logSync = new object();
        private FileInfo m_logFile = null;
        /// <summary>
        /// Start of the current archive period; DateTime.MinValue means not yet known, and the next
        /// buffered item supplies it.
        /// </summary>
        private DateTime m_firstLogTime;

        public bool IsEnabled
        {
            get { return m_isEnabled; }
        }

        public bool HasLogFailed
        {
            get { return m_hasLogFailed; }
        }

        public LogManagerConfiguration Configuration
        {
            get { return m_configuration; }
        }

        /// <summary>
        /// Singleton <see cref="LogManager"/> instance property
        /// </summary>
        public static LogManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from each building a manager.
                if (s_instance == null)
                {
                    lock (s_initSync)
                    {
                        //Need to double lock/check
                        if (s_instance == null)
                        {
                            s_instance = new LogManager();
                        }
                    }
                }
                return s_instance;
            }
        }

        /// <summary>
        /// Private constructor - initialises the log manager from the configuration.
        /// </summary>
        private LogManager()
        {
            Initialise();
        }

        /// <summary>
        /// Initialises the log manager instance
        /// </summary>
        private void Initialise()
        {
            try
            {
                // throws exception if path is not defined
                string logPath = System.Configuration.ConfigurationManager.AppSettings["LoggingConfigurationFilePath"];
                if (string.IsNullOrEmpty(logPath))
                    throw new Exception("The 'LoggingConfigurationFilePath' setting is not defined");
                if (HttpContext.Current == null)
                    throw new Exception("Current HttpContext is null");
                // The setting is an application-relative path resolved with Server.MapPath, so
                // setup only succeeds if Instance is first touched during a web request.
                logPath = HttpContext.Current.Server.MapPath(logPath);
                if (!File.Exists(logPath))
                    throw new Exception("The 'LoggingConfigurationFilePath' defined does not exist");

                //Obtain the configuration.
                m_configuration = new LogManagerConfiguration(logPath);

                // A disabled configuration is turned into an exception carrying its ErrorMessage,
                // so it takes the same catch path as the other setup failures.
                if (!m_configuration.IsEnabled)
                {
                    throw new Exception(m_configuration.ErrorMessage);
                }

                // The configured file is tried first; the default initialiser reports failure by
                // throwing, which also lands in the catch below.
                if (!InitialiseCustomLogFile())
                {
                    if (!InitialiseDefaultLogFile())
                    {
                        throw new Exception("Unable to initialise Custom or Default Logs.");
                    }
                }

                //Get the time of the first log file through so it can be compared a bit later on.
                GetFirstLogTimeFromLog();

                m_isEnabled = true;
                m_hasLogFailed = false;

                Trace.WriteLine("Initialise - Log Initialised");
                Trace.WriteLine(string.Format("Enabled - {0}", m_configuration.IsEnabled));
                Trace.WriteLine(string.Format("Archive Interval - {0}", m_configuration.LogArchiveTimeSpan.ToString()));
                Trace.WriteLine(string.Format("Log File Path (Custom) - {0}", m_configuration.LogFilePath));
                Trace.WriteLine(string.Format("Lower log file size limit - {0}", m_configuration.LowerLogFileSizeLimit));
                Trace.WriteLine(string.Format("Upper log file size limit - {0}", m_configuration.UpperLogFileSizeLimit));
                Trace.WriteLine(string.Format("Max Queue Size - {0}", m_configuration.MaxQueueSize));
                Trace.WriteLine(string.Format("Input fields count - {0}", m_configuration.InputFields.Count));
                Trace.WriteLine(string.Format("Output fields count - {0}", m_configuration.OutputFields.Count));
            }
            catch (Exception ex)
            {
                m_isEnabled = false;
                // Setup failure leaves both flags false. IsEnabled false with HasLogFailed false
                // means the manager never started; HasLogFailed true means a later write failed.
                m_hasLogFailed = false;
                ErrorLog errorLog = new ErrorLog();
                errorLog.LogError("An error occurred initialising the addressing service usage log manager.", ex, ErrorLog.ErrorType.Error);
                Trace.WriteLine(string.Format("An error occurred initialising the log manager - {0}", ex.Message));
            }
        }

        /// <summary>
        /// Read the first linie of the log file and get the log time from that.
        /// </summary>
        private void GetFirstLogTimeFromLog()
        {
            try
            {
                using (StreamReader logReader = new StreamReader(m_logFile.OpenRead()))
                {
                    // An empty file, such as one just created, counts as a failure here and leaves
                    // the first log time at MinValue, so the first buffered item sets it.
                    if (logReader.EndOfStream)
                    {
                        throw new Exception("The log file was empty.");
                    }
                    // Only the first line is read; it is parsed back into a LogItem to recover
                    // when the oldest entry in the file was written.
                    m_firstLogTime = new LogItem(logReader.ReadLine()).LogTime;
                }
            }
            catch (Exception ex)
            {
                m_firstLogTime = DateTime.MinValue;
                ErrorLog errorLog = new ErrorLog();
                errorLog.LogError("Unable to determine first log time from log file.", ex, ErrorLog.ErrorType.Warning);
                Trace.WriteLine(string.Format("Unable to determine first log time from log file - {0}", ex.Message));
            }
        }

        /// <summary>
        /// Buffers the supplied item for writing to the underlying log file
        /// </summary>
        /// <param name="item">The item to log</param>
        public void LogItem(LogItem item)
        {
            Trace.WriteLine("LogItem - Buffering Log Item");
            try
            {
                lock (s_logSync)
                {
                    // Fills in the period start when the file had no readable first entry or was
                    // just archived and truncated.
                    if (m_firstLogTime == DateTime.MinValue)
                        m_firstLogTime = item.LogTime;
                    m_logItems.Add(item);
                }

                // When the buffer holds MaxQueueSize items, for example the 50th item with a limit
                // of 50, every buffered item is flushed; ProcessQueue takes s_logSync itself.
                if (m_logItems.Count >= m_configuration.MaxQueueSize)
                {
                    ProcessQueue();
                }
            }
            catch (Exception ex)
            {
                ErrorLog errorLog = new ErrorLog();
                errorLog.LogError("An error occurred whilst logging an addressing service usage item.  Disabling Log Manager.", ex, ErrorLog.ErrorType.Error);
                Trace.WriteLine(string.Format("An error occurred whilst logging an item - {0}.  Disabling Log Manager.", ex.Message));
                // The exception stops here, so callers of LogItem never see logging failures and
                // must read HasLogFailed.
                m_hasLogFailed = true;
            }
        }

        /// <summary>
        /// Called when the log files need to be processed.
        /// </summary>
        public void ProcessQueue()
        {
            Trace.WriteLine("ProcessQueue - Processing Log Queue.");
            lock (s_logSync)
            {
                try
                {
                    try
                    {
                        //Write everything in the queue to the log.
                        using (StreamWriter logWriter = new StreamWriter(m_logFile.Open(FileMode.Append, FileAccess.Write)))
                        {
                            foreach (LogItem log in m_logItems)
                            {
                                logWriter.WriteLine(log.ToString());
                            }
                        }

                        // The buffer is cleared only after the writer has closed without error, so
                        // a failed write leaves every item queued for the fallback attempt or the
                        // next flush.
                        m_logItems.Clear();
                        // Updates the cached FileInfo so its Length includes the appended text.
                        m_logFile.Refresh();
                    }
                    catch (Exception ex)
                    {
                        // The first write failure switches m_logFile to the default file and
                        // retries the same buffer; once the default file is in use, the failure
                        // goes to the outer catch instead.
                        if (!m_defaultLogUsed)
                        {
                            Trace.WriteLine("Unable to write to Custom Log - Initialising Default Log.");
                            InitialiseDefaultLogFile();

                            using (StreamWriter logWriter = new StreamWriter(m_logFile.Open(FileMode.Append, FileAccess.Write)))
                            {
                                foreach (LogItem log in m_logItems)
                                {
                                    logWriter.WriteLine(log.ToString());
                                }
                            }

                            m_logItems.Clear();
                        }
                        else
                        {
                            //As a last resort, we give up if we cant log.
                            throw ex;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog errorLog = new ErrorLog();
                    errorLog.LogError("Unable to log Addressing Service calls to disk.", ex, ErrorLog.ErrorType.Error);
                    Trace.WriteLine(string.Format("Unable to log Addressing Service calls to disk - {0}.", ex.Message));
                    // Items stay buffered after a failure here, so the next flush tries to write
                    // them again together with newer ones.
                    m_hasLogFailed = true;
                }
            }
        }

        /// <summary>
        /// If required, archive the log file.
        /// </summary>
        public void RunArchiveLog()
        {
            Trace.WriteLine("RunArchiveLog - Check if log needs archiving and archive accordingly.");
            // The check and the archive both run under the log lock, so no flush appends to the
            // file between copying and truncating it. ArchiveLog failures are not caught here and
            // reach the caller.
            lock (s_logSync)
            {
                if (ShouldLogBeArchived())
                    ArchiveLog();
            }
        }

        /// <summary>
        /// Initialise the custom log file defined in the configuration.
        /// </summary>
        /// <returns>True if the custom log could be initialised, otherwise false.</returns>
        private bool InitialiseCustomLogFile()
        {
            bool success = false;
            try
            {
                // custom log file path not empty?
                if (!string.IsNullOrEmpty(m_configuration.LogFilePath))
                {
                    m_logFile = new FileInfo(m_configuration.LogFilePath);

                    // Custom log file exists?
                    if (!m_logFile.Exists)
                    {
                        // Creates an empty file and disposes the returned stream at once so no
                        // handle stays open; Refresh updates the cached Exists and Length.
                        m_logFile.Create().Dispose();
                        m_logFile.Refresh();
                    }
                }
                else
                    throw new Exception("No custom file path supplied.");

                success = true;
            }
            catch (Exception ex)
            {
                success = false;
                ErrorLog errorLog = new ErrorLog();
                errorLog.LogError("Error Initialising Custom Log File.", ex, ErrorLog.ErrorType.Warning);
                Trace.WriteLine(string.Format("Error Initialising Custom Log File - {0}", ex.Message));
            }
            return success;
        }

        /// <summary>
        /// Initialises the default log file to ALLUSERSPROFILE/.
        /// </summary>
        /// <returns></returns>
        private bool InitialiseDefaultLogFile()
        {
            bool success;

            try
            {

                // CreateSubdirectory also succeeds when the folder already exists, so repeated
                // calls reuse the same directory and file.
                DirectoryInfo dirInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                DirectoryInfo findItDir = dirInfo.CreateSubdirectory("findIT S2");
                DirectoryInfo logDir = findItDir.CreateSubdirectory("logs");

                m_logFile = new FileInfo(Path.Combine(logDir.FullName, "InternationalAddressVerify.log"));

                if (!m_logFile.Exists)
                {
                    m_logFile.Create().Dispose();
                    m_logFile.Refresh();
                }

                success = true;
                m_defaultLogUsed = true;
            }
            catch (Exception ex)
            {
                success = false;
                // Failure is reported by throwing with only the inner message kept, so callers see
                // an exception rather than a false result.
                throw new Exception(string.Format("Error initialising default log file - {0}", ex.Message));
            }
            return success;
        }

        /// <summary>
        /// Determines whether the log file should be archived - based on a number of 
        /// criteria - time period / file size - whichever is de-facto.
        /// </summary>
        /// <returns></returns>
        private bool ShouldLogBeArchived()
        {
            // Example with an upper limit of 10 MB, a lower limit of 1 MB and a one-day span: a 12
            // MB file is archived at once; a 2 MB file whose first entry is 30 hours old is
            // archived; a 500 KB file of that age is not. With m_firstLogTime at MinValue, the
            // elapsed time is huge, so only the lower size limit decides.
            bool shouldBeArchived = false;

            // Refresh so Length reads the file's current size rather than the value cached at the
            // last refresh.
            m_logFile.Refresh();

            //If we're over the upper log size, definitely archive.
            if (m_logFile.Length >= m_configuration.UpperLogFileSizeLimit)
                shouldBeArchived = true;
            else if ((DateTime.Now - m_firstLogTime >= m_configuration.LogArchiveTimeSpan) && (m_logFile.Length >= m_configuration.LowerLogFileSizeLimit))
                shouldBeArchived = true;

            return shouldBeArchived;
        }

        /// <summary>
        /// Archives the log file.
        /// </summary>
        private void ArchiveLog()
        {
            try
            {
                // The copy sits next to the log as <name>.tmp. The zip is named after the log plus
                // a ddMMyyyy_HHmmss stamp, so two archives in the same second share a zip name.
                // CopyTo does not overwrite, so a leftover .tmp file makes the archive fail.
                string tempFilePath = String.Format("{0}.tmp", m_logFile.FullName);
                string zipPath = Path.Combine(m_logFile.Directory.FullName, String.Format("{0}_{1}.zip", m_logFile.Name, DateTime.Now.ToString("ddMMyyyy_HHmmss")));

                //Copy the log to a temporary file in case the user is trying to log items as we archive.
                m_logFile.CopyTo(tempFilePath);

                //Zip the log file up.
                CreateZip(zipPath, tempFilePath);

                //Remove the temporary file.
                File.Delete(tempFilePath);

                //Reset the log file.
                m_logFile.Open(FileMode.Truncate, FileAccess.ReadWrite).Dispose();
                m_logFile.Refresh();
                // Resetting to MinValue lets the next buffered item start the new archive period.
                m_firstLogTime = DateTime.MinValue;
            }
            catch (Exception ex)
            {
                // The wrapped exception keeps only the original message and propagates out of
                // RunArchiveLog.
                throw new Exception(String.Format("Unable to archive log file - {0}", ex.Message));
            }
        }

        private static void CreateZip(String zipFilename, String filenameToZip)
        {
            // OpenOrCreate adds to an existing zip of the same name; an existing part for the temp
            // file is deleted first so it can be created again.
            using (Package zip = Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                // The part is named after the temp file, so the entry inside the zip ends in .tmp.
                string destFilename = ".\\" + Path.GetFileName(filenameToZip);
                Uri uri = PackUriHelper.CreatePartUri(new Uri(destFilename, UriKind.Relative));
                if (zip.PartExists(uri))
                {
                    zip.DeletePart(uri);
                }
                PackagePart part = zip.CreatePart(uri, "", CompressionOption.Normal);
                using (FileStream fileStream = new FileStream(filenameToZip, FileMode.Open, FileAccess.Read))
                {
                    using (Stream dest = part.GetStream())
                    {
                        CopyStream(fileStream, dest);
                    }
                }
            }
        }

        private static void CopyStream(System.IO.Stream source, System.IO.Stream target)
        {
            // Copies in 4096-byte chunks until Read returns 0, writing only the bytes actually
            // read in each pass.
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }
    }
}
