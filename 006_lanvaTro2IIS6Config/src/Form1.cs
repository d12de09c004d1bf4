/*
 * Windows form that reads the install path and the web port from the registry and creates or
 * removes the IIS configuration through Configure. Each button runs its action and then refreshes
 * the controls through ExecSafe, which shows any exception in a message box so that it never
 * escapes a click handler. InitControls enables only the action that suits the current installed
 * state.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace lanvaTro2IIS6Config
{
    public partial class Form1 : Form
    {
        private readonly string    m_path   = "";
        /// <summary>
        /// Stays 80 when the Features value has no PORT entry.
        /// </summary>
        private readonly int       m_port   = 80;

        public Form1()
        {
            InitializeComponent();

            // Determine IIS configuration based on the installed version

            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\findIT S2");

            // The Wow6432Node key is tried first, then the native key; the key's default value
            // holds the install path.
            if (key == null)
            {
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\findIT S2");
            }

            m_path = key.GetValue(null).ToString();

            if (!Directory.Exists(m_path))
            {
                throw new Exception("Install path not found: " + m_path);
            }

            string features = key.GetValue("Features").ToString();

            int i = 0;

            // For Features "ADDR;PORT=8080;X", s becomes "8080"; without a following ";" the rest
            // of the string is taken.
            if ((i = features.IndexOf("PORT=", StringComparison.CurrentCultureIgnoreCase)) >= 0)
            {
                i += "PORT=".Length;

                int j = features.IndexOf(";", i);

                string s;
                if (j < 0)
                    s = features.Substring(i);
                else
                    s = features.Substring(i, j - i);

                // TryParse leaves 0 on failure, so "PORT=abc" or an empty "PORT=" falls back to
                // 80.
                int.TryParse(s, out m_port);

                if (m_port == 0)
                {
                    m_port = 80;
                }
            }

            // Initialize form controls; Configure checks the Windows version each time it is
            // created, so a refusal is shown here and the form still opens.

            ExecSafe(InitControls);
        }

        private void InstallButton_Click(object sender, EventArgs e)
        {
            ExecSafe(Install);
            // The controls are refreshed even when the action failed, so the buttons match
            // whatever state the action actually left.
            ExecSafe(InitControls);
        }

        private void UninstallButton_Click(object sender, EventArgs e)
        {
            ExecSafe(Uninstall);
            ExecSafe(InitControls);
        }

        private delegate void SafeFunc();

        private void ExecSafe(SafeFunc func)
        {
            try
            {
                func();
            }
            catch (Exception exc)
            {
                MessageBox.Show(string.Format("{0}\n\n{1}", exc.Message, exc.StackTrace), "lanvaTro2IIS6Config", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void InitControls()
        {
            bool installed = new Configure().Installed();

            InstallLabel.Enabled   = !installed;
            InstallButton.Enabled  = !installed;

            UninstallLabel.Enabled = installed;
            UninstallButton.Enabled = installed;
        }

        private void Install()
        {
            new Configure().Install(m_path, m_port, false);
        }

        private void Uninstall()
        {
            new Configure().Uninstall();
        }

    }
}
