/*
 * Converts a native lqtProcessResult into a serialisable ProcessResult. Each constructor first
 * creates an empty ResultItems list. The result-taking constructor then sets the item cap and
 * copies the status, accuracy code, last error and up to that many items.
 */
using System.Collections.Generic;
using System;
using System.Runtime.Serialization;
using lanvaTro2Service;
using com.loqate;
namespace valsaDex
{
    [DataContract(Namespace = "http://www.ixvonix.example/matchit_api/webservices/")]
    public class ProcessResult
    {
        public ProcessResult()
        {
            Initialise();
        }
        public ProcessResult(lqtProcessResult result, int maxResults)
        {
            Initialise();
            // A zero or negative maxResults keeps the int.MaxValue cap, so every item is copied.
            if(maxResults > 0)
            {
                m_maxResults = maxResults;
            }
            // Initialise must run first, because AssignResult adds to ResultItems.
            AssignResult(result);
        }
        #region Properties

        [DataMember()]
        public string AccuracyCode { get; set; }

        [DataMember()]
        public List<ProcessResultItem> ResultItems { get; set; }

        [DataMember()]
        public ResultStatus Status { get; set; }

        [DataMember()]
        public string LastError { get; set; }

        #endregion
        [DataContract(Namespace = "http://www.ixvonix.example/matchit_api/webservices/")]
        public enum ResultStatus { [EnumMember] psException, [EnumMember] psInvalidInputRecord, [EnumMember]psOK, [EnumMember] psServerUninitialized }
        #region Methods

        private void AssignResult(lqtProcessResult processResult)
        {
            try
            {
                // Matches the native status name case-insensitively. If no member matches, the
                // catch logs it and Status keeps its default, psException.
                Status = (ResultStatus)Enum.Parse(typeof(ResultStatus), processResult.getStatus().ToString(), true);
            }
            catch
            {
                Utils.DebugLog(String.Format("Unable to parse '{0}' as type 'ResultStatus'", processResult.getStatus().ToString()));
            }

            AccuracyCode = processResult.getAccuracyCode();
            LastError = processResult.getLastError();

            uint count = processResult.getCount();
            // Copies min(count, cap) items. With count 5 and maxResults 3, items 0, 1 and 2 are
            // added.
            for (uint itemIndex=0; (itemIndex < count) && (itemIndex < m_maxResults); itemIndex++)
            {
                ResultItems.Add(new ProcessResultItem(processResult, itemIndex));
            }
        }

        private void Initialise()
        {
            ResultItems = new List<ProcessResultItem>();
        }

        // Fields 

        private int m_maxResults = int.MaxValue;

        #endregion
    }
}
