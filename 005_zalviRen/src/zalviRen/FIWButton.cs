/*
 * A button that, during Init, finds the FIWFormPanel it sits in and keeps it in FIWForm, failing
 * page setup if there is none; ButtonType is only stored here for other code to read.
 */
using System;
using System.Web.UI.WebControls;
using zalviRen;
using System.Web.UI;

namespace zalviRen
{
    public class FIWButton : Button
    {
        public enum ButtonTypes
        {
            Search,
            Delete,
            Output,
            Reset,
            AddNew,
            AddressLookup

        }

        private FIWFormPanel m_FIWForm;
        private ButtonTypes m_buttonType;
        public FIWFormPanel FIWForm
        {
            get { return m_FIWForm; }
        }
        public ButtonTypes ButtonType
        {
            get { return m_buttonType; }
            set { m_buttonType = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            AssignFIWForm(this.Parent);
            if (m_FIWForm == null)
            {
                throw new Exception(string.Format("Error with FIWButton (ID {0}) - Cannot determine parent form.  FIWButtons must be placed within an FIWFormPanel.",ID));
            }

            base.OnInit(e);
        }

        private void AssignFIWForm(Control parentControl)
        {
            if (parentControl == null)
                return ;

            // Compares the exact runtime type, so a class derived from FIWFormPanel is passed over
            // and the search continues upward; the nearest exact match wins.
            if (parentControl.GetType() == typeof(FIWFormPanel))
            {
                m_FIWForm = (FIWFormPanel)parentControl;
            }
            else
            {
                AssignFIWForm(parentControl.Parent);
            }

        }
    }
}
