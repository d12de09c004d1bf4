/*
 * Plain holder naming a data source, a table and a column; instances fill
 * FIWUniqueFieldTextBox.DataSourceMappings.
 */
using System.Web.UI;

namespace zalviRen
{
    public class UniqueFieldDataSourceMapping
    {
        private string m_dataSourceID;
        public string DataSourceID { get { return m_dataSourceID; } set {m_dataSourceID = value;} }

        private string m_tableName;
        public string TableName { get { return m_tableName; } set { m_tableName = value; } }

        private string m_columnName;
        public string ColumnName { get { return m_columnName; } set { m_columnName = value; } }


    }
}
