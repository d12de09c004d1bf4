/*
 * Generates match keys for the records of configured data sources, either in bulk or for one
 * unique ID, and writes them through Database objects. BulkGenerateKeys prepares the keys and
 * error tables for each source. BulkGenerator then reads source rows and spreads them over a pool
 * of BulkGenThread workers; each worker fills a Record from a row, calls Generate and writes the
 * result. When every source is done, the keys tables are indexed, with static counters and cancel
 * flags carrying progress between these steps. PerformPendingKeyUpdates regenerates keys for
 * queued IDs through a delta table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Configuration;
using static lanvaTro2Service.MatchITFields;
using System.Text;

namespace lanvaTro2Service
{
	public class Keys
	{
		/// <summary>
		/// Progress counters and cancel flags shared by all Keys instances and the nested generator
		/// classes; BulkGenerator checks s_bulkGenerateIsCancelled every 1000 rows.
		/// </summary>
		public static int s_bulkGenerateTotalCount;
		public static int s_bulkGenerateProcessedCount;
		public static bool s_bulkGenerateIsCancelled;
		public static int s_indexesTotalCount;
		public static int s_indexesProcessedCount;
		public static bool s_indexingIsCancelled;

		/// <summary>
		/// Results of the keys web methods, the same values as the ResultCodes they stand for.
		/// </summary>
		public enum KeyErrorCode
		{
			ok = (int)Configuration.ResultCodes.MethodSucceeded,
			error = (int)Configuration.ResultCodes.UnspecifiedError,
			noService = (int)Configuration.ResultCodes.NotConfigured,
			pendingUpdates = (int)Configuration.ResultCodes.CompletedWithErrorRecords
		}

		/// <summary>
		/// In-memory copy of a source's generation state as returned by GetKeyGenerationInfo;
		/// ProcessedCount is passed on to RecordCount and GetRecords when a run starts.
		/// </summary>
		public class KeyGenerationProcessInfo
		{
			public bool IsInProgress { get; set; }
			public bool IsRestart { get; set; }
			public int ProcessedCount { get; set; }
			public int TotalCount { get; set; }

			public void Reset()
			{
				IsInProgress = false;
				IsRestart = false;
				ProcessedCount = 0;
				TotalCount = 0;
			}
		}

		#region "BulkGenThread"
		/// <summary>
		/// One worker thread with a hand-off protocol. A set FreeEvent means the worker is idle,
		/// and Generate stores a row, clears FreeEvent and sets the process event. The worker sets
		/// FreeEvent again after writing the row or its error, and the end event is shared by all
		/// workers of one BulkGenerator.
		/// </summary>
		public class BulkGenThread
		{
			#region "Private Data Members"
			private WindowsIdentity   m_windowIdentity;
			private Thread            m_thread;
			private object[]          m_fields;
			private ManualResetEvent  m_endEvent;
			private ManualResetEvent  m_freeEvent;
			private ManualResetEvent  m_processEvent;
			private DataSource          m_dataSource;
			private Database          m_dbObj;
			private Record            m_record;
			#endregion

			#region "Public Properties"

			public ManualResetEvent FreeEvent
			{
				get { return m_freeEvent; }
			}
			#endregion

			#region "Public Methods"
			public BulkGenThread(DataSource ds, Database dbObj, ManualResetEvent endEvent, WindowsIdentity windowsIdentity)
			{
				Initialise(ds, dbObj, endEvent, windowsIdentity);
			}

			public void Start()
			{
				m_thread.Start();
				// FreeEvent is created unsignalled and first set here, so a worker counts as idle
				// only once its thread is running.
				m_freeEvent.Set();
			}

			public void Abort()
			{
				m_thread.Abort();
			}

			public void Finish()
			{
				// Join is skipped for a thread that was never started, since joining one throws.
				if (m_thread.ThreadState != System.Threading.ThreadState.Unstarted)
				{
					m_thread.Join();
				}
			}

			public void Generate(object[] fields)
			{
				// The row is stored before the process event is set so the worker sees it.
				// FreeEvent is reset first, so the dispatcher cannot choose this worker again
				// until it finishes.
				m_fields = fields;
				m_freeEvent.Reset();
				m_processEvent.Set();
			}
			#endregion

			#region "Private Methods"
			private void Initialise(DataSource datasource, Database dbObj, ManualResetEvent endEvent, WindowsIdentity windowsIdentity)
			{
				m_dataSource         = datasource;
				m_dbObj          = dbObj;
				m_endEvent       = endEvent;
				m_windowIdentity = windowsIdentity;
				m_freeEvent      = new ManualResetEvent(false);
				m_processEvent   = new ManualResetEvent(false);
				m_record         = new Record(m_dataSource.Engine);
				m_thread         = new Thread(ThreadFunc);
			}

			private void ThreadFunc()
			{
				// The whole loop runs under the identity handed in by the creator.
				using (WindowsImpersonationContext ctx = m_windowIdentity.Impersonate())
				{
					WaitHandle[] waitHandles = { m_processEvent, m_endEvent };
					int signal;

					while (true)
					{
						try
						{
							// When both events are set, WaitAny returns the lowest index, so a row
							// handed over just before the end event is still processed before the
							// thread exits.
							signal = WaitHandle.WaitAny(waitHandles);

							if (signal == 1)  // m_endEvent signalled
								return;

							m_record.Clear();
							// Field 0 of each row is the unique reference; null values become
							// empty strings here and in the mappings below.
							m_record.UniqueRef = (m_fields[0] != null) ? m_fields[0].ToString() : String.Empty;

							// Each mapping reads the row value at its query ordinal and stores it
							// either as a named pass-through value or through the field's set
							// function.
							foreach (DataSource.FieldMapping fieldMapping in m_dataSource.FieldMappings)
							{
								DataSource.FieldMapping fm = fieldMapping;
								if (fm.matchITField.FieldType == MatchITField.MatchITFieldTypes.PassThroughField)
								{									
									m_record.SetPassThroughValue(fm.passThroughName, (m_fields[fm.queryOrdinal] != null) ? m_fields[fm.queryOrdinal].ToString() : String.Empty);									
								}
								else
								{
									fm.matchITField.GetSetValueFns.SetFunction(m_record, (m_fields[fm.queryOrdinal] != null) ? m_fields[fm.queryOrdinal].ToString() : String.Empty);
								}
							}

							m_record.Generate();
							m_dbObj.OutputKeyGenerationRow(m_record);
							m_processEvent.Reset();
							m_freeEvent.Set();
						}
						catch (Exception ex)
						{
							// On any failure the row is written as an error record with the
							// exception message. The worker still signals free, so the dispatcher
							// is not left waiting on it.
							m_dbObj.OutputKeyGenerationRow(m_record, true, ex.Message);
							m_processEvent.Reset();
							m_freeEvent.Set();
						}
					}
				}
			}
			#endregion
		}
		#endregion

		#region "BulkGenerator"
		public class BulkGenerator
		{
			#region "Private Data Members"
			private Database             m_dbObj;
			private DataSource             m_dataSource;
			private DataSource.Table       m_destinationTable;
			private ManualResetEvent     m_endEvent;
			private BulkGenThread[]      m_bgThreads;
			private WaitHandle[]         m_waitHandles;
			#endregion

			#region "Constructor"
			public BulkGenerator(Database dbObj, DataSource ds, DataSource.Table destinationTable)
			{
				Initialise(dbObj, ds, destinationTable);
			}
			#endregion

			#region "Public Members"
			/// <summary>
			/// Rows are handed out in reader order to whichever worker is idle; WaitAny returns the
			/// index of a free event, which matches that worker's index in m_bgThreads.
			/// </summary>
			public void Generate(IDataReader rdr, ref bool errorRecordsFlag)
			{
				m_dbObj.StartKeyGeneration(m_destinationTable);
				int processedCount = 0;
				try
				{
				while (rdr.Read())
				{
					int signal = WaitHandle.WaitAny(m_waitHandles);
					object[] fields = new object[rdr.FieldCount];
					rdr.GetValues(fields);
					m_bgThreads[signal].Generate(fields);

					s_bulkGenerateProcessedCount++;
					processedCount++;
					// Every 1000 rows the loop waits until all workers are idle, so the 1000 added
					// and logged covers only rows already written, and cancellation is checked
					// only here. After 2500 rows the stored ProcessedCount is 2000, while rows
					// 2001 to 2500 are written but not counted.
					if (processedCount % 1000 == 0)
					{
						WaitHandle.WaitAll(m_waitHandles);
						m_dataSource.KeyGenerationInfo.ProcessedCount += 1000;
						m_dbObj.LogKeyGenerationInfo(m_dataSource.KeyGenerationInfo.ProcessedCount);

						if (s_bulkGenerateIsCancelled)
						{
							break;
						}
					}
				}

				}
				finally
				{
				// The shared end event stops each worker once its current row is done, and Finish
				// joins them all; this runs even when reading throws.
				m_endEvent.Set();

				foreach (BulkGenThread thread in m_bgThreads)
				{
					thread.Finish();
				}	

				}

				// A cancelled run returns without FinishKeyGeneration and without clearing the
				// stored progress.
				if (s_bulkGenerateIsCancelled)
				{
					return;
				}
								
				m_dbObj.FinishKeyGeneration();
				// The flag is only ever set to true here, so one flag can gather errors across
				// several generators.
				if (m_dbObj.ErrorRecordsLogged) errorRecordsFlag = true;
				m_dbObj.ClearKeyGenerationInfo();
				m_dataSource.KeyGenerationInfo.Reset();
			}
			#endregion

			#region "Private Members"
			private void Initialise(Database dbObj, DataSource ds, DataSource.Table destinationTable)
			{
				m_dbObj       = dbObj;
				m_dataSource    = ds;
				m_destinationTable = destinationTable;

				int noOfProcs;
				// The thread count comes from the KeyGenMaxThreads app setting when present, else
				// from the processor count; a non-numeric setting makes Convert.ToInt32 throw.
				// WaitAny and WaitAll accept at most 64 handles.
				if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["KeyGenMaxThreads"]))
				{
					noOfProcs = Convert.ToInt32(ConfigurationManager.AppSettings["KeyGenMaxThreads"]);
				} else
				{
					noOfProcs = Environment.ProcessorCount;
				}
				Trace.WriteLine(String.Format("Key Gen threads - {0}", noOfProcs));

				m_endEvent   = new ManualResetEvent(false);
				m_bgThreads  = new BulkGenThread[noOfProcs];
				m_waitHandles = new WaitHandle[noOfProcs];

				for (int i = 0; i < noOfProcs; ++i)
				{
					// Each worker is started at once, so its free event is set before Generate
					// first waits on it.
					m_bgThreads[i]   = new BulkGenThread(m_dataSource, m_dbObj, m_endEvent, WindowsIdentity.GetCurrent());
					m_waitHandles[i] = m_bgThreads[i].FreeEvent;
					m_bgThreads[i].Start();
				}
			}
			#endregion
		}
		#endregion
	
		#region "Public Methods"

		/// <summary>
		/// Runs three passes: prepare every source and add up its row count, generate keys source
		/// by source, then index unless cancelled. A source whose stored info says restart keeps
		/// its tables. Any other source gets its keys and error records tables recreated and its
		/// progress logged as 0.
		/// </summary>
		public void BulkGenerateKeys(List<DataSource> datasources, ref bool errorRecordsLogged)
		{
			s_bulkGenerateProcessedCount = 0;
			s_bulkGenerateTotalCount = 0;
			s_bulkGenerateIsCancelled = false;

			s_indexesProcessedCount = 0;
			s_indexesTotalCount = 0;
			s_indexingIsCancelled = false;

			try
			{
				foreach (DataSource datasource in datasources)
				{
					using(Database dbObj = Configuration.DatabaseObject(datasource))
					{
						dbObj.Connect(true);

						datasource.KeyGenerationInfo = dbObj.GetKeyGenerationInfo();

						if (!datasource.KeyGenerationInfo.IsRestart)
						{
							dbObj.DropTable(datasource.KeysTable);
							dbObj.CreateKeysTable(datasource.KeysTable);

							dbObj.DropTable(datasource.ErrorRecordsTable);
							dbObj.CreateErrorRecordsTable();
							dbObj.LogKeyGenerationInfo(0);
						}

						datasource.KeyGenerationInfo.IsInProgress = true;
						datasource.KeyGenerationInfo.TotalCount = dbObj.RecordCount(datasource.KeyGenerationInfo.ProcessedCount);
						s_bulkGenerateTotalCount += datasource.KeyGenerationInfo.TotalCount;
					}
				}

				foreach (DataSource datasource in datasources)
				{
					using (Database dbObj = Configuration.DatabaseObject(datasource))
					{
						dbObj.Connect(true);
						
						using (IDataReader rdr = dbObj.GetRecords(null, datasource.KeyGenerationInfo.ProcessedCount))
						{
                            BulkGenerator bg = new BulkGenerator(dbObj, datasource, datasource.KeysTable);
							bg.Generate(rdr, ref errorRecordsLogged);							
						}
					}
				}

				// After a cancel, each source's stored progress is cleared, its in-memory info is
				// reset and indexing is skipped.
				if (s_bulkGenerateIsCancelled)
				{
					foreach (DataSource datasource in datasources)
					{
						using (Database dbObj = Configuration.DatabaseObject(datasource))
						{
							dbObj.Connect(true);
							dbObj.ClearKeyGenerationInfo();
							datasource.KeyGenerationInfo.Reset();							
						}
					}
					return;
				}

				IndexKeysTables();
			}
			catch (Exception ex)
			{
				// Only the in-memory progress of the listed sources is reset before the rethrow;
				// this catch does not touch the database.
				foreach (DataSource datasource in datasources)
				{
					datasource.KeyGenerationInfo.Reset();
				}
				throw ex;
			}
		}

		#region "Public Methods - Index tables"

		/// <summary>
		/// Covers every configured data source, not only those just generated. The total is the
		/// number of keys across all match keys, and the bulk cancel flag is cleared as well.
		/// </summary>
		public void IndexKeysTables()
		{
			s_indexesProcessedCount = 0;
			s_indexesTotalCount = 0;
			s_indexingIsCancelled = false;

			s_bulkGenerateIsCancelled = false;

			foreach (DataSource ds in Configuration.Datasources)
			{
				foreach (DataSource.MatchKey mk in ds.MatchKeys)
				{
					s_indexesTotalCount += mk.Keys.Count;
				}
			}

			foreach (DataSource ds in Configuration.Datasources)
			{
				using (Database dbObj = Configuration.DatabaseObject(ds))
				{
					dbObj.Connect(true);
					dbObj.IndexKeysTable();
				}
			}
		}

		#endregion

		public int DeleteKeys(String uniqueID, String datasourceID)
		{
			DataSource ds = Configuration.GetDatasource(datasourceID);

			using (Database dbObj = Configuration.DatabaseObject(ds))
			{
				dbObj.Connect();

				// Returns KeysDontExist instead of deleting when no keys are stored for the ID.
				if (!dbObj.KeysExist(uniqueID))
					return (int)Configuration.ResultCodes.KeysDontExist;

				List<string> uniqueIDs = new List<string>();
				uniqueIDs.Add(uniqueID);

				dbObj.DeleteKeys(uniqueIDs);
				return (int)KeyErrorCode.ok;
			}
		}

		public int InsertKeys(String uniqueID, String datasourceID)
		{
			DataSource ds = Configuration.GetDatasource(datasourceID);			

			using (Database dbObj = Configuration.DatabaseObject(ds))
			{
				dbObj.Connect();
				// An ID that already has keys is refused. Otherwise each source row for the ID is
				// loaded into one reused Record, generated and inserted; if there are no rows,
				// nothing is inserted and ok is still returned.
				if (dbObj.KeysExist(uniqueID))
					return (int)Configuration.ResultCodes.KeysAlreadyExist;

				using (Record record = new Record(ds.Engine))
				{
					using (IDataReader rdr = dbObj.GetRecords(new List<String> { uniqueID }, 0))
					{
						while (rdr.Read())
						{
							record.Clear();
							record.FromDataRecord(dbObj, rdr);
							record.Generate();
							dbObj.InsertKeys(record, uniqueID);
						}
					}
				}
				return (int)KeyErrorCode.ok;
			}
		}

		public int UpdateKeys(String uniqueID, String datasourceID)
		{
			DataSource ds = Configuration.GetDatasource(datasourceID);			

			using (Database dbObj = Configuration.DatabaseObject(ds))
			{
				dbObj.Connect();
				// The existence check uses this connection, while DeleteKeys and InsertKeys each
				// open their own.
				if (!dbObj.KeysExist(uniqueID))
					return (int)Configuration.ResultCodes.KeysDontExist;

				DeleteKeys(uniqueID, datasourceID);
				InsertKeys(uniqueID, datasourceID);
				return (int)KeyErrorCode.ok;
			}
		}

		/// <summary>
		/// For each configured source not already generating, regenerates keys for pending IDs.
		/// Sources flagged for restart are set aside and get a full BulkGenerateKeys once the loop
		/// ends, with its error flag discarded.
		/// </summary>
		public int PerformPendingKeyUpdates()
		{
			List<DataSource> initialGenSources_list = new List<DataSource>();

			foreach (DataSource datasource in Configuration.Datasources)
			{
				if (datasource.KeyGenerationInfo.IsInProgress)
				{
					Trace.WriteLine(String.Format("Pending key updates skipped for data source '{0}' - Key Generation in progress.", datasource.DataSourceID));
					continue;
				}

				using (Database dbObj = Configuration.DatabaseObject(datasource))
				{
					dbObj.Connect();

					Keys.KeyGenerationProcessInfo kginfo = dbObj.GetKeyGenerationInfo();
					if (kginfo.IsRestart)
					{
						Trace.WriteLine(String.Format("Pending key updates skipped for data source '{0}' - Key Generation to be restarted.", datasource.DataSourceID));
						initialGenSources_list.Add(datasource);
						continue;
					}

					// Pending updates run only when the delta keys table is empty; otherwise the
					// source is skipped with a trace message.
					if (dbObj.KeysCount(datasource.DeltaKeysTable) == 0)
					{
						// Duplicate IDs are removed, and new keys for all of them are generated
						// into the delta table before any old keys are deleted.
						List<string> uniqueIDs = dbObj.GetAllPendingKeyUpdateIDs().Distinct().ToList();
						if (uniqueIDs.Count > 0)
						{
							using (IDataReader rdr = dbObj.GetRecords(uniqueIDs, 0))
							{
								Boolean ErrorRecordsFlag = false;
								s_bulkGenerateIsCancelled = false;
								BulkGenerator bg = new BulkGenerator(dbObj, datasource, datasource.DeltaKeysTable);								
								bg.Generate(rdr, ref ErrorRecordsFlag);
							}	
							
							//Batch deletion so it doesn't cause log file to fill up
							int maxnumber = 10000;
							int totalnumber = uniqueIDs.Count;
							int deletecount = 0;
							int getnumber;

							getnumber = (totalnumber > maxnumber) ? maxnumber : totalnumber;
							
							// Old keys go in slices of at most 10000 IDs. For 25000 IDs the slices
							// are [0,10000), [10000,20000) and [20000,25000), and the loop ends
							// when totalnumber reaches 0.
							while (totalnumber > 0)
							{
								List<String> todeleteIDs = new List<string>();
								todeleteIDs = uniqueIDs.GetRange(deletecount, getnumber);
								
								dbObj.DeleteKeys(todeleteIDs);
								totalnumber -= getnumber;
								deletecount += getnumber;
								getnumber = (totalnumber > maxnumber) ? maxnumber : totalnumber;
							}
							
							// Only after the old keys are deleted is the delta table copied into
							// the main keys table; it is then truncated, leaving it empty for the
							// next run.
							dbObj.TransferTableData(datasource.DeltaKeysTable, datasource.KeysTable);
							dbObj.TruncateTable(datasource.DeltaKeysTable);
						}
					}
					else
					{
						Trace.WriteLine(String.Format("Keys Sync skipped for data source '{0}' - Pending sync updates detected in delta table", datasource.DataSourceID));
					}
				}
			}

			if (initialGenSources_list.Count > 0)
			{
				bool errorRecordsFlag = false;
				BulkGenerateKeys(initialGenSources_list, ref errorRecordsFlag);
			}

			return (int)KeyErrorCode.ok;
		}

		/// <summary>
		/// Fills the caller's Record from the first main-table row for the ID, using the same
		/// mappings as BulkGenThread but reading values through SafeGetValue. If no row is found,
		/// the record is neither filled nor generated.
		/// </summary>
		public void GenerateSingleKeys(Record record, String uniqueID, String datasourceID)
		{
			DataSource datasource = Configuration.GetDatasource(datasourceID);
			DataSource.Table table = datasource.MainTable;

			using (Database dbObj = Configuration.DatabaseObject(datasource))
			{
				dbObj.Connect();

				IDataReader rdrMainTable = dbObj.GetRecords(new List<String> { uniqueID }, 0);

				try
				{
					if (rdrMainTable.Read())
					{
						foreach (DataSource.FieldMapping fieldMapping in datasource.FieldMappings)
						{
							DataSource.FieldMapping fm = fieldMapping;
							if (fm.matchITField.FieldType == MatchITField.MatchITFieldTypes.PassThroughField)
							{
								record.SetPassThroughValue(fm.passThroughName, dbObj.SafeGetValue(rdrMainTable, fm.queryOrdinal));
							}
							else
							{
								fm.matchITField.GetSetValueFns.SetFunction(record, dbObj.SafeGetValue(rdrMainTable, fm.queryOrdinal));
							}
						}

						record.Generate();
					}
				}
				finally
				{
					if (rdrMainTable != null) rdrMainTable.Dispose();
				}
			}
		}

		public string ReturnKeys(String uniqueID, String datasourceID)
		{
			DataSource datasource = Configuration.GetDatasource(datasourceID);

			StringBuilder sb = new StringBuilder();
			sb.Append("<keys ");

			using (Record record = new Record(datasource.Engine))
			{
				GenerateSingleKeys(record, uniqueID, datasourceID);

				sb.AppendFormat("{0}=\"{1}\" ", datasource.KeysTable.UniqueRef, uniqueID);
				// The result has the form <keys Ref="42" Key1="..." />, one attribute for the
				// unique reference and one for each key field's value taken from the generated
				// record.
				foreach (MatchITField field in MatchITFields.GetFields().Values)
				{
					if (field.FieldType == MatchITField.MatchITFieldTypes.KeyField)
					{
						sb.AppendFormat("{0}=\"{1}\" ", field.Name, field.GetSetValueFns.GetFunction(record));
					}
				}
				sb.Append("/>");
			}
			return sb.ToString();
		}
		#endregion
	}
}
