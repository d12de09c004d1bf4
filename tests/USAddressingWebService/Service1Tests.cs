/*
 * Calls the US addressing web methods directly against sample data kept in the repository's stubs
 * folder. Each test's constructor writes the data paths into both the WOW64-redirected and the
 * native registry key, so the service reads from that sample data. Private static flags on
 * Service1 hold across instances, so tests that change them through reflection restore them in
 * finally blocks.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using USAddressingWebService;
using Xunit;

namespace Tests.USAddressingWebService
{
    /// <summary>
    /// The web methods of the US addressing service, called as the ASMX host calls them, over the
    /// shipped sample data that the registry points at (as start.sh seeds it).
    /// </summary>
    public class Service1Tests
    {
        /// <summary>
        /// Repository root, found once by walking up to the folder that holds Backend.sln.
        /// </summary>
        private static readonly string s_root = FindRoot();

        /// <summary>
        /// xUnit builds a new instance for every test, so the registry paths are reset before each
        /// test, whatever a previous one left.
        /// </summary>
        public Service1Tests()
        {
            SetDataPaths(Path.Combine(s_root, "stubs", "com.loqate", "data"));
        }

        /// <summary>
        /// The trailing '/' is trimmed first so GetDirectoryName returns the parent folder rather
        /// than the same folder.
        /// </summary>
        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Backend.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        private static void SetDataPaths(string enginePath)
        {
            // Both registry views are written, so the lookup finds the paths whichever view the
            // process reads.
            foreach (string key in new[] { @"SOFTWARE\Wow6432Node\Loqate\Data", @"SOFTWARE\Loqate\Data" })
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(key))
                {
                    rk.SetValue("Path", enginePath);
                    rk.SetValue("PATH", Path.Combine(s_root, "stubs", "CSTiger", "data"));
                }
            }
        }

        /// <summary>
        /// Sets a private static bool on Service1 by name. A misspelt name makes GetField return
        /// null, and SetValue then throws.
        /// </summary>
        private static void SetStatic(string field, bool value)
        {
            typeof(Service1).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        [Fact]
        public void ConfirmAddressStandardizesAndConfirmsDeliveryPoint()
        {
            // City and state are given in lower case, and the street spells out "Avenue".
            string result = new Service1().ConfirmAddress("62701", "100 Oak Avenue", "Apt 2", "springfield", "il");

            // The answer is '$'-delimited: the confirmation flag first, then the ZIP+4, then the
            // standardized lines in upper case.
            Assert.StartsWith("Y$62701-1402$", result);
            Assert.Contains("$100 OAK AVE APT 2$SPRINGFIELD$IL$", result);
            Assert.Contains("$SPRINGFIELD, IL 62701-1402$", result);
            // The delivery point code is the nine ZIP+4 digits followed by two more.
            Assert.Contains("$62701140202$", result);
        }

        [Fact]
        public void ConfirmAddressKeepsCallersStateInLastLineWhenPreventStateChange()
        {
            Service1 service = new Service1();
            service.ConfirmAddress("62701", "123 N Main St", "", "Springfield", "IL");
            // The flag is static, so the finally resets it to keep other tests on the default
            // behaviour.
            SetStatic("m_preventStateChange", true);
            try
            {
                // "in" is passed for a ZIP in IL. With the flag set, the caller's state is kept,
                // upper-cased, in both the state element and the last line.
                string xml = service.ConfirmAddressXML("62701", "123 N Main St", "", "Springfield", "in");
                Assert.Contains("<state value=\"IN\" />", xml);
                Assert.Contains("<lastline value=\"SPRINGFIELD, IN 62701-1234\" />", xml);
            }
            finally
            {
                SetStatic("m_preventStateChange", false);
            }
        }

        [Fact]
        public void GetDPVAnswersPerDeliveryPointAndReportsNoMatch()
        {
            Service1 service = new Service1();

            // An exact delivery point answers Y with the ZIP+4. In the second call the
            // standardized street changes from "999 Main St" to "999 N MAIN ST", and it answers N
            // with only the five-digit ZIP.
            Assert.Equal("62701-1234$Y$SPRINGFIELD$IL$123 N MAIN ST$", service.GetDPV("62701", "123 N Main St", "", ""));
            Assert.Equal("62701$N$SPRINGFIELD$IL$999 N MAIN ST$", service.GetDPV("62701", "999 Main St", "Springfield", "IL"));
            // No match at all is reported as an error string, not as an N answer.
            Assert.Equal("Lookup Error: : No Match", service.GetDPV("62701", "1 Nowhere Rd", "", ""));
        }

        [Fact]
        public void GetCityStateGivesCityStateMultipleOrNoneFound()
        {
            Service1 service = new Service1();

            // The answer is CITY$STATE. A ZIP that covers several cities in one state gives
            // "Multiple" in place of the city, and an unknown ZIP gives "None Found".
            Assert.Equal("AUSTIN$TX", service.GetCityState("73301", ""));
            Assert.Equal("Multiple$IL", service.GetCityState("62702", ""));
            Assert.Equal("None Found", service.GetCityState("99999", ""));
        }

        [Fact]
        public void GetTypeDownListsAddressesOfZipStartingWithPrefix()
        {
            // Lists addresses in ZIP 62701 that start with "1", in the order the data holds them.
            // The second argument caps the count, so 2 cuts the list of four to two.
            Assert.Equal(new[] { "123 N MAIN ST", "125 N MAIN ST", "100 OAK AVE APT 1", "100 OAK AVE APT 2" }, new Service1().getTypeDown("1", 10, "", "62701"));
            Assert.Equal(2, new Service1().getTypeDown("1", 2, "", "62701").Length);
        }

        [Fact]
        public void TypeDownCityStateXMLMatchesCityStartOrWordInState()
        {
            Service1 service = new Service1();

            // Both cities returned are in NY, the state searched. Removing line breaks lets the
            // two elements be matched as one string.
            string xml = service.TypeDownCityStateXML("york", "New York");
            Assert.Contains("<citystatedata city=\"YORKSHIRE\" state=\"NY\" /><citystatedata city=\"NEW YORK\" state=\"NY\" />", xml.Replace(Environment.NewLine, ""));
            // A state fragment that fits more than one state gives an error in place of data.
            Assert.Contains("<error>Multiple States (", service.TypeDownCityStateXML("", "new"));
            // A city alone is looked up in every state, not only in the state searched before.
            Assert.Contains("<citystatedata city=\"SPRINGFIELD\" state=\"IL\" />", service.TypeDownCityStateXML("spring", ""));
        }

        [Fact]
        public void Reverse9LookupGivesAddressOfZipPlus4()
        {
            // The ZIP+4 is split into ZIP and plus-4, and the street and city come back in mixed
            // case, unlike ConfirmAddress.
            string xml = new Service1().Reverse9Lookup("62701-1402");

            Assert.Contains("<zip value=\"62701\" />", xml);
            Assert.Contains("<zipPlus4 value=\"1402\" />", xml);
            Assert.Contains("<city value=\"Springfield\" />", xml);
            Assert.Contains("<street value=\"100 Oak Ave Apt 2\" />", xml);
            Assert.Contains("<unit value=\"2\" />", xml);
        }

        [Fact]
        public void ReturnTIGERDataGivesFirstRecordAndCountOrWarnings()
        {
            Service1 service = new Service1();

            // Count reports every record for the ZIP, while the detail fields come from the first
            // record.
            string xml = service.ReturnTIGERData("73301");
            Assert.Contains("<Count value=\"2\" />", xml);
            Assert.Contains("<Latitude value=\"30.267200\" />", xml);
            Assert.Contains("<Tract value=\"001100\" />", xml);
            // A ZIP+4 missing from the data answers a warning text, and a five-digit plus-4 is
            // rejected as too long.
            Assert.Contains("No element found", service.ReturnTIGERData("11111-2222"));
            Assert.Contains("too long", service.ReturnTIGERData("62701-12345"));
        }

        [Fact]
        public void MissingDataFolderStopsInitialization()
        {
            // The engine path now names a folder that does not exist. Clearing m_isInitialized
            // makes the next call run initialization again, and that run fails.
            SetDataPaths(Path.Combine(s_root, "stubs", "com.loqate", "no-such-folder"));
            SetStatic("m_isInitialized", false);
            try
            {
                Assert.Equal("International Addressing data not found", new Service1().GetDPV("62701", "123 N Main St", "", ""));
            }
            finally
            {
                // Restores the paths. m_isInitialized stays false, so a later call initializes
                // again, and the constructor resets the paths for the next test anyway.
                SetDataPaths(Path.Combine(s_root, "stubs", "com.loqate", "data"));
            }
        }
    }
}
