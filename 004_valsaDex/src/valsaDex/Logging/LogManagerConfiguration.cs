/*
 * Reads logging settings from an XML file once, during construction, and exposes them as read-only
 * properties. Each setting is an optional element under the document root, read through
 * ConfigurationFileReader with a default passed in; the archive span is assembled from separate
 * day, hour, minute and second elements. A failure while loading or reading leaves logging
 * disabled and puts a message in ErrorMessage instead of throwing, so callers check IsEnabled and
 * ErrorMessage after construction.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using lanvaTro2Service;

namespace valsaDex.Logging
{
    public class LogManagerConfiguration
    {
        #region Class Data Members

        /// <summary>
        /// Defaults are 1000 queued entries, a 60-day archive span and size limits of 10240 = 10 ×
        /// 1024 and 10485760 = 10 × 1024 × 1024.
        /// </summary>
        private const int DEFAULT_MAX_QUEUE_SIZE = 1000;
        private const int DEFAULT_LOG_INTERVAL_DAYS = 60;
        private const int DEFAULT_MIN_LOG_SIZE = 10240;       // only relevant for logging into the files
        private const int DEFAULT_MAX_LOG_SIZE = 10485760;      // only relevant for logging into the files

        private bool m_isEnabled;
        private string m_errorMessage;
        private string m_logFilePath;
        private int m_maxQueueSize;
        private TimeSpan m_logArchiveTimeSpan;
        private int m_lowerLogFileSizeLimit;        // only relevant for logging into the files
        private int m_upperLogFileSizeLimit;        // only relevant for logging into the files

        /// <summary>
        /// Both lists start empty and are only appended to, so each ends up holding upper-cased,
        /// trimmed names from its comma-separated setting.
        /// </summary>
        private List<string> m_inputFields = new List<string>();
        private List<string> m_outputFields = new List<string>();

        #endregion


        #region Public Class Properties

        public bool IsEnabled
        {
            get { return m_isEnabled; }
        }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
        }

        public string LogFilePath
        {
            get { return m_logFilePath; }
        }

        public int MaxQueueSize
        {
            get { return m_maxQueueSize; }
        }

        public TimeSpan LogArchiveTimeSpan
        {
            get { return m_logArchiveTimeSpan; }
        }

        public int UpperLogFileSizeLimit
        {
            get { return m_upperLogFileSizeLimit; }
        }

        public int LowerLogFileSizeLimit
        {
            get { return m_lowerLogFileSizeLimit; }
        }

        public List<string> InputFields
        {
            get { return m_inputFields; }
        }

        public List<string> OutputFields
        {
            get { return m_outputFields; }
        }

        #endregion


        public LogManagerConfiguration(string filePath)
        {
            Initialise(filePath);
        }

        // loads the configure settings from a file
        private void Initialise(string filePath)
        {
            try
            {
                // clear any previous settings
                m_errorMessage = string.Empty;

                // load the file
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(filePath);

                m_isEnabled = ConfigurationFileReader.GetOptionalBooleanValue(xDoc.DocumentElement, "enabled", false).Value;
                m_logFilePath = ConfigurationFileReader.GetOptionalStringValue(xDoc.DocumentElement, "logFilePath", string.Empty);
                m_maxQueueSize = ConfigurationFileReader.GetOptionalIntegerValue(xDoc.DocumentElement, "maxQueueSize", DEFAULT_MAX_QUEUE_SIZE);
                // Days default to 60 and the other parts to 0, so with no settings the span is
                // exactly 60 days; setting only hours to 12 still keeps the 60 days, giving
                // 60.12:00:00.
                int logIntervalDays = ConfigurationFileReader.GetOptionalIntegerValue(xDoc.DocumentElement, "logArchiveTimeSpan/days", DEFAULT_LOG_INTERVAL_DAYS);
                int logIntervalHours = ConfigurationFileReader.GetOptionalIntegerValue(xDoc.DocumentElement, "logArchiveTimeSpan/hours", 0);
                int logIntervalMinutes = ConfigurationFileReader.GetOptionalIntegerValue(xDoc.DocumentElement, "logArchiveTimeSpan/minutes", 0);
                int logIntervalSeconds = ConfigurationFileReader.GetOptionalIntegerValue(xDoc.DocumentElement, "logArchiveTimeSpan/seconds", 0);
                m_logArchiveTimeSpan = new TimeSpan(logIntervalDays, logIntervalHours, logIntervalMinutes, logIntervalSeconds);
                m_lowerLogFileSizeLimit = ConfigurationFileReader.GetOptionalIntegerValue(xDoc.DocumentElement, "lowerLogFileSizeLimit", DEFAULT_MIN_LOG_SIZE);
                m_upperLogFileSizeLimit = ConfigurationFileReader.GetOptionalIntegerValue(xDoc.DocumentElement, "upperLogFileSizeLimit", DEFAULT_MAX_LOG_SIZE);

                // Empty entries are skipped before trimming, so "a, b,,c" gives A, B, C, while an
                // entry of only spaces passes the check and is added as an empty string after
                // Trim.
                string[] inputFields = ConfigurationFileReader.GetOptionalStringValue(xDoc.DocumentElement, "inputFields", string.Empty).Split(',');
                foreach (string field in inputFields)
                    if (!string.IsNullOrEmpty(field))
                        m_inputFields.Add(field.ToUpper().Trim());

                string[] outputFields = ConfigurationFileReader.GetOptionalStringValue(xDoc.DocumentElement, "outputFields", string.Empty).Split(',');
                foreach (string field in outputFields)
                    if (!string.IsNullOrEmpty(field))
                        m_outputFields.Add(field.ToUpper().Trim());
            }
            catch (Exception ex)
            {
                // Settings read before the failure keep their values; only IsEnabled and
                // ErrorMessage are forced here.
                m_isEnabled = false;
                m_errorMessage = string.Format("An error occured initialising the logging configuration - {0}", ex.Message);
            }
        }
    }
}
