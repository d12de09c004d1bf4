/*
 * ASP.NET labels for a results area: one starts out showing its DefaultText, the other is a plain
 * label. Both hide Text from the designer's property grid.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;

namespace zalviRen
{
    public class FIWResultsInfo : Label
    {
        private string m_defaultText;

        public string DefaultText
        {
            get { return m_defaultText; }
            set { m_defaultText = value; }
        }

        [Browsable(false)]
        public override string Text
        {
            get {
                return base.Text;
            }
            set {
                base.Text = value;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            // Text is set during Init, before base.OnInit, so on postback any text restored later
            // from view state replaces this default.
            Text = m_defaultText;
            base.OnInit(e);
        }
    }

    public class FIWResultsWarnings : Label
    {
        [Browsable(false)]
        public override string Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                base.Text = value;
            }
        }
    }
}
