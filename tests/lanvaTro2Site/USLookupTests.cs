/*
 * Each test instance starts an HttpListener on a free loopback port, points the page's web
 * reference setting at it and puts the old URL back on Dispose. A background Serve loop records
 * the called SOAP operation and its parameters in m_request, as "Operation:name=value;…", and
 * answers with m_reply wrapped as that operation's result. Tests set m_reply, call the page's
 * private lookups or its public static methods, then compare the returned string and, where it
 * matters, the recorded request.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using lanvaTro2Site;
using Xunit;

namespace Tests.lanvaTro2Site
{
    /// <summary>
    /// The page's US lookups through its web reference: the US addressing service is played by a
    /// listener on 127.0.0.1 answering each SOAP call with the reply (XML content) the test sets.
    /// </summary>
    public class USLookupTests : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly object m_settings;
        private readonly string m_oldUrl;
        private string m_reply;
        private string m_request;

        public USLookupTests()
        {
            // Port 0 lets the system choose a free port; the probe is stopped so the HttpListener
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            m_listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();

            // The web reference takes its URL from the application settings, as in Web.config.
            Type settings = typeof(Default).Assembly.GetType("lanvaTro2Site.Properties.Settings");
            // Settings.Default is one object for the whole process, so the changed URL stays in
            // effect for later tests until Dispose restores it.
            m_settings = settings.GetProperty("Default").GetValue(null);
            PropertyInfo item = settings.GetProperty("Item", new Type[] { typeof(string) });
            m_oldUrl = (string)item.GetValue(m_settings, new object[] { "lanvaTro2Site_USAddressingWebService_Service1" });
            item.SetValue(m_settings, string.Format("http://127.0.0.1:{0}/Service1.asmx", port), new object[] { "lanvaTro2Site_USAddressingWebService_Service1" });
        }

        public void Dispose()
        {
            m_settings.GetType().GetProperty("Item", new Type[] { typeof(string) }).SetValue(m_settings, m_oldUrl, new object[] { "lanvaTro2Site_USAddressingWebService_Service1" });
            m_listener.Close();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is stopped or closed, which ends the thread.
                try { context = m_listener.GetContext(); } catch { return; }
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                // Takes the envelope's first child as the Body and its first child as the
                // operation element, such as GetCityState.
                XmlElement call = (XmlElement)request.DocumentElement.FirstChild.FirstChild;
                StringBuilder fields = new StringBuilder(call.LocalName + ":");
                // Parameters in document order, e.g. "GetCityState:zipCode=62701;key=123;".
                foreach (XmlNode field in call.ChildNodes) fields.AppendFormat("{0}={1};", field.LocalName, field.InnerText);
                m_request = fields.ToString();
                byte[] body = Encoding.UTF8.GetBytes(string.Format(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><{0}Response xmlns=\"http://tempuri.org/\"><{0}Result>{1}</{0}Result></{0}Response></soap:Body></soap:Envelope>",
                    call.LocalName, m_reply));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static string CallPage(string method, params object[] args)
        {
            // A new page per call, so no state carries over between calls.
            return (string)typeof(Default).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Default(), args);
        }

        [Theory]
        [InlineData("Springfield$IL", "Town:Springfield;Region:IL")]
        [InlineData("Multiple$IL", "Town:;Region:IL")]
        [InlineData("None Found", "Town:;Region:")]
        public void CityStateReplyBecomesTownAndRegion(string reply, string expected)
        {
            m_reply = reply;

            Assert.Equal(expected, CallPage("LookupCityState", "62701", "123"));
            Assert.Equal("GetCityState:zipCode=62701;key=123;", m_request);
        }

        [Fact]
        public void DPVReplyFillsOnlyWhatWasLeftBlank()
        {
            m_reply = "62701-1234$Y$Springfield$IL$100 Main St$";

            // Town and zip were given and region left blank, so of the reply's postcode, town and
            // state only the region IL is filled.
            Assert.Equal("Postcode:;Town:;Region:IL", CallPage("LookUpAddress", "62701", "100 main st", "Springfield", ""));
            Assert.StartsWith("GetDPV:", m_request);
        }

        [Fact]
        public void DPVReplyWithoutCityAndStateFillsNothing()
        {
            // The reply stops after the zip and flag, so there are no city and state values to
            // fill.
            m_reply = "62701$Y$";

            Assert.Equal("Postcode:;Town:;Region:", CallPage("LookUpAddress", "62701", "100 main st", "", ""));
        }

        [Fact]
        public void NoLookupWithoutZipOrCityAndState()
        {
            m_request = null;

            // No zip, and city without state, so no call is made and the result is empty.
            Assert.Equal("", CallPage("LookUpAddress", "", "100 main st", "Springfield", ""));
            Assert.Null(m_request);
        }

        [Fact]
        public void ConfirmAddressPageMethodPassesTheApartmentAsSecondPremise()
        {
            m_reply = "Y$62701-1234$Confirmed$100 Main St$Springfield$IL$";

            // The reply is returned unchanged; the apartment goes to the service as secondpremise.
            Assert.Equal(m_reply, Default.ConfirmAddress("62701", "100 main st", "Apt 4", "Springfield", "IL"));
            Assert.Equal("ConfirmAddress:zipcode=62701;address1=100 main st;secondpremise=Apt 4;city=Springfield;state=IL;", m_request);
        }

        [Fact]
        public void UnreachableServiceGivesTheErrorText()
        {
            // After Stop the Serve loop ends and the call gets no answer, so GetDPV returns its
            // fixed error text instead of throwing.
            m_listener.Stop();

            Assert.Equal("The addressing Service is not available or returning an error", Default.GetDPV("62701", "100 main st", "", ""));
        }
    }
}
