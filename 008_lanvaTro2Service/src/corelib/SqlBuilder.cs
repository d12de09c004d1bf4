/*
 * Accumulates SQL text in one StringBuilder through chained Append calls, each returning the same
 * instance. Identifiers are wrapped in square brackets by AppendEnclosed unless they already
 * contain '['. String literals are quoted with embedded quotes doubled, and column definitions are
 * built from name, type, size and constraint flags. IsClear turns false on any append and true
 * again only through Clear or its setter; ToString returns the text so far.
 */
using System.Text;

namespace corelib
{
	public sealed class SqlBuilder
	{
		private bool m_clear = true;
		private StringBuilder m_sb = new StringBuilder();

		#region "Constructors"
		public SqlBuilder() { }
		#endregion
		#region "Properties"
		/// <summary>
		/// Settable independently of the content, so IsClear can disagree with IsEmpty: Append("")
		/// leaves IsEmpty true while IsClear becomes false.
		/// </summary>
		public bool IsClear
		{
			get { return m_clear; }
			set { m_clear = value; }
		}

		public bool IsEmpty
		{
			get { return m_sb.Length == 0; }
		}
		#endregion

		public SqlBuilder Clear()
		{
			// clears current values of the SqlBuilder instance
			m_clear = true;
			// Setting Length to 0 empties the buffer while keeping its allocated capacity for the
			// next statement.
			m_sb.Length = 0;
			return this;
		}

		public SqlBuilder Append(string item)
		{
			m_clear = false;
			m_sb.Append(item);
			return this;
		}

		public SqlBuilder Append(char item)
		{
			m_clear = false;
			m_sb.Append(item);
			return this;
		}

		public SqlBuilder Append(int item)
		{
			m_clear = false;
			m_sb.Append(item);
			return this;
		}

		/// <summary>
		/// Each item goes through StringBuilder's object overload, so a null item adds nothing and
		/// other values add their ToString text; Append("TOP ", 10) yields TOP 10.
		/// </summary>
		public SqlBuilder Append(params object[] items)
		{
			m_clear = false;
			foreach (object item in items) {
				m_sb.Append(item);
			}
			return this;
		}

		public SqlBuilder AppendQuoted(string item)
		{
			m_clear = false;
			m_sb.Append('\'');
			// Doubling quotes keeps the value inside one literal: O'Brien becomes 'O''Brien'.
			m_sb.Append(item.Contains("'") ? item.Replace("'", "''") : item);
			m_sb.Append('\'');
			return this;
		}

		public SqlBuilder AppendColumnAndType(string columnName, string dataType, int dataWidth)
		{
			return AppendColumnAndType(columnName, dataType, dataWidth, -1, -1, -1, false, false, false);
		}

		public SqlBuilder AppendColumnAndType(string columnName, string dataType, int dataWidth, bool allowNulls, bool primaryKey, bool identity)
		{
			return AppendColumnAndType(columnName, dataType, dataWidth, -1, -1, -1, allowNulls, primaryKey, identity);
		}

		/// <summary>
		/// ("Name", "nvarchar", 50, -1, -1, -1, false, false, false) gives [Name] nvarchar(50) NOT
		/// NULL. A width of int.MaxValue gives (MAX), and a width below 1 writes no size.
		/// </summary>
		public SqlBuilder AppendColumnAndType(string columnName, string dataType, int dataWidth, int precision, int radix, int scale, bool allowNulls, bool primaryKey, bool identity)
		{
			m_clear = false;
			AppendColumn(columnName);
			m_sb.Append(' ').Append(dataType);
			// Precision and scale are written only when precision, radix and scale are all zero or
			// more; radix itself is never written.
			if (precision >= 0 && radix >= 0 && scale >= 0) {
				m_sb.Append('(').Append(precision).Append(',').Append(scale).Append(')');
			}
			if (dataWidth == int.MaxValue) {
				m_sb.Append("(MAX)");
			} else if (dataWidth >= 1) {
				m_sb.Append("(").Append(dataWidth).Append(")");
			}
			// NULL is always written, preceded by NOT when nulls are not allowed.
			if (!allowNulls)
				m_sb.Append(" NOT");
			m_sb.Append(" NULL");
			if (primaryKey)
				m_sb.Append(" PRIMARY KEY");
			if (identity)
				m_sb.Append(" IDENTITY");
			return this;
		}

		public SqlBuilder AppendDatabase(string databaseName)
		{
			m_clear = false;
			AppendEnclosed(databaseName);
			return this;
		}

		public SqlBuilder AppendSchema(string schemaName)
		{
			m_clear = false;
			AppendEnclosed(schemaName);
			return this;
		}

		public SqlBuilder AppendTable(string tableName)
		{
			m_clear = false;
			// Each dot-separated part is bracketed on its own, so dbo.Orders becomes
			// [dbo].[Orders].
			if (tableName.Contains(".")) {
				string[] segments = tableName.Split('.');
				bool first = true;
				foreach (string segment in segments) {
					if (first) {
						first = false;
					} else {
						m_sb.Append('.');
					}
					AppendEnclosed(segment);
				}
			} else {
				AppendEnclosed(tableName);
			}
			return this;
		}

		public SqlBuilder AppendTable(string databaseName, string tableName)
		{
			m_clear = false;
			AppendDatabase(databaseName);
			m_sb.Append('.');
			// A name without a dot gets a second dot, giving [db]..[Orders] with an empty middle
			// part; a dotted name such as dbo.Orders gives [db].[dbo].[Orders].
			if (tableName.Contains(".")) {
				AppendTable(tableName);
			} else {
				m_sb.Append('.');
				AppendTable(tableName);
			}
			return this;
		}

		public SqlBuilder AppendColumn(string columnName)
		{
			m_clear = false;
			AppendEnclosed(columnName);
			return this;
		}

		public SqlBuilder AppendColumn(string tableName, string columnName)
		{
			m_clear = false;
			AppendTable(tableName);
			m_sb.Append('.');
			AppendEnclosed(columnName);
			return this;
		}

		/// <summary>
		/// Joins database and table the same way as AppendTable(databaseName, tableName), then adds
		/// .[column].
		/// </summary>
		public SqlBuilder AppendColumn(string databaseName, string tableName, string columnName)
		{
			m_clear = false;
			AppendDatabase(databaseName);
			m_sb.Append('.');
			if (tableName.Contains(".")) {
				AppendTable(tableName);
			} else {
				m_sb.Append('.');
				AppendTable(tableName);
			}
			m_sb.Append('.');
			AppendEnclosed(columnName);
			return this;
		}

		public override string ToString()
		{
			return m_sb.ToString();
		}

		/// <summary>
		/// A name already containing '[' is written unchanged, so [Orders] is not wrapped twice.
		/// </summary>
		private void AppendEnclosed(string item)
		{
			if (item.Contains("["))
				m_sb.Append(item);
			else
				m_sb.Append('[').Append(item).Append(']');
		}
	}
}
