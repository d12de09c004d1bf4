/*
 * Calls the search service's typed wrapper, lanvaTro2SearchService, against the sample
 * configuration that MatchingServiceTests installs, reusing its path and password. Before each
 * test, LoadSample loads that configuration through a new Service1 and sets the enabled state,
 * which the wrapper's calls then see. Only the FindRecords test enables the service, and it
 * disables it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lanvaTro2Service;
using lanvaTro2Service.Searching;
using Microsoft.Win32;
using Xunit;
using Record = lanvaTro2Service.Searching.Record;

namespace Tests.MatchingService
{
    /// <summary>
    /// The search service's three operations through lanvaTro2SearchService, over the sample
    /// configuration that MatchingServiceTests installs. No SQL Server runs here.
    /// </summary>
    [Collection("matching service")]
    public class SearchServiceTests
    {
        /// <summary>
        /// Reading SampleConfig runs MatchingServiceTests' static install if it has not run yet.
        /// </summary>
        private static readonly string s_config = MatchingServiceTests.SampleConfig;

        /// <summary>Registers and loads the sample (it fails at the connection test), then sets the service's enabled state.</summary>
        private static void LoadSample(bool enabled)
        {
            // The two GetDirectoryName calls strip the file name and then the config folder,
            // giving the install root that InstallSample created.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\findIT S2"))
                key.SetValue("", Path.GetDirectoryName(Path.GetDirectoryName(s_config)));
            Service1.ServiceError = null;
            Service1 service = new Service1();
            // Load, then enable. The load's failure at the connection test still leaves the
            // configuration that the wrapper's calls use.
            service.LoadConfiguration(s_config, MatchingServiceTests.AdminPassword);
            service.EnableService(enabled, MatchingServiceTests.AdminPassword);
        }

        /// <summary>
        /// Every record shares one street and town, so only the names and postcode differ between
        /// records.
        /// </summary>
        private static Record Person(string uniqueRef, string firstNames, string lastName, string postcode)
        {
            return new Record { UniqueRef = uniqueRef, FirstNames = firstNames, LastName = lastName, Address1 = "12 High Street", Town = "Reading", Postcode = postcode };
        }

        [Fact]
        public void CompareRecordsScoresTheRecordsUnderTheirOwnReferences()
        {
            LoadSample(false);

            // The wrapper takes typed records and reports the pair under the records' own
            // UniqueRef values.
            CompareRecordsResult result = new lanvaTro2SearchService().CompareRecords(new List<Record> {
                Person("A", "John", "Smith", "RG1 2AB"), Person("B", "John", "Smith", "RG1 2AB"), Person("C", "Mary", "Jones", "LS1 1AA") });

            Assert.True(result.Success, result.LastError);
            Comparison pair = Assert.Single(result.Results);
            Assert.Equal("A", pair.Record1);
            Assert.Equal("B", pair.Record2);
            // Exact scores are checked in MatchingServiceTests. Here it is enough that names and
            // postcode contributed and that the total stays within the maximum.
            Assert.True(pair.Scores.NameScore > 0 && pair.Scores.PostcodeScore > 0);
            Assert.True(pair.Scores.TotalScore <= pair.Scores.MaxScore);
        }

        [Fact]
        public void ParseRecordsSplitsEachRecordWithTheConfiguredEngine()
        {
            LoadSample(false);

            // Record 7 has only a full name, so its split fields come from the engine. Record 8
            // already has split names and keeps them.
            ParseRecordsResult result = new lanvaTro2SearchService().ParseRecords(new List<Record> {
                new Record { UniqueRef = "7", FullName = "Mr John A Smith", Postcode = "RG1 2AB" }, Person("8", "Mary", "Jones", "LS1 1AA") });

            Assert.True(result.Success, result.LastError);
            Assert.Equal(2, result.ResultRecords.Count);
            Record parsed = result.ResultRecords[0];
            Assert.Equal("7", parsed.UniqueRef);
            Assert.Equal("Mr", parsed.Prefix);
            Assert.Equal("John", parsed.FirstNames);
            Assert.Equal("A", parsed.MiddleNames);
            Assert.Equal("Smith", parsed.LastName);
            Assert.Equal("Jones", result.ResultRecords[1].LastName);
        }

        [Fact]
        public void FindRecordsReachesTheDataSourceAndReturnsItsError()
        {
            LoadSample(true);
            try
            {
                // Restricts the search to data source 1, which comes back unchanged in the echoed
                // input.
                FindRecordsInput input = new FindRecordsInput { SpecificDataSourcesDelimited = "1" };
                input.SearchRecord = Person("", "John", "Smith", "RG1 2AB");

                FindRecordsResult result = new lanvaTro2SearchService().FindRecords(input);

                Assert.True(result.Success, result.LastError);
                FindRecordsResultItem item = Assert.Single(result.Results);
                Assert.Equal(0, item.ResultCode);
                Assert.Equal("1", item.Input.SpecificDataSourcesDelimited);
                // The echoed input shows that the search lowercased the last name before sending
                // it on.
                Assert.Equal("smith", item.Input.SearchRecord.LastName);
                Assert.NotEmpty(item.Warnings);
                // Success is still true because the call completed. The missing database shows up
                // as warnings and no matches.
                Assert.Empty(item.Matches);
            }
            finally
            {
                // A new instance is enough to turn the service off, since the enabled state does
                // not belong to one Service1.
                new Service1().EnableService(false, MatchingServiceTests.AdminPassword);
            }
        }
    }
}
