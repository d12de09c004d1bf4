/*
 * Describes database tables as lists of typed column definitions and turns them into a CREATE
 * TABLE statement or an empty DataTable. ColumnDefinition.Create upper-cases an SQL type name and
 * maps it to a sealed subclass that fixes the SQL type string and the CLR type used for DataTable
 * columns. TableDefinition owns a mutable column list that callers fill through Columns before
 * calling MakeSql or CreateDataTable, and each column writes its own part of the statement through
 * SqlBuilder. Unrecognised types either raise corelib.DataException at creation or, when copying,
 * become UnknownColumn, which MakeSql then rejects.
 */
namespace corelib
{
	//----------------------------------------------------------------------------

	using System;
	using System.Data;
	using System.Collections.Generic;

	//----------------------------------------------------------------------------

	public class TableDefinition
	{
		/// <summary>
		/// Full table name, either as passed in or composed from schema and name; the protected
		/// constructor leaves it null, and unlike schema and prefix it can be replaced later
		/// through Name.
		/// </summary>
		protected string m_qualifiedName;

		/// <summary>
		/// Schema as passed in, or the part before the last dot of a split name; null when that
		/// name has no dot.
		/// </summary>
		protected readonly string m_schema;
		/// <summary>
		/// Only the protected constructor sets this; both public constructors leave it null.
		/// </summary>
		protected readonly string m_prefix;

		/// <summary>
		/// Column order here is the order MakeSql and CreateDataTable emit them in; the list itself
		/// is handed out by Columns, so callers add to it directly.
		/// </summary>
		private readonly List<ColumnDefinition> m_columns = new List<ColumnDefinition>();

		/// <summary>
		/// Keeps the whole string as the qualified name and takes only the schema from it:
		/// "sales.dbo.Orders" gives schema "dbo", "Orders" gives null, and the trailing part is
		/// discarded.
		/// </summary>
		public TableDefinition(string name)
		{
			this.m_qualifiedName = name;

			string junk;
			Split(name, out this.m_schema, out junk);

			this.m_prefix = null;
		}

		/// <summary>
		/// Joins the two parts with a dot, so "dbo" and "Orders" give "dbo.Orders"; string.Format
		/// prints a null schema as empty, giving ".Orders".
		/// </summary>
		public TableDefinition(string schema, string name)
		{
			this.m_qualifiedName = string.Format("{0}.{1}", schema, name=name);

			this.m_schema = schema;
			this.m_prefix = null;
		}

		public string Name
		{
			get
			{
				return this.m_qualifiedName;
			}

			// Replaces only the qualified name; Schema and Prefix keep the values set by the
			// constructor.
			set
			{
				this.m_qualifiedName = value;
			}
		}

		public string Schema
		{
			get
			{
				return this.m_schema;
			}
		}

		public string Prefix
		{
			get
			{
				return this.m_prefix;
			}
		}

		public List<ColumnDefinition> Columns
		{
			get
			{
				return this.m_columns;
			}
		}

		public string MakeSql()
		{
			return this.MakeSql(this.m_qualifiedName);
		}

		/// <summary>
		/// Builds the statement under any table name, so the same column list can create a
		/// differently named table; two columns a and b give "CREATE TABLE " plus the table and "
		/// (" plus a's SQL, a comma, b's SQL and ")".
		/// </summary>
		public string MakeSql(string tableName)
		{
			SqlBuilder sb = new SqlBuilder();
			sb.Append("CREATE TABLE ")
			  .AppendTable(tableName)
			  .Append(" (");
			
			bool firstTime = true;
			foreach (ColumnDefinition column in this.m_columns)
			{
				// The check runs before the column is appended, so a single unsupported column
				// fails the whole statement rather than producing partial SQL.
				if (column is UnknownColumn)
				{
					throw new DataException(string.Format("Column '{0}' has invalid or unsupported type: {1}", column.Name, column.Type));
				}

				// Commas go only between columns: three columns give "a,b,c", and an empty list
				// gives "CREATE TABLE t ()".
				if (firstTime)
				{
					firstTime = false;
				}
				else
				{
					sb.Append(',');
				}
				column.AppendSql(sb);
			}

			sb.Append(")");

			return sb.ToString();
		}

		/// <summary>
		/// Produces an empty DataTable named after the qualified name with one DataColumn per
		/// definition, typed by its CLR Type; DataColumnCollection.Add throws if two definitions
		/// share a name.
		/// </summary>
		public DataTable CreateDataTable()
		{
			DataTable table = new DataTable(this.m_qualifiedName);
			foreach (ColumnDefinition column in this.m_columns)
			{
				DataColumn column2 = table.Columns.Add(column.Name, column.Type);
				// The Identity option maps to AutoIncrement; seed and step stay at the DataColumn
				// defaults.
				column2.AutoIncrement = column.Identity;
			}
			return table;
		}

		/// <summary>
		/// With no schema the prefix string is split the same way as a name, so "dbo.tmp" gives
		/// schema "dbo" and prefix "tmp" and "tmp" gives a null schema; otherwise both are stored
		/// as given and the qualified name stays null until Name is set.
		/// </summary>
		protected TableDefinition(string schema, string UNUSEDname, string prefix)
		{
			this.m_qualifiedName = null;
			if (string.IsNullOrEmpty(schema))
			{
				Split(prefix, out this.m_schema, out this.m_prefix);
			}
			else
			{
				this.m_schema = schema;
				this.m_prefix = prefix;
			}
		}

		/// <summary>
		/// Splits on every dot and keeps only the last two parts: "a.b.c" gives schema "b" and name
		/// "c", "c" gives a null schema. The input must not be null, since Split is called on it.
		/// </summary>
		protected static void Split(string schemaAndName, out string schema, out string name)
		{
			string[] parts = schemaAndName.Split(new char[] { '.' });
			schema = (parts.Length >= 2) ? parts[parts.Length - 2] : null;
			name = parts[parts.Length - 1];
		}
	}

	//----------------------------------------------------------------------------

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

	//----------------------------------------------------------------------------

	public abstract class ColumnDefinition
	{
		/// <summary>
		/// CLR type each subclass reports; CreateDataTable uses it as the DataColumn type.
		/// </summary>
		public abstract Type Type
		{
			get;
		}

		/// <summary>
		/// The shorter constructors all chain into the full one, filling omitted values with width
		/// 0, null collation and -1 for precision, radix and scale.
		/// </summary>
		protected ColumnDefinition(string name, string type)
			: this(name, type, 0, null, -1, -1, -1, ColumnOptions.None)
		{
		}

		protected ColumnDefinition(string name, string type, ColumnOptions options)
			: this(name, type, 0, null, -1, -1, -1, options)
		{
		}

		protected ColumnDefinition(string name, string type, int width)
			: this(name, type, width, null, -1, -1, -1, ColumnOptions.None)
		{
		}

		protected ColumnDefinition(string name, string type, int width, ColumnOptions options)
			: this(name, type, width, null, -1, -1, -1, options)
		{
		}

		protected ColumnDefinition(string name, string type, int width, string collation)
			: this(name, type, width, collation, -1, -1, -1, ColumnOptions.None)
		{
		}

		protected ColumnDefinition(string name, string type, int width, string collation, ColumnOptions options)
			: this(name, type, width, collation, -1, -1, -1, options)
		{
		}

		protected ColumnDefinition(string name, string type, int precision, int radix, int scale)
			: this(name, type, 0, null, precision, radix, scale, ColumnOptions.None)
		{
		}

		protected ColumnDefinition(string name, string type, int precision, int radix, int scale, ColumnOptions options)
			: this(name, type, 0, null, precision, radix, scale, options)
		{
		}

		protected ColumnDefinition(string name, string type, int width, string collation, int precision, int radix, int scale, ColumnOptions options)
		{
			this.m_name = name;
			this.m_type = type;
			this.m_width = width;
			this.m_collation = collation;
			this.m_precision = precision;
			this.m_radix = radix;
			this.m_scale = scale;
			this.m_options = options;
		}

		/// <summary>
		/// Copies every stored value into a new instance through the factory with allowUnknown
		/// true, so copying an UnknownColumn yields another UnknownColumn instead of throwing.
		/// </summary>
		public static ColumnDefinition Create(ColumnDefinition from)
		{
			return ColumnDefinition.Create(from.m_name, from.m_type, from.m_width, from.m_collation, from.m_precision, from.m_radix, from.m_scale, from.Options, true);
		}

		public static ColumnDefinition Create(ColumnDefinition from, bool stripPrimaryKey)
		{
			ColumnOptions options = from.Options;

			if (stripPrimaryKey)
			{
				// Clears only the PrimaryKey bit and keeps every other option, for copies placed
				// in tables that must not inherit the key.
				options &= ~ColumnOptions.PrimaryKey;
			}

			return ColumnDefinition.Create(from.m_name, from.m_type, from.m_width, from.m_collation, from.m_precision, from.m_radix, from.m_scale, options, true);
		}

		/// <summary>
		/// When replaceOptions is false the new options are ORed onto the source's: source
		/// AllowNulls plus PrimaryKey gives both flags; when true, PrimaryKey alone replaces them.
		/// </summary>
		public static ColumnDefinition Create(ColumnDefinition from, ColumnOptions options, bool replaceOptions)
		{
			if (!replaceOptions)
			{
				options |= from.m_options;
			}

			return ColumnDefinition.Create(from.m_name, from.m_type, from.m_width, from.m_collation, from.m_precision, from.m_radix, from.m_scale, options, true);
		}

		/// <summary>
		/// Same copy under a new column name, keeping the type, sizes and options.
		/// </summary>
		public static ColumnDefinition Create(string name, ColumnDefinition from)
		{
			return ColumnDefinition.Create(name, from.m_type, from.m_width, from.m_collation, from.m_precision, from.m_radix, from.m_scale, from.Options, true);
		}

		public static ColumnDefinition Create(string name, ColumnDefinition from, ColumnOptions options, bool replaceOptions)
		{
			if (!replaceOptions)
			{
				options |= from.m_options;
			}

			return ColumnDefinition.Create(name, from.m_type, from.m_width, from.m_collation, from.m_precision, from.m_radix, from.m_scale, options, true);
		}

		/// <summary>
		/// Building from a type name passes allowUnknown false, so a name the switch does not
		/// recognise throws DataException instead of returning UnknownColumn.
		/// </summary>
		public static ColumnDefinition Create(string name, string type)
		{
			return ColumnDefinition.Create(name, type, 0, null, -1, -1, -1, ColumnOptions.None, false);
		}

		public static ColumnDefinition Create(string name, string type, int width)
		{
			return ColumnDefinition.Create(name, type, width, null, -1, -1, -1, ColumnOptions.None, false);
		}

		public static ColumnDefinition Create(string name, string type, int width, ColumnOptions options)
		{
			return ColumnDefinition.Create(name, type, width, null, -1, -1, -1, options, false);
		}

		/// <summary>
		/// Central factory that every Create overload ends in; it picks the subclass from the type
		/// name and passes on only the values that subclass takes, dropping the rest.
		/// </summary>
		public static ColumnDefinition Create(string name, string type, int width, string collation, int precision, int radix, int scale, ColumnOptions options, bool allowUnknown)
		{
			// Upper-casing makes matching case-insensitive, and the upper-cased string is what
			// string, binary and unknown columns store, so "nvarchar" is kept as "NVARCHAR".
			type = type.ToUpperInvariant();

			switch (type)
			{
			case "BIT":			return new BitColumn(name, options);
			case "TINYINT":		return new TinyIntColumn(name, options);
			case "SMALLINT":	return new SmallIntColumn(name, options);
			case "INT":			return new IntColumn(name, options);
			case "BIGINT":		return new BigIntColumn(name, options);
			// Only DECIMAL and NUMERIC receive precision, radix and scale; the other fixed-size
			// types ignore them.
			case "DECIMAL":		return new DecimalColumn(name, precision, radix, scale, options);
			case "NUMERIC":		return new NumericColumn(name, precision, radix, scale, options);
			case "MONEY":		return new MoneyColumn(name, options);
			case "SMALLMONEY":	return new SmallMoneyColumn(name, options);
			case "FLOAT":		return new FloatColumn(name, options);
			case "REAL":		return new RealColumn(name, options);
			case "DATE":		return new DateColumn(name, options);
			case "DATETIME":	return new DateTimeColumn(name, options);
			case "DATETIME2":	return new DateTime2Column(name, options);
			case "SMALLDATETIME":return new SmallDateTimeColumn(name, options);
			case "DATETIMEOFFSET":return new DateTimeOffsetColumn(name, options);
			case "TIME":		return new TimeColumn(name, options);

			// The four character types share StringColumn and keep the matched type name, width
			// and collation; no other case receives the collation.
			case "CHAR":
			case "VARCHAR":
			case "NCHAR":
			case "NVARCHAR":	return new StringColumn(name, type, width, collation, options);

			// Both binary types share BinaryColumn and keep their type name and width.
			case "BINARY":
			case "VARBINARY":	return new BinaryColumn(name, type, width, options);

			case "XML":			return new XmlColumn(name, options);
			case "UNIQUEIDENTIFIER":return new UniqueIdentifierColumn(name, options);

			// Unknown names fall out of the switch to the throw below unless allowUnknown is set.
			default:
				if (allowUnknown)
				{
					return new UnknownColumn(name, type);
				}
				break;
			}

			throw new DataException(string.Format("Column '{0}' has invalid type: {1}", name, type));
		}

		public string Name
		{
			get
			{
				return this.m_name;
			}
		}

		public int Width
		{
			get
			{
				return this.m_width;
			}
		}

		public string Collation
		{
			get
			{
				return this.m_collation;
			}
		}

		public int Precision
		{
			get
			{
				return this.m_precision;
			}
		}

		public int Radix
		{
			get
			{
				return this.m_radix;
			}
		}

		public int Scale
		{
			get
			{
				return this.m_scale;
			}
		}

		public ColumnOptions Options
		{
			get
			{
				return this.m_options;
			}
		}

		/// <summary>
		/// Tests one bit of the options; other bits set alongside it do not affect the result.
		/// </summary>
		public bool AllowNulls
		{
			get
			{
				return ((this.m_options & ColumnOptions.AllowNulls) != ColumnOptions.None);
			}
		}

		public bool PrimaryKey
		{
			get
			{
				return ((this.m_options & ColumnOptions.PrimaryKey) != ColumnOptions.None);
			}
		}

		public bool Identity
		{
			get
			{
				return ((this.m_options & ColumnOptions.Identity) != ColumnOptions.None);
			}
		}

		/// <summary>
		/// Hands every stored value plus the three option flags to SqlBuilder, which writes this
		/// column's name and type part of a CREATE TABLE statement.
		/// </summary>
		public void AppendSql(SqlBuilder sb)
		{
			sb.AppendColumnAndType(this.m_name, this.m_type, this.m_width, this.m_precision, this.m_radix, this.m_scale, this.AllowNulls, this.PrimaryKey, this.Identity);
		}

		/// <summary>
		/// All fields are read-only after construction, so changing a column means building a new
		/// one through Create.
		/// </summary>
		private readonly string		m_name;
		private readonly string		m_type;
		private readonly int		m_width;
		private readonly string		m_collation;
		private readonly int		m_precision;
		private readonly int		m_radix;
		private readonly int		m_scale;
		private readonly ColumnOptions	m_options;
	}

	//----------------------------------------------------------------------------

	public sealed class BitColumn : ColumnDefinition
	{
		public BitColumn(string name)
			: base(name, "BIT")
		{
		}

		public BitColumn(string name, ColumnOptions options)
			: base(name, "BIT", options)
		{
		}

		/// <summary>
		/// BIT maps to bool.
		/// </summary>
		public override Type Type
		{
			get
			{
				return typeof(bool);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class TinyIntColumn : ColumnDefinition
	{
		public TinyIntColumn(string name)
			: base(name, "TINYINT")
		{
		}

		public TinyIntColumn(string name, ColumnOptions options)
			: base(name, "TINYINT", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(byte);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class SmallIntColumn : ColumnDefinition
	{
		public SmallIntColumn(string name)
			: base(name, "SMALLINT")
		{
		}

		public SmallIntColumn(string name, ColumnOptions options)
			: base(name, "SMALLINT", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(short);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class IntColumn : ColumnDefinition
	{
		public IntColumn(string name)
			: base(name, "INT")
		{
		}

		public IntColumn(string name, ColumnOptions options)
			: base(name, "INT", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(int);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class BigIntColumn : ColumnDefinition
	{
		public BigIntColumn(string name)
			: base(name, "BIGINT")
		{
		}

		public BigIntColumn(string name, ColumnOptions options)
			: base(name, "BIGINT", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(long);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class DecimalColumn : ColumnDefinition
	{
		/// <summary>
		/// Precision, radix and scale go to the base as passed, with width left at 0; the value
		/// type is decimal.
		/// </summary>
		public DecimalColumn(string name, int precision, int radix, int scale)
			: base(name, "DECIMAL", precision, radix, scale)
		{
		}

		public DecimalColumn(string name, int precision, int radix, int scale, ColumnOptions options)
			: base(name, "DECIMAL", precision, radix, scale, options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(decimal);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class NumericColumn : ColumnDefinition
	{
		public NumericColumn(string name, int precision, int radix, int scale)
			: base(name, "NUMERIC", precision, radix, scale)
		{
		}

		public NumericColumn(string name, int precision, int radix, int scale, ColumnOptions options)
			: base(name, "NUMERIC", precision, radix, scale, options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(decimal);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class MoneyColumn : ColumnDefinition
	{
		public MoneyColumn(string name)
			: base(name, "MONEY")
		{
		}

		public MoneyColumn(string name, ColumnOptions options)
			: base(name, "MONEY", options)
		{
		}

		/// <summary>
		/// MONEY and SMALLMONEY take no size arguments and map to decimal like DECIMAL and NUMERIC.
		/// </summary>
		public override Type Type
		{
			get
			{
				return typeof(decimal);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class SmallMoneyColumn : ColumnDefinition
	{
		public SmallMoneyColumn(string name)
			: base(name, "SMALLMONEY")
		{
		}

		public SmallMoneyColumn(string name, ColumnOptions options)
			: base(name, "SMALLMONEY", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(decimal);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class FloatColumn : ColumnDefinition
	{
		public FloatColumn(string name)
			: base(name, "FLOAT")
		{
		}

		public FloatColumn(string name, ColumnOptions options)
			: base(name, "FLOAT", options)
		{
		}

		/// <summary>
		/// FLOAT maps to double while REAL maps to float.
		/// </summary>
		public override Type Type
		{
			get
			{
				return typeof(double);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class RealColumn : ColumnDefinition
	{
		public RealColumn(string name)
			: base(name, "REAL")
		{
		}

		public RealColumn(string name, ColumnOptions options)
			: base(name, "REAL", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(float);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class DateColumn : ColumnDefinition
	{
		public DateColumn(string name)
			: base(name, "DATE")
		{
		}

		public DateColumn(string name, ColumnOptions options)
			: base(name, "DATE", options)
		{
		}

		/// <summary>
		/// DATE, DATETIME, DATETIME2 and SMALLDATETIME all map to DateTime, so a DataTable does not
		/// tell them apart.
		/// </summary>
		public override Type Type
		{
			get
			{
				return typeof(DateTime);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class DateTimeColumn : ColumnDefinition
	{
		public DateTimeColumn(string name)
			: base(name, "DATETIME")
		{
		}

		public DateTimeColumn(string name, ColumnOptions options)
			: base(name, "DATETIME", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(DateTime);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class DateTime2Column : ColumnDefinition
	{
		public DateTime2Column(string name)
			: base(name, "DATETIME2")
		{
		}

		public DateTime2Column(string name, ColumnOptions options)
			: base(name, "DATETIME2", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(DateTime);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class SmallDateTimeColumn : ColumnDefinition
	{
		public SmallDateTimeColumn(string name)
			: base(name, "SMALLDATETIME")
		{
		}

		public SmallDateTimeColumn(string name, ColumnOptions options)
			: base(name, "SMALLDATETIME", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(DateTime);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class DateTimeOffsetColumn : ColumnDefinition
	{
		public DateTimeOffsetColumn(string name)
			: base(name, "DATETIMEOFFSET")
		{
		}

		public DateTimeOffsetColumn(string name, ColumnOptions options)
			: base(name, "DATETIMEOFFSET", options)
		{
		}

		public override Type Type
		{
			get
			{
				// DATETIMEOFFSET is the only date type that maps to DateTimeOffset.
				return typeof(DateTimeOffset);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class TimeColumn : ColumnDefinition
	{
		public TimeColumn(string name)
			: base(name, "TIME")
		{
		}

		public TimeColumn(string name, ColumnOptions options)
			: base(name, "TIME", options)
		{
		}

		public override Type Type
		{
			get
			{
				// TIME maps to TimeSpan rather than DateTime.
				return typeof(TimeSpan);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class StringColumn : ColumnDefinition
	{
		/// <summary>
		/// Overloads without a type name default to NVARCHAR; the others store whatever type the
		/// caller gives.
		/// </summary>
		public StringColumn(string name, int width)
			: base(name, "NVARCHAR", width)
		{
		}

		public StringColumn(string name, int width, ColumnOptions options)
			: base(name, "NVARCHAR", width, options)
		{
		}

		public StringColumn(string name, string type, int width)
			: base(name, type, width)
		{
		}

		public StringColumn(string name, string type, int width, ColumnOptions options)
			: base(name, type, width, options)
		{
		}

		public StringColumn(string name, string type, int width, string collation, ColumnOptions options)
			: base(name, type, width, collation, options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(string);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class BinaryColumn : ColumnDefinition
	{
		/// <summary>
		/// Type name and width come from the caller; values map to byte arrays.
		/// </summary>
		public BinaryColumn(string name, string type, int width, ColumnOptions options)
			: base(name, type, width, options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(byte[]);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class XmlColumn : ColumnDefinition
	{
		public XmlColumn(string name)
			: base(name, "XML")
		{
		}

		public XmlColumn(string name, ColumnOptions options)
			: base(name, "XML", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(string);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class UniqueIdentifierColumn : ColumnDefinition
	{
		public UniqueIdentifierColumn(string name)
			: base(name, "UNIQUEIDENTIFIER")
		{
		}

		public UniqueIdentifierColumn(string name, ColumnOptions options)
			: base(name, "UNIQUEIDENTIFIER", options)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(Guid);
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class UnknownColumn : ColumnDefinition
	{
		/// <summary>
		/// Keeps the unrecognised type name as given by the factory and reports string as its CLR
		/// type, so CreateDataTable still accepts it while MakeSql refuses it.
		/// </summary>
		public UnknownColumn(string name, string type)
			: base(name, type)
		{
		}

		public override Type Type
		{
			get
			{
				return typeof(string);
			}
		}
	}

	//----------------------------------------------------------------------------
}
