using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Web.UI.HtmlControls;
namespace zalviRen
{
    public class FIWAddNewContainer : Panel
    {
        #region Controls
        private Panel m_pnlTranslucent;
        private string m_buttonprefix;
        private string m_id;
        private RadioButton m_rbAddAccount;
        private RadioButton m_rbAddContact;
        private RadioButton m_rbAddLead;
        private Label m_lblAccounts;
        private DropDownList m_ddAccountNames;
        private Label m_lblActionDescription;
        #endregion
        #region Control Configuration
        /// <summary>
        /// The <see cref="ControlConfiguration.NewEntrySettingsConfiguration"/> instance to use for configuring the radio buttons within this container.
        /// </summary>
        private ControlConfiguration.NewEntrySettingsConfiguration m_newEntrySettings;
        #endregion
        #region Object Altkey Settings
        //Altkey settings for the various objects.
        //note that the following are Radiobuttons
        private string m_addAccountActionAltKey;
        private string m_addContactActionAltKey;
        private string m_addLeadActionAltKey;
        //note that the following are HtmlInputButtons
        private string m_addNewConfirmAltKey;
        private string m_addNewCancelAltKey;
        #endregion
        /// <remarks>
        /// The extended panel for the Add New dialogue.
        /// </remarks>
        /// <param name="buttonprefix">The button prefix used to substitute controls with tags.</param>
        /// <param name="controlConfig">The <see cref="ControlConfiguration"/> instance to use within this control.</param>
        public FIWAddNewContainer(string buttonprefix, ControlConfiguration controlConfig)
        {
            m_buttonprefix = buttonprefix;
            m_id = "divFIWAddNewContainer";
            m_newEntrySettings = controlConfig.NewEntrySettings;
            m_addAccountActionAltKey = controlConfig.ControlAltKeys.AddAccountAction;
            m_addContactActionAltKey = controlConfig.ControlAltKeys.AddContactAction;
            m_addLeadActionAltKey = controlConfig.ControlAltKeys.AddLeadAction;
            m_addNewConfirmAltKey = controlConfig.ControlAltKeys.AddNewConfirmButton;
            m_addNewCancelAltKey = controlConfig.ControlAltKeys.AddNewCancelButton;
            // The fixed ID lets client script find this container; two of these on one page would
            // share it.
            this.ID = m_id;
        }
        /// <summary>
        /// Fills the parent account list from a map of value to display text. Each value is
        /// expected as "id:name" for SetParentAccountValues to split; a map with no entries leaves
        /// only "&lt;None&gt;".
        /// </summary>
        public void PopulateParentAccountDropDown(Dictionary<string, string> accountIDsAndNames)
        {
            m_ddAccountNames.Items.Clear();
            // The "<None>" item always comes first with an empty value, which
            // SetParentAccountValues reads as no parent account.
            m_ddAccountNames.Items.Add(new ListItem("<None>", string.Empty));
            foreach (string key in accountIDsAndNames.Keys)
            {
                m_ddAccountNames.Items.Add(new ListItem(accountIDsAndNames[key], key));
            }
            if (m_ddAccountNames.Items.Count > 1)
            {
                // Index 0 is the "<None>" item, so when any accounts were supplied the first real
                // account is preselected as the parent.
                m_ddAccountNames.SelectedIndex = 1;
            }
        }
        /// <summary>
        /// Makes the dialog visible with a default action picked from what was typed.
        /// </summary>
        public void Show(string enteredName, string enteredOrg)
        {
            /*
             * Function sets the visibility to visible for our container.
             */
            this.Style.Value = "display:block";
            //Clear any selections
            m_rbAddAccount.Checked = false;
            m_rbAddContact.Checked = false;
            m_rbAddLead.Checked = false;
            //This method sets the initial selection and will call the method to 
            //change the text displayed in the the label that provides 
            //information about the selected process.
            SetInitialSelection(enteredName, enteredOrg);
            // Called directly because setting Checked in code raises no CheckedChanged event, so
            // the description, account list visibility and entity type would otherwise keep their
            // old values.
            ToggleActionSelection();
            // Runs after the selection is set so the hidden parent account fields match the item
            // the drop down shows. SelectedItem is read without a check, so the drop down must
            // hold at least one item, which PopulateParentAccountDropDown ensures by always adding
            // "<None>".
            SetParentAccountValues(m_ddAccountNames.SelectedItem.Value);
        }
        public void Hide()
        {
            this.Style.Value = "display:none";
        }
        #region inherited methods
        protected override void OnInit(EventArgs e)
        {
            /// <remarks>
            /// This method will call the initialisation and set up all the child controls.
            /// </remarks>
            base.OnInit(e);
            // The child controls and their event handlers are built in OnInit so they exist before
            // view state and postback data are applied.
            Initialise();
        }
        #endregion
        #region Add New Initialisation
        private void Initialise()
        {
            this.CssClass = "parentConfirm";
            //Translucent panel.
            m_pnlTranslucent = new Panel();
            m_pnlTranslucent.CssClass = "overlay";
            this.Controls.Add(m_pnlTranslucent);
            //create our inner confirm screen.
            Panel pnlConfirm = new Panel();
            pnlConfirm.CssClass = "confirm";
            this.Controls.Add(pnlConfirm);
            //panel to contain our blue roundedcorner box.
            Panel pnlBox = new Panel();
            pnlBox.CssClass = "roundedcornr_box_blue";
            //panel for the top of the round corner box.
            Panel pnlTop = new Panel();
            pnlTop.CssClass = "roundedcornr_top_blue";
            Panel dualCornor = new Panel();
            pnlTop.Controls.Add(dualCornor);
            pnlBox.Controls.Add(pnlTop);
            //panel for the content of the round cornor box.
            Panel pnlContent = new Panel();
            pnlContent.CssClass = "roundedcornr_content_blue";
            //message to be displayed
            Label lblMessage = new Label();
            lblMessage.Text = "Add New Confirmation";
            pnlContent.Controls.Add(lblMessage);
            //close function
            Panel pnlClose = new Panel();
            pnlClose.CssClass = "cancel";
            pnlContent.Controls.Add(pnlClose);
            FIWLinkButton btnCancel = new FIWLinkButton();
            btnCancel.ID = string.Format("{0}Cancel", m_buttonprefix);
            btnCancel.Text = "[X]";
            btnCancel.ForeColor = Color.White;
            // this is to stop the cross [x] linkbutton from creating
            // an "A" tag that would cause us to submit a form on an action.
            btnCancel.Attributes.Remove("href");
            btnCancel.Attributes.Add("href", string.Format("javascript:hideConfirmation('{0}')", m_id));
            pnlClose.Controls.Add(btnCancel);
            //Add this box down.
            pnlBox.Controls.Add(pnlContent);
            //move the whole roundedcorner box in.
            pnlConfirm.Controls.Add(pnlBox);
            //panel to contain our "actual" fields.
            Panel pnlFields = new Panel();
            pnlFields.CssClass = "confirmfields";
            pnlConfirm.Controls.Add(pnlFields);
            //panel to control the inside of our page
            Panel pnlECFields = new Panel();
            pnlECFields.CssClass = "ecfields";
            pnlFields.Controls.Add(pnlECFields);
            //panel for our actions
            Panel pnlActions = new Panel();
            pnlActions.ID = "pnlActions";
            pnlECFields.Controls.Add(pnlActions);
            //panel containing the finditLogo.
            Panel pnlLogo = new Panel();
            pnlLogo.CssClass = "logoclass";
            //create our logo
            System.Web.UI.WebControls.Image imgLogo = new System.Web.UI.WebControls.Image();
            imgLogo.ImageUrl = "images/findIT-S2-Logo.gif";
            imgLogo.ID = "logoimage";
            imgLogo.CssClass = "logoimageshowmore";
            pnlLogo.Controls.Add(imgLogo);
            //add the logo panel to the actions panel
            pnlActions.Controls.Add(pnlLogo);
            //panel containing the rbuttons.
            Panel pnlRButton = new Panel();
            pnlRButton.ID = "pnlRadioButtons";
            pnlActions.Controls.Add(pnlRButton);
            //add account RadioButton
            m_rbAddAccount = new RadioButton();
            m_rbAddAccount.ID = "rbAddAccount";
            m_rbAddAccount.Text = "Add as Account";
            m_rbAddAccount.CssClass = "rbAction";
            // Each change posts back so the server can rebuild the description and the hidden
            // entity type.
            m_rbAddAccount.AutoPostBack = true;
            m_rbAddAccount.CheckedChanged += new EventHandler(rbAction_CheckedChanged);
            if (!string.IsNullOrEmpty(m_addAccountActionAltKey))
            {
                m_rbAddAccount.AccessKey = m_addAccountActionAltKey;
            }
            // A shared group name makes the three buttons mutually exclusive in the browser.
            m_rbAddAccount.GroupName = "actions";
            // A disabled action is still created and wired up but left out of the control tree, so
            // it never renders; SetInitialSelection checks the same settings so it never
            // preselects a button that is missing.
            if (m_newEntrySettings.IsAddAsAccountEnabled)
            {
                pnlRButton.Controls.Add(m_rbAddAccount);
            }
            //add contact radiobutton
            m_rbAddContact = new RadioButton();
            m_rbAddContact.ID = "rbAddContact";
            m_rbAddContact.Text = "Add as Contact";
            m_rbAddContact.CssClass = "rbAction";
            m_rbAddContact.AutoPostBack = true;
            m_rbAddContact.CheckedChanged += new EventHandler(rbAction_CheckedChanged);
            if (!string.IsNullOrEmpty(m_addContactActionAltKey))
            {
                m_rbAddContact.AccessKey = m_addContactActionAltKey;
            }
            m_rbAddContact.GroupName = "actions";
            if (m_newEntrySettings.IsAddAsContactEnabled)
            {
                pnlRButton.Controls.Add(m_rbAddContact);
            }
            //add lead radio button
            m_rbAddLead = new RadioButton();
            m_rbAddLead.ID = "rbAddLead";
            m_rbAddLead.Text = "Add as Lead";
            m_rbAddLead.CssClass = "rbAction";
            m_rbAddLead.AutoPostBack = true;
            m_rbAddLead.CheckedChanged += new EventHandler(rbAction_CheckedChanged);
            if (!string.IsNullOrEmpty(m_addLeadActionAltKey))
            {
                m_rbAddLead.AccessKey = m_addLeadActionAltKey;
            }
            m_rbAddLead.GroupName = "actions";
            if (m_newEntrySettings.IsAddAsLeadEnabled)
            {
                pnlRButton.Controls.Add(m_rbAddLead);
            }
            Panel pnlClear = new Panel();
            pnlClear.CssClass = "clear";
            pnlActions.Controls.Add(pnlClear);
            //account panel
            Panel pnlAccount = new Panel();
            pnlAccount.ID = "pnlAccounts";
            pnlECFields.Controls.Add(pnlAccount);
            //account selection label and list
            m_lblAccounts = new Label();
            m_lblAccounts.Text = "Select Parent Account : ";
            pnlAccount.Controls.Add(m_lblAccounts);
            m_ddAccountNames = new DropDownList();
            m_ddAccountNames.ID = "ddAccountNames";
            // Posts back so the hidden parent account fields follow each new choice.
            m_ddAccountNames.AutoPostBack = true;
            m_ddAccountNames.SelectedIndexChanged += new EventHandler(m_ddAccountNames_SelectedIndexChanged);
            pnlAccount.Controls.Add(m_ddAccountNames);
            //this is our action description panel
            Panel pnlActionDescription = new Panel();
            pnlActionDescription.ID = "pnlActionDescrption";
            pnlECFields.Controls.Add(pnlActionDescription);
            //newEntityDscription label
            m_lblActionDescription = new Label();
            m_lblActionDescription.ID = "lblActionDescription";
            pnlActionDescription.Controls.Add(m_lblActionDescription);
            Panel pnlAddNewButtons = new Panel();
            pnlAddNewButtons.ID = "pnlAddNewButtons";
            pnlECFields.Controls.Add(pnlAddNewButtons);
            HtmlInputButton btnAddNewConfirm = new HtmlInputButton();
            if (!string.IsNullOrEmpty(m_addNewConfirmAltKey))
            {
                btnAddNewConfirm.Attributes.Add("accesskey", m_addNewConfirmAltKey);
            }
            btnAddNewConfirm.ID = "btnAddNewConfirm";
            btnAddNewConfirm.Value = "Add";
            // The Add button only runs client script; the entity type and parent account it needs
            // come from the hidden fields that this control fills in on the server.
            btnAddNewConfirm.Attributes.Add("OnClick", "NewEntry()");
            pnlAddNewButtons.Controls.Add(btnAddNewConfirm);
            HtmlInputButton btnAddNewcancel = new HtmlInputButton();
            if (!string.IsNullOrEmpty(m_addNewCancelAltKey))
            {
                btnAddNewcancel.Attributes.Add("accesskey", m_addNewCancelAltKey);
            }
            btnAddNewcancel.ID = "btnAddNewCancel";
            // Cancel closes the dialog on the client by its ID, which the constructor fixes as
            // "divFIWAddNewContainer".
            btnAddNewcancel.Attributes.Add("OnClick", string.Format("javascript:hideConfirmation('{0}')", m_id));
            btnAddNewcancel.Value = "Cancel";
            pnlAddNewButtons.Controls.Add(btnAddNewcancel);
            //clear fields
            Panel pnlClear2 = new Panel();
            pnlClear2.CssClass = "clear";
            pnlConfirm.Controls.Add(pnlClear2);
        }
        /// <summary>
        /// Picks a default action from which of the name and organisation were typed, falling back
        /// to the next option enabled in the settings. When both are blank, or no fitting option is
        /// enabled, nothing is checked and the dialog shows no description and no entity type.
        /// </summary>
        private void SetInitialSelection(string enteredName, string enteredOrg)
        {
            //check for a blank entry in both text boxes.
            if (string.IsNullOrEmpty(enteredName))//check for blank name
            {
                if (string.IsNullOrEmpty(enteredOrg))
                {
                    //no action selected if blank name and blank org.
                    return;
                }
                else
                {
                    if (m_newEntrySettings.IsAddAsAccountEnabled)
                    {
                        //set to Add as Account if org entered.
                        m_rbAddAccount.Checked = true;
                    }
                    else if (m_newEntrySettings.IsAddAsLeadEnabled)
                    {
                        m_rbAddLead.Checked = true;
                    }
                    return;
                }
            }
            else//name entered, check org
            {
                if (string.IsNullOrEmpty(enteredOrg))
                {
                    //set to add as contact
                    if (m_newEntrySettings.IsAddAsContactEnabled)
                    {
                        m_rbAddContact.Checked = true;
                    }
                    else if (m_newEntrySettings.IsAddAsLeadEnabled)
                    {
                        m_rbAddLead.Checked = true;
                    }
                    return;
                }
                else//both name and org entered.
                {
                    //we use the dropdown item to choose selection based on as yet
                    //unknown number of items within our accounts drop down.
                    if (m_ddAccountNames.Items.Count > 1)
                    {
                        //set to add as contact if matching accounts exist.
                        if (m_newEntrySettings.IsAddAsContactEnabled)
                        {
                            m_rbAddContact.Checked = true;
                        }
                        else if (m_newEntrySettings.IsAddAsLeadEnabled)
                        {
                            m_rbAddLead.Checked = true;
                        }
                    }
                    else//set to add as lead otherwise
                    {
                        if (m_newEntrySettings.IsAddAsLeadEnabled)
                        {
                            m_rbAddLead.Checked = true;
                        }
                        else if (m_newEntrySettings.IsAddAsAccountEnabled)
                        {
                            m_rbAddAccount.Checked = true;
                        }
                        else if (m_newEntrySettings.IsAddAsContactEnabled)
                        {
                            m_rbAddContact.Checked = true;
                        }
                    }
                }
            }
        }
        #endregion
        #region Event Handlers
        private void rbAction_CheckedChanged(object sender, EventArgs e)
        {
            ToggleActionSelection();
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// This method updates the action description contents based on what radio button is selected.
        /// </summary>
        private void ToggleActionSelection()
        {
            StringBuilder sb = new StringBuilder();
            if (m_rbAddAccount.Checked)
            {
                sb.Append("<strong>Add as Account - </strong><br /><br />");
                sb.Append(@"The information entered will be transferred to a New Account Entry form in Dynamics.  The information entered for contact name will not be used.");
                //hide the select account label and list fill
                SetAccountSelectionVisibility(false);
                SetNewEntityType("account");
            }
            else if (m_rbAddContact.Checked)
            {
                sb.Append("<strong>Add as Contact - </strong><br /><br />");
                sb.Append(@"The information entered will be transferred to a New Contact Entry form in Dynamics.  You can specify to link the contact to an existing account listed in the Accounts drop down list above if any matching accounts were found against the information entered.");
                SetAccountSelectionVisibility(true);
                SetNewEntityType("contact");
            }
            else if (m_rbAddLead.Checked)
            {
                sb.Append("<strong>Add as Lead - </strong><br /><br />");
                sb.Append(@"The information entered will be transferred to a New Lead Entry form in Dynamics.");
                SetAccountSelectionVisibility(false);
                SetNewEntityType("lead");
            }
            else
            {
                SetAccountSelectionVisibility(false);
                SetNewEntityType(string.Empty);
            }
            m_lblActionDescription.Text = sb.ToString();
        }
        private void m_ddAccountNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetParentAccountValues(m_ddAccountNames.SelectedItem.Value);
        }
        private void SetParentAccountValues(string selectedValue)
        {
            string orgID = string.Empty;
            string orgName = string.Empty;
            // Only a value of the form "id:name" sets the parent account; any value without a
            // colon, including the empty value of the "<None>" item, clears both hidden fields.
            // Splitting at the first colon keeps any further colons as part of the name, so
            // "42:A:B" gives ID "42" and name "A:B".
            int colonPos = selectedValue.IndexOf(':');
            if (colonPos > -1)
            {
                orgID = selectedValue.Substring(0, colonPos);
                orgName = selectedValue.Substring(colonPos + 1);
            }
            else
            {
                orgID = string.Empty;
                orgName = string.Empty;
            }
            // get the parent account hidden field.
            HiddenField hfParentAccountID = (HiddenField)this.Page.FindControl("hfParentAccountID");
            hfParentAccountID.Value = orgID;
            HiddenField hfParentAccountName = (HiddenField)this.Page.FindControl("hfParentAccountName");
            hfParentAccountName.Value = orgName.ToLower() == "<none>" ? string.Empty : orgName;
        }
        private void SetNewEntityType(string value)
        {
            HiddenField hfNewEntityType = (HiddenField)this.Page.FindControl("hfNewEntityType");
            hfNewEntityType.Value = value;
        }
        private void SetAccountSelectionVisibility(bool visible)
        {
            // The parent account choice is shown only for a contact; for the other actions it is
            // hidden, though the hidden fields keep their last values.
            this.m_lblAccounts.Visible = visible;
            this.m_ddAccountNames.Visible = visible;
        }
        #endregion
    }
}
