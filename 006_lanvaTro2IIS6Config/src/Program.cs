/*
 * Entry point that either opens the Windows Forms window or runs a command line. With no arguments
 * it runs Form1. "/install <path> <port> [/dynamics]" and "/uninstall" construct Configure and
 * call Install or Uninstall directly. Switches are matched case-insensitively and usage problems
 * are shown in message boxes. ArgumentException messages are shown alone; any other exception is
 * shown with its stack trace.
 */
using System;
using System.Windows.Forms;

namespace lanvaTro2IIS6Config
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Figure out what we were asked to do
                if (args.Length == 0)
                {
                    // run gui
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Application.Run blocks until the form closes, after which Main returns.
                    Application.Run(new Form1());
                }
                else
                {
                    // figure out what the action is
                    switch (args[0].ToLower())
                    {
                        // Shows usage and exits without touching IIS.
                        case "/?":
                            MessageBox.Show(
                                "Usage:\n\n" +
                                "lanvaTro2IIS6Config\n" +
                                "lanvaTro2IIS6Config /install <path> <port> [/dynamics]\n" +
                                "lanvaTro2IIS6Config /uninstall",
                                "lanvaTro2IIS6Config", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            break;
                        case "/install":
                            // Path and port are both required and the switch after them is
                            // optional. Arguments beyond the fourth are ignored.
                            if (args.Length >= 3)
                            {
                                // parse path
                                string path = args[1];
                                // parse port
                                int port;
                                // Ports outside 1..65535 raise an ArgumentException, which is
                                // shown as a plain error. For example, "8080" passes, while "0"
                                // and "70000" fail.
                                if (int.TryParse(args[2], out port))
                                {
                                    if (!(1 <= port && port <= 65535))
                                        throw new ArgumentException("Invalid port: " + args[2]);
                                }
                                else
                                {
                                    // An empty port argument (passed as "") falls back to 80. Any
                                    // other non-numeric text, such as "http", raises the usage
                                    // text as an error.
                                    if (string.IsNullOrEmpty(args[2]))
                                        port = 80;
                                    else
                                        throw new ArgumentException(
                                            "Usage:\n\n" +
                                            "lanvaTro2IIS6Config\n" +
                                            "lanvaTro2IIS6Config /install <path> <port> [/dynamics]\n" +
                                            "lanvaTro2IIS6Config /uninstall");
                                }
                                // dynamics:
                                bool isDynamicsInstall = false;
                                if (args.Length > 3)
                                {
                                    // Only "/dynamics" is accepted as the fourth argument.
                                    // Anything else shows usage and returns before Configure is
                                    // constructed.
                                    if (args[3].ToLower() == "/dynamics")
                                        isDynamicsInstall = true;
                                    else
                                    {
                                        MessageBox.Show(
                                        "Usage:\n\n" +
                                        "lanvaTro2IIS6Config\n" +
                                        "lanvaTro2IIS6Config /install <path> <port> [/dynamics]\n" +
                                        "lanvaTro2IIS6Config /uninstall",
                                        "lanvaTro2IIS6Config", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        return;
                                    }
                                }

                                // Do the work
                                Configure config = new Configure();
                                // isDynamicsInstall turns on Windows authentication for the public
                                // and service directories.
                                config.Install(path, port, isDynamicsInstall);
                            }
                            else
                                MessageBox.Show(
                                    "Usage:\n\n" +
                                    "lanvaTro2IIS6Config\n" +
                                    "lanvaTro2IIS6Config /install <path> <port> [/dynamics]\n" +
                                    "lanvaTro2IIS6Config /uninstall",
                                    "lanvaTro2IIS6Config", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            break;
                        case "/uninstall":
                            // Uninstall takes no further arguments; any extra ones show usage
                            // instead.
                            if (args.Length == 1)
                            {
                                // Do the work
                                Configure config = new Configure();
                                config.Uninstall();
                            }
                            else
                                MessageBox.Show(
                                    "Usage:\n\n" +
                                    "lanvaTro2IIS6Config\n" +
                                    "lanvaTro2IIS6Config /install <path> <port> [/dynamics]\n" +
                                    "lanvaTro2IIS6Config /uninstall",
                                    "lanvaTro2IIS6Config", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            break;
                        default:
                            // Unknown switches go to the ArgumentException handler below.
                            throw new ArgumentException("Invalid argument: " + args[0]);
                    }
                }
            }
            catch (ArgumentException e)
            {
                MessageBox.Show(e.Message, "lanvaTro2IIS6Config", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception e)
            {
                // Other exceptions, including the OS check in the Configure constructor, are shown
                // with the stack trace as well.
                MessageBox.Show(string.Format("{0}\n\n{1}", e.Message, e.StackTrace), "lanvaTro2IIS6Config", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
