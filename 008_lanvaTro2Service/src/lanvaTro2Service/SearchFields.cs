/*
 * Parses one contact element into a search request and then carries that request's state and
 * results. The constructor creates the lists and counts before it parses anything, so they can be
 * read even when parsing fails. It then loads the XML and picks the data source with
 * FindDataSource. It checks that the engine has both handles, builds two engine records and routes
 * each attribute into the unique searches, the delete or output refs, or a Record1 field. Finally
 * it generates Record1 and builds an empty results table. Any exception on that path is caught and
 * recorded, so callers must check IsInitialised before they use Record1, SpecificDataSource or
 * FinalResultsTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace lanvaTro2Service
{
    /// <summary>
    /// The parsed &lt;contact .../&gt; input of a search, delete or output request, and the state
    /// and results of that request. The data source is named by specificdatasource (its id) or
    /// specificdatasourcenumber (its index), else the first one is used. uniqueref="v1;v2" with
    /// uniquerefcolumns="ds/table/col[:ds/table/col];..." gives unique searches, uniquerefs="a,b"
    /// the records to delete or output, and every other attribute is a field of Record1. A failure
    /// leaves IsInitialised false and the reason in InitialisationError.
    /// </summary>
    public class SearchFields : IDisposable
    {
        /// <summary>
        /// One unique search: the value to look for in one data source's table column.
        /// </summary>
        public class UniqueRefSearchInfo : Searching.UniqueRefSearchInfo
        {
            public string SearchValue { get { return UniqueRefValue; } }
        }

        #region Private Fields

        /// <summary>
        /// Set by the first Dispose, so any later call does nothing.
        /// </summary>
        private bool m_disposed;

        #endregion

        #region Public Properties

        public bool IsInitialised { get; private set; }
        public string InitialisationError { get; private set; }

        /// <summary>The input element, echoed inside the results XML (escaped text if it does not parse).</summary>
        public string InputData { get; private set; }

        public DataSource SpecificDataSource { get; private set; }
        public Record Record1 { get; private set; }
        public Record Record2 { get; private set; }

        public List<UniqueRefSearchInfo> UniqueSearches { get; private set; }
        public List<string> RefsOfRecordsToDeleteOrOutput { get; private set; }
        public List<string> UpdateInfo { get; private set; }

        /// <summary>The match key chosen for the search.</summary>
        public DataSource.MatchKey SearchInput { get; set; }

        public string FormattedInputFields
        {
            // Empty until a match key is chosen; otherwise the key's input fields are joined by
            // commas and then escaped, so fields Name and Postcode give the escaped form of
            // "Name,Postcode".
            get { return SearchInput == null ? string.Empty : Utils.EscapeString(string.Join(",", SearchInput.InputFields)); }
        }

        /// <summary>The chosen match key's minimum match score, 0 without one.</summary>
        public int MinScore
        {
            // A null or empty MinMatchScore gives 0, but a value that is not a whole number, such
            // as "70.5", makes Convert.ToInt32 throw a FormatException when this is read.
            get { return (SearchInput == null || string.IsNullOrEmpty(SearchInput.MinMatchScore)) ? 0 : Convert.ToInt32(SearchInput.MinMatchScore); }
        }

        /// <summary>The most the search record can score.</summary>
        public int MaxScore
        {
            // Gives 0 when the constructor failed before Record1 was built.
            get { return Record1 == null ? 0 : (int)Record1.MaxScorePossible; }
        }

        public int ResultCode { get; set; }
        public List<string> Warnings { get; private set; }
        public Dictionary<string, int> SearchResultCounts { get; private set; }
        public int TotalResultsCount { get; set; }
        public DataTable FinalResultsTable { get; private set; }
        public string MatchNodes { get; set; }
        public int TotalElapse { get; set; }
        public string SearchResults { get; set; }

        #endregion

        #region Constructor

        public SearchFields(string inputData)
        {
            // Until the XML loads, InputData holds the escaped raw text (null becomes empty), so a
            // request that does not parse still echoes its input; the parsed element's OuterXml
            // replaces it on success.
            InputData = Utils.EscapeString(inputData ?? string.Empty);
            UniqueSearches = new List<UniqueRefSearchInfo>();
            RefsOfRecordsToDeleteOrOutput = new List<string>();
            UpdateInfo = new List<string>();
            Warnings = new List<string>();
            SearchResultCounts = new Dictionary<string, int>();
            MatchNodes = string.Empty;

            try
            {
                // A load failure here, or in any later step, lands in the catch below and leaves
                // IsInitialised false.
                XmlNode input = ConfigurationFileReader.LoadDocumentFromString(inputData).DocumentElement;
                InputData = input.OuterXml;
                SpecificDataSource = FindDataSource(input);

                // Both handles must exist before a Record is built from the engine, so a data
                // source whose engine is not ready is reported by name here rather than failing
                // later.
                if (SpecificDataSource.Engine == null || SpecificDataSource.Engine.LooseHandle == null || SpecificDataSource.Engine.TightHandle == null)
                    throw new Exception(string.Format("The matching engine for the data source '{0}' is not initialised", SpecificDataSource.DataSourceName));

                Record1 = new Record(SpecificDataSource.Engine);
                Record2 = new Record(SpecificDataSource.Engine);

                // Read before the attribute loop because attributes come in document order, and
                // uniqueref may appear before uniquerefcolumns.
                string uniqueRefColumns = ConfigurationFileReader.GetOptionalStringAttributeValue(input, "uniquerefcolumns", string.Empty);
                foreach (XmlAttribute attribute in input.Attributes)
                {
                    // Names are lowered, so they match in any case; the three attributes that
                    // select the source or describe columns are already consumed and are skipped.
                    switch (attribute.Name.ToLower())
                    {
                        case "specificdatasource":
                        case "specificdatasourcenumber":
                        case "uniquerefcolumns":
                            break;
                        case "uniquerefs":
                            AddList(RefsOfRecordsToDeleteOrOutput, attribute.Value.Split(','));
                            break;
                        case "uniqueref":
                            // Without uniquerefcolumns the value becomes Record1's own unique ref;
                            // with it, each ';'-separated value becomes a search over its column
                            // set.
                            if (string.IsNullOrEmpty(uniqueRefColumns))
                                Record1.UniqueRef = attribute.Value;
                            else
                                AssignUniqueSearches(attribute.Value, uniqueRefColumns);
                            break;
                        default:
                            // Any attribute not named above is written into Record1 through the
                            // setter that Record.GetSetFunctions returns for its name.
                            Record.GetSetFunctions(attribute.Name).SetFunction(Record1, attribute.Value);
                            break;
                    }
                }

                // Runs only after every attribute is set, so the generated values reflect the
                // whole input.
                Record1.Generate();
                FinalResultsTable = CreateResultsTable(SpecificDataSource);
                IsInitialised = true;
            }
            catch (Exception ex)
            {
                // Only the message is kept. Properties set before the failure, such as
                // SpecificDataSource or Record1, keep their values.
                InitialisationError = ex.Message;
                IsInitialised = false;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Null checks cover a constructor that failed before the records or the table were made.
        /// </summary>
        public void Dispose()
        {
            if (!m_disposed)
            {
                if (Record1 != null) Record1.Dispose();
                if (Record2 != null) Record2.Dispose();
                if (FinalResultsTable != null) FinalResultsTable.Dispose();
                m_disposed = true;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Priority: the specificdatasource id first, then the specificdatasourcenumber index, then
        /// the first configured source. Only the text before the first comma of the id counts,
        /// trimmed and compared ignoring case, so " crm , web" selects the source with id "crm".
        /// The number is a zero-based index: with three sources "2" picks the last one, while "3",
        /// "-1" or "x" throw.
        /// </summary>
        private static DataSource FindDataSource(XmlNode input)
        {
            if (Configuration.Datasources == null || Configuration.Datasources.Count == 0)
                throw new Exception("No data sources are configured");

            string id = ConfigurationFileReader.GetOptionalStringAttributeValue(input, "specificdatasource", string.Empty).Split(',')[0].Trim();
            string number = ConfigurationFileReader.GetOptionalStringAttributeValue(input, "specificdatasourcenumber", string.Empty).Trim();

            if (!string.IsNullOrEmpty(id))
            {
                DataSource ds = Configuration.Datasources.Find(d => string.Equals(d.DataSourceID, id, StringComparison.OrdinalIgnoreCase));
                if (ds == null)
                    throw new Exception(string.Format("The data source '{0}' is not configured", id));
                return ds;
            }

            if (!string.IsNullOrEmpty(number))
            {
                int index;
                if (!int.TryParse(number, out index) || index < 0 || index >= Configuration.Datasources.Count)
                    throw new Exception(string.Format("The data source number '{0}' is not configured", number));
                return Configuration.Datasources[index];
            }

            return Configuration.Datasources[0];
        }

        /// <summary>
        /// Value i is searched in every column of column set i; the column sets are separated by
        /// ';', and the columns within a set by ':'.
        /// </summary>
        private void AssignUniqueSearches(string values, string columns)
        {
            // Values and column sets pair by position, and the extra items of the longer list are
            // ignored. For example, "A1;B2" with columns "p:q;r" gives three searches: A1 in p and
            // in q, and B2 in r. A blank value skips its whole set.
            string[] valueList = values.Split(';');
            string[] columnSets = columns.Split(';');

            for (int i = 0; i < valueList.Length && i < columnSets.Length; i++)
            {
                if (string.IsNullOrEmpty(valueList[i].Trim()))
                    continue;

                foreach (string column in columnSets[i].Split(':'))
                {
                    UniqueRefSearchInfo info = new UniqueRefSearchInfo();
                    info.LoadFromString(valueList[i].Trim(), column.Trim());
                    // A column entry that yields no data source id is dropped without a warning.
                    if (!string.IsNullOrEmpty(info.DataSourceID))
                        UniqueSearches.Add(info);
                }
            }
        }

        /// <summary>
        /// Keeps trimmed, non-blank entries in order, duplicates included, so "a, ,b,a" adds "a",
        /// "b" and "a".
        /// </summary>
        private static void AddList(List<string> list, string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrEmpty(value.Trim()))
                    list.Add(value.Trim());
            }
        }

        /// <summary>
        /// One column for every standard field and pass-through field, the comparison results, the
        /// component scores, the score and the search index.
        /// </summary>
        private static DataTable CreateResultsTable(DataSource ds)
        {
            DataTable table = new DataTable("Results");

            foreach (MatchITFields.MatchITField fld in MatchITFields.GetFields(MatchITFields.MatchITField.MatchITFieldTypes.StandardField).Values)
                table.Columns.Add(fld.Name, typeof(string));

            // A pass-through name already used by a standard field or an earlier mapping is
            // skipped, so each column name appears once.
            foreach (DataSource.FieldMapping fm in ds.FieldMappings)
            {
                if (!string.IsNullOrEmpty(fm.passThroughName) && !table.Columns.Contains(fm.passThroughName))
                    table.Columns.Add(fm.passThroughName, typeof(string));
            }

            table.Columns.Add("NameResult", typeof(string));
            table.Columns.Add("OrgResult", typeof(string));
            // These score columns, Score last among them, are the only int-typed columns; every
            // other column holds strings.
            foreach (string score in new string[] { "NameScore", "OrganizationScore", "AddressScore", "PostcodeScore", "EmailScore", "TelephoneScore", "DOBScore",
                "CustomField1Score", "CustomField2Score", "CustomField3Score", "CustomField4Score", "CustomField5Score", "CustomField6Score", "CustomField7Score", "CustomField8Score", "CustomField9Score", "Score" })
                table.Columns.Add(score, typeof(int));
            table.Columns.Add("SearchIndex", typeof(string));

            return table;
        }

        #endregion
    }
}
