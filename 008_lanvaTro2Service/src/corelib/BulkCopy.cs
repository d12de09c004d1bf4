/*
 * Buffers rows in a DataTable shaped by a TableDefinition and writes them to one SQL Server table
 * through SqlBulkCopy, one block of BlockSize rows at a time. Calls go in order: construct, Start,
 * OutputRow for each row, Finish to flush what remains, then Dispose. If a block write throws and
 * OnError is set, the block is retried one row at a time and each row that still fails goes to the
 * callback; with no callback the exception propagates.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace corelib
{
    /// <summary>
    /// Manager class to handle bulk copy functionality.
    /// </summary>
    public class BulkCopy : IDisposable
    {
        /// <summary>
        /// OutputRow flushes whenever the buffer reaches this count. For example, 2,500 rows give
        /// two writes of 1,000 from OutputRow and a final write of 500 from Finish.
        /// </summary>
        private const int BlockSize = 1000;
        
        public delegate void ErrorCallback (DataRow row, Exception ex);
        
        protected readonly core.IDebug m_debug;
        protected SqlBulkCopy  m_sqlBulkCopy;
        protected DataTable m_dataTable;
        protected ErrorCallback m_onError;
        
        /// <summary>
        /// Initialise bulk copy.
        /// </summary>
        /// <param name="connection">Database connection to store data on</param>
        /// <param name="debug">Debugging</param>
        public BulkCopy (SqlConnection connection, core.IDebug debug)
        {
            m_debug = debug;
            
            m_debug.WriteLine (core.DebugLevel.Objects, "new BulkCopy");
            
            m_sqlBulkCopy = new SqlBulkCopy (connection);
        }
        public void Dispose ()
        {
            m_debug.WriteLine (core.DebugLevel.Objects, "BulkCopy.Dispose");
            
            m_sqlBulkCopy.Close ();
            m_sqlBulkCopy = null;
        }
        
        public ErrorCallback OnError
        {
            get { return m_onError; }
            set { m_onError = value; }
        }

        public void Start(TableDefinition tableDef)
        {
            m_dataTable = tableDef.CreateDataTable ();
            
            m_sqlBulkCopy.DestinationTableName = new SqlBuilder()
                .AppendTable(tableDef.Name)
                .ToString ();

            // A timeout of zero lets a single write run with no time limit.
            m_sqlBulkCopy.BulkCopyTimeout = 0;
        }
             
        public void OutputRow (object[] values)
        {
            m_dataTable.Rows.Add (values);
            
            if (m_dataTable.Rows.Count >= BlockSize)
            {
                OutputBufferedRows ();
            }
        }
        
        public void Finish ()
        {
            // The flush is skipped when nothing is buffered, so Finish after an exact multiple of
            // BlockSize issues no empty write.
            if (m_dataTable.Rows.Count >= 1)
            {
                OutputBufferedRows ();
            }
        }
        
        protected virtual void OutputBufferedRows()
        {
            try
            {
                m_sqlBulkCopy.WriteToServer (m_dataTable);
            }
            catch (Exception)
            {
                if (m_onError == null)
                {
                    // With no callback the buffer is not cleared, because the rethrow skips the
                    // Clear at the end.
                    throw;
                }

                foreach (DataRow row in m_dataTable.Rows)
                {
                    try
                    {
                        m_sqlBulkCopy.WriteToServer (new DataRow[] { row });
                    }
                    catch (Exception ex)
                    {
                        m_onError (row, ex);
                    }
                }
            }

            // This is reached after a successful write or after the per-row retry, so the next
            // block starts empty.
            m_dataTable.Rows.Clear ();
        }
    }
}
