/*
 * Reads the application's install path, port and a 32-bit flag from the registry, then uses one
 * Configure instance to create or remove the IIS setup. The constructor fills the readonly fields
 * once. Each button click runs its action and then refreshes which controls are enabled. Both
 * steps go through ExecSafe, so a failure shows a message box instead of escaping.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Security;

namespace lanvaTro2IIS7Config
{
    public partial class Form1 : Form
    {
        private readonly Configure m_config = new Configure();
        private readonly string    m_path   = "";
        private readonly int       m_port   = 80;
        private readonly bool      m_b32    = true;

        public Form1()
        {
            InitializeComponent();

            // Determine IIS configuration based on installed findIT S2 version
            
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\findIT S2");

            if (key == null)
            {
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\findIT S2");
            }
            else
            {
                // A key found under Wow6432Node clears m_b32; a key found only in the native view
                // keeps the default of true.
                m_b32 = false;
            }

            // If neither key exists, this throws out of the constructor, which
            // ExecSafe does not cover.
            if (key == null)
            {
                throw new Exception("findIT S2 registry key not found");
            }

            m_path = key.GetValue(null).ToString();

            if (!Directory.Exists(m_path))
            {
                throw new Exception("findIT S2 path not found: " + m_path);
            }

            string features = key.GetValue("Features").ToString();

            // "ADDR" anywhere in Features sets m_b32 back to true, whichever registry view held
            // the key.
            if (features.Contains("ADDR"))
            {
                m_b32 = true;
            }

            int i = 0;

            // The match ignores case. For example, with Features "ADDR;PORT=8080;X", i lands just
            // after "PORT=", j finds the next ';', and s becomes "8080"; if no ';' follows, the
            // rest of the string is used.
            if ((i = features.IndexOf("PORT=", StringComparison.CurrentCultureIgnoreCase)) >= 0)
            {
                i += "PORT=".Length;

                int j = features.IndexOf(";", i);

                string s;
                if (j < 0)
                    s = features.Substring(i);
                else
                    s = features.Substring(i, j - i);

                // If s does not parse, TryParse sets m_port to 0, which the next check turns back
                // into 80.
                int.TryParse(s, out m_port);

                if (m_port == 0)
                {
                    m_port = 80;
                }
            }

            // Initialize form controls

            ExecSafe(InitControls);
        }

        private void InstallButton_Click(object sender, EventArgs e)
        {
            ExecSafe(Install);
            ExecSafe(InitControls);
        }

        private void UninstallButton_Click(object sender, EventArgs e)
        {
            ExecSafe(Uninstall);
            ExecSafe(InitControls);
        }

        private delegate void SafeFunc();

        /// <summary>
        /// Catches any exception and shows its message and stack trace, so InitControls still runs
        /// after a failed Install or Uninstall.
        /// </summary>
        private void ExecSafe(SafeFunc func)
        {
            try
            {
                func();
            }
            catch (Exception exc)
            {
                MessageBox.Show(string.Format("{0}\n\n{1}", exc.Message, exc.StackTrace), "lanvaTro2IIS7Config", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Enables only one label-and-button pair, depending on whether Configure reports the setup
        /// as installed.
        /// </summary>
        private void InitControls()
        {
            bool installed = m_config.Installed();

            InstallLabel.Enabled   = !installed;
            InstallButton.Enabled  = !installed;

            UninstallLabel.Enabled = installed;
            UninstallButton.Enabled = installed;
        }

        private void Install()
        {
            m_config.Install(m_path, m_port, m_b32, false);
        }

        private void Uninstall()
        {
            m_config.Uninstall();
        }

    }
}
