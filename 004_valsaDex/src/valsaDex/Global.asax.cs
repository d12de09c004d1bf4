using System;
using System.Timers;
using System.Web.Configuration;
using lanvaTro2Service;
using valsaDex.Logging;

namespace valsaDex
{
    /// <summary>
    /// Global class for the entire domain, mainly used to house the log archiving timer.
    /// </summary>
    public class Global : System.Web.HttpApplication
    {
        //Timer instance for intervals
        private static Timer s_timer;

        /// <summary>
        /// Start up event, starts off the log archive timer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_Start(Object sender, EventArgs e)
        {
            //Fire the timer every minute
            s_timer = new Timer(1000 * 60);
            // The timer raises Elapsed on a thread-pool thread, so the handler runs outside any
            // HTTP request and may overlap a slow earlier run.
            s_timer.Elapsed += new ElapsedEventHandler(s_timer_Elapsed);
            s_timer.Start();
        }

        /// <summary>
        /// End event, we need to process any outstanding items in the queue as we shut down so they aren't lost.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_End(object sender, EventArgs e)
        {
            try
            {
                //Process any items left in the queue and archive out.
                LogManager mgr = LogManager.Instance;
                // The queue is flushed only when logging is enabled, so queued items are written
                // out before the application stops.
                if (mgr.IsEnabled)
                    mgr.ProcessQueue();
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown because shutdown has no caller to report
                // them to.
                ErrorLog errorLog = new ErrorLog();
                errorLog.LogError("Unable to process addressing service usage log queue on Application_End event", ex, ErrorLog.ErrorType.Error);
                System.Diagnostics.Trace.WriteLine(string.Format("Unable to process addressing service usage log queue on Application_End event - {0}", ex.Message));
            }
        }

        /// <summary>
        /// Process timer for timeout of queue to be archived
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void s_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogManager mgr = LogManager.Instance;
            if (mgr.IsEnabled)
            {
                System.Diagnostics.Trace.WriteLine("Log Archive Timer Elapse - Running Archive");
                // Runs every minute while logging is enabled; the archive itself is done by
                // LogManager.
                mgr.RunArchiveLog();
            }
            else
                System.Diagnostics.Trace.WriteLine("Log Archive Timer Elapse - Logging Disabled");
        }
    }
}
