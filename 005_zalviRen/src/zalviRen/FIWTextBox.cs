/*
 * ASP.NET text box that must sit inside an FIWFormPanel and that adds client-side script handlers
 * when it is marked as an address input. OnInit walks up the control tree to find the enclosing
 * panel and throws if none is found. OnLoad then adds an onkeypress or onchange attribute, chosen
 * by MatchITField. The other properties are plain settings held for other code to read.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace zalviRen
{
    /// <summary>
    /// FIW Control TextBox
    /// </summary>
    public class FIWTextBox : System.Web.UI.WebControls.TextBox
    {
        #region Private Attributes
        private bool m_isRequired;
        private FIWFormPanel m_FIWForm;
        private MatchITFieldMappings.MatchITFields m_matchITField;
        private bool m_isAddressInput;
        private bool m_liveAddress;
        private bool m_liveMatching;
        private string m_label;
        #endregion

        #region Public Attribute accessors
        public FIWFormPanel FIWForm
        {
            get {return m_FIWForm;}
        }

        public bool IsRequired { 
            get{return m_isRequired; } 
            set { m_isRequired = value; } 
        }

        public MatchITFieldMappings.MatchITFields MatchITField 
        {
            get { return m_matchITField; }
            set { m_matchITField = value; }
        }

        public bool IsAddressInput
        {
            get { return m_isAddressInput; }
            set { m_isAddressInput = value; }
        }

        public bool LiveAddress
        {
            get { return m_liveAddress; }
            set { m_liveAddress = value; }
        }

        public bool LiveMatching
        {
            get { return m_liveMatching; }
            set { m_liveMatching = value; }
        }

        public string Label
        {
            get { return m_label; }
            set { m_label = value; }
        }
        #endregion

        protected override void OnLoad(EventArgs e)
        {
            //if this textbox is an address control then add attributes to trigger address verification and matching controls
            if (IsAddressInput)
            {
                // The FlatNo field calls resetAll on every key press; any other address field
                // calls resetVerified when its value changes.
                if (MatchITField == MatchITFieldMappings.MatchITFields.FlatNo)
                {
                    this.Attributes.Add("onkeypress", "resetAll()");
                }
                else
                {
                    this.Attributes.Add("onchange", "resetVerified()");
                }
            }                         

            base.OnLoad(e);
        }

    /// <summary>
    /// Adds nothing to the base rendering.
    /// </summary>
    protected override void Render(HtmlTextWriter writer)
    {
      base.Render(writer);
    }

        #region Miscelanea
        public override  string ToString()
        {
          return "FIWTextBox";
        }
        #endregion

        #region Overrides
        protected override void OnInit(EventArgs e)
        {
            
            // Sets m_FIWForm as a side effect. The field stays null when no ancestor matches.
            AssignFIWForm(this.Parent);
            
            if (m_FIWForm == null)
            {
                // Stops page initialisation when the control has no FIWFormPanel ancestor.
                throw new Exception(String.Format("Error with FIWTextBox (ID {0}) - Cannot determine parent form.  FIWButtons must be placed within an FIWFormPanel.",this.ID));
            }
            
            base.OnInit(e);
        }

        //recursive step to find reference to FIWFormPanel
        private void AssignFIWForm(Control parentControl)
        {
            // The top of the tree has a null Parent, which ends the search with no match.
            if (parentControl == null)
            {
                return;
            }
            // Compares exact types, so a class derived from FIWFormPanel does not match and the
            // search continues to higher ancestors.
            if (parentControl.GetType() == typeof(zalviRen.FIWFormPanel))
            {
                m_FIWForm = (FIWFormPanel)parentControl;
                return;
            }
            else
            {
                AssignFIWForm(parentControl.Parent);
                return;
            }
        }
        #endregion

    }
}
