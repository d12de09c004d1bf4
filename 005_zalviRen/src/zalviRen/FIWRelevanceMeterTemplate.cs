/*
 * Puts a relevance meter into each grid cell and fills it in when its row data-binds. The meter's
 * scores come from the row's data item, using the field names held in Score, MaxScore and
 * MinScore, and the three CSS values are copied over as they are.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace zalviRen
{
    public class FIWRelevanceMeterTemplate : ITemplate
    {
         
        #region User Properties
        /// <summary>
        /// This holds a field expression for DataBinder.Eval, not a score value.
        /// </summary>
        public String Score { get; set; }
        public String MaxScore { get; set; }
        public String MinScore { get; set; }

        public String LowCss { get; set; }
        public String MedCss { get; set; }
        public String HighCss { get; set; }
        #endregion

        void ITemplate.InstantiateIn(Control container)
        {

            FIWRelevanceMeter r = new FIWRelevanceMeter();

            r.DataBinding += new EventHandler(rm_DataBinding);
            container.Controls.Add(r);

        }
        void rm_DataBinding(object sender, EventArgs e)
        {

            FIWRelevanceMeter r = (FIWRelevanceMeter)sender;


            // This cast throws InvalidCastException unless the meter's naming container is a
            // GridViewRow.
            GridViewRow row = (GridViewRow)r.NamingContainer;


            // A null field value makes ToString throw here.
            r.Score = DataBinder.Eval(row.DataItem,  Score).ToString();
            r.Maxscore = DataBinder.Eval(row.DataItem, MaxScore).ToString();
            r.Minscore = DataBinder.Eval(row.DataItem, MinScore).ToString();

            r.RelHighStyle = HighCss;
            r.RelLowStyle = LowCss;
            r.RelMedStyle = MedCss;

        }
    }
}
