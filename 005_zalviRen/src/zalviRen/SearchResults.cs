/*
 * Turns a search-result XML string into objects. LoadResults parses the document, detects whether
 * it is a single results element or a resultsroot wrapping several, and hands the chosen element
 * to AssignResults. AssignResults fills the result code, the count, the warnings, the echoed input
 * (InputData) and one Match per match element. The processed-input dictionary is filled only when
 * index is 0 and keeps its entries across calls, while results and warnings are rebuilt on each
 * load.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace zalviRen
{
    [Serializable]
    public class SearchResults: Object
    {
        private List<string> m_warnings;
        private InputData m_input;
        private List<Match> m_results;
        /// <summary>
        /// Starts empty, holds the XmlException message after a failed load and becomes null after
        /// a successful one.
        /// </summary>
        private string m_loadError = string.Empty;
        private string m_resultCode = string.Empty;
        private string m_resultCount = string.Empty;
        private string m_elapsedTime = string.Empty;
        /// <summary>
        /// Created once with the object and never cleared, so it accumulates over every LoadResults
        /// call with index 0.
        /// </summary>
        private Dictionary<string, string> m_processedInput = new Dictionary<string, string>();

        public string LoadError { get { return m_loadError; } }
        public string ResultCode { get { return m_resultCode; } }
        public string ResultCount { get { return m_resultCount; } set { m_resultCount = value; } }
        public string ElapsedTime { get { return m_elapsedTime; } }
        public List<string> Warnings { get { return m_warnings; } set { m_warnings = value; } }
        public InputData Input { get { return m_input; } }
        public List<Match> Results { get { return m_results; } }

        public Dictionary<string, string> ProcessedInput { get { return m_processedInput; } }
        
        public SearchResults()
        {
        }

        /// <summary>
        /// Returns false on malformed XML and true otherwise. index picks which results element to
        /// read under resultsroot; in a single-results document it only decides whether
        /// dataProcessed is read. Only XmlException is caught, so other exceptions reach the
        /// caller.
        /// </summary>
        public bool LoadResults(string xml, int index)
        {
            try
            {
                StringReader sr = new StringReader(xml);
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sr);
                bool multiRecordRequest = false;

                // Fresh lists on each call, so a second load drops earlier matches and warnings;
                // AssignResults appends to these and must run after this.
                m_results = new List<Match>();
                m_warnings = new List<string>();

                XmlNode dataProcessed;
                if (xDoc.SelectSingleNode("/resultsroot") != null)
                {
                    multiRecordRequest = true;
                    dataProcessed = xDoc.SelectSingleNode("/resultsroot/results/dataProcessed");
                }
                else
                {
                    dataProcessed = xDoc.SelectSingleNode("/results/dataProcessed");
                }

                // Dictionary.Add throws on a name already present, so loading index 0 twice on one
                // object raises an exception that the catch below does not handle.
                if (index == 0 && dataProcessed != null)
                {
                    foreach (XmlNode node in dataProcessed)
                    {
                        m_processedInput.Add(lanvaTro2Service.ConfigurationFileReader.GetStringAttributeValue(node, "name"), lanvaTro2Service.Utils.UnescapeString(lanvaTro2Service.ConfigurationFileReader.GetStringAttributeValue(node, "value")));
                    }
                }

                if (multiRecordRequest)
                {
                    XmlNodeList results = xDoc.SelectNodes("/resultsroot/results");
                    // XmlNodeList yields null for an index past the end, for example index 3 with
                    // two results elements. Nothing is then assigned, and the code, count and
                    // input keep their earlier values.
                    XmlNode currResult = results[index];

                    if (currResult != null)
                        AssignResults(currResult);
                    // The multi-record shape has one shared totaltime, while a single results
                    // element carries its own elapse.
                    m_elapsedTime = xDoc.SelectSingleNode("/resultsroot/totaltime").InnerText;
                }
                else
                {
                    AssignResults(xDoc.SelectSingleNode("/results"));
                    m_elapsedTime = xDoc.SelectSingleNode("/results/elapse").InnerText;
                }

                m_loadError = null;
                return true;
            }
            catch (XmlException xex)
            {
                m_loadError = xex.Message;
                return false;
            }
        }

        /// <summary>
        /// Paths are relative to the given results element; resultcode and count must be present,
        /// and warnings are appended in document order.
        /// </summary>
        private void AssignResults(XmlNode results)
        {
            XmlNode resultCodeNode = results.SelectSingleNode("resultcode");
            m_resultCode = resultCodeNode.InnerText;
            XmlNode countNode = results.SelectSingleNode("count");
            m_resultCount = countNode.InnerText;

            XmlNode elapseNode = results.SelectSingleNode("elapse");

            XmlNodeList xnlWarnings = results.SelectNodes("warning");
            foreach (XmlNode xn in xnlWarnings)
            {
                m_warnings.Add(xn.InnerText);
            }


            m_input = new InputData(results.SelectSingleNode("data"));

            XmlNodeList xnlResults = results.SelectNodes("matches/match");

            foreach (XmlNode xn in xnlResults)
            {
                m_results.Add(new Match(xn));
            }
        }

        [Serializable]
        public class InputData: Object
        {
            [Serializable]
            public struct InputField
            {
                public string name;
                public string value;
            }

            private List<InputField> m_inputFields;
            public List<InputField> InputFields { get { return m_inputFields; } }

            public InputData(XmlNode InputNode)
            {
                LoadInputData(InputNode);
            }

            private void LoadInputData(XmlNode InputNode)
            {
                m_inputFields = new List<InputField>();
                InputField f;

                // Each attribute becomes one field in document order, with its value kept as
                // written, unlike Match, which unescapes. Reusing f is fine because Add stores a
                // copy of the struct.
                foreach (XmlAttribute a in InputNode.Attributes)
                {
                    f.name = a.Name;
                    f.value = a.Value;
                    m_inputFields.Add(f);
                }
            }
        }

        [Serializable]
        public class Match: Object
        {
            [Serializable]
            public struct OutputField
            {
                public string name;
                public string value;
            }

            private List<OutputField> m_outputFields;
            public List<OutputField> OutputFields { get { return m_outputFields; } }

            public Match(XmlNode MatchNode)
            {
                LoadMatch(MatchNode);
            }

            /// <summary>
            /// Compares lowercased names, so Score and SCORE match. With no match, Find returns a
            /// default OutputField whose value is null; a null argument throws, and the catch also
            /// returns null.
            /// </summary>
            public string GetOutputFieldValue(string outputFieldName)
            {
                try
                {
                    return m_outputFields.Find(opf => opf.name.ToLower() == outputFieldName.ToLower()).value;
                }
                catch { return null; }
            }

            private void LoadMatch(XmlNode MatchNode)
            {
                m_outputFields = new List<OutputField>();
                OutputField o;

                foreach (XmlAttribute a in MatchNode.Attributes)
                {
                    o.name = a.Name;
                    o.value = lanvaTro2Service.Utils.UnescapeString(a.Value);
                    m_outputFields.Add(o);
                }
            }
        }
    }
}
