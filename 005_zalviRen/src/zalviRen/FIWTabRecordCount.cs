/*
 * A hidden field that carries a record count to the page by writing its own input tag with the
 * class recordCountField.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace zalviRen
{
    public class FIWTabRecordCount : HiddenField
    {
        private string m_count;

        public string Count
        {
            get { return m_count; }
            set {
                m_count = value;
                // Value is kept equal to Count so that Render writes it out.
                Value = m_count; 
            }
        }


        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Replaces the base output; ID and Value are HTML-attribute-encoded, and because the
            // tag has no name attribute the browser does not submit this input.
            writer.Write(string.Format("<input type=\"hidden\" id=\"{0}\" class=\"recordCountField\" value=\"{1}\" />", HttpUtility.HtmlAttributeEncode(ID), HttpUtility.HtmlAttributeEncode(Value)));
        }
    }
}
