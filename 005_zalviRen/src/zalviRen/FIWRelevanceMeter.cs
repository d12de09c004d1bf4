using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace zalviRen
{
    /// <summary>
    /// Renders a row of empty divs, one per relevance mark, styled low, medium or high by mark
    /// count.
    /// </summary>
    [ToolboxData("<{0}:relevancemeter runat=server></{0}:relevancemeter>")]
    public class FIWRelevanceMeter : WebControl
    {
        private string m_score;
        public string Score
        {
            get { return m_score; }
            set { m_score = value; }
        }
        private string m_maxscore;
        public string Maxscore
        {
            get { return m_maxscore; }
            set { m_maxscore = value; }
        }
        private string m_minscore;
        public string Minscore
        {
            get { return m_minscore; }
            set { m_minscore = value; }
        }
        private string m_rellowstyle;
        public string RelLowStyle
        {
            get { return m_rellowstyle; }
            set { m_rellowstyle = value; }
        }
        private string m_relmedstyle;
        public string RelMedStyle
        {
            get { return m_relmedstyle; }
            set { m_relmedstyle = value; }
        }
        private string m_relhighstyle;
        public string RelHighStyle
        {
            get { return m_relhighstyle; }
            set { m_relhighstyle = value ; }
        }


        protected override void RenderContents(HtmlTextWriter output)
        {
            output.Write(htmlToRender());
        }

        private string htmlToRender()
        {
            StringBuilder sb = new StringBuilder();
            // getRelevance returns -1 when any input is missing or unparsable, which renders
            // nothing at all.
            int interpretedScore = getRelevance();
            string cssName = getCssName(interpretedScore);
            
            // A score above Maxscore gives more than 20 marks, and each one uses the high style.
            if (interpretedScore > 0)
            {
                for (int i = 0; i < interpretedScore; i++)
                {
                    sb.AppendFormat(@"<div class=""{0}""></div>",cssName);
                }
            }
            else if (interpretedScore == 0)
            {
                sb.AppendFormat(@"<div class=""{0}""></div>", m_rellowstyle);
   
            }

            return sb.ToString();
        }

        /// <summary>
        /// Bands are 1-6 low, 7-12 medium, and 13 or more high; zero and negatives give an empty
        /// class name.
        /// </summary>
        private string getCssName(int relevance)
        {
            string cssName;
            switch (relevance)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                    cssName = m_rellowstyle;
                    break;
                case 7:
                case 8:
                case 9 :
                case 10:
                case 11:
                case 12:
                    cssName = m_relmedstyle;
                    break;
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 18:
                case 19:
                case 20:
                    cssName = m_relhighstyle;
                    break;
                default:
                    if (relevance > 20)
                    {
                        cssName = m_relhighstyle;
                    }
                    else
                    {
                        cssName = "";
                    }

                    break;
            }

            return cssName;
        }

        // if no score, make no marks
        // if min and max are not set, make no marks
        // if score is the max_value, make all marks

        // caclulate the relevance between 1 and 20
        // the rellowstyle, relmedstyle and relhigh style values will determine how these are rendered
        private int getRelevance()
        {
            int relevance = -1;
            int currentScore, minScore, maxScore;
            // All three values are parsed as integers, so decimal strings such as "1.5" count as
            // not set.
            bool scoreValid = Int32.TryParse(Score, out currentScore);
            bool minscoreValid = Int32.TryParse(Minscore, out minScore);
            bool maxscoreValid = Int32.TryParse(Maxscore, out maxScore);
            try
            {
                if (scoreValid)
                {
                    if (minscoreValid)
                    {
                        if (maxscoreValid)
                        {
                            if (currentScore == maxScore) // if it's the best possible score, all marks
                                relevance = 20;
                            else
                            {
                                // standard ratio calculation
                                //  we have min = 100, curr = 150, max = 300
                                //  we get 150-100=50 (the top of our calc)
                                //  we do max-min = 300-100 = 200, which is our bottom of our calc
                                //  top/bottom =  50/200 = 0.25
                                //  times that by 20 = 5 
                                // we get 5 of 20 as our answer

                                float calc = (float)(currentScore - minScore) / (maxScore - minScore) * 20;

                                // Math.Round on a decimal uses banker's rounding, so 2.5 becomes 2
                                // and 3.5 becomes 4.
                                relevance = (int)Math.Round((decimal)calc, 0);

                            }
                        }

                    }
                }
            }
            catch
            {
                // no marks are shown, e.g. when min and max score are equal but the score is not
            }
            return relevance;
        }
    }
}
