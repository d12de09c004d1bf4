using System;
using System.Collections.Generic;
using System.Text;
using Rentatia;

namespace valsaDex
{
    /// <summary>
    /// Class to handle connections to RentaTia API and 
    /// provide access to it.
    /// </summary>
    public abstract class Connection : IDisposable
    {
        #region Fields

        /// <summary>
        /// Used for both the column query and each search request.
        /// </summary>
        private const int timeoutInSeconds_ = 120;

        // Format / remove format fields for the AMBIGLIST field.
        private const string AMBIGLIST_FORMAT =
            "AMBIGLIST(DE=\"#\",LD=I,LF=C)";
        private const string AMBIGLIST_NO_FORMAT =
            "AMBIGLIST";

        // Connection parameters.
        protected readonly string dataset_;
        protected readonly string ip_;
        protected readonly string account_;
        protected readonly string client_;

        // Active connection session handle.
        protected int handle_;

        // Number of connections currently holding a session handle, across the process.
        private static int openConnections_;
        private static readonly object countLock_ = new object();

        // All fields accessible by our API.
        protected string[] allAvailableFields_;

        #endregion

        #region Abstrat Methods

        /// <summary>
        /// Perform pre-connection action (setting the connection mode).
        /// </summary>
        protected abstract void Prepare(bool startWinsock);
  
        #endregion

        #region Constructors

        protected Connection(string dataset, string ip, string account, string client)
        {
            this.dataset_ = dataset;
            this.ip_ = ip;
            this.account_ = account;
            this.client_ = client;
        }

        #endregion

        #region Creation

        /// <summary>
        /// Create a RentaTia connection object.
        /// </summary>
        /// <param name="dataset">the name of the dataset</param>
        /// <param name="ip">the IP address for connecting locally</param>
        /// <param name="account">the account for connecting over the internet</param>
        /// <param name="client">the client for connecting over the internet</param>
        public static Connection Create(string dataset, string ip, string account, string client)
        {
            // A dataset is always needed. An ip means local mode, and account and client must then
            // be absent. Without an ip, both account and client are required for on-demand mode.
            if (dataset == null)
            {
                throw new UsageException("Invalid usage");
            }
            Connection connection = null;
            if (ip != null)
            {
                if (account != null || client != null)
                {
                    throw new UsageException("Invalid usage");
                }
                connection = new LocalConnection(dataset, ip, account, client);
            }
            else
            {
                if (account == null || client == null)
                {
                    throw new UsageException("Invalid usage");
                }
                connection = new OnDemandConnection(dataset, ip, account, client);
            }
            return connection;
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Does another connection have the same configuration as this one?
        /// </summary>
        public bool IsSame(string dataset, string ip, string account, string client)
        {
            // Uses string equality, so null matches only null. The pool converts empty strings to
            // null to keep this consistent.
            return (dataset == dataset_ && ip == ip_ && account == account_ && client == client_);
        }

        /// <summary>
        /// Connect to a RentaTia API service.
        /// </summary>
        /// <param name="startWinsock">true if the caller wants the connection to start up Windows sockets</param>
        public void Connect(bool startWinsock)
        {
            // Derived class provides mode-specific boiler plate.
            this.Prepare(startWinsock);

            // Connect to the API and create a session/connection handle
            // (handle_ != 0).
            this.handle_ = ClientApi.Connect(dataset_, "valsaDex");
            // A handle of 0 means the connect failed. Disconnect also treats 0 as not connected.
            if (this.handle_ == 0)
            {
                throw new RentatiaException("Connect failure");
            }
            lock (countLock_)
            {
                openConnections_++;
            }

            // Get a list of all the fields available in the dataset
            this.allAvailableFields_ = ClientApi.Columns(this.handle_, timeoutInSeconds_);
            // An empty column list throws. After this, CommonSearch relies on the output length
            // matching this array.
            if (this.allAvailableFields_.Length == 0)
            {
                throw new RentatiaException("No fields available");
            }

            // Replace the AMBIGLIST_NO_FORMAT field in the array of 
            // available fields with one that has formatting information.
            int ambiguityListIndex = Array.IndexOf(
                                            this.allAvailableFields_, 
                                            AMBIGLIST_NO_FORMAT
                                        );

            if (ambiguityListIndex != -1)
            {
                // Only the first unformatted AMBIGLIST entry is replaced.
                this.allAvailableFields_[ambiguityListIndex] = AMBIGLIST_FORMAT;
            }
        }

        /// <summary>
        /// Search for an address using one or more key fields.
        /// </summary>
        public Dictionary<string, string> Search(ClientApi.SearchType searchType, string data)
        {
            // Specify the input field names and their values for this search.
            string[] inputFields = new string[] { "ADDR" };
            // A null from the pool for an empty input is passed straight to the API.
            string[] inputData = new string[] { data };

            // Perform the initial search.
            Dictionary<string, string> results
                = CommonSearch(searchType, inputFields, inputData);

            // If any ambiguities are returned then build the ambiguity list string.
            results[AMBIGLIST_NO_FORMAT] = ExpandAndFormatAmbiguities(
                                                results["SEARCHSTATUS"],
                                                results[AMBIGLIST_NO_FORMAT]
                                            );

            return results;
        }

        /// <summary>
        /// Narrow ambiguous search results.
        /// </summary>
        public Dictionary<string, string> RefineSearch(string searchKey, string item)
        {
            // Specify the input field names and their values for this search.
        	string[] inputFields = new string[] { "SEARCHSTATUS", "LISTITEM" };
        	string[] inputData = new string[] { searchKey, item };

            // The refine results are returned as they are, without the ambiguity expansion that
            // Search performs.
            return CommonSearch(ClientApi.SearchType.AMBIGLIST_ITEM, inputFields, inputData);
        }

        /// <summary>
        /// Disconnect from a RentaTia API service.
        /// </summary>
        /// <param name="stopWinsock">true if the caller wants the connection to shut down Windows sockets</param>
        public void Disconnect(bool stopWinsock)
        {
            if (handle_ != 0)
            {
                ClientApi.Disconnect(handle_);
                handle_ = 0;
                lock (countLock_)
                {
                    openConnections_--;
                }
                // Cleanup shuts down sockets for the whole process, so only the last connection
                // should pass true.
                if (stopWinsock)
                {
                    ClientApi.Cleanup();
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose method.
        /// </summary>
        public void Dispose()
        {
            // Dispose stops sockets only when this is the last open connection.
            lock (countLock_)
            {
                this.Disconnect(openConnections_ == 1);
            }
        }

        #endregion

        #region Private Members

        private Dictionary<string, string> CommonSearch
            (
                ClientApi.SearchType searchType,
                string[] inputFields,
                string[] inputData
            )
        {
            // Perform the search operation and get the results.
            string[] output = ClientApi.Search(
                                    this.handle_,
                                    (int)searchType,
                                    this.allAvailableFields_,
                                    inputFields,
                                    inputData,
                                    timeoutInSeconds_
                                );
            // The output is mapped to field names by position, so any mismatch in length would
            // misalign every value.
            if (output.Length != this.allAvailableFields_.Length)
            {
                throw new RentatiaException(
                                string.Format(
                                    "Output array length ({0}) " +
                                    "doesn't match available fields array " +
                                    "length ({1})", output.Length,
                                    this.allAvailableFields_.Length
                                )
                            );
            }

            // Setup a new structure for the results using the 
            // proper output vs. data field name mapping.
            Dictionary<string, string> results = new Dictionary<string, string>();

            for (int f = 0; f < this.allAvailableFields_.Length; f++)
            {
                if (this.allAvailableFields_[f] == AMBIGLIST_FORMAT)
                {
                    // If "AMBIGLIST(DE=\"#\",LD=I,LF=C)" then map to and store results as "AMBIGLIST".
                    results[AMBIGLIST_NO_FORMAT] = output[f];
                }
                else
                {
                    // Use a 1-to-1 output vs. data field name mapping.
                    results[this.allAvailableFields_[f]] = output[f];
                }
            }

            // Runs for every search and refine, so ADDR_LINE_n keys are always derived from the
            // same result.
            BuildAddressLines(results);

            return results;
        }

        /// <summary>
        /// Expand and format all ambiguity list case(s) to create an
        /// ambiguity list string.
        /// </summary>
        /// <param name="searchKey">opaque key corresponding to an ambiguity list</param>
        /// <param name="ambigList">ambiguity list for a search result item</param>
        /// <returns>the fully expanded ambiguity list for the specified search key</returns>
        private string ExpandAndFormatAmbiguities(string searchKey, string ambigList)
        {
            // The string contains one or more ambiguity list case(s) 
            // (a set of possible address matches).

            StringBuilder ambiguityListString = new StringBuilder();

            // An empty list still gives one empty case, so the output is "key$0$" rather than an
            // empty string.
            string[] cases = ambigList.Split(';');
            for (int i = 0; i < cases.Length; i++)
            {
                // Entries are joined with ';' and each entry is key$index$text, so callers split
                // on ';' and then on '$'.
                if (i != 0)
                {
                    // More than one ambiguity list case was returned.
                    ambiguityListString.Append(";");
                }

                // If ambiguity list case contains ambiguity list braces ('{' and '}').
                if (cases[i].Contains("{"))
                {
                    // Expand the ambiguity list case into individual address match(es).
                    Dictionary<string, string> results
                        = RefineSearch(searchKey, i.ToString());

                    // Recursively handle ambiguity list(s) for the ambiguity list item
                    // until there are no more in the structure.
                    ambiguityListString.Append(
                                            ExpandAndFormatAmbiguities(
                                                results["SEARCHSTATUS"],
                                                results[AMBIGLIST_NO_FORMAT]
                                            )
                                       );
                }
                else
                {
                    // Append a suitably formatted ambiguities string with the
                    // PAF-valid address case expanded and appended.
                    ambiguityListString.AppendFormat
                        (
                            "{0}${1}${2}",
                            searchKey,
                            i.ToString(),
                            cases[i]
                        );
                }
            }

            // Return the formatted ambiguities string.
            return ambiguityListString.ToString();
        }

        /// <summary>
        /// Builds the numbered ADDR_LINE_n entries from the ADDR field.
        /// </summary>
        /// <param name="results">the search results to add the address lines to</param>
        private void BuildAddressLines(Dictionary<string, string> results)
        {
            if (results.ContainsKey("ADDR"))
            {
                // The values are not trimmed, so a space after a comma stops a line matching the
                // organisation or closing fields.
                string[] addressLines = results["ADDR"].Split(',');

                // Split always returns at least one element, so this test is always true.
                if (addressLines.Length > 0)
                {
                    string organisation
                        = results.ContainsKey("ORGANISATION") ?
                                results["ORGANISATION"].ToLower()
                                : 
                                string.Empty;

                    List<string> closingFields = new List<string>();
                    closingFields.Add(
                                        results.ContainsKey("POSTTOWN") ?
                                            results["POSTTOWN"].ToLower() : 
                                            string.Empty
                                     );

                    closingFields.Add(
                                        results.ContainsKey("COUNTY") ?
                                            results["COUNTY"].ToLower() : 
                                            string.Empty
                                     );

                    closingFields.Add(
                                        results.ContainsKey("POSTCODE") ?
                                            results["POSTCODE"].ToLower() : 
                                            string.Empty
                                     );

                    int lineNumber = 1;
                    foreach (string line in addressLines)
                    {
                        // Don't include organisation lines in the line layout
                        // as this is what is done in the address database.
                        if (line.ToLower() == organisation.ToLower())
                        {
                            continue;
                        }

                        // The first line equal to the post town, county or postcode ends the
                        // numbering. Example: "Acme,1 High St,Leeds,LS1 1AA" with organisation
                        // "acme" and town "leeds" gives only ADDR_LINE_1 = "1 High St".
                        if (closingFields.Contains(line.ToLower()))
                        {
                            break;
                        }

                        // An empty line stops the numbering, including a leading empty entry.
                        // Because the closing fields may themselves be empty, an empty line
                        // usually hits the check above first.
                        if (string.IsNullOrEmpty(line))
                        {
                            return;
                        }

                        // Lines are numbered from 1 with no gaps. Numbers left over from an
                        // earlier result are not cleared, since a new dictionary is built for each
                        // search.
                        results[
                                    string.Format(
                                        "ADDR_LINE_{0}",
                                        lineNumber
                                    )
                               ] 
                                = line;

                        lineNumber++;
                    }
                }
            }
            return;
        }

        #endregion
    }

    /// <summary>
    /// Class to handle a "Local" mode connection to RentaTia API.
    /// </summary>
    public sealed class LocalConnection : Connection
    {
        public LocalConnection(string dataset, string ip, string account, string client)
            : 
            base(dataset, ip, account, client)
        {
        }

        protected override void Prepare(bool startWinsock)
        {
            int status = ClientApi.SetConnectionMode(
                                        (int)ClientApi.ConnectionType.CT_SERVICE,
                                        (int)ClientApi.ConnectionMode.ET_NORMAL
                                   );

            if (status == 0)
            {
                throw new RentatiaException("SetConnectionMode failure");
            }

            // Local mode passes the server address. startWinsock is 1 only for the first pooled
            // connection.
            status = ClientApi.Startup(this.ip_, startWinsock ? 1 : 0);
            if (status == 0)
            {
                throw new RentatiaException("Startup failure");
            }
        }
    }

    /// <summary>
    /// Class to handle an "OnDemand" mode connection to RentaTia API.
    /// </summary>
    public sealed class OnDemandConnection : Connection
    {
        public OnDemandConnection(string dataset, string ip, string account, string client)
            : 
            base(dataset, ip, account, client)
        {
        }

        protected override void Prepare(bool startWinsock)
        {
            int status = ClientApi.SetConnectionMode(
                                    (int)ClientApi.ConnectionType.CT_SERVICE,
                                    (int)ClientApi.ConnectionMode.ET_HTTP
                               );

            if (status == 0)
            {
                throw new RentatiaException("SetConnectionMode failure");
            }

            // On-demand mode starts up without a local server address; the host is set below.
            status = ClientApi.Startup(null, startWinsock ? 1 : 0);
            if (status == 0)
            {
                throw new RentatiaException("Startup failure");
            }

            // The account and client are added after the URL as colon-separated suffixes.
            string rentatiaServiceURL = string.Format(
                                            "http://www.rentatiaondemand.com/" +
                                            "rentatiaondemand/rentatiaondemand.asmx:{0}:{1}",
                                            this.account_,
                                            this.client_
                                       );

            // Set the source of the RentaTia XSD (note the odd name of this
            // constant - refer to the RentaTia support pages at
            // "http://www.rentatiaondemand.com/eClientAPIExtra/ClientAPI_Main.html" for details).
            status = ClientApi.SetParam(
                                  (int)Rentatia.ClientApi.ParamID.PID_STYLESHEET_URL,
                                  "HOST",
                                  rentatiaServiceURL
                            );
            if (status == 0)
            {
                throw new RentatiaException("SetParam failure");
            }
        }
    }
}
