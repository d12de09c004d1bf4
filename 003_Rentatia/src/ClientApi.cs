using System;

namespace Rentatia
{
    /// <summary>
    /// High-level adapter for the native client library.
    /// </summary>
    public sealed partial class ClientApi
    {
        #region Internally used classes

        /// <summary>
        /// Internally used structure representing an opened connection.
        /// </summary>
        private struct Connection
        {
            // Internally used to refer the Client API
            public int apiHandle;

            // Internally used to refer the encoding information
            public int encodingInfoHandle;
        }

        #endregion

        #region Private constructor for static class

        /// <summary>
        /// Class is entirely static. No need to supply a public constructor.
        /// </summary>
        private ClientApi()
        {
        }

        #endregion

        #region Private static helper methods

        #region Unmanaged heap memory management methods

        /// <summary>
        /// Releases one buffer made by _StringToByteArray. A null pointer is ignored, so callers
        /// may pass buffers that were never allocated.
        /// </summary>
        private static unsafe void _FreeByteArray(
            byte* /* LPBYTE */ pByteArray)
        {
            //
            // if null, don't do anything
            //
            if (pByteArray != null)
            {
                Module1.jg(pByteArray);
            }
        }

        /// <summary>
        /// Frees each string in ppList, then the list itself. ppList must come from HeapAlloc on
        /// hHeap, and iListCount must not exceed the number of slots allocated. A null list does
        /// nothing.
        /// </summary>
        private static unsafe void _FreePointerList(
            void* /* HANDLE */ hHeap,
            sbyte** /* LPSTR * */ ppList,
            int iListCount)
        {
            if (ppList != null)
            {
                // The walk stops early at a null entry, so a list that is only partly filled is
                // still released without touching the empty slots.
                for (int i = 0; i < iListCount; i++)
                {
                    //
                    // last one?
                    //
                    if (ppList[i] == null)
                        break;

                    _FreeByteArray((byte*)ppList[i]);
                }
                // The list block is released only after its strings, because the strings are
                // reached through it.
                Module1.HeapFree(hHeap, 0u, ppList);
            }
        }

        #endregion

        /// <summary>
        /// Builds a native array of narrow strings for the library, one entry per element of
        /// pStrArr, on the given heap. Returns null when pStrArr is null or empty, or when
        /// HeapAlloc fails. The caller owns the result and releases it with _FreePointerList,
        /// passing the same heap and a count no larger than pStrArr.Length.
        /// </summary>
        private static unsafe sbyte** /* LPSTR * */
        _StringArrayToPointerList(
                        Connection* connection,
                        void* /* HANDLE */ hHeap,
                        string[] pStrArr)
        {
            sbyte** /* LPSTR * */ psPointerList = null;
            string s = null;

            if (pStrArr != null)
            {
                //
                // only allocate if there is a string to allocate
                //
                if (pStrArr.Length > 0)
                    psPointerList
                    = (sbyte**)Module1.HeapAlloc(hHeap,
                    8u /* HEAP_ZERO_MEMORY */,
                    (uint)(pStrArr.Length * sizeof(sbyte**)));

                //
                // was the allocation successful
                //
                if (psPointerList != null)
                {
                    // The block was allocated zero-filled, so any slot left unset stays null.
                    // _FreePointerList relies on this and stops at the first null entry.
                    for (int i = 0; i < pStrArr.Length; i++)
                    {
                        s = pStrArr[i];
                        // The connection is passed through to _StringToByteArray, so the bytes
                        // produced follow that connection's encoding information.
                        psPointerList[i]
                            = (sbyte*)_StringToByteArray(connection, s);
                    }
                }
            }
            return psPointerList;
        }
        #endregion

        #region External interface

        #region Enums

        /// <summary>
        /// Specifies the connection mode type.
        /// </summary>
        public enum ConnectionMode : int
        {
            /// <summary>
            /// the newer connectionless ASP connection mode.
            /// </summary>
            ConnectionlessAsp = 5,
            /// <summary>
            /// a single database connection is created when the pool is created - the connection is lazily
            /// established. The connection not shared between users. Exclusive Lock applies.
            /// </summary>
            OnDemand = 4,
            /// <summary>
            /// a single automatically created Connection, created during Client Initialisation, when no pre-created
            /// connection is specified. If a pre-created connection is supplied, that connection is used instead and
            /// must be supplied when the Client Initialised Client Initialisation call [Startup] is made. A reference
            /// to that connection may be retained if the call is successful. The connection is closed during API clean
            /// up.
            /// </summary>
            StandAlone = 3,
            /// <summary>
            /// connection is not retained by the API. A new connection is allocated for each API call requiring
            /// access to the S40 database.
            /// </summary>
            Stateless = 2,
            /// <summary>
            /// an exclusive connection is automatically created and a pointer is returned to be passed to the client
            /// application that made the request. Once the user has finished with the connection they must call
            /// ReturnExclusiveConnection or the connection remains locked and will therefore be classed as in use
            /// until the connection times out (ConnectionTimout).
            /// </summary>
            ConnectionOriented = 1,
            /// <summary>
            /// a new connection is opened for each request, no connection handle is required. Actual connection
            /// created is determined when the Pool is created during API initialisation.
            /// </summary>
            Connectionless = 0,
            /// <summary>
            /// the client reaches the address server directly at the address given to Startup.
            /// </summary>
            ET_NORMAL = 6,
            /// <summary>
            /// the client reaches the address server over HTTP at the host set with SetParam.
            /// </summary>
            ET_HTTP = 7
        }

        /// <summary>
        /// Specifies the type of search to be performed.
        /// </summary>
        public enum SearchType : int
        {
            /// <summary>
            /// allows the input of any of the address fields without the need to predict the contents of any
            /// of them.  When a Cross Match search is called it detects if the user has supplied a row of data
            /// thathave every field enetered or not.  If every field has been entered the user selected input
            /// criteria is used to find a sub-set of matches using Lookup.  For example if only the Street field
            /// is supplied, then a Lookup request is used based on the data supplied in the street field.
            /// If address data is entered into every field e.g. Company, Premises etc then the match is based
            /// on every item entered.
            /// </summary>
            CrossMatch = 0,
            /// <summary>
            /// allows a user to step through the address database ordered by Locality, Town, Postcode, Street,
            /// House number and Address type. Only addresses which match the partial search criteria specified
            /// are shown. The match is based on an exact case-insensitive match on a field by field basis.
            /// </summary>
            Browse = 1,
            /// <summary>
            /// prediction of a Postcode or partial Postcode (minimum 3 character) and returns a list of postcodes
            /// which are a "perfect match" to the data provided.
            /// </summary>
            PostcodeLookup = 2,
            /// <summary>
            /// extract all information from the addressdatabase related to an AddressPointkey.
            /// </summary>
            AddressKeyLookup = 3,
            /// <summary>
            /// returns a list of possible perfect matches with the input data and perfect Lookup matches, as
            /// defined by CompanyPredict. Only sufficient data should be supplied as Input to match Company
            /// with business name. Any other data supplied could cause the search to fail.
            /// </summary>
            CompanySearch = 4,
            /// <summary>
            /// returns a list of possible perfect matches with the input data and perfect Lookup matches, as
            /// defined by HouseNamePredict. Only sufficient data should be supplied as Input to match House
            /// with location name. Any other data supplied could cause the search to fail.
            /// </summary>
            HouseSearch = 5,
            /// <summary>
            /// returns a list of possible perfect matches with the input data and perfect Lookup matches, such
            /// as locality. Only sufficient data should be supplied as Input to match Street, e.g Child Okeford.
            /// </summary>
            StreetSearch = 6,
            /// <summary>
            /// prediction of a complete Postcode and returns a list of postal addresses with full Postcode
            /// matches (from the first letter to the last one).
            /// </summary>
            PostcodeSearch = 7,
            /// <summary>
            /// uses a pre-existing search session to report interations of that search. These iteractions are
            /// called actions. The actions are: Focus (re-focus on an existing iteration but don't change the
            /// filter, Filter (filter the existing hit list, Select(make a firm selection from the existing
            /// hit list and get details), UnSelect(undo a selection and return to the last Focus or Filter result
            /// of the session).
            /// </summary>
            Focus = 9,
            /// <summary>
            /// resolves a single input address as would be entered manually by an operator to give the most
            /// likely, perfect match in the S40 database. It also allows a user to see, if required, the likely
            /// spelling the system predicted the operator was searching for and it reports a default set of
            /// fields, the contents of which is defined by the Session report settings (see Define SR setting)
            /// </summary>
            QuickBrowse = 10,
            /// <summary>
            /// allows the input of any of the address fields without the need to predict the contents of any
            /// of them. In effect the SingleSearch carries out a Cross Match search but with the difference
            /// that only one input field is required.  The single input field allows a search to be performed
            /// on a single piece of data taken from any address field.  The idea of this is simplicity in the
            /// sense that the user can enter a search criteria in one field without the need to fill in lots
            /// of other fields e.g. Locality to narrow down the search.
            /// </summary>
            SingleSearch = 11,
            /// <summary>
            /// allows the user to specify the filter and object andattributes of addresses to be searched for
            /// and retrieved. The difference between Select and others is through the Filter argument of the
            /// API. Filter conditions are expressed in the form (field operation string-value) and the specified
            /// field is filtered according to the attributes and format of the field.
            /// </summary>
            Select = 8,
            /// <summary>
            /// The value 10 here is the same as QuickBrowse, so the two names cannot be told apart
            /// once converted to int.
            /// </summary>
            PostcodeSearchEx = 10,
            /// <summary>
            /// picks one item (LISTITEM) of the ambiguity list of an earlier search (SEARCHSTATUS).
            /// </summary>
            AMBIGLIST_ITEM = 12
        }

        /// <summary>
        /// Specifies the sources of the fields can be any combination (except None)
        /// of the FieldSources.
        /// </summary>
        [Flags]
        public enum FieldSources : int
        {
            /// <summary>
            /// Default
            /// </summary>
            None = 0,
            /// <summary>
            /// Core address data e.g Locality, TownName and PostcodeFull.
            /// </summary>
            Core = 1,
            /// <summary>
            /// Browse field data (names).
            /// </summary>
            Names = 2,
            /// <summary>
            /// Relevant data e.g. Coding information.
            /// </summary>
            RelevantCodes = 4,
            /// <summary>
            /// Mailsort file data.
            /// </summary>
            Mailsort = 8,
            /// <summary>
            /// Addresspoint file data.
            /// </summary>
            AddressPoint = 16
        }

        /// <summary>
        /// Specifies additional attributes for a field. Can be an OR'd combination of any
        /// FieldAttributes.
        /// </summary>
        [Flags]
        public enum FieldAttributes : int
        {
            /// <summary>
            /// Default
            /// </summary>
            None = 0,
            /// <summary>
            /// The Field is Quote Delimited
            /// </summary>
            UseQuotes = 1,
            /// <summary>
            /// The results of Search Operation containing the Field will require the Output of PPV
            /// Results to produce the entire result.
            /// </summary>
            PayPerView = 2
        }

        /// <summary>
        /// Permissions for a Field.
        /// </summary>
        [Flags]
        public enum FieldPermissions : int
        {
            /// <summary>
            /// Default
            /// </summary>
            None = 0,
            /// <summary>
            /// Field can be used as Input
            /// </summary>
            Input = 1,
            /// <summary>
            /// Field can be used as Output
            /// </summary>
            Output = 2,
            /// <summary>
            /// Field can be used as Input or Output
            /// </summary>
            InputAndOutput = 3
        }

        /// <summary>
        /// Specifies the Field Information required.
        /// </summary>
        public enum FieldInformation : int
        {
            /// <summary>
            /// Default
            /// </summary>
            None = 0,
            /// <summary>
            /// Information used to describe the field.
            /// </summary>
            Description = 1,
            /// <summary>
            /// Maximum length of Input
            /// </summary>
            MaxInputLength = 2,
            /// <summary>
            /// Maximum length of Output
            /// </summary>
            MaxOutputLength = 3,
            /// <summary>
            /// Field Permissions
            /// </summary>
            Permissions = 4,
            /// <summary>
            /// Field source information
            /// </summary>
            Source = 5,
            /// <summary>
            /// Field Attributes
            /// </summary>
            Flags = 6
        }

        /// <summary>
        /// Returned Result Codes.
        /// </summary>
        public enum ResCode : int
        {
            /// <summary>
            /// Something bad happened
            /// </summary>
            Error = 0,
            /// <summary>
            /// Better suited to another API call
            /// </summary>
            Foreign = 5,
            /// <summary>
            /// There are multiple answers to your request.
            /// </summary>
            Ambiguous = 4,
            /// <summary>
            /// Not enough input given.
            /// </summary>
            Insufficient = 3,
            /// <summary>
            /// No Matches Found within tolerated Distance Measurement
            /// </summary>
            NoHits = 2,
            /// <summary>
            /// Request Successful.
            /// </summary>
            Success = 1
        }

        #endregion

        #region Interface methods

        /// <summary>
        /// Cleans up the ClientApi before the Application ends i.e. it stops the ClientApi.
        /// It must be called before the application ends.
        /// </summary>
        public static void Cleanup()
        {
            // call directly into the dll entry point
            Module1.McCleanup();
        }

        /// <summary>
        /// Initialises the Client using a configuration file.
        /// </summary>
        /// <param name="configurationFile"> should be the full path (absolute) of the configuration
        /// file or the configuration file must be under the application root directory.</param>
        /// <param name="startWinSock"> can be false (zero) which assumes the use of another WinSock
        /// Client e.g a web browser.  true (non zero value) start and stop the Windows Socket.</param>
        /// <returns>returns 1 for success and 0 for failure.</returns>
        public static unsafe int Startup(string configurationFile, int startWinSock)
        {
            // Passes the configuration path to the library as a native narrow string. A null path
            // is passed as a null pointer.
            int iReturn = 0;
            byte* /* LPBYTE */ pConfigurationFile;

            pConfigurationFile = null;

            //
            // convert string parameters into LPSTR
            //
            if (configurationFile != null)
                pConfigurationFile = _StringToByteArray(
                                null,
                                configurationFile);

            // The buffer must stay allocated until this call returns, so it is released only
            // afterwards.
            iReturn = Module1.McStartup((sbyte*)pConfigurationFile, startWinSock);

            //
            // free allocated memory
            //
            if (pConfigurationFile != null)
                _FreeByteArray(pConfigurationFile);

            return iReturn;
        }

        /// <summary>
        /// Creates a connection to a server and obtains a connection handle identified by phHandle.
        /// </summary>
        /// <param name="poolName">LPSTR specifies the Pool on the S40 database that is to be used. The
        /// Pool database must have been set up beforehand.</param>
        /// <param name="userName">LPSTR specifies the name of the S40 user. This field is not required
        /// except when the Trusted Host facility within the Address Server has been used to establish
        /// otherwise guide user access control to the database. The username specified must be a
        /// Trusted User for this host address.</param>
        /// <returns>returns a handle to the newly created connection, zero if the connection failed.
        /// phHandle returns a handle to the newly created connection.</returns>
        public static unsafe int Connect(
            string poolName,
            string userName)
        {
            // Returns the address of a heap Connection block cast to int, or 0 when McConnect
            // fails. The caller must pass this value back to Disconnect to release it.
            void* /* HANDLE */ hConnection;
            Connection* connection;
            byte* /* LPBYTE */ pPoolName, pUserName;

            hConnection = null;
            pPoolName = null;
            pUserName = null;

            //
            // convert string parameters into LPSTR
            //
            if (poolName != null)
                pPoolName = _StringToByteArray(null, poolName);

            if (userName != null)
                pUserName = _StringToByteArray(null, userName);

            // Both name buffers are freed only after McConnect returns, because the library reads
            // them during the call.
            hConnection
                = Module1.McConnect((sbyte*)pPoolName, (sbyte*)pUserName);

            //
            // free allocated memory
            //
            if (pPoolName != null)
                _FreeByteArray(pPoolName);

            if (pUserName != null)
                _FreeByteArray(pUserName);

            // Native connection handle and encoding information are kept together in one 8-byte
            // block, which holds two 4-byte ints. The int value returned to .NET is the address of
            // that block.
            if (hConnection != null)
            {
                //
                // allocate the structure on the process heap.
                //
                connection = (Connection*)Module1.@new(8);

                //
                // set the api handle
                //
                connection->apiHandle = (int)hConnection;

                //
                // update the encoding information
                //
                connection->encodingInfoHandle
                    = (int)_GetEncodingInfo(hConnection, poolName);
            }
            else
            {
                // On failure nothing is allocated, so the caller receives 0 and must not call
                // Disconnect with it.
                connection = null;
            }

            return (int)connection;
        }

        /// <summary>
        /// Terminates connection to Address Server.
        /// </summary>
        /// <param name="handle"></param>
        public static unsafe void Disconnect(
            int handle)
        {
            // handle must be a nonzero value returned by Connect. The block is dereferenced
            // without any check.
            Connection* connection = (Connection*)handle;

            //
            // also disconnects active calls
            //
            Module1.McShutdownConnection(connection->apiHandle);

            // The native connection is shut down first, then its encoding information is
            // destroyed, and only then is the block deleted. Both earlier steps read fields from
            // the block, so this order must be kept.
            _DestroyEncodingInfo(connection->encodingInfoHandle);

            // After this call the handle refers to freed memory and must not be used again.
            Module1.delete(connection);
        }

        /// <summary>
        /// Returns the last error number.
        /// </summary>
        /// <returns></returns>
        public static unsafe int GetErrorNumber()
        {
            // Reads the library's error number through its location pointer. The value reflects
            // the most recent failing call.
            //
            // call direct, as this DLL call is safe even if McStartup hasn't been called
            //
            return *Module1.__mc_errno_location();
        }

        /// <summary>
        /// Returns the last error string.
        /// </summary>
        /// <returns></returns>
        public static unsafe string GetErrorString(int errorNumber)
        {
            string sErrorString;
            sbyte* szErrorStr;

            sErrorString = null;
            szErrorStr = null;
            //
            // call direct, as this DLL call is safe even if McStartup hasn't been called
            //
            szErrorStr = Module1.McErrorStr(errorNumber);
            // A null result from McErrorStr gives a null string instead of an exception.
            if (szErrorStr != null)
                sErrorString = new string(szErrorStr);
            return sErrorString;
        }

        /// <summary>
        /// Changes the pools associated with connHandle.
        /// </summary>
        /// <param name="handle">int hConnection is a connection handle returned from the McConnect call.
        /// Handle must not be NULL.</param>
        /// <param name="pools">LPSTR comma delimited list of pools to replace the list available.
        /// One of the available pools becomes the default (See 3.3.1 for more details on default pools).</param>
        /// <returns>(int) returns 1 for success 0 for failure.</returns>
        public static unsafe int SwitchPool(
            int handle,
            string pools)
        {
            // handle must be a live value from Connect, because connection is dereferenced without
            // a check.
            int iReturn = 0;
            Connection* connection;
            byte* /* LPBYTE */ pPools;

            pPools = null;
            connection = (Connection*)handle;
            //
            // convert string parameters into LPSTR
            //
            if (pools != null)
                pPools = _StringToByteArray(connection, pools);

            // The pool list is converted using the connection's current encoding before the switch
            // takes effect.
            iReturn = Module1.McSwitchPool(connection->apiHandle,
                (sbyte*)pPools);

            // update the encoding info
            connection->encodingInfoHandle
                = (int)_GetEncodingInfo(connection->apiHandle, pools);

            //
            // free allocated memory
            //
            if (pPools != null)
                _FreeByteArray(pPools);

            // The encoding information is refreshed for the new pools whatever McSwitchPool
            // returned.
            return iReturn;
        }

        /// <summary>
        /// Searches the database for matching addresses.
        /// </summary>
        /// <param name="handle">int hConnection identifies an existing connection. The connection is formed
        /// by calling McConnect. Validation of hConnection is performed prior to any access to the database
        /// and error invalid connection is returned to the callee in the case of validation failure.</param>
        /// <param name="searchType">int iSearchType specifies the type of search to be performed.</param>
        /// <param name="select">string[] pSelect specifies the fields to be returned by the search. They are
        /// specified as a list of string pointers. The list is terminated by a NULL pointer. If pSelect is
        /// NULL or the iSSze is zero, then the field returned field from the search is determined by the
        /// Select reporting option of the Honeypot Control configuration file.</param>
        /// <param name="where">string[] pWhere is a list of fields that should be matched by the search.
        /// These are all ANDed together. For each corresponding field in pWhere there should be a
        /// corresponding string value in pData. The string values specify the value that the Field value
        /// should match. Only a search type of HCAPIL_SELECT recognises the operators that can be cast
        /// at the start of the search string e.g. >Rd will return a list of all street names alphabetically
        /// higher than Road regardless of the HCAPIL_"FIELD"CONFIG settings or any wildcards specified.
        /// </param>
        /// <param name="timeOut">int iTimeOut specifies the time in seconds that the server waits before
        /// abandoning current search. Any operation remains active while the callee maintains its connection.</param>
        /// <returns>returns an array of strings containing the addresses returned from the server.</returns>
        public static unsafe string[] Search(
            int handle,
            int searchType,
            string[] select,
            string[] where,
            string[] data,
            int timeout)
        {
            // Runs one native search and returns the hits as managed strings. handle must come
            // from Connect. Every native list built here is released before the method returns.
            string[] pHitList = null;
            void* hHeap;
            sbyte** psSelect, psWhere, psData, psHits;
            short iSSize;
            short iWSize;
            Connection* connection;

            psSelect = null;
            psWhere = null;
            psData = null;
            psHits = null;
            iSSize = 0;
            iWSize = 0;

            //
            // get the process heap
            //
            hHeap = Module1.GetProcessHeap();

            connection = (Connection*)handle;

            if (select != null)
            {
                // Convert.ToInt16 throws OverflowException for more than 32767 fields, because the
                // library takes the counts as short.
                iSSize = System.Convert.ToInt16(select.Length);
                psSelect = _StringArrayToPointerList(connection, hHeap, select);
            }

            if (where != null)
            {
                // data is converted only when where is given, and it is sized by where's count.
                // data should therefore have at least as many entries as where. A shorter array
                // leaves the remaining slots null.
                iWSize = System.Convert.ToInt16(where.Length);
                psWhere = _StringArrayToPointerList(connection, hHeap, where);
                // A null or empty data array yields a null list, which _FreePointerList then
                // skips.
                if (data != null && data.Length > 0)
                    System.Array.Resize(ref data, where.Length);
                psData = _StringArrayToPointerList(connection, hHeap, data);
            }
            // All three lists must stay allocated until McSearch returns, so they are freed only
            // after the hits have been converted.
            psHits = Module1.McSearch(connection->apiHandle, (short)searchType,
                                   iSSize, psSelect, iWSize, psWhere, psData, timeout);

            //
            // convert pointer list into string array
            //
            pHitList = _PointerListToStringArray(psHits, iSSize, connection->encodingInfoHandle);

            //
            // free pointer lists
            //
            //
            // careful - don't free same pointer twice - which may happen if
            // array Length > 0 but same pointer.
            //
            _FreePointerList(hHeap, psData, iWSize);
            // psData and psWhere are both freed with iWSize, because both were built to where's
            // length.
            _FreePointerList(hHeap, psWhere, iWSize);
            // The select list is freed last and uses its own count. When select was null, psSelect
            // is null and this call does nothing.
            _FreePointerList(hHeap, psSelect, iSSize);
            return pHitList;
        }

        #endregion

        #endregion
    }
}
