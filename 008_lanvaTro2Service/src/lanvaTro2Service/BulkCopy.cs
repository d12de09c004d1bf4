using System;
using System.Data;
using System.Data.SqlClient;

namespace lanvaTro2Service
{
    /// <summary>
    /// Writes key generation rows into a keys table with SqlBulkCopy, in blocks. The row values
    /// come in the column order CreateKeysTable gives: the unique reference, the copied source
    /// fields when the data source copies them, then the key fields. A block that fails is
    /// written again row by row, and each row that still fails goes to OnError.
    /// </summary>
    public class BulkCopy : IDisposable
    {
        private const int BlockSize = 1000;

        public delegate void ErrorCallback(DataRow row, Exception ex);

        public event ErrorCallback OnError;

        private DataSource m_datasource;
        private SqlConnection m_connection;
        private SqlBulkCopy m_sqlBulkCopy;
        private DataTable m_dataTable;

        public BulkCopy(DataSource ds)
        {
            m_datasource = ds;
        }

        /// <summary>
        /// Opens the data source's connection and prepares the buffer for the destination table;
        /// a table without its own database lives in the given one.
        /// </summary>
        public void Start(string database, DataSource.Table destinationTable)
        {
            CloseConnection();

            // Columns are matched to the table by position, so their names only need to differ.
            int columns = 1;
            if (m_datasource.KeysTableSettings.copySourceData)
                columns += m_datasource.FieldMappings.Count;
            foreach (MatchITFields.MatchITField fld in MatchITFields.GetFields(m_datasource.KeyFields).Values)
            {
                if (fld.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.KeyField)
                    columns++;
            }
            m_dataTable = new DataTable();
            for (int i = 0; i < columns; i++)
                m_dataTable.Columns.Add("Column" + i, typeof(string));

            m_connection = new SqlConnection(m_datasource.ConnectionString);
            m_connection.Open();
            m_sqlBulkCopy = new SqlBulkCopy(m_connection);
            m_sqlBulkCopy.DestinationTableName = string.Format("[{0}].[{1}].[{2}]",
                string.IsNullOrEmpty(destinationTable.Database) ? database : destinationTable.Database, destinationTable.Schema, destinationTable.Name);
            m_sqlBulkCopy.BulkCopyTimeout = 0;
        }

        public void OutputRow(object[] values)
        {
            m_dataTable.Rows.Add(values);

            if (m_dataTable.Rows.Count >= BlockSize)
                OutputBufferedRows();
        }

        /// <summary>
        /// Writes the rows still buffered and closes the connection.
        /// </summary>
        public void Finish()
        {
            if (m_dataTable != null && m_dataTable.Rows.Count > 0)
                OutputBufferedRows();

            CloseConnection();
        }

        public void Dispose()
        {
            CloseConnection();
        }

        private void OutputBufferedRows()
        {
            try
            {
                m_sqlBulkCopy.WriteToServer(m_dataTable);
            }
            catch (Exception)
            {
                if (OnError == null)
                    throw;

                foreach (DataRow row in m_dataTable.Rows)
                {
                    try
                    {
                        m_sqlBulkCopy.WriteToServer(new DataRow[] { row });
                    }
                    catch (Exception ex)
                    {
                        OnError(row, ex);
                    }
                }
            }

            m_dataTable.Rows.Clear();
        }

        private void CloseConnection()
        {
            if (m_sqlBulkCopy != null)
            {
                m_sqlBulkCopy.Close();
                m_sqlBulkCopy = null;
            }

            if (m_connection != null)
            {
                m_connection.Dispose();
                m_connection = null;
            }
        }
    }
}
