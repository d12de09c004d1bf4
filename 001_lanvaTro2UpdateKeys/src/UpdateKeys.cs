/*
 * Runs a timer that periodically asks a web service to perform pending key updates, and
 * coordinates start and stop between processes through three named mutexes. Run claims the running
 * mutex so a second instance fails, owns the stopped mutex, and polls the stop mutex until another
 * process keeps it. Stop, run from a separate process, takes the stop mutex and then blocks on the
 * stopped mutex, which Run releases only after its timer has stopped. Failed timer calls are
 * logged rather than ending the loop.
 */
using System;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Timers;
using System.Configuration;
using lanvaTro2UpdateKeys.lanvaTro2ServWebRef;
using lanvaTro2Service;
using static lanvaTro2Service.Configuration;

namespace lanvaTro2UpdateKeys
{
    class UpdateKeys
    {
        /// <summary>
        /// The Global\ prefix puts these names in the machine-wide kernel namespace, so a /stop
        /// from another session finds them.
        /// </summary>
        private static readonly string c_runningMutexName =
            "Global\\{A0F8FBA3-9844-418B-A33E-7D844CD09C50}";

        private static readonly string c_stopMutexName =
            "Global\\{206F65F4-F29B-4766-8667-4EAAFE1FFA62}";

        private static readonly string c_stoppedMutexName =
            "Global\\{DFAFB19B-4884-4BB8-9078-899B9B721588}";

        private System.Timers.Timer m_timer = new System.Timers.Timer();

        public UpdateKeys()
        {
            try
            {
                this.m_timer.Elapsed +=
                    new ElapsedEventHandler(this.m_timer_Elapsed);

                // The value is in milliseconds, e.g. "60000" gives one call per minute. If the
                // setting is missing it converts to 0, which the timer rejects, and a non-numeric
                // value throws. Either way the exception is logged and the timer keeps its default
                // 100 ms interval, because the handler was attached first.
                this.m_timer.Interval = Convert.ToDouble(
                    ConfigurationManager.AppSettings["serviceinterval"]);
            }
            catch (Exception ex)
            {
                ErrorLog errorLog = new ErrorLog();
                errorLog.LogError("Windows Service Error", ex,
                    ErrorLog.ErrorType.Error);
            }
        }

        public void Run()
        {
            Mutex runningMutex = null;
            Mutex stopMutex = null;
            Mutex stoppedMutex = null;

            try
            {
                // The out parameter writes straight into runningMutex, so a handle opened on an
                // existing mutex is still closed by the finally block when this throws.
                EnsureNotAlreadyRunning(out runningMutex);

                MutexSecurity mutexSecurity = CreateMutexSecurity();

                stopMutex = CreateMutex(false, c_stopMutexName, mutexSecurity);
                if (stopMutex == null)
                {
                    throw new Exception(
                        "Unable to start lanvaTro2UpdateKeys");
                }

                stoppedMutex =
                    CreateMutex(true, c_stoppedMutexName, mutexSecurity);
                if (stoppedMutex == null)
                {
                    throw new Exception(
                        "Unable to start lanvaTro2UpdateKeys");
                }

                Trace.WriteLine("Keys Service Start");

                this.m_timer.Start();

                while (true)
                {
                    // A zero-timeout wait succeeds while no stopper holds the mutex, and the mutex
                    // is released at once so Stop can take it. Once Stop keeps it, the wait
                    // returns false and the loop ends within about 500 ms.
                    if (!stopMutex.WaitOne(0)) break;
                    stopMutex.ReleaseMutex();
                    Thread.Sleep(500);
                }

                this.m_timer.Stop();

                stoppedMutex.ReleaseMutex();
            }
            finally
            {
                DestroyMutex(ref runningMutex);
                DestroyMutex(ref stopMutex);
                DestroyMutex(ref stoppedMutex);
            }
        }

        public static void Stop()
        {
            EnsureAlreadyRunning();

            Mutex stopMutex = null;
            Mutex stoppedMutex = null;

            try
            {
                // Without a descriptor these calls open the mutexes Run created, and they return
                // null for a user outside the two accounts granted access.
                stopMutex = CreateMutex(false, c_stopMutexName, null);
                stoppedMutex = CreateMutex(false, c_stoppedMutexName, null);

                if (stopMutex == null || stoppedMutex == null)
                {
                    throw new Exception(
                        "Insufficient privileges.\n" +
                        "Unable to stop the running lanvaTro2UpdateKeys."
                    );
                }

                // The stop mutex is kept rather than released, which makes Run's poll fail. The
                // second wait returns once Run releases the stopped mutex.
                stopMutex.WaitOne();
                stoppedMutex.WaitOne();
            }
            finally
            {
                DestroyMutex(ref stopMutex);
                DestroyMutex(ref stoppedMutex);
            }
        }

        private static void EnsureNotAlreadyRunning(out Mutex runningMutex)
        {
            try
            {
                bool firstCreated;
                runningMutex =
                    new Mutex(true, c_runningMutexName, out firstCreated);
                // firstCreated is false when the mutex already existed, so this process does not
                // own it and falls through to the throw. Any exception from the constructor ends
                // there too.
                if (firstCreated) return;
            }
            catch
            {
            }
            throw new Exception("lanvaTro2UpdateKeys is already running.");
        }

        private static void EnsureAlreadyRunning()
        {
            Mutex runningMutex = null;
            try
            {
                // Only a missing mutex counts as not running. Other failures, such as denied
                // access, are swallowed so that Stop reports the privilege problem itself.
                runningMutex = Mutex.OpenExisting(c_runningMutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                throw new Exception(
                    "Cannot find a running lanvaTro2UpdateKeys.");
            }
            catch
            {
            }
            finally
            {
                DestroyMutex(ref runningMutex);
            }
        }

        private static MutexSecurity CreateMutexSecurity()
        {
            MutexSecurity mutexSecurity = new MutexSecurity();

            // Allow everything for the current user
            SecurityIdentifier currentUserSid =
                WindowsIdentity.GetCurrent().User;
            MutexAccessRule currentUserAccessRule = new MutexAccessRule(
                currentUserSid,
                MutexRights.FullControl,
                AccessControlType.Allow
            );
            mutexSecurity.AddAccessRule(currentUserAccessRule);

            // Allow access to Administrators
            SecurityIdentifier administratorsSid = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null);
            MutexAccessRule administratorsAccessRule = new MutexAccessRule(
                administratorsSid,
                MutexRights.FullControl,
                AccessControlType.Allow
            );
            mutexSecurity.AddAccessRule(administratorsAccessRule);

            return mutexSecurity;
        }

        private static Mutex CreateMutex(
            bool initiallyOwned, string name, MutexSecurity mutexSecurity)
        {
            try
            {
                bool createdNew;
                // The descriptor applies only when the mutex is newly created.
                if (mutexSecurity != null)
                {
                    return new Mutex(
                        initiallyOwned, name, out createdNew, mutexSecurity
                    );
                }
                else
                {
                    return new Mutex(initiallyOwned, name, out createdNew);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Denied access becomes null so each caller raises its own message. Other failures
                // are wrapped with their text.
                return null;
            }
            catch (Exception e)
            {
                throw new Exception(
                    "Unable to create mutex.\n" + e.Message);
            }
        }

        private static void DestroyMutex(ref Mutex mutex)
        {
            if (mutex != null)
            {
                // Nulling through ref lets the finally blocks call this for every mutex, created
                // or not.
                mutex.Close();
                mutex = null;
            }
        }

        private void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                lanvaTro2ServWebRef.Service1 lanvaTro2Service = new lanvaTro2ServWebRef.Service1();
                // -1 removes the request timeout. Elapsed fires on a pool thread each interval, so
                // a call that runs longer than the interval overlaps the next one.
                lanvaTro2Service.Timeout = -1;

                int iRetVal = lanvaTro2Service.PerformPendingKeyUpdates();

                // A non-success code is reported by its ResultCodes name and logged below, so the
                // timer keeps running.
                if (iRetVal != (int) ResultCodes.MethodSucceeded)
                {
                    throw new Exception(
                        String.Format(
                            "FIS2 Keys Synchronization Failed - {0}",
                            ((ResultCodes) iRetVal).ToString()));
                }
            }
            catch (Exception ex)
            {
                ErrorLog errorLog = new ErrorLog();
                errorLog.LogError("Windows Service Error", ex,
                    ErrorLog.ErrorType.Error);
            }
        }
    }
}
