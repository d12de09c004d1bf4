// Stand-in for the AJAX control toolkit's tab controls: tabs that switch on click, active tab kept across postbacks.
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
    /// <summary>
    /// This stub has only Top. The toolkit's TabStripPlacement also has Bottom, TopRight and
    /// BottomRight.
    /// </summary>
    public enum TabStripPlacement
    {
        Top
    }

    /// <summary>
    /// Renders a header strip and one body per tab. A click on a header shows its body and writes
    /// its index into a hidden input named after the container, which is read back on postback.
    /// </summary>
    public class TabContainer : WebControl, INamingContainer, IPostBackDataHandler
    {
        private TabPanelCollection m_tabs;

        public TabContainer() : base(HtmlTextWriterTag.Div)
        {
            m_tabs = new TabPanelCollection(this);
        }

        public TabPanelCollection Tabs
        {
            get { return m_tabs; }
        }

        public TabStripPlacement TabStripPlacement
        {
            get { return (TabStripPlacement)(ViewState["TabStripPlacement"] ?? TabStripPlacement.Top); }
            set { ViewState["TabStripPlacement"] = value; }
        }

        public int ActiveTabIndex
        {
            get { return (int)(ViewState["ActiveTabIndex"] ?? 0); }
            set { ViewState["ActiveTabIndex"] = value; }
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            int index;
            if (int.TryParse(postCollection[postDataKey], out index) && index >= 0 && index != ActiveTabIndex)
            {
                ActiveTabIndex = index;
            }
            return false;
        }

        /// <summary>
        /// This method is empty, and LoadPostData always returns false, so switching tabs raises no
        /// event here. The toolkit's TabContainer raises ActiveTabChanged when the active tab
        /// changes across a postback.
        /// </summary>
        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, ("ajax__tab_xp " + CssClass).Trim());
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            int active = ActiveTabIndex < m_tabs.Count ? ActiveTabIndex : 0;
            string select = "var c=document.getElementById('{0}'),h=c.children[0].children,b=c.children[1].children;"
                          + "for(var k=0;k<h.length;k++){{h[k].className=k=={1}?'ajax__tab_tab ajax__tab_active':'ajax__tab_tab';b[k].style.display=k=={1}?'block':'none';}}"
                          + "document.getElementById('{0}_ActiveTabIndex').value='{1}';return false;";

            writer.Write("<div class=\"ajax__tab_header\">");
            for (int i = 0; i < m_tabs.Count; i++)
            {
                writer.Write("<span id=\"__tab_{0}\" class=\"{1}\" onclick=\"{2}\"><span class=\"ajax__tab_outer\"><span class=\"ajax__tab_inner\"><a class=\"ajax__tab_tab\" href=\"#\">{3}</a></span></span></span>",
                    m_tabs[i].ClientID, i == active ? "ajax__tab_tab ajax__tab_active" : "ajax__tab_tab",
                    HttpUtility.HtmlAttributeEncode(string.Format(select, ClientID, i)), HttpUtility.HtmlEncode(m_tabs[i].HeaderText));
            }
            writer.Write("</div><div class=\"ajax__tab_body\">");
            for (int i = 0; i < m_tabs.Count; i++)
            {
                m_tabs[i].Style["display"] = i == active ? "block" : "none";
                m_tabs[i].RenderControl(writer);
            }
            writer.Write("</div>");
            writer.Write("<input type=\"hidden\" id=\"{0}_ActiveTabIndex\" name=\"{1}\" value=\"{2}\" />", ClientID, UniqueID, active);
        }
    }

    public class TabPanel : WebControl, INamingContainer
    {
        public TabPanel() : base(HtmlTextWriterTag.Div)
        {
            CssClass = "ajax__tab_panel";
        }

        public string HeaderText
        {
            get { return (string)ViewState["HeaderText"] ?? string.Empty; }
            set { ViewState["HeaderText"] = value; }
        }
    }

    public class TabPanelCollection
    {
        private TabContainer m_owner;

        internal TabPanelCollection(TabContainer owner)
        {
            m_owner = owner;
        }

        public int Count
        {
            get { return m_owner.Controls.Count; }
        }

        public TabPanel this[int index]
        {
            get { return (TabPanel)m_owner.Controls[index]; }
        }

        public void Add(TabPanel panel)
        {
            m_owner.Controls.Add(panel);
        }
    }
}
