/*
 * Writes levelled debug messages to an append-mode log file and, optionally, to
 * System.Diagnostics.Trace. Initialize opens the file and logs a start line. Each WriteLine call
 * filters by the configured level, builds the tagged, escaped text in one shared StringBuilder and
 * passes it to SafeWriteLine. Dispose logs a stop line, closes the file and drops the builder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using corelib;

namespace core
{
   public sealed class FullDebug : IDebug
   {
      /// <summary>
      /// The constructor is private, so this is the only way to create an instance; the log file is
      /// not opened until Initialize runs.
      /// </summary>
      public static FullDebug NewInstance(DebugLevel level, string pathname, bool times, bool trace) {
         return new FullDebug(level, pathname, times, trace);
      }

      readonly DebugLevel m_level;
      readonly string m_pathname;
      readonly bool   m_times;
      readonly bool   m_trace;

      FullDebug(DebugLevel level, string pathname, bool times, bool trace)
      {
         this.m_level = level;
         this.m_pathname = pathname;
         this.m_times = times;
         this.m_trace = trace;
      }

      public void Dispose()
      {
         WriteLine(DebugLevel.Objects, "Debug.Dispose");
         StopLogging();
         m_sb = null;
      }
      public List<string> Warnings { get { return m_warnings; } }

      public void Initialize()
      {
         if (m_pathname != null) {
            try {
               // If the file already exists, a blank line is written after opening so that each
               // run's output is set apart from the last.
               var appending = File.Exists(m_pathname);
               m_stream = new StreamWriter(m_pathname, true);
               m_stream.AutoFlush = true;
               if (appending) m_stream.WriteLine();
            } catch (IOException ioe) {
               // A failure to open is stored in Warnings rather than thrown, so logging goes on to
               // Trace only.
               LogWarning(string.Format("Unable to open debug log '{0}' ({1})", m_pathname, ioe.Message));
            }
         }
         WriteLine("Debug logging started at " + DateTime.Now);
      }

      public void WriteLine(DebugLevel level, string line)
      {
         // A message passes when its level is at or below the configured one, so Disabled (0)
         // passes at any valid level and carries the start and stop lines.
         if (level > m_level) {
            return;
         }

         DateTime now = DateTime.Now;
         // m_lastMsg starts at construction time, so a "Date is now" line is written only once the
         // weekday differs from the last message's.
         if (now.DayOfWeek != m_lastMsg.DayOfWeek) {
            m_lastMsg = now;
            m_sb.Length = 0;
            m_sb.Append("Date is now " + now.ToShortDateString());
            SafeWriteLine(now, m_sb.ToString());
         }
                 
         m_sb.Length = 0;
         if (level != DebugLevel.Disabled) {
            // (int)level indexes m_levels, whose six tags match ValidateLevel's range 0 to 5; for
            // example, Sql gives "[sql] ".
            m_sb.Append(m_levels[(int)level]).Append(' ');
         }
         // Control characters are escaped so that every message stays on one line; a newline is
         // written as a backslash followed by n.
         m_sb.Append(line.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t"));
         SafeWriteLine(now, m_sb.ToString());
      }

      public string TracePrefix { get { return m_tracePrefix; } set { m_tracePrefix = value; } }

      public static void ValidateLevel(int level) {
         if (level < FirstLevel || level > LastLevel) {
            throw new ConfigException(string.Format("Invalid debug level ({0}), must be {1} to {2}", level, FirstLevel, LastLevel));
         }
      }

      void LogWarning(string msg) {
         m_warnings.Add(msg);
      }

      void StopLogging()
      {
         WriteLine("Debug logging stopped at " + DateTime.Now);
         if (m_stream != null) {
            m_stream.Close();
            m_stream.Dispose();
            m_stream = null;
         }
      }

      void WriteLine(string line) {
         WriteLine(DebugLevel.Disabled, line);
      }

      void SafeWriteLine(DateTime now, string line) {
         if (m_stream != null) {
            if (m_times) {
               m_stream.WriteLine(now.ToLongTimeString() + "  " + line);
            } else {
               m_stream.WriteLine(line);
            }
         }
         if (m_trace) {
            if (m_tracePrefix != null) { Trace.WriteLine(m_tracePrefix + ": " + line); } else { Trace.WriteLine(line); }
         }
      }
      const int FirstLevel = 0;
      const int LastLevel  = 5;

      readonly string[]        m_levels   = new string[] { "", "[info]", "[sql] ", "[obj] ", "[full]", "[mega]" };
      readonly List<string>    m_warnings = new List<string>();
      StringBuilder            m_sb       = new StringBuilder();

      DateTime                 m_lastMsg  = DateTime.Now;
      StreamWriter             m_stream;

      string                   m_tracePrefix;
   }
}
