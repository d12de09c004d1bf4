/*
 * Panel that wraps an inner fields panel; AddField puts controls into the inner panel, and that
 * panel is attached to this wrapper only during OnInit.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace zalviRen
{
    public class FIWFieldContainer : Panel
    {
        private Panel m_fields;

        public Control FieldsContainer
        {
            get { return m_fields; }
        }

        public void AddField(Control c)
        {
            m_fields.Controls.Add(c);
        }

        public FIWFieldContainer()
        {
            this.CssClass = "fieldContainer";
            m_fields = new Panel();
            m_fields.CssClass = "fieldsPanel";
        }

        protected override void OnInit(EventArgs e)
        {
            // The inner panel is added here, so fields added earlier through AddField render
            // inside this wrapper.
            this.Controls.Add(m_fields);
            base.OnInit(e);
        }

    }

    

}
