using System.Web;
using System.Configuration;
using System.Diagnostics;

namespace lanvaTro2Service
{
    public class Utils
    {
        /// <summary>
        /// HTML-encodes a string, decoding it first so it is not encoded twice.
        /// </summary>
        /// <param name="unescapedString">string to escape </param>
        /// <returns></returns>
        public static string EscapeString(string unescapedString)
        {
            // Decoding first keeps an already-encoded "&amp;" from becoming "&amp;amp;"; the
            // trade-off is that literal entity text in plain input is also collapsed.
            unescapedString = HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(unescapedString));
            return unescapedString;
        }

        public static string UnescapeString(string escapedString)
        {
            escapedString = HttpUtility.HtmlDecode(escapedString);
            return escapedString;
        }

        public static void DebugLog(string msg)
        {
            bool traceOn = false;
            // A missing or unparsable TraceEnabled setting leaves traceOn false, so tracing is off
            // unless the setting is exactly parseable as true.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["TraceEnabled"], out traceOn);

            if (traceOn)
            {
                System.Diagnostics.Trace.WriteLine(msg);
            }
        }
    }
}
