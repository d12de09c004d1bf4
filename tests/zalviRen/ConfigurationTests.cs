/*
 * Loads the site's control configuration and address format configuration from temporary files and
 * checks what each parsed object exposes. SampleControlConfiguration returns one XML template with
 * a slot for extra attributes on the rest-of-world credentials element. Tests fill that slot with
 * encrypted account and client values or leave it empty, and they build failing variants by text
 * replacement. LoadControlConfiguration writes the XML to a temporary file, constructs
 * ControlConfiguration from that path and deletes the file afterwards. Loading problems show up
 * through ConfigurationStatus and ErrorMessage, which the tests read after construction.
 */
using System.IO;
using lanvaTro2Service;
using Xunit;
using zalviRen;

namespace Tests.zalviRen
{
    /// <summary>The site's two configuration files, as the page loads them.</summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// The argument is inserted verbatim into the rowaddressing credentials element after
        /// ipaddress; an empty string leaves only dataset and ipaddress.
        /// </summary>
        internal static string SampleControlConfiguration(string rowCredentials)
        {
            // Some elements exist only to be filtered out: the Unused unique field, which has no
            // enabled attribute and is dropped, a disabled input field, and a disabled results
            // grid.
            return @"<config>
  <newentrysettings enabled='true'><actions><addascontact parentdatasourceid='1' /><addaslead enabled='false' /></actions></newentrysettings>
  <buttonshortcuts><search value='s' /><addresslookup value='l' /></buttonshortcuts>
  <modules>
    <matching enabled='true' interactive='true' />
    <usaddressing enabled='true' interactive='false' />
    <ukaddressing enabled='true' ajaxenabled='true'><credentials dataset='uk' ipaddress='127.0.0.1' /></ukaddressing>
    <rowaddressing enabled='true' ajaxenabled='true'><credentials dataset='row' ipaddress='127.0.0.1' " + rowCredentials + @" /></rowaddressing>
  </modules>
  <uniquefields>
    <uniquefield name='CustomerNo' label='Customer number' enabled='true'><ds id='1' table='Contacts' column='CustNo' /><ds id='2' table='Leads' column='Ref' /></uniquefield>
    <uniquefield name='Unused' label='Unused' />
  </uniquefields>
  <contactinputfields>
    <inputfield name='FullName' label='Full name' interactive='true' />
    <inputfield name='Email' label='Email' enabled='false' />
  </contactinputfields>
  <addressinputfields>
    <inputfield name='Postcode' label='Postcode' interactive='true' />
    <addressingserviceselector matchitfield='Country' defaultcountry='United Kingdom' enablebydefault='true' />
  </addressinputfields>
  <results>
    <resultsgrid title='Contacts' datasource='1' tabcolor='red'>
      <gridfields>
        <gridfield name='UniqueRef' header='Ref' width='40' />
        <gridfield name='FullName' header='Name' width='0' />
        <gridfield name='Score' header='Relevance' type='FIWRelevanceMeterGridColumn' width='60' />
      </gridfields>
    </resultsgrid>
    <resultsgrid title='Hidden' enabled='false'><gridfields /></resultsgrid>
  </results>
  <outputfields>
    <outputfield name='FullName' type='matchit' />
    <outputfield name='Postcode' type='ukandrowaddressing' mintransfermatchlevel='3' />
  </outputfields>
</config>";
        }

        internal static ControlConfiguration LoadControlConfiguration(string xml)
        {
            // GetTempFileName creates an empty file, which the XML then overwrites.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            // The finally deletes the file whether the constructor returns or throws, so
            // ControlConfiguration must have read everything it needs before it returns.
            try { return new ControlConfiguration(path); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ControlConfigurationLoadsTheSampleFile()
        {
            // The same Encryptor encrypts the values written into the file; the loaded
            // configuration exposes them decrypted, as the Account check shows.
            Encryptor encryptor = new Encryptor();
            ControlConfiguration config = LoadControlConfiguration(SampleControlConfiguration(
                string.Format("account='{0}' client='{1}'", encryptor.Encrypt("acc"), encryptor.Encrypt("cli"))));

            Assert.True(config.ConfigurationStatus, config.ErrorMessage);
            Assert.True(config.NewEntrySettings.IsEnabled);
            Assert.False(config.NewEntrySettings.IsAddAsLeadEnabled);
            Assert.Equal("1", config.NewEntrySettings.ParentAccountDataSourceID);
            Assert.Equal("l", config.ControlAltKeys.AddressLookupButton);
            Assert.True(config.Modules.LiveMatchingEnabled);
            Assert.False(config.Modules.LiveUSAddressingEnabled);
            Assert.True(config.Modules.UKAddressingServiceConfiguration.IsAjaxEnabled);
            Assert.Equal("acc", config.Modules.ROWAddressingServiceConfiguration.ServiceCredentials.Account);
            Assert.True(config.Modules.ROWAddressingServiceConfiguration.IsEnabled);

            // Disabled unique fields are dropped; their data sources are kept as table/column.
            Assert.Single(config.UniqueFields);
            Assert.Equal("Leads/Ref", config.UniqueFields["CustomerNo"].datasources["2"]);
            // interactive='true' on an input field becomes IsLiveUpdateEnabled on the
            // TextInputField it is parsed into.
            Assert.True(((ControlConfiguration.TextInputField)config.ContactInputFields["FullName"]).IsLiveUpdateEnabled);
            Assert.False(config.ContactInputFields["Email"].IsEnabled);
            // The selector is stored under its matchitfield value, Country, because it has no name
            // attribute.
            ControlConfiguration.AddressingServiceSelectorInputField selector = (ControlConfiguration.AddressingServiceSelectorInputField)config.AddressInputFields["Country"];
            Assert.Equal("United Kingdom", selector.DefaultHomeCountry);
            Assert.True(selector.EnableByDefault);

            // Only the enabled grid is kept.
            Assert.Single(config.ResultsGrids);
            // Grid fields are stored by name and keep their type attribute as written.
            Assert.Equal("FIWRelevanceMeterGridColumn", config.ResultsGrids[0].GridFields["Score"].type);
            // Output field attributes such as mintransfermatchlevel are kept as strings.
            Assert.Equal("3", config.OutputFields["Postcode"].minTransferMatchLevel);
        }

        [Fact]
        public void ControlConfigurationRejectsAMissingRequiredSetting()
        {
            // ROW credentials without account and client switch the ROW service off only.
            ControlConfiguration config = LoadControlConfiguration(SampleControlConfiguration(""));
            Assert.True(config.ConfigurationStatus, config.ErrorMessage);
            Assert.False(config.Modules.ROWAddressingServiceConfiguration.IsEnabled);
            Assert.True(config.Modules.UKAddressingServiceConfiguration.IsEnabled);

            // A required section missing fails the whole configuration with its name.
            config = LoadControlConfiguration(SampleControlConfiguration("").Replace("contactinputfields", "othersection"));
            Assert.False(config.ConfigurationStatus);
            Assert.Contains("contactinputfields", config.ErrorMessage);

            // A grid field without its required width fails it too.
            config = LoadControlConfiguration(SampleControlConfiguration("").Replace("header='Name' width='0'", "header='Name'"));
            Assert.False(config.ConfigurationStatus);
            Assert.Contains("results grid", config.ErrorMessage);
        }

        [Fact]
        public void AddressFormatConfigurationLoadsMappingsAndDropsAnEntryWithoutCountry()
        {
            string path = Path.GetTempFileName();
            // The first entry has a country and four mappings, one of which names no known field;
            // the second entry has no country.
            File.WriteAllText(path, @"<formats>
  <formattingConfiguration><country>United Kingdom</country>
    <mappings><address1>Premise</address1><TOWN>Town</TOWN><Zip>Postcode</Zip><NoSuchField>x</NoSuchField></mappings>
  </formattingConfiguration>
  <formattingConfiguration><mappings><Town>Town</Town></mappings></formattingConfiguration>
</formats>");
            AddressFormatConfiguration formats = new AddressFormatConfiguration(path);
            // Deleting the file right after the first load also prepares the second load, which
            // must fail on the missing file.
            File.Delete(path);

            Assert.True(formats.IsLoaded);
            Assert.Single(formats.Configurations);
            Assert.Equal("United Kingdom", formats.Configurations[0].Country);
            // Mapping keys are matched regardless of case and written as FIWTextBox plus the field
            // name, e.g. TOWN becomes FIWTextBoxTown; NoSuchField is dropped, and each name and
            // value are joined by '$' with pairs separated by '#'.
            Assert.Equal("FIWTextBoxAddress1$Premise#FIWTextBoxTown$Town#FIWTextBoxZip$Postcode", formats.Configurations[0].MappingsToString());

            formats = new AddressFormatConfiguration(path);
            // A missing file leaves IsLoaded false and puts the reason in ErrorMessage.
            Assert.False(formats.IsLoaded);
            Assert.StartsWith("Unable to load addressing format configuration file", formats.ErrorMessage);
        }
    }
}
