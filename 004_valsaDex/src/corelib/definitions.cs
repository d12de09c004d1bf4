/*
 * Describes SQL Server tables and their columns in memory and turns them into a CREATE TABLE
 * statement built through SqlBuilder, or into an empty DataTable with matching column types for
 * buffering rows. A TableDefinition holds a schema, a qualified name and an ordered column list.
 * Each ColumnDefinition subclass fixes one SQL type name and the CLR type its DataTable column
 * gets. ColumnDefinition.Create maps a SQL type name to the matching subclass, and also copies an
 * existing definition under a new name or with changed options.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace corelib
{
/// <summary>
/// Column order in Columns is used both for the CREATE TABLE column list and for the DataTable
/// columns, so row value arrays must follow it.
/// </summary>
public class TableDefinition
{
   protected string m_qualifiedName;  // may currently be null for UniqueTableDefinition
   protected readonly string m_schema;
   protected readonly string m_prefix;

   private readonly List<ColumnDefinition> m_columns = new List<ColumnDefinition>();

   /// <summary>
   /// Keeps the given name unchanged as the qualified name and takes the schema from it:
   /// "dbo.Orders" gives schema "dbo", a bare "Orders" gives a null schema; the name part from
   /// Split is discarded.
   /// </summary>
   public TableDefinition(string name)
   {
      m_qualifiedName = name;
      Split(name, out m_schema, out string _);
      m_prefix = null;
   }

   public TableDefinition(string schema, string name)
   {
      // Joins schema and name with a dot, so ("dbo", "Orders") gives "dbo.Orders"; a null schema
      // gives ".Orders" because interpolation writes null as empty.
      m_qualifiedName = $"{schema}.{name}";
      m_schema = schema;
      m_prefix = null;
   }

   public string Name
   {
      get { return m_qualifiedName; }
      // Through the setter a UniqueTableDefinition, whose constructor leaves the name null, can be
      // given one; MakeSql() and CreateDataTable both read this value as it stands.
      set { m_qualifiedName = value; }
   }

   public string Schema
   {
      get { return m_schema; }
   }

   public string Prefix
   {
      get { return m_prefix; }
   }

   public List<ColumnDefinition> Columns
   {
      get { return m_columns; }
   }

   public string MakeSql()
   {
      return MakeSql(m_qualifiedName);
   }

   /// <summary>
   /// Uses the given name rather than the stored one, so the same column list can produce a table
   /// under another name. Columns are written in list order with commas between them, e.g. two
   /// columns give CREATE TABLE, the table text from AppendTable, then (first,second); an empty
   /// list gives ().
   /// </summary>
   public string MakeSql(string tableName)
   {
      var sb = new SqlBuilder();
      sb.Append("CREATE TABLE ").AppendTable(tableName).Append(" (");

      bool first = true;
      foreach (ColumnDefinition col in m_columns)
      {
         // An UnknownColumn anywhere in the list throws a DataException and no statement is
         // returned, so a table holding a type Create did not recognise can be described but not
         // created.
         if (col is UnknownColumn)
         {
            throw new DataException($"Column '{col.Name}' has invalid or unsupported type: {col.Type}");
         }

         if (first)
         {
            first = false;
         }
         else
         {
            sb.Append(',');
         }

         col.AppendSql(sb);
      }

      sb.Append(")");
      return sb.ToString();
   }

   /// <summary>
   /// Each DataColumn takes the definition's name and its Type property, so decimal, DateTime and
   /// string each stand for several SQL types; Identity columns are marked AutoIncrement.
   /// </summary>
   public DataTable CreateDataTable()
   {
      DataTable dataTable = new DataTable(m_qualifiedName);
      foreach (ColumnDefinition coldef in m_columns)
      {
         DataColumn col = dataTable.Columns.Add(coldef.Name, coldef.Type);
         col.AutoIncrement = coldef.Identity;
      }

      return dataTable;
   }

   /// <summary>
   /// Called by UniqueTableDefinition; the name argument is ignored and the qualified name starts
   /// as null. With no schema, schema and prefix both come from splitting the prefix: "sales.tmp_"
   /// gives schema "sales" and prefix "tmp_", a bare "tmp_" gives a null schema. With a schema, the
   /// prefix is stored as given.
   /// </summary>
   protected TableDefinition(string schema, string UNUSEDname, string prefix)
   {
      m_qualifiedName = null;
      if (string.IsNullOrEmpty(schema))
      {
         Split(prefix, out m_schema, out m_prefix);
      }
      else
      {
         m_schema = schema;
         m_prefix = prefix;
      }
   }

   /// <summary>
   /// Splits on every dot and keeps only the last two parts: "srv.dbo.Orders" gives schema "dbo"
   /// and name "Orders", "Orders" gives schema null. A null argument throws NullReferenceException,
   /// and a trailing dot gives an empty name.
   /// </summary>
   protected static void Split(string schemaAndName, out string schema, out string name)
   {
      string[] tmp = schemaAndName.Split('.');
      schema = (tmp.Length < 2) ? null : tmp[tmp.Length - 2];
      name = tmp[tmp.Length - 1];
   }
}

/// <summary>
/// Carries a schema and a name prefix but no table name; Name stays null until set, and MakeSql()
/// and CreateDataTable read it as is.
/// </summary>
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

// ===================================================================================================

public abstract class ColumnDefinition
{
   /// <summary>
   /// The eight facets are set once by the full constructor and never change; the shorter
   /// constructors fill the ones they don't take with width 0, a null collation and -1 for
   /// precision, radix and scale.
   /// </summary>
   private readonly string m_name;
   private readonly string m_type;
   private readonly int m_width;
   private readonly string m_collation;
   private readonly int m_precision;
   private readonly int m_radix;
   private readonly int m_scale;
   private readonly ColumnOptions m_options;

   /// <summary>
   /// CLR type that CreateDataTable gives this column's DataColumn; each subclass fixes it.
   /// </summary>
   public abstract Type Type { get; }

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

   protected ColumnDefinition(string name, string type, int width, string collation,
      int precision, int radix, int scale, ColumnOptions options)
   {
      m_name = name;
      m_type = type;
      m_width = width;
      m_collation = collation;
      m_precision = precision;
      m_radix = radix;
      m_scale = scale;
      m_options = options;
   }

   /// <summary>
   /// This and the four copy overloads below pass allowUnknown true, so a type outside the switch
   /// comes back as an UnknownColumn instead of throwing. Copies go through the switch, so only
   /// facets the chosen subclass takes survive: a TIME copy loses any width, and only string
   /// columns keep a collation.
   /// </summary>
   public static ColumnDefinition Create(ColumnDefinition from)
   {
      return Create(from.m_name, from.m_type, from.m_width, from.m_collation,
         from.m_precision, from.m_radix, from.m_scale, from.Options, true);
   }

   public static ColumnDefinition Create(ColumnDefinition from, bool stripPrimaryKey)
   {
      ColumnOptions options = from.Options;
      if (stripPrimaryKey)
      {
         // Only the PrimaryKey bit is cleared, e.g. PrimaryKey|Identity becomes Identity.
         options = options & ~ColumnOptions.PrimaryKey;
      }
      return Create(from.m_name, from.m_type, from.m_width, from.m_collation,
         from.m_precision, from.m_radix, from.m_scale, options, true);
   }

   /// <summary>
   /// With replaceOptions false the given options are added to the source's flags, e.g. a
   /// PrimaryKey source plus AllowNulls gives both; with true the given options replace them, so
   /// only AllowNulls is kept.
   /// </summary>
   public static ColumnDefinition Create(ColumnDefinition from, ColumnOptions options, bool replaceOptions)
   {
      if (!replaceOptions)
      {
         options = options | from.m_options;
      }
      return Create(from.m_name, from.m_type, from.m_width, from.m_collation,
         from.m_precision, from.m_radix, from.m_scale, options, true);
   }

   public static ColumnDefinition Create(string name, ColumnDefinition from)
   {
      return Create(name, from.m_type, from.m_width, from.m_collation,
         from.m_precision, from.m_radix, from.m_scale, from.Options, true);
   }

   public static ColumnDefinition Create(string name, ColumnDefinition from, ColumnOptions options, bool replaceOptions)
   {
      if (!replaceOptions)
      {
         options = options | from.m_options;
      }
      return Create(name, from.m_type, from.m_width, from.m_collation,
         from.m_precision, from.m_radix, from.m_scale, options, true);
   }

   /// <summary>
   /// Building from a type name passes allowUnknown false in this and the next two overloads, so an
   /// unrecognised name throws DataException rather than yielding an UnknownColumn.
   /// </summary>
   public static ColumnDefinition Create(string name, string type)
   {
      return Create(name, type, 0, null, -1, -1, -1, ColumnOptions.None, false);
   }

   public static ColumnDefinition Create(string name, string type, int width)
   {
      return Create(name, type, width, null, -1, -1, -1, ColumnOptions.None, false);
   }

   public static ColumnDefinition Create(string name, string type, int width, ColumnOptions options)
   {
      return Create(name, type, width, null, -1, -1, -1, options, false);
   }

   /// <summary>
   /// Matching ignores case because the name is upper-cased first, e.g. "nvarchar" yields a
   /// StringColumn whose stored type is "NVARCHAR"; a null type throws NullReferenceException.
   /// </summary>
   public static ColumnDefinition Create(string name, string type, int width, string collation,
      int precision, int radix, int scale, ColumnOptions options, bool allowUnknown)
   {
      type = type.ToUpperInvariant();
      switch (type)
      {
      case "BIT": return new BitColumn(name, options);
      case "TINYINT": return new TinyIntColumn(name, options);
      case "SMALLINT": return new SmallIntColumn(name, options);
      case "INT": return new IntColumn(name, options);
      case "BIGINT": return new BigIntColumn(name, options);
      case "DECIMAL": return new DecimalColumn(name, precision, radix, scale, options);
      case "NUMERIC": return new NumericColumn(name, precision, radix, scale, options);
      case "MONEY": return new MoneyColumn(name, options);
      case "SMALLMONEY": return new SmallMoneyColumn(name, options);
      case "FLOAT": return new FloatColumn(name, options);
      case "REAL": return new RealColumn(name, options);
      case "DATE": return new DateColumn(name, options);
      case "DATETIME": return new DateTimeColumn(name, options);
      case "DATETIME2": return new DateTime2Column(name, options);
      case "SMALLDATETIME": return new SmallDateTimeColumn(name, options);
      case "DATETIMEOFFSET": return new DateTimeOffsetColumn(name, options);
      case "TIME": return new TimeColumn(name, options);
      // Only string and binary columns keep the type name, since one subclass covers several SQL
      // types; width reaches only these, collation only string columns, and precision, radix and
      // scale only DECIMAL and NUMERIC.
      case "CHAR": case "VARCHAR": case "NCHAR": case "NVARCHAR": return new StringColumn(name, type, width, collation, options);
      case "BINARY": case "VARBINARY": return new BinaryColumn(name, type, width, options);
      case "XML": return new XmlColumn(name, options);
      case "UNIQUEIDENTIFIER": return new UniqueIdentifierColumn(name, options);
      // UnknownColumn keeps the upper-cased type name but drops width, collation, precision,
      // radix, scale and options.
      default: if (allowUnknown) return new UnknownColumn(name, type); else break;
      }
      // Reached only when allowUnknown is false and no case matched.
      throw new DataException($"Column '{name}' has invalid type: {type}");
   }

   public string Name
   {
      get { return m_name; }
   }
   public int Width
   {
      get { return m_width; }
   }
   public string Collation
   {
      get { return m_collation; }
   }
   public int Precision
   {
      get { return m_precision; }
   }
   public int Radix
   {
      get { return m_radix; }
   }
   public int Scale
   {
      get { return m_scale; }
   }
   public ColumnOptions Options
   {
      get { return m_options; }
   }
   /// <summary>
   /// The three flags are tested as separate bits of Options, so any combination can be set at
   /// once.
   /// </summary>
   public bool AllowNulls
   {
      get { return (m_options & ColumnOptions.AllowNulls) != 0; }
   }
   public bool PrimaryKey
   {
      get { return (m_options & ColumnOptions.PrimaryKey) != 0; }
   }
   public bool Identity
   {
      get { return (m_options & ColumnOptions.Identity) != 0; }
   }

   /// <summary>
   /// Passes the stored type name and every facet to SqlBuilder, which decides what the column text
   /// looks like; MakeSql calls this once per column.
   /// </summary>
   public void AppendSql(SqlBuilder sb)
   {
      sb.AppendColumnAndType(m_name, m_type, m_width, m_precision, m_radix, m_scale,
         AllowNulls, PrimaryKey, Identity, m_collation);
   }
}

// ===================================================================================================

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

   public override Type Type { get { return typeof(bool); } }
}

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

   public override Type Type { get { return typeof(byte); } }
}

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

   public override Type Type { get { return typeof(short); } }
}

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

   public override Type Type { get { return typeof(int); } }
}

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

   public override Type Type { get { return typeof(long); } }
}

/// <summary>
/// DECIMAL and NUMERIC take precision, radix and scale; both map to decimal, as MONEY and
/// SMALLMONEY do below.
/// </summary>
public sealed class DecimalColumn : ColumnDefinition
{
   public DecimalColumn(string name, int precision, int radix, int scale)
      : base(name, "DECIMAL", precision, radix, scale)
   {
   }

   public DecimalColumn(string name, int precision, int radix, int scale, ColumnOptions options)
      : base(name, "DECIMAL", precision, radix, scale, options)
   {
   }

   public override Type Type { get { return typeof(decimal); } }
}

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

   public override Type Type { get { return typeof(decimal); } }
}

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

   public override Type Type { get { return typeof(decimal); } }
}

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

   public override Type Type { get { return typeof(decimal); } }
}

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

   public override Type Type { get { return typeof(double); } }
}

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

   public override Type Type { get { return typeof(float); } }
}

/// <summary>
/// DATE, DATETIME, DATETIME2 and SMALLDATETIME all map to DateTime; DATETIMEOFFSET maps to
/// DateTimeOffset and TIME to TimeSpan.
/// </summary>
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

   public override Type Type { get { return typeof(DateTime); } }
}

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

   public override Type Type { get { return typeof(DateTime); } }
}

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

   public override Type Type { get { return typeof(DateTime); } }
}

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

   public override Type Type { get { return typeof(DateTime); } }
}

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

   public override Type Type { get { return typeof(DateTimeOffset); } }
}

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

   public override Type Type { get { return typeof(TimeSpan); } }
}

/// <summary>
/// Covers CHAR, VARCHAR, NCHAR and NVARCHAR through its type argument; the constructors without one
/// use NVARCHAR.
/// </summary>
public sealed class StringColumn : ColumnDefinition
{
   public StringColumn(string name, int width)
      : base(name, "NVARCHAR", width)
   { }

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

   public override Type Type { get { return typeof(string); } }
}

/// <summary>
/// No constructor supplies a default type, so the caller names BINARY or VARBINARY; values are byte
/// arrays.
/// </summary>
public sealed class BinaryColumn : ColumnDefinition
{
   public BinaryColumn(string name, string type, int width, ColumnOptions options)
      : base(name, type, width, options)
   {
   }

   public override Type Type { get { return typeof(byte[]); } }
}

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

   public override Type Type { get { return typeof(string); } }
}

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

   public override Type Type { get { return typeof(Guid); } }
}

/// <summary>
/// Stands for a type Create did not recognise; it maps to string, so CreateDataTable accepts it,
/// while MakeSql throws on it.
/// </summary>
public sealed class UnknownColumn : ColumnDefinition
{
   public UnknownColumn(string name, string type)
      : base(name, type)
   {
   }

   public override Type Type { get { return typeof(string); } }
}
}		// namespace corelib
