#define TRACE
using System;
using System.Diagnostics;
using System.Configuration;
using System.Web;

namespace lanvaTro2Service
{
    public class Utils
    {
        public static string EscapeString(string unescapedString)
        {
            // Decoding first keeps already-encoded text from being encoded twice, so "&amp;" stays
            // "&amp;" instead of becoming "&amp;amp;"; a literal "&lt;" typed by a user also ends
            // up as "<".
            return HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(unescapedString));
        }

        public static string UnescapeString(string escapedString)
        {
            return HttpUtility.HtmlDecode(escapedString);
        }

        public static void DebugLog(string msg)
        {
            bool enabled = false;
            // A missing or unparsable "TraceEnabled" value leaves enabled false, so tracing stays
            // off.
            Boolean.TryParse(ConfigurationManager.AppSettings["TraceEnabled"], out enabled);

            if(enabled)
            {
                System.Diagnostics.Trace.WriteLine(msg);
            }
        }
    }
}
