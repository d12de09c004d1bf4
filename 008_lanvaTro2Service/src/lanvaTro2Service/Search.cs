/*
 * Runs one datasource search, plus delete, output and update operations on indexed records, each
 * returning an XML string. FindMatches parses the request into SearchFields, picks a match key,
 * and reads candidate rows from the datasource's Database object. ProcessMatch scores each row:
 * unique and exact rows take a fixed score, and the rest are compared field by field against the
 * input record. Accepted rows collect in the SearchFields results table;
 * GenerateXMLMatchResultsNodes turns the best of them into match elements, and GenerateResultsXML
 * wraps everything in a results element stored back in SearchFields. When run through
 * ThreadPoolCallback the XML declaration is left out so the output can nest inside a larger
 * document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Data;
using System.Threading;
using System.Security.Principal;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace lanvaTro2Service
{	  
    /// <summary>
    /// Summary description for Search.
    /// </summary>
    public class Search
    {
        #region Private Fields

        /// <summary>
        /// Whether the search was a multi search
        /// </summary>
        private bool m_multisearch;

        /// <summary>
        /// Set by ThreadPoolCallback once the result is stored; the default constructor leaves it
        /// null.
        /// </summary>
        private ManualResetEvent m_doneEvent;

        /// <summary>
        /// Result of the pooled FindMatches call, exposed through SearchResult once the event has
        /// been set.
        /// </summary>
        private string m_returnVal;
        /// <summary>
        /// Request XML handed to FindMatches by the callback.
        /// </summary>
        private string m_data; 
        #endregion

        #region Public Properties

        /// <summary>
        /// The search result
        /// </summary>
        public string SearchResult
        {        
            get { return m_returnVal; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Default empty constructor
        /// </summary>
        public Search()
        {
            m_doneEvent = null;
            m_data = null;
        }

        /// <summary>
        /// Constructing object for multi search
        /// </summary>
        /// <param name="data">The input data</param>
        /// <param name="doneEvent">The associated multi search event</param>
        public Search(string data, ManualResetEvent doneEvent)
        {
            m_data = data;
            m_doneEvent = doneEvent;
        }

        #endregion

        /// <summary>
        /// Thread pool callback method
        /// </summary>
        /// <param name="arg">The windows identity object to impersonate</param>
        public void ThreadPoolCallback(Object arg)
        {
            // The search runs under the Windows identity supplied by the queuing thread, so
            // database access uses that account; impersonation ends when the using block disposes
            // the context.
            using (WindowsImpersonationContext context = ((WindowsIdentity)arg).Impersonate())
            {              
                // Set before searching so GenerateResultsXML omits the XML declaration, letting
                // MultiSearch place this results element under its own root.
                m_multisearch = true;
                m_returnVal = this.FindMatches(m_data);
                // Signalled only after m_returnVal is assigned, so a thread woken by the event
                // reads the finished result.
                m_doneEvent.Set();                              
            }            
        }

        #region Public Methods

        /// <summary>
        /// Search - returns an XML string of results from the FIND engine + the original data
        /// </summary>
        /// <param name="InputData">XML string of the search input fields</param>
        /// <returns>string</returns>
        public string FindMatches(string InputData)
        {
           
            // Start of the timer whose difference becomes TotalElapse on success.
            int qStart = Environment.TickCount;                                    
            using (SearchFields searchFields = new SearchFields(InputData))
            {
                try
                {                  
                    // Each failed check throws, and the catch below turns the message into a
                    // warning inside a resultcode 0 block, so callers always get results XML
                    // rather than an exception.
                    if (!Configuration.Status)
                        throw new Exception("Configuration Status Inactive");

                    if (!String.IsNullOrEmpty(Service1.ServiceError))
                        throw new Exception(String.Format("Web Service Error 1 - {0}", Service1.ServiceError));
                  
                    if (!searchFields.IsInitialised)
                        throw new Exception(searchFields.InitialisationError);

                    // DetermineSearchInput always runs first, because of the short-circuit order,
                    // and sets SearchInput when it finds a key; the search is abandoned only when
                    // no key is found and no unique searches were supplied either.
                    if (!this.DetermineSearchInput(searchFields) && (searchFields.UniqueSearches.Count == 0))
                        throw new Exception(String.Format("An appropriate search key could not be determined for the datasource '{0}' - Please check the matchKeySettings file", searchFields.SpecificDataSource.DataSourceName));

                    using (Database dbObj = Configuration.DatabaseObject(searchFields.SpecificDataSource))
                    {
                        // The connection must be open before FindMatchingRecords issues the query.
                        dbObj.Connect();
                        using (IDataReader rdr = dbObj.FindMatchingRecords(searchFields))
                        {
                            // Only the previous row's record number is remembered, so the checks
                            // below merge consecutive rows for one record, not rows for that
                            // record spread apart.
                            string ProcessedMatchRecNumber = null;
                            string acceptedSearchIndex = string.Empty;
                            while (rdr.Read())
                            {
                                string currentMatchRecNumber = dbObj.SafeGetValue(rdr, 0);  // 0 assumes RecNumber is the 1st field                               
                                // The SearchResultCounts tally below is raised for every row read,
                                // including rows the duplicate check then skips, so the limit
                                // warning reflects raw rows per search index.
                                string currentSearchIndex = dbObj.SafeGetValue(rdr, "SearchIndex");

                                // testing for maxrecords per search
                                if (searchFields.SearchResultCounts.ContainsKey(currentSearchIndex))
                                    searchFields.SearchResultCounts[currentSearchIndex] = searchFields.SearchResultCounts[currentSearchIndex] + 1;
                                else
                                    searchFields.SearchResultCounts.Add(currentSearchIndex, 1);

                                // If we've already processed a match for this rec number, skip it when it was
                                // already matched under a different search key
                                if (ProcessedMatchRecNumber == currentMatchRecNumber)
                                {
                                    // For rows (R1, index A) then (R1, index B): if A's row was
                                    // accepted, B's row is skipped; if A's row fell below
                                    // MinScore, acceptedSearchIndex is still empty and B's row is
                                    // scored. A second row for R1 under index A is scored again.
                                    if (!String.IsNullOrEmpty(acceptedSearchIndex) && acceptedSearchIndex != currentSearchIndex)
                                        continue;
                                }
                                else
                                {
                                    // A new record number resets the accepted index, so the first
                                    // row of each record is always scored.
                                    ProcessedMatchRecNumber = currentMatchRecNumber;
                                    acceptedSearchIndex = string.Empty;
                                }
                                // The index is recorded only when the row reached MinScore, which
                                // is what lets a rejected row's record be retried under another
                                // index.
                                if (this.ProcessMatch(searchFields.SpecificDataSource, rdr, dbObj, searchFields, currentSearchIndex))
                                    acceptedSearchIndex = currentSearchIndex;
                            }
                        }
                        // Generate and store the results nodes in the search fields

                        searchFields.MatchNodes += this.GenerateXMLMatchResultsNodes(searchFields);
                    }                   
                   

                    // Any warnings?
                    foreach (string searchIndex in searchFields.SearchResultCounts.Keys)
                    {
                        // With MaxRecordsPerQuery 100 and 100 rows read for index "2", a warning
                        // names "2"; reaching the limit suggests the query was cut off.
                        if (searchFields.SearchResultCounts[searchIndex] >=
                            searchFields.SpecificDataSource.MaxRecordsPerQuery)
                            searchFields.Warnings.Add(
                                String.Format("Max Record Limit hit for search {0} - results displayed may not be the most relevant records.  Please refine your search.", searchIndex));
                    }
                        
                    // Elapsed time is recorded only on success; failure output always prints 0.
                    searchFields.TotalElapse = Environment.TickCount - qStart;
                    // ResultCode is set before generating because GenerateResultsXML writes it
                    // into the block.
                    searchFields.ResultCode = 1;
                    this.GenerateResultsXML(true, searchFields, m_multisearch);
                }
                catch (Exception e)
                {
                    searchFields.ResultCode = 0;
                    searchFields.Warnings.Add(e.Message);
                    this.GenerateResultsXML(false, searchFields, m_multisearch);
                }

                // Both success and failure output pass through XMLValidation, which strips
                // characters XML cannot hold.
                return XMLValidation(searchFields.SearchResults);
            }
            
        }


        /// <summary>
        /// Delete multiple records from the index
        /// </summary>
        /// <param name="InputData"></param>
        /// <returns></returns>
        public string DeleteMultipleRecords(string InputData)
        {
            // Unlike search, a successful reply is whatever the database object returns. On an
            // error the failure XML built in the catch is returned.
            int qStart = Environment.TickCount;
            // On success this holds the Database object's reply, returned unchanged; on failure,
            // the results XML built in the catch.
            String returnVal = "";
            using (SearchFields searchFields = new SearchFields(InputData))
            {
                try
                {
                    if (!Configuration.Status)
                        throw new Exception("Configuration Status Inactive");

                    if (!String.IsNullOrEmpty(Service1.ServiceError))
                        throw new Exception(String.Format("Web Service Error 2 - {0}", Service1.ServiceError));

                    if (!searchFields.IsInitialised)
                        throw new Exception(searchFields.InitialisationError);

                    // Without at least one unique reference parsed from the input there is nothing
                    // to delete, so the request fails here before connecting.
                    if (searchFields.RefsOfRecordsToDeleteOrOutput.Count == 0)
                        throw new Exception(String.Format("Unique references of records to delete could not be determined for the datasource '{0}' - Please ensure that a 'uniquerefs' attribute is populated in the input data.", searchFields.SpecificDataSource.DataSourceName));

                    // Delete the record
                    using (Database dbObj = Configuration.DatabaseObject(searchFields.SpecificDataSource))
                    {                        
                        dbObj.Connect();                        
                        // Connect must precede DeleteRecords, which receives the whole reference
                        // list in one call.
                        returnVal = dbObj.DeleteRecords(searchFields.RefsOfRecordsToDeleteOrOutput);                              
                    }  
                                                   
                }
                catch (Exception e)
                {
                    searchFields.ResultCode = 0;
                    searchFields.Warnings.Add(e.Message);
                    this.GenerateResultsXML(false, searchFields, m_multisearch);
                    // The failure results block is only stored in SearchFields, so it is copied
                    // out to be returned.
                    returnVal = searchFields.SearchResults;
                }
                return returnVal;
            }
        }


        /// <summary>
        /// Output records from the index
        /// </summary>
        /// <param name="InputData">The unique references of the records</param>
        /// <returns>The record</returns>
        public string OutputMultipleRecords(string InputData)
        {
            int qStart = Environment.TickCount;
            // As with delete, a successful reply is the Database object's output string as it
            // stands, and only failures produce results XML.
            String returnVal = "";
            using (SearchFields searchFields = new SearchFields(InputData))
            {
                try
                {
                    if (!Configuration.Status)
                        throw new Exception("Configuration Status Inactive");

                    if (!String.IsNullOrEmpty(Service1.ServiceError))
                        throw new Exception(String.Format("Web Service Error 3 - {0}", Service1.ServiceError));

                    if (!searchFields.IsInitialised)
                        throw new Exception(searchFields.InitialisationError);

                    // Output also needs the unique reference list; an empty list is reported as a
                    // failure.
                    if (searchFields.RefsOfRecordsToDeleteOrOutput.Count == 0)
                        throw new Exception(String.Format("Unique references of records to output could not be determined for the datasource '{0}' - Please ensure that a 'uniquerefs' attribute is populated in the input data.", searchFields.SpecificDataSource.DataSourceName));

                    // Output the record(s)
                    using (Database dbObj = Configuration.DatabaseObject(searchFields.SpecificDataSource))
                    {
                        dbObj.Connect();                        
                        // All referenced records are fetched in one OutputRecords call on the
                        // opened connection.
                        returnVal = dbObj.OutputRecords(searchFields.RefsOfRecordsToDeleteOrOutput);                       
                    }                               
                }
                catch (Exception e)
                {
                    searchFields.ResultCode = 0;
                    searchFields.Warnings.Add(e.Message);
                    this.GenerateResultsXML(false, searchFields, m_multisearch);
                    // On failure the generated results XML replaces the empty return value.
                    returnVal = searchFields.SearchResults;
                }
                return returnVal;
            }
        }


        /// <summary>
        /// Crude update record
        /// </summary>
        /// <param name="InputData"></param>
        /// <returns></returns>
        public string UpdateMultipleRecords(string InputData)
        {
            int qStart = Environment.TickCount;
            String returnVal = "";
            using (SearchFields searchFields = new SearchFields(InputData))
            {
                try
                {
                    if (!Configuration.Status)
                        throw new Exception("Configuration Status Inactive");

                    if (!String.IsNullOrEmpty(Service1.ServiceError))
                        throw new Exception(String.Format("Web Service Error 4 - {0}", Service1.ServiceError));

                    if (!searchFields.IsInitialised)
                        throw new Exception(searchFields.InitialisationError);

                    // Updates are keyed by the same reference list as delete and output, and an
                    // empty list fails before any database work.
                    if (searchFields.RefsOfRecordsToDeleteOrOutput.Count == 0)
                        throw new Exception(String.Format("Unique references of records to delete could not be determined for the datasource '{0}' - Please ensure that a 'uniquerefs' attribute is populated in the input data.", searchFields.SpecificDataSource.DataSourceName));

                    // Update the record
                    using (Database dbObj = Configuration.DatabaseObject(searchFields.SpecificDataSource))
                    {
                        dbObj.Connect();                             
                        // UpdateInfo from the parsed input supplies the new values applied to
                        // every referenced record.
                        returnVal = dbObj.UpdateRecords(searchFields.RefsOfRecordsToDeleteOrOutput, searchFields.UpdateInfo);
                                                                     
                    }
                                
                }
                catch (Exception e)
                {
                    searchFields.ResultCode = 0;
                    searchFields.Warnings.Add(e.Message);
                    this.GenerateResultsXML(false, searchFields, m_multisearch);
                    // The failure block from GenerateResultsXML becomes the reply.
                    returnVal = searchFields.SearchResults;
                }
                return returnVal;
            }
        }

        #endregion

        #region Private Methods       

        /// <summary>
        ///  adds a match or exact match into memory cache
        /// </summary>
        /// <param name="ds">Datasource</param>
        /// <param name="rdr">Datareader for the original query</param>
        /// <param name="dbObj">Database object</param>
        /// <param name="searchIndex">Search Index</param>
        /// <returns>True if the match is exact, otherwise false</returns>
        private bool ProcessMatch(DataSource ds, IDataReader rdr, Database dbObj, SearchFields searchFields, string searchIndex)
        {                          
            // Record2 is reused for every row, so clearing it stops values from the previous row
            // leaking into fields this row leaves empty.
            searchFields.Record2.Clear();
            // The row takes the results table's schema but is added to the table only if the score
            // passes.
            DataRow dRow = searchFields.FinalResultsTable.NewRow();
                        
            foreach (DataSource.FieldMapping fdm in ds.FieldMappings)
            {
                // Do we handle this field in FIND or is it a passthrough field
                if (fdm.matchITField.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.PassThroughField)
                {
                    // Passthrough values are stored by name for output and take no part in
                    // matching.
                    searchFields.Record2.SetPassThroughValue(fdm.passThroughName, dbObj.SafeGetValue(rdr, fdm.queryOrdinal));
                }
                else
                {
                    // Other mapped columns are written into Record2 through the field's setter,
                    // using the column position recorded in the mapping.
                    fdm.matchITField.GetSetValueFns.SetFunction.Invoke(searchFields.Record2, dbObj.SafeGetValue(rdr, fdm.queryOrdinal));
                }
            }

            // Generate has to run after all values are set and before Compare or any getter reads
            // from Record2.
            searchFields.Record2.Generate();
                                   
            int Score = 0;                        
            // score calc
            Record.CompareResults compRes = null;
            // The query's SearchType column chooses the scoring: "unique" takes the datasource's
            // ExactMatchScore, "exact" parses the row's ExactScore column as an integer (a
            // non-numeric value throws and fails the whole search), and any other value runs the
            // fuzzy comparison.
            if (dbObj.SafeGetValue(rdr, "SearchType") == "unique")
                Score = ds.MatchWeightsConfig.ExactMatchScore;
            else if (dbObj.SafeGetValue(rdr, "SearchType") == "exact")                               
                Score = Convert.ToInt32(dbObj.SafeGetValue(rdr, "ExactScore"));            
            else
            {                    
                // compRes is set only on the fuzzy path, so component score columns are filled
                // only for fuzzy rows.
                compRes = searchFields.Record1.Compare(searchFields.Record2);
                Score = (Int32)compRes.Total;                              
            }

            bool accepted = false;
            // The cast above drops any fractional part of the total, so a total of 69.9 against a
            // MinScore of 70 is rejected.
            if (Score >= searchFields.MinScore)
            {                              
                // Populate the datarow with the output fields
                foreach (DataSource.FieldMapping fdm in searchFields.SpecificDataSource.FieldMappings)
                {
                    if (fdm.matchITField.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.StandardField)
                    {
                        // NormaliseSourceResultsData chooses between Record2's processed value and
                        // the raw column value from the query.
                        if (ds.NormaliseSourceResultsData)
                            dRow[fdm.matchITField.Name] = fdm.matchITField.GetSetValueFns.GetFunction.Invoke(searchFields.Record2);
                        else
                            dRow[fdm.matchITField.Name] = dbObj.SafeGetValue(rdr, fdm.queryOrdinal);
                    }

                    // Passthrough fields
                    if (fdm.matchITField.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.PassThroughField)
                        dRow[fdm.passThroughName] = searchFields.Record2.GetPassThroughValue(fdm.passThroughName);
                }

                // Every standard field still empty after mapping, including fields this datasource
                // does not map, is filled from Record2's getter.
                foreach (MatchITFields.MatchITField fld in MatchITFields.GetFields(MatchITFields.MatchITField.MatchITFieldTypes.StandardField).Values)
                {
                    if (String.IsNullOrEmpty(dRow[fld.Name].ToString()))
                        dRow[fld.Name] = fld.GetSetValueFns.GetFunction.Invoke(searchFields.Record2);
                }

                // Unique and exact rows skip this block and keep the table's default values in
                // their component columns.
                if (compRes != null)
                {
                    // Calculate component scores
                    dRow["NameResult"] = compRes.NameComparisonResults.NameResult;
                    dRow["OrgResult"] = compRes.NameComparisonResults.OrgResult;

                    dRow["NameScore"] = (Int32)compRes.Name;
                    dRow["OrganizationScore"] = (Int32)compRes.Organization;
                    dRow["AddressScore"] = (Int32)compRes.Address;
                    dRow["PostcodeScore"] = (Int32)compRes.Postcode;
                    dRow["EmailScore"] = (Int32)compRes.Email;
                    dRow["TelephoneScore"] = (Int32)compRes.Telephone;
                    dRow["DOBScore"] = (Int32)compRes.DOB;
                    dRow["CustomField1Score"] = (Int32)compRes.CustomField1;
                    dRow["CustomField2Score"] = (Int32)compRes.CustomField2;
                    dRow["CustomField3Score"] = (Int32)compRes.CustomField3;
                    dRow["CustomField4Score"] = (Int32)compRes.CustomField4;
                    dRow["CustomField5Score"] = (Int32)compRes.CustomField5;
                    dRow["CustomField6Score"] = (Int32)compRes.CustomField6;
                    dRow["CustomField7Score"] = (Int32)compRes.CustomField7;
                    dRow["CustomField8Score"] = (Int32)compRes.CustomField8;
                    dRow["CustomField9Score"] = (Int32)compRes.CustomField9;
                }

                dRow["Score"] = Score;
                dRow["SearchIndex"] = searchIndex;


                // TotalResultsCount counts accepted rows before any TopXRecords limit and later
                // feeds potentialcount.
                searchFields.FinalResultsTable.Rows.Add(dRow);
                searchFields.TotalResultsCount++;
                accepted = true;                
            }

            return accepted;
        }

        /// <summary>
        /// Creates MatchRecord Nodes that will eventually be added to the XML Document Results
        /// </summary>
        /// <param name="sFields">Search Fields</param>.
        /// <returns></returns>


        private string GenerateXMLMatchResultsNodes(SearchFields sFields)
        {
            // Rows are filtered again at MinScore and sorted by score descending. When the input's
            // assigned score components, masked by the datasource's, equal OrganizationMask
            // exactly, ties are ordered by Organization; otherwise they are ordered by last, first
            // and middle names. The result stays null if no row passes.
            string matchNodes = null;
            
            // Always use contact sort column (if no first name for the person, then organization used for sorting, followed by lastname)
            string sortCols = (sFields.Record1.ScoreComponentsAssigned & sFields.SpecificDataSource.FieldMappings.ScoreComponents) == ScoreComponents.OrganizationMask ? "Organization" : "LastName, FirstNames, MiddleNames";
            // sort by unique, exact, then fuzzy matches, followed by surname
            DataRow[] drarray = sFields.FinalResultsTable.Select(string.Format("Score >= {0}", sFields.MinScore.ToString()), string.Format("Score DESC, {0}", sortCols));

            // Limit for datasource match
            int maxRecords = sFields.SpecificDataSource.TopXRecords;

            // Iterate through results and build results XML                       
            int counter = 0;
            // TopXRecords of 0 or less means no limit, because the break below needs a positive
            // maxRecords.
            foreach (DataRow row in drarray)
            {
                StringBuilder sb = new StringBuilder(string.Format("<match DatasourceID=\"{0}\" ", sFields.SpecificDataSource.DataSourceID));
                // Each configured output field becomes an attribute whose value is escaped for
                // XML.
                foreach (string fld in Configuration.OutputFields)
                {
                    if (row[fld] != null)
                        sb.AppendFormat("{0}=\"{1}\" ", fld, Utils.EscapeString(row[fld].ToString()));
                }
                // Any passthrough fields
                int passThroughNum = 1;
                foreach (DataSource.FieldMapping fld in sFields.SpecificDataSource.FieldMappings)
                {
                    // Numbering advances only for mappings with a passthrough name. Names "",
                    // "ref", "", "code" give PassThroughField1="ref:value" and
                    // PassThroughField2="code:value".
                    string name = "PassThroughField" + passThroughNum.ToString().Trim();
                    string value = fld.passThroughName;
                    if (value != "")
                    {
                        // The passthrough values come from this result row.
                        sb.AppendFormat("{0}=\"{1}\" ", name, Utils.EscapeString(value + ":" + row[value].ToString()));
                        passThroughNum++;
                    }
                }
                // Add required score outputs
                int totalScore = Convert.ToInt32(row["Score"].ToString());
                // A row scoring exactly ExactMatchScore reports its range as 0 to its own score.
                // With ExactMatchScore 100, MinScore is 0 and MaxScore is 100, while fuzzy rows
                // report the search's MinScore and MaxScore.
                int minScore = totalScore == sFields.SpecificDataSource.MatchWeightsConfig.ExactMatchScore ? 0 : sFields.MinScore;
                int maxScore = totalScore == sFields.SpecificDataSource.MatchWeightsConfig.ExactMatchScore ? totalScore : sFields.MaxScore;
                // Each score attribute appears only when the datasource's ScoreOutputs enables it.
                if (sFields.SpecificDataSource.ScoreOutputs.Total)
                    sb.AppendFormat("Score=\"{0}\" ", totalScore);
                if (sFields.SpecificDataSource.ScoreOutputs.Min)
                    sb.AppendFormat("MinScore=\"{0}\" ", minScore);
                if (sFields.SpecificDataSource.ScoreOutputs.Max)
                    sb.AppendFormat("MaxScore=\"{0}\" ", maxScore);
                if (sFields.SpecificDataSource.ScoreOutputs.Name)
                    sb.AppendFormat("NameScore=\"{0}\" ", row["NameScore"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.Organization)
                    sb.AppendFormat("OrganizationScore=\"{0}\" ", row["OrganizationScore"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.Address)
                    sb.AppendFormat("AddressScore=\"{0}\" ", row["AddressScore"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.Postcode)
                    sb.AppendFormat("PostcodeScore=\"{0}\" ", row["PostcodeScore"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.Email)
                    sb.AppendFormat("EmailScore=\"{0}\" ", row["EmailScore"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.Telephone)
                    sb.AppendFormat("TelephoneScore=\"{0}\" ", row["TelephoneScore"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.DOB)
                    sb.AppendFormat("DOBScore=\"{0}\" ", row["DOBScore"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.CustomField1)
                    sb.AppendFormat("CustomField1Score=\"{0}\" ", row["CustomField1Score"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.CustomField2)
                    sb.AppendFormat("CustomField2Score=\"{0}\" ", row["CustomField2Score"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.CustomField3)
                    sb.AppendFormat("CustomField3Score=\"{0}\" ", row["CustomField3Score"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.CustomField4)
                    sb.AppendFormat("CustomField4Score=\"{0}\" ", row["CustomField4Score"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.CustomField5)
                    sb.AppendFormat("CustomField5Score=\"{0}\" ", row["CustomField5Score"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.CustomField6)
                    sb.AppendFormat("CustomField6Score=\"{0}\" ", row["CustomField6Score"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.CustomField7)
                    sb.AppendFormat("CustomField7Score=\"{0}\" ", row["CustomField7Score"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.CustomField8)
                    sb.AppendFormat("CustomField8Score=\"{0}\" ", row["CustomField8Score"].ToString());
                if (sFields.SpecificDataSource.ScoreOutputs.CustomField9)
                    sb.AppendFormat("CustomField9Score=\"{0}\" ", row["CustomField9Score"].ToString());
                sb.Append("/>");
                // Each finished element is appended as plain text, with no separator between
                // matches.
                matchNodes += sb;
                // With TopXRecords 10 the loop stops after the tenth element, even if more rows
                // passed.
                counter++;

                // Stop outputting records once limit hit
                if (maxRecords > 0 && counter == maxRecords)
                    break;
            }            
            return matchNodes;
        }

        /// <summary>
        /// Generate XML version of results
        /// </summary>
        private void GenerateResultsXML(bool Success, SearchFields sfields, bool multisearch)
        {
            // Add the returnVal and outputdata for failure handling
            StringBuilder xmlResults = new StringBuilder();
            // The declaration is omitted for pooled searches so their results elements can be
            // concatenated under MultiSearch's root.
            if (!multisearch)
                xmlResults.AppendLine("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>");

            xmlResults.AppendLine("<results>");
            xmlResults.AppendLine(String.Format("<resultcode>{0}</resultcode>", sfields.ResultCode));
            xmlResults.AppendLine(String.Format("<data>{0}</data>", sfields.InputData));  // sfields.InputData has already been escaped
            // FormattedInputFields is inserted as it stands, without escaping here.
            xmlResults.AppendLine(String.Format("<searchinputfields>{0}</searchinputfields>", sfields.FormattedInputFields));

            // values given
            xmlResults.AppendLine("<dataProcessed>");
            // dataProcessed stays empty when no input record was built.
            if (sfields.Record1 != null)
            {
                foreach (MatchITFields.MatchITField fld in MatchITFields.GetFields(MatchITFields.MatchITField.MatchITFieldTypes.StandardField).Values)
                {                   
                    // Each standard field is read back from Record1 and escaped, showing the
                    // values the search actually used.
                    xmlResults.AppendLine(String.Format("<pElement name=\"{0}\" value=\"{1}\" />", fld.Name, Utils.EscapeString(fld.GetSetValueFns.GetFunction.Invoke(sfields.Record1))));
                }               
            }
            xmlResults.AppendLine("</dataProcessed>");
 	        if (Success)
            {
                // With TopXRecords 10 and 25 accepted rows, count is 10 and potentialcount 25;
                // with TopXRecords 0, both are 25.
                if (sfields.SpecificDataSource.TopXRecords > 0 && sfields.SpecificDataSource.TopXRecords < sfields.TotalResultsCount)
                {
                    xmlResults.AppendLine(String.Format("<count>{0}</count>", sfields.SpecificDataSource.TopXRecords));
                    xmlResults.AppendLine(String.Format("<potentialcount>{0}</potentialcount>", sfields.TotalResultsCount));
                }
                else
                {
                    xmlResults.AppendLine(String.Format("<count>{0}</count>", sfields.TotalResultsCount));    
                    xmlResults.AppendLine(String.Format("<potentialcount>{0}</potentialcount>", sfields.TotalResultsCount)); 
                }              
            }
            else
            {
                // Failure output reports zero counts whatever rows were gathered before the error.
                xmlResults.AppendLine("<count>0</count>");
                xmlResults.AppendLine("<potentialcount>0</potentialcount>");
            }            
           
            // Warnings?
            foreach (string warn in sfields.Warnings)
            {
                // Warning text, including exception messages, is escaped before insertion.
                xmlResults.AppendLine(String.Format("<warning>{0}</warning>", Utils.EscapeString(warn)));
            }
            xmlResults.Append("<matches>");
 	            // Match elements are written only on success, so a failed search always has an
 	            // empty matches element.
 	            if (Success)
                xmlResults.Append(sfields.MatchNodes);
           	xmlResults.Append("</matches>");   

            if (Success)
                xmlResults.AppendLine(String.Format("<elapse>{0}</elapse>", sfields.TotalElapse));
            else
                xmlResults.AppendLine("<elapse>0</elapse>");
            xmlResults.AppendLine("</results>");

            // The XML is stored, not returned; callers read SearchResults afterwards.
            sfields.SearchResults = xmlResults.ToString();
        }

               

        /// <summary>
        /// Determine the key search index to use (the one with the more score components and maximum of input fields).  
        /// Returns the corresponding search index for this key
        /// </summary>
        /// <param name="searchFields">Search fields</param>
        /// <returns></returns>
        private bool DetermineSearchInput(SearchFields searchFields)
        {         
            bool found = false; 
            List<string> searchInputs =  new List<string>();
            // Contact counts only if the datasource scores a contact component. First names alone
            // give "firstnames", last name alone gives "lastname", and anything else gives
            // "contact".
            if (!string.IsNullOrEmpty(searchFields.Record1.Contact) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.ContactMask) != ScoreComponents.None)
            {
                // Just firstnames or lastname?
                if (!string.IsNullOrEmpty(searchFields.Record1.FirstNames) && string.IsNullOrEmpty(searchFields.Record1.LastName))
                    searchInputs.Add("firstnames");
                else if (string.IsNullOrEmpty(searchFields.Record1.FirstNames) && !string.IsNullOrEmpty(searchFields.Record1.LastName))
                    searchInputs.Add("lastname");
                else 
                    searchInputs.Add("contact");
            }            
            // Each further key is added only when the input has a value and the datasource scores
            // that component; address1, town, region and country all depend on AddressMask.
            if (!string.IsNullOrEmpty(searchFields.Record1.Organization) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.OrganizationMask) != ScoreComponents.None)
                searchInputs.Add("company");
            if (!string.IsNullOrEmpty(searchFields.Record1.Postcode) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.PostcodeMask) != ScoreComponents.None)
                searchInputs.Add("postcode");
            if (!string.IsNullOrEmpty(searchFields.Record1.Address1) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.AddressMask) != ScoreComponents.None)
                searchInputs.Add("address1");
            if (!string.IsNullOrEmpty(searchFields.Record1.Town) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.AddressMask) != ScoreComponents.None)
                searchInputs.Add("town");
            if (!string.IsNullOrEmpty(searchFields.Record1.Region) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.AddressMask) != ScoreComponents.None)
                searchInputs.Add("region");
            if (!string.IsNullOrEmpty(searchFields.Record1.Country) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.AddressMask) != ScoreComponents.None)
                searchInputs.Add("country");
            if (!string.IsNullOrEmpty(searchFields.Record1.Email) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.EmailMask) != ScoreComponents.None)
                searchInputs.Add("email");
            if (!string.IsNullOrEmpty(searchFields.Record1.Telephone) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.TelephoneMask) != ScoreComponents.None)
                searchInputs.Add("telephone");
            if (!string.IsNullOrEmpty(searchFields.Record1.DateOfBirth) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.DOBMask) != ScoreComponents.None)
                searchInputs.Add("dateofbirth");
            if (!string.IsNullOrEmpty(searchFields.Record1.CustomField1) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.CustomField1Mask) != ScoreComponents.None)
                searchInputs.Add("customfield1");
            if (!string.IsNullOrEmpty(searchFields.Record1.CustomField2) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.CustomField2Mask) != ScoreComponents.None)
                searchInputs.Add("customfield2");
            if (!string.IsNullOrEmpty(searchFields.Record1.CustomField3) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.CustomField3Mask) != ScoreComponents.None)
                searchInputs.Add("customfield3");
            if (!string.IsNullOrEmpty(searchFields.Record1.CustomField4) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.CustomField4Mask) != ScoreComponents.None)
                searchInputs.Add("customfield4");
            if (!string.IsNullOrEmpty(searchFields.Record1.CustomField5) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.CustomField5Mask) != ScoreComponents.None)
                searchInputs.Add("customfield5");
            if (!string.IsNullOrEmpty(searchFields.Record1.CustomField6) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.CustomField6Mask) != ScoreComponents.None)
                searchInputs.Add("customfield6");
            if (!string.IsNullOrEmpty(searchFields.Record1.CustomField7) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.CustomField7Mask) != ScoreComponents.None)
                searchInputs.Add("customfield7");
            if (!string.IsNullOrEmpty(searchFields.Record1.CustomField8) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.CustomField8Mask) != ScoreComponents.None)
                searchInputs.Add("customfield8");
            if (!string.IsNullOrEmpty(searchFields.Record1.CustomField9) && (searchFields.SpecificDataSource.FieldMappings.ScoreComponents & ScoreComponents.CustomField9Mask) != ScoreComponents.None)
                searchInputs.Add("customfield9");
                                               
            // Sorting makes the list order independent of the check order above, which the ordered
            // SequenceEqual comparison below depends on.
            searchInputs.Sort();
            
            // Step through all the match keys for this datasource and find the ideal one based on score components and number of input fields       
            int searchIndex = 0;
            int searchInputCount = 0;            
            // Because the default is the first key, any datasource with at least one match key
            // yields found = true, even when no key fits the input.
            int matchKeyIndex = 0;   // default to the first match key if no match             
            foreach (DataSource.MatchKey matchKey in searchFields.SpecificDataSource.MatchKeys)
            {
                // An exact hit needs the key's input fields in the same order as the sorted list,
                // and it ends the search at once.
                if ((matchKey.InputFields.Count == searchInputs.Count) && (Enumerable.SequenceEqual(matchKey.InputFields, searchInputs)))
                {
                    matchKeyIndex = searchIndex;
                    break;
                }
                else if (!Enumerable.Any<string>(Enumerable.Except<string>(matchKey.InputFields, searchInputs)) && matchKey.InputFields.Count > searchInputCount)  //make sure all this search index's fields are contained within the input record's ones               
                {
                    // Otherwise the key with the most fields that are all present in the input
                    // wins, and ties keep the earlier key. With inputs contact, postcode, town and
                    // keys [email], [postcode], [contact, postcode], the first is skipped, the
                    // second is chosen with 1 field, and the third replaces it with 2.
                    matchKeyIndex = searchIndex;
                    searchInputCount = matchKey.InputFields.Count;
                }                
                
                searchIndex++;                
            }                          

            // The index is below Count whenever MatchKeys is not empty, so found is false only for
            // a datasource with no match keys.
            if (matchKeyIndex < searchFields.SpecificDataSource.MatchKeys.Count)
            {
                searchFields.SearchInput = searchFields.SpecificDataSource.MatchKeys[matchKeyIndex];
                found = true;
            }
            
            return found;
           
        }

        /// <summary>
        /// Validates the characters within an XML string for invalid XML chars
        /// </summary>
        /// <param name="xml">The XML string</param>
        /// <returns>The validated XML string</returns>
        private string XMLValidation(string xml)
        {
            // Null and empty strings are returned as they are.
            if (string.IsNullOrEmpty(xml)) return xml;
            StringBuilder validatedXML = new StringBuilder();

            foreach (char xmlChar in xml)
            {
                // Only tab, LF, CR and the XML character ranges within single UTF-16 code units
                // are kept. Other control characters, surrogate code units (so any character
                // outside the Basic Multilingual Plane) and U+FFFE/U+FFFF are dropped, not
                // replaced.
                if (xmlChar == 0x9 || xmlChar == 0xA || xmlChar == 0xD ||
                       (xmlChar >= 0x20 && xmlChar <= 0xD7FF) ||
                       (xmlChar >= 0xE000 && xmlChar <= 0xFFFD))
                    validatedXML.Append(xmlChar);
            }

            return validatedXML.ToString();
        }

        #endregion           
    }
}
