using System;

namespace corelib
{
    /// <summary>
    /// Column holding a datetime
    /// </summary>
    public sealed class DateTimeOffsetColumn : ColumnDefinition
    {
        /// <summary>
        /// Defines a datetime column
        /// </summary>
        public DateTimeOffsetColumn( string name ) : base( name, "DATETIMEOFFSET" ) { }

        /// <summary>
        /// Defines a datetime column
        /// </summary>
        public DateTimeOffsetColumn( string name, ColumnOptions options ) : base( name, "DATETIMEOFFSET", options ) { }

        public override Type Type
        {
            // DATETIMEOFFSET keeps the offset, so values map to DateTimeOffset rather than
            // DateTime.
            get { return typeof( DateTimeOffset ); }
        }
    }

    /// <summary>
    /// Column holding a time
    /// </summary>
    public sealed class TimeColumn : ColumnDefinition
    {
        /// <summary>
        /// Defines a time column
        /// </summary>
        public TimeColumn(string name)
            : base(name, "TIME") { }

        /// <summary>
        /// Defines a time column
        /// </summary>
        public TimeColumn(string name, ColumnOptions options)
            : base(name, "TIME", options) { }

        public override Type Type
        {
            // TIME holds a time of day with no date, so values map to TimeSpan.
            get { return typeof(TimeSpan); }
        }
    }
    /// <summary>
    /// Column holding a string
    /// </summary>
    public sealed class StringColumn : ColumnDefinition
    {
        /// <summary>
        /// Defines a string column
        /// </summary>
        public StringColumn( string name, int width ) : base( name, "NVARCHAR", width ) { }

        /// <summary>
        /// Defines a string column
        /// </summary>
        public StringColumn( string name, int width, ColumnOptions options ) : base( name, "NVARCHAR", width, options ) { }

        /// <summary>
        /// These overloads take the SQL type name from the caller, so other character types share
        /// the string mapping. The shorter ones fix the type to NVARCHAR.
        /// </summary>
        public StringColumn( string name, string type, int width ) : base(name, type, width) {}

        public StringColumn( string name, string type, int width, ColumnOptions options ) : base(name, type, width, options) {}

        public StringColumn( string name, string type, int width, string collation, ColumnOptions options ) : base(name, type, width, collation, options) {}

        public override Type Type
        {
            get { return typeof( string ); }
        }
    }

    /// <summary>
    /// Column holding a binary
    /// </summary>
    public sealed class BinaryColumn : ColumnDefinition
    {
        /// <summary>
        /// The only constructor. Callers must always give the SQL type name, width and options.
        /// </summary>
        public BinaryColumn( string name, string type, int width, ColumnOptions options ) : base( name, type, width, options ) { }

        public override Type Type
        {
            get {
                return typeof( byte[] );
            }
        }
    }

    /// <summary>
    /// XML content is carried as string values.
    /// </summary>
    public sealed class XmlColumn : ColumnDefinition
    {
        /// <summary>
        /// Defines an xml column
        /// </summary>
        public XmlColumn( string name ) : base( name, "XML" ) { }

        /// <summary>
        /// Defines an xml column
        /// </summary>
        public XmlColumn(string name, ColumnOptions options) : base(name, "XML", options) { }

        public override Type Type
        {
            get { return typeof( string ); }
        }
    }

    /// <summary>
    /// UNIQUEIDENTIFIER values map to Guid.
    /// </summary>
    public sealed class UniqueIdentifierColumn : ColumnDefinition
    {
        // define a uniqueidentifier (GUID) column
        public UniqueIdentifierColumn( string name ) : base( name, "UNIQUEIDENTIFIER" ) { }

        public UniqueIdentifierColumn( string name, ColumnOptions options ) : base( name, "UNIQUEIDENTIFIER", options ) { }

        public override Type Type
        {
            get {
                return typeof( Guid );
            }
        }
    }

    /// <summary>
    /// Only used by DataReader to copy bulk data
    /// </summary>
    public sealed class UnknownColumn : ColumnDefinition
    {
        /// <summary>
        /// Defines a generic column
        /// </summary>
        public UnknownColumn( string name, string type ) : base( name, type ) { }

        /// <summary>
        /// Accepts any SQL type name and always reports string, whatever the server type is.
        /// </summary>
        public override Type Type
        {
            get { return typeof( string ); }
        }
    }
}
