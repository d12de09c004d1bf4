using System;
using System.Configuration;
using System.Web;
using System.Diagnostics;

namespace lanvaTro2Service
{
    /// <summary>
    /// Various Utility functions
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Escapes a string so that it is HTML encoded.
        /// E.g. A Tick (') in a string becomes &#39
        /// </summary>
        /// <param name="unescapedString">The string to be escaped</param>
        /// <returns>The HTML encoded string</returns>
        public static string EscapeString(string unescapedString)
        {
            // Decoding first means input that is already encoded is not encoded a second time.
            // Example: "&#39;" decodes to a tick and is then re-encoded once, rather than becoming
            // "&amp;#39;".
            return HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(unescapedString));
        }

        /// <summary>
        /// Unescapes a string.  
        /// E.g. A string with a Tick (') in it is stored as &#39 (HTML encoded)
        /// with EscapeString but can be Unescaped using this function.
        /// </summary>
        /// <param name="escapedString">The HTML escaped string</param>
        /// <returns>The HTML un-escaped string</returns>
        public static string UnescapeString(string escapedString)
        {
            return HttpUtility.HtmlDecode(escapedString);
        }

        /// <summary>
        /// Is TraceEnabled in the Web Config?
        /// If so then write the message to the Trace log 
        /// as well.
        /// </summary>
        /// <param name="msg">Message to log</param>
        public static void DebugLog(string msg)
        {
            // The setting is read again on every call, so changing the config affects later calls.
            // A missing or unparsable value leaves tracing off.
            bool tracingEnabled
                = false; //Default is false

            // Read Trace setting from Web Config file 
			// i.e. "<configuration> <appSettings>" section.
            Boolean.TryParse(
                        ConfigurationManager.AppSettings["TraceEnabled"],
                        out tracingEnabled);

            // If we are tracing then write to Trace log.
            if (tracingEnabled)
            {
                // Writes to the trace listeners only; nothing is written to the event log here.
                Trace.WriteLine(msg);
            }
        }
    }
}
