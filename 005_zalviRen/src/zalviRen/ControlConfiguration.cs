/*
 * Reads an XML configuration file into typed settings: keyboard shortcuts, new-entry options,
 * module switches, addressing service credentials, and keyed collections of unique, input, output
 * and results-grid field definitions. The constructor runs the whole load at once, so an instance
 * is fully populated, or marked as failed, as soon as it exists. LoadConfiguration walks the
 * document in a fixed order and hands each child node to a per-kind loader that builds a struct or
 * class and adds it to a dictionary or list. The nested types hold the parsed values, and some of
 * them parse their own subtree. Errors are caught and reported through ConfigurationStatus and
 * ErrorMessage rather than thrown to the caller.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;

using lanvaTro2Service;


namespace zalviRen
{
	public class ControlConfiguration
	{
		
		// Private members
		private bool m_configurationStatus;
		/// <summary>
		/// Kept only so LoadConfiguration can read it after the constructor has stored it.
		/// </summary>
		private string m_configurationFilePath;
		/// <summary>
		/// Stays null if loading fails before the newentrysettings step, for example when the
		/// document itself cannot be loaded.
		/// </summary>
		private NewEntrySettingsConfiguration m_newEntrySettings;
		/// <summary>
		/// AltKeys is a struct, so LoadConfiguration can assign its members in place on this field.
		/// The ControlAltKeys property hands callers a copy, and changing that copy leaves this
		/// field untouched.
		/// </summary>
		private AltKeys m_controlAltKeys;
		/// <summary>
		/// Stays empty on success. It is set only by the outer catch in LoadConfiguration.
		/// </summary>
		private string m_errorMessage = string.Empty;
		private ModulesConfiguration m_modules = new ModulesConfiguration();
		/// <summary>
		/// Holds only the unique fields whose enabled attribute is true, keyed by their name
		/// attribute.
		/// </summary>
		private Dictionary<string,UniqueField> m_uniqueFields = new Dictionary<string,UniqueField>();
		/// <summary>
		/// Dictionary.Add throws on a repeated name. Every Add into these collections runs inside
		/// LoadConfiguration's try, so a duplicate name fails the whole configuration.
		/// </summary>
		private Dictionary<string,InputField> m_contactInputFields = new Dictionary<string, InputField>();
		private Dictionary<string,InputField> m_addressInputFields = new Dictionary<string, InputField>();
		private Dictionary<string,OutputField> m_outputFields = new Dictionary<string, OutputField>();
		/// <summary>
		/// Holds only grids whose Enabled flag is true, in the order their nodes appear in the
		/// document.
		/// </summary>
		private List<ResultsGridConfiguration> m_resultsGrids = new List<ResultsGridConfiguration>();


		// Public properties
		public bool ConfigurationStatus { get { return m_configurationStatus; } }
		/// <summary>
		/// Read this when ConfigurationStatus is false. It then holds the message of the exception
		/// that stopped the load.
		/// </summary>
		public string ErrorMessage { get { return m_errorMessage; } }
		public NewEntrySettingsConfiguration NewEntrySettings { get { return m_newEntrySettings; } }
		public AltKeys ControlAltKeys { get { return m_controlAltKeys; } }
		public ModulesConfiguration Modules { get { return m_modules; } }
		/// <summary>
		/// These properties return the live collections rather than copies, so anything a caller
		/// adds or removes changes what every other holder of this instance sees.
		/// </summary>
		public Dictionary<string, UniqueField> UniqueFields { get { return m_uniqueFields; } }
		public Dictionary<string, InputField> ContactInputFields { get { return m_contactInputFields; } }
		public Dictionary<string, InputField> AddressInputFields { get { return m_addressInputFields; } }
		public List<ResultsGridConfiguration> ResultsGrids { get { return m_resultsGrids; } }
		public Dictionary<string, OutputField> OutputFields { get { return m_outputFields; } }

		
		// Construction
		public ControlConfiguration(string configurationFilePath)
		{
			// LoadConfiguration catches its own exceptions, so construction completes even with a
			// bad file. Callers must check ConfigurationStatus before using the other properties.
			m_configurationFilePath = configurationFilePath;
			LoadConfiguration();
		}


		// Implementation
		private void LoadConfiguration()
		{
			// Everything below runs inside one try. The first exception outside the two addressing
			// blocks skips every later step and leaves the collections partly filled with whatever
			// was loaded before it. The steps are ordered: the module flags are set before the
			// input fields are loaded, because the input loaders read them.
			try
			{
				// Get the configuration document
				XmlDocument configurationFile = ConfigurationFileReader.LoadDocument(m_configurationFilePath);


				// Load the new entry settings node
				XmlNode newEntrySettingsNode = ConfigurationFileReader.SelectOptionalNode(configurationFile.DocumentElement, "newentrysettings");
				m_newEntrySettings = new NewEntrySettingsConfiguration(newEntrySettingsNode);


				// Get the control keyboard shortcuts
				m_controlAltKeys.SearchButton = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/search", "value", string.Empty);
				// Each shortcut is read from the value attribute of a child of buttonshortcuts. A
				// missing node or attribute falls back to an empty string, so after a successful
				// pass none of the AltKeys members is null.
				m_controlAltKeys.DeleteButton = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/delete", "value", string.Empty);
				m_controlAltKeys.OutputButton = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/output", "value", string.Empty);
				m_controlAltKeys.ResetButton = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/reset", "value", string.Empty);
				m_controlAltKeys.AddNewButton = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/addnew", "value", string.Empty);
				m_controlAltKeys.AddressLookupButton = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/addresslookup", "value", string.Empty);
				m_controlAltKeys.AddContactAction = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/addcontactaction", "value", string.Empty);
				m_controlAltKeys.AddAccountAction = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/addaccountaction", "value", string.Empty);
				m_controlAltKeys.AddLeadAction = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/addleadaction", "value", string.Empty);
				m_controlAltKeys.AddNewConfirmButton = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/addnewconfirm", "value", string.Empty);
				m_controlAltKeys.AddNewCancelButton = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "buttonshortcuts/addnewcancel", "value", string.Empty);


				// Establish which addressing service application is configured
				string addressingServiceNodeName = (ConfigurationFileReader.SelectOptionalNode(configurationFile.DocumentElement, "modules/addressing") != null) ? "addressing" : "usaddressing";


				// Determine the modules configuration for the installation 
				m_modules.LiveMatchingEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(configurationFile.DocumentElement, "modules/matching", "enabled", false).Value &&
												ConfigurationFileReader.GetOptionalBooleanAttributeValue(configurationFile.DocumentElement, "modules/matching", "interactive", false).Value;
				// Both flags need enabled and interactive to be true, and each defaults to false.
				// Example: enabled="true" interactive="false" gives false. The node checked here
				// is modules/addressing when that element exists, and modules/usaddressing
				// otherwise.
				m_modules.LiveUSAddressingEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(configurationFile.DocumentElement, string.Format("modules/{0}", addressingServiceNodeName), "enabled", false).Value &&
													ConfigurationFileReader.GetOptionalBooleanAttributeValue(configurationFile.DocumentElement, string.Format("modules/{0}", addressingServiceNodeName), "interactive", false).Value;
				// One instance decrypts the account and client values for both the UK and ROW
				// services below.
				Encryptor encryptor = new Encryptor();


				// Determine the UK addressing configuration for the installation
				try
				{
					// IsEnabled is assigned first. If a later read in this block throws, the catch
					// sets it back to false, but any values already assigned, such as
					// IsAjaxEnabled or DataSet, keep what they were given.
					m_modules.UKAddressingServiceConfiguration.IsEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(configurationFile.DocumentElement, "modules/ukaddressing", "enabled", false).Value;
					m_modules.UKAddressingServiceConfiguration.IsAjaxEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(configurationFile.DocumentElement, "modules/ukaddressing", "ajaxenabled", false).Value;
					m_modules.UKAddressingServiceConfiguration.ServiceCredentials.DataSet = ConfigurationFileReader.GetStringAttributeValue(configurationFile.DocumentElement, "modules/ukaddressing/credentials", "dataset");
					m_modules.UKAddressingServiceConfiguration.ServiceCredentials.IPAddress = ConfigurationFileReader.GetStringAttributeValue(configurationFile.DocumentElement, "modules/ukaddressing/credentials", "ipaddress");

					// Account and client are optional here and are decrypted only when non-empty.
					// When they are absent, the Credentials properties keep their initial null.
					string encryptedAccount = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "modules/ukaddressing/credentials", "account", "");
					if (!String.IsNullOrEmpty(encryptedAccount))
						m_modules.UKAddressingServiceConfiguration.ServiceCredentials.Account = encryptor.Decrypt(encryptedAccount);

					string encryptedClient = ConfigurationFileReader.GetOptionalStringAttributeValue(configurationFile.DocumentElement, "modules/ukaddressing/credentials", "client", "");
					if (!String.IsNullOrEmpty(encryptedClient))
						m_modules.UKAddressingServiceConfiguration.ServiceCredentials.Client = encryptor.Decrypt(encryptedClient);

				}
				catch (Exception ex)
				{
					// Any failure in this block only disables the UK service and writes to trace
					// output. It never fails the overall configuration.
					m_modules.UKAddressingServiceConfiguration.IsEnabled = false;
					System.Diagnostics.Trace.WriteLine(string.Format("Error reading UK Addressing Configuration values - {0}", ex.Message));
				}


				// Determine the ROW addressing configuration for the installation
				try
				{
					// This block mirrors the UK one, but account and client are read with the
					// non-optional GetStringAttributeValue. Any exception it raises only turns ROW
					// addressing off.
					m_modules.ROWAddressingServiceConfiguration.IsEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(configurationFile.DocumentElement, "modules/rowaddressing", "enabled", false).Value;
					m_modules.ROWAddressingServiceConfiguration.IsAjaxEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(configurationFile.DocumentElement, "modules/rowaddressing", "ajaxenabled", false).Value;
					m_modules.ROWAddressingServiceConfiguration.ServiceCredentials.DataSet = ConfigurationFileReader.GetStringAttributeValue(configurationFile.DocumentElement, "modules/rowaddressing/credentials", "dataset");
					m_modules.ROWAddressingServiceConfiguration.ServiceCredentials.IPAddress = ConfigurationFileReader.GetStringAttributeValue(configurationFile.DocumentElement, "modules/rowaddressing/credentials", "ipaddress");

					// The empty check still guards Decrypt, so an empty attribute leaves Account
					// unset instead of being decrypted.
					string encryptedAccount = ConfigurationFileReader.GetStringAttributeValue(configurationFile.DocumentElement, "modules/rowaddressing/credentials", "account");
					if (!String.IsNullOrEmpty(encryptedAccount))
						m_modules.ROWAddressingServiceConfiguration.ServiceCredentials.Account = encryptor.Decrypt(encryptedAccount);

					string encryptedClient = ConfigurationFileReader.GetStringAttributeValue(configurationFile.DocumentElement, "modules/rowaddressing/credentials", "client");
					if (!String.IsNullOrEmpty(encryptedClient))
						m_modules.ROWAddressingServiceConfiguration.ServiceCredentials.Client = encryptor.Decrypt(encryptedClient);

				}
				catch (Exception ex)
				{
					m_modules.ROWAddressingServiceConfiguration.IsEnabled = false;
					System.Diagnostics.Trace.WriteLine(string.Format("Error reading ROW Addressing Configuration values - {0}", ex.Message));
				}


				// Load the unique field definitions
				XmlNode uniqueFieldsNode = ConfigurationFileReader.SelectOptionalNode(configurationFile.DocumentElement, "uniquefields");
				// The uniquefields element is optional. Without it, UniqueFields stays empty.
				if (uniqueFieldsNode != null)
				{
					foreach (XmlNode uniqueFieldNode in uniqueFieldsNode.ChildNodes)
					{
						LoadUniqueField(uniqueFieldNode);
					}
				}


				// Load the input field definitions
				XmlNode contactInputFieldsNode = ConfigurationFileReader.SelectNode(configurationFile.DocumentElement, "contactinputfields");
				// Enumerating an XmlNode visits its child nodes, comments included.
				// LoadContactInputField skips any node not named inputfield. The
				// contactinputfields, addressinputfields and outputfields sections are read with
				// SelectNode rather than SelectOptionalNode.
				foreach (XmlNode contactInputFieldNode in contactInputFieldsNode)
				{
					LoadContactInputField(contactInputFieldNode);
				}

				XmlNode addressInputFieldsNode = ConfigurationFileReader.SelectNode(configurationFile.DocumentElement, "addressinputfields");
				// LiveMatchingEnabled and LiveUSAddressingEnabled were set above.
				// LoadAddressInputField combines them with each field's interactive attribute.
				foreach (XmlNode addressInputFieldNode in addressInputFieldsNode)
				{
					LoadAddressInputField(addressInputFieldNode);
				}


				// Load the results grids configurations
				XmlNodeList resultsGridNodes = ConfigurationFileReader.SelectNodes(configurationFile, "/config/results/resultsgrid");
				// This path is absolute from the document rather than relative to DocumentElement,
				// so grids are found only under a root named config. Each grid is fully parsed
				// before Enabled is checked, so an exception in a disabled grid still fails the
				// whole load.
				foreach (XmlNode resultsGridNode in resultsGridNodes)
				{
					ResultsGridConfiguration resultsGrid = new ResultsGridConfiguration();
					resultsGrid.Load(resultsGridNode);
					if (resultsGrid.Enabled)
						m_resultsGrids.Add(resultsGrid);
				}

				
				// Load the output field definitions
				XmlNode outputFieldsNode = ConfigurationFileReader.SelectNode(configurationFile.DocumentElement, "outputfields");
				// Output fields are read last. The status becomes true only if this loop finishes
				// too.
				foreach (XmlNode outputFieldNode in outputFieldsNode)
				{
					LoadOutputField(outputFieldNode);
				}

		
				// Build succeeded
				m_configurationStatus = true;

			}
			catch (Exception ex)
			{
				// Build failed - find ITS! can not be run in this installation
				m_configurationStatus = false;
				// The wrapped message carries only ex.Message, not the stack trace or any inner
				// exception.
				m_errorMessage = string.Format("There is an error with the control configuration : {0} - Please refer this error to your administrator.", ex.Message);			
			}
		}

		/// <summary>
		/// The node name is compared case-insensitively, but the ds child name is compared exactly.
		/// Nodes with other names are skipped without error.
		/// </summary>
		private void LoadUniqueField(XmlNode uniqueFieldNode)
		{
			// Confirm that this is a unique field definition node
			if (uniqueFieldNode.Name.ToLower() != "uniquefield")
				return;


			// Load the unique field configuration only if it is enabled
			bool uniqueFieldEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(uniqueFieldNode, "enabled", false);
			// A disabled unique field is dropped completely. It is not stored with isEnabled
			// false, so every stored entry has isEnabled true.
			if (uniqueFieldEnabled)
			{
				UniqueField uniqueField;
				uniqueField.isEnabled = true;
				uniqueField.name = ConfigurationFileReader.GetStringAttributeValue(uniqueFieldNode, "name");
				uniqueField.label = ConfigurationFileReader.GetStringAttributeValue(uniqueFieldNode, "label");
				uniqueField.datasources = new Dictionary<string, string>();

				// Each ds child adds an entry keyed by its id whose value joins table and column
				// with a slash. Example: table="Contacts" column="Email" gives "Contacts/Email". A
				// repeated id makes Add throw.
				foreach (XmlNode uniqueFieldDataSourceNode in uniqueFieldNode.ChildNodes)
				{
					// Comment nodes are skipped explicitly here. The name check below would also
					// reject them, because a comment node's name is #comment.
					if (uniqueFieldDataSourceNode.NodeType == XmlNodeType.Comment)
						continue;

					// Confirm that this is a data source node
					if (uniqueFieldDataSourceNode.Name != "ds")
						continue;

					// Derive the unique field data source definition
					string datasourceId = ConfigurationFileReader.GetStringAttributeValue(uniqueFieldDataSourceNode, "id");
					string datasource = string.Format("{0}/{1}", ConfigurationFileReader.GetStringAttributeValue(uniqueFieldDataSourceNode, "table"), ConfigurationFileReader.GetStringAttributeValue(uniqueFieldDataSourceNode, "column"));

					uniqueField.datasources.Add(datasourceId, datasource);
				}

				// The struct is copied into the dictionary. The stored copy and the local share
				// the same datasources dictionary instance.
				m_uniqueFields.Add(uniqueField.name, uniqueField);
			}
		}

		/// <summary>
		/// The name match is case-sensitive here, unlike in LoadAddressInputField. Contact fields
		/// never drive live addressing, and they are live-updated only when both their interactive
		/// attribute and module-level live matching are true.
		/// </summary>
		private void LoadContactInputField(XmlNode contactInputFieldNode)
		{
			// Confirm that this is an input field definition node
			if (contactInputFieldNode.Name != "inputfield")
				return;

			TextInputField inputField = new TextInputField();
			inputField.IsAddressInput = false;
			inputField.Name = ConfigurationFileReader.GetStringAttributeValue(contactInputFieldNode, "name");
			inputField.Label = ConfigurationFileReader.GetStringAttributeValue(contactInputFieldNode, "label");
			// An input field without an enabled attribute counts as enabled.
			inputField.IsEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(contactInputFieldNode, "enabled", true);
			inputField.IsLiveUpdateEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(contactInputFieldNode, "interactive", false) && m_modules.LiveMatchingEnabled;
			inputField.IsLiveAddressEnabled = false;
			m_contactInputFields.Add(inputField.Name, inputField);
		}

		private void LoadAddressInputField(XmlNode addressInputFieldNode)
		{
			// The element name selects the kind of field. Names other than the two handled cases
			// are silently ignored.
			switch (addressInputFieldNode.Name.ToLower())
			{
				case "inputfield":

					TextInputField inputField = new TextInputField();
					inputField.IsAddressInput = true;
					inputField.Name = ConfigurationFileReader.GetStringAttributeValue(addressInputFieldNode, "name");
					inputField.Label = ConfigurationFileReader.GetStringAttributeValue(addressInputFieldNode, "label");
					inputField.IsEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(addressInputFieldNode, "enabled", true);
					inputField.IsLiveUpdateEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(addressInputFieldNode, "interactive", false) && m_modules.LiveMatchingEnabled;
					// One interactive attribute drives both live flags. Example:
					// interactive="true" with live matching off and live addressing on gives
					// IsLiveUpdateEnabled false and IsLiveAddressEnabled true.
					inputField.IsLiveAddressEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(addressInputFieldNode, "interactive", false) && m_modules.LiveUSAddressingEnabled;
					m_addressInputFields.Add(inputField.Name, inputField);
					break;

				case "addressingserviceselector":

					AddressingServiceSelectorInputField addressingSelectorInputField = new AddressingServiceSelectorInputField();
					// The selector is keyed by its matchitfield attribute, not by a name
					// attribute, and it has no label. Both live flags are forced off.
					addressingSelectorInputField.Name = ConfigurationFileReader.GetStringAttributeValue(addressInputFieldNode, "matchitfield");
					addressingSelectorInputField.IsEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(addressInputFieldNode, "enabled", true);
					addressingSelectorInputField.IsLiveUpdateEnabled = false;
					addressingSelectorInputField.IsLiveAddressEnabled = false;
					addressingSelectorInputField.DefaultHomeCountry = ConfigurationFileReader.GetStringAttributeValue(addressInputFieldNode, "defaultcountry");
					addressingSelectorInputField.AreDefaultHomeCountryCookiesEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(addressInputFieldNode, "enabledefaultcountrycookie",false);
					addressingSelectorInputField.EnableByDefault = ConfigurationFileReader.GetOptionalBooleanAttributeValue(addressInputFieldNode, "enablebydefault", false);

					m_addressInputFields.Add(addressingSelectorInputField.Name, addressingSelectorInputField);
					break;

			}
		}

		/// <summary>
		/// Output fields are stored whether enabled or not. Consumers must check the enabled flag
		/// themselves.
		/// </summary>
		private void LoadOutputField(XmlNode outputFieldNode)
		{
			// Confirm that this is an output field definition node
			if (outputFieldNode.Name != "outputfield")
				return;


			OutputField outputField;
			outputField.name = ConfigurationFileReader.GetStringAttributeValue(outputFieldNode, "name");
			outputField.type = ConfigurationFileReader.GetStringAttributeValue(outputFieldNode, "type");
			outputField.enabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(outputFieldNode, "enabled", true);
			// The level is kept as a string, defaulting to "0". No numeric parsing happens here.
			outputField.minTransferMatchLevel = ConfigurationFileReader.GetOptionalStringAttributeValue(outputFieldNode, "mintransfermatchlevel", "0");

			m_outputFields.Add(outputField.name, outputField);
		}


		// Structures
		public struct UniqueField
		{
			/// <summary>
			/// A struct holding a reference-type dictionary. Copies of a UniqueField share the same
			/// datasources instance, so adding to one copy's map shows in all of them.
			/// </summary>
			public string name;
			public string label;
			public bool isEnabled;
			public Dictionary<string,string> datasources;
		}

		/// <summary>
		/// One results-grid column. Instances are filled by
		/// ResultsGridConfiguration.LoadResultsGridField and stored by value in GridFields.
		/// </summary>
		public struct ResultsGridField
		{
			public string name;
			public string header;
			public string type;
			public string linkUrl;
			public string linkUrlDataField;
			public int width;
			public bool isEnabled;
		}

		/// <summary>
		/// Filled by LoadOutputField. Unlike unique fields, disabled entries are kept.
		/// </summary>
		public struct OutputField
		{
			public string name;
			public bool enabled;
			public string type;
			public string minTransferMatchLevel;
		}

		/// <summary>
		/// Holds the raw shortcut strings as read from buttonshortcuts. An unconfigured shortcut is
		/// an empty string after a successful load.
		/// </summary>
		public struct AltKeys
		{
			public string SearchButton;
			public string DeleteButton;
			public string OutputButton;
			public string ResetButton;
			public string AddNewButton;
			public string AddressLookupButton;
			public string AddContactAction;
			public string AddAccountAction;
            public string AddLeadAction;
            public string AddNewConfirmButton;
			public string AddNewCancelButton;
		}


		// Classes

		public class InputField
		{
			/// <summary>
			/// The dictionary key for a text field is this name. For a selector it is the
			/// matchitfield attribute value.
			/// </summary>
			public string Name { get; set; }
			public bool IsEnabled { get; set; }
			public bool IsAddressInput { get; set; }
			public bool IsLiveUpdateEnabled { get; set; }
			public bool IsLiveAddressEnabled { get; set; }
		}

		/// <summary>
		/// Used for both contact and address inputs. IsAddressInput tells them apart.
		/// </summary>
		public class TextInputField : InputField
		{
			public string Label { get; set; }
		}

		/// <summary>
		/// Created only from an addressingserviceselector element under addressinputfields.
		/// </summary>
		public class AddressingServiceSelectorInputField : InputField
		{
			public string DefaultHomeCountry { get; set; }
			public bool AreDefaultHomeCountryCookiesEnabled { get; set; }
			public bool EnableByDefault { get; set; }
		}

		/// <summary>
		/// Defaults: disabled, with all three add actions enabled. When the node is missing, or its
		/// enabled attribute is not true, the action flags stay true and ParentAccountDataSourceID
		/// stays null.
		/// </summary>
		public class NewEntrySettingsConfiguration
		{
			private bool m_isEnabled = false;
			private bool m_isAddAsAccountEnabled = true;
			private bool m_isAddAsContactEnabled = true;
			private string m_parentAccountDataSourceID;
			private bool m_isAddAsLeadEnabled = true;


			public bool IsEnabled { get { return m_isEnabled; } }
			public bool IsAddAsAccountEnabled { get { return m_isAddAsAccountEnabled; } }
			public bool IsAddAsContactEnabled { get { return m_isAddAsContactEnabled; } }
			public string ParentAccountDataSourceID { get { return m_parentAccountDataSourceID; } }
			public bool IsAddAsLeadEnabled { get { return m_isAddAsLeadEnabled; } }

			/// <summary>
			/// Leaves every field at its initial default, which matches passing a null node to the
			/// other constructor.
			/// </summary>
			public NewEntrySettingsConfiguration()
			{
			}

			public NewEntrySettingsConfiguration(XmlNode newEntrySettingsNode)
			{
				Initialise(newEntrySettingsNode);
			}

			/// <summary>
			/// Action flags are read only when the section itself is enabled. A missing action
			/// element or attribute leaves that action enabled.
			/// </summary>
			private void Initialise(XmlNode newEntrySettingsNode)
			{
				// Check that the new entry setting node exists
				if (newEntrySettingsNode == null)
					return;


				// Retrieve the new entry settings values
				m_isEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(newEntrySettingsNode, "enabled", false);

				if (m_isEnabled)
				{
					m_isAddAsAccountEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(newEntrySettingsNode, "actions/addasaccount", "enabled", true).Value;
					m_isAddAsContactEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(newEntrySettingsNode, "actions/addascontact", "enabled", true).Value;
					// Once the section is enabled, a missing parentdatasourceid becomes an empty
					// string rather than null.
					m_parentAccountDataSourceID = ConfigurationFileReader.GetOptionalStringAttributeValue(newEntrySettingsNode, "actions/addascontact", "parentdatasourceid", string.Empty);
					m_isAddAsLeadEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(newEntrySettingsNode, "actions/addaslead", "enabled", true).Value;
				}

			}

			private bool IsActionEnabled(XmlNode newEntrySettingsNode, string action)
			{
				bool returnValue = true;
				XmlNode actionConfiguration = ConfigurationFileReader.SelectOptionalNode(newEntrySettingsNode, string.Format("actions/{0}", action));

				if (actionConfiguration != null)
				{
					returnValue = ConfigurationFileReader.GetOptionalBooleanAttributeValue(actionConfiguration, "enabled", true);
				}

				return returnValue;
			}

		}


		/// <summary>
		/// Built and loaded by LoadConfiguration for each resultsgrid node. The caller keeps the
		/// instance only if Enabled turns out true after Load.
		/// </summary>
		public class ResultsGridConfiguration
		{
			// Private members
			private string m_title;
			private string m_tabColor;
			private string m_specificDatasource;
			private Dictionary<string, ResultsGridField> m_gridFields = new Dictionary<string, ResultsGridField>();
			private bool m_enabled;


			// Public properties
			public string TabColor
			{
				get { return m_tabColor; }
			}

			public string SpecificDatasource
			{
				get { return m_specificDatasource; }
			}

			public bool Enabled
			{
				get { return m_enabled; }
			}

			public string Title
			{
				get { return m_title; }
			}

			public Dictionary<string, ResultsGridField> GridFields
			{
				get { return m_gridFields; }
			}


			// Construction
			public ResultsGridConfiguration()
			{
			}


			// Public methods
			public void Load(XmlNode resultsGridNode)
			{
				// Any error, including a duplicate grid field name, is rethrown as a new Exception
				// carrying only the original message. That fails the outer configuration load.
				try
				{
					// Extract the results grid configuration
					m_title = ConfigurationFileReader.GetStringAttributeValue(resultsGridNode, "title");
					m_tabColor = ConfigurationFileReader.GetOptionalStringAttributeValue(resultsGridNode, "tabcolor", string.Empty);
					m_specificDatasource = ConfigurationFileReader.GetOptionalStringAttributeValue(resultsGridNode, "datasource", string.Empty);
				 

					// Extract the results grid columns configuration
					m_enabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(resultsGridNode, "enabled", true);

					// The gridfields child is read with SelectNode. Its children are passed to
					// LoadResultsGridField, which skips anything not named gridfield.
					XmlNode gridFieldsNode = ConfigurationFileReader.SelectNode(resultsGridNode, "gridfields");
					foreach (XmlNode gridFieldNode in gridFieldsNode)
					{
						LoadResultsGridField(gridFieldNode);
					}
				}
				catch (Exception ex)
				{
					throw new Exception(string.Format("An error occurred loading a results grid configuration - {0}", ex.Message));
				}

			}

			/// <summary>
			/// Grid fields are stored whether enabled or not, keyed by name. A repeated name makes
			/// Add throw.
			/// </summary>
			private void LoadResultsGridField(XmlNode resultsGridFieldNode)
			{
				// Confirm that this is a grid field definition node
				if (resultsGridFieldNode.Name != "gridfield")
					return;

				ResultsGridField resultsGridField; 
				resultsGridField.name = ConfigurationFileReader.GetStringAttributeValue(resultsGridFieldNode, "name");
				// Optional attributes get defaults here. The column type falls back to a fixed
				// type name, and the link data field falls back to the field's own name. Example:
				// name="Email" with no linkurldatafield stores "Email".
				resultsGridField.type = ConfigurationFileReader.GetOptionalStringAttributeValue(resultsGridFieldNode, "type", "FIWResultsGridColumn");
				resultsGridField.header = ConfigurationFileReader.GetStringAttributeValue(resultsGridFieldNode, "header");
				// Width uses the integer reader with no fallback value.
				resultsGridField.width = ConfigurationFileReader.GetIntegerAttributeValue(resultsGridFieldNode, "width");
				resultsGridField.isEnabled = ConfigurationFileReader.GetOptionalBooleanAttributeValue(resultsGridFieldNode, "enabled", true);
				resultsGridField.linkUrl = ConfigurationFileReader.GetOptionalStringAttributeValue(resultsGridFieldNode, "linkurl", "javascript:alert('No link specified in configuration');");
				resultsGridField.linkUrlDataField = ConfigurationFileReader.GetOptionalStringAttributeValue(resultsGridFieldNode, "linkurldatafield", resultsGridField.name);

				m_gridFields.Add(resultsGridField.name, resultsGridField);
			}


		}


		/// <summary>
		/// Both live flags default to false until LoadConfiguration sets them.
		/// </summary>
		public class ModulesConfiguration
		{
			public ModulesConfiguration()
			{
				Initialise();
			}

			/// <summary>
			/// Creates both service configurations up front, so LoadConfiguration can assign their
			/// members and credentials without null checks.
			/// </summary>
			private void Initialise()
			{
				
				this.UKAddressingServiceConfiguration = new AddressingServiceConfiguration();
				this.ROWAddressingServiceConfiguration = new AddressingServiceConfiguration();
				
			}
			
			public bool LiveMatchingEnabled { get; set; }
			
			public bool LiveUSAddressingEnabled { get; set; }

			public AddressingServiceConfiguration UKAddressingServiceConfiguration { get; set; }

			public AddressingServiceConfiguration ROWAddressingServiceConfiguration { get; set; }


			/// <summary>
			/// Starts disabled, with AJAX off and an empty Credentials object whose string
			/// properties are null until assigned.
			/// </summary>
			public class AddressingServiceConfiguration
			{
				public AddressingServiceConfiguration()
				{
					Initialise();
				}

				private void Initialise()
				{
					IsEnabled = false;
					IsAjaxEnabled = false;
					ServiceCredentials = new Credentials();
				}



				public bool IsEnabled { get; set; }

				public bool IsAjaxEnabled { get; set; }

				public Credentials ServiceCredentials { get; set; }

				/// <summary>
				/// Account and Client hold decrypted values. LoadConfiguration decrypts them before
				/// storing, and only when the encrypted attribute is non-empty.
				/// </summary>
				public class Credentials
				{
					public string DataSet { get; set; }

					public string IPAddress { get; set; }

					public string Account { get; set; }

					public string Client { get; set; }
				}
			}
		}
	}


}
