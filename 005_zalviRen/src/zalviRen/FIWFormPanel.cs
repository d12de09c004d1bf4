/*
 * Panel that carries the web service address the form processor sends its requests to.
 */
using System.Web.UI.WebControls;

namespace zalviRen
{
    public class FIWFormPanel : Panel
    {
        private string m_webSeviceUrl;
        public string WebServiceUrl { get { return m_webSeviceUrl; } set { m_webSeviceUrl = value; } }

        public FIWFormPanel() : base() { }
    }
}
