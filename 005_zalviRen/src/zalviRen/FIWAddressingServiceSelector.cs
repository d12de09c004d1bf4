/*
 * Builds the address lookup controls: a country drop-down, a quick search box, a lookup button and
 * a hidden select for ambiguities, all created in the constructor with fixed IDs so the page and
 * client script can find them. The country list is the configured default home country followed by
 * a fixed list, and the default is selected at construction. On the first request OnLoad may
 * replace that choice with a remembered country from a cookie, and a change of country on a
 * postback writes that cookie back when the field's cookie setting allows it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace zalviRen
{
    /// <summary>
    /// The country choice that selects the addressing service (US, UK or rest of world), with the
    /// address lookup button, the quick search box and the list of ambiguities a lookup returned.
    /// It is not a naming container, so its children keep the IDs the page looks up.
    /// </summary>
    public class FIWAddressingServiceSelector : Panel
    {
        #region Constants
        public const string CountryListID = "dd_AddressingServiceSelector";
        public const string LookupButtonID = "btn_AddressingServiceSelector";
        public const string QuickSearchTextBoxID = "tb_quickSearch";
        public const string AmbiguityListID = "dd_ambiguity";
        public const string QuickSearchLabel = "Address Lookup";
        private const string DefaultCountryCookie = "FIWDefaultHomeCountry";
        #endregion

        #region Private Attributes
        /// <summary>
        /// Fixed country choices; a configured default that is not in this list, compared
        /// case-insensitively, is added ahead of them.
        /// </summary>
        private static readonly string[] s_countries = new string[] { "United States", "United Kingdom", "Canada", "Australia", "Ireland", "France", "Germany", "Netherlands", "Belgium", "Spain", "Italy", "New Zealand", "United States Minor Outlying Islands" };

        /// <summary>
        /// Kept after construction because OnLoad and the change handler both check its cookie
        /// setting.
        /// </summary>
        private ControlConfiguration.AddressingServiceSelectorInputField m_field;
        private DropDownList m_countryList;
        private FIWButton m_lookupButton;
        private TextBox m_quickSearchTextBox;
        private HtmlGenericControl m_ambiguityList;
        /// <summary>
        /// Each flag is true only when its module is both enabled and Ajax-enabled; either one
        /// makes the quick search box post back.
        /// </summary>
        private bool m_isUKAddressingAjaxEnabled;
        private bool m_isROWAddressingAjaxEnabled;
        #endregion

        #region Public Attribute accessors
        public string Country
        {
            get { return m_countryList.SelectedValue; }
        }

        public FIWButton LookupButton
        {
            get { return m_lookupButton; }
        }

        public TextBox QuickSearchTextBox
        {
            get { return m_quickSearchTextBox; }
        }

        public bool IsUKAddressingAjaxEnabled
        {
            get { return m_isUKAddressingAjaxEnabled; }
        }

        public bool IsROWAddressingAjaxEnabled
        {
            get { return m_isROWAddressingAjaxEnabled; }
        }

        /// <summary>
        /// The ambiguity picked from the list a lookup returned, as "key$index"; empty when none was
        /// picked. The client fills the list, so the posted value is read from the form.
        /// </summary>
        public string SelectedAmbiguity
        {
            get
            {
                HttpContext context = HttpContext.Current;
                // The select is an HtmlGenericControl whose options the client fills, so its value
                // is taken from the posted form. Outside a request, or when the form has no such
                // key, the result is an empty string rather than null.
                return (context != null && context.Request.Form[AmbiguityListID] != null) ? context.Request.Form[AmbiguityListID] : string.Empty;
            }
        }
        #endregion

        public FIWAddressingServiceSelector(ControlConfiguration.AddressingServiceSelectorInputField field, ControlConfiguration controlConfig)
        {
            m_field = field;
            m_isUKAddressingAjaxEnabled = controlConfig.Modules.UKAddressingServiceConfiguration.IsEnabled && controlConfig.Modules.UKAddressingServiceConfiguration.IsAjaxEnabled;
            m_isROWAddressingAjaxEnabled = controlConfig.Modules.ROWAddressingServiceConfiguration.IsEnabled && controlConfig.Modules.ROWAddressingServiceConfiguration.IsAjaxEnabled;
            this.CssClass = "addressingServiceSelector";

            m_countryList = new DropDownList();
            m_countryList.ID = CountryListID;
            m_countryList.AutoPostBack = true;
            // A default of "france" matches "France" and adds nothing, while a default missing
            // from the list becomes the first item, before "United States", so SelectCountry below
            // can always find it.
            if (Array.FindIndex(s_countries, c => c.ToLower() == field.DefaultHomeCountry.ToLower()) < 0)
            {
                m_countryList.Items.Add(field.DefaultHomeCountry);
            }
            foreach (string country in s_countries)
            {
                m_countryList.Items.Add(country);
            }
            SelectCountry(field.DefaultHomeCountry);
            // AutoPostBack makes a change submit the form, and this handler then runs on that
            // postback to remember the new choice.
            m_countryList.SelectedIndexChanged += new EventHandler(CountryList_SelectedIndexChanged);
            this.Controls.Add(m_countryList);

            m_quickSearchTextBox = new TextBox();
            m_quickSearchTextBox.ID = QuickSearchTextBoxID;
            m_quickSearchTextBox.Text = QuickSearchLabel;
            m_quickSearchTextBox.CssClass = "watermark";
            // The label doubles as a watermark; the focus and blur handlers get the box ID and the
            // label text so client script can tell the watermark apart from typed text.
            m_quickSearchTextBox.AutoPostBack = m_isUKAddressingAjaxEnabled || m_isROWAddressingAjaxEnabled;
            m_quickSearchTextBox.Enabled = field.EnableByDefault;
            m_quickSearchTextBox.Attributes.Add("onfocus", string.Format("OnFocus('{0}', '{1}')", QuickSearchTextBoxID, QuickSearchLabel));
            m_quickSearchTextBox.Attributes.Add("onblur", string.Format("OnBlur('{0}', '{1}')", QuickSearchTextBoxID, QuickSearchLabel));
            this.Controls.Add(m_quickSearchTextBox);

            m_lookupButton = new FIWButton();
            m_lookupButton.ID = LookupButtonID;
            m_lookupButton.ButtonType = FIWButton.ButtonTypes.AddressLookup;
            m_lookupButton.Text = "Lookup";
            m_lookupButton.AccessKey = controlConfig.ControlAltKeys.AddressLookupButton;
            // The search box and the button are both enabled or disabled by the same
            // EnableByDefault setting.
            m_lookupButton.Enabled = field.EnableByDefault;
            this.Controls.Add(m_lookupButton);

            m_ambiguityList = new HtmlGenericControl("select");
            m_ambiguityList.ID = AmbiguityListID;
            // An explicit name attribute is needed because browsers post only named select
            // elements, and the key must equal AmbiguityListID for SelectedAmbiguity to read it.
            m_ambiguityList.Attributes.Add("name", AmbiguityListID);
            m_ambiguityList.Style.Value = "display:none";
            this.Controls.Add(m_ambiguityList);
        }

        #region Overrides
        protected override void OnLoad(EventArgs e)
        {
            // On the first request the remembered country, if any, replaces the configured default.
            if (!Page.IsPostBack && m_field.AreDefaultHomeCountryCookiesEnabled)
            {
                // Read only on the first request; on postbacks the list keeps its selection
                // through its own posted state.
                HttpCookie cookie = Page.Request.Cookies[DefaultCountryCookie];
                if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                {
                    SelectCountry(cookie.Value);
                }
            }
            base.OnLoad(e);
        }
        #endregion

        private void CountryList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_field.AreDefaultHomeCountryCookiesEnabled)
            {
                // Country is the newly selected value here, so the cookie holds the latest choice,
                // kept for one year from the server's local time.
                HttpCookie cookie = new HttpCookie(DefaultCountryCookie, Country);
                cookie.Expires = DateTime.Now.AddYears(1);
                Page.Response.Cookies.Add(cookie);
            }
        }

        /// <summary>
        /// Tries an exact value match first, then a case-insensitive scan that keeps the last
        /// match, so a cookie value "germany" still selects "Germany". When nothing matches, the
        /// current selection is left as it is.
        /// </summary>
        private void SelectCountry(string country)
        {
            ListItem item = m_countryList.Items.FindByValue(country);
            if (item == null)
            {
                foreach (ListItem i in m_countryList.Items)
                {
                    if (i.Value.ToLower() == country.ToLower())
                        item = i;
                }
            }
            if (item != null)
            {
                // The old selection is cleared first because a DropDownList cannot render with two
                // items selected.
                m_countryList.ClearSelection();
                item.Selected = true;
            }
        }
    }
}
