/*
 * Writes debug lines to a text file opened for appending, to the trace output, or to both, and
 * drops lines whose level is above the configured one. Callers create it with NewInstance, call
 * Initialize to open the file and log a start line, then call WriteLine, and finally Dispose,
 * which logs a stop line and closes the stream. If the file can't be opened, the error is added to
 * Warnings instead of being thrown, and output goes only to trace if that is enabled. Each line is
 * built in one shared StringBuilder, and a date line is written whenever the weekday changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using corelib;

namespace core
{
	/// <summary>
	/// Use to debug to text file or TRACE output window.
	/// </summary>
	public sealed class FullDebug : IDebug
	{
		#region Private fields

		private readonly DebugLevel m_level;
		private readonly string m_pathname;
		private readonly bool m_times, m_trace;
		private StreamWriter m_stream;
		private string m_tracePrefix;
		/// <summary>
		/// Indexed by the level's integer value, so index 0 (Disabled) gives no tag; every other
		/// tag is six characters wide so that messages line up.
		/// </summary>
		private readonly string[] m_levels = new[] { "", "[info]", "[sql] ", "[obj] ", "[full]", "[mega]" };		
		private readonly List<string> m_warnings = new List<string>();
		private StringBuilder m_sb = new StringBuilder();
		private DateTime m_lastMsg = DateTime.Now;
		
		#endregion Private fields

		#region Construction

        private FullDebug(DebugLevel level, string pathname, bool times, bool trace)
        {
            m_level = level;
            m_pathname = pathname;
            m_times = times;
            m_trace = trace;
        }

        public static FullDebug NewInstance(DebugLevel level, string pathname, bool times, bool trace)
        {
            return new FullDebug(level, pathname, times, trace);
        }

		#endregion Construction

		#region Public methods

		public void Dispose()
		{
			WriteLine(DebugLevel.Objects, "Debug.Dispose");

			StopLogging();
			// WriteLine appends to m_sb, so Dispose must be the last call made on this object.
			m_sb = null;
		}

		public List<string> Warnings
		{
			get { return m_warnings; }
		}

		public void Initialize()
		{
			if (m_pathname != null)
			{
				try
				{
					bool exists = File.Exists(m_pathname);
					// The true argument appends to an existing file, and AutoFlush pushes each
					// line to disk as soon as it is written.
					m_stream = new StreamWriter(m_pathname, true);
					m_stream.AutoFlush = true;

					// A blank line separates this session from the earlier content of the file.
					if (exists)
						m_stream.WriteLine();
				}
				catch (IOException e)
				{
					LogWarning(string.Format("Unable to open debug log '{0}' ({1})", m_pathname, e.Message));
				}
				catch (UnauthorizedAccessException e)
				{
					LogWarning(string.Format("Unable to open debug log '{0}' ({1})", m_pathname, e.Message));
				}
			}

			WriteLine("Debug logging started at " + DateTime.Now);
		}

		public void WriteLine(DebugLevel level, string line)
		{
			// Disabled is 0, so lines logged at Disabled (the start and stop lines) always pass;
			// with m_level at Sql (2), an Objects (3) line is dropped.
			if (level > m_level)
				return;

			DateTime now = DateTime.Now;

			// m_lastMsg changes only here, so it holds the day of the last date line rather than
			// the time of the last message.
			if (now.DayOfWeek != m_lastMsg.DayOfWeek)
			{
				m_lastMsg = now;
				m_sb.Length = 0;
				m_sb.Append("Date is now " + now.ToShortDateString());
				SafeWriteLine(now, m_sb.ToString());
			}

			m_sb.Length = 0;
			if (level != DebugLevel.Disabled)
				m_sb.Append(m_levels[(int) level]).Append(' ');
			// Escaping CR, LF and tab keeps each message on a single output line.
			m_sb.Append(line.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t"));
			SafeWriteLine(now, m_sb.ToString());
		}

		public string TracePrefix
		{
			get { return m_tracePrefix; }
			set { m_tracePrefix = value; }
		}

		public static void ValidateLevel(int level)
		{
			// The valid range runs from Disabled (0) to Mega (5).
			if (level < FirstLevel || level > LastLevel)
				throw new ConfigException(string.Format("Invalid debug level ({0}), must be {1} to {2}",
					level, FirstLevel, LastLevel));
		}

		#endregion Public methods

		#region Private methods

		private void LogWarning(string msg)
		{
			m_warnings.Add(msg);
		}

		private void StopLogging()
		{
			WriteLine("Debug logging stopped at " + DateTime.Now);

			if (m_stream != null)
			{
				m_stream.Close();
				m_stream.Dispose();
				m_stream = null;
			}
		}

		private void WriteLine(string line)
		{
			WriteLine(DebugLevel.Disabled, line);
		}

		private void SafeWriteLine(DateTime now, string line)
		{
			if (m_stream != null)
			{
				// The time prefix is added only to file output, never to trace output.
				if (m_times)
					m_stream.WriteLine(now.ToLongTimeString() + "  " + line);
				else
					m_stream.WriteLine(line);
			}

			if (m_trace)
			{
				if (m_tracePrefix != null)
					System.Diagnostics.Trace.WriteLine(m_tracePrefix + ": " + line);
				else
					System.Diagnostics.Trace.WriteLine(line);
			}
		}

		#endregion Private methods

		#region Constants

		private const int FirstLevel = 0, LastLevel = (int) DebugLevel.Mega; 
		
		#endregion Constants
	}
}
