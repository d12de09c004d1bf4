/*
 * Reads the command line and either starts the Form1 GUI, shows usage, or runs Configure's Install
 * or Uninstall against the local IIS server. For /install, the port and bitness are checked before
 * Configure is created, and the optional /dynamics flag turns on Windows authentication. Bad
 * arguments raise ArgumentException, which is shown as a plain error box. Any other exception,
 * including the OS-version check in Configure's constructor, is shown together with its stack
 * trace.
 */
namespace lanvaTro2IIS7Config
{
	using System;
	using System.Windows.Forms;
	
	internal static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			try
			{
                // With no arguments, the GUI runs and Main returns before any argument is read.
                if (args.Length == 0)
                {
                    // Start the GUI.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                    return;
                }

                // Only the switch in args[0] and the optional /dynamics are lowercased, so
                // "/INSTALL" works, but args[3] is matched exactly and "X64" is rejected.
                switch (args[0].ToLower())
                {
                    case "/?":
                        MessageBox.Show("Usage:\n\nlanvaTro2IIS7Config\nlanvaTro2IIS7Config /install <path> <port> 32|64 [/dynamics]\nlanvaTro2IIS7Config /uninstall", "lanvaTro2IIS7Config", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        break;
                    case "/install":
                        // Path, port and bitness are all required. For example, "/install C:\App
                        // 8080 64 /dynamics" has Length 5, and any arguments after index 4 are
                        // ignored.
                        if (args.Length >= 4)
                        {
                            string path = args[1];
                            int port;
                            // A port that is not a number throws the usage text as an
                            // ArgumentException instead of showing the usage box.
                            if (!int.TryParse(args[2], out port))
                            {
                                throw new ArgumentException("Usage:\n\nlanvaTro2IIS7Config\nlanvaTro2IIS7Config /install <path> <port> 32|64 [/dynamics]\nlanvaTro2IIS7Config /uninstall");
                            }
                            // Values such as "0" or "70000" parse as numbers but are rejected here
                            // as outside the TCP port range.
                            if ((port < 1) || (port > 65535))
                            {
                                throw new ArgumentException("Invalid port: " + args[2]);
                            }
                            bool b32;
                            // "32"/"x86" and "64"/"x64" are accepted here. "32" or "x86" selects 32-bit mode
                            // for the main pool.
                            switch (args[3])
                            {
                                case "32":
                                case "x86":
                                    b32 = true;
                                    break;
                                case "64":
                                case "x64":
                                    b32 = false;
                                    break;
                                default:
                                    throw new ArgumentException("Usage:\n\nlanvaTro2IIS7Config\nlanvaTro2IIS7Config /install <path> <port> 32|64 [/dynamics]\nlanvaTro2IIS7Config /uninstall");
                            }
                            bool isDynamics = false;
                            if (args.Length > 4)
                            {
                                // Any fifth argument other than /dynamics shows the usage box and
                                // returns without installing anything.
                                if (args[4].ToLower() == "/dynamics")
                                {
                                    isDynamics = true;
                                }
                                else
                                {
                                    MessageBox.Show("Usage:\n\nlanvaTro2IIS7Config\nlanvaTro2IIS7Config /install <path> <port> 32|64 [/dynamics]\nlanvaTro2IIS7Config /uninstall", "lanvaTro2IIS7Config", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    return;
                                }
                            }
                            // Configure's constructor throws a plain Exception when the OS major
                            // version is below 6, and that lands in the second catch.
                            new Configure().Install(path, port, b32, isDynamics);
                        }
                        else
                        {
                            MessageBox.Show("Usage:\n\nlanvaTro2IIS7Config\nlanvaTro2IIS7Config /install <path> <port> 32|64 [/dynamics]\nlanvaTro2IIS7Config /uninstall", "lanvaTro2IIS7Config", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                        break;
                    case "/uninstall":
                        // Uninstall takes no further arguments, so any extra argument shows usage
                        // and leaves IIS unchanged.
                        if (args.Length == 1)
                        {
                            new Configure().Uninstall();
                        }
                        else
                        {
                            MessageBox.Show("Usage:\n\nlanvaTro2IIS7Config\nlanvaTro2IIS7Config /install <path> <port> 32|64 [/dynamics]\nlanvaTro2IIS7Config /uninstall", "lanvaTro2IIS7Config", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                        break;
                    default:
                        // An unknown switch becomes an error box instead of the usage box.
                        throw new ArgumentException("Invalid argument: " + args[0]);
                }
			}
			catch (ArgumentException ex)
			{
				// The message here is the usage text, an "Invalid port" message or an "Invalid
				// argument" message.
				MessageBox.Show(ex.Message, "lanvaTro2IIS7Config", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (Exception ex)
			{
                // unexpected error
                MessageBox.Show(string.Format("{0}\n\n{1}", ex.Message, ex.StackTrace), "lanvaTro2IIS7Config", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
