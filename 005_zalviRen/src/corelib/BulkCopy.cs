/*
 * Collects rows in a DataTable and sends them to a SQL Server table through SqlBulkCopy in blocks
 * of BlockSize. Callers must call Start first, then OutputRow for each row, then Finish to write
 * what remains; Dispose closes the bulk copier. When a block write fails and OnError is set, the
 * block is retried one row at a time so that the callback receives only the rows that fail.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace corelib
{
    /// <summary>
    /// Buffers rows and writes them to a table in blocks
    /// </summary>
    public class BulkCopy : IDisposable
    {
        /// <summary>
        /// Number of rows buffered before each write. With 2500 rows, OutputRow writes at 1000 and
        /// again at 2000, and Finish writes the last 500.
        /// </summary>
        private const int BlockSize = 1000;

        protected readonly core.IDebug m_debug;
        protected SqlBulkCopy m_sqlBulkCopy;
        protected DataTable m_dataTable;
        protected ErrorCallback m_onError;

        public delegate void ErrorCallback( DataRow row, System.Exception ex );

        public BulkCopy( SqlConnection connection, core.IDebug debug )
        {
            m_debug = debug;
            m_debug.WriteLine( core.DebugLevel.Objects, "new BulkCopy" );
            m_sqlBulkCopy = new SqlBulkCopy( connection );
        }

        public void Dispose()
        {
            m_debug.WriteLine( core.DebugLevel.Objects, "BulkCopy.Dispose" );
            m_sqlBulkCopy.Close();
            m_sqlBulkCopy = null;
        }

        public ErrorCallback OnError
        {
            get { return m_onError; }
            set { m_onError = value; }
        }

        public void Start( TableDefinition tableDef )
        {
            m_dataTable = tableDef.CreateDataTable();
            m_sqlBulkCopy.DestinationTableName = new SqlBuilder().AppendTable( tableDef.Name ).ToString();
            // Zero lets a bulk write run with no time limit.
            m_sqlBulkCopy.BulkCopyTimeout = 0;
        }

        public void OutputRow( object[] values )
        {
            m_dataTable.Rows.Add( values );
            if ( m_dataTable.Rows.Count >= BlockSize )
            {
                OutputBufferedRows();
            }
        }

        public void Finish()
        {
            // Skips the server call when nothing is buffered, so Finish does nothing after an
            // exact multiple of BlockSize rows.
            if ( m_dataTable.Rows.Count >= 1 )
            {
                OutputBufferedRows();
            }
        }

        protected virtual void OutputBufferedRows()
        {
            try
            {
                m_sqlBulkCopy.WriteToServer( m_dataTable );
            }
            catch ( System.Exception )
            {
                if ( m_onError == null )
                {
                    // Rethrowing here skips the Clear below, so the failed block stays in the
                    // buffer.
                    throw;
                }

                // retry row by row so that only the failing rows are reported
                foreach ( DataRow row in m_dataTable.Rows )
                {
                    try
                    {
                        // Each row is written on its own; rows that fail are handed to the
                        // callback with their exception, and the loop carries on with the next
                        // row.
                        m_sqlBulkCopy.WriteToServer( new DataRow[] { row } );
                    }
                    catch ( System.Exception ex )
                    {
                        m_onError( row, ex );
                    }
                }
            }
            // Runs after either the block write or the row-by-row retry, so a row is sent in only
            // one block.
            m_dataTable.Rows.Clear();
        }
    }
}
