using System.Web;
using System.Diagnostics;
using System.Configuration;


namespace lanvaTro2Service
{
    public class Utils
    {
        /// <summary>
        /// HtmlEncode an unescaped string
        /// </summary>
        /// <param name="unescapedString"></param>
        /// <returns>An escaped string</returns>
        public static string EscapeString (string unescapedString)
        {

            // Decoding first keeps already-escaped input from being escaped twice, so "&amp;"
            // stays "&amp;" instead of becoming "&amp;amp;".
            return HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(unescapedString));

        }
        /// <summary>
        /// HTMLDecode and escaped string
        /// </summary>
        /// <param name="escapedString"></param>
        /// <returns>Unescaped string</returns>
        public static string UnescapeString (string escapedString)
        {
            return HttpUtility.HtmlDecode(escapedString);
        }

        /// <summary>
        /// Output to the Trace if the TraceEnabled setting is true on the config - the debug mode is checked here so we don't have to do TryParse all over the place
        /// </summary>
        /// <param name="msg">debug message</param>
        public static void DebugLog(string msg)
        {
            bool bResult = false;

            // A missing or unparsable setting leaves bResult false, so tracing is off unless the
            // value parses as true.
            bool.TryParse(ConfigurationManager.AppSettings["TraceEnabled"], out bResult);

            if (bResult == true)
                Trace.WriteLine(msg); 
        }
    }
}
