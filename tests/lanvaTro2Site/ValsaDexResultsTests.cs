/*
 * Parses sample XML replies of the addressing lookup service with Default.ValsaDexResults for the
 * UK and rest-of-world service types. Each test builds the reply inline and checks the parsed
 * success flag, result items, status result, warning colour and message, or the error text. A
 * reply is expected to carry a success node and then either a handle, an address or an error.
 */
using lanvaTro2Site;
using Xunit;
using zalviRen;
using ServiceTypes = zalviRen.FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes;

namespace Tests.lanvaTro2Site
{
    /// <summary>The page's reading of the addressing lookup service's replies (valsaDex lanvaTro2Addressing).</summary>
    public class ValsaDexResultsTests
    {
        [Fact]
        public void InitialiseReplyGivesTheHandle()
        {
            // An initialise reply: the handle is read back by its element name.
            Default.ValsaDexResults r = new Default.ValsaDexResults("<initialize><success>true</success><handle>42</handle></initialize>", ServiceTypes.UK);

            Assert.True(r.Success);
            Assert.Equal("42", r.GetResultItem("handle"));
        }

        [Fact]
        public void UKAddressReplyIsVerifiedWithItsPostcodeSpaced()
        {
            Default.ValsaDexResults r = new Default.ValsaDexResults(
                "<search><success>true</success><address><rescode>1</rescode><outputstatus>V</outputstatus><matchlvl>2</matchlvl>"
                + "<buildingnumber>1</buildingnumber><organisation>Caf&amp;eacute; &amp;amp; Bar</organisation><postcode>LS11AA</postcode></address></search>", ServiceTypes.UK);

            Assert.True(r.Success);
            Assert.Equal(Default.ValsaDexResults.ResultStatus.Results.Success, r.AddressResultStatus.Result);
            // UK with output status V gives Green and a message without the match level.
            Assert.Equal(Default.WarningLevels.Green, r.AddressResultStatus.WarningLevel);
            Assert.Equal("Address Search Status : Success (Verified).", r.AddressResultStatus.Message);
            // "Postcode" matches the lower-case element; for UK the space goes before the last
            // three characters, so LS11AA becomes LS1 1AA.
            Assert.Equal("LS1 1AA", r.GetResultItem("Postcode"));
            Assert.Equal("1", r.GetResultItem("BuildingNumber"));
            Assert.Equal("Caf\u00e9 & Bar", r.GetResultItem("organisation"));
        }

        [Fact]
        public void RestOfWorldMatchLevelSetsTheColour()
        {
            Default.ValsaDexResults r = new Default.ValsaDexResults(
                "<search><success>true</success><address><rescode>1</rescode><outputstatus>C</outputstatus><matchlvl>2</matchlvl>"
                + "<buildingnumber>5</buildingnumber><postcode>80331</postcode></address></search>", ServiceTypes.ROW);

            // Rest of world with status C and match level 2 gives Amber and names the street-level
            // match; the postcode is returned unchanged.
            Assert.Equal(Default.WarningLevels.Amber, r.AddressResultStatus.WarningLevel);
            Assert.Equal("Address Search Status : Success (Corrected - Street Level Match).", r.AddressResultStatus.Message);
            Assert.Equal("80331", r.GetResultItem("postcode"));
        }

        [Theory]
        [InlineData("4", "<buildingnumber>12</buildingnumber>", Default.ValsaDexResults.ResultStatus.Results.MultipleResultsFound)]
        [InlineData("1", "", Default.ValsaDexResults.ResultStatus.Results.NeedMoreInfo)]
        [InlineData("2", "", Default.ValsaDexResults.ResultStatus.Results.NoMatchFound)]
        public void OtherResultCodesAreRed(string rescode, string building, Default.ValsaDexResults.ResultStatus.Results expected)
        {
            Default.ValsaDexResults r = new Default.ValsaDexResults(
                "<search><success>true</success><address><rescode>" + rescode + "</rescode><outputstatus>P</outputstatus>" + building + "</address></search>", ServiceTypes.UK);

            Assert.True(r.Success);
            Assert.Equal(expected, r.AddressResultStatus.Result);
            Assert.Equal(Default.WarningLevels.Red, r.AddressResultStatus.WarningLevel);
        }

        [Fact]
        public void ErrorReplyGivesNumberAndMessage()
        {
            Default.ValsaDexResults r = new Default.ValsaDexResults(
                "<search><success>false</success><error><number>7</number><message>Invalid handle &amp;lt;9&amp;gt;</message></error></search>", ServiceTypes.UK);

            Assert.False(r.Success);
            Assert.Equal("Error code - 7.  Invalid handle <9>", r.ErrorMessage);
        }

        [Theory]
        [InlineData("<search><handle>1</handle></search>", "Could not locate 'success' node.")]
        [InlineData("<search><success>true</success></search>", "Could not locate 'handle' or 'address' nodes.")]
        public void IncompleteRepliesFail(string xml, string message)
        {
            Default.ValsaDexResults r = new Default.ValsaDexResults(xml, ServiceTypes.UK);

            Assert.False(r.Success);
            Assert.Equal(message, r.ErrorMessage);
        }
    }
}
