/*
 * Defines the corelib exception hierarchy: every throwable type here derives from the abstract
 * CoreException, which wraps System.Exception with a message and, for some types, an inner
 * exception. Because corelib declares its own Exception, DataException, XmlException and
 * NotImplementedException, code inside this namespace resolves those short names to these types
 * rather than the System ones, which is why base types are written out as System.Exception.
 */
namespace corelib
{
	//----------------------------------------------------------------------------

	using System;

	//----------------------------------------------------------------------------

	public abstract class Exception
	{
		/// <summary>
		/// Not derived from System.Exception, so it cannot be thrown or caught; it only takes the
		/// short name Exception inside this namespace.
		/// </summary>
		protected Exception()
		{
		}
	}

	//----------------------------------------------------------------------------

	public abstract class CoreException : System.Exception
	{
		/// <summary>
		/// Catching CoreException catches every type below.
		/// </summary>
		public CoreException(string message)
			: base(message)
		{
		}

		public CoreException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class ConfigException : CoreException
	{
		public ConfigException(string message)
			: base(message)
		{
		}

		public ConfigException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class BufferException : CoreException
	{
		public BufferException(string message)
			: base(message)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class CommsException : CoreException
	{
		public CommsException(string message)
			: base(message)
		{
		}

		public CommsException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class LicensingException : CoreException
	{
		public LicensingException(string message)
			: base(message)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class DataException : CoreException
	{
		/// <summary>
		/// This is the DataException that the table and column code in corelib throws for invalid
		/// or unsupported column types.
		/// </summary>
		public DataException(string message)
			: base(message)
		{
		}

		public DataException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class ImportException : CoreException
	{
		public ImportException(string message)
			: base(message)
		{
		}
	}

	//----------------------------------------------------------------------------
	
	public sealed class TSQLException : CoreException
	{
		private string m_sql;

		/// <summary>
		/// Uses a fixed message and keeps the failing statement text, readable through Sql, next to
		/// the underlying error.
		/// </summary>
		public TSQLException(string sql, System.Exception ex)
			: base("Error in T-SQL statement", ex)
		{
			m_sql = sql;
		}

		public string Sql {
			get {
				return m_sql;
			}
		}
	}

	//----------------------------------------------------------------------------

	public sealed class GenericException : CoreException
	{
		public GenericException(string message)
			: base(message)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class UnexpectedException : CoreException
	{
		public UnexpectedException(string message)
			: base(message)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class XmlException : CoreException
	{
		public XmlException(string message)
			: base(message)
		{
		}

		public XmlException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class AddressingException : CoreException
	{
		/// <summary>
		/// The inner exception must be a CoreException, so only corelib errors can be wrapped here;
		/// the same rule holds for ReportingException.
		/// </summary>
		public AddressingException(string message, CoreException innerException)
			: base(message, innerException)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class ReportingException : CoreException
	{
		public ReportingException(string message, CoreException innerException)
			: base(message, innerException)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class UnsupportedException : CoreException
	{
		public UnsupportedException(string message)
			: base(message)
		{
		}
	}

	//----------------------------------------------------------------------------

	public sealed class NotImplementedException : CoreException
	{
		/// <summary>
		/// Inside corelib this name hides System.NotImplementedException, and it requires a
		/// message.
		/// </summary>
		public NotImplementedException(string message)
			: base(message)
		{
		}
	}

	//----------------------------------------------------------------------------
}
