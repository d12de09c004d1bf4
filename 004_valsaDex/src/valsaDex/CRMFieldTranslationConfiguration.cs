using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using System.Xml;

namespace valsaDex
{
    /// <summary>
    /// Defines the configuration to use for converting Loqate format fields
    /// into CRM format fields (for CRM only at this point).
    /// </summary>
    public class CRMFieldTranslationConfiguration
    {

        /// <summary>
        /// One translation rule read from the configuration file; a blank CountryCode applies the
        /// rule to every country.
        /// </summary>
        private class Translation
        {
            public string CountryCode;
            public string Field;
            public string LoqateValue;
            public string ConvertedValue;
        }

        // Our instance of CRMFieldTranslationConfiguration (singleton).
        private static CRMFieldTranslationConfiguration s_instance;

        // CRM Field Translation Configuration data.
        private bool m_isActive;

        /// <summary>
        /// Static, so the rules belong to the class rather than the singleton instance and are
        /// filled once by the single Initialise call.
        /// </summary>
        private static List<Translation> Translations = new List<Translation>();

        // The error message (will be used if the init fails).
        private string m_errorMessage;

        // Used to synchronise the singleton instance access.
        private static object s_syncLock = new object();

        /// <summary>
        /// Gets the singleton instance of the
        /// CRMFieldTranslationConfiguration Engine.
        /// </summary>
        public static CRMFieldTranslationConfiguration Instance
        {
            get
            {
                // Make sure only one instance of the
                // CRMFieldTranslationConfiguration Engine ever exists.
                if (s_instance == null)
                {
                    // Double-checked lock: the outer test skips locking once the instance exists,
                    // and the inner test stops two threads that both saw null from each building
                    // one.
                    lock (s_syncLock)
                    {
                        if (s_instance == null)
                        {
                            s_instance
                                = new CRMFieldTranslationConfiguration();
                        }
                    }
                }
                return s_instance;
            }
        }

        /// <summary>
        /// Constructor - This retrieves the configuration settings from
        /// the file.
        /// </summary>
        private CRMFieldTranslationConfiguration()
        {
            // Initialise swallows its own failures, so construction always succeeds; a broken file
            // leaves translations inactive and the reason in m_errorMessage.
            Initialise();
        }

        /// <summary>
        /// Initialises the CRMFieldTranslationEngine using the settings
        /// received.
        /// </summary>
        private void Initialise()
        {
            try
            {
                string filePath = ConfigurationManager.AppSettings["CRMFieldTranslationConfigurationFilePath"];

                // Ensure that the folder setting isn't empty / null.
                if (string.IsNullOrEmpty(filePath)
                    || (!File.Exists(filePath)
                        && !File.Exists(HttpContext.Current.Server.MapPath(filePath))))
                {
                    // Thrown when the setting is missing or when the path exists neither as given
                    // nor mapped from the site root; the message covers only the first case.
                    throw new System.Exception("No CRM Field Translation configuration file path was specified.");
                }

                XmlDocument xmlDoc = new XmlDocument();
                // A path that exists as given is used directly; otherwise it is treated as
                // relative to the web application and mapped.
                if( File.Exists(filePath) )
                    xmlDoc.Load(filePath);
                else
                    xmlDoc.Load(HttpContext.Current.Server.MapPath(filePath));

                foreach (XmlNode rootNode in xmlDoc.ChildNodes)
                {
                    // Element names are compared case-insensitively and ignoring surrounding
                    // spaces, so "Config" and "config" both match.
                    if (rootNode.Name.ToLower().Trim() == "config")
                    {
                        foreach (XmlNode configNode in rootNode.ChildNodes)
                        {
                            if (configNode.Name.ToLower().Trim() == "active")
                            {
                                // Anything other than "true" (in any case) leaves translations
                                // inactive, as does a missing active element.
                                if (configNode.InnerXml.ToLower().Trim() == "true")
                                {
                                    m_isActive = true;
                                }
                            }
                            else if (configNode.Name.ToLower().Trim() == "translations")
                            {
                                //Iterate through the translation settings.
                                foreach (XmlNode translation in configNode.ChildNodes)
                                {
                                    if (translation.NodeType != XmlNodeType.Element)
                                        continue;
                                    Translation t = new Translation();

                                    //Add field definitions.
                                    t.CountryCode = translation.Attributes[0].Value;
                                    // Attributes are read by position, not name: country code,
                                    // field, Loqate value, converted value. A translation element
                                    // with fewer than four attributes throws and stops loading at
                                    // that point.
                                    t.Field = translation.Attributes[1].Value;
                                    t.LoqateValue = translation.Attributes[2].Value;
                                    t.ConvertedValue = translation.Attributes[3].Value;

                                    Translations.Add(t);
                                }
                                // Stops scanning the config element after the first translations
                                // block, so elements after it, including an active element, are
                                // never read.
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Rules already added before the failure stay in the list.
                m_errorMessage = ex.Message;
            }            
        }

        /// <summary>
        /// Loops through and applies any CRM Field Translations
        /// where a translation is defined.
        /// </summary>
        public ProcessResult ApplyTranslations(ProcessResult result)
        {
            // When inactive, the result is returned unchanged even if rules were loaded.
            if (!m_isActive)
            {
                return result;
            }
 
            // Rules run in file order, and each sees the output of the one before, so a later rule
            // can match text produced by an earlier one.
            foreach (var trans in CRMFieldTranslationConfiguration.Translations)
            {
                result = TranslateResult(result, trans);
            }

            return result;
        }

        /// <summary>
        /// Applies a single CRM field translation to each result item
        /// whose country matches the translation.
        /// </summary>
        private ProcessResult TranslateResult(ProcessResult result, Translation translation)
        {
            foreach (ProcessResultItem resultItem in result.ResultItems)
            {
                // Example: a rule with CountryCode "GB" applies only to items whose ISO3166_2 is
                // "GB"; an empty code matches every item.
                if (translation.CountryCode.Trim() == "" ||
                     resultItem.ISO3166_2.Value.Trim() == translation.CountryCode.Trim())
                {
                    // Plain substring replacement of every occurrence, not a whole-value match.
                    // Example: LoqateValue "St" with ConvertedValue "Street" turns "St Johns" into
                    // "Street Johns", and also changes the "St" inside a longer word.
                    resultItem.SetFieldValue(
                                             translation.Field,
                                             resultItem.GetFieldValue(translation.Field).Replace(
                                                       translation.LoqateValue,
                                                       translation.ConvertedValue
                                                       )
                                    );
                }
            }
            return result;
        }
    }
}
