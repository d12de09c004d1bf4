/*
 * Drives a search form from the server side. On construction it walks the form panel's control
 * tree once and collects its input boxes, data transfer fields, record-count boxes, results grids
 * and message panels. Process then turns a command into a contact XML fragment, sends it to the
 * web service, and writes the outcome back into those controls. Search replies are split among the
 * grids by position, so the grid order found in the tree must match the order of result sets and
 * tabs. Exceptions raised inside Process are shown as red messages rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Diagnostics;
using System.Configuration;
using AjaxControlToolkit;
using zalviRen.lanvaTro2ServWebRef;
using lanvaTro2Service;

namespace zalviRen
{
    public class FIWFormProcessor
    {
        /// <summary>
        /// Derives the addressing region and country from the optional selector control; BuildQuery
        /// sends a Country attribute only when ControlPresent is true.
        /// </summary>
        public class AddressingServiceSettingsClass
        {
            public enum AddressingServiceTypes
            {
                US,
                UK,
                ROW
            }

            public AddressingServiceTypes AddressingServiceType { get; set; }
            public string Country { get; set; }
            public bool ControlPresent { get; set; }

            public AddressingServiceSettingsClass()
            {
            }

            public AddressingServiceSettingsClass(Control control)
            {
                Initialise(control);
            }

            /// <summary>
            /// Only a control of exactly the selector type counts; a null or other control gives
            /// ControlPresent false with a United States / US default. Country is matched
            /// case-insensitively: "United Kingdom" gives UK, either United States name gives US,
            /// and any other name, such as "France", gives ROW.
            /// </summary>
            private void Initialise(Control control)
            {
                if (control != null && control.GetType() == typeof(FIWAddressingServiceSelector))
                {
                    ControlPresent = true;
                    Country = ((FIWAddressingServiceSelector)control).Country;
                    switch (Country.ToLower())
                    {
                        case "united states":
                        case "united states minor outlying islands":
                            AddressingServiceType = AddressingServiceTypes.US;
                            break;
                        case "united kingdom":
                            AddressingServiceType = AddressingServiceTypes.UK;
                            break;
                        default:
                            AddressingServiceType = AddressingServiceTypes.ROW;
                            break;
                    }
                }
                else
                {
                    ControlPresent = false;
                    AddressingServiceType = AddressingServiceTypes.US;
                    Country = "United States";
                }
            }
        }

        public AddressingServiceSettingsClass AddressingServiceSettings { get { return m_addressingServiceSettings; } }
        /// <summary>
        /// Filled during search from grids fed by the new-entry parent account data source. Nothing
        /// in this class clears it, so entries from earlier calls on the same instance stay.
        /// </summary>
        public Dictionary<string, string> AccountIDsAndNames { get { return m_accountIDsAndNames; } }
        /// <summary>
        /// Set by the output command to the part of the reply between the first and second '*', or
        /// to empty when the active tab's grid is hidden.
        /// </summary>
        public string OutputFilePath { get { return m_outputFilePath; } }

        public const string ResultsInfoPanel = "FIWResultsInfo";
        public const string ResultsWarningPanel = "FIWResultsWarning";

        private FIWFormPanel m_formPanel;
        /// <summary>
        /// These lists are filled once by Init from the control tree; Reset, BuildQuery and Process
        /// iterate them instead of searching the tree again.
        /// </summary>
        private List<FIWUniqueFieldTextBox> m_uniqueTextBoxes;
        private List<FIWTextBox> m_textBoxes;
        private List<FIWDataTransferField> m_dataTransferFields;
        private List<FIWTabRecordCount> m_tabRecordCountFields;
        private List<FIWResultsGrid> m_resultsGrids = new List<FIWResultsGrid>();
        private FIWResultsInfo m_resultsInfo;
        private FIWResultsWarnings m_resultsWarnings;
        /// <summary>
        /// Built by IsUniqueSearch: the first builder holds the values joined with ';', and the
        /// second holds each box's mappings joined with ':' inside those ';' groups.
        /// </summary>
        private StringBuilder m_uniqueSearchValue = new StringBuilder();
        private StringBuilder m_uniqueSearchDataSourceMappings = new StringBuilder();
        private Dictionary<string, string> m_accountIDsAndNames = new Dictionary<string, string>();
        private string m_addressVals;
        private AddressingServiceSettingsClass m_addressingServiceSettings;
        private string m_outputFilePath;

        /// <summary>
        /// Init runs here, so a form without the results info or warning panel fails at
        /// construction rather than in Process.
        /// </summary>
        public FIWFormProcessor(FIWFormPanel formPanel)
        {
            m_formPanel = formPanel;
            Init();
        }

        public void Process(string process)
        {
            Process(process, "");
        }

        /// <summary>
        /// Clears the message text and the transfer fields first, so each call shows only its own
        /// outcome. addressvals has the form "Field:value;Field:value" and is read by BuildQuery.
        /// </summary>
        public void Process(string process, string addressvals)
        {
            try
            {
                m_addressVals = addressvals;
                m_resultsWarnings.Text = string.Empty;
                foreach (FIWDataTransferField dtf in m_dataTransferFields)
                {
                    dtf.Value = null;
                }

                StringBuilder sb = new StringBuilder();
                // For delete and output this leaves only "<contact " in sb, which the cases below
                // finish.
                BuildQuery(process, sb);

                //get current tab index
                int currentTab = ((TabContainer)m_resultsGrids[0].Parent.BindingContainer.Parent).ActiveTabIndex;
                string results = null;

                // currentTab above is the active index of the tab container two levels above the
                // first grid, and it indexes m_resultsGrids directly, so grid order must follow
                // tab order. With no grids, the [0] throws and the exception lands in the catch.
                switch (process)
                {
                    case "search":
                    case "addnew":
                        // Search and addnew send the same request; one reply carries a result set
                        // for each grid.
                        results = Search(sb.ToString());

                        int gridNum = 0;
                        foreach (FIWResultsGrid g in m_resultsGrids)
                        {
                            SearchResults m_results = new SearchResults();
                            // gridNum selects which result set of the shared reply this grid
                            // receives.
                            if (!m_results.LoadResults(results, gridNum))
                            {
                                throw new Exception(string.Format("Error loading results - {0}", m_results.LoadError));
                            }

                            // Only a grid whose specific data source equals the new-entry parent
                            // account data source feeds the account list.
                            if (g.NewEntrySettingsConfig.IsEnabled && g.ResultGridConfig.SpecificDatasource == g.NewEntrySettingsConfig.ParentAccountDataSourceID)
                            {
                                foreach (SearchResults.Match m in m_results.Results)
                                {
                                    // The key is "UniqueRef:Organization", such as "42:Org", and
                                    // the value is "Organization, Address1, Postcode". If the key
                                    // is already present, Add throws and the remaining grids are
                                    // skipped via the catch.
                                    m_accountIDsAndNames.Add(string.Format("{0}:{1}", m.GetOutputFieldValue("UniqueRef"), m.GetOutputFieldValue("Organization")), string.Format("{0}, {1}, {2}", m.GetOutputFieldValue("Organization"), m.GetOutputFieldValue("Address1"), m.GetOutputFieldValue("Postcode")));
                                }
                            }

                            // assign the results to the grid.
                            g.AssignResults(m_results);

                            // Count boxes are matched by the ID "RecordCountTab_" plus the grid
                            // position, e.g. "RecordCountTab_1" for the second grid. If the box is
                            // missing, Find returns null and the next line throws.
                            FIWTabRecordCount tabCount = GetTabRecordCountBox("RecordCountTab_" + gridNum.ToString());
                            tabCount.Count = m_results.ResultCount;

                            AddInfo(string.Format("<strong>Datasource '{0}' Results - </strong>Results Count - {1}, Elapsed Time - {2}ms ", g.ResultGridConfig.SpecificDatasource, m_results.ResultCount, m_results.ElapsedTime), false);

                            // The "Warnings" heading is written once, before the first warning,
                            // and not at all when there are none.
                            bool firstWarning = true;
                            foreach (string warning in m_results.Warnings)
                            {
                                if (firstWarning)
                                {
                                    AddInfo("<strong>Warnings</strong>", true);
                                    firstWarning = false;
                                }

                                AddInfo(string.Format("- {0}", warning), true);
                            }

                            AddInfo("<br />");

                            // Copies the service's processed input into the transfer fields. A
                            // later grid overwrites a field only with a non-empty value, so each
                            // field keeps the last non-empty value seen.
                            foreach (FIWDataTransferField dtf in m_dataTransferFields)
                            {
                                if (m_results.ProcessedInput.ContainsKey(dtf.MatchITFieldMapping.ToString()) && !string.IsNullOrEmpty(m_results.ProcessedInput[dtf.MatchITFieldMapping.ToString()]))
                                    dtf.Value = m_results.ProcessedInput[dtf.MatchITFieldMapping.ToString()];
                            }
                            gridNum++;
                        }
                        break;
                    case "delete":
                        // Works on the grid of the active tab; a hidden grid ends the case with no
                        // request and no message.
                        FIWResultsGrid tabcontrol = m_resultsGrids[currentTab];
                        if (!tabcontrol.Visible)
                            break;
                        string UniqueRefsToDelete = null;
                        // The checkbox is taken as the first control of cell 0, and the reference
                        // as the text of cell 1; checked rows with a blank reference are skipped.
                        // Each reference gets a ',' prefix, giving e.g. ",A1,B2", and Substring(1)
                        // below drops the leading comma.
                        foreach (GridViewRow dr in tabcontrol.Rows)
                        {
                            CheckBox c = (CheckBox)dr.Cells[0].Controls[0];
                            if (c.Checked)
                            {
                                string uniqueid = dr.Cells[1].Text.Trim();
                                if (!string.IsNullOrEmpty(uniqueid))
                                    UniqueRefsToDelete = UniqueRefsToDelete + "," + dr.Cells[1].Text.Trim();
                            }
                        }

                        if (!string.IsNullOrEmpty(UniqueRefsToDelete))
                        {
                            // The request numbers data sources from zero: SpecificDatasource "2"
                            // becomes 1, giving "<contact  specificdatasourcenumber='1'
                            // uniquerefs='A1,B2' />". A non-numeric value makes Convert throw into
                            // the catch.
                            int specificdatasourcenumber = Convert.ToInt32(tabcontrol.ResultGridConfig.SpecificDatasource) - 1;
                            sb.AppendFormat(" specificdatasourcenumber='{0}' uniquerefs='{1}' />", specificdatasourcenumber.ToString(), UniqueRefsToDelete.Substring(1));
                        }
                        else
                        {
                            throw new Exception("No records have been selected for deletion.");
                        }

                        results = Delete(sb.ToString());
                        // The service reply is shown as is, without colour or a line break.
                        AddInfo(results);
                        break;
                    case "output":
                        // Uses the same row selection as delete, but a hidden grid also clears
                        // OutputFilePath.
                        FIWResultsGrid outputcontrol = m_resultsGrids[currentTab];
                        if (!outputcontrol.Visible)
                        {
                            m_outputFilePath = "";
                            break;
                        }
                        string UniqueRefsToOutput = null;
                        foreach (GridViewRow dr in outputcontrol.Rows)
                        {
                            CheckBox c = (CheckBox)dr.Cells[0].Controls[0];
                            if (c.Checked)
                            {
                                string uniqueid = dr.Cells[1].Text.Trim();
                                if (!string.IsNullOrEmpty(uniqueid))
                                    UniqueRefsToOutput = UniqueRefsToOutput + "," + dr.Cells[1].Text.Trim();
                            }
                        }

                        if (!string.IsNullOrEmpty(UniqueRefsToOutput))
                        {
                            int specificdatasourcenumber = Convert.ToInt32(outputcontrol.ResultGridConfig.SpecificDatasource) - 1;
                            sb.AppendFormat(" specificdatasourcenumber='{0}' uniquerefs='{1}' />", specificdatasourcenumber.ToString(), UniqueRefsToOutput.Substring(1));
                        }
                        else
                        {
                            throw new Exception("No records have been selected for output.");
                        }

                        results = Output(sb.ToString());
                        // A reply such as "done*x.csv*" gives OutputFilePath "x.csv"; a reply
                        // without '*' leaves the previous path in place.
                        if (results.Contains("*"))
                            m_outputFilePath = results.Split('*')[1];
                        AddInfo(results);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including BuildQuery's validation messages,
                // is shown as a red line instead of propagating to the page.
                AddInfo(string.Format("Error - {0} ", ex.Message), true);
            }
        }

        /// <summary>
        /// Clears inputs, transfer fields, grids and both message panels. It does not touch the
        /// unique search builders, the account list or the output path.
        /// </summary>
        public void Reset()
        {
            foreach (FIWUniqueFieldTextBox ft in m_uniqueTextBoxes)
            {
                ft.Text = null;
            }

            foreach (FIWTextBox ft in m_textBoxes)
            {
                ft.Text = null;
            }

            foreach (FIWDataTransferField dtf in m_dataTransferFields)
            {
                dtf.Value = null;
            }

            // clear the results tables
            foreach (FIWResultsGrid rs in m_resultsGrids)
            {
                rs.ClearResults();
            }

            m_resultsWarnings.Text = null;
            m_resultsInfo.Text = null;
        }

        /// <summary>
        /// Appends raw HTML to the warnings panel; Process uses it for separators and service
        /// replies.
        /// </summary>
        public void AddInfo(string str)
        {
            m_resultsWarnings.Text += str;
        }

        /// <summary>
        /// Both kinds of message go to the warnings panel: warning picks red, otherwise green, and
        /// each entry ends with a line break.
        /// </summary>
        public void AddInfo(string info, bool warning)
        {

            string colour = (warning) ? "#ee0000" : "#00bb00";
            m_resultsWarnings.Text += string.Format("<font color=\"{0}\">{1}</font><br />", colour, info);
        }

        /// <summary>
        /// Each list is created just before the walk that fills it, because the collect methods add
        /// to the field directly. A control found under either panel ID that is not of the expected
        /// type makes its cast throw.
        /// </summary>
        private void Init()
        {
            // FindControl may return null here, which produces the US default.
            m_addressingServiceSettings = new AddressingServiceSettingsClass(m_formPanel.FindControl("AddressingServiceSelector"));
            m_uniqueTextBoxes = new List<FIWUniqueFieldTextBox>();
            CollectUniqueFIWTextBoxes(m_formPanel);
            m_textBoxes = new List<FIWTextBox>();
            CollectFIWTextBoxes(m_formPanel);
            m_dataTransferFields = new List<FIWDataTransferField>();
            CollectFIWDataTransferFields(m_formPanel);
            m_tabRecordCountFields = new List<FIWTabRecordCount>();
            CollectFIWTabRecordCounts(m_formPanel);
            GetResultsGrid(m_formPanel);
            m_resultsInfo = (FIWResultsInfo)m_formPanel.FindControl(ResultsInfoPanel);
            m_resultsWarnings = (FIWResultsWarnings)m_formPanel.FindControl(ResultsWarningPanel);

            if (m_resultsGrids == null)
            {
                throw new Exception("A results grid could not be found on the submitted form - please add one.");
            }

            if (m_resultsInfo == null)
            {
                throw new Exception("Results info panel could not be found.");
            }

            if (m_resultsWarnings == null)
            {
                throw new Exception("Results warning panel could not be found.");
            }
        }

        /// <summary>
        /// Builds a new proxy for each call, pointed at the form panel's URL and using the
        /// process's default credentials.
        /// </summary>
        private string Search(string query)
        {
            lanvaTro2ServWebRef.Service1 lanvaTro2 = new lanvaTro2ServWebRef.Service1();
            lanvaTro2.Url = m_formPanel.WebServiceUrl;
            lanvaTro2.UseDefaultCredentials = true;
            lanvaTro2.Credentials = System.Net.CredentialCache.DefaultCredentials;

            // The setting must equal "true" in any letter case; any other value, or no value,
            // leaves the global callback unchanged.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BypassSSLValidation"]) && ConfigurationManager.AppSettings["BypassSSLValidation"].ToLower() == "true")
            {
                //Checks SSL certificates against the platform's standard policy. Useful when using an NTLM proxy server
                System.Net.ServicePointManager.ServerCertificateValidationCallback -= new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                // Removing before adding keeps a single registration on the process-wide
                // ServicePointManager, however often this runs.
                System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);
            }
            return lanvaTro2.FindMultiRecords(query);
        }

        /// <summary>
        /// Uses the same proxy setup as Search, but calls DeleteRecords with the selected
        /// references.
        /// </summary>
        private string Delete(string query)
        {
            lanvaTro2ServWebRef.Service1 lanvaTro2 = new lanvaTro2ServWebRef.Service1();
            lanvaTro2.Url = m_formPanel.WebServiceUrl;
            lanvaTro2.UseDefaultCredentials = true;
            lanvaTro2.Credentials = System.Net.CredentialCache.DefaultCredentials;

            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BypassSSLValidation"]) && ConfigurationManager.AppSettings["BypassSSLValidation"].ToLower() == "true")
            {
                //Checks SSL certificates against the platform's standard policy. Useful when using an NTLM proxy server
                System.Net.ServicePointManager.ServerCertificateValidationCallback -= new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);
            }
            return lanvaTro2.DeleteRecords(query);
        }

        /// <summary>
        /// Uses the same proxy setup again; Process reads a file path from the reply after '*'.
        /// </summary>
        private string Output(string query)
        {
            lanvaTro2ServWebRef.Service1 lanvaTro2 = new lanvaTro2ServWebRef.Service1();
            lanvaTro2.Url = m_formPanel.WebServiceUrl;
            lanvaTro2.UseDefaultCredentials = true;
            lanvaTro2.Credentials = System.Net.CredentialCache.DefaultCredentials;

            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BypassSSLValidation"]) && ConfigurationManager.AppSettings["BypassSSLValidation"].ToLower() == "true")
            {
                //Checks SSL certificates against the platform's standard policy. Useful when using an NTLM proxy server
                System.Net.ServicePointManager.ServerCertificateValidationCallback -= new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);
            }
            return lanvaTro2.OutputRecords(query);
        }

        /// <summary>
        /// Returns true only when policyErrors is None; a name mismatch or chain error rejects the
        /// connection.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender,
                                           System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                                             System.Security.Cryptography.X509Certificates.X509Chain chain,
                                               System.Net.Security.SslPolicyErrors policyErrors)
        {
            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Depth-first walk of the whole tree. The type test is exact, so subclasses are not
        /// collected. The other collect methods and GetResultsGrid follow the same pattern, so each
        /// list is in control-tree order.
        /// </summary>
        private void CollectFIWDataTransferFields(Control parentControl)
        {
            foreach (Control c in parentControl.Controls)
            {
                if (c.GetType() == typeof(FIWDataTransferField))
                    m_dataTransferFields.Add((FIWDataTransferField)c);

                if (c.HasControls())
                    CollectFIWDataTransferFields(c);
            }
        }

        private void CollectUniqueFIWTextBoxes(Control parentControl)
        {
            foreach (Control c in parentControl.Controls)
            {
                if (c.GetType() == typeof(FIWUniqueFieldTextBox))
                    m_uniqueTextBoxes.Add((FIWUniqueFieldTextBox)c);

                if (c.HasControls())
                    CollectUniqueFIWTextBoxes(c);
            }
        }

        private void CollectFIWTextBoxes(Control parentControl)
        {
            foreach (Control c in parentControl.Controls)
            {
                if (c.GetType() == typeof(FIWTextBox))
                    m_textBoxes.Add((FIWTextBox)c);

                if (c.HasControls())
                    CollectFIWTextBoxes(c);
            }
        }

        private void CollectFIWTabRecordCounts(Control parentControl)
        {
            foreach (Control c in parentControl.Controls)
            {
                if (c.GetType() == typeof(FIWTabRecordCount))
                    m_tabRecordCountFields.Add((FIWTabRecordCount)c);

                if (c.HasControls())
                    CollectFIWTabRecordCounts(c);
            }
        }

        /// <summary>
        /// The order found here defines gridNum in search and the tab index lookup in delete and
        /// output.
        /// </summary>
        private void GetResultsGrid(Control parentControl)
        {
            foreach (Control c in parentControl.Controls)
            {
                if (c.GetType() == typeof(FIWResultsGrid))
                {
                    m_resultsGrids.Add((FIWResultsGrid)c);
                }
                if (c.HasControls())
                    GetResultsGrid(c);
            }
        }

        /// <summary>
        /// Returns null when no collected box has that ID.
        /// </summary>
        private FIWTabRecordCount GetTabRecordCountBox(string idbox)
        {
            return m_tabRecordCountFields.Find(tb => tb.ID == idbox);
        }

        /// <summary>
        /// For search and addnew, builds one self-closing element such as &lt;contact uniqueref="7"
        /// Name="v" Town="" Country="France" /&gt;; for delete and output it stops after
        /// "&lt;contact ". Throws when a required box is empty or nothing was entered.
        /// </summary>
        private void BuildQuery(string process, StringBuilder sb)
        {
            bool mayContinue = false;

            sb.Append("<contact ");
            switch (process)
            {
                case "search":
                case "addnew":

                    if (IsUniqueSearch())
                    {
                        mayContinue = true;
                        sb.AppendFormat("uniqueref=\"{0}\" ", lanvaTro2Service.Utils.EscapeString(m_uniqueSearchValue.ToString()));

                        if (m_uniqueSearchDataSourceMappings.Length > 0)
                        {
                            sb.AppendFormat("uniquerefcolumns=\"{0}\" ", lanvaTro2Service.Utils.EscapeString(m_uniqueSearchDataSourceMappings.ToString()));
                        }
                    }

                    // Blank text, or text equal to the label shown as a hint, counts as empty.
                    // Optional empty fields are still sent as Field="" so that the address values
                    // below can fill them.
                    foreach (FIWTextBox ft in m_textBoxes)
                    {
                        if (!string.IsNullOrEmpty(ft.Text.Trim()) && ft.Text != ft.Label)
                        {
                            sb.AppendFormat("{0}=\"{1}\" ", ft.MatchITField, lanvaTro2Service.Utils.EscapeString(ft.Text));
                            mayContinue = true;
                        }
                        else
                        {
                            if (ft.IsRequired)
                            {
                                throw new Exception(string.Format("The '{0}' textbox is required.", ft.Label));
                            }
                            else
                            {
                                sb.AppendFormat("{0}=\"{1}\" ", ft.MatchITField, "");
                            }
                        }
                    }

                    if (m_addressingServiceSettings.ControlPresent)
                    {
                        sb.AppendFormat("Country=\"{0}\" ", m_addressingServiceSettings.Country);
                        mayContinue = true;
                    }

                    // With addressvals "Town:v;Street:w", the text built so far has Town=""
                    // replaced by Town="v". A name that has no empty attribute is not added. A
                    // segment without ':' throws, and anything after a second ':' is dropped.
                    // These values do not set mayContinue.
                    if (!string.IsNullOrEmpty(m_addressVals))
                    {
                        foreach (string val in m_addressVals.Split(';'))
                        {
                            string[] valArr = val.Split(':');
                            if (!string.IsNullOrEmpty(valArr[1]))
                            {
                                string replaceStr = string.Format("{0}=\"{1}\" ", valArr[0], lanvaTro2Service.Utils.EscapeString(valArr[1]));
                                string currentSb = sb.ToString();
                                currentSb = currentSb.Replace(string.Format("{0}=\"\"", valArr[0]), replaceStr);
                                sb.Remove(0, sb.Length);
                                sb.Append(currentSb);
                            }
                        }
                    }

                    sb.Append("/>");

                    // mayContinue becomes true only through a unique value, a non-empty text box
                    // or the country selector.
                    if (!mayContinue)
                    {
                        throw new Exception("No data was entered!");
                    }
                    break;
                case "delete":
                case "output":
                    return;
            }
            // Reached only for search, addnew or an unrecognised process; delete and output return
            // before it.
            Trace.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Returns true when any unique box holds text that is neither blank nor its DefaultValue.
        /// For example, a box holding "123" with mappings 1/T/C and 2/U/D, followed by a box
        /// holding "456" with 3/V/E, appends "123;456" and "1/T/C:2/U/D;3/V/E". The values go into
        /// the two fields rather than being returned.
        /// </summary>
        private bool IsUniqueSearch()
        {
            bool retVal = false;
            bool firstloop = true;


            foreach (FIWUniqueFieldTextBox ft in m_uniqueTextBoxes)
            {
                if (!string.IsNullOrEmpty(ft.Text.Trim()) && ft.Text != ft.DefaultValue)
                {
                    retVal = true;
                    if (!firstloop)
                    {
                        m_uniqueSearchValue.Append(";");
                        m_uniqueSearchDataSourceMappings.Append(";");
                    }
                    else
                    {
                        firstloop = false;
                    }

                    m_uniqueSearchValue.Append(ft.Text);

                    bool firstmapping = true;
                    foreach (UniqueFieldDataSourceMapping map in ft.DataSourceMappings)
                    {
                        if (!firstmapping)
                        {
                            m_uniqueSearchDataSourceMappings.Append(":");
                        }
                        else
                        {
                            firstmapping = false;
                        }

                        m_uniqueSearchDataSourceMappings.AppendFormat("{0}/{1}/{2}", map.DataSourceID, map.TableName, map.ColumnName);
                    }
                }
            }

            return retVal;
        }
    }
}
