/*
 * Lazily creates one shared object that loads per-country casing rules from an XML file named in
 * application settings, and rewrites a dictionary of field values in place as proper, upper or
 * lower case. Reading Instance the first time runs the constructor, which calls Initialise once.
 * Initialise reads the trace flag and the file path, maps the path through the current HTTP
 * request, and stores each CasingConfiguration under its upper-cased country name. CaseElements
 * does nothing unless loading succeeded. Otherwise it picks the configuration for the COUNTRY
 * element, or the DEFAULT entry, and applies the casing type that configuration gives each element
 * name. Because a non-empty path is mapped through HttpContext.Current, Instance must first be
 * read during a request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Globalization;
using System.Web;
using System.Xml;
using lanvaTro2Service;

namespace valsaDex
{
    public class CasingManager
    {
        #region Fields
            /// <summary>
            /// Stays null until Instance is first read, then holds the one object for the whole
            /// application.
            /// </summary>
            private static CasingManager s_instance;
            /// <summary>
            /// Used only by Instance to lock the creation of s_instance.
            /// </summary>
            private static object s_instanceSyncLock = new Object();
            private bool m_traceEnabled;
            /// <summary>
            /// Set to true only after the file was found and its nodes were loaded; while it is
            /// false, CaseElements returns without changing anything.
            /// </summary>
            private bool m_status;
            private string m_statusMessage = String.Empty;

            /// <summary>
            /// Keys are upper-cased country names, so every lookup must upper-case too; a later
            /// node with the same country replaces an earlier one.
            /// </summary>
            private Dictionary<string, CasingConfiguration> m_casingConfigurations = new Dictionary<string, CasingConfiguration>();
        #endregion

        #region Constructors
            private CasingManager()
        {
            Initialise();
        }
        #endregion

        #region Methods
            private void Initialise()
            {
                try
                {
                    // A missing or unparsable setting leaves tracing off, because TryParse writes
                    // false when it fails.
                    Boolean.TryParse(ConfigurationManager.AppSettings["TraceEnabled"], out m_traceEnabled);

                    string path =
                        ConfigurationManager.AppSettings["CasingConfigurationFilePath"];

                    // An empty setting skips the MapPath call entirely; either failed check raises
                    // the exception caught below, so the manager ends up disabled instead of
                    // throwing out of the constructor.
                    if (!String.IsNullOrEmpty(path)
                        && File.Exists(HttpContext.Current.Server.MapPath(path)))
                    {
                        XmlDocument doc = ConfigurationFileReader.LoadDocument(
                            HttpContext.Current.Server.MapPath(path));

                        // Despite the variable name, these are the casingConfiguration child nodes
                        // of the root element.
                        XmlNodeList countries = ConfigurationFileReader.SelectNodes(doc.DocumentElement, "casingConfiguration");

                        #region Configurations
                            foreach (XmlNode casingConfiguration in countries)
                            {
                                CasingConfiguration configuration =
                                    new CasingConfiguration(casingConfiguration);

                                // Override configuration in collection
                                if (m_casingConfigurations.ContainsKey(configuration.CountryName.ToUpper()))
                                {
                                    m_casingConfigurations[configuration.CountryName.ToUpper()] = configuration;
                                }
                                else
                                {
                                    // Add configuration to collection
                                    m_casingConfigurations.Add(configuration.CountryName.ToUpper(), configuration);
                                }
                            }
                        #endregion

                        // Status is set only after every node was added; exceptions other than
                        // CasingManagerException are not caught here and leave the constructor.
                        m_status = true;
                        m_statusMessage = "Casing Manager Status - OK";
                    }
                    else
                    {
                        throw new CasingManagerException("No file specified, or file does not exist.");
                    }
                }
                catch (CasingManagerException caEx)
                {
                    // The message keeps the exception text for callers to read, while the flag
                    // disables all casing.
                    m_status = false;
                    m_statusMessage = String.Format("Casing Manager Status - Initialisation Error : {0}",
                        caEx.Message);
                }
            }

            /// <summary>
            /// Does the actual processing of the casing configuration against an entity field value
            /// </summary>
            /// <param name="elements">The Collection of Entity Elements</param>
            public void CaseElements(Dictionary<string, string> elements)
            {
                // The trace line shows the false flag, not the stored status message.
                if (!m_status)
                {
                    if (m_traceEnabled)
                    {
                        Trace.WriteLine(String.Format("Case Elements Aborted : {0}",
                            m_status));
                    }
                    return;
                }

                // A missing COUNTRY element is only traced; processing goes on with an empty name,
                // which is looked up like any other.
                if (!elements.ContainsKey("COUNTRY"))
                {
                    if (m_traceEnabled)
                    {
                        Trace.WriteLine("Case Elements Aborted : 'COUNTRY' Element not found");
                    }
                }

                // Get Configuration based on Country

                string countryName = String.Empty;
                if (elements.ContainsKey("COUNTRY"))
                    countryName = elements["COUNTRY"];

                // Example: a COUNTRY of "fr" is looked up as "FR". If "FR" is absent and "DEFAULT"
                // exists, DEFAULT is used. If neither exists, the elements are left untouched.
                if (!m_casingConfigurations.ContainsKey(countryName.ToUpper()))
                {
                    if (!m_casingConfigurations.ContainsKey("DEFAULT"))
                        return;
                    countryName = "DEFAULT";
                }

                CasingConfiguration configuration =
                    m_casingConfigurations[countryName.ToUpper()];

                // A configuration that is present but disabled also leaves every value untouched,
                // and its own status message is traced.
                if (!configuration.IsEnabled)
                {
                    if (m_traceEnabled)
                    {
                        Trace.WriteLine(String.Format("Case Elements Aborted : {0}",
                            configuration.StatusMessage));
                    }
                    return;
                }

                // New values go into a separate map because assigning into elements while
                // enumerating its Keys would break that enumeration. Every element gets an entry
                // here, changed or not.
                Dictionary<string,string> changedElements =
                    new Dictionary<string,string>();

                // Case elements as per configuration and store changed
                // elements in another collection for change tracking (audit).

                foreach (string element in elements.Keys)
                {
                    CasingConfiguration.CasingTypes casingType =
                        configuration.GetCasingType(element);

                    string newValue = String.Empty;

                    switch (casingType)
                    {
                        case CasingConfiguration.CasingTypes.Proper:
                            newValue = ProperCase(elements[element]);
                            break;
                        case CasingConfiguration.CasingTypes.Upper:
                            newValue = UpperCase(elements[element]);
                            break;
                        case CasingConfiguration.CasingTypes.Lower:
                            newValue = LowerCase(elements[element]);
                            break;
                        // Any other casing type copies the value unchanged.
                        default:
                            newValue = elements[element];
                            break;
                    }

                    changedElements.Add(element, newValue);
                }

                // Writes back only keys that already exist, so the dictionary's key set is
                // unchanged.
                foreach (string element in changedElements.Keys)
                {
                    elements[element] = changedElements[element];
                }
            }

            /// <summary>
            /// Used to create well capitalized strings to be returned to services
            /// </summary>
            private string ProperCase(string val)
            {
                try
                {
                    if (String.IsNullOrEmpty(val))
                        return val;

                    // Splits on single spaces only. Runs of spaces give empty words that are
                    // joined back, so the spacing is kept. Tabs and other whitespace do not
                    // separate words.
                    string[] subString = val.Split(' ');
                    StringBuilder builder = new StringBuilder();

                    // Determines whether to put white space between words
                    Boolean isFirst = true;

                    foreach (string tmpString in subString)
                    {
                        if (isFirst)
                        {
                            isFirst = false;
                        }
                        else
                        {
                            builder.Append(" ");
                        }

                        // Longer words are lowered and then title-cased with the current culture,
                        // so "mcDONALD" becomes "Mcdonald". A one-character word is upper-cased,
                        // so "a" becomes "A". An empty word stays empty.
                        if (tmpString.Length > 1)
                        {
                            builder.Append(
                                CultureInfo.CurrentCulture.TextInfo.ToTitleCase(
                                tmpString.ToLower()));
                        }
                        else
                        {
                            builder.Append(tmpString.ToUpper());
                        }
                    }
                    return builder.ToString();
                }
                catch
                {
                    // Any failure while casing returns the original value unchanged.
                    return val;
                }
            }
            /// <summary>
            /// A null value is returned as it is, as ProperCase does.
            /// </summary>
            private string UpperCase(string val)
            {
                if (String.IsNullOrEmpty(val))
                    return val;

                // Upper-cases using the current culture's rules.
                return val.ToUpper();
            }
            private string LowerCase(string val)
            {
                if (String.IsNullOrEmpty(val))
                    return val;

                // Lower-cases using the current culture's rules; a null or empty value is returned
                // as it is.
                return val.ToLower();
            }
        #endregion

        #region Properties
            public static CasingManager Instance
            {
                get
                {
                    // The outer test skips the lock once the object exists. The inner test stops a
                    // thread that waited on the lock from building a second object.
                    if (s_instance == null)
                    {
                        lock (s_instanceSyncLock)
                        {
                            if (s_instance == null)
                            {
                                s_instance = new CasingManager();
                            }
                        }
                    }
                    return s_instance;
                }
            }
        #endregion
    }
}
