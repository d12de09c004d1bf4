/*
 * Builds the service's whole configuration from an XML file and keeps it in static fields: an
 * optional batch data source, the list of enabled data sources with their tables, field mappings,
 * weights and match keys, the output field names and the output file path. LoadConfiguration
 * drives the steps in a fixed order under a lock. Most steps record problems in a shared error
 * list and carry on rather than throw. After parsing, the file path and an MD5 hash of the file go
 * into the registry. Status later rehashes the file and compares, so a loaded configuration counts
 * as valid only while the file is unchanged. With no errors, connections are tested and databases
 * and objects may be deployed.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace lanvaTro2Service
{
    /// <summary>
    /// static class to tie all the configuration settings together.
    /// </summary>
    public static class Configuration
    {
        #region constants

        /// <summary>
        /// Constant prefix for the keys table name
        /// </summary>
        private const string c_keysTablePrefix = "FIS2_Keys_";

        /// <summary>
        /// Constant prefix for the Updates table name
        /// </summary>
        private const string c_updatesTablePrefix = "FIS2_Updates_";

        /// <summary>
        /// Constant prefix for the Log table name
        /// </summary>
        private const string c_logTablePrefix = "FIS2_Log_";

        /// <summary>
        /// Constant prefix for the Error Records Log table name
        /// </summary>
        private const string c_errorRecordsTablePrefix = "FIS2_Error_Records_";

        #endregion

        #region enums

        /// <summary>
        /// Enum defining the possible values to be returned from lanvaTro2Service methods
        /// </summary>
        public enum ResultCodes
        {
            /// <summary>
            /// The method has succeeded without generating any error messages
            /// </summary>
            MethodSucceeded = 1,

            /// <summary>
            /// An unspecified error occurred
            /// </summary>
            UnspecifiedError = 0,

            /// <summary>
            /// The lanvaTro2Configuration.xml file is invalid
            /// </summary>
            InvalidConfiguration = -1,

            /// <summary>
            /// The Promote method has been called with a new lanvaTro2Configuration.xml file and the service has not yet been reconfigured
            /// </summary>
            NotConfigured = -2,

            /// <summary>
            /// The unique reference received in a call to one of the lanvaTro2Service methods is not valid
            /// </summary>
            InvalidUniqueRef = -3,  // Invalid unique reference received in method call

            /// <summary>
            /// The UpdateAll method has been called for a datasource where some or all keys already exist.
            /// </summary>
            KeysAlreadyExist = -4,

            /// <summary>
            /// The UpdateByUniqueReference or Score method has been called for a datasource where the keys do not exist.
            /// </summary>
            KeysDontExist = -5,

            /// <summary>
            /// One or more of the data source tables specified in the lanvaTro2Configuration.xml file have no unique column information
            /// </summary>
            InsufficientUniqueColumnInformation = -6,

            /// <summary>
            /// The UpdateAll or UpdateByUniqueReference methods have completed, but some records have not been scored due to various reasons i.e. missing data, invalid date or scoring error.
            /// </summary>
            CompletedWithErrorRecords = -7
        }
        #endregion

        #region declarations

        /// <summary>
        /// Lock object that serializes LoadConfiguration calls, so two loads never interleave
        /// clearing and refilling the shared lists and fields below.
        /// </summary>
        private static object s_loadSync = new object();
        /// <summary>
        /// Set to true only at the end of a load that finished with no errors. It is read through
        /// Status, which also requires the registry hash to match the file.
        /// </summary>
        private static bool m_status = false;

        /// <summary>
        /// Path passed to the latest load, stored even when that file then fails to parse.
        /// </summary>
        private static string m_configurationFilePath;
        /// <summary>
        /// Parsed main configuration document, or null when parsing failed. The Assign steps check
        /// for null and skip their work when it is null.
        /// </summary>
        private static XmlDocument m_xmlConfigurationFile;
        /// <summary>
        /// Null when the configuration has no batchdatasource element. If the file fails to parse,
        /// this keeps the value from the previous load.
        /// </summary>
        private static BatchDatasource m_batchDatasource;
        /// <summary>
        /// Replaced with a new list on each load whose file parsed, and filled only with enabled
        /// data sources. It stays null until the first such load, and DeployDatabaseObjects,
        /// TestDatabaseConnections and GetDatasource all iterate it.
        /// </summary>
        private static List<DataSource> m_datasources;
        /// <summary>
        /// Filled in place by AssignConfigurationOutputFields and cleared at the start of that step
        /// on every load.
        /// </summary>
        private static List<string> m_outputFields = new List<string>();
        private static string m_outputFilePath;
        /// <summary>
        /// Shared message list. It is cleared when a load starts and appended to by every step.
        /// CompareHash also appends to it, so merely reading Status can add messages between loads.
        /// </summary>
        private static List<string> m_errors = new List<string>();

        #endregion

        #region properties

        /// <summary>
        /// Returns the live list rather than a copy. A later load clears and refills this same
        /// object, so a reference held by a caller changes with it.
        /// </summary>
        public static List<string> OutputFields
        {
            get
            {
                return m_outputFields;
            }
        }

        /// <summary>
        /// Same live list the load steps write to. The caller can inspect it after
        /// LoadConfiguration returns false, or after Status reads false, to see why.
        /// </summary>
        public static List<string> Errors
        {
            get
            {
                return m_errors;
            }
        }

        /// <summary>
        /// Null when no batchdatasource element was configured, so callers must check before use.
        /// </summary>
        public static BatchDatasource BatchDatasource
        {
            get
            {
                return m_batchDatasource;
            }
        }

        /// <summary>
        /// Contains only data sources whose enabled attribute was not false, in the order they
        /// appear in the file.
        /// </summary>
        public static List<DataSource> Datasources
        {
            get
            {
                return m_datasources;
            }
        }

        public static bool Status
        {
            get
            {
                // The stored flag, and the registry hash must still match the current file, so
                // editing the configuration file after a load makes Status false until the file is
                // loaded again.
                return m_status && CompareHash();
            }
            // Assigning true here does not bypass the hash check; the getter still returns false
            // once the file no longer matches the registered hash.
            set
            {
                m_status = value;
            }
        }
        /// <summary>
        /// Value of settings/outputFilePath read from the separate output settings file found
        /// through the registry key's default value.
        /// </summary>
        public static string OutputFilePath
        {
            get
            {
                return m_outputFilePath;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Takes the lanvaTro2Configuration.xml file and sets all the properties above to their correct values
        /// for a batch processing or live processing data source
        /// </summary>
        /// <param name="configFilePath"></param>
        public static bool LoadConfiguration(string configFilePath, bool deployDBO)
        {
            // The lock spans the whole load, including connection tests and database deployment,
            // so a second load waits until all of that has finished.
            lock (s_loadSync)
            {
                // Clearing both first means the result reflects only this load. A failure partway
                // through leaves the status false instead of keeping an earlier success.
                m_errors.Clear();
                m_status = false;

                // attempt to parse config file into an XMLDocument object
                ParseConfigurationFile(configFilePath);

                // create a BatchDatasource object
                AssignBatchDataSource();

                // create the datasources 
                AssignDatasources();

                // set the output fields list
                AssignConfigurationOutputFields();

                // set the output file path
                AssignOutputFilePath();

                // update windows registry with current config file path
                RegisterConfigFile(configFilePath);

                // if there are no errors so far then test the database connections and, if requested, 
                // create the databases and deploy the database objects.  If all this is 
                // successfull then return true
                if (m_errors.Count == 0)
                {
                    // This call is not wrapped in a try here. Any exception it raises, such as
                    // DatabaseObject rejecting a non-sqlserver data source, passes to the caller
                    // with m_status still false.
                    TestDatabaseConnections();
                    if (deployDBO)
                    {
                        // The databases are created before the objects are deployed into them.
                        // Each method catches per data source, so one failing data source adds an
                        // error without stopping the others.
                        CreateLanvaTro2Databases();
                        DeployDatabaseObjects();
                    }
                    // Checked again because the connection tests and the deployment steps append
                    // their own errors.
                    if (m_errors.Count == 0)
                    {
                        m_status = true;
                    }
                }

                // Callers get the value kept in m_status; the Status property also rechecks the
                // registry hash on every read.
                return m_status;
            }
        }

        /// <summary>
        /// Opens the key writable, which needs write access under HKEY_LOCAL_MACHINE. It stores
        /// both the path and the hash so CompareHash can later find the file and detect an edit.
        /// The caller ignores the return value and relies on the error list instead.
        /// </summary>
        private static bool RegisterConfigFile(string configFilePath)
        {
            try
            {
                // get the filepath
                string serviceConfigFilePath = configFilePath;

                // get the windows registry key
                RegistryKey lanvaTro2Key = GetlanvaTro2RegistryKey(true);

                // put the filepath in the key
                lanvaTro2Key.SetValue("xmlConfigPath", serviceConfigFilePath);

                // create a hash of the lanvaTro2Configuration.xml file
                string hash = FileHash(serviceConfigFilePath);

                // put the hash in windows registry
                lanvaTro2Key.SetValue("fileHash", hash);

                // Any exception, whether from a missing key, a denied write or an unreadable file,
                // ends in the same registry message plus an event log entry.
                return true;
            }
            catch (Exception ex)
            {
                AddError("Registry Key Error - The Registry Key 'Software/findIT S2 does not exist. The key can be created by running RegEdit - add 'lanvaTro2' as a subkey under 'Software'");
                ErrorLog el = new ErrorLog();
                el.LogError("Web Service Configuration File Error", ex, ErrorLog.ErrorType.Error);
                return false;
            }
        }

        /// <summary>
        /// Hashes the raw bytes of the file through the reader's underlying stream, so no text
        /// decoding takes part. The 16-byte MD5 digest is encoded as a 24-character Base64 string,
        /// which fits in a registry string value. A missing file throws, and the callers here catch
        /// that.
        /// </summary>
        public static string FileHash(string filepath)
        {
            using (StreamReader sr = new StreamReader(filepath))
            {
                MD5CryptoServiceProvider algo = new MD5CryptoServiceProvider();
                byte[] hashBytes = algo.ComputeHash(sr.BaseStream);
                return Convert.ToBase64String(hashBytes);
            }
        }

        /// <summary>
        /// Runs on every read of Status. It reopens the key read-only, reads the stored path and
        /// hash, rehashes that file and compares. Each of the three stages returns false with its
        /// own message, so a caller can tell a missing key from a missing value from a changed
        /// file.
        /// </summary>
        public static bool CompareHash()
        {
            string registeredConfigPath = string.Empty;
            string registeredHash = string.Empty;
            RegistryKey lanvaTro2Key;

            try
            {
                // It rehashes the path stored in the registry, not m_configurationFilePath, so the
                // check follows whatever file the last successful registration recorded.
                lanvaTro2Key = GetlanvaTro2RegistryKey(false);
            }
            catch (Exception ex)
            {
                // Only the exception message is recorded here, with no event log entry, unlike the
                // two later stages.
                AddError(ex.Message);
                return false;
            }

            try
            {
                // A missing value makes GetValue return null, and ToString then throws, which is
                // handled by the catch below.
                registeredConfigPath = lanvaTro2Key.GetValue("xmlConfigPath").ToString();
                registeredHash = lanvaTro2Key.GetValue("fileHash").ToString();
            }
            catch (Exception ex)
            {
                AddError("Cannot locate configuration values. Please reload the lanvaTro2Configuration.xml file, or see findIT S2 Event Log for more details");
                ErrorLog el = new ErrorLog();
                el.LogError("findIT S2 Registry Error", ex, ErrorLog.ErrorType.Error);
                return false;
            }

            try
            {
                // check file hash
                string fileHash = FileHash(registeredConfigPath);
                // Plain string equality on the Base64 text, so a change of even one byte in the
                // file gives a different string and a false result.
                if (registeredHash != fileHash)
                {
                    AddError("The config hash file stored in the registry does not match the hash of the specified file");
                    return false;
                }
            }
            catch (Exception ex)
            {
                AddError("An error occurred when calculating a hash of the configuration file - See findIT S2 Event Log for more details");
                ErrorLog el = new ErrorLog();
                el.LogError("findIT S2 Registry Error", ex, ErrorLog.ErrorType.Error);
                return false;
            }

            // return true - everything seems fine
            return true;
        }

        /// <summary>
        /// Tries the Wow6432Node path first, where 32-bit registrations land on 64-bit Windows,
        /// then the plain Software path. Writes are allowed only when the caller passes writable as
        /// true, and the caller receives the open key.
        /// </summary>
        public static RegistryKey GetlanvaTro2RegistryKey(bool writable)
        {
            RegistryKey lanvaTro2Key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\findIT S2", writable);
            if (lanvaTro2Key == null)
            {
                // try the other registry key
                lanvaTro2Key = Registry.LocalMachine.OpenSubKey(@"Software\findIT S2", writable);
            }
            // Both lookups returned null, meaning neither subkey exists or neither could be
            // opened. Callers get an exception rather than null.
            if (lanvaTro2Key == null)
            {
                // if the key is still null, then throw an exception
                throw new Exception("Unable to open findIT S2 Registry Key");
            }

            return lanvaTro2Key;
        }

        /// <summary>
        /// Appends without taking the load lock. Both the load steps and CompareHash call it, so
        /// messages from a Status read can land in the same list as a load's messages.
        /// </summary>
        public static void AddError(string error)
        {
            m_errors.Add(error);
        }

        /// <summary>
        /// Connects to each data source and deploys the findIT S2 database objects.
        /// </summary>
        public static void DeployDatabaseObjects()
        {
            // Needs m_datasources from a previous load whose file parsed; before that the list is
            // null and the loop throws. Each data source has its own try, so one failure is
            // recorded and the remaining data sources are still deployed.
            foreach (DataSource ds in m_datasources)
            {
                try
                {
                    using (Database db = DatabaseObject(ds))
                    {
                        db.Connect(true);
                        db.DeployDBO();
                    }
                }
                catch (Exception ex)
                {
                    AddError(string.Format("Error creating database objects for the data source '{0}'.  See findIT S2 Event Log for more details.", ds.DataSourceName));
                    ErrorLog el = new ErrorLog();
                    el.LogError("Database Object Deployment Error", ex, ErrorLog.ErrorType.Error);
                }
            }
        }

        /// <summary>
        /// Destroys any Database Objects created by lanvaTro2.  This should only to be used in test scenarios.  
        /// </summary>
        public static bool DestroyDatabaseObjects()
        {
            // A single try surrounds the whole loop, so the first failing data source stops the
            // rest. Failures go only to the event log and the false result, not to the error list.
            try
            {
                foreach (DataSource ds in Datasources)
                {
                    using (Database db = DatabaseObject(ds))
                    {
                        // The database objects are destroyed first, and then the keys table
                        // configured for this data source is dropped.
                        db.Connect(true);
                        db.DestroyDBO();
                        db.DropTable(ds.KeysTable);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog el = new ErrorLog();
                el.LogError("Database Object Destroying Error", ex, ErrorLog.ErrorType.Error);
                return false;
            }
        }

        /// <summary>
        /// Only sqlserver has an implementation here. A data source parsed as oracle throws at this
        /// point, and the message names that data source. The caller owns the returned object and
        /// disposes it through using.
        /// </summary>
        public static Database DatabaseObject(DataSource ds)
        {
            Database db;
            if (ds.DatabaseServer == DataSource.DatabaseType.sqlserver)
            {
                db = new DatabaseSQL(ds);
            }
            else
            {
                throw new Exception(string.Format("A database object could not be determined for the data source '{0}' - Please check the findIT S2 Service configuration file", ds.DataSourceName));
            }
            return db;
        }

        /// <summary>
        /// Returns the first data source whose ID equals the argument exactly, with case-sensitive
        /// string equality. If none matches, List.Find returns the default value for DataSource.
        /// </summary>
        public static DataSource GetDatasource(string datasourceID)
        {
            return Datasources.Find(delegate(DataSource ds) { return ds.DataSourceID == datasourceID; });
        }

        #endregion

        #region private functions

        /// <summary>
        /// The path is stored before parsing so it is set even when parsing fails. On failure the
        /// document is nulled, which makes the following Assign steps add their own errors or skip
        /// their work.
        /// </summary>
        private static void ParseConfigurationFile(string configFilePath)
        {
            m_configurationFilePath = configFilePath;
            try
            {
                m_xmlConfigurationFile = ConfigurationFileReader.LoadDocument(m_configurationFilePath);
            }
            catch (Exception ex)
            {
                m_xmlConfigurationFile = null;
                AddError("There is an error with the Configuration File.  See findIT S2 Event Log for more details.");
                ErrorLog el = new ErrorLog();
                el.LogError("Web Service Configuration File Error", ex, ErrorLog.ErrorType.Error);
            }
        }
        
        /// <summary>
        /// The batch data source is optional. A missing element clears any previous value, while a
        /// present one is loaded in full, replacing the previous object.
        /// </summary>
        private static void AssignBatchDataSource()
        {
            if (m_xmlConfigurationFile == null)
            {
                AddError("Error Assigning Batch Datasource - XML configuration file not loaded properly");
                return;
            }

            XmlNode batchDSNode = ConfigurationFileReader.SelectOptionalNode(m_xmlConfigurationFile.DocumentElement, "batchdatasource");
            if (batchDSNode == null)
            {
                m_batchDatasource = null;
            }
            else
            {
                LoadBatchDataSource(batchDSNode);
            }
        }

        /// <summary>
        /// When the scoreoutputs node is absent, Total, Max and Min are on. The seven standard
        /// components are on only for a batch data source, and the custom fields are left
        /// unchanged. For example, a live data source with scoreoutputs name="true" gets Total,
        /// Max, Min and Name on and the other six standard components off.
        /// </summary>
        private static void AssignScoreOutputSettings(DataSource.ScoreOutputSettings scoreSettings, XmlNode scoreSettingsNode, bool isBatchDataSource)
        {
            // if not present, default to all scores, standard match columns only for batch data sources, not custom fields
            if (scoreSettingsNode == null)
            {
                scoreSettings.Total = true;
                scoreSettings.Max = true;
                scoreSettings.Min = true;
                scoreSettings.Name = isBatchDataSource;
                scoreSettings.Organization = isBatchDataSource;
                scoreSettings.Address = isBatchDataSource;
                scoreSettings.Postcode = isBatchDataSource;
                scoreSettings.Email = isBatchDataSource;
                scoreSettings.Telephone = isBatchDataSource;
                scoreSettings.DOB = isBatchDataSource;
            }
            else
            {
                // The same defaults apply per attribute, so any attribute left out of the node
                // falls back as in the missing-node case. Custom fields, however, default to false
                // here.
                scoreSettings.Total = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "total", true);
                scoreSettings.Max = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "max", true);
                scoreSettings.Min = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "min", true);
                scoreSettings.Name = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "name", isBatchDataSource);
                scoreSettings.Organization = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "organization", isBatchDataSource);
                scoreSettings.Address = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "address", isBatchDataSource);
                scoreSettings.Postcode = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "postcode", isBatchDataSource);
                scoreSettings.Email = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "email", isBatchDataSource);
                scoreSettings.Telephone = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "telephone", isBatchDataSource);
                scoreSettings.DOB = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "dob", isBatchDataSource);
                scoreSettings.CustomField1 = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "customfield1", false);
                scoreSettings.CustomField2 = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "customfield2", false);
                scoreSettings.CustomField3 = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "customfield3", false);
                scoreSettings.CustomField4 = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "customfield4", false);
                scoreSettings.CustomField5 = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "customfield5", false);
                scoreSettings.CustomField6 = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "customfield6", false);
                scoreSettings.CustomField7 = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "customfield7", false);
                scoreSettings.CustomField8 = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "customfield8", false);
                scoreSettings.CustomField9 = ConfigurationFileReader.GetOptionalBooleanAttributeValue(scoreSettingsNode, "customfield9", false);
            }
        }
        
        /// <summary>
        /// Reads the batch settings, then loads a second XML file whose path comes from
        /// matchitapisettingspath. The matrix paths and the weights come from that second file. The
        /// Engine is built last because its constructor takes the fully populated batch data
        /// source.
        /// </summary>
        private static void LoadBatchDataSource(XmlNode batchDataSourceNode)
        {
            m_batchDatasource = new BatchDatasource();

            XmlNode settingsNode = ConfigurationFileReader.SelectNode(batchDataSourceNode, "settings");

            m_batchDatasource.MiapiSettingsPath = ConfigurationFileReader.GetStringAttributeValue(settingsNode, "matchitapisettingspath", "value");
            // Default values come from the code here, not the file: a cluster size of 200, a
            // threshold of "0.7" converted to double, and like matching enabled with minimum
            // length 3 and wildcard usage 1.
            m_batchDatasource.MaxClusterSize = ConfigurationFileReader.GetOptionalIntegerAttributeValue(settingsNode, "maxclustersize", "value", 200);

            m_batchDatasource.MinimumScoreThreshold = Convert.ToDouble(ConfigurationFileReader.GetOptionalStringAttributeValue(settingsNode, "minimumscorethreshold", "value", "0.7"));

            DataSource.LikeMatchingSettings likeMatchingConfig;
            // This overload of the boolean getter yields a nullable value, so .Value extracts the
            // plain bool for the struct field.
            likeMatchingConfig.Enabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(settingsNode, "likematching/enabled", "value", true).Value;
            likeMatchingConfig.MinLength = ConfigurationFileReader.GetOptionalIntegerAttributeValue(settingsNode, "likematching/minlength", "value", 3);
            likeMatchingConfig.WildcardUsage = ConfigurationFileReader.GetOptionalIntegerAttributeValue(settingsNode, "likematching/wildcardusage", "value", 1);
            m_batchDatasource.LikeMatchingConfig = likeMatchingConfig;

            // get the data source score details
            AssignScoreOutputSettings(m_batchDatasource.ScoreOutputs, settingsNode.SelectSingleNode("scoreoutputs"), true);

            XmlDocument miapiDoc = ConfigurationFileReader.LoadDocument(m_batchDatasource.MiapiSettingsPath);
            m_batchDatasource.NameMatchingMatrixPath = ConfigurationFileReader.GetStringValue(miapiDoc, "settings/matchingRules/customLevel/nameMatchingMatrix");
            m_batchDatasource.OrgMatchingMatrixLoosePath = ConfigurationFileReader.GetStringValue(miapiDoc, "settings/matchingRules/customLevel/organizationMatchingMatrixLoose");
            m_batchDatasource.OrgMatchingMatrixTightPath = ConfigurationFileReader.GetStringValue(miapiDoc, "settings/matchingRules/customLevel/organizationMatchingMatrixTight");

            XmlNode weightsNode = ConfigurationFileReader.SelectNode(miapiDoc, "settings/matchingRules/customLevel/weights");

            // ExactMatchScore is the sum of every weight's sure value. For example, name sure=40,
            // address sure=30 and postcode sure=30 give 100.
            int exactMatchScore = 0;
            foreach (XmlNode node in weightsNode)
            {
                DataSource.MatchWeight mw;
                // Any failure in one weight node, such as a missing sure attribute or a
                // non-numeric value, is caught per node. The node adds an error and the loop
                // continues with the next weight.
                try
                {
                    mw.name = node.Name;
                    mw.sureWeight = ConfigurationFileReader.GetStringAttributeValue(node, "sure");
                    mw.likelyWeight = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "likely", string.Empty);
                    mw.possibleWeight = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "possible", string.Empty);
                    mw.oneEmptyWeight = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "oneEmpty", string.Empty);
                    mw.bothEmptyWeight = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "bothEmpty", string.Empty);
                    exactMatchScore += Convert.ToInt32(mw.sureWeight);
                    // The node's element name is parsed case-insensitively into the score
                    // component enum, and that value becomes the key under which the weight is
                    // stored.
                    m_batchDatasource.MatchWeightsConfig.MatchWeights.Add((MatchITFields.MatchITField.MatchITFieldScoreComponents)Enum.Parse(typeof(MatchITFields.MatchITField.MatchITFieldScoreComponents), mw.name, true), mw);
                }
                catch
                {
                    AddError("There is an error in your weightings section - Please check all attributes are set and are spelt correctly");
                }
            }
            m_batchDatasource.MatchWeightsConfig.ExactMatchScore = exactMatchScore;

            // Engine creation is caught separately, so a failure leaves the rest of the batch
            // settings in place and records an error that blocks the status.
            try
            {
                m_batchDatasource.Engine = new Engine(m_batchDatasource);
            }
            catch (Exception ex)
            {
                AddError("Error instantiating matchIT Engine object for batch datasource.  See findIT S2 Event Log for more details.");
                ErrorLog el = new ErrorLog();
                el.LogError("matchIT Engine Error", ex, ErrorLog.ErrorType.Error);
            }
        }

        /// <summary>
        /// Builds a new list each load and loads each datasource element in document order.
        /// Disabled elements are dropped inside LoadDatasource.
        /// </summary>
        private static void AssignDatasources()
        {
            if (m_xmlConfigurationFile == null)
            {
                AddError("Error Assigning Datasources - XML configuration file not loaded properly");
                return;
            }

            XmlNodeList dsNodeList = ConfigurationFileReader.SelectNodes(m_xmlConfigurationFile.DocumentElement, "datasource");

            m_datasources = new List<DataSource>();
            foreach (XmlNode dsNode in dsNodeList)
            {
                LoadDatasource(dsNode);
            }
        }

        /// <summary>
        /// The order of these calls matters. The DB settings supply the schema and database used
        /// for the generated table names. The general settings supply MiapiSettingsPath for the
        /// weights. The tables must exist before the field mappings, which read ds.MainTable. The
        /// data source is added even when the Engine fails, with the failure recorded as an error.
        /// </summary>
        private static void LoadDatasource(XmlNode dataSourceNode)
        {
            DataSource ds = new DataSource();

            AssignDataSourceIdentifiers(ds, dataSourceNode);
            // For a disabled data source only its identifiers have been read. It is never added to
            // the list, so no validation, connection test or deployment touches it.
            if (!ds.Enabled)
            {
                return;
            }

            AssignDataSourceDBSettings(ds, dataSourceNode);
            AssignDataSourceKeysSyncSettings(ds, dataSourceNode);
            AssignDataSourceGeneralSettings(ds, dataSourceNode);
            AssignDataSourceMatricesAndWeights(ds);
            AssignDataSourceTables(ds, dataSourceNode);
            AssignDataSourceFieldMappings(ds, dataSourceNode);
            AssignDataSourceMatchKeys(ds, dataSourceNode);

            try
            {
                ds.Engine = new Engine(ds);
            }
            catch (Exception ex)
            {
                AddError("Error instantiating matchIT Engine object for datasource " + ds.DataSourceName + ".  See findIT S2 Event Log for more details.");
                ErrorLog el = new ErrorLog();
                el.LogError("matchIT Engine Error", ex, ErrorLog.ErrorType.Error);
            }

            m_datasources.Add(ds);
        }

        private static void AssignDataSourceIdentifiers(DataSource ds, XmlNode dataSourceNode)
        {
            // A missing enabled attribute counts as enabled. The id and name use the required
            // getters.
            ds.Enabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(dataSourceNode, "enabled", true);
            ds.DataSourceID = ConfigurationFileReader.GetStringAttributeValue(dataSourceNode, "id");
            ds.DataSourceName = ConfigurationFileReader.GetStringAttributeValue(dataSourceNode, "name");
        }

        private static void AssignDataSourceDBSettings(DataSource ds, XmlNode dataSourceNode)
        {
            // Lower-casing first means "SqlServer" or "SQLSERVER" are accepted. An unknown type
            // records an error and leaves DatabaseServer at its prior value.
            string dbType = ConfigurationFileReader.GetStringAttributeValue(dataSourceNode, "type").ToLower();
            switch (dbType)
            {
                case "sqlserver":
                    ds.DatabaseServer = DataSource.DatabaseType.sqlserver;
                    break;
                case "oracle":
                    ds.DatabaseServer = DataSource.DatabaseType.oracle;
                    break;
                default:
                    AddError("The database type you have specified is not valid - Please check the configuration file");
                    break;
            }
            ds.ConnectionString = ConfigurationFileReader.GetStringAttributeValue(dataSourceNode, "connectionstring", "value");

            Encryptor encryptor = new Encryptor();
            // Only the admin connection string passes through Encryptor.Decrypt. The ordinary
            // connection string is stored exactly as read.
            ds.ConnectionStringAdmin = encryptor.Decrypt(ConfigurationFileReader.GetStringAttributeValue(dataSourceNode, "connectionstringadmin", "value"));

            ds.LanvaTro2Objects.Database = ConfigurationFileReader.GetOptionalStringAttributeValue(dataSourceNode, "lanvatro2objects", "database", string.Empty);
            // The object location defaults to schema "dbo" with an empty database name.
            // AssignDataSourceTables copies these values onto the generated keys, updates, log and
            // error tables.
            ds.LanvaTro2Objects.Schema = ConfigurationFileReader.GetOptionalStringAttributeValue(dataSourceNode, "lanvatro2objects", "schema", "dbo");
        }

        private static void AssignDataSourceKeysSyncSettings(DataSource ds, XmlNode dataSourceNode)
        {
            string keysSyncString = ConfigurationFileReader.GetOptionalStringAttributeValue(dataSourceNode, "keyssynchronization", "type", "trigger");
            try
            {
                // Enum.Parse ignores case here and also accepts a numeric string. A value it
                // cannot parse records an error naming the bad string.
                ds.KeysSyncSettings.keysSyncType = (DataSource.KeysSynchronizationTypes)Enum.Parse(typeof(DataSource.KeysSynchronizationTypes), keysSyncString, true);
            }
            catch
            {
                AddError(string.Format("Invalid Keys Synchronization Type '{0}'", keysSyncString));
            }
            // When the keyssynchronization node omits them, the date format defaults to
            // "yyyy/MM/dd HH:mm:ss" and both offsets (hours and seconds) default to 0.
            ds.KeysSyncSettings.dateFormat = ConfigurationFileReader.GetOptionalStringAttributeValue(dataSourceNode, "keyssynchronization", "dateformat", "yyyy/MM/dd HH:mm:ss");
            ds.KeysSyncSettings.dateOffsetHours = ConfigurationFileReader.GetOptionalIntegerAttributeValue(dataSourceNode, "keyssynchronization", "offset", 0);
            ds.KeysSyncSettings.dateOffsetSeconds = ConfigurationFileReader.GetOptionalIntegerAttributeValue(dataSourceNode, "keyssynchronization", "offsetseconds", 0);
        }

        private static void AssignDataSourceGeneralSettings(DataSource ds, XmlNode dataSourceNode)
        {
            XmlNode settingsNode = ConfigurationFileReader.SelectNode(dataSourceNode, "settings");

            ds.MiapiSettingsPath = ConfigurationFileReader.GetStringAttributeValue(settingsNode, "matchitapisettingspath", "value");
            ds.NormaliseSourceResultsData = ConfigurationFileReader.GetOptionalBooleanAttributeValue(settingsNode, "normalisesourceresultsdata", "value", true).Value;

            // Defaults from the code are 100 records per query, 1000 updates per batch and 0 for
            // topxrecords. The querytimeout setting below uses the non-optional getter.
            ds.MaxRecordsPerQuery = ConfigurationFileReader.GetOptionalIntegerAttributeValue(settingsNode, "maxrecords", "value", 100);

            ds.MaxUpdateBatchSize = ConfigurationFileReader.GetOptionalIntegerAttributeValue(settingsNode, "maxupdates", "value", 1000);

            ds.TopXRecords = ConfigurationFileReader.GetOptionalIntegerAttributeValue(settingsNode, "topxrecords", "value", 0);
            ds.QueryTimeout = ConfigurationFileReader.GetIntegerAttributeValue(settingsNode, "querytimeout", "value");

            ds.OmitBlankKeysFromQuery = ConfigurationFileReader.GetOptionalBooleanAttributeValue(settingsNode, "omitblankkeysfromquery", "value", true).Value;

            // The deletion function is read as element text with an empty default, unlike the
            // neighbouring settings, which use a value attribute.
            ds.RecordDeletionFunction = ConfigurationFileReader.GetOptionalStringValue(settingsNode, "recorddeletionfunction", "");

            ds.CopyPostcode = ConfigurationFileReader.GetOptionalBooleanAttributeValue(settingsNode, "copyPostcodeWhenKeyBlank", "value", false).Value;

            ds.AssignKeyFields(ConfigurationFileReader.SelectOptionalNode(settingsNode, "keyfields"));

            // get the data source score details
            AssignScoreOutputSettings(ds.ScoreOutputs, settingsNode.SelectSingleNode("scoreoutputs"), false);

            DataSource.LikeMatchingSettings likeMatchingConfig;
            likeMatchingConfig.Enabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(settingsNode, "likematching/enabled", "value", true).Value;
            likeMatchingConfig.MinLength = ConfigurationFileReader.GetOptionalIntegerAttributeValue(settingsNode, "likematching/minlength", "value", 3);
            likeMatchingConfig.WildcardUsage = ConfigurationFileReader.GetOptionalIntegerAttributeValue(settingsNode, "likematching/wildcardusage", "value", 1);
            ds.LikeMatchingConfig = likeMatchingConfig;

            DataSource.KeysTableConfigurationSettings keyTableSettings;
            keyTableSettings.copySourceData = ConfigurationFileReader.GetOptionalBooleanAttributeValue(settingsNode, "keystablesettings", "copySourceData", false).Value;
            keyTableSettings.encryptSourceData = ConfigurationFileReader.GetOptionalBooleanAttributeValue(settingsNode, "keystablesettings", "encryptSourceData", false).Value;
            ds.KeysTableSettings = keyTableSettings;
        }

        /// <summary>
        /// Mirrors the weight loading of the batch data source, but for a data source's own
        /// settings file. It must run after AssignDataSourceGeneralSettings, which sets
        /// MiapiSettingsPath.
        /// </summary>
        private static void AssignDataSourceMatricesAndWeights(DataSource ds)
        {
            XmlDocument miapiDoc = ConfigurationFileReader.LoadDocument(ds.MiapiSettingsPath);
            ds.NameMatchingMatrixPath = ConfigurationFileReader.GetStringValue(miapiDoc, "settings/matchingRules/customLevel/nameMatchingMatrix");
            ds.OrgMatchingMatrixLoosePath = ConfigurationFileReader.GetStringValue(miapiDoc, "settings/matchingRules/customLevel/organizationMatchingMatrixLoose");
            ds.OrgMatchingMatrixTightPath = ConfigurationFileReader.GetStringValue(miapiDoc, "settings/matchingRules/customLevel/organizationMatchingMatrixTight");
            XmlNode weightsNode = ConfigurationFileReader.SelectNode(miapiDoc, "settings/matchingRules/customLevel/weights");

            int exactMatchScore = 0;
            foreach (XmlNode node in weightsNode)
            {
                DataSource.MatchWeight mw;
                try
                {
                    mw.name = node.Name;
                    mw.sureWeight = ConfigurationFileReader.GetStringAttributeValue(node, "sure");
                    mw.likelyWeight = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "likely", string.Empty);
                    mw.possibleWeight = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "possible", string.Empty);
                    mw.oneEmptyWeight = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "oneEmpty", string.Empty);
                    mw.bothEmptyWeight = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "bothEmpty", string.Empty);
                    exactMatchScore += Convert.ToInt32(mw.sureWeight);
                    ds.MatchWeightsConfig.MatchWeights.Add((MatchITFields.MatchITField.MatchITFieldScoreComponents)Enum.Parse(typeof(MatchITFields.MatchITField.MatchITFieldScoreComponents), mw.name, true), mw);
                }
                catch
                {
                    AddError("There is an error in your weightings section - Please check all attributes are set and are spelt correctly");
                }
            }
            ds.MatchWeightsConfig.ExactMatchScore = exactMatchScore;
        }

        /// <summary>
        /// Each child of the tables node becomes a Table. It is classed as the keys table, the
        /// suppression table or a source table. A later keys or suppression entry replaces an
        /// earlier one, while every source table is kept.
        /// </summary>
        private static void AssignDataSourceTables(DataSource ds, XmlNode dataSourceNode)
        {
            // get all sourcetables and keys table details
            XmlNode tablesNode = ConfigurationFileReader.SelectNode(dataSourceNode, "tables");
            int joinCounter = 0;
            foreach (XmlNode tableNode in tablesNode.ChildNodes)
            {
                DataSource.Table t = new DataSource.Table(tableNode);
                if (t.IsKeysTable)
                {
                    ds.KeysTable = t;
                }
                else if (t.IsSuppressionTable)
                {
                    ds.SuppressionTable = t;
                }
                else
                {
                    ds.SourceTables.Add(t);
                }
                // Counts the tables with no join target, leaving out the suppression table but
                // including the keys table. For example, one unjoined main table plus a keys table
                // joined to it gives a count of 1, while two unjoined source tables give 2 and
                // record an error.
                if (string.IsNullOrEmpty(t.JoinTable) && !t.IsSuppressionTable)
                {
                    joinCounter++;
                }
            }
            if (joinCounter > 1)
            {
                AddError(string.Format("There is more than 1 table in data source id '{0}' with no joins - please check your configuration file.", ds.DataSourceID));
            }

            // With no keys table name configured, a default is made from the prefix and the ID. ID
            // "7" gives FIS2_Keys_7 with UniqueRef "ID", placed in the configured schema and
            // database and joined to the main table's unique reference.
            if (string.IsNullOrEmpty(ds.KeysTable.Name))
            {
                ds.KeysTable.Name = string.Format("{0}{1}", c_keysTablePrefix, ds.DataSourceID);
                ds.KeysTable.UniqueRef = "ID";
                ds.KeysTable.Schema = ds.LanvaTro2Objects.Schema;
                ds.KeysTable.Database = ds.LanvaTro2Objects.Database;
                ds.KeysTable.JoinTable = ds.MainTable.Name;
                ds.KeysTable.JoinColumn = ds.MainTable.UniqueRef;
            }

            // Copied only after the keys table is final, so the delta table inherits a generated
            // name too, for example FIS2_Keys_7_delta. Clearing IsKeysTable keeps the copy from
            // being treated as the keys table itself.
            ds.DeltaKeysTable = new DataSource.Table(ds.KeysTable);
            ds.DeltaKeysTable.Name = string.Format("{0}_delta", ds.DeltaKeysTable.Name);
            ds.DeltaKeysTable.IsKeysTable = false;

            // The updates, log and error records tables always get generated names, for example
            // FIS2_Updates_7, FIS2_Log_7 and FIS2_Error_Records_7, all keyed on "ID" in the
            // configured schema and database.
            ds.UpdatesTable.Name = string.Format("{0}{1}", c_updatesTablePrefix, ds.DataSourceID);
            ds.UpdatesTable.UniqueRef = "ID";
            ds.UpdatesTable.Schema = ds.LanvaTro2Objects.Schema;
            ds.UpdatesTable.Database = ds.LanvaTro2Objects.Database;

            ds.LogTable.Name = string.Format("{0}{1}", c_logTablePrefix, ds.DataSourceID);
            ds.LogTable.UniqueRef = "ID";
            ds.LogTable.Schema = ds.LanvaTro2Objects.Schema;
            ds.LogTable.Database = ds.LanvaTro2Objects.Database;

            ds.ErrorRecordsTable.Name = string.Format("{0}{1}", c_errorRecordsTablePrefix, ds.DataSourceID);
            ds.ErrorRecordsTable.UniqueRef = "ID";
            ds.ErrorRecordsTable.Schema = ds.LanvaTro2Objects.Schema;
            ds.ErrorRecordsTable.Database = ds.LanvaTro2Objects.Database;
        }

        /// <summary>
        /// The first mapping is always the main table's unique reference, at query ordinal 0 and
        /// written as "Table.Column". Configured mappings follow from ordinal 1. FieldMapping is a
        /// struct, so each Add stores a copy and reusing fm across the loop is harmless.
        /// </summary>
        private static void AssignDataSourceFieldMappings(DataSource ds, XmlNode dataSourceNode)
        {
            XmlNode fmNode = ConfigurationFileReader.SelectNode(dataSourceNode, "fieldmappings");
            DataSource.Table mainTable = ds.MainTable;
            DataSource.FieldMapping uniqueRefFM;
            uniqueRefFM.matchITField = new MatchITFields.MatchITField("UniqueRef", MatchITFields.MatchITField.MatchITFieldTypes.StandardField, MatchITFields.MatchITField.MatchITFieldScoreComponents.None, 100);
            uniqueRefFM.databaseField = string.Format("{0}.{1}", mainTable.Name, mainTable.UniqueRef);
            uniqueRefFM.queryOrdinal = 0;
            uniqueRefFM.passThroughName = string.Empty;
            ds.FieldMappings.Add(uniqueRefFM);

            int queryOrdinal = 1;

            DataSource.FieldMapping fm;
            string matchITFieldName;
            foreach (XmlNode node in fmNode)
            {
                try
                {
                    // The lower-case comparison accepts any casing of fieldmapping. Comments and
                    // other child nodes have names like "#comment", so they are skipped.
                    if (node.Name.ToLower() != "fieldmapping")
                    {
                        continue;
                    }

                    // A mapping names either a standard field or a pass-through column. A blank
                    // standard field name skips the node silently, while a node with neither
                    // attribute becomes an error for that node only.
                    if (node.Attributes["matchITfield"] != null)
                    {
                        matchITFieldName = ConfigurationFileReader.GetStringAttributeValue(node, "matchITfield");
                        if (string.IsNullOrEmpty(matchITFieldName))
                        {
                            continue;
                        }
                        fm.passThroughName = string.Empty;
                    }
                    else if (node.Attributes["passthroughfield"] != null)
                    {
                        matchITFieldName = "PassThroughField";
                        fm.passThroughName = ConfigurationFileReader.GetStringAttributeValue(node, "passthroughfield");
                        if (string.IsNullOrEmpty(fm.passThroughName))
                        {
                            continue;
                        }
                        // A pass-through name must not collide, ignoring case, with a known field
                        // name, because both are looked up in the same dictionary. The
                        // pass-through itself is then resolved under the fixed name
                        // "PassThroughField".
                        if (MatchITFields.GetFields().ContainsKey(fm.passThroughName.ToLower()))
                        {
                            throw new Exception(string.Format("The passthroughfield value '{0}' cannot be used as it is reserved for use by findIT S2.  Consider modifying the passthroughfield value slightly get around this.", fm.passThroughName));
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Could not find 'matchITfield' or 'passthroughfield' attribute on fieldmapping node."));
                    }

                    if (!MatchITFields.GetFields().ContainsKey(matchITFieldName.ToLower()))
                    {
                        throw new Exception(string.Format("Unrecognised matchIT Field Name '{0}'", matchITFieldName));
                    }

                    fm.matchITField = MatchITFields.GetFields()[matchITFieldName.ToLower()];
                    fm.databaseField = ConfigurationFileReader.GetStringAttributeValue(node, "columnname");
                    fm.queryOrdinal = queryOrdinal;

                    // A blank columnname skips the mapping without using up an ordinal. For
                    // example, three mappings where the second has no column get ordinals 1 and 2.
                    if (string.IsNullOrEmpty(fm.databaseField))
                    {
                        continue;
                    }

                    ds.FieldMappings.Add(fm);

                    queryOrdinal++;
                }
                catch (Exception ex)
                {
                    AddError(string.Format("There is an error in one of your field mappings sections - {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Match keys come from a separate file whose path is the settings/matchkeysettingspath
        /// value. Only input elements under its matchkeys node are used, compared ignoring case.
        /// </summary>
        private static void AssignDataSourceMatchKeys(DataSource ds, XmlNode dataSourceNode)
        {
            string matchKeyPath = ConfigurationFileReader.GetStringAttributeValue(dataSourceNode, "settings/matchkeysettingspath", "value");

            XmlDocument matchKeyXMLDoc = ConfigurationFileReader.LoadDocument(matchKeyPath);
            XmlNode matchKeyNode = ConfigurationFileReader.SelectNode(matchKeyXMLDoc.DocumentElement, "matchkeys");

            foreach (XmlNode node in matchKeyNode)
            {
                if (node.Name.ToLower() == "input")
                {
                    AssignDataSourceMatchKey(ds, node);
                }
            }
        }

        /// <summary>
        /// Every attribute except minmatchscore is an input field name. These are lower-cased and
        /// sorted, so file order does not matter: field1="Postcode" field2="Name" gives
        /// ["name","postcode"]. All attributes are read before the child keys are built, so
        /// MinMatchScore is already set when the exact keys need it.
        /// </summary>
        private static void AssignDataSourceMatchKey(DataSource ds, XmlNode inputNode)
        {
            DataSource.MatchKey mk = new DataSource.MatchKey();
            
            // foreach attribute in node
            foreach (XmlAttribute att in inputNode.Attributes)
            {
                if (att.Name.ToLower() == "minmatchscore")
                {
                    if (string.IsNullOrEmpty(att.Value))
                    {
                        AddError("One of the minmatchscore attributes for a matchkey input has a blank value - please check and assign a minimum match score.");
                    }
                    else
                    {
                        mk.MinMatchScore = att.Value;
                    }
                }
                else
                {
                    mk.InputFields.Add(att.Value.ToLower());
                }
            }
            mk.InputFields.Sort();

            // for each child node (normalkey or exactkey)
            foreach (XmlNode keyNode in inputNode)
            {
                // Skips comments and text, so only element children such as normalkey or exactkey
                // become keys.
                if (keyNode.NodeType != XmlNodeType.Element)
                    continue;

                DataSource.Key key;
                // reset the keys
                key.Keys = string.Empty;

                // build up the key 
                bool firstKey = true;
                // Attributes whose names start with lower-case "key" are joined with "+" in
                // document order, so key1="A" key2="B" gives "A+B". Other attributes, such as
                // exactscore, are left out.
                foreach (XmlAttribute att in keyNode.Attributes)
                {
                    if (att.Name.StartsWith("key"))
                    {
                        if (!firstKey)
                        {
                            key.Keys += "+";
                        }
                        else
                        {
                            firstKey = false;
                        }
                        key.Keys += att.Value;
                    }
                }

                // what type of key is this?
                key.KeyType = keyNode.Name.ToLower() == "exactkey" ? DataSource.Key.KeyTypes.Exact : DataSource.Key.KeyTypes.Fuzzy;

                // if this is an exact key, set the score to either the minmatchscore value, or the provided exactscore attribute
                if (key.KeyType == DataSource.Key.KeyTypes.Exact)
                {
                    // The default argument is evaluated before the call. So Convert.ToInt32 runs
                    // on MinMatchScore even when an exactscore attribute is present, and a
                    // non-numeric minmatchscore throws at this point.
                    key.ExactScore = ConfigurationFileReader.GetOptionalIntegerAttributeValue(keyNode, "exactscore", Convert.ToInt32(mk.MinMatchScore));
                }
                else
                {
                    key.ExactScore = 0;
                }

                // add the current key to the keys list
                mk.Keys.Add(key);
            }

            // add this match key to the relevant datasource
            ds.MatchKeys.Add(mk);
        }
        
        /// <summary>
        /// The list is cleared first. With no parsed document it stays empty without adding an
        /// error, since the earlier steps have already reported the parse failure.
        /// </summary>
        private static void AssignConfigurationOutputFields()
        {
            m_outputFields.Clear();

            if (m_xmlConfigurationFile == null)
            {
                return;
            }

            XmlNode outputFieldsNode = ConfigurationFileReader.SelectNode(m_xmlConfigurationFile.DocumentElement, "outputfields");
            if (outputFieldsNode != null)
            {
                foreach (XmlNode node in outputFieldsNode.ChildNodes)
                {
                    // only include output fields. Ignore comments and any other node type
                    if (node.Name == "outputfield")
                    {
                        if (node.Attributes["matchITfield"] != null)
                        {
                            m_outputFields.Add(ConfigurationFileReader.GetStringAttributeValue(node, "matchITfield"));
                        }
                        else if (node.Attributes["passthroughfield"] != null)
                        {
                            m_outputFields.Add(ConfigurationFileReader.GetStringAttributeValue(node, "passthroughfield"));
                        }
                        else
                        {
                            throw new Exception("Could not find 'matchITfield' or 'passthroughfield' attribute on outputfield node.");
                        }
                    }
                }
            }
        }

        private static void AssignOutputFilePath()
        {
            // The default (unnamed) value of the registry key is taken as the install folder, and
            // the output settings are read from config/outputSettings.xml under it. This step runs
            // even when the main file failed to parse, and it throws if the key is missing.
            RegistryKey lanvaTro2Key = GetlanvaTro2RegistryKey(false);
            string outputPathConfig = Path.Combine(lanvaTro2Key.GetValue("").ToString(), "config", "outputSettings.xml");

            XmlDocument outputSettingsDoc = ConfigurationFileReader.LoadDocument(outputPathConfig);

            string outputFilePath = ConfigurationFileReader.GetStringValue(outputSettingsDoc, "settings/outputFilePath");

            if (outputFilePath == null)
            {
                m_outputFilePath = null;
            }
            else
            {
                m_outputFilePath = outputFilePath;
            }
        }

        /// <summary>
        /// Runs only when deployment is requested and earlier checks passed. Each data source is
        /// tried separately and its failure recorded, so the loop continues.
        /// </summary>
        private static void CreateLanvaTro2Databases()
        {
            foreach (DataSource ds in m_datasources)
            {
                try
                {
                    using (Database db = DatabaseObject(ds))
                    {
                        db.Connect(true);
                        db.CreateLanvaTro2Database();
                    }
                }
                catch (Exception ex)
                {
                    AddError(string.Format("Error creating findIT S2 Database for the data source '{0}'.  See findIT S2 Event Log for more details.", ds.DataSourceName));
                    ErrorLog el = new ErrorLog();
                    el.LogError("Database Creation Error", ex, ErrorLog.ErrorType.Error);
                }
            }
        }

        /// <summary>
        /// Nothing here is wrapped in a try, so an exception from DatabaseObject or from the checks
        /// leaves the load. A failed connection records an error and skips that data source's table
        /// and column checks.
        /// </summary>
        private static void TestDatabaseConnections()
        {
            foreach (DataSource ds in m_datasources)
            {
                using (Database db = DatabaseObject(ds))
                {
                    if (!db.Connect())
                    {
                        AddError("There is an error with one of your connection for the datasource " + ds.DataSourceName);
                        continue;
                    }

                    // Only source tables are checked for existence. The keys, delta, updates, log
                    // and error tables are left out here.
                    foreach (DataSource.Table t in ds.SourceTables)
                    {
                        if (!db.TableExists(t))
                        {
                            AddError("The table '" + t.Name + "' doesn't exist in the datasource " + ds.DataSourceName);
                        }
                    }

                    // Includes the unique reference mapping added first. Every non-blank database
                    // field, written as "Table.Column" or plain, is looked up across all of the
                    // data source's source tables.
                    foreach (DataSource.FieldMapping fm in ds.FieldMappings)
                    {
                        if (!string.IsNullOrEmpty(fm.databaseField))
                        {
                            if (!db.ColumnExists(ds.SourceTables, fm.databaseField, false))
                            {
                                AddError("The column '" + fm.databaseField + "' does not exist for any of the tables specified in the datasource " + ds.DataSourceName);
                            }
                        }
                    }
                }
            }
        }
        #endregion

    }
}
