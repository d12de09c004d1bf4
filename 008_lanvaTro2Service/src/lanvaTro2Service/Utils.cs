using System.Diagnostics;
using System.Configuration;

namespace lanvaTro2Service
{
    public class Utils
    {
        /// <summary>
        /// Encodes a string making it safe for inclusion in XML.  
        /// Eg describes speech marks as &quot;
        /// </summary>
        /// <param name="unescapedString">The string to escape</param>
        /// <returns>A safe XML version</returns>
        public static string EscapeString(string unescapedString)
        {
            // Decoding before encoding keeps already-escaped input from being escaped twice, so
            // "&amp;" stays "&amp;" and does not become "&amp;amp;".
            return System.Web.HttpUtility.HtmlEncode(System.Web.HttpUtility.HtmlDecode(unescapedString));
        }

        /// <summary>
        /// Converts an XML Escaped string back to normal
        /// </summary>
        /// <param name="escapedString">The escaped string</param>
        /// <returns>The normal string</returns>
        public static string UnescapeString(string escapedString)
        {
            return System.Web.HttpUtility.HtmlDecode(escapedString);
        }

        /// <summary>
        /// If the tracing is enabled, log this message, otherwise don't
        /// </summary>
        /// <param name="msg">The message to log</param>
        public static void DebugLog(string msg)
        {
            // Tracing stays off when the setting is absent or does not parse as a boolean, because
            // TryParse leaves the value false.
            bool traceEnabled = false;
            // The setting is read again on every call, so changing the config value takes effect
            // without restarting the code that logs.
            bool.TryParse(ConfigurationManager.AppSettings["TraceEnabled"], out traceEnabled);
            if (traceEnabled)
            {
                Trace.WriteLine(msg);
            }
        }
    }
}
