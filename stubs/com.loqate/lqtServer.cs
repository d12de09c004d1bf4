// Stand-in for the address engine's server: loads the sample reference file and runs processes on it.
using System;
using System.Collections.Generic;

namespace com.loqate
{
    public class lqtServer : IDisposable
    {
        private serverStatus m_status = serverStatus.SERVER_UNINITIALIZED;
        private List<Dictionary<string, string>> m_rows;
        private readonly Dictionary<string, string> m_options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"DataDirectory", ""},
            {"DefaultCountry", ""},
            {"ForceCountry", ""},
            {"OutputCasing", "Upper"},
            {"MaxResults", "1000"},
            {"MinimumMatchscore", "0"},
            {"AddressLineSeparator", "|"},
            {"SuppressAddressFields", ""},
            {"CasingIgnoreFields", ""}
        };
        private int m_sessions;

        public static lqtServer create()
        {
            return new lqtServer();
        }

        public static void destroy(lqtServer server)
        {
            if (server != null) server.shutdown();
        }

        /// <summary>Loads the reference file from the data folder; getStatus tells whether it worked.</summary>
        public void init(string dataPath)
        {
            try
            {
                m_rows = ReferenceData.Load(dataPath);
                m_options["DataDirectory"] = dataPath;
                m_status = serverStatus.SERVER_OK;
            }
            catch (Exception)
            {
                m_rows = null;
                m_status = serverStatus.SERVER_ERROR;
            }
        }

        public serverStatus getStatus()
        {
            return m_status;
        }

        public void setOption(string name, string value)
        {
            m_options[name] = value ?? string.Empty;
        }

        public string getOption(string name)
        {
            string value;
            return m_options.TryGetValue(name, out value) ? value : string.Empty;
        }

        public int open()
        {
            return ++m_sessions;
        }

        public void close(int session)
        {
        }

        public void shutdown()
        {
            m_rows = null;
            m_status = serverStatus.SERVER_UNINITIALIZED;
        }

        /// <summary>Runs the listed processes for the record against the reference rows.</summary>
        public void process(lqtInputRecord record, lqtProcessList list, lqtProcessResult result)
        {
            result.m_records = new List<ResultRecord>();
            result.m_lastError = string.Empty;
            if (m_status != serverStatus.SERVER_OK || m_rows == null)
            {
                result.m_status = processStatus.PROCESS_SERVER_UNINITIALIZED;
                result.m_lastError = "Server not initialised";
                return;
            }
            if (record == null || list == null)
            {
                result.m_status = processStatus.PROCESS_INVALID_INPUT_RECORD;
                result.m_lastError = "No input record or process list";
                return;
            }
            try
            {
                result.m_records = new AddressMatcher(m_rows, m_options, record).Run(list);
                result.m_status = processStatus.PROCESS_OK;
            }
            catch (Exception ex)
            {
                result.m_status = processStatus.PROCESS_EXCEPTION;
                result.m_lastError = ex.Message;
            }
        }

        public void Dispose()
        {
        }
    }
}
