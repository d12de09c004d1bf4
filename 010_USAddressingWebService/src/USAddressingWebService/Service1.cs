/*
 * Exposes a SOAP and script-callable web service for US addresses: it confirms and standardises
 * addresses, lists the city and state for a ZIP, suggests addresses and city/state pairs as the
 * user types, and returns TIGER geography for a ZIP+4. All engine work goes through one set of
 * static lqtServer objects, so the first call to InitializeService builds them and every later
 * call reuses them. Each web method takes m_webServiceSyncLock before touching them. LoqateSearch
 * fills the shared input record, runs a named process list and leaves the rows in m_res, which the
 * caller then reads field by field into XML. The plain variants flatten that XML into
 * "$"-separated values.
 */
using System;
using System.Web;
using System.Xml;
using System.Text;
using System.Web.Services;
using System.Web.Hosting;
using System.Diagnostics;
using com.loqate;
using System.Collections;
using System.Web.Services.Protocols;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Data;
using System.Configuration;
using CSTiger;
using System.Text.RegularExpressions;
using lanvaTro2Service;

namespace USAddressingWebService
{
    /// <summary>
    /// Every instance shares the static engine, record, result and lookup tables below, so requests
    /// are serialised by m_webServiceSyncLock. Only m_displayVals and m_cacheItems belong to a
    /// single instance.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [System.Web.Script.Services.ScriptService]
    public class Service1 : System.Web.Services.WebService
    {

        #region Static Member Vars

        //LQTServer object
        private static lqtServer m_srv;

        //Input Record object.
        private static lqtInputRecord m_rec;

        //Output record option objects
        private static lqtProcessList m_lstCASS;
        /// <summary>
        /// Bound to the "AutoComplete" process. Used for the ZIP listing, city/state collection,
        /// type-down and the first step of the reverse ZIP+4 lookup.
        /// </summary>
        private static lqtProcessList m_lstComplete;
        private static lqtProcessList m_lstSearch;


        //Output Results object.
        private static lqtProcessResult m_res;

        //Process option object
        private static lqtProcessOptions m_opts;

        //Server session indicator.
        private static int m_srvsession;

        //static indicator to show that the object has been initialized.
        private static bool m_isInitialized = false;

        //Object to deal with locking in a thread safe manor.
        private static Object m_initDisposeSyncLock = new Object();
        /// <summary>
        /// Held by each web method around its whole use of the static record and result, because
        /// LoqateSearch overwrites them and callers read m_res afterwards.
        /// </summary>
        private static Object m_webServiceSyncLock = new Object();

        /// <summary>
        /// Rebuilt from scratch by each InitialiseCityStateCollection call. Keys are "city:state"
        /// and values are CityStateinfo, so one city name may appear once per state.
        /// </summary>
        private static Hashtable m_cityStateCollection = null;
        /// <summary>
        /// Lower-case full state and territory names mapped to two-letter codes, searched by prefix
        /// in GetStateCode.
        /// </summary>
        private static Dictionary<string, string> m_stateCodeLookup = null;

        // Web.config setting to prevent the city/state from changing according to the loqate lookup. 
        // Defaults to false for no change in logic.
        private static bool m_preventCityChange = false;
        private static bool m_preventStateChange = false;
        // Web.config setting to determine if we're returning just the input address, or the validated address.
        // Defaults to false which returns the validated values.
        private static bool m_returnInputAddressForNonDeliverables = false;

        /// <summary>
        /// When true, a DPV indicator of "N" gets the same full address output as a confirmed one
        /// instead of an error. It is read with a default of true.
        /// </summary>
        private static bool m_allowDPVNoMatch = false;
        /// <summary>
        /// When true, ConfirmAddressString removes a trailing SubBuilding value from the street
        /// line and moves any designator word in front of it into the suite output.
        /// </summary>
        private static bool m_stripSuiteFromPrimaryAddressLine = false;
        #endregion

        private List<CacheEntry> m_cacheItems;

        #region Static Member Functions

        /// <summary>
        /// Dispose of any unnecessary objects - we want this to run as is
        /// for longer runs this can be called with a timer or scheduled thread.
        /// </summary>
        public static void DisposeAccumail()
        {
            // The steps run in order: each helper object is destroyed and disposed, then the
            // session is closed before the server is shut down and destroyed. An exception at any
            // step skips the remaining steps and is swallowed.
            try
            {
                lqtProcessList.destroy(m_lstCASS);
                m_lstCASS.Dispose();
                lqtProcessOptions.destroy(m_opts);
                m_opts.Dispose();
                lqtInputRecord.destroy(m_rec);
                m_rec.Dispose();
                lqtProcessResult.destroy(m_res);
                m_res.Dispose();
                m_srv.close(m_srvsession);
                m_srv.shutdown();
                lqtServer.destroy(m_srv);
                m_srv.Dispose();
            }
            catch (Exception ex)
            {
                //disposing anyway so this can error with no worries.
            }
        }

        #endregion

        /// <summary>
        /// Initialize the data for LQTServer service if it is not initialized.
        /// </summary>
        private bool InitializeService()
        {
            // Every caller in this class holds m_webServiceSyncLock, so the unguarded flag check
            // cannot race another request.
            try
            {
                // Once set up, only the shared input record is cleared, so fields from the
                // previous request do not leak into the next search.
                if (m_isInitialized)
                {
                    m_rec.clear();
                }
                else
                {
                    // initialize it here.
                    lock (m_initDisposeSyncLock)
                    {
                        //This is the data path for Loqate data - it reads the path from the registry
                        string dataPath = GetLoqateDataPath();

                        // Fails early if the folder is missing or empty, rather than letting the
                        // engine start without reference data.
                        if (!Directory.Exists(dataPath) || Directory.GetFiles(dataPath).Length == 0)
                        {
                            throw new Exception("International Addressing data not found");
                        }

                        // The server must be created and initialised with the data path before its
                        // status can be checked or options applied.
                        m_srv = lqtServer.create();
                        m_srv.init(dataPath);

                        //Make sure the server is good to go. Throw exception if there are errors.
                        if (m_srv.getStatus() != serverStatus.SERVER_OK)
                        {
                            throw new Exception("Cannot initialize International Addressing engine");
                        }

                        // Options go on before open() so the session starts with them.
                        // LoqateSearch later resets OutputCasing on every call.
                        foreach (KeyValuePair<string, string> option in DetermineOptions())
                        {
                            m_srv.setOption(option.Key, option.Value);
                        }

                        // The session handle is kept so DisposeAccumail can close it. The record,
                        // lists, result and options are created once and reused by all requests.
                        m_srvsession = m_srv.open();
                        m_rec = lqtInputRecord.create();
                        m_lstCASS = lqtProcessList.create();
                        m_lstComplete = lqtProcessList.create();
                        m_lstSearch = lqtProcessList.create();
                        m_res = lqtProcessResult.create();
                        m_opts = lqtProcessOptions.create();

                        // All three lists share m_opts. Callers choose behaviour by passing
                        // m_lstCASS for full validation or m_lstComplete for prefix completion.
                        m_lstCASS.add("CASS", m_opts);
                        m_lstComplete.add("AutoComplete", m_opts);
                        m_lstSearch.add("Search", m_opts);
                    }

                    // Settings are read only on the first initialisation and then stay in the
                    // static fields.
                    m_preventCityChange = LoadConfigurableSetting("PreventCityChange", false);
                    m_preventStateChange = LoadConfigurableSetting("PreventStateChange", false);
                    m_returnInputAddressForNonDeliverables = LoadConfigurableSetting("ReturnInputAddressForNonDeliverables", false);
                    // Unlike the other settings, this one defaults to true when the key is missing
                    // or holds neither "true" nor "false".
                    m_allowDPVNoMatch = LoadConfigurableSetting("allowDPVNoMatch", true);
                    m_stripSuiteFromPrimaryAddressLine = LoadConfigurableSetting("StripSuiteFromPrimaryAddressLine", false);

                    //Set the instance to true to indicate that we're initialized and everything is good to go.
                    m_isInitialized = true;
                }
            }
            catch (Exception ex)
            {
                // Rethrows to the web method, whose catch turns the message into the response
                // text.
                throw ex;
            }
            return m_isInitialized;
        }

        /// <summary>
        /// Returns true or false only for a trimmed, case-insensitive "true" or "false". For
        /// example, " TRUE " gives true, while "yes" keeps defaultVal. A missing key yields null,
        /// Trim throws, the empty catch swallows it and defaultVal is returned.
        /// </summary>
        private bool LoadConfigurableSetting(string settingName, bool defaultVal)
        {
            bool returnVal = defaultVal;
            try
            {
                string settingVal = ConfigurationManager.AppSettings[settingName];
                if (settingVal.Trim().ToLower() == "true")
                {
                    returnVal = true;
                }
                else if (settingVal.Trim().ToLower() == "false")
                {
                    returnVal = false;
                }
            }
            catch (Exception e) { }

            return returnVal;
        }

        /// <summary>
        /// Reads the engine data folder from the "Path" value under HKLM. If the key or value is
        /// missing, or anything else throws, it traces the error and returns the fixed default
        /// folder.
        /// </summary>
        private static string GetLoqateDataPath()
        {
            try
            {
                string regPath = null;

                //Find out if this is 32bit or 64bit.
                if (IntPtr.Size == 8)
                {
                    // IntPtr.Size is 8 in a 64-bit process, which reads the 32-bit registry view
                    // through Wow6432Node. A 32-bit process reads the key directly.
                    regPath = @"SOFTWARE\Wow6432Node\Loqate\Data";
                }
                else
                {
                    regPath = @"SOFTWARE\Loqate\Data";
                }

                RegistryKey dataLocSubKey = Registry.LocalMachine.OpenSubKey(regPath);
                if (dataLocSubKey == null) { throw new Exception("Loqate key not found in registry"); }

                object pathValue = dataLocSubKey.GetValue("Path");
                if (pathValue == null) { throw new Exception("'Path' not found in registry"); }

                return pathValue.ToString();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error retrieving 'Path' from registry: " + ex.Message);
                // This fallback still goes through the directory check in InitializeService, which
                // throws if the folder is absent or empty.
                return @"C:\Program Files\Loqate\data";
            }
        }

        /// <summary>
        /// Determine the parameters that we are using this time around.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> DetermineOptions()
        {
            // A fixed set of engine options that InitializeService applies once per process. Keys
            // and values are passed to setOption as strings exactly as written.
            Dictionary<String, String> returnVal = new Dictionary<string, string>() {
            {"DefaultCountry","USA"},
            {"OutputCasing","Title"},
            {"MinimumMatchscore","70"},
            {"MinimumPostcode","0"},
            {"MinimumVerificationLevel","0"},
            {"SuppressAddressFields","Organization,Locality,AdministrativeArea,PostalCode"},
            {"ConfidenceThreshold","90"},
            {"AddressLineSeparator","\n"},
            {"AutocompleteIndexOnly","1"},
            {"CasingIgnoreFields","Organization"},
            {"MaxResults","50000"}
            };

            return returnVal;
        }

        private void InitialiseStateCodeCollection()
        {
            // Allocates a fresh dictionary on each call, so the Add calls cannot collide with
            // entries from an earlier call.
            m_stateCodeLookup = new Dictionary<string, string>();

            m_stateCodeLookup.Add("hawaii", "HI");
            m_stateCodeLookup.Add("north carolina", "NC");
            m_stateCodeLookup.Add("wyoming", "WY");
            m_stateCodeLookup.Add("marshall islands", "MH");
            m_stateCodeLookup.Add("arizona", "AZ");
            m_stateCodeLookup.Add("ohio", "OH");
            m_stateCodeLookup.Add("district of columbia", "DC");
            m_stateCodeLookup.Add("rhode island", "RI");
            m_stateCodeLookup.Add("tennessee", "TN");
            m_stateCodeLookup.Add("pennsylvania", "PA");
            m_stateCodeLookup.Add("wisconsin", "WI");
            m_stateCodeLookup.Add("indiana", "IN");
            m_stateCodeLookup.Add("alabama", "AL");
            m_stateCodeLookup.Add("washington", "WA");
            m_stateCodeLookup.Add("texas", "TX");
            m_stateCodeLookup.Add("virginia", "VA");
            m_stateCodeLookup.Add("kansas", "KS");
            m_stateCodeLookup.Add("iowa", "IA");
            m_stateCodeLookup.Add("mississippi", "MS");
            m_stateCodeLookup.Add("west virginia", "WV");
            m_stateCodeLookup.Add("louisiana", "LA");
            m_stateCodeLookup.Add("massachusetts", "MA");
            m_stateCodeLookup.Add("american samoa", "AS");
            m_stateCodeLookup.Add("nevada", "NV");
            m_stateCodeLookup.Add("idaho", "ID");
            m_stateCodeLookup.Add("virgin islands", "VI");
            m_stateCodeLookup.Add("california", "CA");
            m_stateCodeLookup.Add("maryland", "MD");
            m_stateCodeLookup.Add("north dakota", "ND");
            m_stateCodeLookup.Add("minnesota", "MN");
            m_stateCodeLookup.Add("georgia", "GA");
            m_stateCodeLookup.Add("michigan", "MI");
            m_stateCodeLookup.Add("illinois", "IL");
            m_stateCodeLookup.Add("oklahoma", "OK");
            m_stateCodeLookup.Add("utah", "UT");
            m_stateCodeLookup.Add("vermont", "VT");
            m_stateCodeLookup.Add("palau", "PW");
            m_stateCodeLookup.Add("colorado", "CO");
            m_stateCodeLookup.Add("missouri", "MO");
            m_stateCodeLookup.Add("florida", "FL");
            m_stateCodeLookup.Add("new hampshire", "NH");
            m_stateCodeLookup.Add("montana", "MT");
            m_stateCodeLookup.Add("kentucky", "KY");
            m_stateCodeLookup.Add("alaska", "AK");
            m_stateCodeLookup.Add("new york", "NY");
            m_stateCodeLookup.Add("connecticut", "CT");
            m_stateCodeLookup.Add("northern mariana islands", "MP");
            m_stateCodeLookup.Add("maine", "ME");
            m_stateCodeLookup.Add("nebraska", "NE");
            m_stateCodeLookup.Add("puerto rico", "PR");
            m_stateCodeLookup.Add("new jersey", "NJ");
            m_stateCodeLookup.Add("delaware", "DE");
            m_stateCodeLookup.Add("guam", "GU");
            m_stateCodeLookup.Add("new mexico", "NM");
            m_stateCodeLookup.Add("south dakota", "SD");
            m_stateCodeLookup.Add("south carolina", "SC");
            m_stateCodeLookup.Add("oregon", "OR");
            m_stateCodeLookup.Add("arkansas", "AR");
            m_stateCodeLookup.Add("federated states of micronesia", "FM");
        }

        /// <summary>
        /// A value type whose default Equals compares both fields. That lets Union in
        /// TypeDownCityStateXML drop a city/state pair found by both of its queries.
        /// </summary>
        private struct CityStateinfo
        {
            public string city;
            public string state;
        }

        private void InitialiseCityStateCollection(string state)
        {
            try
            {
                // Replaces the shared table on each call. The previous request's cities are
                // discarded.
                m_cityStateCollection = new Hashtable();

                // With only the state set, autocomplete returns the localities of that state. An
                // empty state returns rows from every state.
                LoqateSearch("", "", state, "", m_lstComplete);

                // Rows are read from m_res straight after the search, before any other
                // LoqateSearch can overwrite it.
                int count = (int)m_res.getCount();

                for (int i = 0; i < count; i++)
                {
                    string city = m_res.getField((uint)i, "Locality");
                    // With no state given, every state's rows come back, each with its own state.
                    string cityState = string.IsNullOrEmpty(state) ? m_res.getField((uint)i, "AdministrativeArea") : state;

                    // Keying on "city:state" collapses repeated rows. For example, ten rows of
                    // Springfield in IL store one entry "Springfield:IL".
                    string key = string.Format("{0}:{1}", city, cityState);

                    if (!m_cityStateCollection.ContainsKey(key))
                    {
                        CityStateinfo csi;
                        csi.city = city;
                        csi.state = cityState;

                        m_cityStateCollection.Add(key, csi);
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure, including a non-OK search status from LoqateSearch, in a
                // message that names this step. The original stack trace is not kept.
                throw new Exception(string.Format("An error occurred initialising the City State Collection - {0}", ex.Message));
            }
        }

        /// <summary>
        /// Return the proper state code from the string provided.
        /// </summary>
        /// <param name="stateString"></param>
        /// <returns></returns>
        private string GetStateCode(string stateString)
        {
            // Discover the valid states they have supplied.
            string searchKey = stateString.ToLower();
            List<string> possibleStates = new List<string>();

            // There are some states we can identify the entered state to (i.e. tex -> Texas).
            // Go through all the known state codes in our dictionary and see if any match.
            foreach (string sKey in m_stateCodeLookup.Keys)
            {
                // Prefix match on the lower-cased input. For example, "tex" matches only "texas"
                // and yields "TX", while "virgin" matches both "virginia" and "virgin islands" and
                // is rejected.
                if (sKey.StartsWith(searchKey))
                {
                    possibleStates.Add(sKey);
                }
            }

            // No state code could be found from the supplied state.
            if (possibleStates.Count == 0)
            {
                // Input with no matching prefix, such as "xyz", ends the request here.
                // TypeDownCityStateXML reports the message as an error element.
                throw new Exception(string.Format("No State Code could be found for the supplied state '{0}'", stateString));
            }
            // Supplied state was too ambiguous and matched several states. - i.e. "New" == New Mexico, New Hampshire, etc.
            else if (possibleStates.Count > 1)
            {
                // Builds a message listing every candidate. For example, "new" produces the new
                // hampshire, new york, new jersey and new mexico names in dictionary order.
                StringBuilder sb = new StringBuilder();
                sb.Append("Multiple States (");

                bool firstLoop = true;
                foreach (string aKey in possibleStates)
                {
                    if (!firstLoop)
                    {
                        sb.Append(", ");
                    }
                    else
                    {
                        firstLoop = false;
                    }
                    sb.AppendFormat("'{0}'", aKey);
                }

                sb.AppendFormat(") where matched to the input state '{0}'.  Please refine your search.", stateString);

                throw new Exception(sb.ToString());
            }
            // Return a match.
            else
            {
                // Exactly one candidate remains, so its code is returned. For example, "rhode"
                // gives "RI".
                return m_stateCodeLookup[possibleStates[0]];
            }
        }

        private string ConfirmAddressString(string zipcode, string address1, string secondpremise, string city, string state)
        {
            // Joins the two address lines with a comma, so "123 Main St" and "Apt 4" become "123
            // Main St,Apt 4". If address1 is empty, secondpremise is used alone.
            string fulladdress = address1;

            if (!string.IsNullOrEmpty(secondpremise))
            {
                if (!string.IsNullOrEmpty(address1))
                    fulladdress = string.Format("{0},{1}", fulladdress, secondpremise);
                else
                    fulladdress = secondpremise;
            }

            // Runs the CASS process. Every field below comes from the first result row, index 0.
            LoqateSearch(fulladdress, city, state, zipcode, m_lstCASS);

            StringBuilder result = new StringBuilder();

            result.AppendLine("<results>");

            string dpvAnswer = m_res.getField(0, "DPVConfirmedIndicator");

            // Y, D and S count as deliverable. N is accepted too when m_allowDPVNoMatch is set.
            // Any other indicator, including an empty one, falls to the "No Match" branch.
            bool assignAddress = (dpvAnswer == "Y" || dpvAnswer == "D" || dpvAnswer == "S");

            if (assignAddress || (dpvAnswer == "N" && m_allowDPVNoMatch))
            {
                // dpv_answer is the first child element, so its value is the first "$" field in
                // ConfirmAddress output.
                result.AppendLine(string.Format("<dpv_answer value=\"{0}\" />", Utils.EscapeString(dpvAnswer)));

                // Footnote codes have punctuation and spaces removed before being searched for
                // letters and digits. For example, "A1, B2" becomes "A1B2".
                string dpvErrors = PunTrim(m_res.getField(0, "Footnotes"));

                if (dpvAnswer.Length == 0)
                {
                    result.AppendLine(string.Format("<zip value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "PostalCode"))));

                    result.AppendLine("<error value=\"Error returning DPV data\" />");
                }

                else if (dpvAnswer == "N" && m_returnInputAddressForNonDeliverables)
                {
                    // For an undeliverable address when configured to echo input, the caller's own
                    // values are returned. The same elements appear in the same order as the
                    // validated branch, with empty placeholders, so positional "$" output lines up
                    // either way.
                    result.AppendLine(string.Format("<zip value=\"{0}\" />", Utils.EscapeString(zipcode)));
                    result.AppendLine(string.Format("<dpv_answer_text value=\"{0}\" />", Utils.EscapeString("")));
                    result.AppendLine(string.Format("<street value=\"{0}\" />", Utils.EscapeString(address1)));
                    result.AppendLine(string.Format("<city value=\"{0}\" />", Utils.EscapeString(city)));
                    result.AppendLine(string.Format("<state value=\"{0}\" />", Utils.EscapeString(state.ToUpper())));
                    result.AppendLine(string.Format("<company value=\"{0}\" />", ""));

                    result.AppendLine(string.Format("<housenum value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<predir value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<streetname value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<suffix value=\"{0}\" />", ""));

                    result.AppendLine(string.Format("<postdir value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<pmb value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<street2 value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<leftovers value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<suite value=\"{0}\" />", ""));

                    result.AppendLine(string.Format("<sud value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<unitnum value=\"{0}\" />", ""));

                    result.AppendLine(string.Format("<urb value=\"{0}\" />", ""));

                    // Built from the inputs, e.g. "Springfield", "il", "62701" gives "Springfield,
                    // IL 62701".
                    result.AppendLine(string.Format("<lastline value=\"{0}\" />", Utils.EscapeString(city.Trim() + ", " + state.Trim().ToUpper() + " " + zipcode.Trim())));

                    result.AppendLine(string.Format("<countyname value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<countynum value=\"{0}\" />", ""));

                    result.AppendLine(string.Format("<zip4 value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<rdi value=\"{0}\" />", ""));

                    result.AppendLine(string.Format("<lot value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<lot_dir value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<lacs value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<congress_dist value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<crrt value=\"{0}\" />", ""));

                    result.AppendLine(string.Format("<dpv_cmra value=\"{0}\" />", ""));

                    result.AppendLine(string.Format("<dpb value=\"{0}\" />", ""));
                    result.AppendLine(string.Format("<recordtype value=\"{0}\" />", ""));

                    result.AppendLine(string.Format("<errorcode value=\"{0}\" />", Utils.EscapeString(dpvErrors)));
                }

                else
                {
                    // In this branch dpvAnswer is one of Y, D, S or N, so dpvAnswer[0] below
                    // always has a character to look up.
                    result.AppendLine(string.Format("<zip value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "PostalCode"))));

                    result.AppendLine(string.Format("<dpv_answer_text value=\"{0}\" />", Utils.EscapeString(dpvAnswerTextLookUp(dpvAnswer[0]))));

                    // Both values are escaped here, before any stripping. They are written below
                    // without a second escape.
                    string primaryAddress = Utils.EscapeString(m_res.getField(0, "PrimaryAddressLine"));
                    string suite = Utils.EscapeString(m_res.getField(0, "SubBuilding"));
                    string sud;

                    // Only acts when both the street line and SubBuilding have text. For example,
                    // street "123 Main St Ste 200" with suite "200" becomes street "123 Main St"
                    // and suite "Ste 200".
                    if (m_stripSuiteFromPrimaryAddressLine && !string.IsNullOrEmpty(primaryAddress) && !string.IsNullOrEmpty(suite))
                    {
                        // Strip it off
                        primaryAddress = StripSuiteFromPrimaryAddress(primaryAddress, suite, out sud);

                        if (!string.IsNullOrEmpty(sud))
                        {
                            // The designator word with its trailing space is put in front of the
                            // suite number, e.g. "Ste " + "200".
                            suite = sud + suite;
                        }
                    }

                    result.AppendLine(string.Format("<street value=\"{0}\" />", primaryAddress));
                    string diagnosticVal = dpvErrors.ToUpper();
                    // Keeps the caller's city when the setting is on and the footnotes contain U
                    // or V. Otherwise the engine's Locality is written.
                    if (m_preventCityChange && (diagnosticVal.Contains("U") || diagnosticVal.Contains("V")))
                    {
                        result.AppendLine(string.Format("<city value=\"{0}\" />", Utils.EscapeString(city)));
                    }
                    else
                        result.AppendLine(string.Format("<city value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "Locality"))));

                    // With the setting on, the caller's state is echoed in upper case. Otherwise
                    // the engine's AdministrativeArea is written.
                    if (m_preventStateChange)
                    {
                        result.AppendLine(string.Format("<state value=\"{0}\" />", Utils.EscapeString(state.ToUpper())));
                    }
                    else
                    {
                        result.AppendLine(string.Format("<state value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "AdministrativeArea"))));
                    }

                    result.AppendLine(string.Format("<company value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "Organization"))));
                    result.AppendLine(string.Format("<housenum value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "PremiseNumber"))));
                    result.AppendLine(string.Format("<predir value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "ThoroughfarePreDirection").ToUpper())));

                    result.AppendLine(string.Format("<streetname value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "ThoroughfareName"))));
                    result.AppendLine(string.Format("<suffix value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "ThoroughfareTrailingType"))));

                    result.AppendLine(string.Format("<postdir value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "ThoroughfarePostDirection"))));
                    result.AppendLine(string.Format("<pmb value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "PMBNumber"))));
                    result.AppendLine(string.Format("<street2 value=\"{0}\" />", Utils.EscapeString("")));
                    result.AppendLine(string.Format("<leftovers value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "Unmatched"))));
                    result.AppendLine(string.Format("<suite value=\"{0}\" />", suite));
                    result.AppendLine(string.Format("<sud value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "SubBuildingLeadingType"))));
                    result.AppendLine(string.Format("<unitnum value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "SubBuildingNumber").ToUpper())));
                    result.AppendLine(string.Format("<urb value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "DependentLocality"))));

                    // The engine's form "City, ST zip", e.g. "New York, NY 10001".
                    string lastLine = string.Format("{0}, {1} {2}",
                        m_res.getField(0, "Locality"),
                        m_res.getField(0, "AdministrativeArea"),
                        m_res.getField(0, "PostalCode"));
                    // The last line has its own city rule: the caller's city is put back only when
                    // the footnotes contain "2". The city element above uses the U/V test instead.
                    if (m_preventCityChange || m_preventStateChange)
                    {
                        string customLastLine = lastLine;
                        if (m_preventCityChange)
                        {
                            // With Locality "New York" and input city "Manhattan", "New York, NY
                            // 10001" becomes "Manhattan, NY 10001".
                            if (diagnosticVal.Contains("2"))
                            {
                                string cityFromResults = m_res.getField(0, "Locality");
                                // lastLine has the form "City, ST zip", so the engine's
                                // Locality is directly followed by ", " and is replaced
                                // there.
                                customLastLine = customLastLine.Replace(cityFromResults + ", ", city + ", ");//adding trailing comma so it can't accidentally replace another part
                            }
                        }
                        // With AdministrativeArea "NY" and input state "ny", ", NY " is replaced
                        // by ", NY ". A different input state replaces the engine's code.
                        if (m_preventStateChange)
                        {
                            string stateFromResults = m_res.getField(0, "AdministrativeArea");
                            // The engine's AdministrativeArea sits between ", " and a space
                            // in lastLine ("City, ST zip") and is replaced there.
                            customLastLine = customLastLine.Replace(", " + stateFromResults + " ", ", " + state.ToUpper() + " ");//reset the state as entered by end user
                        }
                        result.AppendLine(string.Format("<lastline value=\"{0}\" />", Utils.EscapeString(customLastLine)));
                    }
                    else
                    {
                        result.AppendLine(string.Format("<lastline value=\"{0}\" />", Utils.EscapeString(lastLine)));
                    }
                    result.AppendLine(string.Format("<countyname value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "SubAdministrativeArea"))));
                    result.AppendLine(string.Format("<countynum value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "FIPSCountyCode"))));

                    result.AppendLine(string.Format("<zip4 value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "PostalCodeSecondary"))));
                    result.AppendLine(string.Format("<rdi value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "ResidentialDelivery"))));

                    result.AppendLine(string.Format("<lot value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "eLOTNumber"))));
                    result.AppendLine(string.Format("<lot_dir value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "eLOTCode"))));
                    result.AppendLine(string.Format("<lacs value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "LACSLinkIndicator").Trim())));
                    result.AppendLine(string.Format("<congress_dist value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "CongressionalDistrict"))));
                    result.AppendLine(string.Format("<crrt value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "CarrierRoute"))));

                    result.AppendLine(string.Format("<dpv_cmra value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "CMRAIndicator"))));

                    // Concatenates three engine fields in order. For example, "62701", "1234" and
                    // "56" give "62701123456".
                    string dpbCode = m_res.getField(0, "PostalCodePrimary")
                        + m_res.getField(0, "PostalCodeSecondary")
                        + m_res.getField(0, "DeliveryPointBarCode");
                    result.AppendLine(string.Format("<dpb value=\"{0}\" />", Utils.EscapeString(dpbCode)));
                    result.AppendLine(string.Format("<recordtype value=\"{0}\" />",
                        Utils.EscapeString(m_res.getField(0, "RecordType"))));

                    // errorcode is the last element of the validated branch, so it is the final
                    // "$" field before the trailing separator.
                    result.AppendLine(string.Format("<errorcode value=\"{0}\" />", Utils.EscapeString(dpvErrors)));
                }
            }

            else if (dpvAnswer == "N")
            {
                // Reached only when the indicator is N and m_allowDPVNoMatch is false.
                result.AppendLine(string.Format("<error value=\"{0}: {1}\" />", Utils.EscapeString(dpvAnswer), "DPV No Match. The address was found in the Zip+4 data, but not matched in the DPV reference data."));
            }

            else
            {
                // Covers any other indicator, including an empty string when the engine gave no
                // DPV result.
                result.AppendLine(string.Format("<error value=\"{0}: {1}\" />", Utils.EscapeString(dpvAnswer), "No Match"));
            }

            result.AppendLine("</results>");

            // Runs after the closing tag, so the CR/LF that AppendLine added also become spaces
            // and the returned XML is a single line.
            StripControlChars(result);

            return result.ToString();
        }

        /// <summary>
        /// Removes a trailing suite value from a street line. If the word before it is a known unit
        /// designator or "#", that word is removed too and returned in sud with a trailing space.
        /// If the line does not end with the suite, it is returned unchanged and sud stays empty.
        /// </summary>
        private string StripSuiteFromPrimaryAddress(string primaryAddress, string suite, out string sud)
        {
            sud = "";

            if (!primaryAddress.Trim().EndsWith(suite.Trim()))
                return primaryAddress;

            // Cuts the suite plus one separating space. For example, "123 Main St Ste 200" (19
            // characters) minus "200" and a space keeps the first 15, "123 Main St Ste".
            string addressWithoutSuite = primaryAddress.Trim().Substring(0, primaryAddress.Length - suite.Length - 1);
            string[] addressWords = addressWithoutSuite.Split(new char[] { ' ' });

            string prevPart = addressWords[addressWords.Length - 1];

            string prevPartTrim = StripPunc(prevPart).ToLower();

            // The word is compared after StripPunc and lower-casing, so "Ste." and "STE" both
            // match "ste". "#" is tested on the raw word because StripPunc would remove it.
            if (prevPart.Trim() == "#" ||
                prevPartTrim == "appt" ||
                prevPartTrim == "apartment" ||
                prevPartTrim == "suite" ||
                prevPartTrim == "unit" ||
                prevPartTrim == "flat" ||
                prevPartTrim == "ste" ||
                prevPartTrim == "bldg" ||
                prevPartTrim == "dept" ||
                prevPartTrim == "fl" ||
                prevPartTrim == "hngr" ||
                prevPartTrim == "lot" ||
                prevPartTrim == "key" ||
                prevPartTrim == "ofc" ||
                prevPartTrim == "pier" ||
                prevPartTrim == "rm" ||
                prevPartTrim == "slip" ||
                prevPartTrim == "spc" ||
                prevPartTrim == "stop" ||
                prevPartTrim == "trlr")
            {
                // Continuing the example, sud is "Ste " and four characters are cut from "123 Main
                // St Ste", leaving "123 Main St".
                sud = prevPart + " ";
                addressWithoutSuite = addressWithoutSuite.Substring(0, addressWithoutSuite.Length - sud.Length);
            }

            return addressWithoutSuite;
        }

        /// <summary>
        /// Keeps only ASCII letters and digits and drops ASCII punctuation and spaces. Each
        /// character above '~' is written as its code in parentheses, then the result is
        /// upper-cased. Input parentheses are removed first so they cannot be confused with those
        /// codes. A null input returns an empty string.
        /// </summary>
        private string StripPunc(string str)
        {
            if (str == null)
                return "";

            str = str.Replace("(", "").Replace(")", "");

            string newStr = "";

            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') ||
                    (c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z'))
                {
                    newStr += c;
                }
                else if (c > '~')
                {
                    // For example, a character with code 233 becomes "(233)", so "Café" gives
                    // "CAF(233)" after upper-casing.
                    newStr += string.Format("({0})", (int)c);
                }
            }

            return newStr.Trim().ToUpper();
        }

        /// <summary>
        /// Maps the first character of a DPV indicator to its explanation. Characters other than Y,
        /// S, D and N give an empty string.
        /// </summary>
        private string dpvAnswerTextLookUp(char answer)
        {
            string value = "";

            switch (answer)
            {
                case 'Y':
                    value = "Address was DPV confirmed for both primary and (if present) secondary numbers";
                    break;
                case 'S':
                    value = "Address was DPV confirmed for the primary number only, and Secondary number information was present but unconfirmed.";
                    break;
                case 'D':
                    value = "Address was DPV confirmed for the primary number only, and Secondary number information was missing.";
                    break;
                case 'N':
                    value = "Both Primary and (if present) Secondary number information failed to DPV Confirm.";
                    break;
            }

            return value;
        }

        /// <summary>
        /// Returns "city$state" for a ZIP. "Multiple" replaces either part when the rows disagree,
        /// "None Found" is returned when no row's first five digits match, and an exception's
        /// message is returned if one is thrown.
        /// </summary>
        [WebMethod]
        public string GetCityState(string zipCode, string key)
        {
            lock (m_webServiceSyncLock)
            {
                string outResults;

                StringBuilder result = new StringBuilder();

                try
                {
                    // Also initialises the engine. outResults holds the <results> XML of distinct
                    // zip/city/state rows.
                    short index = GetZipIndex(zipCode, out outResults);

                    XmlDocument xd = new XmlDocument();
                    xd.LoadXml(outResults.ToString());

                    // -1 means no row's five-digit prefix matched the input, so the XML has no
                    // child elements.
                    if (index != -1)
                    {
                        string newCity = string.Empty;
                        string oldCity = string.Empty;

                        string newState = string.Empty;
                        string oldState = string.Empty;

                        string stateOut = string.Empty;
                        string cityOut = string.Empty;
                        // Attribute positions follow GetZipIndex's element: 0 is zip, 1 is city
                        // and 2 is state.
                        foreach (XmlNode xn in xd.DocumentElement.ChildNodes)
                        {
                            newCity = xn.Attributes[1].Value;

                            if (string.IsNullOrEmpty(oldCity))
                            {
                                cityOut = newCity;
                            }
                            else
                            {
                                if (newCity != oldCity)
                                {
                                    // Once set to "Multiple", the value stays, because later rows
                                    // only reach the else branch. For example, rows Springfield/IL
                                    // then Chatham/IL give "Multiple$IL".
                                    cityOut = "Multiple";
                                }
                            }

                            newState = xn.Attributes[2].Value;

                            if (string.IsNullOrEmpty(oldState))
                            {
                                stateOut = newState;
                            }
                            else
                            {
                                if (newState != oldState)
                                {
                                    stateOut = "Multiple";
                                }
                            }

                            oldCity = newCity;
                            oldState = newState;
                        }
                        // For example, two rows both Springfield in IL give "Springfield$IL".
                        result.AppendFormat("{0}${1}", cityOut.ToString(), stateOut.ToString());
                    }
                    else
                    {
                        result.Append("None Found");
                    }
                }
                catch (Exception ex)
                {
                    // Errors go back as plain text in place of a result, so callers must tell them
                    // apart from the "city$state" form.
                    result.Append(ex.Message);
                }

                return result.ToString();
            }
        }

        /// <summary>
        /// Returns GetZipIndex's XML as is. The match index is not used here.
        /// </summary>
        [WebMethod]
        public string GetCityStateXML(string zipCode, string key)
        {
            lock (m_webServiceSyncLock)
            {
                string outResults;

                StringBuilder result = new StringBuilder();

                try
                {
                    short index = GetZipIndex(zipCode, out outResults);

                    result.Append(outResults);
                }
                catch (Exception ex)
                {
                    // Appending the exception itself writes its ToString form, which includes the
                    // type and stack trace, not just the message.
                    result.Append(ex);
                }

                return result.ToString();
            }
        }

        /// <summary>
        /// Flattens GetDPVstring's XML into the element values in order, each followed by "$". For
        /// example: "62701$Y$Springfield$IL$123 Main St$". An error element instead yields "Lookup
        /// Error: " and its text.
        /// </summary>
        [WebMethod]
        public string GetDPV(string zipcode, string address1, string city, string state)
        {
            lock (m_webServiceSyncLock)
            {
                string outResults = string.Empty;

                try
                {
                    //Make sure that the service is running correctly.
                    InitializeService();

                    outResults = GetDPVstring(zipcode, address1, city, state);

                    XmlDocument xd = new XmlDocument();
                    xd.LoadXml(outResults.ToString());

                    StringBuilder sb2 = new StringBuilder();

                    // Each element's first attribute holds its value. Elements are visited in the
                    // order GetDPVstring appended them.
                    foreach (XmlNode xn in xd.DocumentElement.ChildNodes)
                    {
                        if (xn.Name.ToString().ToLower() == "error")
                        {
                            // Clears any values already gathered, so an error yields only the
                            // error text.
                            sb2.Length = 0;
                            sb2.AppendFormat("Lookup Error: {0}", xn.Attributes[0].Value);
                            break;
                        }

                        sb2.AppendFormat("{0}$", xn.Attributes[0].Value.ToString());
                    }

                    outResults = sb2.ToString();
                }
                catch (Exception ex)
                {
                    outResults = ex.Message;
                }

                return outResults;
            }
        }

        /// <summary>
        /// Returns GetDPVstring's XML unchanged. Failures return the exception message in place of
        /// XML.
        /// </summary>
        [WebMethod]
        public string GetDPVXML(string zipcode, string address1, string city, string state)
        {
            lock (m_webServiceSyncLock)
            {
                string outResults = string.Empty;

                try
                {
                    //Make sure that the service is running correctly.
                    InitializeService();

                    outResults = GetDPVstring(zipcode, address1, city, state);
                }

                catch (Exception ex)
                {
                    outResults = ex.Message;
                }

                return outResults;
            }
        }

        /// <summary>
        /// Returns ConfirmAddressString's output flattened to "$"-separated values in element
        /// order, starting with the DPV indicator and ending with the error codes. An error element
        /// yields "Lookup Error: " and its text instead.
        /// </summary>
        [WebMethod]
        public string ConfirmAddress(string zipcode, string address1, string secondpremise, string city, string state)
        {
            lock (m_webServiceSyncLock)
            {
                string outResults = string.Empty;

                try
                {
                    //Make sure that the service is running correctly.
                    InitializeService();

                    outResults = ConfirmAddressString(zipcode, address1, secondpremise, city, state);

                    XmlDocument xd = new XmlDocument();
                    xd.LoadXml(outResults.ToString());

                    StringBuilder sb2 = new StringBuilder();

                    // Relies on the fixed element order in ConfirmAddressString. Reordering or
                    // adding elements there shifts every position callers read.
                    foreach (XmlNode xn in xd.DocumentElement.ChildNodes)
                    {
                        if (xn.Name.ToString().ToLower() == "error")
                        {
                            sb2.Length = 0;
                            sb2.AppendFormat("Lookup Error: {0}", xn.Attributes[0].Value.ToString());
                            break;
                        }

                        sb2.AppendFormat("{0}$", xn.Attributes[0].Value.ToString());
                    }

                    outResults = sb2.ToString();
                }
                catch (Exception ex)
                {
                    outResults = ex.Message;
                }

                return outResults;
            }
        }

        /// <summary>
        /// Returns ConfirmAddressString's XML unchanged. Failures return the exception message in
        /// place of XML.
        /// </summary>
        [WebMethod]
        public string ConfirmAddressXML(string zipcode, string address1, string secondpremise, string city, string state)
        {
            lock (m_webServiceSyncLock)
            {
                string outResults = string.Empty;

                try
                {
                    //Make sure that the service is running correctly.
                    InitializeService();

                    outResults = ConfirmAddressString(zipcode, address1, secondpremise, city, state);
                }
                catch (Exception ex)
                {
                    outResults = ex.Message;
                }

                return outResults;
            }
        }

        /// <summary>
        /// Replaces every character from 0 to 31 with a space, including tab, CR and LF. XML 1.0
        /// disallows most of these characters, and LoadXml in ConfirmAddress parses this output.
        /// </summary>
        private void StripControlChars(StringBuilder sb)
        {
            for (int i = 0; i < 32; i++)
            {
                sb.Replace(Convert.ToChar(i), ' ');
            }
        }

        /// <summary>
        /// Reads geography for a ZIP+4 from the TIGER data, which sits in the same folder as the
        /// engine data. It does not use the shared engine objects.
        /// </summary>
        private string ReturnTIGERDataString(string zipcode)
        {
            RegistryKey rk;

            // Chooses the registry view by OS bitness, whereas GetLoqateDataPath chooses by
            // process size.
            if (!AddressHelper.Is64BitOperatingSystem())
            {
                // Windows is 32bit
                rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Loqate\Data");
            }
            else
            {
                // Windows is 64bit
                rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Loqate\Data");
            }

            // Registry value names are case-insensitive, so "PATH" reads the same value as "Path".
            // There is no fallback folder here: a missing key or value throws, and ReturnTIGERData
            // returns the exception message.
            string dataPath = rk.GetValue("PATH").ToString();
            CSTiger.TigerLookup tl = new CSTiger.TigerLookup(dataPath + "\\");

            List<CSTiger.TigerRec_t> records = null;

            int zipdashIndex = 0;
            // Each pass removes the first dash until none remain, then the same is done for
            // spaces. For example, "62701-1234" becomes "627011234".
            while ((zipdashIndex = zipcode.IndexOf("-", zipdashIndex)) != -1)
            {
                zipcode = zipcode.Remove(zipcode.IndexOf("-"), 1);
            }

            int zipspaceIndex = 0;
            while ((zipspaceIndex = zipcode.IndexOf(" ", zipspaceIndex)) != -1)
            {
                zipcode = zipcode.Remove(zipcode.IndexOf(" "), 1);
            }

            // Over nine digits after cleaning returns a warning document instead of a lookup.
            if (zipcode.Trim().Length > 9)
            {
                StringBuilder sbinvalid = new StringBuilder();
                sbinvalid.AppendLine("<results>");
                sbinvalid.AppendLine(string.Format("<warning value=\"ZIP+4 value submitted too long for a TIGER search\" />"));
                sbinvalid.AppendLine("</results>");
                return sbinvalid.ToString();
            }

            // A bare five-digit ZIP is padded with "0000". For example, "62701" is looked up as
            // "627010000".
            if (zipcode.Trim().Length == 5)
                zipcode = string.Format("{0}0000", zipcode.Substring(0, 5));

            records = tl.Lookup(zipcode);

            StringBuilder sb2 = new StringBuilder();

            sb2.AppendLine("<results>");

            // No records produces a warning element. Otherwise the count and the fields of the
            // first record only are written.
            if (tl.Lookup(zipcode).Count == 0)
            {
                sb2.AppendLine(string.Format("<warning value=\"No element found for the Zip Plus4 provided\" />"));
            }
            else
            {
                sb2.AppendLine(string.Format("<Count value=\"{0}\" />", tl.Lookup(zipcode).Count));
                sb2.AppendLine(string.Format("<Latitude value=\"{0}\" />", Utils.EscapeString(records[0].latitude)));
                sb2.AppendLine(string.Format("<Longitude value=\"{0}\" />", Utils.EscapeString(records[0].longitude)));
                sb2.AppendLine(string.Format("<Block value=\"{0}\" />", records[0].block));
                sb2.AppendLine(string.Format("<CMSA value=\"{0}\" />", records[0].cmsa));
                sb2.AppendLine(string.Format("<LatFrom value=\"{0}\" />", records[0].latFrom));
                sb2.AppendLine(string.Format("<LatTo value=\"{0}\" />", records[0].latTo));
                sb2.AppendLine(string.Format("<LongFrom value=\"{0}\" />", records[0].lonFrom));
                sb2.AppendLine(string.Format("<LongTo value=\"{0}\" />", records[0].lonTo));
                sb2.AppendLine(string.Format("<Plus4 value=\"{0}\" />", records[0].plus4));
                sb2.AppendLine(string.Format("<PMSA value=\"{0}\" />", records[0].pmsa));
                sb2.AppendLine(string.Format("<Side value=\"{0}\" />", records[0].side));
                sb2.AppendLine(string.Format("<Tract value=\"{0}\" />", records[0].tract));
            }

            sb2.AppendLine("</results>");

            return sb2.ToString();
        }



        /// <summary>
        /// Takes the shared lock even though ReturnTIGERDataString does not touch the engine
        /// objects. Errors return the exception message as text.
        /// </summary>
        [WebMethod]
        public string ReturnTIGERData(string ZIP)
        {
            lock (m_webServiceSyncLock)
            {
                string outResults = string.Empty;

                try
                {
                    outResults = ReturnTIGERDataString(ZIP);
                }
                catch (Exception ex)
                {
                    outResults = ex.Message;
                }

                return outResults;
            }
        }

        /// <summary>
        /// Initialises the engine before the lookup. Errors return the exception message as text.
        /// </summary>
        [WebMethod]
        public string Reverse9Lookup(string fullZIP)
        {
            lock (m_webServiceSyncLock)
            {
                string outResults = string.Empty;

                try
                {
                    //Make sure that the service is running correctly.
                    InitializeService();

                    outResults = Reverse9LookupString(fullZIP);
                }
                catch (Exception ex)
                {
                    outResults = ex.Message;
                }

                return outResults;
            }
        }

        /// <summary>
        /// Finds the address behind a ZIP+4 in two engine passes. The autocomplete row's street,
        /// city and state feed a CASS search, and that search's first row supplies the output
        /// fields.
        /// </summary>
        private string Reverse9LookupString(string zipcode)
        {
            StringBuilder result = new StringBuilder();

            string zip = string.Empty;
            string plus4 = string.Empty;
            // Splits the input, e.g. "62701-1234" into "62701" and "1234", for the zip and
            // zipPlus4 elements. The full input string is still what the engine receives.
            ParseZipAndPlus4(zipcode, ref zip, ref plus4);

            //Get the corresponding City State for the given Zip 
            LoqateSearch("", "", "", zipcode, m_lstComplete);

            // The fields are lower-cased before ToTitleCase because it leaves all-caps words
            // unchanged. For example, "MAIN ST" becomes "main st" and then "Main St".
            TextInfo ti = new CultureInfo("en-US", false).TextInfo;

            // The first search's row 0 must be read here, before this second search overwrites
            // m_res.
            LoqateSearch(m_res.getField(0, "Address1"), m_res.getField(0, "Locality"), m_res.getField(0, "AdministrativeArea"), zipcode, m_lstCASS);

            result.AppendLine("<results>");
            result.AppendLine(string.Format("<zip value=\"{0}\" />", Utils.EscapeString(zip)));
            result.AppendLine(string.Format("<zipPlus4 value=\"{0}\" />", Utils.EscapeString(plus4)));
            result.AppendLine(string.Format("<city value=\"{0}\" />", Utils.EscapeString(ti.ToTitleCase(m_res.getField(0, "Locality").ToLower()))));
            result.AppendLine(string.Format("<state value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "AdministrativeArea"))));
            result.AppendLine(string.Format("<company value=\"{0}\" />", Utils.EscapeString(ti.ToTitleCase(m_res.getField(0, "Organization").ToLower()))));
            result.AppendLine(string.Format("<street value=\"{0}\" />", Utils.EscapeString(ti.ToTitleCase(m_res.getField(0, "PrimaryAddressLine").ToLower()))));
            result.AppendLine(string.Format("<suite value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "SubBuilding"))));
            result.AppendLine(string.Format("<housenumber value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "PremiseNumber"))));
            result.AppendLine(string.Format("<predir value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "ThoroughfarePreDirection").ToUpper())));
            result.AppendLine(string.Format("<streetname value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "ThoroughfareName"))));
            result.AppendLine(string.Format("<postdir value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "ThoroughfarePostDirection"))));
            result.AppendLine(string.Format("<streetsuffix value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "ThoroughfareTrailingType"))));
            result.AppendLine(string.Format("<sud value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "SubBuildingLeadingType"))));
            result.AppendLine(string.Format("<unit value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "SubBuildingNumber").ToUpper())));
            result.AppendLine("</results>");

            return result.ToString();

        }

        #region Zip to City/State

        /// <summary>
        /// Collects distinct suggestions for one instance. getTypeDown and GetDisplayItem both
        /// append to it without clearing it.
        /// </summary>
        List<string> m_displayVals = new List<string>();

        /// <summary>
        /// Runs one engine search and leaves its rows in the shared m_res. Callers must read those
        /// rows before the next search and hold m_webServiceSyncLock throughout. A status other
        /// than PROCESS_OK throws with the status and the engine's last error.
        /// </summary>
        private void LoqateSearch(string address, string city, string state, string zipcode, lqtProcessList procList)
        {
            // Clearing first stops fields from an earlier search that are not set below from
            // influencing this one.
            m_rec.clear();
            m_rec.set("Address1", address);
            m_rec.set("Locality", city);
            m_rec.set("AdministrativeArea", state);
            m_rec.set("PostalCode", zipcode);

            Address a = new Address();

            // The casing option is set from a new Address instance on every search, overriding the
            // "Title" value applied at initialisation.
            m_srv.setOption("OutputCasing", a.OutputCasing);

            m_srv.process(m_rec, procList, m_res);

            //Make sure processing succeeded.
            processStatus pstatus = m_res.getStatus();
            if (pstatus != processStatus.PROCESS_OK)
            {
                //Throw exception with given info.
                throw new Exception(string.Format("Status - '{0}'.  Error - {1}", pstatus.ToString(), m_res.getLastError()));
            }
        }

        /// <summary>
        /// Keeps every character except punctuation and ordinary spaces. For example, "A1, B2"
        /// gives "A1B2". Symbols such as "+" are not punctuation to char.IsPunctuation and are
        /// kept.
        /// </summary>
        private string PunTrim(string s)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char c in s)
            {
                if (!char.IsPunctuation(c) && c != ' ')
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits a ZIP input into a five-digit part and an add-on. Inputs of five characters or
        /// fewer after trimming go wholly into zip.
        /// </summary>
        private void ParseZipAndPlus4(string inputZipString, ref string zip, ref string plus4)
        {
            zip = string.Empty;
            plus4 = string.Empty;

            // With a dash: two parts give zip and plus4, e.g. "62701-1234". Three or more, e.g.
            // "62701-12-34", keep only "62701".
            if (inputZipString.Trim().Length > 5)
            {
                if (inputZipString.Contains("-"))
                {
                    string[] parts = inputZipString.Split(new char[] { '-' });
                    if (parts.Length > 2)
                    {
                        zip = parts[0].Trim(); // If 3 or more parts, just take the zip.
                    }
                    else if (parts.Length == 2)
                    {
                        zip = parts[0].Trim(); //2 parts - assume correct format
                        plus4 = parts[1].Trim(); //2 parts - assume correct format
                    }
                    else
                    {
                        zip = parts[0].Trim(); //just took the trim of the original - no changes, probably whitespace.
                    }
                }
                else
                {
                    // Without a dash, the first five characters are the zip and the rest is plus4.
                    // For example, "627011234" gives "62701" and "1234".
                    zip = inputZipString.Substring(0, 5);
                    plus4 = inputZipString.Substring(5, inputZipString.Trim().Length - 5);
                }
            }
            else
            {
                zip = inputZipString.Trim();
            }
        }

        /// <summary>
        /// Runs a CASS search and writes a short XML summary from row 0. It uses the same
        /// acceptance rules for the DPV indicator as ConfirmAddressString.
        /// </summary>
        private string GetDPVstring(string zipcode, string address1, string city, string state)
        {
            StringBuilder result = new StringBuilder();
            LoqateSearch(address1, city, state, zipcode, m_lstCASS);

            result.AppendLine("<results>");

            string dpvAnswer = m_res.getField(0, "DPVConfirmedIndicator");

            bool assignAddress = (dpvAnswer == "Y" || dpvAnswer == "D" || dpvAnswer == "S");

            if (assignAddress || (dpvAnswer == "N" && m_allowDPVNoMatch))
            {
                // This element is named zip4 but carries the engine's PostalCode field.
                result.AppendLine(string.Format("<zip4 value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "PostalCode"))));
                result.AppendLine(string.Format("<dpv_answer value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "DPVConfirmedIndicator"))));
                result.AppendLine(string.Format("<city value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "Locality"))));
                result.AppendLine(string.Format("<state value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "AdministrativeArea"))));
                result.AppendLine(string.Format("<street value=\"{0}\" />", Utils.EscapeString(m_res.getField(0, "PrimaryAddressLine"))));
            }

            else if (dpvAnswer == "N")
            {
                result.AppendLine(string.Format("<error value=\"{0}: {1}\" />", Utils.EscapeString(dpvAnswer), "DPV No Match. The address was found in the Zip+4 data, but not matched in the DPV reference data."));
            }

            else
            {
                result.AppendLine(string.Format("<error value=\"{0}: {1}\" />", Utils.EscapeString(dpvAnswer), "No Match"));
            }

            result.AppendLine("</results>");

            return result.ToString();

        }

        /// <summary>
        /// Adds display strings for one candidate entry to m_displayVals once its street and
        /// direction match the typed address. It stops adding once the list holds more than
        /// maxCount items, so the final size can be maxCount + 1.
        /// </summary>
        private void GetDisplayItem(CacheEntry e1, Address ia, int maxCount)
        {
            if (m_displayVals.Count > maxCount)
            {
                return;
            }

            // A candidate whose street and pre-direction do not fit the typed text adds nothing.
            if (CheckStreetAndPredir(ia.InputStreet, e1.Street, ia.InputPredir, e1.Predir, e1.Suffix,
                ia.PredirOrStreet, ia.AddressLength))
            {
                string result;
                if (!string.IsNullOrEmpty(ia.InputPremise))
                {
                    // A typed PO box with a box number first looks for a range end that starts
                    // with that number. If neither end does, every number in the range is checked.
                    if (ia.InputStreet.ToLower().StartsWith("po box"))
                    {
                        //PO BOX data has odd characteristics. They do not allow for many digits in a premise, and
                        //if they are entered without additional info (e.g. po box 3) they will return a 
                        //strange reply.  We cover these by checking for a range and if that does not show
                        // we then check with just the box number entered.

                        if (e1.Lowprem.StartsWith(ia.InputPremise) || e1.Highprem.StartsWith(ia.InputPremise))
                        {
                            // Both ends of the range are offered, e.g. "PO BOX 100" and "PO BOX
                            // 199", skipping any already in the list.
                            result = string.Format("{0} {1}", e1.Street.Trim(), e1.Lowprem);
                            if (!m_displayVals.Contains(result))
                            {
                                m_displayVals.Add(result);
                            }

                            result = string.Format("{0} {1}", e1.Street.Trim(), e1.Highprem);
                            if (!m_displayVals.Contains(result))
                            {
                                m_displayVals.Add(result);
                            }
                        }
                        else
                        {
                            // Both range ends must parse as integers here, or int.Parse throws.
                            int lowPrem = int.Parse(e1.Lowprem);
                            int highPrem = int.Parse(e1.Highprem);

                            // For example, typed "12" with range 100 to 130 adds boxes 120 to 129.
                            // The loop ends early once the list exceeds maxCount.
                            for (int i = lowPrem; i <= highPrem; i++)
                            {
                                if (i.ToString().StartsWith(ia.InputPremise))
                                {
                                    result = string.Format("{0} {1}", e1.Street.Trim(), i.ToString());
                                    if (!m_displayVals.Contains(result))
                                    {
                                        m_displayVals.Add(result);

                                        if (m_displayVals.Count > maxCount)
                                        {
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (CheckPremiseRange(ia.InputPremise, e1.Lowprem, e1.Highprem) && ParityCheck(ia.PremiseParity, e1.Parity))
                    {
                        string preDir = (!string.IsNullOrEmpty(e1.Predir)) ? " " + e1.Predir : string.Empty;
                        string postDir = (!string.IsNullOrEmpty(e1.Postdir)) ? " " + e1.Postdir : string.Empty;

                        // Gives e.g. "120 N Main St" for premise "120", pre-direction "N", street
                        // "Main", suffix "St" and no post-direction. Missing directions leave no
                        // extra spaces.
                        result = string.Format("{0}{1} {2} {3}{4}",
                            ia.InputPremise.ToString().TrimEnd(new char[] { ' ' }),
                            preDir, e1.Street.Trim(), e1.Suffix, postDir).Trim();
                        if (!m_displayVals.Contains(result))
                        {
                            m_displayVals.Add(result);
                        }
                    }
                }
                else
                {
                    string preDir = (!string.IsNullOrEmpty(e1.Predir)) ? string.Format(" {0}", e1.Predir) : string.Empty;
                    string postDir = (!string.IsNullOrEmpty(e1.Postdir)) ? string.Format(" {0}", e1.Postdir) : string.Empty;

                    // With no number typed, a PO box entry offers both range ends, while a street
                    // offers its name with directions and suffix.
                    if (e1.Street.Trim().ToLower() == "po box")
                    {
                        //PO BOX data has odd characteristics. They do not allow for many digits in a premise, and
                        //if they are entered without additional info (e.g. po box 3) they will return a 
                        //strange reply.  We cover these by checking for a range and if that does not show
                        // we then check with just the box number entered.
                        result = string.Format("{0} {1}", e1.Street.Trim(), e1.Lowprem).Trim();
                        if (!m_displayVals.Contains(result))
                        {
                            m_displayVals.Add(result);
                        }
                        result = string.Format("{0} {1}", e1.Street.Trim(), e1.Highprem).Trim();
                        if (!m_displayVals.Contains(result))
                        {
                            m_displayVals.Add(result);
                        }
                    }
                    else
                    {
                        // Leading spaces from an empty preDir are trimmed. For example, preDir "
                        // N" gives "N Main St", and no preDir gives "Main St".
                        result = string.Format("{0} {1} {2}{3}", preDir, e1.Street.Trim(), e1.Suffix, postDir).Trim();
                        if (!m_displayVals.Contains(result))
                        {
                            m_displayVals.Add(result);
                        }
                    }
                }
            }
        }

        #region Get Zip Code

        /// <summary>
        /// Decides whether a typed street and direction fit a candidate, using case-insensitive
        /// prefix tests. A typed direction of "z" is a wildcard.
        /// </summary>
        private bool CheckStreetAndPredir(string inputstreet, string street, string inputpredir, string predir, string suffix, bool predirorstreet, int addresslen)
        {
            if (predirorstreet && inputpredir.ToLower() != "z")
            {
                // For inputs longer than two words, the whole "predir street suffix" must start
                // with "inputpredir inputstreet". For example, "n main" fits "N Main St".
                if (addresslen > 2)
                {
                    string addressCompare = string.Format("{0} {1} {2}", predir, street,
                        suffix);
                    string completestring = string.Format("{0} {1}", inputpredir, inputstreet);
                    return addressCompare.ToLower().StartsWith(completestring.ToLower());
                }
                else
                {
                    // For shorter inputs, either the street name or the direction is enough to
                    // match.
                    return (string.Format("{0} {1}", street, suffix).ToLower().StartsWith(inputstreet.ToLower())
                        || PredirCheck(inputpredir.ToLower(), predir.ToLower()));
                }
            }
            else
            {
                // Otherwise both must match: the street plus suffix must start with the typed
                // street, and the direction must pass PredirCheck.
                string Street = string.Format("{0} {1}", street, suffix).ToLower();
                bool useStreet = Street.StartsWith(inputstreet.ToLower());
                useStreet = useStreet && PredirCheck(inputpredir.ToLower(), predir.ToLower());
                return useStreet;
            }
        }

        /// <summary>
        /// A candidate parity of "both" or empty accepts any premise. Otherwise the parities must
        /// be equal ignoring case, e.g. "Odd" and "odd".
        /// </summary>
        private bool ParityCheck(string inputparity, string parity)
        {
            bool retVal;

            if (parity.ToLower() == "both" || string.IsNullOrEmpty(parity))
            {
                retVal = true;
            }
            else
            {
                retVal = (inputparity.ToLower() == parity.ToLower()) ? true : false;
            }

            return retVal;
        }

        /// <summary>
        /// Lists the distinct zip/city/state rows from an autocomplete search as
        /// &lt;zipCityState&gt; elements. It returns the index of the last row whose first five
        /// characters equal the input's, or -1 when none do. Both the row ZIPs and the trimmed
        /// input need at least five characters for Substring(0, 5).
        /// </summary>
        private short GetZipIndex(string zipCode, out string outResults)
        {
            short lastMatchIndex = -1;
            outResults = string.Empty;

            StringBuilder sb = new StringBuilder();

            m_cacheItems = new List<CacheEntry>();

            try
            {
                if (InitializeService())
                {
                    // Searches with the ZIP alone, so the engine returns its ZIP completions.
                    LoqateSearch("", "", "", zipCode, m_lstComplete);

                    int numResults = (int)m_res.getCount();

                    zipCode = zipCode.Trim();
                    sb.AppendLine("<results>");
                    List<string[]> itemsFound = new List<string[]>();

                    for (int i = 0; i < numResults; i++)
                    {
                        string zip = m_res.getField((uint)i, "PostalCode");
                        string city = m_res.getField((uint)i, "Locality");
                        string state = m_res.getField((uint)i, "AdministrativeArea");

                        // A repeated zip/city/state triple is skipped entirely, even for output.
                        if (!itemsFound.Exists(x => x[0] == zip && x[1] == city && x[2] == state))
                        {
                            itemsFound.Add(new string[]
                        {
                    zip,
                    city,
                    state
                        });

                            // Only rows sharing the input's first five digits are written. For
                            // example, input "62701-1234" matches any "62701…" row.
                            if (zip.Substring(0, 5) == zipCode.Substring(0, 5))
                            {
                                sb.AppendLine(string.Format("<zipCityState zip=\"{0}\" city=\"{1}\" state=\"{2}\" />", Utils.EscapeString(zip), Utils.EscapeString(city), Utils.EscapeString(state)));

                                // Keeps the last matching row's index, capped at short.MaxValue.
                                // Callers only test it against -1.
                                lastMatchIndex = (short)Math.Min(i, short.MaxValue);
                            }
                        }

                    }
                    sb.AppendLine("</results>");
                }
                else
                {
                    throw new Exception("Object not initialized.");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Drops the list created at the start whether or not the search succeeded.
                if (m_cacheItems != null)
                {
                    m_cacheItems = null;
                }

            }

            outResults = sb.ToString();

            return lastMatchIndex;
        }

        /// <summary>
        /// "z" accepts any direction. Otherwise the candidate must start with the typed text, so
        /// "n" matches "ne" and an empty input matches every direction.
        /// </summary>
        private bool PredirCheck(string inputPredir, string predir)
        {
            bool retVal = false;

            //If the predir is a wild card		   
            if (inputPredir == "z")
            {
                retVal = true;
            }
            else if (predir.StartsWith(inputPredir))
            {
                retVal = true;
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Returns true when the premise lies within the range. Numeric bounds are compared as
        /// integers, and other bounds are compared as strings. For example, "150" fits 100 to 200,
        /// but "abc" against numeric bounds fails because it does not parse.
        /// </summary>
        private bool CheckPremiseRange(string inputpremise, string lowprem, string highprem)
        {
            bool retVal = false;
            int numericInputPremise;
            int numericLowPrem;
            int numericHighPrem;
            // we're going to try to parse out the low and high prem to see if they're numeric. If we can, they might be a range.
            if (int.TryParse(lowprem, out numericLowPrem) &&
                int.TryParse(highprem, out numericHighPrem))
            {
                // yup, looks like they're range values. Proceed like normal by parsing input premise.
                if (int.TryParse(inputpremise, out numericInputPremise))
                {
                    // if the input parsed to a number, then we're going to check it against Low/High
                    retVal = ((numericInputPremise < numericLowPrem) || (numericInputPremise > numericHighPrem)) ? false : true;
                }
            }
            else
            {
                // When either bound is not a number, CompareTo uses a culture-sensitive
                // comparison. For example, "B" lies between "A" and "C".
                retVal = ((inputpremise.CompareTo(lowprem) < 0) || (inputpremise.CompareTo(highprem) > 0)) ? false : true;
            }

            return retVal;
        }
        #endregion

        #endregion

        /// <summary>
        /// Returns up to count distinct Address1 completions for the typed text, optionally
        /// narrowed by ZIP. Initialisation failure throws to the caller instead of being returned
        /// as text.
        /// </summary>
        [WebMethod]
        public string[] getTypeDown(string prefixText, int count, string contextKey, string zipCode)
        {
            lock (m_webServiceSyncLock)
            {
                m_cacheItems = new List<CacheEntry>();

                if (!InitializeService())
                    throw new Exception("Object not initialized.");

                // The typed prefix goes in the address field. City and state are left empty.
                LoqateSearch(prefixText, "", "", zipCode, m_lstComplete);

                int numResults = (int)m_res.getCount();
                // Stops once the list reaches count or the rows run out. Items already in
                // m_displayVals count towards the limit.
                for (int i = 0; m_displayVals.Count < count && i < numResults; i++)
                {
                    string newAddress = m_res.getField((uint)i, "Address1");
                    if (!m_displayVals.Contains(newAddress))
                    {
                        m_displayVals.Add(newAddress);
                    }
                }

                return m_displayVals.ToArray();
            }
        }

        #region City State Lookup Methods

        /// <summary>
        /// Returns &lt;citystatedata&gt; elements for cities matching a typed prefix, optionally
        /// within a state. Any failure is written as an &lt;error&gt; element inside
        /// &lt;results&gt;.
        /// </summary>
        [WebMethod]
        public string TypeDownCityStateXML(string City, string State)
        {
            StringBuilder result = new StringBuilder();

            result.AppendLine("<results>");

            try
            {
                // With neither value given there is nothing to filter on, so an error element is
                // returned.
                if (string.IsNullOrEmpty(City) && string.IsNullOrEmpty(State))
                {
                    throw new Exception("No City or State was supplied.");
                }

                // The lock is taken only after the argument check. Leaving it by exception still
                // releases it, because that is how the lock statement works.
                lock (m_webServiceSyncLock)
                {
                    InitializeService();

                    string cleanState = "";
                    //clean State string
                    foreach (char c in State)
                    {
                        // Keeps letters and digits, so "T.X." becomes "TX" and is used as a code
                        // directly.
                        if ((c >= '0' && c <= '9') ||
                            (c >= 'A' && c <= 'Z') ||
                            (c >= 'a' && c <= 'z'))
                        {
                            cleanState = cleanState + c;
                        }
                    }

                    // More than two characters means a name or prefix. The raw text is kept, so
                    // "New York" keeps its space when GetStateCode matches it.
                    if (cleanState.Length > 2)
                    {
                        cleanState = State; // pushing the potentially full state name into the cleanState bucket.
                    }

                    IEnumerable<CityStateinfo> matches1 = null;

                    if (!string.IsNullOrEmpty(cleanState))
                    {
                        // The name table is needed only here, for turning a full or partial name
                        // into a code, e.g. "Texas" into "TX".
                        InitialiseStateCodeCollection();

                        if (cleanState.Length > 2)
                        {
                            cleanState = GetStateCode(cleanState);
                        }

                        // Loads only that state's cities. An empty result throws below.
                        InitialiseCityStateCollection(cleanState);

                        // Filters case-insensitively on the code. The collection was loaded for
                        // that state, so this mainly guards against rows with another value.
                        matches1 = from csi in m_cityStateCollection.Values.Cast<CityStateinfo>() where csi.state.ToLower() == cleanState.ToLower() select csi;
                        if (matches1.Count() == 0)
                        {
                            throw new Exception(string.Format("No states matched the supplied state value '{0}'", State));
                        }
                    }

                    IEnumerable<CityStateinfo> matches2 = matches1;

                    // Without a city, matches2 stays as the state's full list in hash table order.
                    if (!string.IsNullOrEmpty(City))
                    {
                        if (matches1 != null)
                        {
                            // Prefix matches come first, sorted, then cities where a later word
                            // starts with the typed text. For example, "york" gives "York" and
                            // then "New York".
                            IOrderedEnumerable<CityStateinfo> startsWithCity = from csi in matches1.Cast<CityStateinfo>() where csi.city.ToLower().StartsWith(City.ToLower()) orderby csi.city select csi;
                            IOrderedEnumerable<CityStateinfo> containsCity = from csi in matches1.Cast<CityStateinfo>() where csi.city.ToLower().Contains(string.Format(" {0}", City.ToLower())) orderby csi.city select csi;

                            // Union keeps the first occurrence, so a city found by both queries
                            // appears once, in the prefix group.
                            matches2 = startsWithCity.Union(containsCity);
                        }
                        else
                        {
                            // No state was given, so cities from every state are loaded and
                            // searched. The same name may appear once per state.
                            InitialiseCityStateCollection(cleanState);
                            IOrderedEnumerable<CityStateinfo> startsWithCity = from csi in m_cityStateCollection.Values.Cast<CityStateinfo>() where csi.city.ToLower().StartsWith(City.ToLower()) orderby csi.city select csi;
                            IOrderedEnumerable<CityStateinfo> containsCity = from csi in m_cityStateCollection.Values.Cast<CityStateinfo>() where csi.city.ToLower().Contains(string.Format(" {0}", City.ToLower())) orderby csi.city select csi;

                            matches2 = startsWithCity.Union(containsCity);
                        }
                    }

                    foreach (CityStateinfo csi in matches2)
                    {
                        result.AppendLine(string.Format("<citystatedata city=\"{0}\" state=\"{1}\" />", Utils.EscapeString(csi.city), Utils.EscapeString(csi.state)));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are escaped into an element, so the response is still one <results>
                // document.
                result.AppendLine(string.Format("<error>{0}</error>", Utils.EscapeString(ex.Message)));
            }

            result.AppendLine("</results>");

            return result.ToString();
        }

        #endregion

    }
}
