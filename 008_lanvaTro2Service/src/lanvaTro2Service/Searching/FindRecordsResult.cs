/*
 * Parses a find-records reply from an XML string into a result holding one item per "results"
 * element, plus the reported total time. Each FindRecordsResultItem reads its own element: the
 * echoed search input through FindRecordsInput, the processed record, counts, warnings and one
 * Match per match element. The assignDataSourcesDelimited flag is passed from the outer
 * constructor down to each item's input, so the caller chooses how data sources are stored. All
 * parsing happens in constructors, and failures are reported through Success and LastError rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace lanvaTro2Service.Searching
{
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class FindRecordsResult
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LastError { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<FindRecordsResultItem> Results { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalTime { get; set; }

        public FindRecordsResult()
        {
            Initialise();
        }

        public FindRecordsResult(string xml, bool assignDataSourcesDelimited)
        {
            Initialise();
            LoadFromXML(xml, assignDataSourcesDelimited);
        }

        private void Initialise()
        {
            Results = new List<FindRecordsResultItem>();
            TotalTime = 0;
        }

        /// <summary>
        /// Any exception, whether from loading the document or from building an item, is caught and
        /// reported as Success = false with the message in LastError. Results then keeps the items
        /// added before the failure. Success = true and an empty LastError are set only after every
        /// item has loaded.
        /// </summary>
        private void LoadFromXML(string xml, bool assignDataSourcesDelimited)
        {
            try
            {
                Utils.DebugLog("##FindRecordsResult Load XML##");
                // The raw reply is passed to Utils.DebugLog before it is parsed, so it is logged
                // even when parsing then fails.
                Utils.DebugLog(xml);

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, XmlDocument does not fetch external resources such as DTDs or
                // external entities named in the reply.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xml);

                TotalTime = ConfigurationFileReader.GetIntegerValue(xmlDoc.DocumentElement, "totaltime");

                XmlNodeList resultsNodeList = ConfigurationFileReader.SelectNodes(xmlDoc.DocumentElement, "results");
                foreach (XmlNode resultNode in resultsNodeList)
                {
                    FindRecordsResultItem item = new FindRecordsResultItem(resultNode, assignDataSourcesDelimited);
                    Results.Add(item);
                }

                Success = true;
                LastError = string.Empty;
            }
            catch (Exception ex)
            {
                Success = false;
                LastError = string.Format("An error occurred initialising the FindRecordsResult object - {0}", ex.Message);
            }
        }
    }

    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class FindRecordsResultItem
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ResultCode { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public FindRecordsInput Input { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string InputFields { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Record NormalisedRecord { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<Match> Matches { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<string> Warnings { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Count { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PotentialCount { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Elapsed { get; set; }

        public FindRecordsResultItem()
        {
            Initialise();
        }

        public FindRecordsResultItem(XmlNode node, bool assignDataSourcesDelimited)
        {
            Initialise();
            LoadFromXML(node, assignDataSourcesDelimited);
        }

        private void Initialise()
        {
            // This is the default before parsing; a loaded item takes its code from the
            // "resultcode" element. Input and NormalisedRecord are not created here, so they are
            // null on a parameterless instance.
            ResultCode = 1;
            Matches = new List<Match>();
            Warnings = new List<string>();
            Count = 0;
            PotentialCount = 0;
            Elapsed = 0;
        }

        private void LoadFromXML(XmlNode node, bool assignDataSourcesDelimited)
        {
            ResultCode = ConfigurationFileReader.GetIntegerValue(node, "resultcode");
            Input = new FindRecordsInput();
            // The echoed search sits under "data/contact". assignDataSourcesDelimited decides
            // whether its data sources land in the list or in the delimited string.
            Input.LoadFromInputXMLNode(ConfigurationFileReader.SelectNode(node, "data/contact"), assignDataSourcesDelimited);
            InputFields = ConfigurationFileReader.GetStringValue(node, "searchinputfields");
            NormalisedRecord = new Record();
            NormalisedRecord.LoadFromDataProcessedXMLNode(ConfigurationFileReader.SelectNode(node, "dataProcessed"));
            Count = ConfigurationFileReader.GetIntegerValue(node, "count");
            PotentialCount = ConfigurationFileReader.GetIntegerValue(node, "potentialcount");
            XmlNodeList warningsNodeList = ConfigurationFileReader.SelectNodes(node, "warning");
            foreach (XmlNode warningNode in warningsNodeList)
            {
                // Only each warning element's text is kept, in document order.
                Warnings.Add(warningNode.InnerText);
            }

            Match m;
            XmlNodeList matchesNodeList = ConfigurationFileReader.SelectNodes(node, "matches/match");
            foreach (XmlNode matchNode in matchesNodeList)
            {
                m = new Match(matchNode);
                Matches.Add(m);
            }
            // The elapsed time is read from an element named "elapse".
            Elapsed = ConfigurationFileReader.GetIntegerValue(node, "elapse");
        }
    }
}
