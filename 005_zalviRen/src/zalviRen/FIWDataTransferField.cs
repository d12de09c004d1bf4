using System.Web.UI.WebControls;

namespace zalviRen
{
    /// <summary>
    /// Hidden field that carries back to the client the value the matching service processed for
    /// one field (for example a recased name).
    /// </summary>
    public class FIWDataTransferField : HiddenField
    {
        private MatchITFieldMappings.MatchITFields m_matchITFieldMapping;

        public MatchITFieldMappings.MatchITFields MatchITFieldMapping
        {
            get { return m_matchITFieldMapping; }
            set { m_matchITFieldMapping = value; }
        }
    }
}
