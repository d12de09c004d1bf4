/*
 * Runs one search request against several datasources in parallel and merges the answers into a
 * single XML document under a resultsroot element. The request is lowercased and parsed once. For
 * each target datasource id, the shared document's specificdatasource attribute is set and its
 * text captured, then a Search object is queued on the thread pool with its own reset event. The
 * caller blocks until every event is set and appends each SearchResult in the order the ids were
 * listed. An exception replaces the results with one failure block, and the total time and closing
 * root tag are always written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Threading;
using System.Security.Principal;
using System.Xml;


namespace lanvaTro2Service
{
    public class MultiSearch
    {
        #region Search        

        /// <summary>
        /// Creates the search string using the datasource id passed in
        /// </summary>
        /// <param name="inputDoc">The xml document that needs to be modified</param>
        /// <param name="id">The id to insert into the search XML</param>
        /// <returns>Modified search string</returns>
        private string CreateSearchString(XmlDocument inputDoc, string id)
        {          
          // Overwrites the attribute when present, otherwise appends a new one, so the document
          // always names just the one id passed in.
          if (inputDoc.DocumentElement.Attributes["specificdatasource"] != null)           
            inputDoc.DocumentElement.Attributes["specificdatasource"].Value = id;            
          else
          {
            XmlAttribute dsAttribute = inputDoc.CreateAttribute("specificdatasource");
            dsAttribute.Value = id;
            inputDoc.DocumentElement.Attributes.Append(dsAttribute);            
          }          

          // The text is taken now because the same document is reused for the next id, and each
          // Search needs its own string before the attribute changes again.
          return inputDoc.OuterXml;
        }		

        /// <summary>
        /// Search - returns an XML string of results from the FIND engine + the original data
        /// </summary>
        /// <param name="inputdata">XML string of the search input fields</param>
        /// <returns>string</returns>
        public string Search(string inputdata)
        {
            Utils.DebugLog("##SEARCH INPUT##");
            Utils.DebugLog(inputdata);

            // timer
            int qStart = Environment.TickCount;
                        
            StringBuilder results = new StringBuilder();
            results.AppendLine("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>");
            results.AppendLine("<resultsroot>");            
            try
            {
              if (!Configuration.Status)
                throw new Exception("Configuration Status Inactive");

              int arrSize = 0;
              List<String> specificDataSources = new List<String>();
              // Element names, attribute names and values are all lowercased before parsing, so
              // every search sees lowercase input.
              XmlDocument inputDoc = ConfigurationFileReader.LoadDocumentFromString(inputdata.ToLower());
              string idString = ConfigurationFileReader.GetOptionalStringAttributeValue(inputDoc.DocumentElement, "specificdatasource", string.Empty);

              if (!string.IsNullOrEmpty(idString))
              {
                // "a, ,b" yields two ids after trimming and dropping blanks; duplicates are kept,
                // so "a,a" searches one datasource twice.
                string[] idList = idString.Split(new char[] { ',' });
                foreach (string id in idList)
                {
                  if (!string.IsNullOrEmpty(id.Trim()))
                  {
                    specificDataSources.Add(id.Trim());
                    ++arrSize;
                  }
                }
              }
              else
              {
                arrSize = Configuration.Datasources.Count;
                for (int dsCount = 0; dsCount < arrSize; dsCount++)
                {
                    specificDataSources.Add(Configuration.Datasources[dsCount].DataSourceID);
                }
              }
                     
              ManualResetEvent[] doneEvents = new ManualResetEvent[arrSize];
              Search[] searchArray = new Search[arrSize];

              for (int i = 0; i < arrSize; i++)
              {
                doneEvents[i] = new ManualResetEvent(false);
                Search s = new Search(this.CreateSearchString(inputDoc, specificDataSources[i]), doneEvents[i]);
                searchArray[i] = s;
                // The current Windows identity travels with the work item so the pooled thread can
                // impersonate the caller.
                ThreadPool.QueueUserWorkItem(s.ThreadPoolCallback, WindowsIdentity.GetCurrent());            
              }

              // SearchResult is only read after this returns, so each value has been stored before
              // it is appended.
              WaitHandle.WaitAll(doneEvents);

              for (int i = 0; i < arrSize; i++)
              {
                  results.Append(searchArray[i].SearchResult);
              }
            }
            catch (Exception e)
            {              
              results.AppendLine("<results>");
              results.AppendLine(String.Format("<resultcode>{0}</resultcode>", 0));
              // The raw input is inserted here with XML escaping.
              results.AppendLine(String.Format("<data>{0}</data>", System.Security.SecurityElement.Escape(inputdata)));  
              results.AppendLine("<count>0</count>");
              results.AppendLine(String.Format("<warning>An error occurred - {0}</warning>", System.Security.SecurityElement.Escape(e.Message)));                       
              results.AppendLine("<matches></matches>");
              results.AppendLine("<elapse>0</elapse>");
              results.AppendLine("</results>");

            }  
            finally
            {
              // TickCount is in milliseconds and spans the whole request including the wait; this
              // runs on failure too, so the root element is always closed.
              int qEnd = Environment.TickCount - qStart;
              results.AppendLine("<totaltime>" + qEnd.ToString() + "</totaltime>");
              results.AppendLine("</resultsroot>");
            }
                         
            return results.ToString();
        }
        #endregion       
    }
}
