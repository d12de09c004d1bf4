/*
 * Defines the library's error types, which with one exception derive from CoreException;
 * CoreException derives from System.Exception and only forwards a message and an optional inner
 * exception, so catching CoreException handles all of them. Every subclass is sealed and adds
 * nothing but its type, except that TSQLException keeps the failing SQL text and
 * AddressingException and ReportingException accept only a CoreException as cause. Inside this
 * namespace Exception means corelib.Exception, an empty abstract class unrelated to
 * System.Exception, so the base type is written in full.
 */
using System;

namespace corelib
{
public abstract class Exception
{
	protected Exception()
	{
	}
}

public abstract class CoreException : System.Exception
{
	public CoreException(string message)
		: base(message)
	{
	}

	public CoreException(string message, System.Exception innerException)
		: base(message, innerException)
	{
	}
}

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

public sealed class BufferException : CoreException
{
	public BufferException(string message)
		: base(message)
	{
	}
}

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

public sealed class LicensingException : CoreException
{
	public LicensingException(string message)
		: base(message)
	{
	}
}

public sealed class DataException : CoreException
{
	public DataException(string message)
		: base(message)
	{
	}

	public DataException(string message, System.Exception innerException)
		: base(message, innerException)
	{
	}
}

public sealed class ImportException : CoreException
{
	public ImportException(string message)
		: base(message)
	{
	}
}

public sealed class TSQLException : CoreException
{
   private string m_sql;

   /// <summary>
   /// The message is fixed; the statement text is kept in Sql and the underlying error in
   /// InnerException.
   /// </summary>
   public TSQLException(string sql, System.Exception ex)
      : base("Error in T-SQL statement", ex)
   {
      m_sql = sql;
   }

   public string Sql
   {
      get { return m_sql; }
   }
}

public sealed class GenericException : CoreException
{
	public GenericException(string message)
		: base(message)
	{
	}
}


public sealed class UnexpectedException : CoreException
{
	public UnexpectedException(string message)
		: base(message)
	{
	}
}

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

public sealed class AddressingException : CoreException
{
    public AddressingException(string message, CoreException innerException)
        : base(message, innerException)
    {
    }
}

public sealed class ReportingException : CoreException
{
    public ReportingException(string message, CoreException innerException)
        : base(message, innerException)
    {
    }
}

public sealed class UnsupportedException : CoreException
{
    public UnsupportedException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Inside corelib this name takes precedence over System.NotImplementedException, as DataException
/// and XmlException do over their System.Data and System.Xml namesakes.
/// </summary>
public sealed class NotImplementedException : CoreException
{
   public NotImplementedException(string message)
      : base(message)
   {
   }
}

}
