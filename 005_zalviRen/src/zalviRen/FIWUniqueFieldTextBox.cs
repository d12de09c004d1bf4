/*
 * A text box that carries a list of data source, table and column mappings plus a default value.
 * InnerProperty lets the mappings be written as child elements inside the control's markup.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using zalviRen;
using System.ComponentModel;

namespace zalviRen
{
    public class FIWUniqueFieldTextBox : TextBox
    {
        private List<UniqueFieldDataSourceMapping> m_datasourceMappings = new List<UniqueFieldDataSourceMapping>();

        [PersistenceModeAttribute(PersistenceMode.InnerProperty)]
        public List<UniqueFieldDataSourceMapping> DataSourceMappings
        {
            get { return m_datasourceMappings; }
            set { m_datasourceMappings = value; }
        }

        private string m_defaultValue;
        public string DefaultValue
        {
            get { return m_defaultValue; }
            set { m_defaultValue = value; }
        }




    }
}
