namespace lanvaTro2Service
{
	using System;
	using System.ComponentModel;
	using System.Configuration;
	using System.Data;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Web;
	using System.Web.Services;
	using System.Runtime.CompilerServices;

	using matchIT;
	using corelib;
	using System.Collections.Generic;

	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	public class Service1 : System.Web.Services.WebService
	{
        public struct BulkGenerateProgress {
            public int count;
            public int total;
        };
        public struct IndexingProgress {
            public int count;
            public int total;
        };

		#region Private Static Variables

		//-----------------------------------------------------------------------

		private static object s_syncInitialise = new object();
		private static bool s_initialised = false;

		static string s_lasterror = "";

		#endregion

        #region Public Static Variable Properties

        public static string ServiceError { get { return serviceError; } set { serviceError = value; } }
        private static string serviceError = null;

        #endregion

        #region Public Web Service Methods

        //-----------------------------------------------------------------------
		//		ValidateAdmin
		//			Public web service method to validate the administrative password
		//
		[WebMethod]
        public bool ValidateAdmin(String encryptedPassword)
		{
			return this.ValidateAdminPassword(encryptedPassword);
		}

		//-----------------------------------------------------------------------
		//		LoadConfiguration
		//			Public web service method to load and parse a configuration file
		//
		[WebMethod]
        public bool LoadConfiguration(String configFilePath, String encrytedAdminPassword)
		{
			try
			{
                if (!this.ValidateAdminPassword(encrytedAdminPassword))
                {
                    throw new System.Exception("Invalid administrative password supplied!");
                }

                if (this.IsKeyGenInProgress())
                {
                    throw new System.Exception("A Key Generation is in progress - please check the FIS2 log tables for progress information.");
                }

				return Configuration.LoadConfiguration(configFilePath, true);
			}
			catch (System.Exception bad)
			{
				s_lasterror = bad.Message;
				return false;
			}
		}

		//-----------------------------------------------------------------------
		//		DeleteAllDatabaseObjects
		//			Public web service method to Delete all Database objects
		//
		[WebMethod]
        public bool DeleteAllDatabaseObjects(String encryptedAdminPassword)
		{
			bool loadStatus;		

			if (ValidateAdminPassword(encryptedAdminPassword))
			{
				try
				{
					Initialise();

					if (Configuration.Status == false)
						throw new System.Exception("Configuration Status Inactive");

					if (Configuration.DestroyDatabaseObjects() == false)
						throw new System.Exception("An error occurred deleting the findIT S2 Database Objects - Please check the findIT S2 Event Log for more details.");

					loadStatus = true;
				}
				catch (System.Exception bad)
				{
					s_lasterror = bad.Message;
					loadStatus = false;
				}
			}
			else
			{
				s_lasterror = "Invalid administrative password supplied!";
				return false;
			}

			return loadStatus;
		}

		//-----------------------------------------------------------------------
		//		ConfigurationErrorList
		//			Public web service method to obtain a config error list
		//
		[WebMethod]
        public List<string> ConfigurationErrorList()
		{
			return Configuration.Errors;
		}

		//-----------------------------------------------------------------------
		//		EnableService
		//			Public web service method to enable or disable the service
		//
		[WebMethod]
        public void EnableService(bool status, String encryptedAdminPassword)
		{
			if (!ValidateAdminPassword(encryptedAdminPassword))
			{
				s_lasterror = "Invalid administrative password supplied!";
				return;
			}
			if (status)
				Initialise();
			Configuration.Status = status;
			s_initialised = status;
		}

		//-----------------------------------------------------------------------
		//		IsServiceEnabled
		//			Public web service method to check whether the service
		//			is enabled.
		//
		[WebMethod]
        public bool IsServiceEnabled()
		{
			Initialise();
			return Configuration.Status;
		}

		//-----------------------------------------------------------------------
		//		DeleteKeys
		//			Public web service method to delete Master Keys
		//
		[WebMethod]
        public int DeleteKeys( string uniqueRef, string datasourceID )
		{
			int result = 0;

			Initialise();

			if (Configuration.Status == false)
				return (int)Keys.KeyErrorCode.noService;

			Keys o_Keys = new Keys();
			result = o_Keys.DeleteKeys( uniqueRef, datasourceID );

			return result;
		}

		//-----------------------------------------------------------------------
		//		InsertKeys
		//			Public web service method to insert Master Keys
		//
		[WebMethod]
        public int InsertKeys(string uniqueRef, string datasourceID)
		{
			int result = 0;

			Initialise();

			if (Configuration.Status == false)
				return (int)Keys.KeyErrorCode.noService;

			Keys o_Keys = new Keys();
			result = o_Keys.InsertKeys( uniqueRef, datasourceID );

			return result;
		}

		//-----------------------------------------------------------------------
		//		UpdateKeys
		//			Public web service method to update Master Keys
		//
		[WebMethod]
        public int UpdateKeys(string uniqueRef, string datasourceID)
		{
			int result = 0;

			Initialise();

			if (Configuration.Status == false)
				return (int)Keys.KeyErrorCode.noService;

			Keys o_Keys = new Keys();
			result = o_Keys.UpdateKeys(uniqueRef, datasourceID);

			return result;
		}

		//-----------------------------------------------------------------------
		//		ReturnKeys
		//			Public web service method to return keys
		//
		[WebMethod]
        public string ReturnKeys(string uniqueRef, string datasourceID)
		{
			string result = "";

			Initialise();

			if (Configuration.Status == false)
			{
				result = "<error value=\"Configuration Unavailable\" />";
				return result;
			}

			Keys o_Keys = new Keys();
			result = o_Keys.ReturnKeys(uniqueRef, datasourceID);

			return result;
		}

		//-----------------------------------------------------------------------
		//		PerformPendingKeyUpdates
		//			Public web service method to invoke Master Key updates that have been delayed
		//
		[WebMethod]
        public int PerformPendingKeyUpdates()
		{
			int result = 0;

			Initialise();

			if (Configuration.Status == false)
				return (int)Keys.KeyErrorCode.noService;

			Keys o_Keys = new Keys();
			result = o_Keys.PerformPendingKeyUpdates();

			return result;
		}

        //-----------------------------------------------------------------------
        // GetDatasourcesWithKeys
        //			Public web service method which returns the ID of data sources with cross matched keys
        //
        [WebMethod]
        public List<string> GetDatasourcesWithKeys()
        {
            List<string> result = new List<string>();

            Initialise();

            foreach (DataSource dataSource in Configuration.Datasources)
            {
                using (Database db = Configuration.DatabaseObject(dataSource))
                {
                    db.Connect();
                    if (db.KeysCount(dataSource.KeysTable) > 0)
                    {
                        result.Add(dataSource.DataSourceID);
                    }
                }
            }

            return result;
        }

		//-----------------------------------------------------------------------
		//		AdminBulkGenerateKeys
		//			Public web service method to rebuild all Keys. This will clear all the Keys
		//			and compare Match Codes for similarity. The resultant output will be a new set of Keys.
		//
		[WebMethod]
        public int AdminBulkGenerateKeys(List<string> datasourcesToOmitList, String encryptedAdminPassword )
		{
			int result;

			if (ValidateAdminPassword(encryptedAdminPassword))
			{
				Initialise();
				s_lasterror = "";

				try
				{
					List<DataSource> dsList = new List<DataSource>();
					foreach(DataSource dataSource in Configuration.Datasources)
					{
						bool omit = false;
						foreach(string omitDS in datasourcesToOmitList)
						{
							if(dataSource.DataSourceID == omitDS)
							{
								omit = true;
							}
						}
						if(omit == false)
						{
							dsList.Add(dataSource);
						}

					}

					bool pendingUpdates = false;

					if(dsList.Count > 0)
					{
						Keys o_Keys = new Keys();
						o_Keys.BulkGenerateKeys(dsList, ref pendingUpdates);
					}

				    result = pendingUpdates == true ? (int)Keys.KeyErrorCode.pendingUpdates : (int)Keys.KeyErrorCode.ok;

				}
				catch(System.Exception bulkGenExp)
				{
					s_lasterror = bulkGenExp.Message;
					ErrorLog oErrorLog = new ErrorLog();
					oErrorLog.LogError("Web Service Error - Admin Bulk Generate Keys", bulkGenExp, ErrorLog.ErrorType.Error);
					result = (int)Keys.KeyErrorCode.error;
				}
			}
			else
			{
				s_lasterror = "Invalid administrative password supplied!";
				ErrorLog oErrorLog = new ErrorLog();
				oErrorLog.LogError("Web Service Error - Admin Bulk Generate Keys", new System.Exception("Invalid administrative password supplied!"), ErrorLog.ErrorType.Error);
				return (int)Keys.KeyErrorCode.error;
			}

			return result;
		}

		//-----------------------------------------------------------------------
		//		CancelAdminBulkGenerateKeys
		//			Public web service method to cancel a Bulk Generate Keys request
		//
		[WebMethod]
        public void CancelAdminBulkGenerateKeys()
		{
			Keys.s_bulkGenerateIsCancelled = true;
		}

		//-----------------------------------------------------------------------
		//		GetBulkGenerateProgress
		//			Public web service method to obtain a Bulk Generate Keys progress
		//
		[WebMethod]
        public BulkGenerateProgress GetBulkGenerateProgress()
		{
            BulkGenerateProgress progress;

			progress.count = Keys.s_bulkGenerateProcessedCount;
			progress.total = Keys.s_bulkGenerateTotalCount;
			return progress;
		}

		//-----------------------------------------------------------------------
		//		GetIndexingProgress
		//			Public web service method to obtain the keys table indexing progress
		//
		[WebMethod]
        public IndexingProgress GetIndexingProgress()
		{
            IndexingProgress progress;

			progress.count = Keys.s_indexesProcessedCount;
			progress.total = Keys.s_indexesTotalCount;
			return progress;
		}

        //-----------------------------------------------------------------------
		//		GetLastError
		//			Public web service method to obtain the last error which occurred
		//
		[WebMethod]
        public string GetLastError()
		{
			return s_lasterror;
		}

		//-----------------------------------------------------------------------
		//		FindRecords
		//			Public web service method to search for input records
		//
		[WebMethod]
        public string FindRecords(String data)
		{
			Initialise();
			Search oSearch = new Search();
			
			return oSearch.FindMatches(data);
		}

		//-----------------------------------------------------------------------
		//		DeleteRecords
		//			Public web service method to delete input records
		//
		[WebMethod]
        public string DeleteRecords(String data)
		{
			Initialise();
			Search oSearch = new Search();
			
			return oSearch.DeleteMultipleRecords(data);
		}

		//-----------------------------------------------------------------------
		//		OutputRecords
		//			Public web service method to output records
		//
		[WebMethod]
        public string OutputRecords(String data)
		{
			Initialise();
			Search oSearch = new Search();
			return oSearch.OutputMultipleRecords(data);
		}

        //-----------------------------------------------------------------------
        //		FindMultiRecords
        //			Public web service method to search for an input handle with multiple records
        //
        [WebMethod]
        public string FindMultiRecords(String data)
        {
            Initialise();
            MultiSearch oMultiSearch = new MultiSearch();

            return oMultiSearch.Search(data);
        }

        //-----------------------------------------------------------------------
        //		CompareRecords
        //			Public web service method to compare multiple records
        //
        [WebMethod]
        public string CompareRecords(String data)
        {
            Initialise();

            BatchCompare oMultiCompare = new BatchCompare();

            return oMultiCompare.Compare(data);
        }
        
		//-----------------------------------------------------------------------
		//		GetOutputFields
		//			Public web service method to get the Configuration file output fields
		//
		[WebMethod]
        public List<string> GetOutputFields()
        {
			return Configuration.OutputFields;
        }

		//-----------------------------------------------------------------------
		//		IndexKeysTable
		//			Public web service method to index the keys tables
		//
		[WebMethod]
        public void IndexKeysTable(String encryptedAdminPassword)
		{
			if (ValidateAdminPassword(encryptedAdminPassword))
			{
				Initialise();
				Keys o_Keys = new Keys();
				o_Keys.IndexKeysTables();
			}
			else
			{
				s_lasterror = "Invalid administrative password supplied!";
			}
		}

		//-----------------------------------------------------------------------
		//		CancelIndexKeysTable
		//			Public web service method to cancel an index request
		//
		[WebMethod]
        public void CancelIndexKeysTable()
		{
			Keys.s_indexingIsCancelled = true;
		}

		#endregion

        #region Private Methods

        private bool IsKeyGenInProgress() {
            bool inProgress = false;

            if (Configuration.Status && Configuration.Datasources != null) {
                foreach (DataSource datasource in Configuration.Datasources) {
                    if (datasource.KeyGenerationInfo.IsInProgress)
                        inProgress = true;
                }
            }

            return inProgress;
        }

        //-----------------------------------------------------------------------
		//		Initialise
		//			Method to load the service configuration named in the registry
		//			if it has not been loaded yet
		//
		public void Initialise()
		{
			Monitor.Enter( s_syncInitialise );
		
			try
			{
				if (s_initialised == false)
				{
					try
					{
						Microsoft.Win32.RegistryKey keyRoot = Configuration.GetlanvaTro2RegistryKey(false);
						String xmlConfigPathKey = "xmlConfigPath";
						String xmlConfigPath = keyRoot.GetValue(xmlConfigPathKey).ToString();
						
						if( Configuration.CompareHash() == false )
							throw new System.Exception("Configuration File Hash Error");
						
						Configuration.Status = Configuration.LoadConfiguration(xmlConfigPath, false);
						if (Configuration.Status == true)
						{
							s_initialised = true;
						}
					}
					catch (System.Exception exp)
					{
                        Configuration.AddError("Error initialising web service - See findIT S2 Event Log for more details");
						ErrorLog oErrorLog = new ErrorLog();
						oErrorLog.LogError("Web Service Error - Initialisation", exp, ErrorLog.ErrorType.Error);
						Trace.WriteLine(string.Format("Error initialising web service - {0}", exp.Message));
						Configuration.Status = false;
						s_initialised = false;
						ServiceError = exp.Message;
					}
				}
			}
			finally
			{
				Monitor.Exit( s_syncInitialise );
			}
		}

		//-----------------------------------------------------------------------
		//		ValidateAdminPassword
		//			Private method to ensure that the administrative password is valid
		//
		private bool ValidateAdminPassword(String encryptedPassword)
		{
			if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["adminPassword"]) == true)
			{
				return false;
			}
            try
            {
                if (encryptedPassword == ConfigurationManager.AppSettings["adminPassword"])
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception validateEx)
            {
                s_lasterror =
                    string.Format(
                        "An error occurred in validating the administrative password - {0}",
                        validateEx.Message);
                return false;
            }
		}

        #endregion
	}
}
