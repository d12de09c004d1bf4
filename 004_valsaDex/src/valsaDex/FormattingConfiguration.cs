/*
 * Loads a formatting configuration file and applies it to every item of a ProcessResult.
 * Initialise parses the XML and, for each 'formattingConfiguration' element, splits its
 * 'countries' text on '|' and adds one CountyConfiguration per name, all built from that element.
 * ApplyFormatting then picks, for each item, the entry whose name equals the item's upper-cased
 * country name, falls back to the entry named 'DEFAULT', and lets it rewrite the item.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using lanvaTro2Service;
using System.Linq;

namespace valsaDex
{
    public partial class FormattingConfiguration
    {
        private bool m_isValid;
        private string m_errorMessage = string.Empty;
        private string m_configName = string.Empty;
        /// <summary>
        /// Searched in insertion order, so a country listed in two elements is formatted by the
        /// first one.
        /// </summary>
        private List<FormattingConfiguration.CountyConfiguration> m_configurations = new List<FormattingConfiguration.CountyConfiguration>();

        public bool IsValid
        {
            get { return m_isValid; }
        }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
        }

        public string ConfigName
        {
            get { return m_configName; }
        }

        public FormattingConfiguration(FileInfo formatConfigFile)
        {
            Initialise(formatConfigFile);
        }

        public void ApplyFormatting(ProcessResult procRes)
        {
            foreach (ProcessResultItem pri in procRes.ResultItems)
            {
                pri.FIS2FormattingInfo.FormattingConfigurationName = m_configName;
                try
                {
                    // List.Find returns the first match or null. Both sides are upper case, so
                    // 'uk' in the data matches 'UK' from the file.
                    FormattingConfiguration.CountyConfiguration cc = m_configurations.Find(cf => cf.CountryName == pri.CountryName.Value.ToUpper());
                    if (cc == null)
                    {
                        // no config defined for this county name - look for 'default' - if not found
                        // we cannot process this query
                        cc = m_configurations.Find(cf => cf.CountryName == "DEFAULT");
                        if (cc == null)
                            throw new Exception(string.Format("No Formatting Configuration was defined for '{0}', and no 'DEFAULT' settings were found in the configuration '{1}'", pri.CountryName, m_configName));
                    }
                    cc.ApplyFormatting(pri);
                }
                catch (Exception e)
                {
                    // Caught per item, so one failing item does not stop the loop over the rest.
                    pri.FIS2FormattingInfo.CustomFormattingUsed = false;
                    pri.FIS2FormattingInfo.FormattingInfoMessage = e.Message;
                }
            }
        }
        // initialise this configuration
        private void Initialise(FileInfo formatConfigFile)
        {
            try
            {
                // The extension is cut from the file name, so 'gb.xml' becomes 'GB'.
                m_configName = formatConfigFile.Name.Replace(formatConfigFile.Extension, "").ToUpper();

                // read file from disk
                using (StreamReader sr = new StreamReader(formatConfigFile.OpenRead()))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(sr.ReadToEnd());

                    foreach (XmlNode n in ConfigurationFileReader.SelectNodes(doc.DocumentElement, "formattingConfiguration"))
                    {
                        List<string> countryNames = new List<string>();

                        // extract names from countries node
                        string countries = ConfigurationFileReader.GetStringValue(n, "countries").Trim();
                        // ' gb | us ||' gives GB and US, because blank entries are dropped.
                        // Listing 'default' here creates the fallback entry.
                        string[] names = countries.Split(new char[] { '|' });
                        foreach (string name in names)
                        {
                            string countryName = name.Trim().ToUpper();
                            if (!string.IsNullOrEmpty(countryName))
                                countryNames.Add(countryName);
                        }
                        if (countryNames.Count == 0)
                            throw new Exception(String.Format("No countries defined in 'countries' node for one of the configurations specified in the formatting configuration '{0}' - at least one country must be specified for all configurations.", m_configName));

                        foreach (string countryName in countryNames)
                        {
                            // Each name gets its own CountyConfiguration, parsed from the same
                            // element.
                            m_configurations.Add(new FormattingConfiguration.CountyConfiguration(countryName, n));
                        }
                    }
                }
                m_isValid = true;
            }
            catch (Exception e)
            {
                // Entries added before the failure stay in m_configurations, so ApplyFormatting
                // still uses them.
                m_isValid = false;
                m_errorMessage = e.Message;
            }
        }
    }
}
