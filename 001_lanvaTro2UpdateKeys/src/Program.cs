/*
 * Starts the key-update loop, which blocks until another instance asks it to stop, or, with /stop,
 * signals a running instance and waits for it to finish. Returns 0 on success and 1 on any
 * exception, whose message chain is shown unless /quiet was seen.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace lanvaTro2UpdateKeys
{
    public class Program
    {
        private static int Main(string[] args)
        {
            bool bQuiet = false;

            try
            {
                foreach (string sArg in args)
                {
                    // Arguments are handled in order, so /quiet only hides errors from /stop when
                    // it comes before it; any unknown argument ends with exit code 1.
                    switch (sArg.ToLower())
                    {
                        case "/quiet":
                            bQuiet = true;
                            break;

                        case "/stop":
                            UpdateKeys.Stop();
                            return 0;

                        default:
                            throw new ArgumentException("Invalid argument: " + sArg);
                    }
                }

                new UpdateKeys().Run();
            }
            catch (Exception e)
            {
                if (!bQuiet)
                {
                    StringBuilder errorBuilder = new StringBuilder();
                    errorBuilder.AppendLine(e.Message);
                    while (e.InnerException != null)
                    {
                        // Each inner message is added after a blank line, outermost first.
                        errorBuilder.AppendLine().AppendLine(e.InnerException.Message);
                        e = e.InnerException;
                    }
                    string errorString = errorBuilder.ToString();

                    MessageBox.Show(errorString, "lanvaTro2UpdateKeys", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                }
                return 1;
            }

            return 0;
        }
    }
}
