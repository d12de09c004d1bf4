namespace corelib
{
    using System.Text;

    /// <summary>
    /// Represents a builder for constructing a non-specific SQL command
    /// </summary>
    public sealed class SqlBuilder
    {
        /// <summary>
        /// Represents a value indicating if the state of the builder is originating by calling the constructor
        /// </summary>
        private bool m_clear = true;

        /// <summary>
        /// Represents an instance of <see cref="T:System.Text.StringBuilder"/>
        /// </summary>
        private StringBuilder m_sb = new StringBuilder();

        /// <summary>
        /// Gets or sets a value indicating if the builder is at its initial state
        /// </summary>
        public bool IsClear
        {
            get { return m_clear; }
            set { m_clear = value; }
        }

        /// <summary>
        /// Gets a value indicating if the builder does not contain any data
        /// </summary>
        public bool IsEmpty
        {
            get { return m_sb.Length == 0; }
        }

        /// <summary>
        /// Clear the builder and reset all values
        /// </summary>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder Clear()
        {
            m_clear = true;
            // Setting the length to zero keeps the allocated buffer for reuse.
            m_sb.Length = 0;
            return this;
        }

        /// <summary>
        /// Append the specified item the current builder
        /// </summary>
        /// <param name="item">
        /// A sub-command or statement to append to the builder
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/> 
        /// </returns>
        public SqlBuilder Append(string item)
        {
            m_clear = false;
            m_sb.Append(item);
            return this;
        }

        /// <summary>
        /// Append the specified character to the current builder
        /// </summary>
        /// <param name="item">
        /// The character to append to the builder
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder Append(char item)
        {
            m_clear = false;
            m_sb.Append(item);
            return this;
        }

        /// <summary>
        /// Append an integer to the current builder
        /// </summary>
        /// <param name="item">
        /// The value to append to the builder
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/> 
        /// </returns>
        public SqlBuilder Append(int item)
        {
            m_clear = false;
            m_sb.Append(item);
            return this;
        }

        /// <summary>
        /// Append a set of items to the current builder
        /// </summary>
        /// <param name="items">
        /// The items to append to the builder
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder Append(params object[] items)
        {
            m_clear = false;
            foreach (object item in items)
                m_sb.Append(item);

            return this;
        }

        /// <summary>
        /// Append the specified item enclosed by single quotes to the current
        /// builder
        /// </summary>
        /// <param name="item">
        /// The value to append enclosed by single quotes to the builder
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendQuoted(string item)
        {
            m_clear = false;
            m_sb.Append('\'');
            // Single quotes inside the value are doubled so the text stays one SQL string literal;
            // e.g. O'Neil becomes 'O''Neil'. A null item throws.
            m_sb.Append(item.Contains("'") ? item.Replace("'", "''") : item);
            m_sb.Append('\'');
            return this;
        }

        /// <summary>
        /// Append a column name and a data type
        /// </summary>
        /// <param name="columnName">
        /// The name of the column
        /// </param>
        /// <param name="dataType">
        /// The type of data in the column
        /// </param>
        /// <param name="dataWidth">
        /// The length of the data
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>        
        /// </returns>
        public SqlBuilder AppendColumnAndType(string columnName, string dataType, int dataWidth)
        {
            // Passing -1 for precision, radix and scale means no precision clause is written.
            return AppendColumnAndType(columnName, dataType, dataWidth, -1, -1, -1, false, false, false);
        }

        /// <summary>
        /// Append a column name and a data type
        /// </summary>
        /// <param name="columnName">
        /// The name of the column
        /// </param>
        /// <param name="dataType">
        /// The type of data in the column
        /// </param>
        /// <param name="dataWidth">
        /// The length of the data
        /// </param>
        /// <param name="allowNulls">
        /// Whether the column allows null values
        /// </param>
        /// <param name="primaryKey">
        /// Whether the column will form part of the primary key for this
        /// table
        /// </param>
        /// <param name="identity">
        /// Whether the column is an identity column
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendColumnAndType(string columnName, string dataType, int dataWidth, bool allowNulls, bool primaryKey, bool identity)
        {
            return AppendColumnAndType(columnName, dataType, dataWidth, -1, -1, -1, allowNulls, primaryKey, identity);
        }

        /// <summary>
        /// Append a column name and a data type
        /// </summary>
        /// <param name="columnName">
        /// The name of the column
        /// </param>
        /// <param name="dataType">
        /// The type of data in the column
        /// </param>
        /// <param name="dataWidth">
        /// The length of the data
        /// </param>
        /// <param name="precision">
        /// </param>
        /// <param name="radix">
        /// </param>
        /// <param name="scale">
        /// </param>
        /// <param name="allowNulls">
        /// Whether the column allows null values
        /// </param>
        /// <param name="primaryKey">
        /// Whether the column will form part of the primary key for this
        /// table
        /// </param>
        /// <param name="identity">
        /// Whether the column is an identity column
        /// </param>
        /// <param name="collation">
        /// The collation of a string column, or null for the database default
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendColumnAndType(string columnName, string dataType, int dataWidth, int precision, int radix, int scale, bool allowNulls, bool primaryKey, bool identity, string collation = null)
        {
            m_clear = false;
            AppendColumn(columnName);
            m_sb.Append(' ').Append(dataType);
            // Precision and scale are written only when all three are zero or more; radix has to
            // pass the check but is never written. E.g. decimal with 18, 10, 2 gives
            // decimal(18,2).
            if ((precision >= 0) && (radix >= 0) && (scale >= 0))
                m_sb.Append('(').Append(precision).Append(',').Append(scale).Append(')');
            // int.MaxValue is the marker for MAX width, e.g. nvarchar(MAX); a width of zero or
            // less adds no size at all.
            if (dataWidth == int.MaxValue)
                m_sb.Append("(MAX)");
            else if (dataWidth >= 1)
                m_sb.Append("(").Append(dataWidth).Append(")");
            if (!string.IsNullOrEmpty(collation))
                m_sb.Append(" COLLATE ").Append(collation);
            if (!allowNulls)
                m_sb.Append(" NOT");

            // NULL is always written, so the result is either " NULL" or " NOT NULL"; e.g.
            // ("Id","int",0,false,true,true) gives [Id] int NOT NULL PRIMARY KEY IDENTITY.
            m_sb.Append(" NULL");
            if (primaryKey)
                m_sb.Append(" PRIMARY KEY");
            if (identity)
                m_sb.Append(" IDENTITY");

            return this;
        }

        /// <summary>
        /// Append a database name to the current builder
        /// </summary>
        /// <param name="databaseName">
        /// The database name to append
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendDatabase(string databaseName)
        {
            m_clear = false;
            AppendEnclosed(databaseName);
            return this;
        }

        /// <summary>
        /// Append a schema name to the current builder
        /// </summary>
        /// <param name="schemaName">
        /// The schema name to append
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendSchema(string schemaName)
        {
            m_clear = false;
            AppendEnclosed(schemaName);
            return this;
        }

        /// <summary>
        /// Append a table name to the current builder
        /// </summary>
        /// <param name="tableName">
        /// The table name to append
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendTable(string tableName)
        {
            m_clear = false;
            if (tableName.Contains("."))
            {
                // Each dotted part is bracketed on its own, e.g. dbo.Users becomes [dbo].[Users].
                string[] item = tableName.Split('.');
                bool first = true;
                foreach (string s in item)
                {
                    if (first)
                        first = false;
                    else
                        m_sb.Append('.');

                    AppendEnclosed(s);
                }
            }
            else
                AppendEnclosed(tableName);

            return this;
        }

        /// <summary>
        /// Append a table name to the current builder
        /// </summary>
        /// <param name="databaseName">
        /// The database name that contains the table
        /// </param>
        /// <param name="tableName">
        /// The table name to append
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendTable(string databaseName, string tableName)
        {
            m_clear = false;
            AppendDatabase(databaseName);
            // When the table name has no schema, a second dot is added to leave the schema empty,
            // e.g. ("Db","Users") gives [Db]..[Users]; with a schema, ("Db","dbo.Users") gives
            // [Db].[dbo].[Users].
            m_sb.Append('.');
            if (tableName.Contains("."))
                AppendTable(tableName);
            else
            {
                m_sb.Append('.');
                AppendTable(tableName);
            }

            return this;
        }


        /// <summary>
        /// Append a column name to the current builder
        /// </summary>
        /// <param name="columnName">
        /// The column name to append
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendColumn(string columnName)
        {
            m_clear = false;
            AppendEnclosed(columnName);
            return this;
        }

        /// <summary>
        /// Append a column name to the current builder
        /// </summary>
        /// <param name="tableName">
        /// The table name
        /// </param>
        /// <param name="columnName">
        /// The column name to append
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendColumn(string tableName, string columnName)
        {
            m_clear = false;
            AppendTable(tableName);
            m_sb.Append('.');
            AppendEnclosed(columnName);
            return this;
        }

        /// <summary>
        /// Append a column name to the current builder
        /// </summary>
        /// <param name="databaseName">
        /// The database name
        /// </param>
        /// <param name="tableName">
        /// The table name
        /// </param>
        /// <param name="columnName">
        /// The column name to append
        /// </param>
        /// <returns>
        /// An instance of <see cref="T:SqlBuilder"/>
        /// </returns>
        public SqlBuilder AppendColumn(string databaseName, string tableName, string columnName)
        {
            m_clear = false;
            AppendDatabase(databaseName);
            m_sb.Append('.');
            if (tableName.Contains("."))
                AppendTable(tableName);
            else
            {
                m_sb.Append('.');
                AppendTable(tableName);
            }

            m_sb.Append('.');
            AppendEnclosed(columnName);
            return this;
        }

        /// <summary>
        /// Override the <see cref="M:System.Object.ToString"/> method enabling
        /// the value of the current instance to be displayed with
        /// <see cref="M:System.Console.Write"/>
        /// </summary>
        /// <returns>
        /// The current state of the builder as a string
        /// </returns>
        public override string ToString()
        {
            return m_sb.ToString();
        }

        /// <summary>
        /// Enclose the specified item
        /// </summary>
        /// <param name="item">
        /// The item to enclose
        /// </param>
        private void AppendEnclosed(string item)
        {
            // Any name that already holds an opening bracket is appended unchanged, with no
            // enclosing or escaping.
            if (item.Contains("["))
            {
                m_sb.Append(item);
                return;
            }

            // A closing bracket inside the name is doubled so it cannot end the identifier, e.g.
            // a]b becomes [a]]b].
            m_sb.Append('[').Append(item.Replace("]", "]]")).Append(']');
        }
    }
}
