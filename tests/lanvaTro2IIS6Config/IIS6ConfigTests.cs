/*
 * Tests the IIS6 configuration tool's form and command line under Mono, where its Windows version
 * check refuses to run, so the tests assert on the message-box texts collected by the shared
 * Desktop fixture. The form test writes a registry key with a folder and a port feature, clicks
 * install on the STA thread and deletes the key afterwards. The theory passes argument lists to
 * the program's Main and expects exactly one message for each.
 */
using System;
using System.IO;
using lanvaTro2IIS6Config;
using Microsoft.Win32;
using Xunit;

namespace Tests.IISConfig
{
    [Collection("Desktop")]
    public class IIS6ConfigTests
    {
        /// <summary>
        /// Prefix of the text the version check shows when it refuses.
        /// </summary>
        private const string c_refused = "This can only be executed on Windows 2000/XP/2003 machines";
        private readonly Desktop m_desktop;

        public IIS6ConfigTests(Desktop desktop)
        {
            m_desktop = desktop;
        }

        [Fact]
        public void Form_opens_and_its_install_ends_in_the_version_check()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\findIT S2"))
            {
                // A null name sets the key's default value, here the temp folder; Features carries
                // the port.
                key.SetValue(null, Path.GetTempPath());
                key.SetValue("Features", "PORT=8125");
            }
            try
            {
                string[] texts = m_desktop.Run(() =>
                {
                    using (Form1 form = new Form1())
                        Desktop.Click(form, "InstallButton_Click");
                }).ToArray();

                // Under Mono the version check refuses: once when the form checks the state, then
                // for the install and the check after it.
                Assert.Equal(3, texts.Length);
                Assert.All(texts, t => Assert.StartsWith(c_refused, t));
            }
            finally
            {
                // Runs even when an assert fails, so the shared HKLM key does not leak into other
                // tests' registry state.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\findIT S2");
            }
        }

        [Theory]
        [InlineData("/install|/tmp|0", "Invalid port: 0")]
        [InlineData("/install|/tmp|http", "Usage:")]
        [InlineData("/install|/tmp|", c_refused)]
        [InlineData("/install|/tmp|80|/web", "Usage:")]
        [InlineData("/install|/tmp", "Usage:")]
        [InlineData("/uninstall|now", "Usage:")]
        [InlineData("/setup", "Invalid argument: /setup")]
        public void Command_line_checks_its_arguments_before_it_configures(string args, string message)
        {
            // Each row packs the arguments into one string split on '|': "/install|/tmp|" gives
            // three arguments with an empty port, which passes the argument checks and reaches the
            // version check.
            Assert.StartsWith(message, Assert.Single(m_desktop.Main(typeof(Configure).Assembly, args.Split('|'))));
        }
    }
}
