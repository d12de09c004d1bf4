/*
 * Builds a contact search form at page init from an XML control configuration, then routes
 * postbacks into FIWFormProcessor operations and address lookups. OnInit must load the
 * configuration before it builds any controls, because every builder reads m_controlConfig.
 * Text-box changes reach Page_Load and FIWText_Changed, and buttons reach b_Click. The
 * m_formProcessed flag keeps those paths from running a search twice in one request. US lookups
 * call USAddressingWebService and inject client scripts, while UK and rest-of-world lookups
 * initialise a valsaDex session, search with its handle and parse the XML reply through
 * ValsaDexResults. Session values for the current ZIP and country feed the static type-down page
 * method.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Web;
using System.Web.Script.Services;
using System.Web.Security;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using lanvaTro2Site.valsaDex;
using AjaxControlToolkit;
using zalviRen;
using System.Text;
using System.Net;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using lanvaTro2Service;

namespace lanvaTro2Site
{
    /// <summary>
    /// The whole control tree is created in code on every request. The controls exist after OnInit,
    /// so ASP.NET can load their posted values and raise TextChanged and Click events for them.
    /// Most lookups by ID later in the request rely on the fixed prefixes and names assigned while
    /// the tree is built.
    /// </summary>
    public class Default : System.Web.UI.Page
    {
        /// <summary>
        /// These are the input field names that GetEnteredAddress joins, in this order, when no
        /// quick-search text is given. Each name is prefixed with m_txtBoxPrefix to find its text
        /// box, and names without a box on the page are skipped. ROW lookups also skip Department
        /// and Organization.
        /// </summary>
        private string[] m_addressLineElements = new string[]{"Department", "Organization", "FlatNo", "Premise", "Thoroughfare", "Address1", "Address2", "Address3", "Address4", "Address5", "Address6", "Address7", "Address8", "Address9", "Town", "Region", "Postcode"};
        /// <summary>
        /// App settings are read once per page instance, when its fields are initialised, and a
        /// missing key gives null. The URL is handed to FIWFormPanel.WebServiceUrl.
        /// </summary>
        private string m_url = ConfigurationManager.AppSettings["lanvaTroerviceUrl"];
        /// <summary>
        /// Used by InitialiseConfigurations unless a demo request finds its own configuration file.
        /// </summary>
        private string m_configFilePath = ConfigurationManager.AppSettings["configFilePath"];
        /// <summary>
        /// Loaded by InitialiseConfigurations. A load failure is only traced, and
        /// CreateFieldContainer then emits no address-mapping hidden fields.
        /// </summary>
        private string m_addressFormatConfigFilePath = ConfigurationManager.AppSettings["addressFormatConfigFilePath"];
        /// <summary>
        /// Maps each generated text box ID to its watermark label and is filled by AddTextBox and
        /// AddUniqueTextBox. Dictionary.Add throws on a repeated ID, so two enabled fields with the
        /// same name stop the page during init. CreateFieldContainer writes each pair into a hidden
        /// field only after all boxes are added.
        /// </summary>
        private Dictionary<string, string> m_boxesDefault = new Dictionary<string, string>();
        /// <summary>
        /// Holds one colour per results grid, in grid order, filled by CreateResultsContainer.
        /// OnPreRender indexes it with the same loop counter it uses for RecordCountTab_i, so both
        /// depend on ResultsGrids.Count being the same.
        /// </summary>
        private List<string> m_tabColor = new List<string>();
        /// <summary>
        /// Session keys shared between page instances and the static page methods, which have no
        /// page instance to read fields from.
        /// </summary>
        private const string CURRENT_ZIP_SESSION_VAR = "CurrentZip";
        private const string CURRENT_COUNTRY_SESSION_VAR = "CurrentCountry";
        /// <summary>
        /// Control IDs are built as prefix plus name, for example FIWTextBox + "Zip" gives
        /// "FIWTextBoxZip". CreateTrigger and every FindControl lookup rebuild the same strings, so
        /// a prefix change must apply in both places.
        /// </summary>
        private const string m_buttonPrefix = "FIWButton";
        private const string m_txtBoxPrefix = "FIWTextBox";
        private const string m_uniqueTxtBoxPrefix = "FIWUniqueFieldTextBox";
        private const string m_dtfPrefix = "FIWDataTransferField";
        private const string m_atfPrefix = "FIWAddressTransferField";
        /// <summary>
        /// ID of the hidden field that carries the identifier made by SetSessionIdentifier across
        /// postbacks. RunUSAjaxAddressing sends it to GetCityState.
        /// </summary>
        private const string m_hiddenSessionBox = "hidSessId";
        /// <summary>
        /// Fixed IDs of the message controls created by CreateWarningContainer and written by
        /// SetWarning.
        /// </summary>
        private const string m_resultsInfo = "FIWResultsInfo";
        private const string m_resultsWarning = "FIWResultsWarning";

        /// <summary>
        /// The generated form panel is added to form1 in OnInit, and most FindControl calls search
        /// from it.
        /// </summary>
        protected HtmlForm form1;
        protected ScriptManager scriptmanager1;

        /// <summary>
        /// Per-request flag, false at the start of each request. Page_Load, FIWText_Changed and the
        /// Search, Delete and Output branches of b_Click check or set it, so one postback runs
        /// FIWFormProcessor.Process at most once in those paths, even when a text change and a
        /// click arrive together.
        /// </summary>
        private bool m_formProcessed;
        /// <summary>
        /// Set in Page_Load from the posted event-target field, the ID of the control whose script
        /// raised the postback. It stays null on a first GET and is empty when the form named no
        /// event target. OnPreRender and FIWText_Changed read it later in the same request.
        /// </summary>
        private string m_postBackControl;
        private ControlConfiguration m_controlConfig;
        private AddressFormatConfiguration m_addressFormatConfiguration;
        /// <summary>
        /// Set by AddTextBox when it builds the selector. It blocks a second selector, adds
        /// update-panel triggers and makes Page_Load wire the selector's events. CreateContainer
        /// builds the field container first, so the flag is final before CreateResultsContainer
        /// reads it.
        /// </summary>
        private bool m_isAddressingServiceSelectorPresent;
        /// <summary>
        /// CreateResultsContainer scans this container for auto-postback text boxes, which requires
        /// CreateFieldContainer to run before it.
        /// </summary>
        private FIWFieldContainer m_fieldContainer;
        private FIWResultsContainer m_resultsContainer;
        private FIWAddNewContainer m_confirmContainer;
        private UpdatePanel m_updatePanelResults;
        private UpdatePanel m_updatePanelDTFields;
        private UpdatePanel m_updatePanelAddNew;

        /// <summary>
        /// Static because the page method GetTypeDown has no page instance. It goes through
        /// HttpContext.Current.Session, so it needs a request with session state.
        /// </summary>
        private static void SetCurrentZip(string currentZip)
        {
            HttpContext.Current.Session[CURRENT_ZIP_SESSION_VAR] = currentZip;
        }

        /// <summary>
        /// Returns an empty string when no ZIP has been stored yet, and that empty value is passed
        /// to the type-down service as is.
        /// </summary>
        private static string GetCurrentZip()
        {
            if (HttpContext.Current.Session[CURRENT_ZIP_SESSION_VAR] != null)
            {
                return HttpContext.Current.Session[CURRENT_ZIP_SESSION_VAR].ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Missing or empty session values fall back to "united states". As a result, GetTypeDown
        /// queries the US service unless another country has been put into the session.
        /// </summary>
        private static string GetCurrentCountry()
        {
            if (HttpContext.Current.Session[CURRENT_COUNTRY_SESSION_VAR] != null &&
                !string.IsNullOrEmpty(HttpContext.Current.Session[CURRENT_COUNTRY_SESSION_VAR].ToString()))
            {
                return HttpContext.Current.Session[CURRENT_COUNTRY_SESSION_VAR].ToString();
            }
            else
            {
                return "united states";
            }

        }
        
        /// <summary>
        /// InitialiseConfigurations runs before CreateFormPanel because every builder reads
        /// m_controlConfig and m_addressFormatConfiguration. It throws on an invalid configuration,
        /// and that exception ends the request before any controls exist. Controls added here take
        /// part in loading posted data and raising events.
        /// </summary>
        protected override void OnInit(System.EventArgs e)
        {
            InitialiseConfigurations();
            form1.Controls.Add(CreateFormPanel());
            base.OnInit(e);
        }

        #region page events
        /// <summary>
        /// Wires the selector's events on every request, because handlers attached in code are not
        /// kept between requests. On a postback it then handles a US live-address change at once
        /// and runs the search with the normalised result. On the first GET it creates the session
        /// identifier.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // register for the events here
            if (m_isAddressingServiceSelectorPresent)
            {
                // The ID matches the fixed ID AddTextBox gives the selector. The null check stops
                // the wiring if the control cannot be found from the page root.
                FIWAddressingServiceSelector selector = this.Page.FindControl("AddressingServiceSelector") as FIWAddressingServiceSelector;
                if (selector != null)
                {
                    // The settings object reads the service type from the selector's current
                    // state, so the TextChanged wiring below follows the type posted in this
                    // request.
                    FIWFormProcessor.AddressingServiceSettingsClass settings = new FIWFormProcessor.AddressingServiceSettingsClass(selector);

                    // b_Click casts the sender to FIWButton and switches on ButtonType, so the
                    // selector's lookup button reaches its AddressLookup branch through this
                    // handler.
                    selector.LookupButton.Click += new EventHandler(b_Click);

                    // Quick-search type-down is wired only for ROW or UK with their AJAX option
                    // on. A US selection never wires QuickSearchTextBox_TextChanged.
                    if ((settings.AddressingServiceType == FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.ROW &&
                         selector.IsROWAddressingAjaxEnabled) || (settings.AddressingServiceType == FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.UK &&
                         selector.IsUKAddressingAjaxEnabled))
                    {
                        selector.QuickSearchTextBox.TextChanged += new EventHandler(QuickSearchTextBox_TextChanged);
                    }
                }
            }

            if (IsPostBack)
            {
                // For a text box with AutoPostBack, ASP.NET's __doPostBack script places the
                // raising control's ID in the event-target field, and postEventSourceID is that
                // field's name.
                m_postBackControl = Request.Form[postEventSourceID];
                string LiveAddressReturn = "";
                // Postbacks with no named event target, such as a plain submit button, leave all
                // work to the control events.
                if (string.IsNullOrEmpty(m_postBackControl)) return;
                try
                {
                    Control c = form1.FindControl(m_postBackControl);
                    // Compares the exact type, so only FIWTextBox itself passes and derived box
                    // types are ignored here.
                    if (c.GetType() != typeof(FIWTextBox)) return;
                    FIWTextBox postbackControl = (FIWTextBox)c;
                    FIWFormProcessor processor = new FIWFormProcessor(postbackControl.FIWForm);
                    // A lookup runs only when the box holds real text and not its watermark label.
                    // The box also needs LiveAddress set and a US service selection. Text equal to
                    // Label means the user typed nothing, because AddTextBox starts each box with
                    // its label.
                    if (postbackControl.LiveAddress == true)
                    {
                        if (!string.IsNullOrEmpty(postbackControl.Text) &&
                            postbackControl.Text != postbackControl.Label &&
                            processor.AddressingServiceSettings.AddressingServiceType ==
                                  FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.US)
                        {
                            // LiveAddressReturn is filled with "Name:value;..." pairs, which
                            // Process receives as extra search input. Setting m_formProcessed
                            // stops FIWText_Changed from searching again later in this request.
                            RunUSAjaxAddressing(postbackControl, ref LiveAddressReturn);
                            processor.Process("search", LiveAddressReturn);
                            m_formProcessed = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The user sees only a generic message, and the exception text and stack go to
                    // System.Diagnostics.Trace between the marker lines.
                    SetWarning("An error occurred whilst processing the results - please contact your administrator for assistance");
                    System.Diagnostics.Trace.WriteLine("*** findIT S2 Diagnostics Start ***");
                    System.Diagnostics.Trace.Write(ex.Message);
                    System.Diagnostics.Trace.Write(ex.StackTrace);
                    System.Diagnostics.Trace.WriteLine("*** findIT S2 Diagnostics End ***");
                }
            }
            else SetSessionIdentifier();
        }

        /// <summary>
        /// Runs after all postback events, so the record counts and data-transfer values it reads
        /// are the ones this request's processing left behind.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (IsPostBack)
            {
                // One script per results tab, keyed "Javascript10", "Javascript11" and so on.
                // RegisterClientScriptBlock ignores a second block with the same type and key, so
                // each tab needs its own key. For three grids the page calls
                // AddResultsCountToTabs('0',n,colour) through ('2',n,colour). An empty count is
                // sent as "0".
                for (int i = 0; i < m_controlConfig.ResultsGrids.Count; i++)
                {
                    string name = "RecordCountTab_" + i;
                    FIWTabRecordCount count = (FIWTabRecordCount)form1.FindControl(name);
                     string rc = !string.IsNullOrEmpty(count.Value) ? count.Value : "0";
                    int prioritycount = 10 + i;

                    ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "Javascript" + prioritycount.ToString(), "javascript: AddResultsCountToTabs('" + i.ToString() + "','" + rc + "','" + m_tabColor[i] + "'); ", true);
                }

                // recase a name
                if (form1.FindControl(m_postBackControl) != null)
                {
                    if (form1.FindControl(m_postBackControl).GetType() == typeof(FIWTextBox))
                    {
                        FIWTextBox tb = (FIWTextBox)form1.FindControl(m_postBackControl);
                        if (tb.LiveAddress == false)
                        {
                            FIWDataTransferField dtf = (FIWDataTransferField)form1.FindControl(m_dtfPrefix + tb.MatchITField.ToString());
                            if (dtf != null)
                            {
                                // Escapes single quotes so the value fits inside the single-quoted
                                // JavaScript argument, for example O'Brien becomes O\'Brien.
                                string fieldvalue = dtf.Value.Replace("'", "\\'");
                                if (!string.IsNullOrEmpty(fieldvalue))
                                {
                                    // Shares the key "Javascript1" with no other script in this
                                    // class, so it is registered at most once per response.
                                    ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "Javascript1", "javascript: RecaseName('" + m_postBackControl + "','" + fieldvalue + "'); ", true);
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region find-IT S2 Address Lookup
        /// <summary>
        /// Chooses the US lookup by which field raised the event. Zip asks GetCityState for town
        /// and region, and Address1 asks GetDPV, with the ZIP, town and region boxes as context.
        /// Address2 and Region only register a client script. Results come back through
        /// addressreturn as "Name:value;..." text. Each branch registers its client script under
        /// the key "Javascript2", so only the first registration in a request takes effect.
        /// </summary>
        private void RunUSAjaxAddressing(FIWTextBox postbackControl, ref string addressreturn)
        {
            HiddenField sessionidfield = (HiddenField)form1.FindControl(m_hiddenSessionBox);
            FIWTextBox tb_zip = (FIWTextBox)form1.FindControl(m_txtBoxPrefix + MatchITFieldMappings.MatchITFields.Zip.ToString());
            FIWTextBox tb_town = (FIWTextBox)form1.FindControl(m_txtBoxPrefix + MatchITFieldMappings.MatchITFields.Town.ToString());
            FIWTextBox tb_region = (FIWTextBox)form1.FindControl(m_txtBoxPrefix + MatchITFieldMappings.MatchITFields.Region.ToString());
            SetWarning(string.Empty);

            // when the zip textbox caused the postback, store the current zip in the session for the type-down lookup.
            if(m_postBackControl.ToLower() == tb_zip.ID.ToLower())
            {
                SetCurrentZip(tb_zip.Text);
            }
            // Fields other than Zip, Address1, Address2 and Region do nothing here.
            switch (postbackControl.MatchITField)
            {
                case MatchITFieldMappings.MatchITFields.Zip:                    
                    if (!string.IsNullOrEmpty(postbackControl.Text) && postbackControl.Text != postbackControl.Label)
                    {
                        // The ZIP box's own watermark counts as empty, so a label-only box makes
                        // no service call. The GetCityState client script below is still
                        // registered in that case.
                        addressreturn = LookupCityState(postbackControl.Text, sessionidfield.Value);
                    }
                    ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "Javascript2", "javascript: GetCityState(); ", true);
                    break;
                case MatchITFieldMappings.MatchITFields.Address1:
                    if (!string.IsNullOrEmpty(postbackControl.Text) && postbackControl.Text != postbackControl.Label)
                    {
                        // Boxes still showing their watermark label are sent as empty strings,
                        // which decides whether LookUpAddress has enough input to call GetDPV.
                        string precity = tb_town.Text == tb_town.Label ? string.Empty : tb_town.Text;
                        string prestate = tb_region.Text == tb_region.Label ? string.Empty : tb_region.Text;
                        string prezip = tb_zip.Text == tb_zip.Label ? string.Empty : tb_zip.Text;
                        addressreturn = LookUpAddress(prezip, postbackControl.Text, precity, prestate);
                        ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "Javascript2", "javascript: GetAdrress1DPV('" + tb_town.Label + "','" + tb_region.Label + "'); ", true);
                    }
                    break;
                case MatchITFieldMappings.MatchITFields.Address2:
                    if (!string.IsNullOrEmpty(postbackControl.Text) && postbackControl.Text != postbackControl.Label)
                    {
                        ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "Javascript2", "javascript: ConfirmAddress(); ", true);
                    }
                    break;
                // Region changes never call the service. If Address2 is empty, the page asks the
                // client to run the DPV step, and if it has text, the page asks the client to
                // confirm the address. If Address2 shows only its label or is not on the page,
                // nothing is registered.
                case MatchITFieldMappings.MatchITFields.Region:
                    {
                        FIWTextBox tb_add2 = (FIWTextBox)form1.FindControl(m_txtBoxPrefix + MatchITFieldMappings.MatchITFields.Address2.ToString());
                        if (tb_add2 != null && tb_add2.Text != tb_add2.Label)
                        {
                            if (string.IsNullOrEmpty(tb_add2.Text))
                            {
                                ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "Javascript2", "javascript: GetAdrress1DPV('" + tb_town.Label + "','" + tb_region.Label + "'); ", true);
                            }
                            else
                            {
                                ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "Javascript2", "javascript: ConfirmAddress(); ", true);
                            }
                        }
                        break;
                    }                    
                default:
                    break;
            }
        }

        /// <summary>
        /// Converts the service reply "city$state..." into "Town:city;Region:state". A token of
        /// "Multiple" leaves that value blank so the user chooses. With fewer than two tokens, for
        /// example an error text, the result is "Town:;Region:".
        /// </summary>
        private string LookupCityState(string zipcode, string sessid)
        {
            // Example: a reply "Springfield$IL" gives "Town:Springfield;Region:IL", and
            // "Multiple$IL" gives "Town:;Region:IL". Tokens after the second are ignored.
            string city_state = GetCityState(zipcode, sessid);
            string[] tokens = city_state.Split(new char[] { '$' });
            StringBuilder returnstrRegion = new StringBuilder("Region:");
            StringBuilder returnstrTown = new StringBuilder("Town:");
            if (tokens.Length > 1)
            {
                switch (tokens[0])
                {
                    case "Multiple":
                        returnstrTown.Append("");
                        break;
                    default:
                        returnstrTown.Append(tokens[0]);
                        break;
                }
                switch (tokens[1])
                {
                    case "Multiple":
                        returnstrRegion.Append("");
                        break;
                    default:
                        returnstrRegion.Append(tokens[1]);
                        break;
                }
            }
            return string.Format("{0};{1}", returnstrTown.ToString(), returnstrRegion.ToString());
        }

        /// <summary>
        /// Returns an empty string unless a ZIP, or both a city and a state, are given, and in that
        /// case no service call is made. Example: zip "", city "Austin" and state "TX" with reply
        /// "78701$x$Austin$TX" gives "Postcode:78701;Town:;Region:". An error reply without '$'
        /// gives "Postcode:;Town:;Region:".
        /// </summary>
        private string LookUpAddress(string zipcode, string address1, string city, string state)
        {
            string ajaxlookupreturn = "";
            if (!string.IsNullOrEmpty(zipcode) || (!string.IsNullOrEmpty(city) && !string.IsNullOrEmpty(state)))
            {
                const string returndelimiter = ";";
                string returnpostcode = "Postcode:";
                string returncity = "Town:";
                string returnstate = "Region:";
                string returndpv = GetDPV(zipcode, address1, city, state);
                // The reply is '$'-separated with the ZIP at index 0, city at 2 and state at 3.
                // Only values the user left blank are filled.
                string[] tokensdpv = returndpv.Split(new char[] { '$' });
                if (tokensdpv.Length > 3)
                {
                    if (string.IsNullOrEmpty(zipcode)) returnpostcode += tokensdpv[0];
                    if (string.IsNullOrEmpty(city)) returncity += tokensdpv[2];
                    if (string.IsNullOrEmpty(state)) returnstate += tokensdpv[3];
                }
                ajaxlookupreturn = returnpostcode + returndelimiter + returncity + returndelimiter + returnstate;
            }
            return ajaxlookupreturn;
        }

        /// <summary>
        /// AJAX page method called by the AutoCompleteExtender made in CreateAutoCompleteExtender.
        /// The parameter names and types match that extender's context-key signature, and
        /// contextKey carries the session identifier. EnableSession is needed to read the stored
        /// ZIP and country. Non-US countries get an empty list, and any exception becomes a single
        /// suggestion holding the error text.
        /// </summary>
        [WebMethod(EnableSession = true), ScriptMethod]
        public static string[] GetTypeDown(string prefixText, int count, string contextKey)
        {
            string[] sresult;
            try
            {
                if (GetCurrentCountry().ToLower().StartsWith("united states"))
                {
                    string zipCode = GetCurrentZip();
                    USAddressingWebService.Service1 Proxy = new USAddressingWebService.Service1();
                    sresult = Proxy.getTypeDown(prefixText, count, contextKey, zipCode);
                }
                else
                {
                    sresult = new string[0];
                }
            }
            catch
            {
                sresult = new string[1];
                sresult[0] = "The addressing Service is not available or returning an error";
            }
            return sresult;
        }

        /// <summary>
        /// Also called on the server by LookUpAddress. On failure it returns a plain message in
        /// place of the '$'-separated reply. That message holds no '$', so LookUpAddress fills no
        /// values from it.
        /// </summary>
        [WebMethod, ScriptMethod]
        public static string GetDPV(string zip, string address1, string city, string state)
        {
            string dpvResult;
            try
            {
                USAddressingWebService.Service1 Proxy = new USAddressingWebService.Service1();
                dpvResult = Proxy.GetDPV(zip, address1, city, state);
            }
            catch
            {
                dpvResult = "The addressing Service is not available or returning an error";
            }            
            return dpvResult;
        }

        /// <summary>
        /// Client-callable wrapper around the service's ConfirmAddress. A failure returns the same
        /// fixed message text as a normal result, so callers cannot tell the two apart by type.
        /// </summary>
        [ScriptMethod, WebMethod]
        public static string ConfirmAddress(string zip, string address1, string apt, string city, string state)
        {
            string confirmResult;
            try
            {
                USAddressingWebService.Service1 Proxy = new USAddressingWebService.Service1();
                confirmResult = Proxy.ConfirmAddress(zip, address1, apt, city, state);
            }
            catch
            {
                confirmResult = "The addressing Service is not available or returning an error";
            }
            return confirmResult;
        }

        /// <summary>
        /// LookupCityState uses this on the server. The error message has no '$', so it turns into
        /// "Town:;Region:".
        /// </summary>
        [ScriptMethod, WebMethod]
        public static string GetCityState(string zip, string sessId)
        {
            string getCityStateResult;
            try
            {
                USAddressingWebService.Service1 Proxy = new USAddressingWebService.Service1();
                getCityStateResult = Proxy.GetCityState(zip, sessId);
            }
            catch
            {
                getCityStateResult = "The addressing Service is not available or returning an error";
            }
            return getCityStateResult;
        }
        #endregion

        #region lanvaTro2 Addressing Lookup
        
        /// <summary>
        /// Runs the valsaDex sequence in a fixed order. Initialize returns a handle, and the handle
        /// drives either SingleSearch or RefineSearch. The reply fills the address-transfer hidden
        /// fields, sets a coloured status message and asks the client to copy the fields. Every
        /// failure is thrown as an exception and turned into a red warning by the catch, so callers
        /// never see an exception from here.
        /// </summary>
        private void RunUKandROWAddressing(FIWFormProcessor.AddressingServiceSettingsClass addressServiceSettings, ControlConfiguration.ModulesConfiguration.AddressingServiceConfiguration.Credentials serviceCredentials, string inputAddress)
        {
            try
            {
                // An empty input never reaches the service and shows "An error occurred calling
                // the Addressing Service - No address was entered!".
                if (string.IsNullOrEmpty(inputAddress))
                {
                    throw new Exception("No address was entered!");
                }

                // create the lanvaTro2Address service instance we will use to process results
                valsaDex.lanvaTro2Addressing serviceProxy = new valsaDex.lanvaTro2Addressing();

                // call the service to call InitialiseAddressingService
                string initResult = serviceProxy.Initialize(serviceCredentials.DataSet, serviceCredentials.IPAddress, serviceCredentials.Account, serviceCredentials.Client);

                // pass in the lookup type so that ValsaDexResults understands the results
                ValsaDexResults serviceInitResults = new ValsaDexResults(initResult,
                                                                                addressServiceSettings.AddressingServiceType);

                // ValsaDexResults never throws. Parse and service errors arrive as Success false
                // with ErrorMessage set.
                if (serviceInitResults.Success == false)
                {
                    throw new Exception(string.Format("Initialise Error - {0}",
                                                      serviceInitResults.ErrorMessage));
                }

                // if we are here then it was successful 
                int addressingServiceHandle = 0;

                // GetResultItem returns "" when the reply had no handle element, and TryParse then
                // fails, so an initialise reply without a numeric handle stops here.
                if (int.TryParse(serviceInitResults.GetResultItem("handle"),
                                 out addressingServiceHandle) == false)
                {
                    throw new Exception(string.Format("Initialise Error - Unable to parse handle '{0}' as an integer",
                                                      serviceInitResults.GetResultItem("handle")));
                }

                // call the lanvaTro2Address web service to perform the search.
                // at this point we need to check that we either performing a search or refining a search
                // we do this by checking if the lookup combo box has a value. if it does then the user
                // has select an ambiguty and we call RefineSearch. otherwise we call SingleSearch
                FIWAddressingServiceSelector control = (FIWAddressingServiceSelector)Page.FindControl("AddressingServiceSelector");
                string searchResult;
                // A selected ambiguity must be two '$'-separated parts, for example "X$Y" calls
                // RefineSearch(handle, "X", "Y", ""). One part or three parts throw the format
                // error.
                if (String.IsNullOrEmpty(control.SelectedAmbiguity) == true)
                {
                    searchResult = serviceProxy.Search(addressingServiceHandle,
                                                       valsaDex.SearchType.SingleSearch,
                                                       inputAddress, string.Empty);
                }
                else
                {
                    string[] ambiguityComponents = control.SelectedAmbiguity.Split(new char[] { '$' });

                    if (ambiguityComponents.Length != 2)
                    {
                        throw new Exception("An error occured parsing an ambiguity selection - invalid format");
                    }

                    searchResult = serviceProxy.RefineSearch(addressingServiceHandle,
                                                            ambiguityComponents[0],
                                                            ambiguityComponents[1],
                                                            string.Empty);
                }

                ValsaDexResults addressResult = new ValsaDexResults(searchResult,
                                                                                addressServiceSettings.AddressingServiceType);

                if (addressResult.Success == false)
                {
                    // the exception handler writes the message to the page.
                    throw new Exception(string.Format("Search Error - {0}",
                                                      addressResult.ErrorMessage));
                }

                // now go through the output fields and set the value of the related ATFields.
                foreach (ControlConfiguration.OutputField outputField in m_controlConfig.OutputFields.Values)
                {
                    if (outputField.enabled == true && outputField.type.ToLower() == "ukandrowaddressing")
                    {
                        FIWAddressTransferField fwiAddressTransferControl = (FIWAddressTransferField)Page.FindControl(m_atfPrefix + outputField.name);
                        if (fwiAddressTransferControl != null)
                        {
                            // For UK postcodes, runs of spaces are squeezed to one before
                            // splitting, and three or more parts keep only the first two. Example:
                            // "XY1  2AB" becomes "XY1 2AB", which has two parts, so the raw value
                            // is kept. "XY 12A 3B" has three parts and becomes "XY 12A".
                            // FormatPostcode in ValsaDexResults can add a second space to a code
                            // that already held one.
                            if (addressServiceSettings.AddressingServiceType == FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.UK &&
                                outputField.name.ToLower() == "postcode")
                            {
                                StringBuilder onespace = new StringBuilder(addressResult.GetResultItem(outputField.name));
                                while (onespace.ToString().IndexOf("  ") != -1)
                                    onespace.Replace("  ", " ");
                                string[] pcparts = onespace.ToString().Split(new char[] { ' ' });
                                if (pcparts.Length > 2)
                                {
                                    fwiAddressTransferControl.Value = string.Format("{0} {1}", pcparts[0], pcparts[1]);
                                }
                                else
                                {
                                    fwiAddressTransferControl.Value = addressResult.GetResultItem(outputField.name);
                                }
                            }
                            else
                            {
                                fwiAddressTransferControl.Value = addressResult.GetResultItem(outputField.name);
                            }
                        }
                    }
                }

                // The status message is coloured by WarningLevel. TransferAddressFields then
                // receives the country, the Result enum name, and the status and match-level
                // codes, and it decides on the client which fields to copy.
                SetWarning(addressResult.AddressResultStatus.Message, addressResult.AddressResultStatus.WarningLevel);
                // now we need to call the client side to transfer the 
                // address data to the controls that it has been mapped to.
                ScriptManager.RegisterClientScriptBlock(this, GetType(),
                                                        "Javascript2",
                                                        String.Format("javascript: TransferAddressFields('{0}', '{1}', '{2}', '{3}');",
                                                                      addressServiceSettings.Country,
                                                                      addressResult.AddressResultStatus.Result.ToString(),
                                                                      addressResult.AddressResultStatus.Status,
                                                                      addressResult.AddressResultStatus.MatchLevel),
                                                        true);
            }
            catch (Exception ex)
            {
                // The catch covers every earlier step, so the user sees messages such as
                // "Initialise Error - ..." or "Search Error - ..." after this prefix.
                SetWarning(string.Format("An error occurred calling the Addressing Service - {0}",
                                         ex.Message));

            }
        }

        #endregion

        #region form processes
        /// <summary>
        /// Handles every button made by CreateButton with eventfire set, plus the selector's lookup
        /// button wired in Page_Load. The processor is built from the button's FIWForm. Search,
        /// Delete and Output respect m_formProcessed, and Reset and AddNew do not check it.
        /// </summary>
        protected void b_Click(object sender, System.EventArgs e)
        {
            FIWButton fiwButton = (FIWButton)sender;

            try
            {
                FIWFormProcessor processor = new FIWFormProcessor(fiwButton.FIWForm);
                
                switch (fiwButton.ButtonType)
                {
                    case (FIWButton.ButtonTypes.Search):
                        if (!m_formProcessed)
                        {
                            processor.Process("search");
                            m_formProcessed = true;
                        }
                        break;
                    case (FIWButton.ButtonTypes.Delete):
                        if (!m_formProcessed)
                        {
                            processor.Process("delete");
                            m_formProcessed = true;
                        }
                        break;
                    // Process("output") is expected to leave a file at OutputFilePath. When the
                    // file exists, its bytes are sent as a CSV attachment named results.csv.
                    case (FIWButton.ButtonTypes.Output):
                        if (!m_formProcessed)
                        {
                            processor.Process("output");
                            m_formProcessed = true;
                            string filePath = processor.OutputFilePath;
                            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                            {
                                // The code below outputs the file to your browser.
                                byte[] bytes = File.ReadAllBytes(filePath);
                                Response.ContentType = "text/csv";
                                string fileName = "results";
                                // The next line sets the name of the output file.
                                Response.AddHeader("content-disposition", "attachment; filename=" + fileName + ".csv");
                                Response.BufferOutput = true;
                                Response.OutputStream.Write(bytes, 0, bytes.Length);
                                // Response.End stops the request by raising ThreadAbortException.
                                // The catch below writes no text for Output buttons, so nothing is
                                // added to the file body.
                                Response.End();
                            }
                        }
                        break;
                    // Redirecting to AbsolutePath drops the query string, so the next request is a
                    // fresh GET. That GET runs without demo=true and creates a new session
                    // identifier.
                    case (FIWButton.ButtonTypes.Reset):
                        processor.Reset();
                        m_confirmContainer.Hide();
                        Response.Redirect(HttpContext.Current.Request.Url.AbsolutePath);
                        break;
                    // Runs even when the form was already processed. When new entries are enabled,
                    // it fills the parent-account list from the processor. It then pre-fills the
                    // confirm panel from the FullName and Organization transfer fields. Either
                    // field is optional and gives an empty string when its output is not
                    // configured.
                    case (FIWButton.ButtonTypes.AddNew):
                        processor.Process("addnew");
                        m_formProcessed = true;

                        if (m_controlConfig.NewEntrySettings.IsEnabled)
                        {
                            m_confirmContainer.PopulateParentAccountDropDown(processor.AccountIDsAndNames);
                            string fullname = string.Empty;
                            FIWDataTransferField fullnamedt =
                                (FIWDataTransferField)FindControl(m_dtfPrefix + "FullName");
                            if (fullnamedt != null)
                            {
                                fullname = fullnamedt.Value;
                            }
                            string organisation = string.Empty;
                            FIWDataTransferField orgdt =
                                (FIWDataTransferField)FindControl(m_dtfPrefix + "Organization");
                            if (orgdt != null)
                            {
                                organisation = orgdt.Value;
                            }

                            m_confirmContainer.Show(fullname, organisation);
                        }
                        break;
                    // For US, each box counts only when the boxes before it in the chain zip →
                    // region → address1 → address2 are filled. The deepest filled box chooses the
                    // RunUSAjaxAddressing branch. Example: zip and region filled with address1
                    // blank selects the Region branch, and a blank zip selects nothing. The
                    // returned text is not used here.
                    case FIWButton.ButtonTypes.AddressLookup:
                        {
                            SetWarning(string.Empty);
                            switch (processor.AddressingServiceSettings.AddressingServiceType)
                            {
                                case FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.US:
                                    FIWTextBox zipBox = (FIWTextBox)form1.FindControl(m_txtBoxPrefix + MatchITFieldMappings.MatchITFields.Zip.ToString());
                                    FIWTextBox regionBox = (FIWTextBox)form1.FindControl(m_txtBoxPrefix + MatchITFieldMappings.MatchITFields.Region.ToString());
                                    FIWTextBox address1Box = (FIWTextBox)form1.FindControl(m_txtBoxPrefix + MatchITFieldMappings.MatchITFields.Address1.ToString());
                                    FIWTextBox address2Box = (FIWTextBox)form1.FindControl(m_txtBoxPrefix + MatchITFieldMappings.MatchITFields.Address2.ToString());
                                    FIWTextBox addressescontrol = null;
                                    if (zipBox.Text != zipBox.Label && !string.IsNullOrEmpty(zipBox.Text))
                                    {
                                        addressescontrol = zipBox;
                                        if (regionBox.Text != regionBox.Label && !string.IsNullOrEmpty(regionBox.Text))
                                        {
                                            addressescontrol = regionBox;
                                            if (address1Box.Text != address1Box.Label && !string.IsNullOrEmpty(address1Box.Text))
                                            {
                                                addressescontrol = address1Box;
                                                if (address2Box.Text != address2Box.Label && !string.IsNullOrEmpty(address2Box.Text))
                                                {
                                                    addressescontrol = address2Box;
                                                }
                                            }
                                        }
                                    }

                                    if (addressescontrol != null)
                                    {
                                        string addressreturn = string.Empty;
                                        RunUSAjaxAddressing(addressescontrol, ref addressreturn);
                                    }
                                    break;
                                
                                // UK and ROW use the same routine with different credential sets
                                // from the modules configuration.
                                case FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.UK:
                                    string ukaddress = GetEnteredAddress(processor.AddressingServiceSettings.Country, FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.UK);
                                    RunUKandROWAddressing(processor.AddressingServiceSettings, m_controlConfig.Modules.UKAddressingServiceConfiguration.ServiceCredentials, ukaddress);
                                    break;
                                case FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.ROW:
                                    string rowaddress = GetEnteredAddress(processor.AddressingServiceSettings.Country, FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.ROW);
                                    RunUKandROWAddressing(processor.AddressingServiceSettings, m_controlConfig.Modules.ROWAddressingServiceConfiguration.ServiceCredentials, rowaddress);
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception text is HTML-encoded before it is written directly into the
                // response.
                if (fiwButton.ButtonType != FIWButton.ButtonTypes.Output)
                {
                    Response.Write(HttpUtility.HtmlEncode(ex.Message));    
                }

            }
        }

        /// <summary>
        /// Prefers the quick-search text, compared without case against the "address lookup"
        /// placeholder, and passes it through ParseInputAddress with the selector's country.
        /// Otherwise it joins the filled address boxes in m_addressLineElements order. Example
        /// (UK): Premise "10", Thoroughfare "High St" and Town "Foo" give "10, High St, Foo". For
        /// other types the country is added before trailing commas and spaces are removed.
        /// </summary>
        private string GetEnteredAddress(string country, FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes lookupType)
        {
            StringBuilder address = new StringBuilder();

            FIWAddressingServiceSelector control = (FIWAddressingServiceSelector)FindControl("AddressingServiceSelector");
            FIWFormProcessor.AddressingServiceSettingsClass settings = new FIWFormProcessor.AddressingServiceSettingsClass(control);
            if (control != null && !string.IsNullOrEmpty(control.QuickSearchTextBox.Text) &&
                control.QuickSearchTextBox.Text.ToLower() != "address Lookup".ToLower())
            {
                address.Append(ParseInputAddress(control.QuickSearchTextBox.Text, settings.Country));
            }
            else
            {
                foreach (string addressLineElement in m_addressLineElements)
                {
                    if (lookupType == FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.ROW &&
                        (addressLineElement.ToLower() == "department" || addressLineElement.ToLower() == "organization"))
                    {
                        continue;
                    }
                    FIWTextBox fiwTextBox = (FIWTextBox)Page.FindControl(m_txtBoxPrefix + addressLineElement);
                    if (fiwTextBox != null && !string.IsNullOrEmpty(fiwTextBox.Text) &&
                        fiwTextBox.Text != fiwTextBox.Label)
                    {
                        address.AppendFormat("{0}, ", fiwTextBox.Text);
                    }
                }

                // strip down extra comma and space from end of string - but only if its actually holds some content
                if (address.Length > 0)
                {
                    // add the country to the entered address unless this is a UK lookup.
                    if (lookupType != FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.UK)
                    {
                        address.AppendFormat(", {0}", country);
                    }

                    // Removes the ", " left by the last AppendFormat. The surrounding length test
                    // keeps this loop off an empty builder.
                    while (address[address.Length - 1] == ',' || address[address.Length - 1] == ' ')
                    {
                        address.Remove(address.Length - 1, 1);
                    }
                }
            }
            return address.ToString();
        }
        #endregion

        #region event handlers
        /// <summary>
        /// TextChanged handler for auto-postback boxes. It relies on m_postBackControl set in
        /// Page_Load, and skips the work when Page_Load already processed the form. The US lookup
        /// result is passed to the search as its address values.
        /// </summary>
        protected void FIWText_Changed(object sender, EventArgs e)
        {
            string normalizedAddress = "";
            if (!string.IsNullOrEmpty(m_postBackControl) && !m_formProcessed)
            {
                try
                {
                    Control c = form1.FindControl(m_postBackControl);
                    // Same exact-type test as in Page_Load. A null or non-FIWTextBox target
                    // returns, or is caught below.
                    if (c.GetType() != typeof(FIWTextBox)) return;
                    FIWTextBox postbackControl = (FIWTextBox)c;
                    FIWFormProcessor processor = new FIWFormProcessor(postbackControl.FIWForm);
                    // The US lookup may already have run in Page_Load. In that case
                    // m_formProcessed is true and this handler does nothing at all.
                    if (postbackControl.LiveAddress == true && processor.AddressingServiceSettings.AddressingServiceType == FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.US)
                    {
                        RunUSAjaxAddressing(postbackControl, ref normalizedAddress);
                    }
                    // A LiveMatching box searches on every change, and for non-US boxes
                    // normalizedAddress stays "".
                    if (postbackControl.LiveMatching &&!m_formProcessed)
                    {
                        SetWarning(string.Empty);
                        processor.Process("search", normalizedAddress);
                        m_formProcessed = true;
                    }
                }
                catch (Exception ex)
                {
                    SetWarning("An error occurred whilst processing the results - please contact your administrator for assistance");
                    System.Diagnostics.Trace.WriteLine("*** findIT S2 Diagnostics Start ***");
                    System.Diagnostics.Trace.Write(ex.Message);
                    System.Diagnostics.Trace.Write(ex.StackTrace);
                    System.Diagnostics.Trace.WriteLine("*** findIT S2 Diagnostics End ***");
                }
            }
        }

        /// <summary>
        /// Wired in Page_Load only when UK or ROW type-down is enabled. It ignores empty text and
        /// the placeholder, compared without case. Any service type other than UK uses the ROW
        /// credentials.
        /// </summary>
        private void QuickSearchTextBox_TextChanged(object sender, EventArgs e)
        {
            TextBox tb = (TextBox)sender;

            if (string.IsNullOrEmpty(tb.Text) || tb.Text.ToLower() == "address Lookup".ToLower())
            {
                return;
            }

            // good so lets now get the options to go and perform an ajax lookup.
            FIWAddressingServiceSelector control =
                (FIWAddressingServiceSelector)Page.FindControl("AddressingServiceSelector");
            FIWFormProcessor.AddressingServiceSettingsClass settings =
                new FIWFormProcessor.AddressingServiceSettingsClass(control);

            ControlConfiguration.ModulesConfiguration.AddressingServiceConfiguration.Credentials creds =
                 settings.AddressingServiceType == FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.UK ? 
                 m_controlConfig.Modules.UKAddressingServiceConfiguration.ServiceCredentials:
                 m_controlConfig.Modules.ROWAddressingServiceConfiguration.ServiceCredentials;

            string parsedInput = ParseInputAddress(tb.Text,
                                                   settings.Country);
            
            RunUKandROWAddressing(settings, creds, parsedInput);
        }

        /// <summary>
        /// Countries other than the United Kingdom, Canada and Australia get "input, country"
        /// unchanged. For those three, a 2- or 3-part comma list is reordered so the postcode comes
        /// last. Example with "Canada": "A1B 2C3, Sometown" gives " Sometown, A1B 2C3, Canada",
        /// keeping each token's own spaces. One part, more than three parts, or no recognised
        /// postcode leaves the input as typed. The country is appended for every country except the
        /// United Kingdom.
        /// </summary>
        private string ParseInputAddress(string rawInput, string country)
        {
            if ((country.ToLower() != "united kingdom") && (country.ToLower() != "canada") && (country.ToLower() != "australia"))
            {
                // raw input will be OK for everything else
                return string.Format("{0}, {1}", rawInput, country);
            }

            // we need to determine where the post code is
            string premise = string.Empty;
            string town = string.Empty;
            string postCode = string.Empty;
            StringBuilder newSearchstring = new StringBuilder();

            string[] tokens = rawInput.Split(new char[] { ',' });
            // Positions are tested in order, so the first token that passes IsPostCode is treated
            // as the postcode.
            if (tokens.Length == 1 || tokens.Length > 3)
            {
                // do nothing new search string is the raw input
                newSearchstring.Append(rawInput);
            }
            else if (tokens.Length == 2)
            {
                // find which one is the post code
                if (IsPostCode(tokens[0], country))
                {
                    // postcode is first
                    town = tokens[1];
                    postCode = tokens[0];
                    newSearchstring.AppendFormat("{0}, {1}", town, postCode);
                }
                else if (IsPostCode(tokens[1], country))
                {
                    // postcode is the second
                    town = tokens[0];
                    postCode = tokens[1];
                    newSearchstring.AppendFormat("{0}, {1}", town, postCode);
                }
                else
                {
                    // do nothing new search string is the raw input
                    newSearchstring.Append(rawInput);
                }

            }
            else
            {
                // find which one is the post code
                if (IsPostCode(tokens[0], country))
                {
                    // postcode is the first
                    premise = tokens[1];
                    town = tokens[2];
                    postCode = tokens[0];
                    newSearchstring.AppendFormat("{0}, {1}, {2}", premise, town, postCode);
                }
                else if (IsPostCode(tokens[1], country))
                {
                    // postcode is the second
                    premise = tokens[0];
                    town = tokens[2];
                    postCode = tokens[1];
                    newSearchstring.AppendFormat("{0}, {1}, {2}", premise, town, postCode);
                }
                else if (IsPostCode(tokens[2], country))
                {
                    // postcode is in the third position
                    premise = tokens[0];
                    town = tokens[1];
                    postCode = tokens[2];
                    newSearchstring.AppendFormat("{0}, {1}, {2}", premise, town, postCode);
                }
                else
                {
                    // do nothing new search string is the raw input
                    newSearchstring.Append(rawInput);
                }
            }

            // The country is appended as given, not lower-cased, and the comparison ignores case.
            if (newSearchstring.Length > 0 && (country.ToLower() != "united kingdom"))
            {
                newSearchstring.AppendFormat(", {0}", country);
            }

            // strip down extra comma and space from end of string
            while (newSearchstring[newSearchstring.Length - 1] == ',' || newSearchstring[newSearchstring.Length - 1] == ' ')
            {
                newSearchstring.Remove(newSearchstring.Length - 1, 1);
            }
            return newSearchstring.ToString();
        }

        /// <summary>
        /// The match ignores case. Any country other than the three listed never reports a
        /// postcode.
        /// </summary>
        private bool IsPostCode(string postCode, string country)
        {
            switch (country.ToLower())
            {
                case "united kingdom":
                    return IsUKPostCode(postCode);
                case "canada":
                    return IsCanadaPostCode(postCode);
                case "australia":
                    return IsAustraliaPostCode(postCode);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The test looks only at the last three characters, which must be a digit followed by two
        /// non-digits. The string must also be at least five characters long. Example: "XY1 2AB"
        /// passes, while "XY12" (too short) and "XY1 22B" fail.
        /// </summary>
        private bool IsUKPostCode(string postcode)
        {
            // UK PostCodes are always at least 5 chars long so make sure the search
            // string is at least 5 chars 
            if (postcode.Length < 5)
            {
                return false;
            }
            int x = 0;
            // UK postcodes end with num[0-9], alp[A-Z], finally alp[a-Z]
            if (int.TryParse(postcode[postcode.Length - 3].ToString(), out x))
            {
                if (!int.TryParse(postcode[postcode.Length - 2].ToString(), out x))
                {
                    if (!int.TryParse(postcode[postcode.Length - 1].ToString(), out x))
                    {
                        // found full post code
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Spaces are removed first, so "A1B 2C3" and "A1B2C3" both pass. Positions 0, 2 and 4 only
        /// need to be non-digits, so any such character is accepted there, not just letters.
        /// </summary>
        private bool IsCanadaPostCode(string postcode)
        {
            //Canadian postcodes have formate alpha-numeric-alpha  numeric-alpha-numeric => "A1A 1A1"
            string requiredFormat = postcode.Replace(" ", "").Trim();
            if (requiredFormat.Length != 6)
            {
                return false;
            }
            int x = 0;
            if (!int.TryParse(requiredFormat[0].ToString(), out x))
            {
                if (int.TryParse(requiredFormat[1].ToString(), out x))
                {
                    if (!int.TryParse(requiredFormat[2].ToString(), out x))
                    {
                        if (int.TryParse(requiredFormat[3].ToString(), out x))
                        {
                            if (!int.TryParse(requiredFormat[4].ToString(), out x))
                            {
                                if (int.TryParse(requiredFormat[5].ToString(), out x))
                                {
                                    // found full canadian post code
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Spaces are removed first, so "20 00" passes as well as "2000". Any other character makes
        /// it fail.
        /// </summary>
        private bool IsAustraliaPostCode(string postcode)
        {
            //Australia postcodes have 4 digit 
            string requiredFormat = postcode.Replace(" ", "").Trim();
            if (requiredFormat.Length != 4)
            {
                return false;
            }
            int x = 0;
            if (int.TryParse(requiredFormat[0].ToString(), out x))
            {
                if (int.TryParse(requiredFormat[1].ToString(), out x))
                {
                    if (int.TryParse(requiredFormat[2].ToString(), out x))
                    {
                        if (int.TryParse(requiredFormat[3].ToString(), out x))
                        {
                            // found Australian post code
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        #endregion

        #region private methods
        /// <summary>
        /// With ?demo=true, compared without case, the install root comes from the default value of
        /// the application's registry key under HKLM Software. The Wow6432Node view is tried first,
        /// then the plain one. A demo configuration file in its config folder replaces the normal
        /// path when it exists. A missing key or a configuration with ConfigurationStatus false
        /// throws and stops page init.
        /// </summary>
        private void InitialiseConfigurations()
        {
            if (!string.IsNullOrEmpty(Request.QueryString["demo"]) && Request.QueryString["demo"].ToLower()=="true")
            {
                // we are performing a demo
                RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\findIT S2", false);
                if (softwareKey == null)
                {
                    softwareKey = Registry.LocalMachine.OpenSubKey("Software\\findIT S2", false);
                }

                if (softwareKey == null)
                {
                    throw new Exception("Unable to open findIT S2 Registry Key");
                }
                string rootpath = Path.Combine(softwareKey.GetValue(string.Empty).ToString(), "config");

                string democonfigfile = Path.Combine(rootpath, "findITConfiguration_Demo.xml");

                if (File.Exists(democonfigfile))
                {
                    m_controlConfig = new ControlConfiguration(democonfigfile);
                }
                else
                {
                    m_controlConfig = new ControlConfiguration(m_configFilePath);
                }
            }
            else
            {
                m_controlConfig = new ControlConfiguration(m_configFilePath);
            }

            if (!m_controlConfig.ConfigurationStatus)
            {
                throw new Exception(m_controlConfig.ErrorMessage);
            }
            // Address-format loading may fail without stopping the page. The error is only traced,
            // and IsLoaded stays false for CreateFieldContainer.
            m_addressFormatConfiguration = new AddressFormatConfiguration(m_addressFormatConfigFilePath);
            if (!m_addressFormatConfiguration.IsLoaded)
            {
                System.Diagnostics.Trace.WriteLine(m_addressFormatConfiguration.ErrorMessage);
            }
        }

        /// <summary>
        /// Builds the hidden data-carrying controls inside one update panel. "matchit" outputs get
        /// a FIWDataTransferField whose name must parse as a MatchITFields member.
        /// "ukandrowaddressing" outputs get a FIWAddressTransferField plus entries in two parallel
        /// comma lists. Example: Premise with level 3 and Postcode with level 1 give
        /// "Premise,Postcode" and "3,1". The nested braces only scope the hidden fields, and the
        /// panel joins fc last.
        /// </summary>
        private void AddDataTransferFields(FIWFieldContainer fc)
        {
            m_updatePanelDTFields = new UpdatePanel();
            m_updatePanelDTFields.ID = "updatePanelDTFields";
            StringBuilder dfAvailableAddressFields = new StringBuilder();
            StringBuilder dfMinTransferMatchLevels = new StringBuilder();
            bool first = true;
            foreach (ControlConfiguration.OutputField outputField in m_controlConfig.OutputFields.Values)
            {
                if (outputField.enabled)
                {
                    switch (outputField.type.ToLower())
                    {
                        case "matchit":
                        {
                            FIWDataTransferField dataTransferField = new FIWDataTransferField();
                            // Enum.Parse is case-sensitive and throws on an unknown name, so each
                            // "matchit" output name must equal a MatchITFields member exactly.
                            dataTransferField.MatchITFieldMapping =
                                (MatchITFieldMappings.MatchITFields)Enum.Parse(typeof (MatchITFieldMappings.MatchITFields),
                                                                               outputField.name);
                            dataTransferField.ID = m_dtfPrefix + outputField.name;
                            m_updatePanelDTFields.ContentTemplateContainer.Controls.Add(dataTransferField);
                            break;
                        }
                        case "ukandrowaddressing":
                        {
                            // Only later entries are preceded by a comma, so the two lists never
                            // start with one and their positions stay aligned.
                            if (first == true)
                            {
                                first = false;
                            }
                            else
                            {
                                dfAvailableAddressFields.Append(",");
                                dfMinTransferMatchLevels.Append(",");
                            }
                            dfAvailableAddressFields.Append(outputField.name);
                            dfMinTransferMatchLevels.Append(outputField.minTransferMatchLevel);

                            FIWAddressTransferField addressTransferField = new FIWAddressTransferField();
                            addressTransferField.ID = m_atfPrefix + outputField.name;
                            m_updatePanelDTFields.ContentTemplateContainer.Controls.Add(addressTransferField);

                            break;
                        }
                        default:
                            break;
                    }
                }
            }
            {
                HiddenField availablefields = new HiddenField();
                availablefields.ID = "hfAvailableAddressFields";
                availablefields.Value = dfAvailableAddressFields.ToString();
                m_updatePanelDTFields.ContentTemplateContainer.Controls.Add(availablefields);
                {
                    HiddenField matchlevels = new HiddenField();
                    matchlevels.ID = "hfMinTransferMatchLevels";
                    matchlevels.Value = dfMinTransferMatchLevels.ToString();
                    m_updatePanelDTFields.ContentTemplateContainer.Controls.Add(matchlevels);
                    {
                        // The parent-account and entity-type fields start empty on every page
                        // build.
                        HiddenField parentAccountID = new HiddenField();
                        parentAccountID.ID = "hfParentAccountID";
                        parentAccountID.Value = string.Empty;
                        m_updatePanelDTFields.ContentTemplateContainer.Controls.Add(parentAccountID);
                        {
                            HiddenField parentAccountName = new HiddenField();
                            parentAccountName.ID = "hfParentAccountName";
                            parentAccountName.Value = string.Empty;
                            m_updatePanelDTFields.ContentTemplateContainer.Controls.Add(parentAccountName);
                            {
                                HiddenField parentNewEntityType = new HiddenField();
                                parentNewEntityType.ID = "hfNewEntityType";
                                parentNewEntityType.Value = string.Empty;
                                m_updatePanelDTFields.ContentTemplateContainer.Controls.Add(parentNewEntityType);
                                fc.Controls.Add(m_updatePanelDTFields);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every button here is visible and wired to b_Click. AddNew appears only with new entries
        /// enabled, matching the triggers added in CreateResultsContainer and
        /// CreateAddNewContainer.
        /// </summary>
        private void AddSubmit(FIWFieldContainer fc)
        {
            Panel buttonsContainer = new Panel();
            buttonsContainer.CssClass = "buttons";
            if (m_controlConfig.NewEntrySettings.IsEnabled)
            {
                buttonsContainer.Controls.Add(CreateButton("AddNew", "Add New", true, true));
            }
            buttonsContainer.Controls.Add(CreateButton("Search", "Search", true, true));
            buttonsContainer.Controls.Add(CreateButton("Reset", "Reset", true, true));
            fc.AddField(buttonsContainer);
        }

        /// <summary>
        /// Works like a watermarked text box. Each datasource value is "table/column" or only
        /// "column". Example: "Contacts/Email" gives table Contacts and column Email. "Email" gives
        /// an empty table and column Email. "a/b/c" uses a and b and drops c. The warning image ID
        /// is the field name plus "warning" and starts hidden.
        /// </summary>
        private void AddUniqueTextBox(ControlConfiguration.UniqueField field, FIWFieldContainer fc)
        {
            FIWUniqueFieldTextBox uniqueFieldTextBox = new FIWUniqueFieldTextBox();
            uniqueFieldTextBox.ID = m_uniqueTxtBoxPrefix + field.name;
            uniqueFieldTextBox.DefaultValue = field.label;

            uniqueFieldTextBox.Attributes.Add("onfocus",
                                              string.Format("OnFocus('{0}', '{1}')",
                                                            uniqueFieldTextBox.ID, field.label));
            uniqueFieldTextBox.Attributes.Add("onblur",
                                              string.Format("OnBlur('{0}', '{1}')",
                                                            uniqueFieldTextBox.ID, field.label));
            uniqueFieldTextBox.CssClass = "watermark";
            uniqueFieldTextBox.Text = field.label;
            m_boxesDefault.Add(uniqueFieldTextBox.ID, field.label);
            foreach(string dataSourceID in field.datasources.Keys)
            {
                UniqueFieldDataSourceMapping dataSourceMapping = new UniqueFieldDataSourceMapping();
                dataSourceMapping.DataSourceID = dataSourceID;
                string[] tableCol = field.datasources[dataSourceID].Split(new char[] { '/' });
                if (tableCol.Length > 1)
                {
                    dataSourceMapping.TableName = tableCol[0];
                    dataSourceMapping.ColumnName = tableCol[1];
                }
                else
                {
                    dataSourceMapping.TableName = "";
                    dataSourceMapping.ColumnName = tableCol[0];
                }
                uniqueFieldTextBox.DataSourceMappings.Add(dataSourceMapping);
            }
            Image warning = new Image();
            warning.Height = 13;
            warning.Width = 13;
            warning.ID = field.name + "warning";
            warning.Style.Value = "visibility:hidden";
            Panel field2 = new Panel();
            field2.CssClass = "field";
            field2.Controls.Add(uniqueFieldTextBox);
            field2.Controls.Add(warning);
            fc.AddField(field2);
        }

        /// <summary>
        /// Creates a FIWTextBox for text fields or the single addressing-service selector, inside a
        /// "field" panel. Other field types add an empty panel. A box posts back when live update
        /// or live address is on, and TextChanged then goes to FIWText_Changed. A live-address
        /// Address1 box also gets the type-down extender, which is added to the container ahead of
        /// the box's own panel.
        /// </summary>
        private void AddTextBox(ControlConfiguration.InputField field, FIWFieldContainer fc)
        {
            Panel field2 = new Panel();
            field2.CssClass = "field";
            if (field.GetType() == typeof(ControlConfiguration.TextInputField))
            {
                ControlConfiguration.TextInputField textInputField =
                    (ControlConfiguration.TextInputField)field;

                FIWTextBox fiwTextBox = new FIWTextBox();
                fiwTextBox.ID = m_txtBoxPrefix + textInputField.Name;
                // The field name must be an exact MatchITFields member, otherwise Enum.Parse
                // throws during init.
                fiwTextBox.MatchITField = (MatchITFieldMappings.MatchITFields)Enum.Parse(typeof(MatchITFieldMappings.MatchITFields), textInputField.Name);
                fiwTextBox.AutoPostBack = (textInputField.IsLiveUpdateEnabled || textInputField.IsLiveAddressEnabled);
                fiwTextBox.LiveAddress = textInputField.IsLiveAddressEnabled;
                fiwTextBox.LiveMatching = textInputField.IsLiveUpdateEnabled;
                fiwTextBox.IsAddressInput = textInputField.IsAddressInput;
                fiwTextBox.Label = textInputField.Label;
                if (fiwTextBox.AutoPostBack == true)
                {
                    fiwTextBox.TextChanged += new EventHandler(FIWText_Changed);
                    if (fiwTextBox.LiveAddress == true && fiwTextBox.MatchITField == MatchITFieldMappings.MatchITFields.Address1)
                    {
                        fc.AddField(CreateAutoCompleteExtender(fiwTextBox.ID));
                    }
                }
                // OnFocus and OnBlur receive the label, and the box starts with its label as text.
                // Across this class, Text equal to Label is treated as an empty box.
                fiwTextBox.Attributes.Add("onfocus", string.Format("OnFocus('{0}', '{1}')", fiwTextBox.ID, textInputField.Label));
                fiwTextBox.Attributes.Add("onblur", string.Format("OnBlur('{0}', '{1}')", fiwTextBox.ID, textInputField.Label));
                fiwTextBox.CssClass = "watermark";
                fiwTextBox.Text = textInputField.Label;
                m_boxesDefault.Add(fiwTextBox.ID, textInputField.Label);
                Image warning = new Image();
                warning.Height = 13;
                warning.Width = 13;
                warning.ID = field.Name + "warning";
                warning.Style.Value = "visibility:hidden";
                field2.Controls.Add(warning);
                field2.Controls.Add(fiwTextBox);
            }
            else if (field.GetType() == typeof(ControlConfiguration.AddressingServiceSelectorInputField))
            {
                if (m_isAddressingServiceSelectorPresent)
                {
                    // A second selector in the configuration throws during OnInit, because
                    // Page_Load, the triggers and FindControl all use the single fixed ID
                    // "AddressingServiceSelector".
                    throw new Exception("Only one addressing service selector permitted on page - please amend the control configuration accordingly.");
                }

                FIWAddressingServiceSelector addressingServiceSelector = new FIWAddressingServiceSelector((ControlConfiguration.AddressingServiceSelectorInputField)field,m_controlConfig);
                addressingServiceSelector.ID = "AddressingServiceSelector";
                field2.Controls.Add(addressingServiceSelector);
                m_isAddressingServiceSelectorPresent = true;
            }
            fc.AddField(field2);
        }

        /// <summary>
        /// Messages without a level are shown in red.
        /// </summary>
        private void SetWarning(string warningMessage)
        {
            SetWarning(warningMessage, WarningLevels.Red);
        }
        /// <summary>
        /// Green, Amber and Red map to 00BB00, E68A00 and EE0000, and any other value uses red. The
        /// message is HTML-encoded inside a font tag. An empty message writes nothing, so the
        /// previous text stays as it was.
        /// </summary>
        private void SetWarning(string warningMessage, WarningLevels warningLevel)
        {
            string MsgCol = string.Empty;
            switch (warningLevel)
            {
                case WarningLevels.Green:
                    MsgCol = "00BB00";
                    break;
                case WarningLevels.Amber:
                    MsgCol = "E68A00";
                    break;
                case WarningLevels.Red:
                    MsgCol = "EE0000";
                    break;
                default:
                    MsgCol = "EE0000";
                    break;
            }
            FIWResultsInfo rsltinfo = (FIWResultsInfo)form1.FindControl(m_resultsInfo);

            if (rsltinfo != null && !string.IsNullOrEmpty(warningMessage))
            {
                rsltinfo.Text = string.Format("<font color=\"{0}\">{1}</font><br />", MsgCol, HttpUtility.HtmlEncode(warningMessage));
            }
        }

        /// <summary>
        /// The identifier joins the current tick count and a random number below 1000 as text. The
        /// hidden field is written only when empty, so the posted value survives later postbacks.
        /// The same value becomes the extender's ContextKey, which GetTypeDown then receives.
        /// </summary>
        private void SetSessionIdentifier()
        {
            HiddenField hdnsessionidfield = (HiddenField)form1.FindControl(m_hiddenSessionBox);
            if (string.IsNullOrEmpty(hdnsessionidfield.Value))
            {
                Random r1 = new Random();
                hdnsessionidfield.Value = DateTime.Now.Ticks.ToString() + r1.Next(1000).ToString();
            }
            AutoCompleteExtender aceControl = (AutoCompleteExtender)form1.FindControl("aeAddress");
            if (aceControl != null)
            {
                aceControl.ContextKey = hdnsessionidfield.Value;
            }
        }

        /// <summary>
        /// SetWarning finds the info control through its fixed ID, so this container must be in the
        /// tree under form1.
        /// </summary>
        private FIWWarningContainer CreateWarningContainer()
        {
            FIWWarningContainer warningContainer = new FIWWarningContainer();
            FIWResultsInfo resultsInfo = new FIWResultsInfo();
            resultsInfo.ID = m_resultsInfo;
            warningContainer.InfoPanel.Controls.Add(resultsInfo);
            FIWResultsWarnings resultsWarning = new FIWResultsWarnings();
            resultsWarning.ID = m_resultsWarning;
            warningContainer.InfoPanel.Controls.Add(resultsWarning);
            return warningContainer;
        }

        /// <summary>
        /// The root control that OnInit adds to form1. Everything else hangs below it.
        /// </summary>
        private FIWFormPanel CreateFormPanel()
        {
            FIWFormPanel formPanel = new FIWFormPanel();
            formPanel.WebServiceUrl = m_url;
            formPanel.Controls.Add(CreateContainer());
            return formPanel;
        }
        private Panel m_container;

        /// <summary>
        /// The order matters. CreateFieldContainer fills m_fieldContainer and
        /// m_isAddressingServiceSelectorPresent, which CreateResultsContainer then reads.
        /// m_container is assigned before CreateOutputDeleteButtonContainer, which adds to it
        /// directly.
        /// </summary>
        private Panel CreateContainer()
        {
            m_container = new Panel();
            m_container.CssClass = "controlContainer";
            m_container.Controls.Add(CreateFieldContainer());
            m_container.Controls.Add(CreateOutputDeleteButtonContainer());
            m_container.Controls.Add(CreateResultsContainer());
            m_container.Controls.Add(CreateAddNewContainer());
            Panel clear = new Panel();
            clear.CssClass = "clear";
            m_container.Controls.Add(clear);
            return m_container;
        }

        /// <summary>
        /// Requires an address input field keyed "Country" that is an
        /// AddressingServiceSelectorInputField, otherwise the lookup or cast throws during init.
        /// Delete and Output are visible and labelled only when the default home country is "united
        /// kingdom" (any case). Otherwise they are hidden with empty text.
        /// </summary>
        private Panel CreateOutputDeleteButtonContainer()
        {
            string countryDefaultValue = ((ControlConfiguration.AddressingServiceSelectorInputField)m_controlConfig.AddressInputFields["Country"]).DefaultHomeCountry;
            bool showUkButtons = countryDefaultValue.ToLower() == "united kingdom";
            Panel outputDeleteButtons = new Panel();
            outputDeleteButtons.CssClass = "buttonsOutputDelete";
            outputDeleteButtons.Controls.Add(CreateButton("Delete", "Delete", true, showUkButtons));
            Label label2 = new Label();
            label2.Text = showUkButtons ? "Process Right To Be Forgotten   " : "";
            label2.CssClass = "labelsOutputDelete";

            //ReSharper disable LocalizableElement
            outputDeleteButtons.Controls.Add(label2);
            //ReSharper restore LocalizableElement

            outputDeleteButtons.Controls.Add(CreateButton("Output", "Output", true, showUkButtons));
            Label label3 = new Label();
            label3.Text = showUkButtons ? "Output to file for Subject Access Request   " : "";
            label3.CssClass = "labelsOutputDelete";
            //ReSharper disable LocalizableElement
            outputDeleteButtons.Controls.Add(label3);
            //ReSharper restore LocalizableElement
            
            m_container.Controls.Add(outputDeleteButtons);
            return outputDeleteButtons;
        }

        /// <summary>
        /// Builds the input area in display order: progress logos, optional unique fields, Contact
        /// fields, Address fields, then buttons and the data-transfer panel. Hidden state follows:
        /// the session field, one record-count control per results grid, each box's default label
        /// and the address-format mappings. The default-label loop must run after every AddTextBox
        /// call so m_boxesDefault is complete.
        /// </summary>
        private FIWFieldContainer CreateFieldContainer()
        {
            m_fieldContainer = new FIWFieldContainer();
            Panel progressDiv = new Panel();
            progressDiv.CssClass = "divprogress";
            progressDiv.ID = "progressDiv";
            Panel staticLogo = new Panel();
            staticLogo.ID = "staticLogo";
            Image imgStatic = new Image();
            imgStatic.ImageUrl = "images/findit_static.gif";
            imgStatic.CssClass = "progressimage";
            staticLogo.Controls.Add(imgStatic);
            staticLogo.Style.Value = "display:block";
            Panel movingLogo = new Panel();
            movingLogo.ID = "movingLogo";
            Image imgMoving = new Image();
            imgMoving.ImageUrl = "images/findit_animated.gif";
            imgMoving.CssClass = "progressimage";
            movingLogo.Controls.Add(imgMoving);
            // The animated logo starts hidden and the static one shown. They are separate panels
            // so the display can be switched on the client.
            movingLogo.Style.Value = "display:none";
            progressDiv.Controls.Add(movingLogo);
            progressDiv.Controls.Add(staticLogo);
            m_fieldContainer.Controls.Add(progressDiv);
            Panel br = new Panel();
            br.CssClass = "fieldseparator";
            Panel brSpacer = new Panel();
            brSpacer.CssClass = "spacer";
            br.Controls.Add(brSpacer);

            m_fieldContainer.AddField(br);

            // The "Unique Fields" heading depends on the total count, so it shows even when every
            // unique field is disabled.
            if (m_controlConfig.UniqueFields.Values.Count > 0)
            {
                Panel uniqueFieldLabel = new Panel();
                uniqueFieldLabel.CssClass = "fieldLbl";
                Label uniqueFieldLabelText = new Label();
                uniqueFieldLabelText.Text = "Unique Fields";
                uniqueFieldLabelText.Font.Size = FontUnit.Small;
                uniqueFieldLabel.Controls.Add(uniqueFieldLabelText);

                m_fieldContainer.AddField(uniqueFieldLabel);
                
                foreach (ControlConfiguration.UniqueField field in m_controlConfig.UniqueFields.Values)
                {
                    if (field.isEnabled)
                    {
                        AddUniqueTextBox(field, m_fieldContainer);
                    }
                }
                Panel footer = new Panel();
                footer.CssClass = "fieldseparator";
                Panel footerSpacer = new Panel();
                footerSpacer.CssClass = "spacer";
                footer.Controls.Add(footerSpacer);
                m_fieldContainer.AddField(footer);
            }
            {
                Panel divider = new Panel();
                divider.CssClass = "fieldLbl";
                Label dividertext = new Label();
                dividertext.Text = "Contact";
                dividertext.Font.Size = FontUnit.Small;
                divider.Controls.Add(dividertext);

                m_fieldContainer.AddField(divider);

                foreach (ControlConfiguration.InputField field in m_controlConfig.ContactInputFields.Values)
                {
                    if (field.IsEnabled)
                    {
                        AddTextBox(field, m_fieldContainer);
                    }
                }
                {
                    Panel linebreak = new Panel();
                    linebreak.CssClass = "fieldseparator";
                    Panel linebreakSpacer = new Panel();
                    linebreakSpacer.CssClass = "spacer";
                    linebreak.Controls.Add(linebreakSpacer);
                    m_fieldContainer.AddField(linebreak);

                    Panel div2 = new Panel();
                    div2.CssClass = "fieldLbl";
                    Label div2text = new Label();
                    div2text.Text = "Address";
                    div2text.Font.Size = FontUnit.Small;
                    div2.Controls.Add(div2text);

                    m_fieldContainer.AddField(div2);

                    foreach (ControlConfiguration.InputField field in m_controlConfig.AddressInputFields.Values)
                    {
                        if (field.IsEnabled)
                        {
                            AddTextBox(field, m_fieldContainer);
                        }
                    }

                    Panel addupdate = new Panel();
                    addupdate.CssClass = "fieldseparator";
                    Panel addupdateSpacer = new Panel();
                    addupdateSpacer.CssClass = "spacer";
                    addupdate.Controls.Add(addupdateSpacer);
                    m_fieldContainer.AddField(addupdate);
                    {
                        Panel footer2 = new Panel();
                        footer2.CssClass = "fieldseparator";
                        Panel footer2Line = new Panel();
                        footer2Line.CssClass = "lineseparator";
                        footer2.Controls.Add(footer2Line);
                        m_fieldContainer.AddField(footer2);
                        AddSubmit(m_fieldContainer);
                        AddDataTransferFields(m_fieldContainer);

                        // These triggers let the selector's child controls refresh the transfer
                        // fields without a full postback. The IDs must equal the IDs the selector
                        // gives its dropdown, button and quick-search box.
                        if (m_isAddressingServiceSelectorPresent)
                        {
                            AsyncPostBackTrigger trigger = new AsyncPostBackTrigger();
                            trigger.ControlID = "dd_AddressingServiceSelector";
                            trigger.EventName = "SelectedIndexChanged";
                            m_updatePanelDTFields.Triggers.Add(trigger);

                            AsyncPostBackTrigger trigger2 = new AsyncPostBackTrigger();
                            trigger2.ControlID = "btn_AddressingServiceSelector";
                            trigger2.EventName = "Click";
                            m_updatePanelDTFields.Triggers.Add(trigger2);

                            AsyncPostBackTrigger trigger3 = new AsyncPostBackTrigger();
                            trigger3.ControlID = "tb_quickSearch";
                            trigger3.EventName = "TextChanged";
                            m_updatePanelDTFields.Triggers.Add(trigger3);
                        }

                        HiddenField field2 = new HiddenField();
                        field2.ID = m_hiddenSessionBox;
                        m_fieldContainer.Controls.Add(field2);

                        // RecordCountTab_i matches the names OnPreRender casts to
                        // FIWTabRecordCount, one per results grid.
                        for (int i = 0; i < m_controlConfig.ResultsGrids.Count; i++)
                        {
                            FIWTabRecordCount cnt = new FIWTabRecordCount();
                            cnt.ID = "RecordCountTab_" + i;
                            m_fieldContainer.Controls.Add(cnt);
                        }

                        // Hidden field IDs follow "hf{boxID}Default", for example
                        // hfFIWTextBoxZipDefault holding that box's label.
                        foreach (string box in m_boxesDefault.Keys)
                        {
                            HiddenField hg = new HiddenField();
                            hg.ID = string.Format("hf{0}Default", box);
                            hg.Value = m_boxesDefault[box];
                            m_fieldContainer.Controls.Add(hg);
                        }

                        // One hidden field per configured country, named
                        // "hf{Country}AddressTransferMappings" and holding that configuration's
                        // MappingsToString text.
                        if (m_addressFormatConfiguration.IsLoaded)
                        {
                            foreach (AddressFormatConfiguration.Configuration config in m_addressFormatConfiguration.Configurations)
                            {
                                HiddenField hg = new HiddenField();
                                hg.ID = string.Format("hf{0}AddressTransferMappings", config.Country);
                                hg.Value = config.MappingsToString();
                                m_fieldContainer.Controls.Add(hg);
                            }
                        }
                        return m_fieldContainer;
                    }
                }
            }
        }


        /// <summary>
        /// The results live in a conditional update panel. Search, Delete and Reset clicks refresh
        /// it, and AddNew clicks do too when new entries are enabled. With live matching or live US
        /// addressing on, every auto-postback text box also triggers it. Each results grid becomes
        /// a tab, and the warning container shares the panel, so messages refresh with the results.
        /// </summary>
        private FIWResultsContainer CreateResultsContainer()
        {
            m_resultsContainer = new FIWResultsContainer();
            m_resultsContainer.ID = "resultsContainer";
            m_updatePanelResults = new UpdatePanel();
            m_updatePanelResults.UpdateMode = UpdatePanelUpdateMode.Conditional;
            m_updatePanelResults.ID = "updatePanelData";
            m_updatePanelResults.ChildrenAsTriggers = true;
            m_updatePanelResults.Triggers.Add(CreateTrigger(m_buttonPrefix, "Search", "Click"));
            m_updatePanelResults.Triggers.Add(CreateTrigger(m_buttonPrefix, "Delete", "Click"));
            m_updatePanelResults.Triggers.Add(CreateTrigger(m_buttonPrefix, "Reset", "Click"));
            if (m_controlConfig.NewEntrySettings.IsEnabled)
            {
                m_updatePanelResults.Triggers.Add(CreateTrigger(m_buttonPrefix, "AddNew", "Click"));
            }
            if (m_controlConfig.Modules.LiveMatchingEnabled || m_controlConfig.Modules.LiveUSAddressingEnabled)
            {

                List<FIWTextBox> txtboxes = GetTextBoxes(m_fieldContainer.FieldsContainer);
                foreach (FIWTextBox txtbox in txtboxes)
                {
                    if (!string.IsNullOrEmpty(txtbox.ID) && txtbox.AutoPostBack)
                    {
                        // The trigger ID is rebuilt as FIWTextBox plus the box's MatchITFields
                        // name. This matches AddTextBox only because that method names boxes after
                        // the same field name it parses into MatchITField.
                        m_updatePanelResults.Triggers.Add(CreateTrigger(m_txtBoxPrefix, txtbox.MatchITField.ToString(), "TextChanged"));
                    }
                }
            }
            Panel data = new Panel();
            TabContainer TabControl = new TabContainer();
            TabControl.TabStripPlacement = AjaxControlToolkit.TabStripPlacement.Top;
            TabControl.CssClass = "customTab";
            TabControl.ID = "TabControl";
            // Tab i holds grid "resultsGrid{i}" and adds its colour to m_tabColor at index i,
            // which OnPreRender relies on.
            for (int i = 0; i < m_controlConfig.ResultsGrids.Count; i++)
            {
                TabPanel TabControlPanel = new TabPanel();
                FIWResultsGrid resultsGrid = new FIWResultsGrid(m_controlConfig.ResultsGrids[i], m_controlConfig.NewEntrySettings);
                m_tabColor.Add(resultsGrid.ResultGridConfig.TabColor);
                resultsGrid.AllowSorting = true;
                resultsGrid.CssClass = "adjustable";
                resultsGrid.ID = "resultsGrid" + i.ToString();
                Panel p = new Panel();
                p.CssClass = "data";
                p.Controls.Add(resultsGrid);

                TabControlPanel.ID = "tabPanel" + i.ToString();
                TabControlPanel.HeaderText = resultsGrid.ResultGridConfig.Title;
                TabControlPanel.Controls.Add(p);
                TabControl.Tabs.Add(TabControlPanel);
            }
            data.Controls.Add(TabControl);
            data.Controls.Add(CreateWarningContainer());

            m_updatePanelResults.ContentTemplateContainer.Controls.Add(data);

            if (m_isAddressingServiceSelectorPresent)
            {
                AsyncPostBackTrigger trigger = new AsyncPostBackTrigger();
                trigger.ControlID = "btn_AddressingServiceSelector";
                trigger.EventName = "Click";
                m_updatePanelResults.Triggers.Add(trigger);
            }

            m_updatePanelResults.Update();
            m_resultsContainer.Controls.Add(m_updatePanelResults);
            return m_resultsContainer;
        }

        /// <summary>
        /// The confirm panel starts hidden on every build. b_Click shows it after AddNew, and the
        /// Reset branch hides it again.
        /// </summary>
        private UpdatePanel CreateAddNewContainer()
        {
            m_updatePanelAddNew = new UpdatePanel();
            m_updatePanelAddNew.UpdateMode = UpdatePanelUpdateMode.Conditional;
            m_updatePanelAddNew.ID = "updatePanelConf";
            m_updatePanelAddNew.ChildrenAsTriggers = true;
            m_confirmContainer = new FIWAddNewContainer(m_buttonPrefix, m_controlConfig);
            m_confirmContainer.Hide();
            if (m_controlConfig.NewEntrySettings.IsEnabled)
            {
                m_updatePanelAddNew.Triggers.Add(CreateTrigger(m_buttonPrefix, "AddNew", "Click"));
            }
            // CreateTrigger maps the "FIWLinkButton" prefix to m_buttonPrefix, so this trigger
            // targets "FIWButtonCancel".
            m_updatePanelAddNew.Triggers.Add(CreateTrigger("FIWLinkButton", "Cancel", "Click"));
            m_updatePanelAddNew.ContentTemplateContainer.Controls.Add(m_confirmContainer);
            return m_updatePanelAddNew;
        }

        /// <summary>
        /// The fixed ID "aeAddress" is what SetSessionIdentifier looks up to set ContextKey.
        /// Suggestions start after 5 typed characters with a 200 ms interval and come from the
        /// GetTypeDown page method.
        /// </summary>
        private AutoCompleteExtender CreateAutoCompleteExtender(string id) 
        {
            AutoCompleteExtender autoCompleteExtender = new AutoCompleteExtender();
            autoCompleteExtender.ID = "aeAddress";
            autoCompleteExtender.MinimumPrefixLength = 5;
            autoCompleteExtender.ServiceMethod = "GetTypeDown";
            autoCompleteExtender.FirstRowSelected = true;
            autoCompleteExtender.UseContextKey = true;
            autoCompleteExtender.TargetControlID = id;
            autoCompleteExtender.CompletionInterval = 200;
            autoCompleteExtender.CompletionListCssClass = "listMain";
            autoCompleteExtender.CompletionListItemCssClass = "itemsMain";
            autoCompleteExtender.CompletionListHighlightedItemCssClass = "itemsSelected";
            return autoCompleteExtender;
        }

        /// <summary>
        /// type must name a ButtonTypes member exactly, because Enum.Parse is case-sensitive. The
        /// ID becomes "FIWButton" plus that name. A hidden button gets Visible false and empty
        /// text, and ASP.NET does not render invisible controls. Each known type gets its access
        /// key from the configuration.
        /// </summary>
        private FIWButton CreateButton(string type, string text, bool eventfire, bool visible)
        {
            FIWButton button = new FIWButton();
            button.ButtonType = (FIWButton.ButtonTypes)Enum.Parse(typeof(FIWButton.ButtonTypes), type);
            button.ID = m_buttonPrefix + button.ButtonType.ToString();
            button.Text = text;
            if (!visible)
            {
                button.Visible = false;
                button.Text = "";
            }
            switch (type)
            {
                case "Search":
                    button.AccessKey = m_controlConfig.ControlAltKeys.SearchButton;
                    button.CssClass = "buttonsSearchReset";
                    break;
                case "Delete":
                    button.AccessKey = m_controlConfig.ControlAltKeys.DeleteButton;
                    break;
                case "Output":
                    button.AccessKey = m_controlConfig.ControlAltKeys.OutputButton;
                    break;
                case "Reset":
                    button.AccessKey = m_controlConfig.ControlAltKeys.ResetButton;
                    button.CssClass = "buttonsSearchReset";
                    break;
                case "AddNew":
                    button.AccessKey = m_controlConfig.ControlAltKeys.AddNewButton;
                    button.CssClass = "addNew";
                    break;
                default:
                    break;
            }
            if (eventfire)
            {
                button.Click += new EventHandler(b_Click);
            }
            return button;
        }

        /// <summary>
        /// The FIWButton and FIWLinkButton prefixes both resolve to "FIWButton", and any other
        /// prefix resolves to "FIWTextBox". Example: ("FIWLinkButton", "Cancel", "Click") gives
        /// ControlID "FIWButtonCancel".
        /// </summary>
        private AsyncPostBackTrigger CreateTrigger(string type, string name, string eventname)
        {
            string buttonType = string.Empty;
            AsyncPostBackTrigger trigger = new AsyncPostBackTrigger();
            if(type == m_buttonPrefix || type == "FIWLinkButton")
            {
                buttonType = m_buttonPrefix;
            }
            else
            {
                buttonType = m_txtBoxPrefix;
            }
            trigger.ControlID = buttonType + name;
            trigger.EventName = eventname;
            return trigger;
        }

        /// <summary>
        /// Returns one entry for each direct child of the given control, so the list can hold
        /// placeholders. CreateResultsContainer keeps only entries with an ID and AutoPostBack set.
        /// </summary>
        private List<FIWTextBox> GetTextBoxes(Control controls)
        {
            List<FIWTextBox> boxes = new List<FIWTextBox>();
            foreach (Control cntrl in controls.Controls)
            {
                boxes.Add(GetTextBox(cntrl));
            }
            return boxes;
        }
        /// <summary>
        /// Returns the first child whose exact type is FIWTextBox. When none is found it returns a
        /// new FIWTextBox with no ID, which the caller's ID test then drops.
        /// </summary>
        private FIWTextBox GetTextBox(Control controls)
        {
            FIWTextBox fiw = new FIWTextBox();
            if (controls.HasControls())
            {
                foreach (Control cntrl in controls.Controls)
                {
                    if (cntrl.GetType() == typeof(FIWTextBox))
                    {
                        fiw = (FIWTextBox)cntrl;
                        return fiw;
                    }
                    else
                    {
                        if (cntrl.HasControls())
                        {
                            GetTextBox(cntrl);
                        }
                    }
                }
            }
            return fiw;
        }
        #endregion

        /// <summary>
        /// SetWarning turns these into colours, and ValsaDexResults assigns them from the status
        /// and match level.
        /// </summary>
        public enum WarningLevels
        {
            Green,
            Amber,
            Red
        }

        /// <summary>
        /// Parses one XML reply from the valsaDex service, either an Initialize reply with a handle
        /// or a search reply with an address. The constructor does all parsing, and any failure,
        /// including a thrown exception, becomes Success false with ErrorMessage set.
        /// </summary>
        public class ValsaDexResults
        {
            private bool m_success = false;
            public bool Success
            {
                get
                {
                    return m_success;
                }
            }
            private string m_errorMessage = string.Empty;
            public string ErrorMessage
            {
                get
                {
                    return m_errorMessage;
                }
            }

            /// <summary>
            /// StringDictionary stores keys in lower case and its Add throws on a repeated key. Two
            /// address child elements with the same name, in any case, therefore make the whole
            /// reply a failure through the catch in Initialise.
            /// </summary>
            private StringDictionary m_resultItems = new StringDictionary();
            #region ResultsStatus
            /// <summary>
            /// As a struct field it starts zeroed. Result therefore reads Success (the first
            /// member) and WarningLevel Green until Initialise assigns them, as after a handle-only
            /// reply.
            /// </summary>
            public struct ResultStatus
            {
                public enum Results
                {
                    Success,
                    NeedMoreInfo,
                    NoMatchFound,
                    InsufficientInformationSubmitted,
                    MultipleResultsFound,
                    ForeignTermsDetected,
                    Failure
                };
                public Results Result;
                public WarningLevels WarningLevel;
                public string Status;
                public string MatchLevel;
                public string Message;
            };

            private ResultStatus m_resultStatus;
            public ResultStatus AddressResultStatus
            {
                get
                {
                    return m_resultStatus;
                }
            }
            #endregion

            public ValsaDexResults(string xml, FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes processType)
            {
                Initialise(xml, processType);
            }

            /// <summary>
            /// The lookup ignores case. A missing item returns "" and never null, which callers
            /// rely on for TryParse and string tests.
            /// </summary>
            public string GetResultItem(string itemName)
            {
                if (m_resultItems.ContainsKey(itemName.ToLower()) == false)
                {
                    return string.Empty;
                }
                return m_resultItems[itemName.ToLower()];
            }

            /// <summary>
            /// The reply's root must hold a "success" element. When that is false, "error/message"
            /// and the optional "error/number" form ErrorMessage. When it is true, a "handle"
            /// element wins, and otherwise every child of "address" becomes a result item and the
            /// status fields are derived from "rescode", "outputstatus" and "matchlvl".
            /// </summary>
            private void Initialise(string xml, FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes processType)
            {
                try
                {
                    XmlDocument rootdoc = ConfigurationFileReader.LoadDocumentFromString(xml);

                    XmlNode successNode = ConfigurationFileReader.SelectOptionalNode(rootdoc.DocumentElement,
                                                                                     "success");

                    if (successNode == null)
                    {
                        m_success = false;
                        m_errorMessage = "Could not locate 'success' node.";
                        return;
                    }

                    m_success = ConfigurationFileReader.GetBooleanValue(rootdoc.DocumentElement, "success");
                    if (m_success == false)
                    {
                        XmlNode error_numberNode = ConfigurationFileReader.SelectOptionalNode(rootdoc.DocumentElement,
                                                                                              "error/number");
                        XmlNode error_messageNode = ConfigurationFileReader.SelectOptionalNode(rootdoc.DocumentElement,
                                                                                              "error/message");

                        // Example: number 12 with message "Bad input" gives "Error code - 12.  Bad
                        // input", and with no number only the unescaped message is kept.
                        if (error_messageNode == null)
                        {
                            m_errorMessage = "Could not locate error message node.";
                        }
                        else if (error_numberNode == null)
                        {
                            m_errorMessage = Utils.UnescapeString(error_messageNode.InnerText);
                        }
                        else
                        {
                            m_errorMessage = string.Format("Error code - {0}.  {1}",
                                                           error_numberNode.InnerText, Utils.UnescapeString(error_messageNode.InnerText));
                        }
                    }
                    else
                    {
                        // the success node will either contain a search handle or
                        // an address.
                        XmlNode handleNode = ConfigurationFileReader.SelectOptionalNode(rootdoc.DocumentElement,
                                                                                        "handle");

                        if (handleNode != null)
                        {
                            m_resultItems.Add("handle", handleNode.InnerText);
                        }
                        else
                        {
                            XmlNode addressNode = ConfigurationFileReader.SelectOptionalNode(rootdoc.DocumentElement,
                                                                                             "address");

                            if (addressNode != null)
                            {
                                foreach (XmlNode field in addressNode.ChildNodes)
                                {
                                    // Only UK postcodes are reformatted with FormatPostcode before
                                    // they are stored.
                                    if (processType == FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.UK && field.Name.ToLower() == "postcode")
                                    {
                                        // add the value - but unescape XML special characters first
                                        m_resultItems.Add(field.Name.ToLower(), FormatPostcode(Utils.UnescapeString(field.InnerText)));
                                    }
                                    else
                                    {
                                        // add the value - but unescape XML special characters first
                                        m_resultItems.Add(field.Name.ToLower(), Utils.UnescapeString(field.InnerText));
                                    }
                                }
                                // check if we can now build the address
                                string resultmessage = string.Empty;
                                // rescode "1" counts as Success only when subbuilding,
                                // buildingname or buildingnumber has a value, otherwise it means
                                // NeedMoreInfo. Codes 0 and 2–5 map directly. Any other code
                                // leaves resultmessage empty and Result at its default.
                                switch (GetResultItem("rescode"))
                                {
                                    case "0":
                                        resultmessage = "failure";
                                        m_resultStatus.Result = ResultStatus.Results.Failure;
                                        break;
                                    case "1":
                                        if (!string.IsNullOrEmpty(GetResultItem("subbuilding")) || !string.IsNullOrEmpty(GetResultItem("buildingname")) || !string.IsNullOrEmpty(GetResultItem("buildingnumber")))
                                        {
                                            resultmessage = "Success";
                                            m_resultStatus.Result = ResultStatus.Results.Success;
                                        }
                                        else
                                        {
                                            resultmessage = "More information needed";
                                            m_resultStatus.Result = ResultStatus.Results.NeedMoreInfo;
                                        }
                                        break;
                                    case "2":
                                        resultmessage = "No Match Found";
                                        m_resultStatus.Result = ResultStatus.Results.NoMatchFound;
                                        break;
                                    case "3":
                                        resultmessage = "Insufficient information submitted";
                                        m_resultStatus.Result = ResultStatus.Results.InsufficientInformationSubmitted;
                                        break;
                                    case "4":
                                        resultmessage = "The search produced multiple ambiguous results";
                                        m_resultStatus.Result = ResultStatus.Results.MultipleResultsFound;
                                        break;
                                    case "5":
                                        resultmessage = "Foreign Town and Country names were detected";
                                        m_resultStatus.Result = ResultStatus.Results.ForeignTermsDetected;
                                        break;
                                }
                                // get other info
                                m_resultStatus.Status = GetResultItem("outputstatus").ToLower();
                                m_resultStatus.MatchLevel = GetResultItem("matchlvl").ToLower();
                                string message = string.Empty;
                                // Only a successful result looks at the status letter: v and c
                                // give green, p amber and n red. An unknown letter stays green
                                // with no extra text.
                                if (resultmessage.ToLower() == "success")
                                {
                                    switch (m_resultStatus.Status)
                                    {
                                        case "v":
                                            message = "Verified";
                                            m_resultStatus.WarningLevel = WarningLevels.Green;
                                            break;
                                        case "c":
                                            message = "Corrected";
                                            m_resultStatus.WarningLevel = WarningLevels.Green;
                                            break;
                                        case "p":
                                            message = "Partial";
                                            m_resultStatus.WarningLevel = WarningLevels.Amber;
                                            break;
                                        case "n":
                                            message = "No Match Found";
                                            m_resultStatus.WarningLevel = WarningLevels.Red;
                                            break;
                                        default:
                                            m_resultStatus.WarningLevel = WarningLevels.Green;
                                            break;
                                    }
                                    // Outside the UK, a non-empty match level adds its own text
                                    // and sets the colour again. Level 0 also changes the headline
                                    // to "No Match Found". Example: status "p" with matchlvl "2"
                                    // gives amber and "Address Search Status : Success (Partial -
                                    // Street Level Match)."
                                    if (processType != FIWFormProcessor.AddressingServiceSettingsClass.AddressingServiceTypes.UK)
                                    {
                                        if (!string.IsNullOrEmpty(m_resultStatus.MatchLevel))
                                        {
                                            switch (m_resultStatus.MatchLevel)
                                            {
                                                case "0":
                                                    message = string.Format("{0} - No match", message);
                                                    resultmessage = "No Match Found";
                                                    m_resultStatus.WarningLevel = WarningLevels.Red;
                                                    break;
                                                case "1":
                                                    message = string.Format("{0} - Locality Level Match", message);
                                                    m_resultStatus.WarningLevel = WarningLevels.Amber;
                                                    break;
                                                case "2":
                                                    message = string.Format("{0} - Street Level Match", message);
                                                    m_resultStatus.WarningLevel = WarningLevels.Amber;
                                                    break;
                                                case "3":
                                                    message = string.Format("{0} - Premise Level Match", message);
                                                    m_resultStatus.WarningLevel = WarningLevels.Green;
                                                    break;
                                                case "4":
                                                    message = string.Format("{0} - Organisation Level Match", message);
                                                    m_resultStatus.WarningLevel = WarningLevels.Green;
                                                    break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Every non-success result, including an unknown rescode, is
                                    // shown in red.
                                    m_resultStatus.WarningLevel = WarningLevels.Red;
                                }
                                if(!string.IsNullOrEmpty(message))
                                {
                                    resultmessage = string.Format("{0} ({1})", resultmessage, message);
                                }
                                // Example: rescode "2" gives "Address Search Status : No Match
                                // Found." because no detail text is added.
                                m_resultStatus.Message = string.Format("Address Search Status : {0}.", resultmessage);
                            }
                            else
                            {
                                // A successful reply must carry a handle or an address. Anything
                                // else is reported as a failure.
                                m_success = false;
                                m_errorMessage = "Could not locate 'handle' or 'address' nodes.";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // XML that cannot be parsed, a duplicate field or any other exception ends up
                    // here as an unsuccessful result carrying the exception message.
                    m_success = false;
                    m_errorMessage = ex.Message;
                }
            }
            /// <summary>
            /// Inserts spaces based on the final characters, and input shorter than five characters
            /// comes back unchanged. Example: "XY12AB" ends digit, letter, letter and gives "XY1
            /// 2AB". "XY123C" ends digit, letter and gives "X Y12 3C". A value that already has a
            /// space gets another, as in "XY1 2AB" → "XY1  2AB". Any exception returns the input as
            /// it was.
            /// </summary>
            private string FormatPostcode(string postcode)
            {
                try
                {
                    if (string.IsNullOrEmpty(postcode) || postcode.Length < 5)
                    {
                        return postcode;
                    }
                    StringBuilder formattedPostCode = new StringBuilder();
                    int y;
                    if (!int.TryParse(postcode[postcode.Length - 1].ToString(), out y))
                    {
                        //-- Last character is an alpha and 2nd to last character is a number
                        if (int.TryParse(postcode[postcode.Length - 2].ToString(), out y))
                        {
                            formattedPostCode.AppendFormat("{0} {1} {2}",
                                                            postcode.Substring(0, postcode.Length - 5),
                                                            postcode.Substring(postcode.Length - 5, 3),
                                                            postcode.Substring(postcode.Length - 2));
                            return formattedPostCode.ToString();
                        }

                    }
                    // This second check runs only when the first pattern did not match, that is,
                    // when the second-to-last character is not a digit.
                    if (!int.TryParse(postcode[postcode.Length - 1].ToString(), out y))
                    {
                        //-- Last character is an alpha
                        if (!int.TryParse(postcode[postcode.Length - 2].ToString(), out y))
                        {
                            //-- 2nd to last character is an alpha
                            if (int.TryParse(postcode[postcode.Length - 3].ToString(), out y))
                            {
                                // PostCodes in the form S12XT
                                formattedPostCode.AppendFormat("{0} {1}",
                                                               postcode.Substring(0, postcode.Length - 3),
                                                               postcode.Substring(postcode.Length - 3));
                                return formattedPostCode.ToString();
                            }
                        }
                    }
                    // When neither pattern matches, for example when the code ends in a digit, the
                    // postcode is returned as given.
                    formattedPostCode.Append(postcode);
                    return formattedPostCode.ToString();
                }
                catch
                {
                    return postcode;
                }
            }
        }
    }
}
