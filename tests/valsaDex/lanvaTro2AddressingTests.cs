using System.Collections.Generic;
using System.Xml;
using lanvaTro2Service;
using Rentatia;
using valsaDex;
using Xunit;

namespace Tests.valsaDex
{
    /// <summary>
    /// The addressing lookup service over its pooled connections and the client library stand-in
    /// (stubs/RentatiaNative/RentatiaSample.txt).
    /// </summary>
    public class lanvaTro2AddressingTests
    {
        private readonly lanvaTro2Addressing m_service = new lanvaTro2Addressing();

        // Reads a reply the way the web site does: success, then handle, address fields or error.
        private static Dictionary<string, string> Reply(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            Dictionary<string, string> items = new Dictionary<string, string>();
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                // Only address and error are treated as containers; any other element, such as
                // success, handle or rescode, is stored under its own name with its raw text.
                XmlNodeList children = node.Name == "address" || node.Name == "error" ? node.ChildNodes : null;
                if (children == null)
                    items[node.Name] = node.InnerText;
                else
                    foreach (XmlNode child in children)
                        items[child.Name] = Utils.UnescapeString(child.InnerText);
            }
            return items;
        }

        private int Handle(string dataset)
        {
            // Local mode: an IP address, with account and client left empty.
            Dictionary<string, string> init = Reply(m_service.Initialize(dataset, "127.0.0.1", "", ""));
            Assert.Equal("true", init["success"]);
            return int.Parse(init["handle"]);
        }

        [Fact]
        public void InitializeReturnsAHandleAndReusesItForTheSameSettings()
        {
            int handle = Handle("UK");
            // Handles from Initialize are at least 16384, so the 12 used in the failure test lies
            // below every handle given out here.
            Assert.True(handle >= 16384);
            Assert.Equal(handle, Handle("UK"));
            Assert.NotEqual(handle, Handle("ROW"));
        }

        [Fact]
        public void SearchWithOneMatchReturnsTheAddressAndItsLines()
        {
            Dictionary<string, string> reply = Reply(m_service.Search(Handle("UK"), ClientApi.SearchType.SingleSearch, "Acme Widgets, Leeds", ""));
            Assert.Equal("true", reply["success"]);
            // rescode 1 marks a single match; these tests also show 2 for no match, 3 for empty
            // input and 4 for an ambiguous list.
            Assert.Equal("1", reply["rescode"]);
            Assert.Equal("C", reply["outputstatus"]);
            Assert.Equal("4", reply["matchlvl"]);
            Assert.Equal("1", reply["buildingnumber"]);
            // The postcode comes without its space, as the web site expects it.
            Assert.Equal("LS11AA", reply["postcode"]);
            // The organisation line is left out and the post town ends the lines.
            Assert.Equal("1 High Street", reply["addr_line_1"]);
            Assert.False(reply.ContainsKey("addr_line_2"));
        }

        [Fact]
        public void AmbiguousSearchListsEveryAddressAndRefineSearchPicksOne()
        {
            int handle = Handle("UK");
            Dictionary<string, string> reply = Reply(m_service.Search(handle, ClientApi.SearchType.SingleSearch, "Mill Lane", ""));
            Assert.Equal("4", reply["rescode"]);
            // Two streets: the Leeds group is expanded into its three addresses, Otley's is one.
            string[] items = reply["ambiglist"].Split(';');
            // Entries are separated by ';', and the address lines inside each entry are joined by
            // '#'.
            Assert.Equal(4, items.Length);
            Assert.EndsWith("$Flat 2#Rose Court#12 Mill Lane#Leeds#West Yorkshire#LS2 3BB", items[1]);
            Assert.EndsWith("$1$3 Mill Lane#Pool#Otley#West Yorkshire#LS21 4CC", items[3]);

            // Splitting the entry on '$' gives, in its first two parts, the two values
            // RefineSearch takes to pick that entry.
            string[] picked = items[1].Split('$');
            Dictionary<string, string> refined = Reply(m_service.RefineSearch(handle, picked[0], picked[1], ""));
            Assert.Equal("true", refined["success"]);
            Assert.Equal("1", refined["rescode"]);
            Assert.Equal("Flat 2", refined["subbuilding"]);
            // The refined entry comes back as a single match, with the sub-building in its own
            // field and Rose Court on the second line.
            Assert.Equal("Rose Court", refined["addr_line_2"]);
        }

        [Fact]
        public void SearchWithoutMatchOrInputSaysSo()
        {
            int handle = Handle("UK");
            Assert.Equal("2", Reply(m_service.Search(handle, ClientApi.SearchType.SingleSearch, "Nowhere Street", ""))["rescode"]);
            Assert.Equal("3", Reply(m_service.Search(handle, ClientApi.SearchType.SingleSearch, "", ""))["rescode"]);
        }

        [Fact]
        public void StringsCrossTheClientLibraryInThePoolsCodePageAndComeBackEscaped()
        {
            // A rest-of-world lookup names the country, as the web site sends it.
            Dictionary<string, string> reply = Reply(m_service.Search(Handle("ROW"), ClientApi.SearchType.SingleSearch, "Müllerstraße 5, 80331 München, Germany", ""));
            Assert.Equal("1", reply["rescode"]);
            // The same street and town with another country named finds nothing.
            Assert.Equal("2", Reply(m_service.Search(Handle("ROW"), ClientApi.SearchType.SingleSearch, "Müllerstraße 5, 80331 München, France", ""))["rescode"]);
            // Reply unescapes these fields, so ß and ü must survive the trip through the client
            // library and the XML reply to compare equal to the input.
            Assert.Equal("Müllerstraße", reply["street"]);
            Assert.Equal("München", reply["posttown"]);

            reply = Reply(m_service.Search(Handle("UK"), ClientApi.SearchType.SingleSearch, "Café Rouge", ""));
            // The organisation also carries an ampersand, which must come back unescaped by Reply.
            Assert.Equal("Café Rouge & Bar", reply["organisation"]);
        }

        [Fact]
        public void FailuresAnswerWithTheErrorInsteadOfAnAddress()
        {
            // 12 is not a handle that Initialize gave out, so the search fails with Not
            // initialized.
            Dictionary<string, string> reply = Reply(m_service.Search(12, ClientApi.SearchType.SingleSearch, "Mill Lane", ""));
            Assert.Equal("false", reply["success"]);
            Assert.Equal("Not initialized", reply["message"]);

            // The handle is valid, but the search status identifier is not one that a search
            // returned.
            reply = Reply(m_service.RefineSearch(Handle("UK"), "L999999", "0", ""));
            Assert.Equal("false", reply["success"]);
            Assert.Equal("6", reply["number"]);
            Assert.Contains("Unknown search status", reply["message"]);

            // An unknown dataset fails the connection with error number 3.
            reply = Reply(m_service.Initialize("Atlantis", "127.0.0.1", "", ""));
            Assert.Equal("false", reply["success"]);
            Assert.Equal("3", reply["number"]);
            Assert.Equal("Connect failure (Unknown pool)", reply["message"]);

            // Local mode takes no account and on-demand mode needs one.
            Assert.Equal("Invalid usage", Reply(m_service.Initialize("UK", "127.0.0.1", "acct", ""))["message"]);
            Assert.Equal("Invalid usage", Reply(m_service.Initialize("UK", "", "acct", ""))["message"]);
        }

        [Fact]
        public void OnDemandConnectionSearchesToo()
        {
            // On-demand mode: no IP address, with both account and client given.
            Dictionary<string, string> init = Reply(m_service.Initialize("UK", "", "acct", "client"));
            Assert.Equal("true", init["success"]);
            Dictionary<string, string> reply = Reply(m_service.Search(int.Parse(init["handle"]), ClientApi.SearchType.SingleSearch, "Ivy Cottage", ""));
            Assert.Equal("Ivy Cottage", reply["buildingname"]);
            Assert.Equal("3", reply["matchlvl"]);
        }
    }
}
