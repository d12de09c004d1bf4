/*
 * Reads one country's casing options from a configuration node and answers, for each element name,
 * which casing to apply. The constructor runs Initialise once. Initialise reads the country and
 * enabled flag, then stores each child of casingOptions under its upper-cased name, so
 * GetCasingType lookups ignore case. Enum parse failures disable the object and put the reason in
 * StatusMessage instead of throwing.
 */
using System;
using lanvaTro2Service;
using System.Xml;
using System.Collections.Generic;
using System.Configuration;

namespace valsaDex
{
    public class CasingConfiguration
    {
        public enum CasingTypes
        {
            Upper,
            Lower,
            Proper,
            None
        }
        #region Fields

        string m_countryName = null;
        bool m_isEnabled = false;
        string m_statusMessage = String.Empty;
        /// <summary>
        /// Keys are stored upper-cased; a name that is not here makes GetCasingType return None.
        /// </summary>
        Dictionary<string, CasingTypes> m_casingSettings = new Dictionary<string, CasingTypes>();

        #endregion
        #region Properties

        public string CountryName
        {
            get { return m_countryName; }
        }
        public bool IsEnabled
        {
            get { return m_isEnabled; }
        }
        public string StatusMessage
        {
            get { return m_statusMessage; }
        }

        #endregion
        #region Constructors

        public CasingConfiguration(XmlNode configNode)
        {
            Initialise(configNode);
        }
        /// <summary>
        /// Upper-cases the argument to match the stored keys, so "postcode" and "PostCode" find the
        /// same entry; a null elementName throws from ToUpper.
        /// </summary>
        public CasingTypes GetCasingType(string elementName)
        {
            CasingTypes retVal = CasingTypes.None;
            if (m_casingSettings.ContainsKey(elementName.ToUpper()))
            {
                retVal = m_casingSettings[elementName.ToUpper()];
            }

            return retVal;
        }

        #endregion
        #region operations

        private void Initialise(XmlNode configNode)
        {
            try
            {
                m_countryName = ConfigurationFileReader.GetStringValue(configNode, "country");
                m_isEnabled = ConfigurationFileReader.GetBooleanValue(configNode, "enabled");

                XmlNodeList _casingSettings = ConfigurationFileReader.GetChildNodes(configNode, "casingOptions");

                foreach (XmlNode _setting in _casingSettings)
                {
                    // A repeated element name overwrites the earlier value, so the last one in
                    // document order wins.
                    if (m_casingSettings.ContainsKey(_setting.Name.ToUpper()))
                    {
                        // Enum.Parse ignores case, so "upper" and "UPPER" both give Upper; text
                        // that is not an enum name, including empty text, throws
                        // ArgumentException, which is caught below.
                        m_casingSettings[_setting.Name.ToUpper()] = (CasingTypes)Enum.Parse(typeof(CasingTypes), _setting.InnerText, true);
                    }
                    else
                    {
                        m_casingSettings.Add(_setting.Name.ToUpper(), (CasingTypes)Enum.Parse(typeof(CasingTypes), _setting.InnerText, true));
                    }
                }

                m_statusMessage = m_isEnabled ? "Casing Configuration Status - OK" : "Casing Configuration Status - Disabled";
            }
            catch (CasingConfigurationException ex)
            {
                // Entries parsed before the failure stay in the dictionary and CountryName may
                // already be set. Other exception types, such as the plain Exception the reader
                // throws for a missing country or enabled node, leave the constructor.
                m_isEnabled = false;

                m_statusMessage = string.Format("Casing Configuration Status - Initialisation Error : {0}", ex.Message);
            }
            catch (ArgumentException ex)
            {
                m_isEnabled = false;

                m_statusMessage = string.Format("Casing Configuration Status - Initialisation Error : {0}", ex.Message);
            }
        }
        #endregion
    }
}
