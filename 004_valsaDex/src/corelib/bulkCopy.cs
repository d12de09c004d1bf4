/*
 * Streams rows into one SQL Server table in blocks. Start builds an empty DataTable from a
 * TableDefinition and points SqlBulkCopy at that table, OutputRow buffers each row and writes the
 * buffer once it holds 1000 rows, and Finish writes whatever remains. Start must run before
 * OutputRow or Finish, because the buffer table only exists after it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using core;

namespace corelib
{
public class BulkCopy : IDisposable
{
   private const int BlockSize = 1000;

   protected readonly IDebug m_debug;
   protected SqlBulkCopy m_sqlBulkCopy;
   protected DataTable m_dataTable;

   public delegate void ErrorCallback(DataRow row, System.Exception ex);
   protected ErrorCallback m_onError;

   public BulkCopy(SqlConnection connection, IDebug debug)
   {
      m_debug = debug;
      m_debug.WriteLine(DebugLevel.Objects, "new BulkCopy");

      m_sqlBulkCopy = new SqlBulkCopy(connection);
   }

   public void Dispose()
   {
      m_debug.WriteLine(DebugLevel.Objects, "BulkCopy.Dispose");

      m_sqlBulkCopy.Close();
      m_sqlBulkCopy = null;
   }

   public ErrorCallback OnError
   {
      get { return m_onError; }
      set { m_onError = value; }
   }

   public void Start(TableDefinition tableDef)
   {
      m_dataTable = tableDef.CreateDataTable();
      m_sqlBulkCopy.DestinationTableName = new SqlBuilder().AppendTable(tableDef.Name).ToString();
      m_sqlBulkCopy.BulkCopyTimeout = 0;
   }

   public void OutputRow(object[] values)
   {
      m_dataTable.Rows.Add(values);

      if (m_dataTable.Rows.Count >= BlockSize)
         OutputBufferedRows();
   }

   public void Finish()
   {
      if (m_dataTable.Rows.Count >= 1)
         OutputBufferedRows();
   }

   protected virtual void OutputBufferedRows()
   {
      try
      {
         m_sqlBulkCopy.WriteToServer(m_dataTable);
      }
      catch (System.Exception)
      {
         if (m_onError == null)
            throw;

         // With a callback set, the failed block is resent one row at a time, so each rejected row
         // reaches the callback with its own exception while the other rows are still sent; with
         // no callback the exception propagates before Rows.Clear runs.
         foreach (DataRow row in m_dataTable.Rows)
         {
            try
            {
               m_sqlBulkCopy.WriteToServer(new DataRow[]{row});
            }
            catch (System.Exception ex2)
            {
               m_onError(row, ex2);
            }
         }
      }

      m_dataTable.Rows.Clear();
   }
}
}
