/*
 * Tests the IIS7 configuration tool through the applicationHost.config it writes in the test's
 * base directory, read back with XPath after each step. Each test gets a fresh temp folder holding
 * website/<app> for the four applications and starts with no host file; Dispose removes both. The
 * tests drive Configure directly, then the form through Desktop.Click, then Main with command-line
 * arguments, checking pools, the site binding, applications, authentication per location, and that
 * uninstall or argument errors leave nothing installed.
 */
using System;
using System.IO;
using System.Xml;
using lanvaTro2IIS7Config;
using Microsoft.Win32;
using Xunit;

namespace Tests.IISConfig
{
    [Collection("Desktop")]
    public class IIS7ConfigTests : IDisposable
    {
        private static readonly string[] s_apps = { "lanvaTro2Site", "lanvaTro2Service", "USAddressingWebService", "valsaDex" };
        private readonly Desktop m_desktop;
        /// <summary>
        /// The "N" format gives a GUID without dashes, so each test instance gets its own folder.
        /// </summary>
        private readonly string m_path = Path.Combine(Path.GetTempPath(), "iis7-" + Guid.NewGuid().ToString("N"));
        private readonly string m_host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applicationHost.config");

        public IIS7ConfigTests(Desktop desktop)
        {
            m_desktop = desktop;
            foreach (string app in s_apps)
                Directory.CreateDirectory(Path.Combine(m_path, "website", app));
            // Starts every test without a host file so Installed begins false; File.Delete does
            // nothing if the file is absent.
            File.Delete(m_host);
        }

        public void Dispose()
        {
            Directory.Delete(m_path, true);
            File.Delete(m_host);
        }

        private XmlDocument Host()
        {
            XmlDocument doc = new XmlDocument();
            // Reloaded on every call so each assert sees the file as it stands now; throws if the
            // file does not exist.
            doc.Load(m_host);
            return doc;
        }

        private string Value(string xpath)
        {
            XmlNode node = Host().SelectSingleNode(xpath);
            // Null when the XPath matches nothing, so the assert reports the missing value instead
            // of throwing.
            return node == null ? null : node.Value;
        }

        private static string Auth(string app, string kind)
        {
            // Auth("valsaDex", "windows") selects the enabled attribute of windowsAuthentication
            // under the location "findIT S2/valsaDex".
            return "/configuration/location[@path='findIT S2/" + app + "']/system.webServer/security/authentication/" + kind + "Authentication/@enabled";
        }

        [Fact]
        public void Install_then_uninstall_sets_up_pools_site_applications_and_settings_then_removes_them()
        {
            Configure config = new Configure();
            Assert.False(config.Installed());

            // With the third argument false the main pool stays 64-bit while the Addressing pool
            // is still 32-bit; the fourth, true here, gives the Dynamics authentication checked
            // below.
            config.Install(m_path, 8081, false, true);

            Assert.True(config.Installed());
            Assert.Equal("false", Value("//applicationPools/add[@name='findIT S2']/@enable32BitAppOnWin64"));
            Assert.Equal("true", Value("//applicationPools/add[@name='findIT S2 Addressing']/@enable32BitAppOnWin64"));
            // IIS binding format is address:port:host, so "*:8081:" means all addresses, port
            // 8081, no host name.
            Assert.Equal("*:8081:", Value("//site[@name='findIT S2']/bindings/binding/@bindingInformation"));
            Assert.Equal(Path.Combine(m_path, "website"), Value("//site/application[@path='/']/virtualDirectory/@physicalPath"));
            Assert.Equal("findIT S2", Value("//site/application[@path='/lanvaTro2Service']/@applicationPool"));
            Assert.Equal("findIT S2 Addressing", Value("//site/application[@path='/valsaDex']/@applicationPool"));
            // A Dynamics install turns on Windows authentication for the site and the service only.
            Assert.Equal("true", Value(Auth("lanvaTro2Site", "windows")));
            Assert.Equal("false", Value(Auth("lanvaTro2Service", "anonymous")));
            Assert.Equal("true", Value(Auth("USAddressingWebService", "anonymous")));
            Assert.Equal("false", Value(Auth("valsaDex", "windows")));
            Assert.Equal("Service1.asmx", Value("/configuration/location[@path='findIT S2']/system.webServer/defaultDocument/files/add/@value"));

            config.Uninstall();

            Assert.False(config.Installed());
            // The union matches pools, sites and location blocks; an empty result means uninstall
            // left none of them in the file.
            Assert.Empty(Host().SelectNodes("//applicationPools/add | //site | /configuration/location"));
        }

        [Fact]
        public void Install_skips_missing_folders_and_a_second_install_keeps_the_site()
        {
            // With this folder gone the site gets 4 applications: the root plus the three
            // remaining folders.
            Directory.Delete(Path.Combine(m_path, "website", "USAddressingWebService"));
            Configure config = new Configure();

            config.Install(m_path, 8081, false, false);
            // Different port and 32-bit flag; the asserts below show the first install's port 8081
            // and pool setting are kept.
            config.Install(m_path, 9090, true, false);

            XmlDocument host = Host();
            Assert.Equal(4, host.SelectNodes("//site/application").Count);
            Assert.Null(host.SelectSingleNode("//site/application[@path='/USAddressingWebService']"));
            // Without the Dynamics flag the site keeps anonymous authentication.
            Assert.Equal("true", Value(Auth("lanvaTro2Site", "anonymous")));
            Assert.Equal("*:8081:", Value("//site/bindings/binding/@bindingInformation"));
            Assert.Equal("false", Value("//applicationPools/add[@name='findIT S2']/@enable32BitAppOnWin64"));
            // The default document is added once even though Install ran twice.
            Assert.Equal(1, host.SelectNodes("//defaultDocument/files/add").Count);
        }

        [Fact]
        public void Form_installs_on_the_registry_folder_and_port_then_uninstalls()
        {
            // The form reads the install folder from the default value and the port from Features;
            // ADDR is the feature that selects 32-bit mode, as asserted below.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\findIT S2"))
            {
                key.SetValue(null, m_path);
                key.SetValue("Features", "ADDR;PORT=8123");
            }
            try
            {
                // Empty means the whole form run showed no message box; the asserts inside run on
                // the STA thread and their failures are rethrown by Run.
                Assert.Empty(m_desktop.Run(() =>
                {
                    using (Form1 form = new Form1())
                    {
                        // Before installing only the install button is enabled; the two swap after
                        // each click.
                        Assert.True(Desktop.Enabled(form, "InstallButton"));
                        Assert.False(Desktop.Enabled(form, "UninstallButton"));

                        Desktop.Click(form, "InstallButton_Click");
                        Assert.False(Desktop.Enabled(form, "InstallButton"));
                        Assert.True(Desktop.Enabled(form, "UninstallButton"));
                        Assert.Equal("*:8123:", Value("//site/bindings/binding/@bindingInformation"));
                        // ADDR runs the main pool in 32-bit mode.
                        Assert.Equal("true", Value("//applicationPools/add[@name='findIT S2']/@enable32BitAppOnWin64"));

                        Desktop.Click(form, "UninstallButton_Click");
                        Assert.True(Desktop.Enabled(form, "InstallButton"));
                        Assert.False(new Configure().Installed());
                    }
                }));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\findIT S2");
            }
        }

        [Fact]
        public void Command_line_installs_and_uninstalls_only_with_no_extra_arguments()
        {
            // The verb is accepted in capitals; x86 and /Dynamics set the 32-bit pool and Windows
            // authentication checked next.
            Assert.Empty(m_desktop.Main(typeof(Configure).Assembly, "/INSTALL", m_path, "8124", "x86", "/Dynamics"));
            Assert.Equal("true", Value("//applicationPools/add[@name='findIT S2']/@enable32BitAppOnWin64"));
            Assert.Equal("true", Value(Auth("lanvaTro2Site", "windows")));

            // An extra argument after /uninstall gives the usage text and leaves the install in
            // place.
            Assert.StartsWith("Usage:", Assert.Single(m_desktop.Main(typeof(Configure).Assembly, "/uninstall", "now")));
            Assert.True(new Configure().Installed());

            Assert.Empty(m_desktop.Main(typeof(Configure).Assembly, "/uninstall"));
            Assert.False(new Configure().Installed());
        }

        [Theory]
        [InlineData("/install|PATH|0|x64", "Invalid port: 0")]
        [InlineData("/install|PATH|http|x64", "Usage:")]
        [InlineData("/install|PATH|80|X64", "Usage:")]
        [InlineData("/install|PATH|80|x64|/web", "Usage:")]
        [InlineData("/install|PATH|80", "Usage:")]
        [InlineData("/setup", "Invalid argument: /setup")]
        public void Command_line_argument_errors_show_a_message_and_install_nothing(string args, string message)
        {
            // PATH is replaced by the test folder so the cases reach the port and platform checks;
            // "X64" in capitals is rejected although "/INSTALL" is accepted.
            string[] argv = args.Replace("PATH", m_path).Split('|');

            Assert.StartsWith(message, Assert.Single(m_desktop.Main(typeof(Configure).Assembly, argv)));
            Assert.False(new Configure().Installed());
        }
    }
}
