using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

// we are using the find-IT 2 database
namespace lanvaTro2Service
{
	/// <summary>
	/// SQL Server implementation of Database. It uses one connection for readers and another for
	/// writes and scalars, and both follow SwitchDatabase.
	/// </summary>
	public class DatabaseSQL : Database
	{	
		#region Public Implementation
			
		// initialize state from general configuration info
		public DatabaseSQL(DataSource ds) : base(ds)
		{
            m_sqlBulkCopy = new BulkCopy(ds);
		}
		
		public override bool ErrorRecordsLogged
		{
			get
			{
				return m_errorRecordsLogged;
			}
		}

		// connect to database with non-admin access
		public override bool Connect()
		{
			return Connect(false);
		}
		
		// connect to database, specifying admin access
		public override bool Connect(bool useAdminConnection)
		{
			try
			{
				if(useAdminConnection)
				{ 
					m_sqlConnection = new SqlConnection(m_datasource.ConnectionStringAdmin);
					m_sqlConnectionRdr = new SqlConnection(m_datasource.ConnectionStringAdmin);
				}
				else
				{
					m_sqlConnection = new SqlConnection(m_datasource.ConnectionString);
					m_sqlConnectionRdr = new SqlConnection(m_datasource.ConnectionString);
				}

				m_sqlConnection.Open();
				m_sqlConnectionRdr.Open();

				// The database opened by the connection string becomes the fallback for tables
				// with no Database set, and the target when switching back.
				m_defaultDatabase = m_sqlConnection.Database;
				return true;
			}
			catch(Exception e)
			{
				ErrorLog log = new ErrorLog();
				// Errors are logged and reported as false instead of thrown. Either connection may
				// already be open at this point.
				log.LogError("SQL Database Connection Error", e, ErrorLog.ErrorType.Error);
				return false;
			}
		}

		// create the find-IT database if it doesn't exist
		public override void CreateLanvaTro2Database()
		{
			if(!string.IsNullOrEmpty(m_datasource.LanvaTro2Objects.Database))
			{
				// The name is used both as a string literal and as a bracketed identifier. IF NOT
				// EXISTS makes repeated calls harmless.
				string sql = string.Format("IF NOT EXISTS (SELECT 1 FROM sys.databases WHERE name='{0}') CREATE DATABASE [{0}]", m_datasource.LanvaTro2Objects.Database);
				ExecuteNonQuery(sql);
			}
		}

		// drop the specified table
		public override void DropTable(DataSource.Table tbl)
		{
			if(TableExists(tbl))
			{
				string sql = string.Format("DROP TABLE [{0}].[{1}].[{2}];", GetDatabaseName(tbl), tbl.Schema, tbl.Name);
				ExecuteNonQuery(sql);
			}
		}

		// create the specified table
		public override bool CreateTable(DataSource.Table tbl, List<DataSource.FieldMapping> mappings)
		{
			if(TableExists(tbl))
				return false;

			string fields = null;
			foreach(DataSource.FieldMapping map in mappings)
			{
				// Only the second dot part is used. For example, "Contacts.Surname" becomes column
				// Surname.
				if(map.databaseField.Contains("."))
					fields += string.Format("{0} varchar(255),", map.databaseField.Split('.')[1]);
				else
					fields += string.Format("{0} varchar(255),", map.databaseField);
			}
			// This drops the trailing comma. An empty mappings list leaves fields null, and this
			// line throws before the try below.
			fields = fields.Substring(0, fields.Length - 1);
			
			string sql = string.Format("CREATE TABLE [{0}].[{1}].[{2}] ({3});", GetDatabaseName(tbl), tbl.Schema, tbl.Name, fields);	

			try
			{
				ExecuteNonQuery(sql);

				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		// truncate the specified table
		public override void TruncateTable(DataSource.Table tbl)
		{
			if(TableExists(tbl))
			{
				string sql = string.Format("TRUNCATE TABLE [{0}].[{1}].[{2}];", GetDatabaseName(tbl), tbl.Schema, tbl.Name);
				ExecuteNonQuery(sql);
			}
		}

		// transfer table data from source to destination
		public override void TransferTableData(DataSource.Table sourceTbl, DataSource.Table destTbl)
		{
			if(TableExists(sourceTbl) && TableExists(destTbl))
			{
				string sql = string.Format("INSERT INTO [{0}].[{1}].[{2}] SELECT * FROM [{3}].[{4}].[{5}]", GetDatabaseName(destTbl), destTbl.Schema, destTbl.Name, GetDatabaseName(sourceTbl), sourceTbl.Schema, sourceTbl.Name);
				ExecuteNonQuery(sql);
			}
		}

		// start the key generation process by opening our context in our bulk copy object to allow for writing of rows
		public override void StartKeyGeneration(DataSource.Table destinationTable)
		{
			m_errorRecordsLogged = false;
			// Each call adds another subscription; none is removed in this class.
			m_sqlBulkCopy.OnError += new BulkCopy.ErrorCallback(this.OnBulkCopyError); 
			m_sqlBulkCopy.Start(m_defaultDatabase, destinationTable);
		}

		// ask the bulk copy object to output the specified row (via its context)
		public override void OutputKeyGenerationRow(Record record)
		{
			OutputKeyGenerationRow(record, false, string.Empty);
		}

		public override void OutputKeyGenerationRow(Record record, bool isErrorRecord, string errorMessage)
		{
			// The lock object is static, so it serializes row output across all instances. Within
			// this instance it also guards m_bulkCopyObjects, which every call clears and refills.
			lock(m_keyGenRowOutputSync)
			{
				try
				{
					// An error record is never output. Throwing sends it through the same catch,
					// so it is logged with its UniqueRef and the caller's message.
					if(isErrorRecord)
						throw new Exception(errorMessage);
							
					m_bulkCopyObjects.Clear();
					// The configuration is looked up again by DataSourceID rather than using
					// m_datasource.
					DataSource ds = Configuration.GetDatasource(m_datasource.DataSourceID);

					// The column order here must match CreateKeysTable: UniqueRef first, then the
					// copied field mappings when copySourceData is set, then the key fields. Rows
					// are passed by position, not by name.
					m_bulkCopyObjects.Add(record.UniqueRef);

					if(ds.KeysTableSettings.copySourceData)
					{
						Encryptor encryptor = ds.KeysTableSettings.encryptSourceData ? new Encryptor() : null;

						foreach(DataSource.FieldMapping fm in ds.FieldMappings)
						{
							DataSource.FieldMapping map = fm;
							string val = map.matchITField.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.PassThroughField ? record.GetPassThroughValue(map.passThroughName) : map.matchITField.GetSetValueFns.GetFunction(record);
							
							if(encryptor != null)
								val = encryptor.Encrypt(val);

							m_bulkCopyObjects.Add(val);
						}
					}

					foreach(MatchITFields.MatchITField fld in MatchITFields.GetFields(ds.KeyFields).Values)
					{
						if(fld.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.KeyField)
							m_bulkCopyObjects.Add(fld.GetSetValueFns.GetFunction(record));
					}

					// ToArray copies the values, so the list can be cleared on the next call
					// without touching the row handed over.
					m_sqlBulkCopy.OutputRow(m_bulkCopyObjects.ToArray());
				}
				catch(Exception e)
				{
					LogErrorRecord(record.UniqueRef, e.Message);
				}
			}
		}

		public override void CreateErrorRecordsTable()
		{
			if(!TableExists(m_datasource.ErrorRecordsTable))
			{
				string sql = string.Format("CREATE TABLE [{0}].[{1}].[{2}] ( {3} Int IDENTITY, RecordID nvarchar(255), Error nvarchar(MAX), PRIMARY KEY ({3}) );", GetDatabaseName(m_datasource.ErrorRecordsTable), m_datasource.ErrorRecordsTable.Schema, m_datasource.ErrorRecordsTable.Name, m_datasource.ErrorRecordsTable.UniqueRef);
				ExecuteNonQuery(sql);
			}
		}

		public override void FinishKeyGeneration()
		{
			m_sqlBulkCopy.Finish();
		}

		// create indexes on generated keys
		public override void IndexKeysTable()
		{	
			SwitchDatabase(m_datasource.KeysTable.Database);

			List<DataSource.Table> tables = new List<DataSource.Table>();
			tables.Add(m_datasource.KeysTable);

			string tableName = string.Format("[{0}].[{1}].[{2}]", GetDatabaseName(m_datasource.KeysTable), m_datasource.KeysTable.Schema, m_datasource.KeysTable.Name);
			foreach(DataSource.MatchKey mk in m_datasource.MatchKeys)
			{	
				foreach(DataSource.Key key in mk.Keys)
				{
					// Cancellation is checked before each key, so indexes created so far are kept.
					if(Keys.s_indexingIsCancelled || Keys.s_bulkGenerateIsCancelled)
						return;

					string[] keyParts = key.Keys.Split('+');

					StringBuilder indexName = new StringBuilder();
					StringBuilder indexColumns = new StringBuilder();

					bool isFirstPart = true;

					foreach(string keyPart in keyParts)
					{
						if(ColumnExists(tables, keyPart, true))
						{
							// Each present key part gets its own index, followed by one compound
							// index. For example, "mkName1+mkPostcode" on table Keys gives
							// IDX_Keys_mkName1, IDX_Keys_mkPostcode and
							// IDX_Keys_mkName1_mkPostcode. A one-part key yields the same name
							// twice, so the second CreateIndex does nothing.
							string cIndexName = string.Format("IDX_{0}_{1}", m_datasource.KeysTable.Name, keyPart);
							CreateIndex(cIndexName, tableName, string.Format("[{0}]", keyPart));

							if(!isFirstPart)
							{
								indexName.Append("_");
								indexColumns.Append(",");
							}
				
							indexName.Append(keyPart);
							indexColumns.AppendFormat("[{0}]", keyPart);

							isFirstPart = false;
						}
					}

					if(indexColumns.Length < 1)
					{
						// The counter advances once per key even when none of its columns exist,
						// so progress still totals the number of keys.
						Keys.s_indexesProcessedCount++;
						continue;
					}

					string compoundIndexName = string.Format("IDX_{0}_{1}", m_datasource.KeysTable.Name, indexName.ToString());
					CreateIndex(compoundIndexName, tableName, indexColumns.ToString());
					Keys.s_indexesProcessedCount++;
				}
			}

			// always create these indexes
			if(ColumnExists(tables, "mkNormalizedLastName", true))
                CreateIndex("IDX_mkNormalizedLastName", tableName, "[mkNormalizedLastName]");

			if(ColumnExists(tables, "mkNormalizedFirstName", true))
				CreateIndex("IDX_mkNormalizedFirstName", tableName, "[mkNormalizedFirstName]");
	
			CreateIndex(string.Format("IDX_{0}_{1}", m_datasource.KeysTable.Name, m_datasource.KeysTable.UniqueRef), tableName, string.Format("[{0}]", m_datasource.KeysTable.UniqueRef));

			SwitchDatabase(m_defaultDatabase);
		}
		
		// check if the specified table exists in the context database
		public override bool TableExists(DataSource.Table tbl)
		{
			StringBuilder sql = new StringBuilder();
			// This matches tables and views by name only, in the given database and in any schema.
			sql.AppendFormat("SELECT table_name FROM [{0}].INFORMATION_SCHEMA.TABLES WHERE table_name = '{1}'", GetDatabaseName(tbl), tbl.Name);
			sql.AppendFormat(" UNION SELECT table_name FROM [{0}].INFORMATION_SCHEMA.VIEWS where table_name = '{1}'", GetDatabaseName(tbl), tbl.Name);	

			bool exists = false;
			using(SqlDataReader rdr = ExecuteReader(sql.ToString()))
			{	
				exists = rdr.HasRows;
				rdr.Close();
			}

			return exists;
		}

		// check to see if the specified column exists (in the context of our configured data source)
		public override bool ColumnExists(List<DataSource.Table> tables, string column, bool includeKeysTable)
		{			
			// Only the last dot part is compared. For example, "Contacts.Surname" checks for
			// column Surname.
			string[] colParts = column.Split('.');
			string col = colParts[colParts.Length - 1];

			StringBuilder sql = new StringBuilder();

			// check each table to see if this is the specified column
			bool isFirst = true;
			foreach(DataSource.Table tbl in tables)
			{
				if(!isFirst)
					sql.Append(" UNION ");
				else
					isFirst = false;

				sql.AppendFormat("SELECT * FROM [{0}].INFORMATION_SCHEMA.COLUMNS where table_name = '{1}' AND column_name = '{2}'", GetDatabaseName(tbl), tbl.Name, col);		
			}

			// if specified, check the keys table too
			if(includeKeysTable)
			{
				sql.AppendFormat(" UNION SELECT * FROM [{0}].INFORMATION_SCHEMA.COLUMNS where table_name = '{1}' AND column_name = '{2}'", GetDatabaseName(m_datasource.KeysTable), m_datasource.KeysTable.Name, col);		
			}				
	
			bool exists = false;
			using(SqlDataReader rdr = ExecuteReader(sql.ToString()))
			{
				exists = rdr.HasRows;
				rdr.Close();
			}

			return exists;
		}

		// create the keys table in the context database
		public override void CreateKeysTable(DataSource.Table keysTable)
		{
			if(!TableExists(keysTable))
			{
				DataSource.Table mainTable = m_datasource.MainTable;

				StringBuilder createKeysTableSql = new StringBuilder();
				// The first column takes the main table's id type. Every other column is a
				// nullable NVARCHAR of the field's ColumnWidth.
				createKeysTableSql.AppendFormat("CREATE TABLE [{0}].[{1}].[{2}] ({3} {4}", 
					GetDatabaseName(keysTable), keysTable.Schema, keysTable.Name, keysTable.UniqueRef, GetIDColumnDataType(mainTable));

				if(m_datasource.KeysTableSettings.copySourceData)
				{
					foreach(DataSource.FieldMapping fm in m_datasource.FieldMappings)
					{
						DataSource.FieldMapping map = fm;
						// Pass-through columns are named by the last dot part of passThroughName,
						// matching how GetQueryFields reads them back.
						string fieldName = map.matchITField.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.PassThroughField ? GetFormattedDatabaseField(map.passThroughName, true) : map.matchITField.Name;
						createKeysTableSql.AppendFormat(", {0} NVARCHAR({1}) NULL",	fieldName, map.matchITField.ColumnWidth);
					}
				}

				foreach(MatchITFields.MatchITField fld in MatchITFields.GetFields(m_datasource.KeyFields).Values)
				{
					if(fld.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.KeyField)
						createKeysTableSql.AppendFormat(", {0} NVARCHAR({1}) NULL", fld.Name, fld.ColumnWidth);
				}

				createKeysTableSql.Append(")");

				ExecuteNonQuery(createKeysTableSql.ToString());
			}
		}

		// check if the specified keys exist
		public override bool KeysExist(string uniqueID)
		{
			string sql = string.Format("SELECT * FROM [{0}].[{1}].[{2}] WHERE [{0}].[{1}].[{2}].[{3}]='{4}'", GetDatabaseName(m_datasource.KeysTable), m_datasource.KeysTable.Schema, m_datasource.KeysTable.Name, m_datasource.KeysTable.UniqueRef, EscapesQuotes(uniqueID ?? string.Empty));

			bool exists = false;
			using(SqlDataReader rdr = ExecuteReader(sql))
			{
				exists = rdr.HasRows;
				rdr.Close();
			}

			return exists;
		}
		
		// deploy all required non-static database objects
		public override void DeployDBO()
		{
			CreateKeysTable(m_datasource.DeltaKeysTable);
			CreateLogTable();
			CreateFIS2_UpdatesTable();
			
			foreach(DataSource.Table tbl in m_datasource.SourceTables)
			{
				if(tbl.IsView)	// triggers do not apply to views
					continue;

				// Existing triggers are dropped whatever the sync mode, so leaving trigger mode
				// removes old ones. They are then recreated below only in trigger mode.
				DeleteUpdateTrigger(tbl);
			}

			// create triggers if required
			if(m_datasource.KeysSyncSettings.keysSyncType == DataSource.KeysSynchronizationTypes.Trigger)
			{
				foreach(DataSource.Table tbl in m_datasource.SourceTables)
				{
					if(tbl.IsView)	// triggers do not apply to views
						continue;

					CreateUpdateTrigger(tbl);
				}
			}
		}

		// destroy non-static database objects
		public override void DestroyDBO()
		{
			if(m_datasource.KeysSyncSettings.keysSyncType == DataSource.KeysSynchronizationTypes.Trigger)
			{
				foreach(DataSource.Table tbl in m_datasource.SourceTables)
				{
					if(tbl.IsView)	// triggers do not apply to views
						continue;

					DeleteUpdateTrigger(tbl);
				}
			}

			DropTable(m_datasource.DeltaKeysTable);
			DropTable(m_datasource.UpdatesTable);
			DropTable(m_datasource.LogTable);
			DropTable(m_datasource.ErrorRecordsTable);
		}

		// select all of the pending updates (and remove them from the updates table to mark as 'done')
		public override List<string> GetAllPendingKeyUpdateIDs()
		{
			List<string> uniqueIDs = new List<string>();

			if(s_areKeyUpdatesInProgress)
			{
				Trace.WriteLine("Key updates in progress - no updates performed on this cycle.");
				return uniqueIDs;
			}
			else if(m_datasource.KeysSyncSettings.keysSyncType != DataSource.KeysSynchronizationTypes.Trigger)
			{
				// In trigger mode the triggers fill the updates table. Otherwise it is filled here
				// by polling each table's SyncColumn.
				PopulateUpdatesTable();
			}

			try
			{
				s_areKeyUpdatesInProgress = true;

				// Only MaxUpdateBatchSize pending rows are taken per call; the rest wait for later
				// cycles.
				string selectSql = string.Format("SELECT TOP {0} * FROM [{1}].[{2}].[{3}]", m_datasource.MaxUpdateBatchSize, GetDatabaseName(m_datasource.UpdatesTable), m_datasource.UpdatesTable.Schema, m_datasource.UpdatesTable.Name);	
				SqlCommand sqlComm = new SqlCommand(selectSql, m_sqlConnection);
				SqlDataAdapter adapter = new SqlDataAdapter(sqlComm);
				DataTable tbl = new DataTable();
				adapter.Fill(tbl);
				adapter.Dispose();

				// also grab all matching update ids from the source database, and store in list to be returned to caller
				foreach(DataRow row in tbl.Rows)
				{
					int updateID = Convert.ToInt32(row["ID"]);
					string rowUniqueID = row["UniqueID"].ToString();
					string rowTableName = row["TableName"].ToString();
					
					string[] rowIDs = GetKeyUpdateIDs(rowUniqueID, rowTableName);
					foreach(string id in rowIDs)
						uniqueIDs.Add(id);

					// Each pending row is deleted as soon as its ids are read. If a later row
					// fails, the rows already deleted are gone, and the ids gathered so far are
					// still returned.
					DeletePendingUpdate(updateID);	// mark update as 'done' by removing from the updates table
				}

				s_areKeyUpdatesInProgress = false;
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("FIS2 Select Updates Failed - {0}", e.Message));
				// The flag is cleared on failure too. An exception from PopulateUpdatesTable
				// happens before the try, so it propagates and leaves the flag untouched.
				s_areKeyUpdatesInProgress = false;
			}

			return uniqueIDs;
		}

		// insert keys for the specified record
		public override void InsertKeys(Record record, string uniqueID)
		{
			StringBuilder insertSql = new StringBuilder();
			insertSql.AppendFormat("INSERT INTO [{0}].[{1}].[{2}] VALUES (", GetDatabaseName(m_datasource.KeysTable), m_datasource.KeysTable.Schema, m_datasource.KeysTable.Name);
			insertSql.AppendFormat("'{0}'", EscapesQuotes(uniqueID));

			if(m_datasource.KeysTableSettings.copySourceData)
			{
				Encryptor encryptor = m_datasource.KeysTableSettings.encryptSourceData ? new Encryptor() : null;

				foreach(DataSource.FieldMapping fm in m_datasource.FieldMappings)
				{
					DataSource.FieldMapping map = fm;
					string val = map.matchITField.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.PassThroughField ? record.GetPassThroughValue(map.passThroughName) : map.matchITField.GetSetValueFns.GetFunction(record);
					
					// if required, encrypt this value prior to inserting into keys table
					if(encryptor != null)
						val = encryptor.Encrypt(val);

					// There is no column list, so the values rely on the column order created by
					// CreateKeysTable.
					insertSql.AppendFormat(", '{0}'", EscapesQuotes(val));
				}
			}

			foreach(MatchITFields.MatchITField fld in MatchITFields.GetFields(m_datasource.KeyFields).Values)
			{
				if(fld.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.KeyField)
					insertSql.AppendFormat(", '{0}'", EscapesQuotes(fld.GetSetValueFns.GetFunction(record)));
			}
			
			insertSql.Append(")");
			ExecuteNonQuery(insertSql.ToString());
		}

		// update keyed records for the specified record
		public override void UpdateKeys(Record record, string uniqueID)
		{
			StringBuilder updateSql = new StringBuilder();
			updateSql.AppendFormat("UPDATE [{0}].[{1}].[{2}] SET ", GetDatabaseName(m_datasource.KeysTable), m_datasource.KeysTable.Schema, m_datasource.KeysTable.Name);

			bool isFirst = true;
			if(m_datasource.KeysTableSettings.copySourceData)
			{
				Encryptor encryptor = m_datasource.KeysTableSettings.encryptSourceData ? new Encryptor() : null;

				foreach(DataSource.FieldMapping fm in m_datasource.FieldMappings)
				{
					DataSource.FieldMapping map = fm;
					string val = map.matchITField.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.PassThroughField ? record.GetPassThroughValue(map.passThroughName) : map.matchITField.GetSetValueFns.GetFunction(record);
					
					// if required, encrypt this value prior to inserting into keys table
					if(encryptor != null)
						val = encryptor.Encrypt(val);

					if(isFirst)
						isFirst = false;
					else
						updateSql.Append(", ");

					updateSql.AppendFormat("{0}='{1}'", map.matchITField.Name, EscapesQuotes(val));
				}		
			}
			
			// prepare our keys sql 
			foreach(MatchITFields.MatchITField fld in MatchITFields.GetFields(m_datasource.KeyFields).Values)
			{
				if(fld.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.KeyField)
				{
					if(isFirst)
						isFirst = false;
					else
						updateSql.Append(", ");

					updateSql.AppendFormat("{0}='{1}'", fld.Name, EscapesQuotes(fld.GetSetValueFns.GetFunction(record)));
				}
			}

			// where clause to match unique id
			updateSql.AppendFormat(" WHERE [{0}].[{1}].[{2}].[{3}]='{4}'", GetDatabaseName(m_datasource.KeysTable), m_datasource.KeysTable.Schema, m_datasource.KeysTable.Name, m_datasource.KeysTable.UniqueRef, EscapesQuotes(uniqueID));

			ExecuteNonQuery(updateSql.ToString());
		}

		// delete keys table entries matching the specified unique ids
		public override void DeleteKeys(List<string> uniqueIDs)
		{
			if(uniqueIDs == null)
				return;

			string deleteSql;

			// A single id uses '='. Any other count builds an IN list, so callers must pass at
			// least one id.
			if(uniqueIDs.Count == 1)
			{
				deleteSql = string.Format("DELETE FROM [{0}].[{1}].[{2}] WHERE [{0}].[{1}].[{2}].[{3}]='{4}'", 
					GetDatabaseName(m_datasource.KeysTable), m_datasource.KeysTable.Schema, m_datasource.KeysTable.Name, m_datasource.KeysTable.UniqueRef, EscapesQuotes(uniqueIDs[0] ?? string.Empty));
			}
			else
			{
				deleteSql = string.Format("DELETE FROM [{0}].[{1}].[{2}] WHERE [{0}].[{1}].[{2}].[{3}] IN ({4})", 
					GetDatabaseName(m_datasource.KeysTable), m_datasource.KeysTable.Schema, m_datasource.KeysTable.Name, m_datasource.KeysTable.UniqueRef, FormatInClauseArguments(uniqueIDs));
			}

			ExecuteNonQuery(deleteSql);
		}

		// retrieve total number of rows from the specified keys table
		public override int KeysCount(DataSource.Table keysTable)
		{
			int count = 0;

			if(TableExists(keysTable))
			{
				string countSql = string.Format("SELECT COUNT([{0}]) FROM [{1}].[{2}].[{3}]", keysTable.UniqueRef, GetDatabaseName(keysTable), keysTable.Schema, keysTable.Name);
				// COUNT returns int, so the unboxing cast matches. COUNT of a column skips NULL
				// values.
				count = (int)ExecuteScalar(countSql);
			}

			return count;
		}

		// return the record count matching the configured query
		public override int RecordCount(int skipCount)
		{
			DataSource.Table sourceDataTable = m_datasource.MainTable;

			StringBuilder sql = new StringBuilder();
			sql.AppendFormat("SELECT COUNT(*) FROM {0}", JoinTables(m_datasource));

			// add conditional clause if applicable
			string tableConditionalClause = ConditionalClause(sourceDataTable);
			if(!string.IsNullOrEmpty(tableConditionalClause))
				sql.AppendFormat(" WHERE {0}", tableConditionalClause);

			// need to omit any Top 'n' records specified in the skipCount
			if(skipCount > 0)
			{
				// This excludes the first skipCount ids returned by the same join and filter. For
				// example, 1000 matching rows with skipCount 200 gives 800.
				sql.Append(!string.IsNullOrEmpty(tableConditionalClause) ? " AND " : " WHERE ");
				sql.AppendFormat("[{0}].[{1}].[{2}].[{3}] NOT IN (SELECT TOP {4} [{0}].[{1}].[{2}].[{3}] FROM {5}", 
									GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name, sourceDataTable.UniqueRef, skipCount, JoinTables(m_datasource));

				if(!string.IsNullOrEmpty(tableConditionalClause))
					sql.AppendFormat(" WHERE {0}", tableConditionalClause);

				sql.Append(")");
			}

			int count = 0;
			using(SqlDataReader rdr = ExecuteReader(sql.ToString()))
			{
				// COUNT always yields exactly one row, so Read is not checked.
				rdr.Read();
				count = Convert.ToInt32(rdr[0]);
				rdr.Close();
			}

			return count;
		}

		// find records matching the specified search fields
		public override IDataReader FindMatchingRecords(SearchFields searchFields)
		{
			StringBuilder query = new StringBuilder();
			StringBuilder exactsParams = new StringBuilder();
			StringBuilder uniqueParams = new StringBuilder();

			string tables = JoinTables(searchFields.SpecificDataSource);
			DataSource.Table sourceDataTable = searchFields.SpecificDataSource.MainTable;
			DataSource.Table keysTable = searchFields.SpecificDataSource.KeysTable;

			StringDictionary parameters = new StringDictionary();
			int searchIndex = 1;

			// handle TOP max records if required
			string queryTopCommand = string.Empty;
			// TOP is applied inside each UNION ALL branch, so the overall result can reach
			// MaxRecordsPerQuery times the number of branches.
			if(searchFields.SpecificDataSource.MaxRecordsPerQuery > 0)
				queryTopCommand = string.Format("TOP {0}", searchFields.SpecificDataSource.MaxRecordsPerQuery);

			// query first for exact and phonetic matches based on configured match keys
			if(!string.IsNullOrEmpty(searchFields.Record1.Contact) || 
				!string.IsNullOrEmpty(searchFields.Record1.Organization) ||
				searchFields.Record1.Address.Length > 0)
			{
				if(searchFields.SearchInput != null)
				{
					foreach(DataSource.Key key in searchFields.SearchInput.Keys)
					{
						string queryWhereKeys = FindMatchingRecordsWhereQuery(key.Keys, searchFields.Record1, searchFields.SpecificDataSource, parameters);

						if(!string.IsNullOrEmpty(queryWhereKeys))
						{
							// Source-table conditions are added only when the keys table does not
							// hold copied source data.
							string queryWhereTableConditional = searchFields.SpecificDataSource.KeysTableSettings.copySourceData ? string.Empty : ConditionalClause(sourceDataTable);
					
							string whereClause = "";
							if(!string.IsNullOrEmpty(queryWhereKeys) && string.IsNullOrEmpty(queryWhereTableConditional))
								whereClause = queryWhereKeys;
							else if(!string.IsNullOrEmpty(queryWhereKeys) && !string.IsNullOrEmpty(queryWhereTableConditional))
								whereClause = string.Format("{0} AND {1}", queryWhereKeys, queryWhereTableConditional);

							if(exactsParams.Length > 0) 
								exactsParams.Append(" UNION ALL ");

							string searchType = (key.KeyType == DataSource.Key.KeyTypes.Fuzzy) ? "phonetic" : "exact";
							// SearchIndex is the 1-based position of this branch among all
							// branches, shared with the like branches below.
							exactsParams.AppendFormat("SELECT {0} {1}, '{2}' as SearchType, '{3}' as SearchIndex, '{4}' as ExactScore FROM {5} {6}", 
								queryTopCommand, GetQueryFields(searchFields.SpecificDataSource, false), searchType, searchIndex, key.ExactScore, tables, whereClause);

							searchIndex++;
						}
					}
				}
			}

			// now do a like-based querying using criteria only where queried values are greater than the configured like-matching minimum length
			if(searchFields.SpecificDataSource.LikeMatchingConfig.Enabled)
			{
				// person attributes
				if(!string.IsNullOrEmpty(searchFields.Record1.NormalizedLastName) &&
					searchFields.Record1.NormalizedLastName.Length >= searchFields.SpecificDataSource.LikeMatchingConfig.MinLength)
				{
					if(exactsParams.Length > 0) 
						exactsParams.Append(" UNION ALL ");

					exactsParams.AppendFormat("SELECT {0} {1}, 'like' as SearchType, '{2}' as SearchIndex, '0' as ExactScore FROM {3} WHERE [{4}].[{5}].[{6}].[{7}] IN (", 
						queryTopCommand, GetQueryFields(searchFields.SpecificDataSource, false), searchIndex, tables, GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name, sourceDataTable.UniqueRef);

					exactsParams.AppendFormat("SELECT [{0}].[{1}].[{2}].[{3}] FROM [{0}].[{1}].[{2}] WHERE ([mkNormalizedLastName] LIKE @LastNameLike + '%' OR [mkName1]=@LastNameSoundsLike)",
						GetDatabaseName(keysTable), keysTable.Schema, keysTable.Name, keysTable.UniqueRef);

					parameters.Add("LastNameLike", searchFields.Record1.NormalizedLastName);
					parameters.Add("LastNameSoundsLike", searchFields.Record1.PhoneticLastName);

					if(!string.IsNullOrEmpty(searchFields.Record1.NormalizedFirstName))
					{
						exactsParams.Append(" AND ([mkNormalizedFirstName] LIKE @FirstNameLike + '%' OR [mkName2]=@FirstNameSoundsLike)");
						parameters.Add("FirstNameLike", searchFields.Record1.NormalizedFirstName);
						parameters.Add("FirstNameSoundsLike", searchFields.Record1.PhoneticFirstName);
					}

					exactsParams.Append(")");
					searchIndex++;
				}

				// organization attributes
				if(!string.IsNullOrEmpty(searchFields.Record1.NormalizedOrg1Tight) && 
					searchFields.Record1.NormalizedOrg1Tight.Length >= searchFields.SpecificDataSource.LikeMatchingConfig.MinLength)
				{
					if(exactsParams.Length > 0) 
						exactsParams.Append(" UNION ALL ");

					exactsParams.AppendFormat("SELECT {0} {1}, 'like' as SearchType, '{2}' as SearchIndex, '0' as ExactScore FROM {3} WHERE [{4}].[{5}].[{6}].[{7}] IN (", 
						queryTopCommand, GetQueryFields(searchFields.SpecificDataSource, false), searchIndex, tables, GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name, sourceDataTable.UniqueRef);
						
					exactsParams.AppendFormat("SELECT [{0}].[{1}].[{2}].[{3}] FROM [{0}].[{1}].[{2}] WHERE ([mkNormalizedOrg1Tight] LIKE @Org1Like + '%' OR [mkOrgName1]=@Org1SoundsLike)",
						GetDatabaseName(keysTable), keysTable.Schema, keysTable.Name, keysTable.UniqueRef);

					parameters.Add("Org1Like", searchFields.Record1.NormalizedOrg1Tight);
					parameters.Add("Org1SoundsLike", searchFields.Record1.PhoneticOrganizationName1);

					if(!string.IsNullOrEmpty(searchFields.Record1.NormalizedOrg2Tight))
					{
						exactsParams.Append(" AND ([mkNormalizedOrg2Tight] LIKE @Org2Like + '%' OR [mkOrgName2]=@Org2SoundsLike)");
						parameters.Add("Org2Like", searchFields.Record1.NormalizedOrg2Tight);
						parameters.Add("Org2SoundsLike", searchFields.Record1.PhoneticOrganizationName2);
					}

					if(!string.IsNullOrEmpty(searchFields.Record1.NormalizedOrg3Tight))
					{
						exactsParams.Append(" AND ([mkNormalizedOrg3Tight] LIKE @Org3Like + '%' OR [mkOrgName3]=@Org3SoundsLike)");
						parameters.Add("Org3Like", searchFields.Record1.NormalizedOrg3Tight);
						parameters.Add("Org3SoundsLike", searchFields.Record1.PhoneticOrganizationName3);
					}

					exactsParams.Append(")");
					searchIndex++;
				}
			}

			// sort results in-line with match type so we will basically be returning results in this order : EXACT MATCHES, PHONETIC MATCHES, LIKES
			if(exactsParams.Length > 0)
			{
				DataSource.Table rdrOrderTable = searchFields.SpecificDataSource.KeysTableSettings.copySourceData ? searchFields.SpecificDataSource.KeysTable : searchFields.SpecificDataSource.MainTable;
                exactsParams.AppendFormat(" ORDER BY [{0}].[{1}].[{2}].[{3}] ASC, SearchType DESC, SearchIndex ASC", GetDatabaseName(rdrOrderTable), rdrOrderTable.Schema, rdrOrderTable.Name, rdrOrderTable.UniqueRef);
			}

			// add on "uniques" now if required
			if(searchFields.UniqueSearches.Count > 0)
			{
				// first, populate parameters and query
				int counter = 0;
				foreach(SearchFields.UniqueRefSearchInfo info in searchFields.UniqueSearches)
				{
					// Unique searches for other data sources are skipped without advancing
					// counter. Parameters are therefore numbered Unique1, Unique2… with no gaps.
					if(searchFields.SpecificDataSource.DataSourceID.ToLower() != info.DataSourceID.ToLower())
						continue;

					string param = string.Format("Unique{0}", counter+1);
					parameters.Add(param, info.SearchValue);

					if(counter == 0)
					{
						uniqueParams.AppendFormat("SELECT {0} {1}, 'unique' as SearchType, '{2}' as SearchIndex, '0' as ExactScore FROM {3} WHERE [{4}].[{5}]=@{6}", 
							queryTopCommand, GetQueryFields(searchFields.SpecificDataSource, false), counter+1, tables, info.TableName, info.ColumnName, param);
					}
					else
					{
						uniqueParams.AppendFormat(" UNION ALL SELECT {0} {1}, 'unique' as SearchType, '{2}' as SearchIndex, '0' as ExactScore FROM {3} WHERE [{4}].[{5}]=@{6}", 
							queryTopCommand, GetQueryFields(searchFields.SpecificDataSource, false), counter+1, tables, info.TableName, info.ColumnName, param);
					}

					counter++;
				}
			}
			
			// add everything together
			query.Append(uniqueParams.ToString());
			// uniqueParams comes before exactsParams. When exactsParams is present, its trailing
			// ORDER BY closes the whole UNION ALL, so it sorts the unique rows as well.
			// Unique-only searches come back unsorted.
			if(query.Length > 0 && exactsParams.Length > 0)
				query.Append(" UNION ALL ");
			query.Append(exactsParams.ToString());

			// This is reached only when no key produced a WHERE clause, no like search met its
			// minimum length, and no unique search matched this data source.
			if(query.Length == 0)
				throw new Exception("Unable to perform search.  Please check the data entered (e.g. postcode/zip) as it may be badly formatted");

			return ExecuteReader(query.ToString(), parameters);
		}

		// retrieve records matching the specified unique id list
		public override IDataReader GetRecords(List<string> uniqueIDs, int skipCount)
		{
			bool hasWhere = false;
			StringBuilder query = new StringBuilder();
			DataSource.Table sourceDataTable = m_datasource.MainTable;
	
			string conditionalClause = ConditionalClause(sourceDataTable);

			query.AppendFormat("SELECT {0} FROM {1}", GetQueryFields(m_datasource, true), JoinTables(m_datasource));

			if(uniqueIDs != null && uniqueIDs.Count > 0)
			{
				hasWhere = true;
				if(uniqueIDs.Count == 1)
				{
					query.AppendFormat(" WHERE [{0}].[{1}].[{2}].[{3}]='{4}'", 
						GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name, sourceDataTable.UniqueRef, EscapesQuotes(uniqueIDs[0] ?? string.Empty));
				}
				else
				{
					query.AppendFormat(" WHERE [{0}].[{1}].[{2}].[{3}] IN ({4})",
						GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name, sourceDataTable.UniqueRef, FormatInClauseArguments(uniqueIDs));
				}

				if(!string.IsNullOrEmpty(conditionalClause))
					query.AppendFormat(" AND {0}", conditionalClause);
			}
			else if(!string.IsNullOrEmpty(conditionalClause))
			{
				hasWhere = true;
				query.AppendFormat(" WHERE {0}", conditionalClause);
			}

			if(skipCount > 0)
			{
				query.Append(hasWhere ? " AND " : " WHERE ");
				query.AppendFormat("[{0}].[{1}].[{2}].[{3}] NOT IN (SELECT TOP {4} [{0}].[{1}].[{2}].[{3}] FROM {5}", 
									GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name, sourceDataTable.UniqueRef, skipCount, JoinTables(m_datasource));

				if(!string.IsNullOrEmpty(conditionalClause))
					query.AppendFormat(" WHERE {0}", conditionalClause);

				query.Append(")");
			}

			return ExecuteReader(query.ToString());
		}

		// delete the specified records
		public override string DeleteRecords(List<string> uniqueIDs)
		{
            int rowsAffected = 0;
            string debugSql = null;

			try
			{
				StringBuilder tableStmt = new StringBuilder();
				DataSource.Table sourceDataTable = m_datasource.MainTable;
				tableStmt.AppendFormat("{0}", JoinTables(m_datasource));

				string idClause = "(" + FormatInClauseArguments(uniqueIDs) + ")";

				tableStmt.AppendFormat(" WHERE [{0}].[{1}].[{2}]", GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name);
				tableStmt.Append("." + sourceDataTable.UniqueRef + " IN " + idClause);

				// determine how many rows will be affected by this query
				rowsAffected = (int)ExecuteScalar("SELECT COUNT(*) FROM " + tableStmt.ToString());
				
				// if any rows will be affected then perform the query
				if(rowsAffected > 0)
				{
					// suppress the records
					DataSource ds = Configuration.GetDatasource(m_datasource.DataSourceID);
					string suppressionTable = ds.SuppressionTable.Name;

					if(!string.IsNullOrEmpty(suppressionTable))
					{
						// The suppression copy must run before the DELETEs, because it selects the
						// very rows they remove.
						if(!TableExists(ds.SuppressionTable))
							CreateTable(ds.SuppressionTable, ds.FieldMappings);

						string columns = "";
						foreach(DataSource.FieldMapping map in ds.FieldMappings)
						{
							if(map.databaseField.Contains("."))
								columns += string.Format("{0},", map.databaseField.Split('.')[1]);
							else
								columns += string.Format("{0},", map.databaseField);
						}

						columns = columns.Substring(0, columns.Length - 1);

						debugSql = "INSERT INTO " + suppressionTable + " (" + columns + ") SELECT " + columns + " FROM " + tableStmt.ToString();

						ExecuteNonQuery(debugSql);
					}

					// No transaction wraps these statements. If one fails, the earlier ones stay
					// applied and the error text is returned.
					foreach (DataSource.Table tbl in m_datasource.SourceTables)
					{
						StringBuilder deleteStmt = new StringBuilder();
						deleteStmt.AppendFormat("DELETE FROM [{0}].[{1}].[{2}] WHERE " + tbl.UniqueRef + " IN " + idClause, GetDatabaseName(tbl), tbl.Schema, tbl.Name);

						debugSql = deleteStmt.ToString();
						ExecuteNonQuery(debugSql);
					}

					// now, if configured, execute any function in SQL that will delete any information
					string deletionFn = ds.RecordDeletionFunction;
					if (!string.IsNullOrEmpty(deletionFn))
					{
						ExecuteNonQuery("EXEC " + deletionFn);
					}
				}
			}
			catch(Exception e)
			{
				string s = "Error performing deletion: " + e.Message;
				
				// add SQL if present
				if(!string.IsNullOrEmpty(debugSql))
					s += "   SQL Query =  " + debugSql;

				return "Deletion Error:  " + e.Message;
			}

			return rowsAffected.ToString() + " Rows Deleted";
		}

		// output the specified records to the configured output file
		public override string OutputRecords(List<string> uniqueIDs)
		{
			int rowsAffected = 0;
			string debugSql = null;

			string filePath = Configuration.OutputFilePath;

			// only run if output path is configured
			if(!string.IsNullOrEmpty(filePath))
			{
				try
				{
					StringBuilder tableStmt = new StringBuilder();
					DataSource.Table sourceDataTable = m_datasource.MainTable;
					tableStmt.AppendFormat("{0}", JoinTables(m_datasource));

					string idClause = "(" + FormatInClauseArguments(uniqueIDs) + ")";

					tableStmt.AppendFormat(" WHERE [{0}].[{1}].[{2}]", GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name);
					tableStmt.Append("." + sourceDataTable.UniqueRef + " IN " + idClause);
			
					// determine how many rows will be affected by this query
					rowsAffected = (int)ExecuteScalar("SELECT COUNT(*) FROM " + tableStmt.ToString());

					// if any rows will be affected then perform the query
					if(rowsAffected > 0)
					{
						debugSql = "SELECT * FROM " + tableStmt.ToString();
						using(SqlDataReader rdr = ExecuteReader(debugSql))
						{
							// StreamWriter(path) overwrites any existing file.
							using(StreamWriter stream = new StreamWriter(filePath))
							{
								int colCount = rdr.FieldCount;
								while(rdr.Read())
								{
									string row = null;
									for(int i=0; i<colCount; ++i)
										row += "," + rdr.GetValue(i);

									// Substring(1) drops the leading comma. For example, values A
									// and B build ",A,B" and are written as "A,B".
									stream.WriteLine(row.Substring(1));
								}
							}
						}
					}
				}
				catch(Exception e)
				{
					string s = "Error generating output: " + e.Message;
					
					// add SQL if present
					if(!string.IsNullOrEmpty(debugSql))
						s += "   SQL Query =  " + debugSql;

					return "Output Error:  " + e.Message;
				}

				return rowsAffected.ToString() + " Rows Output *" + filePath;
			}

			return "Output path has not yet been configured in outputSettings.xml (in matchIT Web's config directory). Unable to generate output file.";
		}

		// update the specified records with the specified update info
		public override string UpdateRecords(List<string> uniqueIDs, List<string> updates)
		{
			if(updates.Count == 0)
				return "Error performing updates: No update info was supplied in the input expression";

			int rowsAffected = 0;

			try
			{
				StringBuilder tableStmt = new StringBuilder();
				DataSource.Table sourceDataTable = m_datasource.MainTable;
				tableStmt.AppendFormat("{0}", JoinTables(m_datasource));

				string idClause = "(" + FormatInClauseArguments(uniqueIDs) + ")";

				string whereClause = string.Format(" WHERE [{0}].[{1}].[{2}].", GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name) + sourceDataTable.UniqueRef + " IN " + idClause;

				rowsAffected = (int)ExecuteScalar("SELECT COUNT(*) FROM " + tableStmt.ToString() + whereClause);

				if(rowsAffected > 0)
				{
					string setClause = " SET ";
					foreach(string update in updates)
					{
						// Each update is "column~value", for example "Main.Status~Closed" →
						// [Main].[Status] = 'Closed'. Without a '~', upSplit[1] throws and the
						// caught message is returned. Text after a second '~' is ignored.
						string[] upSplit = update.Split('~');
						setClause += QuoteColumnName(upSplit[0]) + " = '" + EscapesQuotes(upSplit[1]) + "', ";
					}

					// This removes the final ", ".
					setClause = setClause.Substring(0,setClause.Length-2);

					ExecuteNonQuery(string.Format("UPDATE [{0}].[{1}].[{2}]", GetDatabaseName(sourceDataTable), sourceDataTable.Schema, sourceDataTable.Name) + setClause + " FROM " + tableStmt.ToString() + whereClause);
				}
			}
			catch(Exception e)
			{
				return "Error performing updates: " + e.Message;
			}
			
			return rowsAffected.ToString() + " Rows Updated";
		}

		// retrieve information on a restart if there was a restart
		public override Keys.KeyGenerationProcessInfo GetKeyGenerationInfo()
		{
			Keys.KeyGenerationProcessInfo info = new Keys.KeyGenerationProcessInfo();

			if(RowExists(m_datasource.LogTable, LOG_TABLE_NAME_COLUMN, LOG_GEN_KEYS_PROGRESS_ENTRY_NAME))
			{
				string sql = string.Format("SELECT [{0}] FROM [{1}].[{2}].[{3}] WHERE {4}='{5}'", 
											LOG_TABLE_VALUE_COLUMN, GetDatabaseName(m_datasource.LogTable), m_datasource.LogTable.Schema, 
											m_datasource.LogTable.Name, LOG_TABLE_NAME_COLUMN, LOG_GEN_KEYS_PROGRESS_ENTRY_NAME);

				object obj = ExecuteScalar(sql);
				// obj is null when the progress row is gone; the stored text Value is converted to
				// an int.
				if(obj != null)
				{
					info.IsRestart = true;
					info.ProcessedCount = Convert.ToInt32(obj);
				}
			}
			
			return info;
		}

		// log a restart
		public override void LogKeyGenerationInfo(int processedCount)
		{
			if(!RowExists(m_datasource.LogTable, LOG_TABLE_NAME_COLUMN, LOG_GEN_KEYS_PROGRESS_ENTRY_NAME))
			{
				InsertLogTable(LOG_GEN_KEYS_PROGRESS_ENTRY_NAME, processedCount);
			}
			else
			{
				UpdateLogTable(LOG_GEN_KEYS_PROGRESS_ENTRY_NAME, processedCount);
			}
		}

		// clear the restart info from the log table
		public override void ClearKeyGenerationInfo()
		{
			string sql = string.Format("DELETE FROM [{0}].[{1}].[{2}] WHERE {3}='{4}'", 
				GetDatabaseName(m_datasource.LogTable), m_datasource.LogTable.Schema, m_datasource.LogTable.Name, LOG_TABLE_NAME_COLUMN, LOG_GEN_KEYS_PROGRESS_ENTRY_NAME);

			ExecuteNonQuery(sql);
		}

		#endregion

		#region Private Implementation

		// create the log table
		private void CreateLogTable()
		{
			if(!TableExists(m_datasource.LogTable))
			{
				string createSql = string.Format("CREATE TABLE [{0}].[{1}].[{2}] ( ID Int IDENTITY, Name nvarchar(255), Value nvarchar(255), PRIMARY KEY (ID) );", GetDatabaseName(m_datasource.LogTable), m_datasource.LogTable.Schema, m_datasource.LogTable.Name);

				ExecuteNonQuery(createSql);

				// Seeding the sync entry at creation means the first polling pass only picks up
				// changes made after deployment.
				string sql = string.Format("INSERT INTO [{0}].[{1}].[{2}] (Name, Value) VALUES ('{3}', '{4}')", 
											GetDatabaseName(m_datasource.LogTable), m_datasource.LogTable.Schema, m_datasource.LogTable.Name, LOG_SYNC_ENTRY_NAME, 
											DateTime.UtcNow.AddHours(m_datasource.KeysSyncSettings.dateOffsetHours).AddSeconds(m_datasource.KeysSyncSettings.dateOffsetSeconds).ToString(m_datasource.KeysSyncSettings.dateFormat));
				
				ExecuteNonQuery(sql);
			}
		}

		// insert a row into the log table using specified name and value
		private void InsertLogTable(string name, object value)
		{
			// There is no column list; the IDENTITY ID is skipped, so the values fill Name and
			// Value.
			string sql = string.Format("INSERT INTO [{0}].[{1}].[{2}] Values ('{3}', '{4}')", GetDatabaseName(m_datasource.LogTable), m_datasource.LogTable.Schema, m_datasource.LogTable.Name, name, value);
			ExecuteNonQuery(sql);
		}

		// update the existing row in the log table using specified name and value
		private void UpdateLogTable(string name, object value)
		{
			string sql = string.Format("UPDATE [{0}].[{1}].[{2}] SET Value='{3}' WHERE Name='{4}'", GetDatabaseName(m_datasource.LogTable), m_datasource.LogTable.Schema, m_datasource.LogTable.Name, value, name);
			ExecuteNonQuery(sql);
		}

		private void LogErrorRecord(string recordID, string message)
		{
			// record the error so we can return appropriate error codes to the caller (e.g. autoLinker)
			try
			{
				// This uses its own admin connection, opened per call, so logging does not depend
				// on the state of the shared connections and can run from the bulk copy error
				// callback.
				using(SqlConnection conn = new SqlConnection(m_datasource.ConnectionStringAdmin))
				{
					SqlCommand comm = conn.CreateCommand();
					// There is no column list. SQL Server skips the IDENTITY column, so the two
					// values fill RecordID and Error from the table built in
					// CreateErrorRecordsTable.
					comm.CommandText = string.Format("INSERT INTO [{0}].[{1}].[{2}] values (@p1, @p2)", GetDatabaseName(m_datasource.ErrorRecordsTable), m_datasource.ErrorRecordsTable.Schema, m_datasource.ErrorRecordsTable.Name);
					comm.Parameters.Add(new SqlParameter("p1", recordID));
					comm.Parameters.Add(new SqlParameter("p2", message));

					conn.Open();
					comm.ExecuteNonQuery();
					conn.Close();
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(string.Format("Unable to log error record / message (Record '{0}' - {1}).  Record was unable to be logged due to the following - {2}", recordID, message, e.Message));
			}

			// This is set even when the insert above failed. It means an error record was met, not
			// that one was stored.
			m_errorRecordsLogged = true;
		}
		
		private void CreateFIS2_UpdatesTable()
		{
			if(!TableExists(m_datasource.UpdatesTable))
			{
				string createSql = string.Format("CREATE TABLE [{0}].[{1}].[{2}] ( ID Int IDENTITY, UniqueID nvarchar(255), TableName nvarchar(255), PRIMARY KEY (ID) );", GetDatabaseName(m_datasource.UpdatesTable), m_datasource.UpdatesTable.Schema, m_datasource.UpdatesTable.Name);
				ExecuteNonQuery(createSql);
			}
		}

		// populate the updates table with updates based on data change for this data source
		private void PopulateUpdatesTable()
		{
			// get time stamp of previous update from log table
			string sql = string.Format("SELECT Value FROM [{0}].[{1}].[{2}] WHERE Name='{3}'", GetDatabaseName(m_datasource.LogTable), m_datasource.LogTable.Schema, m_datasource.LogTable.Name, LOG_SYNC_ENTRY_NAME);
			object obj = ExecuteScalar(sql);
			if(obj == null)
			{
				throw new Exception(string.Format("Keys Synchronization Error - Could not retrieve last update time from Log Table forDatasource ID '{0}'", m_datasource.DataSourceID));
			}

			string lastUpdate = obj.ToString();
			// grab all records where the sync column is greater than the previous sync date and insert their unique ids into the updates table

			foreach(DataSource.Table table in m_datasource.SourceTables)
			{
				if(string.IsNullOrEmpty(table.SyncColumn))
					continue;
				
				// Convert.ToDateTime parses with the current culture, so dateFormat must produce
				// text that this culture can read back.
				DateTime lastUpdateTime = Convert.ToDateTime(lastUpdate);
				// The stored sync time is shifted by dateOffsetSeconds to form the cut-off. For
				// example, a stored 10:00:00 with an offset of -30 gives 09:59:30.
				DateTime newDateTime = lastUpdateTime.AddSeconds(m_datasource.KeysSyncSettings.dateOffsetSeconds);

				string cutOff = newDateTime.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat);

				// NOT EXISTS stops a second pending row for the same id and table. The source
				// table is named by schema and table only, so it resolves in the connection's
				// current database.
				string s = string.Format("INSERT INTO [{0}].[{1}].[{2}] (UniqueID, TableName) SELECT distinct t1.[{3}],'{4}' FROM [{7}].[{4}] t1 WHERE [{5}] > CAST('{6}' AS DATETIME) and not exists (select 1 from [{0}].[{1}].[{2}] t2 where t1.[{3}]=t2.UniqueID and '{4}'=t2.TableName)", 
											GetDatabaseName(m_datasource.UpdatesTable), m_datasource.UpdatesTable.Schema, m_datasource.UpdatesTable.Name, table.UniqueRef, table.Name, table.SyncColumn, cutOff, table.Schema);

				ExecuteNonQuery(s);
			}

			// store the current time in the log table as the new sync time
			if(RowExists(m_datasource.LogTable,LOG_TABLE_NAME_COLUMN, LOG_SYNC_ENTRY_NAME))
				UpdateLogTable(LOG_SYNC_ENTRY_NAME, DateTime.UtcNow.AddHours(m_datasource.KeysSyncSettings.dateOffsetHours).AddSeconds(m_datasource.KeysSyncSettings.dateOffsetSeconds).ToString(m_datasource.KeysSyncSettings.dateFormat));
			else
				InsertLogTable(LOG_SYNC_ENTRY_NAME, DateTime.UtcNow.AddHours(m_datasource.KeysSyncSettings.dateOffsetHours).AddSeconds(m_datasource.KeysSyncSettings.dateOffsetSeconds).ToString(m_datasource.KeysSyncSettings.dateFormat));
		}

		// delete the specified Pending key update
		private void DeletePendingUpdate(int updateID)
		{
			string deleteSql = string.Format("DELETE FROM [{0}].[{1}].[{2}] WHERE ID={3}", GetDatabaseName(m_datasource.UpdatesTable), m_datasource.UpdatesTable.Schema, m_datasource.UpdatesTable.Name, updateID);
			ExecuteNonQuery(deleteSql);
		}

		// selects all of the unique ids of keyed records that relate to the record identified by specified unique id and parent table name
		private string[] GetKeyUpdateIDs(string uniqueID, string tableName)
		{
			List<string> ids = new List<string>();

			DataSource.Table mainTable = m_datasource.MainTable;
			DataSource.Table sourceTable = m_datasource.GetTable(tableName);

			// don't try to proceed if this is not a known table for this data source (this could happen if a trigger has not been deactivated / removed)
			if(string.IsNullOrEmpty(sourceTable.Name))
				return ids.ToArray();

			// select unique ids linked to parent table update from matchIT source
			string selectSql = string.Format("SELECT [{0}].[{1}].[{2}].[{3}] FROM {4} WHERE [{5}].[{6}].[{7}].[{8}]='{9}'", 
										GetDatabaseName(mainTable), mainTable.Schema, mainTable.Name, mainTable.UniqueRef, JoinTables(m_datasource), GetDatabaseName(sourceTable), sourceTable.Schema, sourceTable.Name, sourceTable.UniqueRef, EscapesQuotes(uniqueID ?? string.Empty));
			
			using(SqlDataReader rdr = ExecuteReader(selectSql))
			{
				while(rdr.Read())
				{
					ids.Add(rdr[mainTable.UniqueRef].ToString());
				}
			}

			return ids.ToArray();
		}

		// retrieves the data type for the id column in the specified table, including parens, e.g. int - or nvarchar(40)
		private string GetIDColumnDataType(DataSource.Table tbl)
		{
			string idColumnDataType = null;

			string sql = string.Format(@"select DATA_TYPE from [{2}].INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{0}' AND COLUMN_NAME = '{1}';", tbl.Name, tbl.UniqueRef, GetDatabaseName(tbl));
			string sql2 = string.Format(@"select CHARACTER_MAXIMUM_LENGTH from [{2}].INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{0}' AND COLUMN_NAME = '{1}';", tbl.Name, tbl.UniqueRef, GetDatabaseName(tbl));
			string dataType = ExecuteScalar(sql).ToString();
			string maxLength = ExecuteScalar(sql2).ToString();

			// CHARACTER_MAXIMUM_LENGTH is NULL for types such as int, and DBNull.ToString() is
			// empty. For example, int gives "int" and nvarchar of 40 gives "nvarchar(40)". The
			// UniqueRef column must exist, or ExecuteScalar returns null and ToString throws.
			if(!string.IsNullOrEmpty(maxLength))
				idColumnDataType = string.Format("{0}({1})", dataType, maxLength);
			else
				idColumnDataType = dataType;

			return idColumnDataType;
		}

		// create index in keys table if it doesnt exist
		private void CreateIndex(string indexName, string tableName, string columns)
		{
			// IndexExists looks only in SYSINDEXES of the current database and matches by name
			// alone. That is why IndexKeysTable switches to the keys table's database first.
			if(!IndexExists(indexName))
			{
				string sql = string.Format("CREATE INDEX [{0}] ON {1} ({2})", indexName, tableName, columns);
				ExecuteNonQuery(sql);
			}
		}
		
		// return whether the specified index exists
		private bool IndexExists(string indexName)
		{
			bool exists = false;

			string sql = string.Format("SELECT * FROM SYSINDEXES WHERE name='{0}'", indexName);
			using(SqlDataReader rdr = ExecuteReader(sql))
			{				
				exists = rdr.HasRows;
				rdr.Close();
			}

			return exists;
		}

		// create an sql trigger in specified table that would trigger a key update whenever records are inserted or updated in that table
		private void CreateUpdateTrigger(DataSource.Table tbl)
		{
			// drop trigger if it exists
			DeleteUpdateTrigger(tbl);

			// The trigger is created in the connection's current database, so the connection is
			// moved to the table's database first and moved back afterwards.
			SwitchDatabase(tbl.Database);

			StringBuilder sql = new StringBuilder();
			// The trigger name carries the table name and the DataSourceID, so several data
			// sources can each keep their own trigger on a shared table. DeleteUpdateTrigger
			// builds the same name and must stay in step with it.
			sql.AppendLine(string.Format("CREATE TRIGGER [FIW_TRUpdateKeys_{0}_dsID{1}] ON [{2}].[{3}].[{0}] AFTER INSERT, UPDATE AS", tbl.Name, m_datasource.DataSourceID, GetDatabaseName(tbl), tbl.Schema));
			sql.AppendLine("BEGIN");
			sql.AppendLine("SET NOCOUNT ON");
			// This guard lets inserts and updates on the source table keep working after
			// DestroyDBO has dropped the updates table.
			sql.AppendLine(string.Format("IF EXISTS (SELECT * FROM [{0}].INFORMATION_SCHEMA.Tables WHERE table_name='{1}')", GetDatabaseName(m_datasource.UpdatesTable), m_datasource.UpdatesTable.Name));
			// There is no column list; the IDENTITY ID is skipped, so the values fill UniqueID and
			// TableName in that order.
			sql.AppendLine(string.Format("INSERT INTO [{0}].[{1}].[{2}] SELECT [{3}], '{4}' FROM inserted", GetDatabaseName(m_datasource.UpdatesTable), m_datasource.UpdatesTable.Schema, m_datasource.UpdatesTable.Name, tbl.UniqueRef, tbl.Name));
			sql.AppendLine("END");

			ExecuteNonQuery(sql.ToString());
			SwitchDatabase(m_defaultDatabase);
		}

		// delete database trigger for specified table that would alert us to updated keyable data matching records in the FIS2_Updates table
		private void DeleteUpdateTrigger(DataSource.Table tbl)
		{
			SwitchDatabase(tbl.Database);

			StringBuilder sql = new StringBuilder();
			sql.AppendFormat("IF EXISTS (SELECT * FROM [{0}].sys.objects WHERE name='FIW_TRUpdateKeys_{1}_dsID{2}') DROP TRIGGER [{3}].[FIW_TRUpdateKeys_{1}_dsID{2}]", GetDatabaseName(tbl), tbl.Name, m_datasource.DataSourceID, tbl.Schema);
			ExecuteNonQuery(sql.ToString());

			SwitchDatabase(m_defaultDatabase);
		}
		
		// executes a scalar SQL query using the non-reader based connection
		private object ExecuteScalar(string sql)
		{
			SqlCommand comm = m_sqlConnection.CreateCommand();
			comm.CommandText = sql;
			comm.CommandTimeout = m_datasource.QueryTimeout;

			// output SQL details if debugging is enabled
			if(IsDebuggingEnabled())
				OutputDetails(comm);

			// This returns null when no row comes back and DBNull when the value is NULL.
			return comm.ExecuteScalar();
		}
		
		// execute a nonquery SQL command using the non-reader based connection
		private void ExecuteNonQuery(string sql)
		{
			SqlCommand comm = m_sqlConnection.CreateCommand();
			comm.CommandText = sql;
			// Zero means no timeout for DDL and data changes. Reads and scalars use QueryTimeout.
			comm.CommandTimeout = 0;
			comm.CommandType = CommandType.Text;

			// output SQL details if debugging is enabled
			if(IsDebuggingEnabled())
				OutputDetails(comm);

			comm.ExecuteNonQuery();
		}

		// executes a datareader based SQL query using the reader based connection
		private SqlDataReader ExecuteReader(string sql)
		{
			// Readers run on their own connection because an open SqlDataReader blocks other
			// commands on its connection. Writes and scalars go through m_sqlConnection. A reader
			// returned by FindMatchingRecords or GetRecords must be closed before any other
			// reader-based call on this object, TableExists included.
			SqlCommand comm = m_sqlConnectionRdr.CreateCommand();
			comm.CommandText = sql;
			comm.CommandTimeout = m_datasource.QueryTimeout;

			// output SQL details if debugging is enabled
			if(IsDebuggingEnabled())
				OutputDetails(comm);

			return comm.ExecuteReader();
		}
		
		// executes a parameterized datareader based SQL query using the reader based connection
		private SqlDataReader ExecuteReader(string sql, StringDictionary parameters)
		{
			SqlCommand comm = m_sqlConnectionRdr.CreateCommand();
			comm.CommandText = sql;
			comm.CommandTimeout = m_datasource.QueryTimeout;

			// apply parameters
			foreach(string param in parameters.Keys)
			{
				comm.Parameters.Add(new SqlParameter(param, parameters[param]));
			}
		
			// output SQL details if debugging is enabled
			if(IsDebuggingEnabled())
				OutputDetails(comm);

			return comm.ExecuteReader();
		}
		
		// creates the join clause for all of the specified tables
		private string JoinTables(DataSource ds)
		{
			StringBuilder tables = new StringBuilder();

			DataSource.Table mainTable = ds.MainTable;
			tables.AppendFormat("[{0}].[{1}].[{2}]", GetDatabaseName(mainTable), mainTable.Schema, mainTable.Name);

			foreach(DataSource.Table tbl in ds.SourceTables)
			{
				if(tbl.Name != mainTable.Name)
				{
					// Join conditions go in the ON clause, so main rows with no matching joined
					// row are still returned.
					string joinConditionalClause = ConditionalClause(tbl);
					DataSource.Table joinTable = ds.GetTable(tbl.JoinTable);
					tables.AppendFormat(" LEFT JOIN [{0}].[{1}].[{2}] ON [{3}].[{4}].[{5}].[{6}] = [{0}].[{1}].[{2}].[{7}]", GetDatabaseName(tbl), tbl.Schema, tbl.Name, GetDatabaseName(joinTable), joinTable.Schema, joinTable.Name, tbl.JoinColumn, tbl.UniqueRef);
					if(!string.IsNullOrEmpty(joinConditionalClause))
						tables.AppendFormat(" AND {0}", joinConditionalClause);
				}
			}

			return tables.ToString();
		}
		
		// returns a where select clause to retrieve records that match supplied parameters
		private string FindMatchingRecordsWhereQuery(string whereColumns, Record record, DataSource ds, StringDictionary parameters)
		{
			string[] keyColumns = whereColumns.Split('+');

			StringBuilder keyFields = new StringBuilder();
			StringBuilder whereFields = new StringBuilder();

			bool isFirstKeyField = true;
			bool isFirstWhereField = true;

			int wildcardMatchType = ds.LikeMatchingConfig.WildcardUsage;

			foreach(string key in keyColumns)
			{
				bool foundKeyMatch = false;
				string keyLower = key.ToLower();

				// check matchITFields first
				if(MatchITFields.GetFields().ContainsKey(keyLower))
				{
					foundKeyMatch = true;
					MatchITFields.MatchITField field = MatchITFields.GetFields()[keyLower];

					// if not configured to omit blank keys from the query then fall through
					// and attempt to find a mapping for this key field
					if(string.IsNullOrEmpty(field.GetSetValueFns.GetFunction(record)) && ds.OmitBlankKeysFromQuery)
						continue;

					if(field.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.KeyField)
					{
						if(!isFirstKeyField)
						{
							keyFields.Append(" AND ");
						}
						else
							isFirstKeyField = false;

						// && binds tighter than ||. So the acronym key takes the LIKE path only
						// when the acronym has more than one character, while mkName1–3 and
						// mkOrgName1–3 always take it.
						if(keyLower == "mkOrgAcronym".ToLower() && record.OrganizationAcronym.Length > 1 || 
							(keyLower == "mkName1".ToLower() || keyLower == "mkName2".ToLower() || keyLower == "mkName3".ToLower() || keyLower == "mkOrgName1".ToLower() || keyLower == "mkOrgName2".ToLower() || keyLower == "mkOrgName3".ToLower()))
						{
							// We only want to apply like matching based on the keys that can be wildcarded
							if (!parameters.ContainsKey(field.Name))
							{
								string keyValue = field.GetSetValueFns.GetFunction(record);
								string wildcardSuffix = "%";
								
								// Wildcard usage 3 never appends %. Usage 2 drops it for values
								// under two characters, and any other setting always appends it.
								// For example, under usage 2 "J" stays "J" but "JO" becomes "JO%".
								if (((wildcardMatchType == 2 && keyValue.Length < 2) || (wildcardMatchType == 3)))
									wildcardSuffix = "";

								parameters.Add(field.Name, string.Format("{0}{1}", keyValue, wildcardSuffix));
							}
							
							keyFields.AppendFormat("{0} LIKE @{0}", field.Name);
						}
						else
						{
							if(!parameters.ContainsKey(field.Name))
								parameters.Add(field.Name, field.GetSetValueFns.GetFunction(record));

							keyFields.AppendFormat("{0}=@{1}", GetFormattedDatabaseField(field.Name), field.Name);
						}
					}
					else
					{
						// now check / add field mapping based columns
						string databaseField = ds.GetFieldMapping(keyLower).databaseField;
						
						// if the field mapping was found as blank and blank keys are to be omitted from the query
						// then fail validation and throw an exception
						if(string.IsNullOrEmpty(databaseField) && ds.OmitBlankKeysFromQuery)
							foundKeyMatch = false;
						else
						{
							if(!isFirstWhereField)
							{
								whereFields.Append(" AND ");
							}
							else
								isFirstWhereField = false;

							if(!parameters.ContainsKey(field.Name))
								parameters.Add(field.Name, field.GetSetValueFns.GetFunction(record));

							whereFields.AppendFormat("{0}=@{1}", GetFormattedDatabaseField(databaseField), field.Name);
						}
					}
				}

				// if we still did not find a match then fail with exception 
				if(!foundKeyMatch)
				{
					throw new Exception(string.Format("The key column or mapping '{0}' could not be found - Please check the webservice configuration file or refer this error to your administrator.", key));
				}
			}

			// make sure we return something if nothing is populated in our where clauses (occurs when 'omit blanks from query' option is selected)
			// as otherwise we will get a SQL error due to zero length WHERE clause
			if(keyFields.Length == 0 && whereFields.Length == 0)
				return string.Empty;

			DataSource.Table mainTable = ds.MainTable;
			DataSource.Table keysTable = ds.KeysTable;

			StringBuilder queryWhere = new StringBuilder("WHERE ");
			if(keyFields.Length > 0)
			{
				// Key fields are matched in a subquery on the keys table, while mapped fields
				// filter the joined source rows directly.
				queryWhere.AppendFormat("[{0}].[{1}].[{2}].[{3}] IN (SELECT ", GetDatabaseName(mainTable), mainTable.Schema, mainTable.Name, mainTable.UniqueRef);
				queryWhere.AppendFormat("[{0}].[{1}].[{2}].[{3}] FROM [{0}].[{1}].[{2}] WHERE {4})", GetDatabaseName(keysTable), keysTable.Schema, keysTable.Name, keysTable.UniqueRef, keyFields.ToString());
			}
			if(whereFields.Length > 0)
			{
				// check we need an AND at the front of this query (which will be the case if we have previously added a query)
				queryWhere.Append(queryWhere.ToString() == "WHERE " ? whereFields.ToString() : string.Format(" AND {0}", whereFields.ToString()));
			}
	
			return queryWhere.ToString();			
		}
		
		// returns all queryable fields matching the configured mappings for this data source
		private string GetQueryFields(DataSource ds, bool useSourceTableData)
		{
			StringBuilder query = new StringBuilder();

			// The main tables are read when source data is asked for or when the keys table holds
			// no copied data. Otherwise the keys table's copied columns are read, starting with
			// its UniqueRef.
			bool isMaintable = useSourceTableData || !ds.KeysTableSettings.copySourceData;
			
			if(!isMaintable)
			{	
				DataSource.Table keysTable = ds.KeysTable;
				query.AppendFormat("[{0}].{1}", keysTable.Name, GetFormattedDatabaseField(keysTable.UniqueRef));
			}
			
			foreach(DataSource.FieldMapping fm in ds.FieldMappings)
			{
				DataSource.FieldMapping map = fm;

				if(query.Length > 0)
					query.Append(", ");

				if (isMaintable)
					query.Append(GetFormattedDatabaseField(map.databaseField));
				else
					query.Append(map.matchITField.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.PassThroughField ? GetFormattedDatabaseField(map.passThroughName, true) : GetFormattedDatabaseField(map.matchITField.Name)); 
			}

			return query.ToString();
		}
		
		// returns a formatted database field based on supplied params
		private string GetFormattedDatabaseField(string databaseField)
		{
			return GetFormattedDatabaseField(databaseField, false);
		}

		// returns a formatted database field based on supplied params
		private string GetFormattedDatabaseField(string databaseField, bool columnOnly)
		{
			string[] fieldParts = databaseField.Split('.');

			StringBuilder formattedField = new StringBuilder();

			if(columnOnly)
			{
				// For example, "Contacts.Surname" gives "[Surname]" here, and
				// "[Contacts].[Surname]" otherwise.
				formattedField.AppendFormat("[{0}]", fieldParts[fieldParts.Length-1]);
			}
			else
			{
				formattedField.Append("[");
				bool isFirst = true;
				foreach(string part in fieldParts)
				{
					if(!isFirst)
						formattedField.Append("].[");
					else
						isFirst = false;

					formattedField.Append(part);
				}
				formattedField.Append("]");
			}

			return formattedField.ToString();
		}

		// returns a where clause representing conditional column data (based on configuration)
		private string ConditionalClause(DataSource.Table tbl)
		{
			StringBuilder conditionalClause = new StringBuilder();

			bool isFirstConditional = true;
			foreach(DataSource.ConditionalColumn cond in tbl.ConditionalColumns)
			{
				if(!isFirstConditional)
					conditionalClause.AppendFormat(" AND ");

				// For example, column Status, equal, text value A gives
				// ([db].[dbo].[Main].[Status] = 'A').
				string fullCol = string.Format("[{0}].[{1}].[{2}].[{3}]", GetDatabaseName(tbl), tbl.Schema, tbl.Name, cond.ColumnName);
				conditionalClause.AppendFormat("({0}", fullCol);
				if(cond.IsEqualTo)
					conditionalClause.Append(" = ");
				else
					conditionalClause.Append(" <> ");

				if(cond.IsIntegerType)
					conditionalClause.AppendFormat("{0})", cond.Value);
				else
					conditionalClause.AppendFormat("'{0}')", cond.Value);

				isFirstConditional = false;
			}

			return conditionalClause.ToString();
		}

		// returns a list of uniqueids with their SQL IN clause arguments quoted
		private string FormatInClauseArguments(List<string> args)
		{
			StringBuilder formattedArgs = new StringBuilder();

			bool isFirst = true;
			foreach(string arg in args)
			{
				if(isFirst)
					isFirst = false;
				else
					formattedArgs.Append(",");

				formattedArgs.AppendFormat("'{0}'", EscapesQuotes(arg ?? string.Empty));
			}

			return formattedArgs.ToString();
		}

		// returns the supplied (optionally dot-qualified) column name with each part as a bracketed identifier
		private string QuoteColumnName(string column)
		{
			// Each dot part is trimmed, one pair of enclosing brackets is removed, and any ']'
			// inside is doubled. For example, " t.[Name] " → "[t].[Name]" and "a]b" → "[a]]b]".
			string[] parts = column.Trim().Split('.');
			StringBuilder quoted = new StringBuilder();

			for(int i = 0; i < parts.Length; ++i)
			{
				string part = parts[i].Trim();
				if(part.Length > 1 && part.StartsWith("[") && part.EndsWith("]"))
					part = part.Substring(1, part.Length - 2);

				if(i > 0)
					quoted.Append(".");

				quoted.AppendFormat("[{0}]", part.Replace("]", "]]"));
			}

			return quoted.ToString();
		}

		// switch between the specified databases using current connections
		private void SwitchDatabase(string database)
		{
			string databaseName = !string.IsNullOrEmpty(database) ? database : m_defaultDatabase;
			m_sqlConnection.ChangeDatabase(databaseName);
			m_sqlConnectionRdr.ChangeDatabase(databaseName);
		}

		// return the database specified by the database element of the table, or if empty the default database instead
		private string GetDatabaseName(DataSource.Table tbl)
		{
			if(string.IsNullOrEmpty(tbl.Database))
				return m_defaultDatabase;

			return tbl.Database;
		}

		// dispose of database resources
		protected override void DisposeDatabase()
		{
			// Both connections are set to null afterwards, so later calls on this object throw.
			m_sqlConnection.Close();
			m_sqlConnection.Dispose();
			
			m_sqlConnectionRdr.Close();
			m_sqlConnectionRdr.Dispose();
			m_sqlBulkCopy.Dispose();

			m_sqlConnection = null;
			m_sqlConnectionRdr = null;
		}

		// output SQL debugging line
		private void OutputDetails(SqlCommand comm)
		{
			Trace.WriteLine("********** SQL COMMAND **********");
			Trace.WriteLine(string.Format("Connection - {0} / {1}", comm.Connection.DataSource, comm.Connection.Database));	
			Trace.WriteLine(string.Format("SQL Command - {0}", comm.CommandText));
			
			if(comm.Parameters.Count > 0)
			{
				Trace.WriteLine("Parameters - ");
				foreach(SqlParameter param in comm.Parameters)
				{
					Trace.WriteLine(string.Format("{0} - {1}", param.ParameterName, param.Value));	
				}
			}
		}

		private void OnBulkCopyError(DataRow dr, Exception ex)
		{
			try
			{
				// Column 0 holds the UniqueRef because OutputKeyGenerationRow adds it first. If it
				// cannot be read, the error is still logged with an empty record ID.
				LogErrorRecord(dr[0].ToString(), ex.Message);
			}
			catch
			{
				LogErrorRecord(string.Empty, ex.Message);
			}
		}

		// determine whether the specified row exists in the supplied datatable and condition
		private bool RowExists(DataSource.Table tbl, string columnName, string value)
		{
			string sql = string.Format("SELECT COUNT(*) FROM [{0}].[{1}].[{2}] WHERE {3}='{4}'", 
										GetDatabaseName(tbl), tbl.Schema, tbl.Name, columnName, value);
		
			bool doesExist = false;
			object obj = ExecuteScalar(sql);
			if(obj != null)
			{
				doesExist = Convert.ToInt32(obj) > 0;
			}

			return doesExist;
		}

		#endregion
	
		#region Private Member Variables

		// sql connection used by reader based operations
		private SqlConnection					m_sqlConnectionRdr;

		// sql connection used by non-reader based operations
		private SqlConnection					m_sqlConnection;

		// sql bulk copy object
		private BulkCopy						m_sqlBulkCopy;

		// helper list used when bulk copying
		private List<object>					m_bulkCopyObjects = new List<object>();

		// synchronization
		private static object					m_keyGenRowOutputSync = new object();
		/// <summary>
		/// Static, so one flag is shared by every instance in the process. While any instance is
		/// collecting updates, calls on all the others return an empty list.
		/// </summary>
		private static bool						s_areKeyUpdatesInProgress = false;

		#endregion
	}
}
