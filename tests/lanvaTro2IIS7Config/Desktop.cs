/*
 * Gives WinForms code an X display and runs test actions on a dedicated STA thread whose WinForms
 * timer closes each Mono message box every 100 ms and records its text. A modal message box runs
 * its own message loop on that same thread, so the timer keeps ticking while the action waits on
 * the box, and the action resumes as if the user pressed a button. An exception from the action is
 * captured and rethrown on the caller's thread with its original stack. Main, Click and Enabled
 * reach non-public members by reflection, and the "Desktop" collection shares one instance across
 * the test classes that join it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests.IISConfig
{
    /// <summary>
    /// An X display for the WinForms programs (a private Xvfb when DISPLAY is unset), and a runner
    /// that closes each message box they show and hands back its text.
    /// </summary>
    public sealed class Desktop : IDisposable
    {
        private readonly Process m_xvfb;

        public Desktop()
        {
            // With a display already set nothing is started, m_xvfb stays null and Dispose has
            // nothing to kill.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                return;
            // Display number from the process id, 300 to 899: pid 1234 gives 300 + 1234 % 600 =
            // 334, so ":334".
            int n = 300 + Process.GetCurrentProcess().Id % 600;
            m_xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + n + " -nolisten tcp") { UseShellExecute = false });
            // Waits up to 100 × 100 ms = 10 s for Xvfb's socket file, then carries on either way.
            for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++)
                Thread.Sleep(100);
            // Set only after the wait, so WinForms in this process connects to the new server.
            Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
        }

        public List<string> Run(Action action)
        {
            List<string> texts = new List<string>();
            ExceptionDispatchInfo error = null;
            Thread thread = new Thread(() =>
            {
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    timer.Tick += (s, e) =>
                    {
                        // ToArray copies OpenForms first, because Close removes forms from that
                        // collection during the loop.
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            // Mono's message box keeps its text in this field.
                            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                            // Forms without this field, such as the program's own windows, are
                            // left open.
                            if (text != null)
                            {
                                texts.Add((string)text.GetValue(f));
                                f.Close();
                            }
                        }
                    };
                    timer.Start();
                    try { action(); }
                    catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                }
            });
            // WinForms needs a single-threaded apartment, and it can only be chosen before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // After Join no other thread touches texts, so the list is complete when returned.
            thread.Join();
            // On an exception the texts gathered so far are dropped and the exception surfaces
            // instead.
            error?.Throw();
            return texts;
        }

        /// <summary>Runs a program's Main with these arguments.</summary>
        public List<string> Main(Assembly program, params string[] args)
        {
            // Single throws unless exactly one type is named Program; its Main must be static and
            // non-public.
            MethodInfo main = program.GetTypes().Single(t => t.Name == "Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The args array is wrapped in object[] so it is passed as Main's one parameter;
            // exceptions from Main arrive wrapped in TargetInvocationException.
            return Run(() => main.Invoke(null, new object[] { args }));
        }

        public static void Click(Form form, string handler)
        {
            // Calls the handler as a click would, with the form as sender.
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
        }

        public static bool Enabled(Form form, string control)
        {
            // The control is found by the name of the form's private field, not by its Name
            // property.
            return ((Control)form.GetType().GetField(control, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Enabled;
        }

        public void Dispose()
        {
            if (m_xvfb != null)
            {
                m_xvfb.Kill();
                m_xvfb.WaitForExit();
            }
        }
    }

    /// <summary>
    /// xUnit creates one Desktop before the first test of the collection and disposes it after the
    /// last.
    /// </summary>
    [CollectionDefinition("Desktop")]
    public class DesktopCollection : ICollectionFixture<Desktop>
    {
    }
}
