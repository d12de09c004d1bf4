using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web.Hosting;

namespace valsaDex
{
    /// <summary>
    /// A singleton class for handling Formatting Configurations.
    /// </summary>
    public class FormattingConfigurationEngine
    {
        // The list of format configurations.
        List<FormattingConfiguration> m_formattingConfigurations
            = new List<FormattingConfiguration>();

        // Our instance of FormattingConfigurationEngine (singleton).
        private static FormattingConfigurationEngine s_instance;

        // Whether the class is initialised or not.
        private bool m_isInitialised;

        // The error message (will be used if the init fails).
        private string m_errorMessage;

        // Used to synchronise the singleton instance access.
        private static object s_syncLock = new object();

        public bool IsInitialised
        {
            get { return m_isInitialised; }
        }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
        }

        public void ApplyFormatting(
                                string formatConfigName, 
                                ProcessResult result
                           )
        {
            FormattingConfiguration formattingConfig;

            try
            {
                // Ensure the given name isn't empty / null.
                if (string.IsNullOrEmpty(formatConfigName))
                {
                    // The catch below records this message on every result item and marks custom
                    // formatting as not used, rather than throwing.
                    throw new Exception("No Configuration Specified - No custom formatting applied.");
                }

                // Ensure that the format configuration that has
                // been requested exists.
                formattingConfig = m_formattingConfigurations.
                    Find(fc => fc.ConfigName == formatConfigName.ToUpper());

                if (formattingConfig == null)
                {
                    throw new Exception(
                                        string.Format(
                                        "The specified Formatting Configuration " +
                                        "'{0}' was not found.",
                                        formatConfigName
                                     ));
                }

                formattingConfig.ApplyFormatting(result);
            }
            catch(Exception ex)
            {
                foreach (ProcessResultItem resultItem in result.ResultItems)
                {
                    resultItem.FIS2FormattingInfo.CustomFormattingUsed = false;
                    resultItem.FIS2FormattingInfo.FormattingInfoMessage = ex.Message;
                }
            }
        }

        /// <summary>
        /// Gets the singleton instance of the
        /// Formatting Engine.
        /// </summary>
        public static FormattingConfigurationEngine Instance
        {
            get
            {
                // Make sure only one instance of the
                // Formatting Engine ever exists.
                if (s_instance == null)
                {
                    lock (s_syncLock)
                    {
                        if (s_instance == null)
                        {
                            s_instance = new FormattingConfigurationEngine();
                        }
                    }
                }
                return s_instance;
            }
        }

        /// <summary>
        /// Constructor - This just initialises the Engine.
        /// </summary>
        private FormattingConfigurationEngine()
        {
            // Failures are kept, not thrown: check IsInitialised and ErrorMessage. The singleton
            // never retries, so the app must restart to pick up fixed settings.
            Initialise();
        }

        /// <summary>
        /// Initialises the FormattingConfigurationEngine and loads every
        /// configuration file found in the configured directory.
        /// Initialisation fails if the directory is not specified or
        /// does not exist.
        /// </summary>
        private void Initialise()
        {
            try
            {
                string formattingDirPath
                    = ConfigurationManager.AppSettings
                        ["AddressLineFormattingConfigurationDir"];

                // Ensure that the folder setting isn't empty / null.
                if (string.IsNullOrEmpty(formattingDirPath))
                {
                    throw new Exception("No Format Configuration Directory was specified.");
                }

                DirectoryInfo formatConfigDir
                    = new DirectoryInfo(HostingEnvironment.MapPath(formattingDirPath));
                
                // Ensure that the format config directory exists.
                if (!formatConfigDir.Exists)
                {
                    throw new Exception(
                                        string.Format(
                                        "The specified Format Configuration " +
                                        "Directory '{0}' does not exist.",
                                        formattingDirPath
                                     ));
                }

                // Only .xml files directly in the folder are loaded. A file that fails to load
                // stops the loop, keeps the files already loaded, and marks the engine as not
                // initialised.
                foreach (FileInfo fileInfo in formatConfigDir.GetFiles("*.xml"))
                {
                    FormattingConfiguration formattingConfig
                        = new FormattingConfiguration(fileInfo);

                    if (!formattingConfig.IsValid)
                    {
                        throw new Exception(
                                            string.Format(
                                            "The Format Configuration file " +
                                            "'{0}' is not valid.",
                                            fileInfo.Name
                                         ));
                    }

                    m_formattingConfigurations.Add(formattingConfig);
                }

                m_isInitialised = true;
            }
            catch (Exception ex)
            {
                m_isInitialised = false;
                m_errorMessage = ex.Message;
            }            
        }
    }
}
