/*
 * Describes a database column as a fixed set of values: name, SQL type string, width, collation,
 * precision, radix, scale and option flags. Each supported type has a sealed subclass that fixes
 * the type string and the CLR Type it maps to. Columns are built either through a subclass
 * constructor or through the static Create overloads, which all funnel into one factory that picks
 * the subclass from the upper-cased type name. The copy overloads read another definition's values
 * and let the caller rename it or adjust its options. AppendSql hands the stored values to a
 * SqlBuilder to emit the column's DDL fragment.
 */
using System;
using System.Data;

namespace corelib
{
	/// <summary>
	/// An abstract database-independent representation of a column.
	/// </summary>
	public abstract class ColumnDefinition {
		/// <summary>
		/// All fields are set once in the full constructor. The factory forwards width only to
		/// string and binary columns, and precision, radix and scale only to DECIMAL and NUMERIC.
		/// </summary>
		readonly string 	m_name;
		readonly string 	m_type;
		readonly int 		m_width;
		readonly string 	m_collation;
		readonly int 		m_precision;
		readonly int 		m_radix;
		readonly int 		m_scale;
		readonly ColumnOptions 	m_options;
        /// <summary>
        /// Each subclass returns the CLR type used for values of this column, for example when
        /// building DataTable columns. Several SQL types share one CLR type: DECIMAL, NUMERIC,
        /// MONEY and SMALLMONEY all map to decimal.
        /// </summary>
        public abstract Type Type { get; }

		/// <summary>
		/// The shorter constructors fill unset values with width 0, a null collation, -1 for
		/// precision, radix and scale, and ColumnOptions.None when no options are given.
		/// </summary>
		protected ColumnDefinition(string name, string type)
			: this(name, type, 0, null, -1, -1, -1, ColumnOptions.None)
		{ }

        protected ColumnDefinition(string name, string type, ColumnOptions options)
            : this(name, type, 0, null, -1, -1, -1, options)
        { }

		protected ColumnDefinition(string name, string type, int width)
			: this(name, type, width, null, -1, -1, -1, ColumnOptions.None)
		{ }

        protected ColumnDefinition(string name, string type, int width, ColumnOptions options)
            : this(name, type, width, null, -1, -1, -1, options)
        { }

        protected ColumnDefinition(string name, string type, int width, string collation)
			: this(name, type, width, collation, -1, -1, -1, ColumnOptions.None)
		{ }

        protected ColumnDefinition(string name, string type, int width, string collation, ColumnOptions options)
            : this(name, type, width, collation, -1, -1, -1, options)
        { }

		protected ColumnDefinition(string name, string type, int precision, int radix, int scale)
			: this(name, type, 0, null, precision, radix, scale, ColumnOptions.None)
		{ }

        protected ColumnDefinition(string name, string type, int precision, int radix, int scale, ColumnOptions options)
            : this(name, type, 0, null, precision, radix, scale, options)
        { }

		/// <summary>
		/// Values are stored exactly as given, with no validation.
		/// </summary>
		protected ColumnDefinition(string name, string type, int width, string collation, int precision, int radix, int scale, ColumnOptions options)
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
		/// Copies every stored value and the option flags. It passes allowUnknown as true, so
		/// copying a column of an unrecognised type yields a new UnknownColumn instead of throwing.
		/// The result is a fresh instance built by the factory.
		/// </summary>
		public static ColumnDefinition Create(ColumnDefinition from) {
			return Create(from.m_name,
				from.m_type,
				from.m_width,
				from.m_collation,
				from.m_precision,
				from.m_radix,
				from.m_scale,
				from.Options,
				true);
		}

        /// <summary>
        /// Only the PrimaryKey bit is cleared. For example, AllowNulls|PrimaryKey becomes
        /// AllowNulls when stripPrimaryKey is true and is copied unchanged when it is false.
        /// </summary>
        public static ColumnDefinition Create(ColumnDefinition from, bool stripPrimaryKey)
        {
            ColumnOptions opt = from.Options;
            if (stripPrimaryKey)
                opt &= ~ColumnOptions.PrimaryKey;
            return Create(from.m_name,
                from.m_type,
                from.m_width,
                from.m_collation,
                from.m_precision,
                from.m_radix,
                from.m_scale,
                opt,
                true);
        }

        /// <summary>
        /// When replaceOptions is false, the given flags are OR-ed onto the source's flags, so they
        /// can add options but never remove one. For a source with AllowNulls and options
        /// PrimaryKey, this gives AllowNulls|PrimaryKey; with replaceOptions true the result is
        /// PrimaryKey alone.
        /// </summary>
        public static ColumnDefinition Create(ColumnDefinition from, ColumnOptions options, bool replaceOptions)
        {
            if (!replaceOptions)
                options |= from.m_options;

            return Create(from.m_name,
                from.m_type,
                from.m_width,
                from.m_collation,
                from.m_precision,
                from.m_radix,
                from.m_scale,
                options,
                true);
        }

        /// <summary>
        /// Works like the single-argument copy but uses the new name. All other values and the
        /// options come from the source.
        /// </summary>
        public static ColumnDefinition Create(string name, ColumnDefinition from) {
            return Create(name,
                from.m_type,
                from.m_width,
                from.m_collation,
                from.m_precision,
                from.m_radix,
                from.m_scale,
                from.Options,
                true);
        }

        public static ColumnDefinition Create(string name, ColumnDefinition from, ColumnOptions options, bool replaceOptions)
        {
            if (!replaceOptions)
                options |= from.m_options;

            return Create(name,
                from.m_type,
                from.m_width,
                from.m_collation,
                from.m_precision,
                from.m_radix,
                from.m_scale,
                options,
                true);
        }

		/// <summary>
		/// Unlike the copy overloads, these pass allowUnknown as false, so an unrecognised type
		/// name throws a DataException.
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
		/// The type is upper-cased with the invariant culture before matching, so 'varchar' selects
		/// StringColumn, which then receives 'VARCHAR'. A null type throws here. Each case forwards
		/// only the values its subclass takes: width 50 with type INT yields an IntColumn whose
		/// Width is 0.
		/// </summary>
		public static ColumnDefinition Create(string name, string type, int width, string collation, int precision, int radix, int scale, ColumnOptions options, bool allowUnknown) {
			type = type.ToUpperInvariant();
			switch(type) {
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
			// The four character types share StringColumn, so the type string is passed through to
			// keep them apart; the same holds for the two binary types below.
			case "CHAR":
			case "VARCHAR":
			case "NCHAR":
			case "NVARCHAR": return new StringColumn(name, type, width, collation, options);
			case "BINARY":
			case "VARBINARY": return new BinaryColumn(name, type, width, options);
			case "XML": return new XmlColumn(name, options);
			case "UNIQUEIDENTIFIER": return new UniqueIdentifierColumn(name, options);
			// When allowUnknown is false, an unknown type breaks out of the switch and reaches the
			// throw below. UnknownColumn receives only the name and type, so options and sizes are
			// dropped.
			default: if (allowUnknown) return new UnknownColumn(name, type); break;
			}
			throw new DataException(string.Format("Column '{0}' has invalid type: {1}", name, type));
		}

		public string Name { get { return m_name; } }
		public int Width { get { return m_width; } }
		public string Collation { get { return m_collation; } }
		public int Precision { get { return m_precision; } }
		public int Radix { get { return m_radix; } }
		public int Scale { get { return m_scale; } }
		public ColumnOptions Options { get { return m_options; } }

		/// <summary>
		/// Each flag property tests one bit of the options. With AllowNulls|Identity, AllowNulls
		/// and Identity are true and PrimaryKey is false.
		/// </summary>
		public bool AllowNulls { get { return (m_options & ColumnOptions.AllowNulls) != 0; } }
		public bool PrimaryKey { get { return (m_options & ColumnOptions.PrimaryKey) != 0; } }
		public bool Identity { get { return (m_options & ColumnOptions.Identity) != 0; } }

		/// <summary>
		/// Passes the raw field values and the three decoded flags to the builder.
		/// TableDefinition.MakeSql calls this once per column.
		/// </summary>
		public void AppendSql(SqlBuilder sb)
		{
			sb.AppendColumnAndType(m_name, m_type, m_width, m_precision, m_radix, m_scale, AllowNulls, PrimaryKey, Identity);
		}
	}

	/// <summary>
	/// Each sealed subclass below pins the SQL type string passed to the base and the CLR type
	/// reported by Type. The name-only constructor leaves options as None.
	/// </summary>
	public sealed class BitColumn : ColumnDefinition {
		public BitColumn(string name) : base(name, "BIT") { }
		public BitColumn(string name, ColumnOptions options) : base(name, "BIT", options) { }
		public override Type Type { get { return typeof(bool); } }
	}

	public sealed class TinyIntColumn : ColumnDefinition {
		public TinyIntColumn(string name) : base(name, "TINYINT") { }
		public TinyIntColumn(string name, ColumnOptions options) : base(name, "TINYINT", options) { }
		public override Type Type { get { return typeof(byte); } }
	}

	public sealed class SmallIntColumn : ColumnDefinition {
		public SmallIntColumn(string name) : base(name, "SMALLINT") { }
		public SmallIntColumn(string name, ColumnOptions options) : base(name, "SMALLINT", options) { }
		public override Type Type { get { return typeof(short); } }
	}

	public sealed class IntColumn : ColumnDefinition {
		public IntColumn(string name) : base(name, "INT") { }
        public IntColumn(string name, ColumnOptions options) : base(name, "INT", options) { }
		public override Type Type { get { return typeof(int); } }
	}

	public sealed class BigIntColumn : ColumnDefinition {
		public BigIntColumn(string name) : base(name, "BIGINT") { }
		public BigIntColumn(string name, ColumnOptions options) : base(name, "BIGINT", options) { }
		public override Type Type { get { return typeof(long); } }
	}
	
	/// <summary>
	/// DECIMAL and NUMERIC are the only subclasses here that take precision, radix and scale; they
	/// leave width at 0.
	/// </summary>
	public sealed class DecimalColumn : ColumnDefinition {
		public DecimalColumn(string name, int precision, int radix, int scale) : base(name, "DECIMAL", precision, radix, scale) { }
		public DecimalColumn(string name, int precision, int radix, int scale, ColumnOptions options) : base(name, "DECIMAL", precision, radix, scale, options) { }
		public override Type Type { get { return typeof(decimal); } }
	}
	
	public sealed class NumericColumn : ColumnDefinition {
		public NumericColumn(string name, int precision, int radix, int scale) : base(name, "NUMERIC", precision, radix, scale) { }
		public NumericColumn(string name, int precision, int radix, int scale, ColumnOptions options) : base(name, "NUMERIC", precision, radix, scale, options) { }
		public override Type Type { get { return typeof(decimal); } }
	}

	public sealed class MoneyColumn : ColumnDefinition {
		public MoneyColumn(string name) : base(name, "MONEY") { }
		public MoneyColumn(string name, ColumnOptions options) : base(name, "MONEY", options) { }
		public override Type Type { get { return typeof(decimal); } }
	}

	public sealed class SmallMoneyColumn : ColumnDefinition {
		public SmallMoneyColumn(string name) : base(name, "SMALLMONEY") { }
		public SmallMoneyColumn(string name, ColumnOptions options) : base(name, "SMALLMONEY", options) { }
		public override Type Type { get { return typeof(decimal); } }
	}

	public sealed class FloatColumn : ColumnDefinition {
		public FloatColumn(string name) : base(name, "FLOAT") { }
		public FloatColumn(string name, ColumnOptions options) : base(name, "FLOAT", options) { }
		public override Type Type { get { return typeof(double); } }
	}

	public sealed class RealColumn : ColumnDefinition {
		public RealColumn(string name) : base(name, "REAL") { }
		public RealColumn(string name, ColumnOptions options) : base(name, "REAL", options) { }
		public override Type Type { get { return typeof(float); } }
	}

	/// <summary>
	/// DATE, DATETIME, DATETIME2 and SMALLDATETIME all report DateTime, so only the SQL type string
	/// tells them apart when SQL is generated.
	/// </summary>
	public sealed class DateColumn : ColumnDefinition {
		public DateColumn(string name) : base(name, "DATE") { }
		public DateColumn(string name, ColumnOptions options) : base(name, "DATE", options) { }
		public override Type Type { get { return typeof(DateTime); } }
	}
	public sealed class DateTimeColumn : ColumnDefinition {
		public DateTimeColumn(string name) : base(name, "DATETIME") { }
		public DateTimeColumn(string name, ColumnOptions options) : base(name, "DATETIME", options) { }
		public override Type Type { get { return typeof(DateTime); } }
	}
	public sealed class DateTime2Column : ColumnDefinition {
		public DateTime2Column(string name) : base(name, "DATETIME2") { }
		public DateTime2Column(string name, ColumnOptions options) : base(name, "DATETIME2", options) { }
		public override Type Type { get { return typeof(DateTime); } }
	}
	public sealed class SmallDateTimeColumn : ColumnDefinition {
		public SmallDateTimeColumn(string name) : base(name, "SMALLDATETIME") { }
		public SmallDateTimeColumn(string name, ColumnOptions options) : base(name, "SMALLDATETIME", options) { }
		public override Type Type { get { return typeof(DateTime); } }
	}
}
