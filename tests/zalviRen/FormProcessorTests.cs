/*
 * Runs the site's form processor end to end against an in-process HTTP listener that answers the
 * matching service's SOAP calls. The listener records each call's method name and payload and
 * replies with the text stored for that method, so tests check both what the form sent and how the
 * reply filled the grid, counts, transfer field and warnings. Each test builds a page with its own
 * session and a form panel holding the input controls, a results tab and the panels the processor
 * writes to, then calls Process with a command. SearchResultsTests parses the same canned reply
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using AjaxControlToolkit;
using Xunit;
using zalviRen;

namespace Tests.zalviRen
{
    /// <summary>
    /// Answers the matching service's SOAP calls on 127.0.0.1 with the replies the test sets,
    /// recording each method and the data it was sent.
    /// </summary>
    internal sealed class MatchingServiceDouble : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        /// <summary>
        /// Filled on the listener thread under a lock, one entry per request, in arrival order.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Calls = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Keyed by SOAP method name; a reply must be set before the call that needs it arrives.
        /// </summary>
        public readonly Dictionary<string, string> Replies = new Dictionary<string, string>();
        public readonly string Url;

        public MatchingServiceDouble()
        {
            // Port 0 makes the system pick a free port. The probe is stopped at once so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = string.Format("http://127.0.0.1:{0}/Service1.asmx", port);
            // The prefix covers the whole host, so the service path in Url is answered as well.
            m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            m_listener.Start();
            // A background thread, so the listener does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContext throw, which ends the loop and the thread.
                try { context = m_listener.GetContext(); } catch { return; }
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                // The document element is the Envelope, its first child the Body, and the Body's
                // first child the method element. InnerText joins the text of the method's
                // parameters.
                XmlElement call = (XmlElement)request.DocumentElement.FirstChild.FirstChild;
                lock (Calls) Calls.Add(new KeyValuePair<string, string>(call.LocalName, call.InnerText));
                // The reply is escaped so the canned XML travels as text inside the Result
                // element; the element names are built from the method name.
                string body = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><{0}Response xmlns=\"http://tempuri.org/\"><{0}Result>{1}</{0}Result></{0}Response></soap:Body></soap:Envelope>",
                    call.LocalName, SecurityElement.Escape(Replies[call.LocalName]));
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the response sends it, and requests are handled one at a time.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }

    /// <summary>A page with a session of its own, outside a web host.</summary>
    internal sealed class SessionPage : Page
    {
        /// <summary>
        /// Page.Session normally comes from the current context; the override returns the session
        /// given here instead.
        /// </summary>
        private readonly HttpSessionState m_session;
        public SessionPage(HttpSessionState session) { m_session = session; }
        public override HttpSessionState Session { get { return m_session; } }
    }

    public class FormProcessorTests : IDisposable
    {
        // Two data sources' results, as the matching service's FindMultiRecords returns them.
        internal const string SearchReply = @"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
<resultsroot>
<results>
<resultcode>1</resultcode>
<data>&lt;contact /&gt;</data>
<dataProcessed>
<pElement name=""UniqueRef"" value="""" />
<pElement name=""FullName"" value=""John O&amp;#39;Neil"" />
</dataProcessed>
<count>2</count>
<potentialcount>2</potentialcount>
<warning>Postcode ignored</warning>
<matches><match DatasourceID=""1"" UniqueRef=""R1"" FullName=""John O&amp;#39;Neil"" Organization=""Acme Ltd"" Postcode=""AB1 2CD"" Score=""90"" MinScore=""50"" MaxScore=""100"" /><match DatasourceID=""1"" UniqueRef=""R2"" FullName=""Ann &amp;amp; Co"" Score=""60"" MinScore=""50"" MaxScore=""100"" /></matches>
<elapse>12</elapse>
</results>
<results>
<resultcode>1</resultcode>
<data />
<dataProcessed />
<count>1</count>
<matches><match DatasourceID=""2"" UniqueRef=""L9"" FullName=""Jo Neil"" Score=""70"" /></matches>
<elapse>3</elapse>
</results>
<totaltime>20</totaltime>
</resultsroot>";

        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own listener, port and
        /// controls, and Dispose stops the listener.
        /// </summary>
        private readonly MatchingServiceDouble m_service = new MatchingServiceDouble();
        private FIWFormPanel m_form;
        private FIWUniqueFieldTextBox m_unique;
        private FIWTextBox m_fullName;
        private FIWResultsGrid m_grid;
        private FIWTabRecordCount m_count;
        private FIWDataTransferField m_transfer;
        private FIWResultsWarnings m_warnings;

        public FormProcessorTests()
        {
            // The form as the site builds it from its control configuration.
            ControlConfiguration config = ConfigurationTests.LoadControlConfiguration(ConfigurationTests.SampleControlConfiguration(""));
            // The test stops here if the control configuration did not load, showing its error
            // message.
            Assert.True(config.ConfigurationStatus, config.ErrorMessage);
            HttpContext context = new HttpContext(new HttpRequest("Default.aspx", "http://127.0.0.1/Default.aspx", ""), new HttpResponse(new StringWriter()));
            // Attaches an in-process session to the hand-built context so the page has one to
            // serve.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            Page page = new SessionPage(context.Session);
            m_form = new FIWFormPanel();
            // The form sends its SOAP calls to the listener.
            m_form.WebServiceUrl = m_service.Url;
            page.Controls.Add(m_form);

            m_unique = new FIWUniqueFieldTextBox();
            m_unique.DefaultValue = "Customer number";
            m_unique.Text = "Customer number";
            // Each mapping value is "table/column", and splitting on '/' gives the two parts. With
            // the sample the search sends uniquerefcolumns as 1/Contacts/CustNo:2/Leads/Ref.
            foreach (KeyValuePair<string, string> ds in config.UniqueFields["CustomerNo"].datasources)
            {
                string[] tableCol = ds.Value.Split('/');
                m_unique.DataSourceMappings.Add(new UniqueFieldDataSourceMapping { DataSourceID = ds.Key, TableName = tableCol[0], ColumnName = tableCol[1] });
            }
            m_form.Controls.Add(m_unique);
            // Text equal to the label counts as empty. The postcode box is sent as Postcode="",
            // and the full name box fails the required check while it still shows "Full name".
            m_fullName = new FIWTextBox { ID = "FIWTextBoxFullName", MatchITField = MatchITFieldMappings.MatchITFields.FullName, Label = "Full name", Text = "Full name", IsRequired = true };
            m_form.Controls.Add(m_fullName);
            m_form.Controls.Add(new FIWTextBox { ID = "FIWTextBoxPostcode", MatchITField = MatchITFieldMappings.MatchITFields.Postcode, Label = "Postcode", Text = "Postcode" });
            // Built from the configuration's Country input, it adds Country="United Kingdom" to
            // the search.
            m_form.Controls.Add(new FIWAddressingServiceSelector((ControlConfiguration.AddressingServiceSelectorInputField)config.AddressInputFields["Country"], config) { ID = "AddressingServiceSelector" });
            // Mapped to FullName, it receives the processed full name from the reply.
            m_transfer = new FIWDataTransferField { ID = "FIWDataTransferFieldFullName", MatchITFieldMapping = MatchITFieldMappings.MatchITFields.FullName };
            m_form.Controls.Add(m_transfer);
            m_count = new FIWTabRecordCount { ID = "RecordCountTab_0" };
            m_form.Controls.Add(m_count);
            // The info and warning panels carry the IDs the processor defines, which is how it
            // finds them.
            m_form.Controls.Add(new FIWResultsInfo { ID = FIWFormProcessor.ResultsInfoPanel });
            m_warnings = new FIWResultsWarnings { ID = FIWFormProcessor.ResultsWarningPanel };
            m_form.Controls.Add(m_warnings);

            TabContainer tabs = new TabContainer { ID = "TabControl" };
            TabPanel tab = new TabPanel { ID = "tabPanel0", HeaderText = config.ResultsGrids[0].Title };
            Panel data = new Panel();
            // The grid sits in a panel inside the first tab, the active tab whose checked rows
            // delete and output send.
            m_grid = new FIWResultsGrid(config.ResultsGrids[0], config.NewEntrySettings) { ID = "resultsGrid0" };
            data.Controls.Add(m_grid);
            tab.Controls.Add(data);
            tabs.Tabs.Add(tab);
            m_form.Controls.Add(tabs);
            // The grid builds its columns on init, as the page's lifecycle does.
            m_grid.GetType().GetMethod("OnInit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(m_grid, new object[] { EventArgs.Empty });
        }

        public void Dispose()
        {
            m_service.Dispose();
        }

        /// <summary>
        /// The reply is stored before processing because the listener reads it when the call
        /// arrives. The name is typed lower case with an apostrophe to exercise escaping and
        /// recasing.
        /// </summary>
        private void Search()
        {
            m_service.Replies["FindMultiRecords"] = SearchReply;
            m_fullName.Text = "john o'neil";
            new FIWFormProcessor(m_form).Process("search");
        }

        [Fact]
        public void SearchSendsTheFormAndFillsTheGridCountAndTransferFields()
        {
            m_unique.Text = "C42";
            Search();

            // The warnings text is the failure message, so a search that sent nothing shows why.
            Assert.True(m_service.Calls.Count == 1, m_warnings.Text);
            Assert.Equal("FindMultiRecords", m_service.Calls[0].Key);
            // The apostrophe is sent as &#39;. The unique reference and its columns come first,
            // then each input field in the order the controls were added.
            Assert.Equal("<contact uniqueref=\"C42\" uniquerefcolumns=\"1/Contacts/CustNo:2/Leads/Ref\" FullName=\"john o&#39;neil\" Postcode=\"\" Country=\"United Kingdom\" />", m_service.Calls[0].Value);

            Assert.Equal(2, m_grid.Rows.Count);
            // Cell 0 holds the selection checkbox, so the reference is in cell 1.
            Assert.Equal("R1", m_grid.Rows[0].Cells[1].Text);
            Assert.Equal("2", m_count.Count);
            // The reply holds &amp;#39;. XML parsing gives &#39;, and unescaping that gives the
            // plain apostrophe.
            Assert.Equal("John O'Neil", m_transfer.Value);
            // The elapsed time is the root's total, 20, not one source's elapse.
            Assert.Contains("Results Count - 2, Elapsed Time - 20ms", m_warnings.Text);
            Assert.Contains("- Postcode ignored", m_warnings.Text);
        }

        [Fact]
        public void AddNewSearchesForTheEnteredNameAndParentAccounts()
        {
            m_service.Replies["FindMultiRecords"] = SearchReply;
            m_fullName.Text = "john o'neil";
            FIWFormProcessor processor = new FIWFormProcessor(m_form);
            processor.Process("addnew");

            Assert.Equal("FindMultiRecords", m_service.Calls[0].Key);
            Assert.Equal("John O'Neil", m_transfer.Value);
            // Keyed "UniqueRef:Organization". The value joins three fields with ", ", and the
            // middle one is empty for R1.
            Assert.Equal("Acme Ltd, , AB1 2CD", processor.AccountIDsAndNames["R1:Acme Ltd"]);
        }

        [Fact]
        public void SearchNeedsTheRequiredFields()
        {
            // Full name still shows its label, so the required check fails before any call is
            // made.
            new FIWFormProcessor(m_form).Process("search");

            Assert.Empty(m_service.Calls);
            Assert.Contains("Error - The 'Full name' textbox is required.", m_warnings.Text);
        }

        [Fact]
        public void DeleteAndOutputSendTheCheckedRowsOfTheActiveTab()
        {
            Search();
            ((CheckBox)m_grid.Rows[1].Cells[0].Controls[0]).Checked = true;
            // Replies for both operations are set before either runs.
            m_service.Replies["DeleteRecords"] = "1 record(s) deleted";
            // The text after '*' is taken as the output file's path.
            m_service.Replies["OutputRecords"] = "Records written to *" + Path.Combine(Path.GetTempPath(), "results.csv");

            // Cleared so the assertion sees only the delete's message.
            m_warnings.Text = "";
            new FIWFormProcessor(m_form).Process("delete");
            // Calls[0] is the search. The delete sends the active tab's position 0 and the checked
            // references, joined by commas: here only R2.
            Assert.Equal(new KeyValuePair<string, string>("DeleteRecords", "<contact  specificdatasourcenumber='0' uniquerefs='R2' />"), m_service.Calls[1]);
            Assert.Equal("1 record(s) deleted", m_warnings.Text);

            FIWFormProcessor processor = new FIWFormProcessor(m_form);
            processor.Process("output");
            Assert.Equal(new KeyValuePair<string, string>("OutputRecords", "<contact  specificdatasourcenumber='0' uniquerefs='R2' />"), m_service.Calls[2]);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "results.csv"), processor.OutputFilePath);
        }

        [Fact]
        public void DeleteWithNoRowCheckedSendsNothing()
        {
            Search();
            m_warnings.Text = "";
            new FIWFormProcessor(m_form).Process("delete");

            // Only the search call was made.
            Assert.Single(m_service.Calls);
            Assert.Contains("Error - No records have been selected for deletion.", m_warnings.Text);
        }
    }

    public class SearchResultsTests
    {
        [Fact]
        public void LoadsEachDataSourcesResultsByIndex()
        {
            // The second argument picks which results element to read. ElapsedTime is the root's
            // total time, not the element's own elapse.
            SearchResults first = new SearchResults();
            Assert.True(first.LoadResults(FormProcessorTests.SearchReply, 0));
            Assert.Equal("1", first.ResultCode);
            Assert.Equal("2", first.ResultCount);
            Assert.Equal("20", first.ElapsedTime);
            // Values are unescaped once after XML parsing, so &amp;#39; ends as an apostrophe.
            Assert.Equal("John O'Neil", first.ProcessedInput["FullName"]);
            Assert.Equal(new[] { "Postcode ignored" }, first.Warnings);
            // Output field names match regardless of case, and an unknown name gives null.
            Assert.Equal("Ann & Co", first.Results[1].GetOutputFieldValue("fullname"));
            Assert.Null(first.Results[1].GetOutputFieldValue("NoSuchField"));

            // Processed input is read for the first data source only.
            SearchResults second = new SearchResults();
            Assert.True(second.LoadResults(FormProcessorTests.SearchReply, 1));
            Assert.Empty(second.ProcessedInput);
            Assert.Equal("L9", second.Results[0].GetOutputFieldValue("UniqueRef"));
        }

        [Fact]
        public void LoadsASingleSearchReplyAndReportsBadXml()
        {
            SearchResults single = new SearchResults();
            // Cuts the reply before the second results element and removes the root's opening tag.
            // What remains is the declaration with the first results element as the document root.
            // Both searches assume "\n" line endings in the literal.
            string reply = FormProcessorTests.SearchReply.Substring(0, FormProcessorTests.SearchReply.IndexOf("<results>\n<resultcode>1</resultcode>\n<data />"))
                .Replace("<resultsroot>\n", "");
            Assert.True(single.LoadResults(reply, 0));
            Assert.Equal("2", single.ResultCount);
            // With no root total, ElapsedTime falls back to the result's own elapse, 12.
            Assert.Equal("12", single.ElapsedTime);

            // Unclosed XML makes LoadResults return false and leaves a message in LoadError.
            Assert.False(single.LoadResults("<resultsroot><results>", 0));
            Assert.False(string.IsNullOrEmpty(single.LoadError));
        }
    }
}
