/*
 * Reads an XML file of address formatting settings into a list of per-country configurations, each
 * mapping field names to values. The constructor loads at once: the outer loader selects every
 * formattingConfiguration node and hands each one to a nested Configuration. Each Configuration
 * parses itself and reports success through IsLoaded and ErrorMessage instead of throwing. Entries
 * that fail are traced and dropped, so callers should check IsLoaded on the outer object before
 * reading Configurations.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using lanvaTro2Service;
using System.Diagnostics;

namespace zalviRen
{
  
    public class AddressFormatConfiguration
    {
        /// <summary>
        /// Holds only entries whose own load succeeded. The list object itself is exposed, so
        /// callers can change it.
        /// </summary>
        private List<Configuration> m_configurations = new List<Configuration>();
        
        private string m_configFilePath;
        private bool m_isLoaded;
        private string m_errorMessage;

        public bool IsLoaded { get { return m_isLoaded; } }
        public string ErrorMessage { get { return m_errorMessage; } }

        public List<Configuration> Configurations { get { return m_configurations; } }


        public AddressFormatConfiguration(String configFilePath)
        {
            m_configFilePath = configFilePath;

            // Loading runs inside the constructor, so a new instance is either already filled or
            // has IsLoaded false with ErrorMessage set; nothing is thrown to the caller.
            LoadConfiguration();
        }

        private void LoadConfiguration()
        {
            XmlDocument document;
            try
            {
                document = ConfigurationFileReader.LoadDocument(m_configFilePath);

                XmlNodeList configurationNodes = ConfigurationFileReader.SelectNodes(document.DocumentElement, "formattingConfiguration");

                Configuration newConfiguration;
                foreach (XmlNode node in configurationNodes)
                {
                    newConfiguration = new Configuration(node);

                    //load each one and assess the success of the load, then
                    //add it to the generic list of Configurations
                    if (newConfiguration.IsLoaded)
                    {
                        m_configurations.Add(newConfiguration);
                    }
                    else
                    {
                        Trace.WriteLine(newConfiguration.ErrorMessage);
                    }
                }

                // Stays true even when some entries were dropped. Only an exception while reading
                // or selecting sets it false, and in that case any entries added before the
                // failure stay in the list.
                m_isLoaded = true;
            }
            catch (Exception ex)
            {
                m_isLoaded = false;
                m_errorMessage = string.Format("Unable to load addressing format configuration file - {0}", ex.Message);
            }
        }

        #region configuration

        public class Configuration
        {
            public bool IsLoaded { get; set; }
            public string ErrorMessage { get; set; }

            public string Country { get; set; }
            public Dictionary<string, string> Mappings { get; set; }

            public Configuration(XmlNode configNode)
            {
                LoadConfiguration(configNode);
            }

            public string MappingsToString()
            {
                StringBuilder sb = new StringBuilder();
                bool firstPair = true;
                foreach (string key in Mappings.Keys)
                {
                    if (!firstPair)
                    {
                        sb.Append("#");
                    }
                    else
                    {
                        firstPair = false;
                    }

                    // Example: mappings Town→"City" and Postcode→"Zip" give
                    // "FIWTextBoxTown$City#FIWTextBoxPostcode$Zip", with "#" written only between
                    // pairs.
                    sb.AppendFormat("FIWTextBox{0}${1}", key, Mappings[key]);
                }
                return sb.ToString();
            }

            private void LoadConfiguration(XmlNode configNode)
            {
                // use xpath parsing so we don't have to manipulate the cs to add new settings
                try
                {
                    Country = ConfigurationFileReader.GetStringValue(configNode, "country");
                    Mappings = new Dictionary<string, string>();
                    XmlNodeList nlMappings = ConfigurationFileReader.GetChildNodes(configNode, "mappings");
                    foreach (XmlNode node in nlMappings)
                    {
                        try
                        {
                            // Each child element name must match a MatchITFields member, ignoring
                            // case. ToString returns the enum's own spelling, so "TOWN" and "town"
                            // store the same key. A name that matches no member, or a second
                            // element for a field already stored, makes Parse or Add throw, and
                            // only that element is skipped.
                            string key = Enum.Parse(typeof(MatchITFieldMappings.MatchITFields), node.Name, true).ToString();
                            Mappings.Add(key, node.InnerText);
                        }
                        catch
                        {
                            Trace.WriteLine(string.Format("Unable to parse '{0}' as matchIT Field Mapping", node.Name));
                        }
                    }
                    IsLoaded = true;
                }
                catch (Exception ex)
                {
                    IsLoaded = false;
                    ErrorMessage = string.Format("Unable to load format config - {0}", ex.Message);
                }
            }



        }

        #endregion

    }
}
