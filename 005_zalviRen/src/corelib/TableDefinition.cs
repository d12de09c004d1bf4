/*
 * Holds a table name and an ordered list of column definitions. It turns them either into a CREATE
 * TABLE statement through SqlBuilder or into an empty in-memory DataTable with matching columns.
 * The public constructors take a possibly schema-qualified name. The protected constructor used by
 * UniqueTableDefinition stores a schema and prefix instead and leaves the name null until it is
 * set through Name.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace corelib
{
	/// <summary>
	/// A database-independent representation of a table or temporary table.
	/// </summary>
	public class TableDefinition {
		protected string m_qualifiedName;
        protected readonly string m_schema;
        protected readonly string m_prefix;

		/// <summary>
		/// Callers fill this list directly through Columns, and its order is the column order in
		/// both outputs.
		/// </summary>
		readonly List<ColumnDefinition> m_columns = new List<ColumnDefinition>();

		/// <summary>
		/// Class constructor.
		/// </summary>
		public TableDefinition(string name)
		{
			m_qualifiedName = name;
			string _name;
			// Only the schema is kept from the split; the full string stays in m_qualifiedName.
			Split(name, out m_schema, out _name);
            m_prefix = null;
		}

		/// <summary>
		/// Class constructor.
		/// </summary>
		public TableDefinition(string schema, string name)
		{
			m_qualifiedName = string.Format("{0}.{1}", schema, name);
            m_schema = schema;
            m_prefix = null;
		}

		public string Name {
			get { return m_qualifiedName; }
			set { m_qualifiedName = value; }
		}
        public string Schema {
            get { return m_schema; }
        }
        public string Prefix {
            get { return m_prefix; }
        }

		public List<ColumnDefinition> Columns {
			get { return m_columns; }
		}

		/// <summary>
		/// Return the SQL statement that would create this table.
		/// </summary>
		public string MakeSql()
		{
			return MakeSql(m_qualifiedName);
		}

		public string MakeSql(string tableName)
		{
			SqlBuilder buf = new SqlBuilder();
			buf.Append("CREATE TABLE ")
				.AppendTable(tableName)
				.Append(" (");

			bool first = true;
			foreach (ColumnDefinition column in m_columns) {
				// Any UnknownColumn aborts the whole statement with a DataException.
				if (column is UnknownColumn)
					throw new DataException(string.Format("Column '{0}' has invalid or unsupported type: {1}", column.Name, column.Type));

				// A comma goes before every column except the first, so none trails the last. An
				// empty list yields empty parentheses.
				if (first)
					first = false;
				else
					buf.Append(',');
				column.AppendSql(buf);
			}

			buf.Append(")");
			return buf.ToString();
		}

		/// <summary>
		/// Construct an in-memory DataTable with the specified columns.
		/// Intended for use with SqlBulkCopy (eg. in SqlUtil.BulkImport).
		/// </summary>
		public DataTable CreateDataTable()
		{
			DataTable table = new DataTable(m_qualifiedName);
			DataColumn dataColumn;
			foreach (ColumnDefinition column in m_columns) {
				dataColumn = table.Columns.Add(column.Name, column.Type);
				// Identity columns become auto-increment columns. Adding a duplicate column name
				// throws from DataColumnCollection.Add.
				dataColumn.AutoIncrement = column.Identity;
			}
			return table;
		}

        protected TableDefinition(string schema, string UNUSEDname, string prefix)
        {
            m_qualifiedName = null;
            // With a null or empty schema, the prefix supplies both parts: 'dbo.tmp_' gives schema
            // 'dbo' and prefix 'tmp_'.
            if (!string.IsNullOrEmpty(schema)) {
                m_schema = schema;
                m_prefix = prefix;
            } else {
                Split(prefix, out m_schema, out m_prefix);
            }
        }

        protected static void Split(string schemaAndName, out string schema, out string name)
        {
            string[] parts = schemaAndName.Split('.');
            // The schema is the second-to-last dot-separated part. 'a.dbo.T' gives 'dbo' and 'T',
            // and a plain 'T' gives a null schema.
            schema = (parts.Length >= 2) ? parts[parts.Length-2] : null;
            name = parts[parts.Length-1];
        }
	}

    public sealed class UniqueTableDefinition : TableDefinition
    {
        public UniqueTableDefinition(string prefix)
            : base(null, null, prefix)
        {
        }

        public UniqueTableDefinition(string schema, string prefix)
            : base(schema, null, prefix)
        {
        }
    }
}
