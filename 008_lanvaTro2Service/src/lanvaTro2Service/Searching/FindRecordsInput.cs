/*
 * Holds one search request and converts it both ways: GetSearchXML writes it out as a single
 * self-closing "contact" element, and LoadFromInputXMLNode reads the same shape back from a reply.
 * Data sources can be given either as a list or as one ready-joined string, and the two must not
 * both be set when writing. Unique-reference searches are flattened into two parallel
 * semicolon-separated strings, one of values and one of columns, which are split and paired by
 * position when read back. The search record's own fields come from Record and are written into
 * the same element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace lanvaTro2Service.Searching
{
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class FindRecordsInput
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<string> SpecificDataSources { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<UniqueRefSearchInfo> UniqueRefSearches { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Record SearchRecord { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SpecificDataSourcesDelimited { get; set; }

        public FindRecordsInput()
        {
            Initialise();
        }

        /// <summary>
        /// Throws if both SpecificDataSources and SpecificDataSourcesDelimited are set. It also
        /// needs SearchRecord to be non-null, which Initialise guarantees unless a caller replaces
        /// it. Each attribute value passes through Utils.EscapeString before being placed in
        /// quotes.
        /// </summary>
        public string GetSearchXML()
        {
            StringBuilder xml = new StringBuilder("<contact ");

            xml.AppendFormat("specificdatasource=\"{0}\" ", Utils.EscapeString(GetSpecificDataSourcesString()));
            xml.AppendFormat(" uniqueRef=\"{0}\" ", Utils.EscapeString(GetUniqueRefsString()));
            xml.AppendFormat(" uniquerefcolumns=\"{0}\" ", Utils.EscapeString(GetUniqueRefColumnsString()));
            // The record's output is inserted inside the contact element, before " />" closes it.
            xml.Append(SearchRecord.GetSearchXML(false));
            xml.AppendFormat(" />");

            return xml.ToString();
        }

        /// <summary>
        /// assignDataSourcesDelimited decides where the "specificdatasource" attribute lands: true
        /// keeps it as one string in SpecificDataSourcesDelimited, and false splits it into
        /// SpecificDataSources.
        /// </summary>
        public void LoadFromInputXMLNode(System.Xml.XmlNode node, bool assignDataSourcesDelimited)
        {
            SetSpecificDataSources(ConfigurationFileReader.GetOptionalStringAttributeValue(node, "specificdatasource", string.Empty), assignDataSourcesDelimited);
            SetUniqueRefSearchInfo(ConfigurationFileReader.GetOptionalStringAttributeValue(node, "uniqueref", string.Empty), ConfigurationFileReader.GetOptionalStringAttributeValue(node, "uniquerefcolumns", string.Empty));
            SearchRecord.LoadFromXMLNode(node, true);
        }

        private void Initialise()
        {
            SpecificDataSources = new List<string>();
            UniqueRefSearches = new List<UniqueRefSearchInfo>();
            SearchRecord = new Record();
            SpecificDataSourcesDelimited = string.Empty;
        }

        /// <summary>
        /// The list wins when it has any non-empty entry; otherwise the delimited string is used as
        /// given, and with neither set the result is empty. For example, SpecificDataSources of
        /// "A", "", "B" gives "A,B", since empty entries are skipped and commas go only between the
        /// kept ones.
        /// </summary>
        private string GetSpecificDataSourcesString()
        {
            StringBuilder sources = new StringBuilder();
            if (SpecificDataSources != null)
            {
                if (SpecificDataSources.Where(x => !string.IsNullOrEmpty(x)).Count() > 0 && !string.IsNullOrEmpty(SpecificDataSourcesDelimited))
                {
                    throw new Exception("When defining specific data sources to query, only use one of the following properties, not both - SpecificDataSources or SpecificDataSourcesDelimited");
                }
                else if (SpecificDataSources.Where(x => !string.IsNullOrEmpty(x)).Count() > 0)
                {
                    bool isFirst = true;
                    foreach (string source in SpecificDataSources.Where(x => !string.IsNullOrEmpty(x)))
                    {
                        if (!isFirst)
                        {
                            sources.Append(",");
                        }
                        else
                        {
                            isFirst = false;
                        }
                        sources.Append(source);
                    }
                }
                else
                {
                    sources.Append(SpecificDataSourcesDelimited);
                }
            }
            else
            {
                sources.Append(SpecificDataSourcesDelimited);
            }
            return sources.ToString();
        }
        /// <summary>
        /// Joins each UniqueRefValue with ";", so two searches with values "123" and "X9" give
        /// "123;X9". Its order must match GetUniqueRefColumnsString so that values and columns line
        /// up when the pair is split again.
        /// </summary>
        private string GetUniqueRefsString()
        {
            StringBuilder uniqueRefs = new StringBuilder();
            if (UniqueRefSearches != null)
            {
                bool isFirst = true;
                foreach (UniqueRefSearchInfo uniqueRef in UniqueRefSearches)
                {
                    if (!isFirst)
                    {
                        uniqueRefs.Append(";");
                    }
                    else
                    {
                        isFirst = false;
                    }
                    uniqueRefs.Append(uniqueRef.UniqueRefValue);
                }
            }
            return uniqueRefs.ToString();
        }
        private string GetUniqueRefColumnsString()
        {
            StringBuilder uniqueColumns = new StringBuilder();
            if (UniqueRefSearches != null)
            {
                bool isFirst = true;
                foreach (UniqueRefSearchInfo uniqueRef in UniqueRefSearches)
                {
                    if (!isFirst)
                    {
                        uniqueColumns.Append(";");
                    }
                    else
                    {
                        isFirst = false;
                    }
                    uniqueColumns.Append(uniqueRef.GetUniqueRefColumnString());
                }
            }

            return uniqueColumns.ToString();
        }

        /// <summary>
        /// An empty or missing attribute returns early and leaves both properties as they were.
        /// Otherwise parts are trimmed and blanks dropped: " A , ,B" with
        /// assignDataSourcesDelimited false becomes the list "A", "B".
        /// </summary>
        private void SetSpecificDataSources(string dataSourcesString, bool assignDataSourcesDelimited)
        {
            if (string.IsNullOrEmpty(dataSourcesString)) { return; }

            if (assignDataSourcesDelimited)
            {
                SpecificDataSourcesDelimited = dataSourcesString;
            }
            else
            {
                SpecificDataSources = new List<string>();
                string[] sources = dataSourcesString.Split(',');
                foreach (string source in sources)
                {
                    string s = source.Trim();
                    if (!string.IsNullOrEmpty(s))
                    {
                        SpecificDataSources.Add(s);
                    }
                }
            }
        }
        /// <summary>
        /// Both strings are needed, and if either is empty nothing changes. Once both are present
        /// the list is replaced, and entries are built only when the counts agree. "1;2" with
        /// "colA;colB" pairs 1 with colA and 2 with colB, while "1;2" with "colA" leaves the new
        /// list empty.
        /// </summary>
        private void SetUniqueRefSearchInfo(string values, string columns)
        {
            if (string.IsNullOrEmpty(values) || string.IsNullOrEmpty(columns)) { return; }

            UniqueRefSearches = new List<UniqueRefSearchInfo>();
            string[] uniqueRefValues = values.Split(';');
            string[] uniqueRefColumns = columns.Split(';');
            if (uniqueRefValues.Length == uniqueRefColumns.Length)
            {
                for (int i = 0; i < uniqueRefValues.Length; i++)
                {
                    UniqueRefSearchInfo info = new UniqueRefSearchInfo();
                    info.LoadFromString(uniqueRefValues[i], uniqueRefColumns[i]);
                    UniqueRefSearches.Add(info);
                }
            }
        }
    }
}
