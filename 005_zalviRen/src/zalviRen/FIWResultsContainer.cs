/*
 * Panel styled as a results container that exposes a data panel and a warning container as
 * settable properties; this class neither creates them nor adds them to its controls.
 */
using System;
using System.Web.UI.WebControls;

namespace zalviRen
{
    public class FIWResultsContainer : Panel
    {
        private FIWWarningContainer m_warningpanel;
        private Panel m_datapanel;

        public Panel DataPanel
        {
            get { return m_datapanel; }
            set { m_datapanel = value; }
        }

        public FIWWarningContainer WarningPanel
        {
            get { return m_warningpanel; }
            set { m_warningpanel = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            this.CssClass = "resultsContainer";
            base.OnInit(e);
        }
    }
}
