using System;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using lanvaTro2Service.Searching;

namespace lanvaTro2Service
{
    /// <summary>
    /// Abstract class to define a database connection factory result.
    /// /// </summary>
    public abstract class Database : IDisposable
    {
        /// <summary>
        /// Column and entry names for the log table, where each entry is a Name/Value row; the sync
        /// time and key-generation progress are stored under the two entry names below.
        /// </summary>
        public const string LOG_TABLE_NAME_COLUMN = "Name";
        public const string LOG_TABLE_VALUE_COLUMN = "Value";
        public const string LOG_SYNC_ENTRY_NAME = "LastKeysSync";
        public const string LOG_GEN_KEYS_PROGRESS_ENTRY_NAME = "GenKeysProgress";

        protected bool m_disposed;

        protected string m_defaultDatabase;

        //Data Source
        protected DataSource m_datasource;
        /// <summary>
        /// Backing flag for ErrorRecordsLogged, left for derived classes to set when key generation
        /// writes error rows.
        /// </summary>
        protected bool m_errorRecordsLogged;

        // Record whether error records were logged during KeyGeneration
        public abstract bool ErrorRecordsLogged { get; }

        /// <summary>
        /// Initialise the database for the given data source
        /// </summary>
        /// <param name="ds">Data source</param>
        public Database(DataSource ds)
        {
            m_datasource = ds;
            m_disposed = false;
        }

        // ----------------------------
        // STARTING  and stopping methods
        // ----------------------------

        /// <summary>
        /// Test connection to the database
        /// </summary>
        public abstract bool Connect();

        /// <summary>
        /// Overload that lets the caller choose the admin connection instead of the normal one.
        /// </summary>
        public abstract bool Connect(Boolean useAdminConnection);

        /// <summary>
        /// Creates a new lanvaTro database, overwriting an existing one if it exists
        /// </summary>
        public abstract void CreateLanvaTro2Database();

        /// <summary>
        /// Sets up database for key generation (typically prepares for bulk copy)
        /// </summary>
        /// <param name="destinationTable">Destination table structure</param>
        public abstract void StartKeyGeneration(DataSource.Table destinationTable);

        /// <summary>
        /// Outputs row of data
        /// </summary>
        /// <param name="record">Record object</param>
        public abstract void OutputKeyGenerationRow(Record record);

        /// <summary>
        /// Outputs row of data (with added error support)
        /// </summary>
        /// <param name="record">Record object</param>
        /// <param name="isErrorRecord">Record is an error record</param>
        /// <param name="errorMessage">Error message for error records</param>
        public abstract void OutputKeyGenerationRow(Record record, Boolean isErrorRecord, string errorMessage);

        /// <summary>
        /// Complete data output to database
        /// </summary>
        public abstract void FinishKeyGeneration();

        /// <summary>
        /// Dispose of any objects before being disposed
        /// </summary>
        public void Dispose()
        {
            // Guards DisposeDatabase so it runs at most once per instance, however many times
            // Dispose is called.
            if (!m_disposed)
            {
                DisposeDatabase();
                m_disposed = true;
            }
            // Called even on repeat calls, so a finalizer declared in a derived class never runs
            // after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        // ----------------------------
        // Structure methods
        // ----------------------------

        /// <summary>
        /// Drops the specified table
        /// </summary>
        /// <param name="tbl">Table name on destination database</param>
        public abstract void DropTable(DataSource.Table tbl);

        /// <summary>
        /// Creates a new database table with specified structure
        /// </summary>
        /// <param name="tbl">Destination table name</param>
        /// <param name="mappings">Field mappings</param>
        /// <returns>Returns true if table was created and false if it already existed</returns>
        public abstract bool CreateTable(DataSource.Table tbl, List<DataSource.FieldMapping> mappings);

        /// <summary>
        /// Clears table contents
        /// </summary>
        /// <param name="tbl">Destination table name</param>
        public abstract void TruncateTable(DataSource.Table tbl);

        /// <summary>
        /// Transfer table data from source to destintation table
        /// </summary>
        /// <param name="sourceTbl">Source table</param>
        /// <param name="destTbl">Destintation</param>
        public abstract void TransferTableData(DataSource.Table sourceTbl, DataSource.Table destTbl);

        /// <summary>
        /// Builds the error records table
        /// </summary>
        public abstract void CreateErrorRecordsTable();

        /// <summary>
        /// Builds the keys table
        /// </summary>
        public abstract void IndexKeysTable();

        // ----------------------------
        // General query methods
        // ----------------------------

        /// <summary>
        /// Checks whether specified table exists
        /// </summary>
        public abstract bool TableExists(DataSource.Table tbl);

        /// <summary>
        /// Checks whether a column exists in any of the given tables, and also in the keys table
        /// when includeKeysTable is true.
        /// </summary>
        public abstract bool ColumnExists(List<DataSource.Table> tables,string columnName, bool includeKeysTable);

        // ----------------------------
        // KEYS OPERATIONS
        // ----------------------------

        /// <summary>
        /// Create a new keys table.
        /// </summary>
        public abstract void CreateKeysTable(DataSource.Table keysTable);

        /// <summary>
        /// Deploy DBO to database
        /// </summary>
        public abstract void DeployDBO();

        /// <summary>
        /// Destroy DBO on database
        /// </summary>
        public abstract void DestroyDBO();

        /// <summary>
        /// Check whether keys exist in database for a unique id.
        /// </summary>
        public abstract bool KeysExist(string uniqueID);

        /// <summary>
        /// Insert new Key data into database
        /// </summary>
        public abstract void InsertKeys(Record record, string uniqueID);

        /// <summary>
        /// Update existing Key data in database
        /// </summary>
        public abstract void UpdateKeys(Record record, string uniqueID);

        /// <summary>
        /// Delete existing Key data in database
        /// </summary>
        public abstract void DeleteKeys(List<string> uniqueIDs);

        /// <summary>
        /// Obtain all the Unique ID's marked for keys update.
        /// </summary>
        public abstract List<string> GetAllPendingKeyUpdateIDs();

        /// <summary>
        /// Number of keys
        /// </summary>
        public abstract int KeysCount(DataSource.Table keysTable);

        // ----------------------------
        // INCREMENTAL + SYNC OPERATIONS
        // ----------------------------

        /// <summary>
        /// Count of extract records
        /// </summary>
        public abstract int RecordCount(int skipCount);

        /// <summary>
        /// Searches for matching records agains a supplied record
        /// </summary>
        /// <param name="searchFields">Search fields containing search data</param>
        /// <returns>Set of matching Unique IDs</returns>
        public abstract IDataReader FindMatchingRecords(SearchFields searchFields);

        /// <summary>
        /// Obtain records from extract table.
        /// </summary>
        /// <param name="uniqueIDs">Optional list of unique ID's which filters the returned results. (Set to NULL if none required.)</param>
        /// <returns>Returned records</returns>
        public abstract IDataReader GetRecords(List<string> uniqueIDs, int skipCount);

        /// <summary>
        /// Deletes the records with the given unique IDs and returns the result as a string.
        /// </summary>
        public abstract string DeleteRecords(List<string> uniqueIDs);

        /// <summary>
        /// Returns the records with the given unique IDs as a string.
        /// </summary>
        public abstract string OutputRecords(List<string> uniqueIDs);

        /// <summary>
        /// Applies the given updates to the records with the given unique IDs and returns the
        /// result as a string.
        /// </summary>
        public abstract string UpdateRecords(List<string> uniqueIDs, List<string> updates);

        // ----------------------------
        // Key Generation + SYNC progress logging OPERATIONS
        // ----------------------------

        public abstract Keys.KeyGenerationProcessInfo GetKeyGenerationInfo();

        /// <summary>
        /// Stores processedCount so an interrupted key generation can report how far it got.
        /// </summary>
        public abstract void LogKeyGenerationInfo(int processedCount);

        /// <summary>
        /// Removes the stored key-generation progress.
        /// </summary>
        public abstract void ClearKeyGenerationInfo();

        // ----------------------------
        // INTERNAL methods
        // ----------------------------

        /// <summary>
        /// Actually performs the work of disposing of the database class
        /// </summary>
        protected abstract void DisposeDatabase();

        /// <summary>
        /// Safe read method which returns an empty string for null values.
        /// </summary>
        /// <param name="rdr">Reader object</param>
        /// <param name="ordinal">Ordinal position of the field to read</param>
        /// <returns>String value of field, or an empty string for NULL values.</returns>
        public String SafeGetValue(IDataReader rdr, int ordinal)
        {
            // ADO.NET readers return DBNull.Value rather than null for SQL NULL. DBNull.ToString()
            // gives an empty string, so both cases still end up returning String.Empty.
            if (rdr[ordinal] == null)
            {
                return String.Empty;
            }
            else
            {
                return rdr[ordinal].ToString();
            }
        }

        /// <summary>
        /// Safe read method which returns an empty string for null values.
        /// </summary>
        /// <param name="rdr">Reader object</param>
        /// <param name="field">Field name to read</param>
        /// <returns>String value of field, or an empty string for NULL values.</returns>
        public string SafeGetValue(IDataReader rdr, string field)
        {
            // Same rule as the ordinal overload; a field name not in the result set fails in the
            // reader indexer before this check.
            if (rdr[field] == null)
            {
                return String.Empty;
            }
            else
            {
                return rdr[field].ToString();
            }
        }

        /// <summary>
        /// Checks for the debugSQL appSetting value, and returns 
        /// the boolean value.
        /// </summary>
        /// <returns>debugSQL appSetting value</returns>
        protected bool IsDebuggingEnabled()
        {
            // A missing key gives false, and any letter case of "true" gives true; values such as
            // "1" or "yes" give false.
            return (
                ConfigurationManager.AppSettings["debugSQL"] != null &&
                ConfigurationManager.AppSettings["debugSQL"].ToLower() == "true"
                );
        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal, e.g. O'Brien becomes
        /// O''Brien. A null input throws.
        /// </summary>
        protected virtual string EscapesQuotes(string s)
        {
            return s.Replace("'", "''");
        }
        
    }
}
