using System;
using System.Text;
using System.Diagnostics;

namespace lanvaTro2Service
{
    /// <summary>
    /// Writes to the Windows Event Log.
    /// A new Log for FindIT S2 will be automatically
    /// be created if one does not already exist
    /// </summary>
    public class ErrorLog
    {
        /// <summary>
        /// The values map directly onto EventLogEntryType, so the cast in LogError is exact.
        /// </summary>
        public enum ErrorType
        {
            Information = EventLogEntryType.Information,
            Warning = EventLogEntryType.Warning,
            Error = EventLogEntryType.Error
        }


        private EventLog m_eventLog;
        /// <summary>
        /// The Source (name) of this Event Logger
        /// </summary>
        private string m_eventSource;

        /// <summary>
        /// The name of this Event Log (as displayed in the 
        /// Event Viewer)
        /// </summary>
        private string m_logName;

        /// <summary>
        /// The name of the machine where the log resides.
        /// For the local machine the value is "." (dot).
        /// </summary>
        private string m_machineName;

        public ErrorLog()
        {
            try
            {
                m_eventSource = "findIT S2";
                m_logName = "findIT S2 Log";
                // "." stands for the local machine.
                m_machineName = ".";  // "." means look on this machine

                m_eventLog = new EventLog(
                                        m_logName,
                                        m_machineName,
                                        m_eventSource);

                // An event log may have an Event source and Log Name
                // registered even though the Log itself hasn't been created
                // yet, so we have to test here to see if a new Log needs
                // to be created
                if (ErrorLogExists())
                {
                    // The source exists but may be registered against another log. Re-registering
                    // moves it to this log.
                    string logName
                        = GetLogNameFromSource(m_eventSource, m_machineName);

                    if (logName != m_logName)
                    {
                        /// The name we are using for the log doesn't match
                        /// the name in the log name "registration".
                        DeleteErrorLog();
                        // Creating an event source needs administrative rights. Failures are only
                        // traced, and later writes then fall back to the trace.
                        CreateErrorLog();
                    }
                }
                else
                {
                    // Create a new Event Log.
                    CreateErrorLog();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Unable to Initialise findIT S2 Error Log - {0}", ex.Message));
            }
        }

        /// <summary>
        /// Record an error message in the Event Log
        /// associated with this store instance.
        /// </summary>
        /// <param name="error">Description of the error</param>
        /// <param name="ex">Exception object or null if no error</param>
        /// <param name="type">The type of the event log entry</param>
        public void LogError(string error, Exception ex, ErrorType type)
        {
            StringBuilder errorMessage = new StringBuilder();

            try
            {
                EventLogEntryType eventType
                    = (EventLogEntryType)type;

                errorMessage.AppendLine(error);
                errorMessage.AppendLine();

                // If we receved an exception object then
                // record it as well.
                while (ex != null)
                {
                    errorMessage.AppendLine("Exception -");
                    errorMessage.AppendLine();
                    errorMessage.AppendLine(ex.Message); //Exception Message
                    errorMessage.AppendLine();
                    errorMessage.AppendLine(ex.StackTrace); //Exception Details
                    errorMessage.AppendLine();
                    // Walks the whole inner-exception chain, outermost first.
                    ex = ex.InnerException;
                }

                // Write to the Log
                m_eventLog.WriteEntry(errorMessage.ToString(), eventType);
            }
            catch (Exception ex2) 
            { 
                // We must catch the exception because EventLog.WriteEntry can
                // throw an exception if the event text is too long - some text is converted
                // to Unicode and intermediate buffers are used so the length of the text
                // is can be different to that counted by a .NET StringBuilder - and worse
                // than that different Win32 API functions also use different intermediate buffers
                // of different lengths (e.g. some of them convert text from UCS-2 to UTF-7 which
                // can be twice as long) so any length check method is conjectural and can't 
                // guarantee avoiding a possible PathTooLong exception.
                // 
                // If we get here, then we could not write to the Event log
                // Write the error to the system trace at least.
                Trace.WriteLine(
                            string.Format(
                            "{0} - {1} (Could not write to Error Log.  Reason - {2})",
                            error,
                            errorMessage.ToString(),
                            ex2.Message
                      ));

            }
        }

        /// <summary>
        /// Find out if an event log with the given
        /// Event Source (name) already exists.
        /// </summary>
        /// <returns>True if the event source exists</returns>
        private bool ErrorLogExists()
        {
            return EventLog.SourceExists(m_eventSource);
        }

        /// <summary>
        /// Gets the name of the Log currently associated with
        /// the given Event Source
        /// </summary>
        /// <param name="source">The event source</param>
        /// <param name="machineName">The machine where the log resides</param>
        /// <returns>The name of the associated log</returns>
        private string GetLogNameFromSource(string source, string machineName)
        {

            return EventLog.LogNameFromSourceName(source, machineName);
        }

        /// <summary>
        /// Create a new _Event Log for this instance.
        /// Also associates a new Event Source.
        /// </summary>
        private void CreateErrorLog()
        {           
            // Registers the source against m_logName. Windows creates the log when the first entry
            // is written.
            EventLog.CreateEventSource(m_eventSource, m_logName);
        }

        private void DeleteErrorLog()
        {
            EventLog.DeleteEventSource(m_eventSource);
        }
    }
}
