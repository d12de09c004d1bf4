/*
 * Drives the address verification service through a ServiceHost in a separate ASP.NET domain and
 * checks the flat answers it returns. xUnit creates one SampleService for the first class, so
 * every test there goes through the same domain and its singletons. Each test sends an address
 * dictionary, an optional formatting configuration name and Processes.Verify. It then reads
 * Status, Count and per-item keys such as "0.Address1" or "0.FIS2.CustomFormattingUsed". The error
 * class builds its own domain with a data folder that does not exist, so initialisation fails and
 * the failure comes back in the answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using valsaDex;
using Xunit;

namespace Tests.valsaDex
{
    /// <summary>
    /// Process through the service class with the app's sample configuration and engine data.
    /// </summary>
    public class InternationalAddressVerifyServiceTests : IClassFixture<InternationalAddressVerifyServiceTests.SampleService>
    {
        /// <summary>
        /// xUnit creates this once for the test class and disposes it after the last test;
        /// disposing unloads the domain and deletes its temporary app root.
        /// </summary>
        public sealed class SampleService : IDisposable
        {
            /// <summary>
            /// An empty settings dictionary keeps the Web.config's appSettings as they are, apart
            /// from the data folder, which ServiceDomain points at the app's own data.
            /// </summary>
            public readonly ServiceDomain Domain = new ServiceDomain(new Dictionary<string, string>());

            public void Dispose()
            {
                Domain.Dispose();
            }
        }

        /// <summary>
        /// Shared by several tests; Process only reads it, setting each key as the Address property
        /// of the same name.
        /// </summary>
        private static readonly Dictionary<string, string> s_munich = new Dictionary<string, string>
        {
            {"Address1", "Marienplatz 8"}, {"Locality", "München"}, {"PostalCode", "80331"}, {"Country", "DE"}
        };

        private readonly ServiceHost m_host;

        public InternationalAddressVerifyServiceTests(SampleService service)
        {
            m_host = service.Domain.Host;
        }

        [Fact]
        public void VerifyReturnsTheMatchingDeliveryPointOfTheSampleData()
        {
            Dictionary<string, string> result = m_host.Process(new Dictionary<string, string>
            {
                {"Address1", "14 High Street"}, {"Locality", "London"}, {"PostalCode", "EC1A 9ZZ"}, {"Country", "GB"}
            }, null, Processes.Verify);

            Assert.Equal("psOK", result["Status"]);
            Assert.Equal("1", result["Count"]);
            Assert.Equal("14 HIGH ST", result["0.Address1"]);
            Assert.Equal("EC1A 9ZZ", result["0.PostalCode"]);
            Assert.Equal("UNITED KINGDOM", result["0.CountryName"]);
            Assert.Equal("51.5190", result["0.Latitude"]);
            // Without a formatting configuration the engine's lines are kept and the item says why.
            Assert.Equal("False", result["0.FIS2.CustomFormattingUsed"]);
            Assert.Equal("No Configuration Specified - No custom formatting applied.", result["0.FIS2.FormattingInfoMessage"]);
        }

        [Fact]
        public void FormatBuildsTheLinesOfTheCountryConfiguration()
        {
            // The name is sent in lower case and reported back as STANDARD.
            Dictionary<string, string> result = m_host.Process(s_munich, "standard", Processes.Verify);

            Assert.Equal("True", result["0.FIS2.CustomFormattingUsed"]);
            Assert.Equal("STANDARD", result["0.FIS2.FormattingConfigurationName"]);
            Assert.Equal("GERMANY", result["0.FIS2.FormattingCountryName"]);
            Assert.Equal("MARIENPLATZ 8", result["0.Address1"]);
            // Under this configuration the second line is postcode then locality, with the ü
            // already written as UE.
            Assert.Equal("80331 MUENCHEN", result["0.Address2"]);
            Assert.Equal("DE", result["0.ISO3166_2"]);
        }

        [Fact]
        public void FormatFallsBackToTheDefaultConfigurationForOtherCountries()
        {
            // No Locality is sent here, and France has no entry of its own, so the configuration's
            // DEFAULT entry formats the item.
            Dictionary<string, string> result = m_host.Process(new Dictionary<string, string>
            {
                {"Address1", "10 Rue de la Paix"}, {"PostalCode", "75002"}, {"Country", "FR"}
            }, "Standard", Processes.Verify);

            Assert.Equal("True", result["0.FIS2.CustomFormattingUsed"]);
            Assert.Equal("DEFAULT", result["0.FIS2.FormattingCountryName"]);
            Assert.Equal("10 RUE DE LA PAIX", result["0.Address1"]);
        }

        [Fact]
        public void AnUnknownFormattingConfigurationLeavesTheItemsUnformatted()
        {
            // An unknown name does not fail the request; the status stays psOK and the item keeps
            // the engine's own first line, house number first.
            Dictionary<string, string> result = m_host.Process(s_munich, "Missing", Processes.Verify);

            Assert.Equal("psOK", result["Status"]);
            Assert.Equal("False", result["0.FIS2.CustomFormattingUsed"]);
            Assert.Equal("The specified Formatting Configuration 'Missing' was not found.", result["0.FIS2.FormattingInfoMessage"]);
            Assert.Equal("8 MARIENPLATZ", result["0.Address1"]);
        }

        [Fact]
        public void CharacterTranslationReplacesTheCountrysCharacters()
        {
            // With no formatting configuration the ü still becomes UE, both in Locality and in the
            // engine's second line.
            Dictionary<string, string> result = m_host.Process(s_munich, null, Processes.Verify);

            Assert.Equal("MUENCHEN", result["0.Locality"]);
            Assert.Equal("MUENCHEN BAYERN 80331", result["0.Address2"]);
        }

        [Fact]
        public void CrmTranslationReplacesTheFieldValueForTheCountryCode()
        {
            Dictionary<string, string> result = m_host.Process(new Dictionary<string, string>
            {
                {"Address1", "123 N Main St"}, {"Locality", "Springfield"}, {"PostalCode", "62701"}, {"Country", "US"}
            }, null, Processes.Verify);

            // The state field is replaced by its full name, while the engine's Address2 line keeps
            // the short code IL.
            Assert.Equal("ILLINOIS", result["0.AdministrativeArea"]);
            Assert.Equal("SPRINGFIELD IL 62701-1234", result["0.Address2"]);
        }
    }

    public class InternationalAddressVerifyServiceErrorTests
    {
        [Fact]
        public void AMissingDataFolderEndsInAnInitialisationError()
        {
            // A random folder name under the temp folder, so the folder cannot already exist.
            string missing = Path.Combine(Path.GetTempPath(), "valsaDex-missing-" + Guid.NewGuid().ToString("N"));
            // This needs a domain of its own, because the shared fixture must keep a working data
            // folder.
            using (ServiceDomain domain = new ServiceDomain(new Dictionary<string, string> { {"LoqateDataDirectory", missing} }))
            {
                // The failure comes back as psException with no items, and LastError holds the
                // message.
                Dictionary<string, string> result = domain.Host.Process(new Dictionary<string, string> { {"Address1", "14 High St"} }, null, Processes.Verify);

                Assert.Equal("psException", result["Status"]);
                Assert.Equal("0", result["Count"]);
                Assert.Contains(string.Format("The data directory '{0}' specified in the Web.config does not exist", missing), result["LastError"]);
            }
        }
    }
}
