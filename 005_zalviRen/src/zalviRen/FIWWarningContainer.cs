/*
 * Panel holding a warning panel and an info panel. The constructor creates both and sets their CSS
 * classes, and OnInit adds them as children, warning first. Replacing either property before
 * OnInit changes which panel gets added and rendered.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace zalviRen
{
    public class FIWWarningContainer : Panel
    {
        private Panel m_warningpanel;

        public Panel WarningPanel
        {
            get { return m_warningpanel; }
            set { m_warningpanel = value; }
        }

        private Panel m_infopanel;

        public Panel InfoPanel
        {
            get { return m_infopanel; }
            set { m_infopanel = value; }
        }

        public FIWWarningContainer() : base()
        {
            WarningPanel = new Panel();
            InfoPanel = new Panel();

            WarningPanel.CssClass = "warning";
            InfoPanel.CssClass = "info";

            this.CssClass = "warningcontainer";
        }

        protected override void OnInit(EventArgs e)
        {
            this.Controls.Add(WarningPanel);
            this.Controls.Add(InfoPanel);
            base.OnInit(e);
        }
    }
}
