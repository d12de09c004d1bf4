/*
 * A link button that locates its enclosing FIWFormPanel the same way FIWButton does and then sets
 * its CSS class from ButtonType during Init.
 */
using System;
using System.Web.UI.WebControls;

namespace zalviRen
{
    public class FIWLinkButton : LinkButton 
    {
        public enum ButtonTypes
        {
            Cancel,
            ShowMore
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
                throw new Exception(string.Format("Error with FIWButton (ID {0}) - Cannot determine parent form.  FIWButtons must be placed within an FIWFormPanel.", ID));
            }
            // Runs after markup properties are applied, so a ButtonType set in markup is seen
            // here, and the CssClass chosen replaces any given in markup. ButtonType defaults to
            // Cancel, the first member, so a button with no type set gets "cancel".
            AssignClass(ButtonType);

            base.OnInit(e);
        }

        private void AssignFIWForm(System.Web.UI.Control parentControl)
        {
            if (parentControl == null)
                return;

            // Exact-type match. The walk ends at a null Parent, which leaves m_FIWForm null and
            // triggers the exception in OnInit.
            if (parentControl.GetType() == typeof(FIWFormPanel))
            {
                m_FIWForm = (FIWFormPanel)parentControl;
            }
            else
            {
                AssignFIWForm(parentControl.Parent);
            }
        }


        private void AssignClass(ButtonTypes buttonType)
        {
            switch (buttonType)
            {
                case ButtonTypes.Cancel :
                    CssClass = "cancel";
                    break;
                case ButtonTypes.ShowMore :
                    CssClass = "showmore";
                    break;
                default:
                    break;
            }
        }
    }
}
