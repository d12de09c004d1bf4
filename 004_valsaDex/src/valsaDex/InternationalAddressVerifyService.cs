/*
 * A WCF service that verifies addresses by handing each request to one engine from a fixed-size
 * pool. Each engine wraps its own server session, input record and result object. The pool is
 * built lazily on the first call, with a size taken from the AddressEngineCount setting or 4 by
 * default. Each engine exposes a ManualResetEvent that is signalled while it is free. The
 * dispatcher waits for any signalled event and resets it under a lock to claim that engine, and
 * the engine signals it again when its Process call finishes. Results then pass through
 * formatting, character translation and field translation, and optionally into the usage log.
 * Failures are returned as a ProcessResult with psException status rather than as service faults.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using System.IO;
using lanvaTro2Service;
using valsaDex.Logging;
using System.ServiceModel.Activation;
using System.ServiceModel;

namespace valsaDex
{
    /// <summary>
    /// WCF Service for international address verification, using a pool of address engines.
    /// </summary>
    [ServiceBehavior(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class InternationalAddressVerifyService : IInternationalAddressVerifyService
    {
        //Internal class for Different engines available for handling different sessions        
        private class LoqateEngine
        {
            /// <summary>
            /// Event indicating whether this engine is free to process another session
            /// </summary>
            private ManualResetEvent m_freeEvent;
            /// <summary>
            /// The session handle returned by open() when the engine is initialised.
            /// </summary>
            private int	s_sessionID;
            /// <summary>
            /// Each engine owns its own server, so requests handled by different engines run
            /// without sharing engine state.
            /// </summary>
            private com.loqate.lqtServer s_server;
            /// <summary>
            /// The record and the result object are created once and reused for every call, so an
            /// engine may serve only one request at a time; claiming through FreeEvent provides
            /// that.
            /// </summary>
            private com.loqate.lqtInputRecord s_record;
            private com.loqate.lqtProcessResult s_result;
            private bool                s_isInitialised;
            private string              s_initialisationError;
            private string              s_optionsLogPath;
            /// <summary>
            /// This lock is static because every engine writes to the same options log path.
            /// </summary>
            private static object       s_logOptionsSync = new object();

            public bool IsInitialised
            {
                get
                {
                    return s_isInitialised;
                }
            }

            public string InitialisationError
            {
                get
                {
                    return s_initialisationError;
                }
            }

            /// <summary>
            /// The same event object is placed in the service's m_handles array, so the Set in
            /// Process is what makes this engine selectable again.
            /// </summary>
            public ManualResetEvent FreeEvent
            {
                get
                {
                    return m_freeEvent;
                }
            }

            /// <summary>
            /// A snapshot of every known option's value at start-up, with FIELDNAMEWEIGHT forced to
            /// 240. It is passed to ProcessOptions.SetOptions on every call.
            /// </summary>
            private Dictionary<string, string> s_defaultOptions = new Dictionary<string, string>();

            /// <summary>
            /// Instance constructor
            /// </summary>
            public LoqateEngine()
            {
                // Initialisation failures do not throw; the creator must check IsInitialised and
                // InitialisationError.
                Initialise();
            }
            /// <summary>
            /// Processing the address using the specified options and processes, will return the ProcessResult object containing
            /// the results.
            /// </summary>
            /// <param name="address"></param>
            /// <param name="processOptions"></param>
            /// <param name="processes"></param>
            /// <returns></returns>
            public ProcessResult Process(Address address, ProcessOptions processOptions, Processes processes)
            {
                // The option setting, processing and post-processing all run on the engine's
                // shared record and result, which the caller has claimed exclusively through
                // FreeEvent.
                try
                {
                    //Assign address to record
                    address.SetValues(s_record);

                    //Assign process options
                    processOptions.SetOptions(s_server, s_defaultOptions);

                    //Log the options if indicated to
                    if (!String.IsNullOrEmpty(s_optionsLogPath))
                        LogOptions(s_optionsLogPath);

                    //Setup options for engine
                    com.loqate.lqtProcessOptions options = com.loqate.lqtProcessOptions.create();
                    com.loqate.lqtProcessList list = com.loqate.lqtProcessList.create();
                    // Steps are added in a fixed order, whatever order the flags are combined in.
                    AssignProcesses(options, list, processes);

                    //Process the address input and get the results
                    s_server.process(s_record, list, s_result);

                    //Tidy up the options for this round
                    options.Dispose();
                    list.Dispose();

                    // Formatting and both translation passes that follow work on this new object.
                    ProcessResult res = new ProcessResult(s_result, processOptions.MaxResults);
                    //Apply format configurations
                    FormattingConfigurationEngine.Instance.ApplyFormatting(processOptions.FIS2AddressLineFormatConfig, res);

                    //Apply any character and field translations if they are active on the
                    //web server
                    CharacterTranslationConfiguration.Instance.ApplyTranslations(res);
                    // Field translation runs after character translation, so it sees values
                    // already changed by the character rules.
                    CRMFieldTranslationConfiguration.Instance.ApplyTranslations(res);

                    //Return the results
                    return res;
                }
                catch (Exception ex)
                {
                    // Errors come back as a result carrying psException, prefixed so they can be
                    // told apart from dispatcher-level errors.
                    return new ProcessResult { Status = ProcessResult.ResultStatus.psException, LastError = string.Format("InternationalAddressVerifyService.Process Level Error - {0}", ex.Message) };
                }
                finally
                {
                    // The event is signalled on every path, including exceptions. Without this the
                    // engine would stay claimed and WaitAny would never pick it again, and once
                    // all engines were stuck every caller would block.
                    m_freeEvent.Set();
                }
            }

            /// <summary>
            /// The event is created first and is set to signalled, so a freshly built engine counts
            /// as free.
            /// </summary>
            private void Initialise()
            {
                try
                {
                    //Setup engine to manage asynchronous calls
                    m_freeEvent = new ManualResetEvent(true);

                    //Setup server instance
                    DirectoryInfo directory = new DirectoryInfo(ConfigurationManager.AppSettings["LoqateDataDirectory"]);
                    // The configured data directory must exist and contain at least one file
                    // before the server is created.
                    if (!directory.Exists) throw new Exception(string.Format("The data directory '{0}' specified in the Web.config does not exist", directory.FullName));
                    if (directory.GetFiles().Length == 0) throw new Exception(string.Format("The data directory '{0}' specified in the Web.config is empty", directory.FullName));

                    s_server = com.loqate.lqtServer.create();
                    s_server.init(directory.FullName);
                    // The session is opened only after init has loaded the data directory.
                    s_sessionID = s_server.open();

                    //Setup Default options
                    foreach (string key in ProcessOptions.Options.Keys)
                    {
                        // The key comparison ignores case.
                        if (key.ToUpper() == "FIELDNAMEWEIGHT")
                            s_defaultOptions.Add(key, "240"); //Default Weight needs to be 240 for the Field Names to be returned otherwise
                                                              //the Loqate Engine will not return any fields
                        else
                            s_defaultOptions.Add(key, s_server.getOption(key));
                    }

                    //Create reusable processing instances
                    s_record = com.loqate.lqtInputRecord.create();
                    s_result = com.loqate.lqtProcessResult.create();

                    // The setting is optional; when it is empty or missing, options are not
                    // logged.
                    s_optionsLogPath = ConfigurationManager.AppSettings["OptionsLogPath"];

                    s_initialisationError = string.Empty;
                    // This flag is set only after every step above has succeeded.
                    s_isInitialised = true;
                }
                catch (Exception ex)
                {
                    // The message is logged and kept for the dispatcher, which puts it into its
                    // own exception.
                    Utils.DebugLog(ex.Message);
                    s_initialisationError = String.Format("Initialisation Error - {0}", ex.Message);
                    s_isInitialised = false;
                }
            }
            /// <summary>
            /// Assigning the necessary processing elements based on the required process.
            /// </summary>
            /// <param name="opts"></param>
            /// <param name="lst"></param>
            /// <param name="processes"></param>
            private void AssignProcesses(com.loqate.lqtProcessOptions opts, com.loqate.lqtProcessList lst, Processes processes)
            {
                // Processes is tested as a bit set, so several steps can be requested together.
                // For example, Country|Verify adds Country, then Verify.
                if ((processes & Processes.Country) == Processes.Country)
                    lst.add("Country", opts);

                if ((processes & Processes.Parse) == Processes.Parse)
                    lst.add("Parse", opts);

                if ((processes & Processes.Match) == Processes.Match)
                    lst.add("Match", opts);

                if ((processes & Processes.Format) == Processes.Format)
                    lst.add("Format", opts);

                if ((processes & Processes.Verify) == Processes.Verify)
                    lst.add("Verify", opts);

                if ((processes & Processes.Search) == Processes.Search)
                    lst.add("Search", opts);

                if ((processes & Processes.Geocode) == Processes.Geocode)
                    lst.add("Geocode", opts);

                if ((processes & Processes.Query) == Processes.Query)
                    lst.add("Query", opts);

                if ((processes & Processes.CASS) == Processes.CASS)
                    lst.add("CASS", opts);

                if ((processes & Processes.AMAS) == Processes.AMAS)
                    lst.add("AMAS", opts);

                if ((processes & Processes.SERP) == Processes.SERP)
                    lst.add("SERP", opts);

                if ((processes & Processes.AutoComplete) == Processes.AutoComplete)
                    lst.add("AutoComplete", opts);
            }

            /// <summary>
            /// Used to write out the options to a log file, just for debugging and testing purposes, just so we can ensure the options
            /// are being set properly
            /// </summary>
            /// <param name="optionsLogPath"></param>
            private void LogOptions(string optionsLogPath)
            {
                // The file is reopened without append on every call, so it holds only the options
                // of the most recent request; the lock stops engines from writing it at the same
                // time.
                lock(s_logOptionsSync)
                {
                    try
                    {
                        using (StreamWriter writer = new StreamWriter(optionsLogPath, false))
                        {
                            writer.WriteLine("Default Options");
                            writer.WriteLine("---------------");
                            writer.WriteLine();
                            foreach (string key in ProcessOptions.Options.Keys)
                            {
                                writer.WriteLine(string.Format("{0}\t-\t{1}", key, s_defaultOptions[key]));
                            }
                            writer.WriteLine();
                            writer.WriteLine("Set Options");
                            writer.WriteLine("-----------");
                            writer.WriteLine();
                            foreach (string key in ProcessOptions.Options.Keys)
                            {
                                // These are the values read back from the server after this call's
                                // SetOptions, for comparison with the defaults above.
                                writer.WriteLine(String.Format("{0}\t-\t{1}", key, s_server.getOption(key)));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A logging failure is only traced, so it never affects the address
                        // result.
                        System.Diagnostics.Trace.WriteLine(String.Format("Option Log Error - {0}", ex.Message));
                    }
                }
            }
        }

        private static bool                    m_isInitialised;
        private static string                  m_initialisationError;
        private static object                  s_initSync = new object();
        private static object                  s_processSync = new object();

        /// <summary>
        /// Parallel arrays: m_handles[i] is the free event of m_engines[i], so the index returned
        /// by WaitAny selects the engine.
        /// </summary>
        private static LoqateEngine[] m_engines;
        private static ManualResetEvent[] m_handles;
        /// <summary>
        /// This is false when the setting is missing or unparsable, because TryParse writes false
        /// on failure.
        /// </summary>
        private static bool s_disableServiceOnLogFailure = false;

        /// <summary>
        /// Main processing entry point
        /// </summary>
        /// <param name="address"></param>
        /// <param name="processOptions"></param>
        /// <param name="processes"></param>
        /// <returns></returns>
        public ProcessResult Process(Address address, ProcessOptions processOptions, Processes processes)
        {
            try
            {
                //Initialise the service
                Initialise();

                // A failed initialisation leaves the flag false, so each later call retries the
                // whole pool setup.
                if (!m_isInitialised)
                {
                    throw new Exception(m_initialisationError);
                }
                valsaDex.Logging.LogManager logMgr = LogManager.Instance;

                //Check for logging failure that we disable service on
                if (logMgr.HasLogFailed && s_disableServiceOnLogFailure)
                {
                    throw new Exception("The call to the service failed due the logging manager encountering an error.");
                }

                int freeIndex = -1;
                // The wait and the reset happen together under the lock, so two callers cannot
                // both see one engine signalled and claim it. While every engine is busy, the
                // waiting caller holds the lock and other callers queue behind it. WaitAny returns
                // the lowest signalled index and accepts at most 64 handles.
                lock (s_processSync)
                {
                    //Determine which instance in the pool is not busy
                    freeIndex = WaitHandle.WaitAny(m_handles);
                    m_engines[freeIndex].FreeEvent.Reset();
                }

                // Processing runs outside the lock, so claimed engines work in parallel.
                ProcessResult res = m_engines[freeIndex].Process(address, processOptions, processes);
                //Check for logging
                if (logMgr.IsEnabled)
                {
                    //Double-check for logging failure
                    if (!logMgr.HasLogFailed)
                    {
                        // The log item reads the current HTTP request, which relies on the ASP.NET
                        // compatibility mode the class requires.
                        LogItem item = new LogItem(HttpContext.Current.Request, address, res, logMgr.Configuration.InputFields, logMgr.Configuration.OutputFields);
                        logMgr.LogItem(item);
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("Unable to log item - Log Manager has failed.");
                    }
                }

                // The engine's result is returned whether or not it was logged.
                return res;
            }
            catch (Exception ex)
            {
                // catch any unhandled exceptions and return them as a service error                
                return new ProcessResult { Status = ProcessResult.ResultStatus.psException, LastError = ex.Message };
            }
        }

        /// <summary>
        /// Initialise singleton of engines, which includes the pool of engines to multithread
        /// requests
        /// </summary>
        private void Initialise()
        {
            // This unlocked fast path skips the lock once the pool is built.
            if (m_isInitialised) return;
            lock (s_initSync)
            {
                try
                {
                    //Double-lock check
                    if (m_isInitialised) return;

                    //Setup engine pool
                    int engineCount = 0;
                    // A missing or non-numeric setting falls back to 4 engines.
                    if (!int.TryParse(ConfigurationManager.AppSettings["AddressEngineCount"], out engineCount))
                    {
                        engineCount = 4;
                        Trace.WriteLine(String.Format("Could not parse 'AddressEngineCount' setting.  Will default to {0}.", engineCount));
                    }

                    m_engines = new LoqateEngine[engineCount];
                    m_handles = new ManualResetEvent[engineCount];
                    for (int i = 0; i < engineCount; i++)
                    {
                        m_engines[i] = new LoqateEngine();
                        if (!m_engines[i].IsInitialised)
                        {
                            // The first engine that fails aborts the whole setup, and the
                            // exception message carries that engine's error.
                            throw new Exception(string.Format("Error Initialising an Addressing Engine - {0}", m_engines[i].InitialisationError));
                        }
                        m_handles[i] = m_engines[i].FreeEvent;
                    }

                    // This is read once here, so changing the setting needs a restart.
                    bool.TryParse(ConfigurationManager.AppSettings["DisableIntAddressingOnLogFailure"], out s_disableServiceOnLogFailure);

                    m_initialisationError = string.Empty;
                    // The flag is set last, so the fast-path check passes only after both arrays
                    // are fully populated.
                    m_isInitialised = true;
                }
                catch (Exception ex)
                {
                    // The stored message is thrown by Process on this call and on later calls
                    // until a retry succeeds.
                    m_initialisationError = string.Format("Initialisation Error - {0}", ex.Message);
                    Utils.DebugLog(ex.Message);
                    m_isInitialised = false;
                }
            }
        }
    }
}
