/*
 * Wraps a loose and a tight matchIT COM matching engine built for one DataSource, exposing them
 * through handles and a settings lookup by postcode type. The constructor runs Initialise, which
 * checks the API version and loads a shared settings XML with its three matrix nodes removed. It
 * applies that XML to both engines, then sets name and organisation matrices read from separate
 * files. Finally it copies each engine's settings into an alternate whose NationalityOfData is
 * switched between UK and unknown. Initialisation failures are logged rather than thrown and leave
 * both handles null; Dispose or the finalizer releases the COM objects once.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using matchIT;
using System.Web;
using System.Web.Hosting;
using System.Web.Util;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Data;

namespace lanvaTro2Service
{
    public sealed class Engine : IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so the COM objects are released at most once; set true after the
        /// first call.
        /// </summary>
        private bool m_disposed;

        private DataSource m_datasource;
        private matchIT.Engine m_engineLoose;
        private matchIT.Engine m_engineTight;
        /// <summary>
        /// Copies of each engine's settings with NationalityOfData switched, so one engine can
        /// serve both UK and non-UK records.
        /// </summary>
        private matchIT.EngineSettings m_alternateLooseSettings;
        private matchIT.EngineSettings m_alternateTightSettings;


        /// <summary>
        /// Returns null if Initialise failed, since both catch blocks clear the engine fields.
        /// </summary>
        [CLSCompliant(false)]
        public matchIT.Engine LooseHandle
        {
            get
            {
                return m_engineLoose;
            }
        }

        [CLSCompliant(false)]
        public matchIT.Engine TightHandle
        {
            get
            {
                return m_engineTight;
            }
        }

        public DataSource DataSource
        {
            get
            {
                return m_datasource;
            }
        }


        /// <summary>
        /// Returns whichever settings object has the UK nationality for UK postcodes, and the other
        /// one otherwise. For example, if the loose engine's own nationality is UK, a UK postcode
        /// gets the engine's settings and any other type gets the alternate, whose nationality is
        /// unknown. Needs a successful Initialise, because it reads m_engineLoose.Settings.
        /// </summary>
        [CLSCompliant(false)]
        public matchIT.EngineSettings GetLooseSettings(Record.PostcodeTypes postcodeType)
        {
            switch (postcodeType)
            {
                case Record.PostcodeTypes.UK:
                    return (m_engineLoose.Settings.NationalityOfData == Country.countryUK ? m_engineLoose.Settings : m_alternateLooseSettings);

                default:
                    return (m_engineLoose.Settings.NationalityOfData == Country.countryUK ? m_alternateLooseSettings : m_engineLoose.Settings);
            }
        }

        /// <summary>
        /// Same selection as GetLooseSettings, applied to the tight engine and its alternate.
        /// </summary>
        [CLSCompliant(false)]
        public matchIT.EngineSettings GetTightSettings(Record.PostcodeTypes postcodeType)
        {
            switch (postcodeType)
            {
                case Record.PostcodeTypes.UK:
                    return (m_engineTight.Settings.NationalityOfData == Country.countryUK ? m_engineTight.Settings : m_alternateTightSettings);

                default:
                    return (m_engineTight.Settings.NationalityOfData == Country.countryUK ? m_alternateTightSettings : m_engineTight.Settings);
            }
        }


        /// <summary>
        /// Does not throw on setup failure; callers detect it through null LooseHandle or
        /// TightHandle.
        /// </summary>
        public Engine(DataSource ds)
        {
            Initialise(ds);
        }

        ~Engine()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        private void Initialise(DataSource ds)
        {
            try
            {
                m_disposed = false;
                m_datasource = ds;

                APIVersion apiVersion = new APIVersionClass();
                // A negative result means the installed API is incompatible; the version object is
                // released straight after the check, before the result is tested.
                int retVal = apiVersion.Check(1, 3, 7);
                if (System.Runtime.InteropServices.Marshal.IsComObject(apiVersion)) System.Runtime.InteropServices.Marshal.ReleaseComObject(apiVersion);
                apiVersion = null;

                if (retVal < 0)
                {
                    throw new Exception("Incompatible version of the matchIT API!");
                }

                // Whole minutes since system start, cast to a byte that keeps only the low 8 bits:
                // a tick count of 18,000,000 gives 300 minutes and num 44.
                byte num = (byte)(Math.Abs(Environment.TickCount) / 60000);
                string mutexName = "findIT_S2_" + DateTime.Now.ToString("yyyyMMdd");
                byte[] bytes = Encoding.ASCII.GetBytes(mutexName);

                // Each byte of the date-based name is XORed with num, so the name changes with the
                // day and the minute value.
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] ^= num;
                }

                // Base64 of the XORed bytes with trailing '=' padding removed.
                mutexName = Convert.ToBase64String(bytes).TrimEnd(new char[] { '=' });

                // All engine and settings construction happens while this named mutex exists; it
                // is disposed when the block ends.
                using (Mutex mutex = new Mutex(true, mutexName))
                {
                    m_engineLoose = new EngineClass();
                    m_engineTight = new EngineClass();

                    NamesAndWords nw = new NamesAndWordsClass();
                    // This single NamesAndWords object is passed to both engines' Initialize
                    // below.
                    nw.Initialize("", Country.countryUK);

                    // Load Main Settings
                    XmlDocument doc = new XmlDocument();

                    using (StreamReader sr = new StreamReader(ds.MiapiSettingsPath))
                    {
                        doc.LoadXml(sr.ReadToEnd());

                        // If the customLevel path is missing, r is null and the next call throws,
                        // ending in the general catch below.
                        XmlNode r = doc.SelectSingleNode("settings/matchingRules/customLevel");

                        // The three matrix nodes are taken out of the XML applied to the engines;
                        // the matrices are set from separate files below instead.
                        r.RemoveChild(r.SelectSingleNode("nameMatchingMatrix"));
                        r.RemoveChild(r.SelectSingleNode("organizationMatchingMatrixLoose"));
                        r.RemoveChild(r.SelectSingleNode("organizationMatchingMatrixTight"));
                    }

                    // Initialise Engines
                    m_engineLoose.Initialize(nw);
                    // Both engines receive the same settings XML after their Initialize calls;
                    // they differ only in the matrices and the equivalent-name flag set below.
                    m_engineLoose.Settings.FromXML(doc.DocumentElement.OuterXml);

                    m_engineTight.Initialize(nw);
                    m_engineTight.Settings.FromXML(doc.DocumentElement.OuterXml);

                    // Load custom name matching matrix from XML file
                    XMLNameMatchingMatrixFactory nmmf = new XMLNameMatchingMatrixFactoryClass();

                    // One name matching matrix is imported and set on both engines.
                    using (StreamReader sr = new StreamReader(ds.NameMatchingMatrixPath))
                    {
                        nmmf.Import(sr.ReadToEnd());
                    }

                    // Load custom Loose organisation matching matrix from XML file
                    XMLOrgMatchingMatrixFactory omfLoose = new XMLOrgMatchingMatrixFactoryClass();

                    // The loose and tight engines each get their own organisation matrix file.
                    using (StreamReader sr = new StreamReader(ds.OrgMatchingMatrixLoosePath))
                    {
                        omfLoose.Import(sr.ReadToEnd());
                    }

                    // Load custom Tight organisation matching matrix from XML file
                    XMLOrgMatchingMatrixFactory omfTight = new XMLOrgMatchingMatrixFactoryClass();

                    using (StreamReader sr = new StreamReader(ds.OrgMatchingMatrixTightPath))
                    {
                        omfTight.Import(sr.ReadToEnd());
                    }

                    // Set engine's custom matrices to those loaded from the XML file
                    m_engineLoose.Settings.MatchingRules.CustomLevel.NameMatchingMatrix.Set(nmmf.NameMatchingMatrix);
                    m_engineLoose.Settings.MatchingRules.CustomLevel.OrganizationMatchingMatrix.Set(omfLoose.OrganizationMatchingMatrix);

                    // Only the tight engine has UseEquivalentName forced on; the loose engine
                    // keeps whatever the settings XML gave it.
                    m_engineTight.Settings.Generate.Organization.UseEquivalentName = true;
                    m_engineTight.Settings.MatchingRules.CustomLevel.NameMatchingMatrix.Set(nmmf.NameMatchingMatrix);
                    m_engineTight.Settings.MatchingRules.CustomLevel.OrganizationMatchingMatrix.Set(omfTight.OrganizationMatchingMatrix);

                    // The alternates are copied after all matrices and flags are set, so they
                    // carry the same custom matrices; copying earlier would leave them without
                    // these changes.
                    m_alternateLooseSettings = new EngineSettingsClass();
                    m_alternateLooseSettings.Copy(m_engineLoose.Settings);
                    // UK primary settings give an unknown-nationality alternate, and any other
                    // primary nationality gives a UK alternate.
                    m_alternateLooseSettings.NationalityOfData = (m_engineLoose.Settings.NationalityOfData == Country.countryUK ? Country.countryUnknown : Country.countryUK);

                    m_alternateTightSettings = new EngineSettingsClass();
                    m_alternateTightSettings.Copy(m_engineTight.Settings);
                    m_alternateTightSettings.NationalityOfData = (m_engineTight.Settings.NationalityOfData == Country.countryUK ? Country.countryUnknown : Country.countryUK);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ErrorLog log = new ErrorLog();
                
                // Reports what the engines recorded in LastError, or the exception itself when
                // neither recorded anything. When both failed, the tight error is the one left in
                // ServiceError.
                if (m_engineLoose != null && !String.IsNullOrEmpty(m_engineLoose.LastError))
                {
                    Configuration.AddError("matchIT Engine Error (Loose) - See findIT S2 Event Log for more details.");
                    log.LogError("matchIT Engine Error (Loose)", new System.Runtime.InteropServices.COMException(m_engineLoose.LastError), ErrorLog.ErrorType.Error);

                    Service1.ServiceError = m_engineLoose.LastError;
                }

                if (m_engineTight != null && !String.IsNullOrEmpty(m_engineTight.LastError))
                {
                    Configuration.AddError("matchIT Engine Error (Tight) - See findIT S2 Event Log for more details.");
                    log.LogError("matchIT Engine Error (Tight)", new Exception(m_engineTight.LastError), ErrorLog.ErrorType.Error);

                    Service1.ServiceError = m_engineTight.LastError;
                }

                if ((m_engineLoose == null || String.IsNullOrEmpty(m_engineLoose.LastError)) && (m_engineTight == null || String.IsNullOrEmpty(m_engineTight.LastError)))
                {
                    Configuration.AddError(String.Format("An error occurred initialising the matchIT engine for Data Source ID '{0}' - See findIT S2 Event Log for more details.", ds.DataSourceID));
                    log.LogError("Engine Initialisation Error", ex, ErrorLog.ErrorType.Error);
                }

                // Nulling the engines makes the handles report failure; the alternate settings
                // fields are not cleared here.
                m_engineLoose = null;
                m_engineTight = null;
            }
            catch (Exception ex)
            {
                // Covers non-COM failures such as missing settings or matrix files and the version
                // check exception, logging a single data-source message.
                ErrorLog log = new ErrorLog();

                Configuration.AddError(String.Format("An error occurred initialising the matchIT engine for Data Source ID '{0}' - See findIT S2 Event Log for more details.", ds.DataSourceID));
                log.LogError("Engine Initialisation Error", ex, ErrorLog.ErrorType.Error);

                m_engineLoose = null;
                m_engineTight = null;
            }
        }


        /// <summary>
        /// The finalizer and Dispose() reach the same release steps; each COM field is released
        /// only if it is non-null and a COM object, then cleared.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.m_disposed)
            {
                if (m_engineLoose != null && System.Runtime.InteropServices.Marshal.IsComObject(m_engineLoose))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_engineLoose);
                    m_engineLoose = null;
                }

                if (m_engineTight != null && System.Runtime.InteropServices.Marshal.IsComObject(m_engineTight))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_engineTight);
                    m_engineTight = null;
                }

                if (m_alternateLooseSettings != null && System.Runtime.InteropServices.Marshal.IsComObject(m_alternateLooseSettings))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_alternateLooseSettings);
                    m_alternateLooseSettings = null;
                }

                if (m_alternateTightSettings != null && System.Runtime.InteropServices.Marshal.IsComObject(m_alternateTightSettings))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_alternateTightSettings);
                    m_alternateTightSettings = null;
                }
            }

            m_disposed = true;
        }
    }
}
