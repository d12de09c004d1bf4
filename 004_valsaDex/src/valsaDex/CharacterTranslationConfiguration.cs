/*
 * Reads text replacement rules once from the XML file named by the
 * CharacterTranslationConfigurationFilePath app setting, and applies them to every text field of
 * each result item. The single instance is created lazily, and its private constructor does all
 * the loading. Any load failure is caught and leaves the feature inactive, and inactive
 * translation returns results untouched. A rule can be limited to certain countries by a
 * pipe-separated list, which is matched against the item's country name with case and spaces
 * ignored. Rules run in file order on each field, so a later rule sees the output of earlier ones.
 */
using System;
using System.IO;
using System.Configuration;
using System.Xml;
using System.Web;
using System.Linq;
using System.Collections.Generic;

namespace valsaDex
{
    /// <summary>
    /// Rules are loaded only in the private constructor and never reloaded, so a changed
    /// configuration file takes effect only when the application restarts.
    /// </summary>
    public class CharacterTranslationConfiguration
    {
        #region Private Internal Class - Translation
        /// <summary>
        /// One replacement rule: every occurrence of In in a field becomes Out, for the listed
        /// countries only, or for all items when the country list is blank.
        /// </summary>
        private class Translation
        {
            public string In;
            public string Out;
            /// <summary>
            /// Pipe-separated country names, with spaces removed at load and lowercased only when
            /// matched; for example, "United Kingdom|France" is stored as "UnitedKingdom|France".
            /// </summary>
            public string Countries;
        }
        #endregion

        #region Static Public Methods
        //This is a singleton class and and so should its instance:
        public static CharacterTranslationConfiguration Instance
        {
            get
            {   // Using 'Double-checked locking' to create the instance
                // This unlocked check keeps the lock off the common path once the instance exists.
                if (s_instance == null)
                {   // Synchronizing
                    lock (s_syncLock)
                    {
                        // The check is repeated inside the lock because two threads can both pass
                        // the outer check, and only the first should construct and load the rules.
                        if (s_instance == null)
                        {   // Finally creating the singleton instance:
                            s_instance = new CharacterTranslationConfiguration();
                        }
                    }
                }
                return (s_instance);
            }
        }
        #endregion
        #region Internal Constructors
        //This class is a singleton and can not be instantiated, except by its own static method
        private CharacterTranslationConfiguration()
        {
            // Because loading happens here, the first Instance access pays for reading the file,
            // and later callers see the finished rule list.
            Initialise();
        }
        #endregion
        #region Endregion
        private void Initialise()
        {
            // Every failure below ends in the catch and leaves the feature inactive instead of
            // making construction throw: a missing setting, malformed XML or too few attributes.
            try
            {
                //Get the configuration file path
                string configurationFilePath = ConfigurationManager.AppSettings["CharacterTranslationConfigurationFilePath"];
                // The path is accepted if it exists as given or after mapping against the web
                // application root. A missing file raises the same exception as an absent setting.
                // Mapping goes through HttpContext.Current, so outside a request this lookup can
                // throw too, which the catch also absorbs.
                if (string.IsNullOrEmpty(configurationFilePath) || (!System.IO.File.Exists(configurationFilePath) && !System.IO.File.Exists(System.Web.HttpContext.Current.Server.MapPath(configurationFilePath))))
                {
                    throw new Exception("No Character Translation configuration file path was specified.");
                }

                //Load the configuration file
                XmlDocument configurationXML = new XmlDocument();
                // With no resolver, DTDs or external entities referenced by the file are not
                // fetched while loading.
                configurationXML.XmlResolver = null;
                // The path as given is tried first, so an absolute path or one that exists
                // relative to the working directory wins over the mapped path.
                if (System.IO.File.Exists(configurationFilePath))
                {
                    configurationXML.Load(configurationFilePath);
                }
                else//Assume the configuration file path is relative to the webserver root path
                {
                    configurationXML.Load(System.Web.HttpContext.Current.Server.MapPath(configurationFilePath));
                }

                //Load the configuration
                foreach (XmlNode element in configurationXML.ChildNodes)//Level 1 - the root element
                {
                    // Element names are trimmed and lowercased before comparison, so <Config> or
                    // <CONFIG> match as well.
                    if (element.Name.ToLower().Trim() == "config")
                    {
                        foreach (XmlNode topLevelElement in element.ChildNodes)
                        {
                            // Only the text "true", ignoring case and surrounding spaces, switches
                            // the feature on; any other value leaves it off.
                            if (topLevelElement.Name.ToLower().Trim() == "active")
                            {
                                if (topLevelElement.InnerXml.ToLower().Trim() == "true")
                                    m_isActive = true;
                            }
                            else if (topLevelElement.Name.ToLower().Trim() == "translations")
                            {
                                //Collect the translations

                                foreach (XmlNode translationElement in topLevelElement.ChildNodes)
                                {
                                    // Comments and whitespace nodes are skipped. Each remaining
                                    // element must carry at least three attributes, read by
                                    // position rather than by name: the text to find, its
                                    // replacement, then the countries. An element with fewer
                                    // attributes throws, which disables all translations.
                                    if (translationElement.NodeType != XmlNodeType.Element)
                                        continue;
                                    Translation translation = new Translation();
                                    translation.In = translationElement.Attributes[0].Value;
                                    translation.Out = translationElement.Attributes[1].Value;
                                    translation.Countries = translationElement.Attributes[2].Value.Replace(" ", "");
                                    Translations.Add(translation);
                                }
                                // Reading stops at the first translations element, so an active
                                // element placed after it is never read and the feature stays off,
                                // and any later translations elements are ignored.
                                break;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Rules added before the failure stay in the list, but they are never applied
                // because the flag is forced false.
                m_errorMessage = ex.Message;
                m_isActive = false;
            }
        }
        /// <summary>
        /// Changes each item's field values in place and returns the same object, so a caller can
        /// ignore the return value.
        /// </summary>
        public ProcessResult ApplyTranslations(ProcessResult result)
        {
            // When the file failed to load or was not marked active, the result passes through
            // unchanged.
            if (!m_isActive) { return result; }
            string countryName;

            foreach (ProcessResultItem item in result.ResultItems)
            {
                // The country key is computed once per item, before any field is translated. A
                // translation of CountryName further down therefore does not change which rules
                // apply to the item's other fields. For example, "United Kingdom" becomes
                // "unitedkingdom".
                countryName = item.CountryName.Value.ToLower().Replace(" ", "");
                //Apply the translation to each field, add an if statement around each to determine whether a translation applies
                item.AddressStr.Value = translateField(item.AddressStr.Value, countryName);
                item.Address1.Value = translateField(item.Address1.Value, countryName);
                item.Address2.Value = translateField(item.Address2.Value, countryName);
                item.Address3.Value = translateField(item.Address3.Value, countryName);
                item.Address4.Value = translateField(item.Address4.Value, countryName);
                item.Address5.Value = translateField(item.Address5.Value, countryName);
                item.Address6.Value = translateField(item.Address6.Value, countryName);
                item.Address7.Value = translateField(item.Address7.Value, countryName);
                item.Address8.Value = translateField(item.Address8.Value, countryName);
                item.Address9.Value = translateField(item.Address9.Value, countryName);
                item.Address10.Value = translateField(item.Address10.Value, countryName);
                item.Address11.Value = translateField(item.Address11.Value, countryName);
                item.Address12.Value = translateField(item.Address12.Value, countryName);
                item.DeliveryAddress.Value = translateField(item.DeliveryAddress.Value, countryName);
                item.DeliveryAddress1.Value = translateField(item.DeliveryAddress1.Value, countryName);
                item.DeliveryAddress2.Value = translateField(item.DeliveryAddress2.Value, countryName);
                item.DeliveryAddress3.Value = translateField(item.DeliveryAddress3.Value, countryName);
                item.DeliveryAddress4.Value = translateField(item.DeliveryAddress4.Value, countryName);
                item.DeliveryAddress5.Value = translateField(item.DeliveryAddress5.Value, countryName);
                item.DeliveryAddress6.Value = translateField(item.DeliveryAddress6.Value, countryName);
                item.DeliveryAddress7.Value = translateField(item.DeliveryAddress7.Value, countryName);
                item.DeliveryAddress8.Value = translateField(item.DeliveryAddress8.Value, countryName);
                item.DeliveryAddress9.Value = translateField(item.DeliveryAddress9.Value, countryName);
                item.DeliveryAddress10.Value = translateField(item.DeliveryAddress10.Value, countryName);
                item.DeliveryAddress11.Value = translateField(item.DeliveryAddress11.Value, countryName);
                item.DeliveryAddress12.Value = translateField(item.DeliveryAddress12.Value, countryName);
                item.Country.Value = translateField(item.Country.Value, countryName);
                item.CountryName.Value = translateField(item.CountryName.Value, countryName);
                item.SuperAdministrativeArea.Value = translateField(item.SuperAdministrativeArea.Value, countryName);
                item.AdministrativeArea.Value = translateField(item.AdministrativeArea.Value, countryName);
                item.SubAdministrativeArea.Value = translateField(item.SubAdministrativeArea.Value, countryName);
                item.Locality.Value = translateField(item.Locality.Value, countryName);
                item.DependentLocality.Value = translateField(item.DependentLocality.Value, countryName);
                item.DoubleDependentLocality.Value = translateField(item.DoubleDependentLocality.Value, countryName);
                item.Thoroughfare.Value = translateField(item.Thoroughfare.Value, countryName);
                item.DependentThoroughfare.Value = translateField(item.DependentThoroughfare.Value, countryName);
                item.Building.Value = translateField(item.Building.Value, countryName);
                item.Premise.Value = translateField(item.Premise.Value, countryName);
                item.SubBuilding.Value = translateField(item.SubBuilding.Value, countryName);
                item.PostalCode.Value = translateField(item.PostalCode.Value, countryName);
                item.PostalCodePrimary.Value = translateField(item.PostalCodePrimary.Value, countryName);
                item.PostalCodeSecondary.Value = translateField(item.PostalCodeSecondary.Value, countryName);
                item.Organization.Value = translateField(item.Organization.Value, countryName);
                item.PostBox.Value = translateField(item.PostBox.Value, countryName);
                item.Unmatched.Value = translateField(item.Unmatched.Value, countryName);
                item.Contact.Value = translateField(item.Contact.Value, countryName);
                item.Function.Value = translateField(item.Function.Value, countryName);
                item.Department.Value = translateField(item.Department.Value, countryName);
                item.ThoroughfareType.Value = translateField(item.ThoroughfareType.Value, countryName);
                item.ThoroughfarePreDirection.Value = translateField(item.ThoroughfarePreDirection.Value, countryName);
                item.ThoroughfareLeadingType.Value = translateField(item.ThoroughfareLeadingType.Value, countryName);
                item.ThoroughfareName.Value = translateField(item.ThoroughfareName.Value, countryName);
                item.ThoroughfareTrailingType.Value = translateField(item.ThoroughfareTrailingType.Value, countryName);
                item.ThoroughfarePostDirection.Value = translateField(item.ThoroughfarePostDirection.Value, countryName);
                item.DependentThoroughfarePreDirection.Value = translateField(item.DependentThoroughfarePreDirection.Value, countryName);
                item.DependentThoroughfareLeadingType.Value = translateField(item.DependentThoroughfareLeadingType.Value, countryName);
                item.DependentThoroughfareName.Value = translateField(item.DependentThoroughfareName.Value, countryName);
                item.DependentThoroughfareTrailingType.Value = translateField(item.DependentThoroughfareTrailingType.Value, countryName);
                item.DependentThoroughfarePostDirection.Value = translateField(item.DependentThoroughfarePostDirection.Value, countryName);
                item.BuildingLeadingType.Value = translateField(item.BuildingLeadingType.Value, countryName);
                item.BuildingName.Value = translateField(item.BuildingName.Value, countryName);
                item.BuildingTrailingType.Value = translateField(item.BuildingTrailingType.Value, countryName);
                item.PremiseType.Value = translateField(item.PremiseType.Value, countryName);
                item.PremiseNumber.Value = translateField(item.PremiseNumber.Value, countryName);
                item.SubBuildingType.Value = translateField(item.SubBuildingType.Value, countryName);
                item.SubBuildingNumber.Value = translateField(item.SubBuildingNumber.Value, countryName);
                item.SubBuildingName.Value = translateField(item.SubBuildingName.Value, countryName);
                item.OrganizationName.Value = translateField(item.OrganizationName.Value, countryName);
                item.OrganizationType.Value = translateField(item.OrganizationType.Value, countryName);
                item.PostBoxType.Value = translateField(item.PostBoxType.Value, countryName);
                item.PostBoxNumber.Value = translateField(item.PostBoxNumber.Value, countryName);
            }
            
            return result;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Applies every rule in list order, each to the output of the one before. With rules
        /// "a"→"b" then "b"→"c", the text "a" ends as "c"; in the opposite order it ends as "b".
        /// </summary>
        private string translateField(string field, string country)
        {
            char splitter = '|';
            string[] countries;
            foreach (Translation translation in Translations)
            {
                // A blank country list makes the rule apply to every item whatever its country.
                if (translation.Countries.Trim() != "")
                {
                    // Lowercasing and splitting happen on every call. "UnitedKingdom|France"
                    // becomes the entries "unitedkingdom" and "france".
                    countries = translation.Countries.ToLower().Split(splitter);
                    // LINQ Contains compares whole entries, so "france" matches but a key such as
                    // "fr" does not.
                    if (countries.Contains(country))                    
                        field = field.Replace(translation.In, translation.Out);
                }
                else
                    field = field.Replace(translation.In, translation.Out);
                
            }
            return field;
            
        }
        #endregion


        #region private static data members
        /// <summary>
        /// This list is static and is filled once by the singleton's load, after which it is only
        /// read.
        /// </summary>
        private static List<Translation> Translations = new List<Translation>();
        private static object			 s_syncLock = new object();
        private static CharacterTranslationConfiguration			 s_instance;

        /// <summary>
        /// False by default. It becomes true only when the active element reads true, and the catch
        /// resets it if loading fails afterwards.
        /// </summary>
        private bool				m_isActive = false;
        private string				m_errorMessage;
        #endregion
    }
}
