/*
 * Drives the matching service's public methods the way its host calls them, against a copy of the
 * sample configuration made once per run. The static initializer copies the sample XML files into
 * a new temporary folder, replacing the install-directory placeholder with that folder, and writes
 * the folder to the registry. SampleConfig and AdminPassword build on that copy. Most tests start
 * from LoadSample, which disables the service, clears the static error and loads the
 * configuration, so an earlier test's state does not carry over. With no database answering, the
 * assertions check what the service produces before any data source replies: scores, error texts,
 * chosen fields and warnings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml;
using lanvaTro2Service;
using lanvaTro2Service.Searching;
using Microsoft.Win32;
using Xunit;

namespace Tests.MatchingService
{
    /// <summary>The IIS configurators' tests write and delete the same registry key, so these run on their own.</summary>
    [CollectionDefinition("matching service", DisableParallelization = true)]
    public class MatchingServiceCollection
    {
    }

    /// <summary>
    /// The matching service as its host calls it, over the sample configuration installed the way
    /// start.sh installs it. No SQL Server runs here, so loading ends at the connection test.
    /// </summary>
    [Collection("matching service")]
    public class MatchingServiceTests
    {
        /// <summary>
        /// Static initializer, so the install runs once, before the field is first read.
        /// SearchServiceTests reaches it through SampleConfig as well, so both classes share one
        /// folder.
        /// </summary>
        private static readonly string s_install = InstallSample();

        /// <summary>
        /// Path of the main configuration inside the temporary copy.
        /// LoadConfigurationExplainsWhyItFailed rewrites this file and matchKeySettings.xml in
        /// place, so any load later in the same run reads the edited versions.
        /// </summary>
        internal static string SampleConfig { get { return Path.Combine(s_install, "config", "lanvaTro2Configuration.xml"); } }

        /// <summary>The encrypted administrative password, set in the service's settings (as Web.config sets it) on each read.</summary>
        internal static string AdminPassword { get { return SetAdminPassword(new Encryptor().Encrypt("secret")); } }

        /// <summary>
        /// ConfigurationManager.AppSettings is read-only once loaded. Clearing the non-public
        /// IsReadOnly flag of its NameObjectCollectionBase base lets the value be replaced in
        /// memory only; nothing is written to a config file, and the change lasts for the rest of
        /// the process. It returns the value it set so AdminPassword can pass it straight on.
        /// </summary>
        private static string SetAdminPassword(string password)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            settings["adminPassword"] = password;
            return password;
        }

        /// <summary>
        /// Walks up from the test binaries' folder until it finds the folder holding Backend.sln.
        /// That folder anchors the relative path to the service project's config folder.
        /// </summary>
        private static string InstallSample()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Backend.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));

            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder
            // and repeated runs never share edited files.
            string install = Path.Combine(Path.GetTempPath(), "lanvaTro2ServiceTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(install, "config"));
            // Only *.xml files are copied. Each is read as text and every %INSTALLDIR% is replaced
            // by the temporary folder, so paths written inside the configuration point into this
            // copy and not the source tree.
            foreach (string file in Directory.GetFiles(Path.Combine(root, "008_lanvaTro2Service", "src", "lanvaTro2Service", "config"), "*.xml"))
                File.WriteAllText(Path.Combine(install, "config", Path.GetFileName(file)), File.ReadAllText(file).Replace("%INSTALLDIR%", install));

            // CreateSubKey opens the key if it already exists. The empty value name writes the
            // key's default value, and the last writer wins; SearchServiceTests writes the same
            // folder again.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\findIT S2"))
                key.SetValue("", install);
            return install;
        }

        /// <summary>Loads the sample (it fails at the connection test) and clears what earlier calls left behind.</summary>
        private static Service1 LoadSample()
        {
            // ServiceError is static, shared by every Service1, so resetting it keeps an error
            // from one test out of the next test's assertions.
            Service1.ServiceError = null;
            Service1 service = new Service1();
            // Disabling first means each loaded sample starts inactive, whatever an earlier test
            // left enabled. Each read of AdminPassword also puts the password back into the
            // settings, undoing the null that AdminPasswordMustMatchTheConfiguredOne sets.
            service.EnableService(false, AdminPassword);
            // The boolean result is ignored. The load fails at the connection test, yet the tests
            // below rely on the fields, weightings and engine it has already read.
            service.LoadConfiguration(SampleConfig, AdminPassword);
            return service;
        }

        [Fact]
        public void CompareRecordsScoresTheRecordsAndKeepsPairsAboveTheThreshold()
        {
            Service1 service = LoadSample();

            // A carries only a full name with a title, while B has split first and last names at
            // the same address. C is another person at another postcode, so only A and B should
            // pair.
            string xml = service.CompareRecords("<records>" +
                "<contact uniqueref='A' fullname='Mr John Smith' address1='12 High Street' town='Reading' postcode='RG1 2AB' email='john.smith@example.com' />" +
                "<contact uniqueref='B' firstnames='John' lastname='Smith' address1='12 High Street' town='Reading' postcode='RG1 2AB' />" +
                "<contact uniqueref='C' firstnames='Mary' lastname='Jones' organization='Acme Widgets Ltd' postcode='LS1 1AA' />" +
                "</records>");

            CompareRecordsResult result = new CompareRecordsResult(xml);
            Assert.True(result.Success, result.LastError);
            // Assert.Single both checks that exactly one pair passed the threshold (A–C and B–C
            // were dropped) and hands that pair back.
            Comparison pair = Assert.Single(result.Results);
            Assert.Equal("A", pair.Record1);
            Assert.Equal("B", pair.Record2);
            Assert.Equal(30, pair.Scores.NameScore);
            Assert.Equal(20, pair.Scores.AddressScore);
            Assert.Equal(15, pair.Scores.PostcodeScore);
            // Only A has an email, so there is nothing to compare and the email part scores 0.
            Assert.Equal(0, pair.Scores.EmailScore);
            // The total here is the sum of the parts: 30 + 20 + 15 + 0 = 65.
            Assert.Equal(65, pair.Scores.TotalScore);
            Assert.Equal(70, pair.Scores.MaxScore);
            Assert.Equal(35, pair.Scores.MinScore);
        }

        [Fact]
        public void CompareRecordsAnswersAnErrorForBadInput()
        {
            Service1 service = LoadSample();

            // One attribute that is not a known input field fails the whole call, and the error
            // text names that attribute.
            CompareRecordsResult unknownField = new CompareRecordsResult(service.CompareRecords("<records><contact lastname='Smith' shoesize='9' /><contact lastname='Smith' /></records>"));
            Assert.False(unknownField.Success);
            Assert.Contains("shoesize", unknownField.LastError);

            // A single record has nothing to be compared with, so the reply is a failure with an
            // empty result list, not an empty success.
            CompareRecordsResult oneRecord = new CompareRecordsResult(service.CompareRecords("<records><contact lastname='Smith' /></records>"));
            Assert.False(oneRecord.Success);
            Assert.Empty(oneRecord.Results);
        }

        [Fact]
        public void AdminPasswordMustMatchTheConfiguredOne()
        {
            // No configuration is loaded here. These checks depend only on the password held in
            // the app settings, which reading AdminPassword sets.
            Service1 service = new Service1();
            Assert.True(service.ValidateAdmin(AdminPassword));
            Assert.False(service.ValidateAdmin(new Encryptor().Encrypt("guess")));
            // A wrong password stops the load before any configuration error is reported and
            // leaves the password message in GetLastError.
            Assert.False(service.LoadConfiguration(SampleConfig, "guess"));
            Assert.Equal("Invalid administrative password supplied!", service.GetLastError());

            // With no password configured, no admin call passes.
            SetAdminPassword(null);
            // With the setting cleared, even a null password fails, so leaving the password out
            // never matches an unset one. The null stays until AdminPassword is next read.
            Assert.False(service.ValidateAdmin(null));
            Assert.False(service.LoadConfiguration(SampleConfig, null));
        }

        [Fact]
        public void LoadConfigurationExplainsWhyItFailed()
        {
            Service1 service = new Service1();

            // A file that does not exist yields one general message in the error list instead of
            // one naming the file.
            Assert.False(service.LoadConfiguration(Path.Combine(s_install, "missing.xml"), AdminPassword));
            Assert.Contains("There is an error with the Configuration File.  See findIT S2 Event Log for more details.", service.ConfigurationErrorList());

            // The real sample parses but fails the connection test of each data source. The list
            // holds one message per source, Contacts then Accounts. It has no message for the
            // engine, weightings or field mappings, so everything apart from the connections
            // loaded.
            Assert.False(service.LoadConfiguration(SampleConfig, AdminPassword));
            List<string> errors = service.ConfigurationErrorList();
            Assert.Equal("There is an error with one of your connection for the datasource Contacts", errors[0]);
            Assert.Equal("There is an error with one of your connection for the datasource Accounts", errors[1]);
            Assert.DoesNotContain(errors, e => e.Contains("Engine") || e.Contains("weightings") || e.Contains("field mappings"));
            // Output fields are still available after the failed load; the sample yields nine.
            Assert.Equal(9, service.GetOutputFields().Count);

            // A comment among an input's match keys is skipped, and the batch wildcard usage is read from its value.
            string matchKeys = Path.Combine(s_install, "config", "matchKeySettings.xml");
            // The edits persist for the rest of the run. Replace needs the exact text, including
            // the "\n" and two spaces in the next edit, or it changes nothing and the assertions
            // below test the unedited files.
            File.WriteAllText(matchKeys, File.ReadAllText(matchKeys).Replace("<normalkey key1=\"mkNameKey\" />", "<!-- by name alone --><normalkey key1=\"mkNameKey\" />"));
            // The likematching block goes inside the batch data source's settings, just before
            // they close.
            File.WriteAllText(SampleConfig, File.ReadAllText(SampleConfig).Replace("</settings>\n  </batchdatasource>", "<likematching><wildcardusage value=\"2\" /></likematching></settings>\n  </batchdatasource>"));
            Assert.False(service.LoadConfiguration(SampleConfig, AdminPassword));
            // The connection error still comes first, which shows that the comment placed among
            // the match keys did not stop parsing.
            Assert.Equal("There is an error with one of your connection for the datasource Contacts", service.ConfigurationErrorList()[0]);
            // The value is read without an instance, so it reflects the last configuration loaded
            // in the process: 2, from the inserted block.
            Assert.Equal(2, lanvaTro2Service.Configuration.BatchDatasource.LikeMatchingConfig.WildcardUsage);
        }

        [Fact]
        public void EnableServiceTurnsTheServiceOnAndOff()
        {
            Service1 service = LoadSample();
            // LoadSample leaves the service disabled.
            Assert.False(service.IsServiceEnabled());
            try
            {
                // Without the administrative password the switch is refused.
                service.EnableService(true, new Encryptor().Encrypt("guess"));
                // A refused switch leaves the state as it was and records the reason.
                Assert.False(service.IsServiceEnabled());
                Assert.Equal("Invalid administrative password supplied!", service.GetLastError());
                service.EnableService(true, AdminPassword);
                Assert.True(service.IsServiceEnabled());
            }
            finally
            {
                // The enabled state outlives this instance (SearchServiceTests turns it off
                // through a new Service1). The finally puts it back even when an assertion fails,
                // so other tests see it disabled.
                service.EnableService(false, AdminPassword);
            }
            Assert.False(service.IsServiceEnabled());
        }

        [Fact]
        public void KeysMethodsAnswerNoServiceWithoutAWorkingConfiguration()
        {
            Service1 service = LoadSample();

            // Pinning noService to -2 makes the comparisons below check that number, not just the
            // enum member.
            Assert.Equal(-2, (int)Keys.KeyErrorCode.noService);
            // Each key call answers noService because the failed load leaves no working
            // configuration.
            Assert.Equal((int)Keys.KeyErrorCode.noService, service.InsertKeys("1", "1"));
            Assert.Equal((int)Keys.KeyErrorCode.noService, service.UpdateKeys("1", "1"));
            Assert.Equal((int)Keys.KeyErrorCode.noService, service.DeleteKeys("1", "1"));
            Assert.Equal((int)Keys.KeyErrorCode.noService, service.PerformPendingKeyUpdates());
            // ReturnKeys reports the same condition as an XML error element instead of a code.
            Assert.Equal("<error value=\"Configuration Unavailable\" />", service.ReturnKeys("1", "1"));
            // The bulk call with an empty list and a null password answers error, not noService.
            Assert.Equal((int)Keys.KeyErrorCode.error, service.AdminBulkGenerateKeys(new List<string>(), null));
        }

        [Fact]
        public void SearchFieldsReadEachInputForm()
        {
            // The returned service is not used. SearchFields reads the data sources and field
            // names from the configuration that this load leaves behind.
            LoadSample();

            // ';' splits uniqueref and uniquerefcolumns into groups that pair by position, ':'
            // splits columns within a group, and each column is id/table/column. X1 goes with
            // "1/Contacts/ContactID:1/Contacts/Email", giving X1/Contacts/ContactID and
            // X1/Contacts/Email. Y2 goes with "1/Contacts/Phone", giving Y2/Contacts/Phone.
            using (SearchFields unique = new SearchFields("<contact specificdatasource='1' uniqueref='X1;Y2' uniquerefcolumns='1/Contacts/ContactID:1/Contacts/Email;1/Contacts/Phone' lastname='Smith' />"))
            {
                Assert.True(unique.IsInitialised, unique.InitialisationError);
                Assert.Equal("1", unique.SpecificDataSource.DataSourceID);
                Assert.Equal(new[] { "X1/Contacts/ContactID", "X1/Contacts/Email", "Y2/Contacts/Phone" },
                    unique.UniqueSearches.ConvertAll(u => u.SearchValue + "/" + u.TableName + "/" + u.ColumnName));
                // The reference goes into UniqueSearches, so the record's own UniqueRef stays
                // empty, while the last name is normalized to upper case.
                Assert.Equal("", unique.Record1.UniqueRef);
                Assert.Equal("SMITH", unique.Record1.NormalizedLastName);
            }

            using (SearchFields byNumber = new SearchFields("<contact specificdatasourcenumber='0' uniquerefs='a, b' />"))
            {
                Assert.True(byNumber.IsInitialised, byNumber.InitialisationError);
                // specificdatasourcenumber is a zero-based position, so 0 picks the source with ID
                // 1. uniquerefs is split on commas and trimmed, so "a, b" gives "a" and "b".
                Assert.Equal("1", byNumber.SpecificDataSource.DataSourceID);
                Assert.Equal(new List<string> { "a", "b" }, byNumber.RefsOfRecordsToDeleteOrOutput);
            }

            // Position 2 is past the two configured data sources.
            using (SearchFields noSuchNumber = new SearchFields("<contact specificdatasourcenumber='2' uniquerefs='a' />"))
                Assert.False(noSuchNumber.IsInitialised);

            // No data source has ID 9.
            using (SearchFields noSuchId = new SearchFields("<contact specificdatasource='9' lastname='Smith' />"))
                Assert.False(noSuchId.IsInitialised);

            using (SearchFields unknownField = new SearchFields("<contact lastname='Smith' shoesize='9' />"))
            {
                Assert.False(unknownField.IsInitialised);
                Assert.Equal("Invalid field 'shoesize' supplied", unknownField.InitialisationError);
            }
        }

        [Fact]
        public void SearchChoosesTheMatchKeyAndEndsAtTheMissingDatabase()
        {
            Service1 service = LoadSample();
            try
            {
                // Searches need the service enabled; the finally below turns it off again.
                service.EnableService(true, AdminPassword);
                XmlDocument results = new XmlDocument();
                // Without a database the search still answers code 0. It names the fields it
                // searched on, gives the processed input with first and last names joined into
                // Contact, and adds a warning instead of matches.
                results.LoadXml(service.FindRecords("<contact firstnames='John' lastname='Smith' postcode='RG1 2AB' />"));

                Assert.Equal("0", results.SelectSingleNode("results/resultcode").InnerText);
                Assert.Equal("contact,postcode", results.SelectSingleNode("results/searchinputfields").InnerText);
                Assert.Equal("John Smith", results.SelectSingleNode("results/dataProcessed/pElement[@name='Contact']/@value").Value);
                Assert.NotNull(results.SelectSingleNode("results/warning"));

                // The search lowercases its input; the engine gives the cleaned name back cased.
                results.LoadXml(service.FindMultiRecords("<contact fullname='jane doe' organization='acme widgets ltd' />"));
                Assert.Equal("Jane Doe", results.SelectSingleNode("resultsroot/results/dataProcessed/pElement[@name='FullName']/@value").Value);
                Assert.Equal("Acme Widgets Ltd", results.SelectSingleNode("resultsroot/results/dataProcessed/pElement[@name='Organization']/@value").Value);

                // Data source 2 (the site's Accounts) is configured too: its search ends at the same missing database.
                results.LoadXml(service.FindMultiRecords("<contact lastname='smith' specificdatasource='2' />"));
                // A configured source that cannot be reached gets a warning that does not say "not
                // configured", unlike an unknown one.
                Assert.DoesNotContain("not configured", results.SelectSingleNode("resultsroot/results/warning").InnerText);

                // Delete and output failures come back as plain text led by the operation's name.
                Assert.StartsWith("Deletion Error:", service.DeleteRecords("<contact specificdatasourcenumber='0' uniquerefs='1,2' />"));
                Assert.StartsWith("Output Error:", service.OutputRecords("<contact specificdatasourcenumber='0' uniquerefs='1,2' />"));
            }
            finally
            {
                // Disabling here also sets up the last assertion, which needs an inactive
                // configuration.
                service.EnableService(false, AdminPassword);
            }
            // A delete that fails before the database answers says why, as a search does.
            Assert.Contains("<warning>Configuration Status Inactive</warning>", service.DeleteRecords("<contact specificdatasourcenumber='0' uniquerefs='1,2' />"));
        }
    }
}
