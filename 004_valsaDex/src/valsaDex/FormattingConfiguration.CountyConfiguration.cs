/*
 * Holds one country's output templates and rewrites a ProcessResultItem's fields from them. The
 * constructor reads one template string per field from the 'mappings' children of a
 * formattingConfiguration XML node. ApplyFormatting then expands each target field's template
 * against a snapshot of the item taken before any field changes. GetFormattedString does the
 * expansion: GetFormatItems lists the names written between braces, each '{NAME}' is replaced by
 * the item's value for that name, runs of spaces collapse to one and the ends are trimmed.
 * Placeholder names match in any case because both the names and the template are upper-cased
 * before replacing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using lanvaTro2Service;

namespace valsaDex
{
    public partial class FormattingConfiguration
    {
        /// <summary>
        /// FormattingConfiguration builds one of these for each name in a node's 'countries' text
        /// and chooses among them by CountryName. Initialise is the only code that assigns the
        /// private fields, so after construction the object is only read, and ApplyFormatting can
        /// be called for any number of items.
        /// </summary>
        public class CountyConfiguration
        {
            /// <summary>
            /// Set true only when Initialise gets through all of its reads without an exception;
            /// otherwise it stays false and m_errorMessage holds the exception text.
            /// </summary>
            private bool m_isValid;

            // error reporting
            private string m_errorMessage = string.Empty;

            // configuration attributes
            private string m_countryName = string.Empty;
            /// <summary>
            /// Each *Mapping string is a template such as '{LOCALITY} {POSTALCODE}'. Text in braces
            /// names a field of the item being formatted, and everything else is literal text that
            /// is upper-cased when expanded. An empty template expands to an empty string, so the
            /// matching output field is cleared rather than left as it was. For example, if the
            /// template for address3 is empty, Address3 comes out as an empty string whatever the
            /// incoming item held.
            /// </summary>
            private string m_avcMapping = string.Empty;
            private string m_addressStrMapping = string.Empty;
            private string m_address1Mapping = string.Empty;
            private string m_address2Mapping = string.Empty;
            private string m_address3Mapping = string.Empty;
            private string m_address4Mapping = string.Empty;
            private string m_address5Mapping = string.Empty;
            private string m_address6Mapping = string.Empty;
            private string m_address7Mapping = string.Empty;
            private string m_address8Mapping = string.Empty;
            private string m_address9Mapping = string.Empty;
            private string m_address10Mapping = string.Empty;
            private string m_address11Mapping = string.Empty;
            private string m_address12Mapping = string.Empty;
            private string m_deliveryAddressMapping = string.Empty;
            private string m_deliveryAddress1Mapping = string.Empty;
            private string m_deliveryAddress2Mapping = string.Empty;
            private string m_deliveryAddress3Mapping = string.Empty;
            private string m_deliveryAddress4Mapping = string.Empty;
            private string m_deliveryAddress5Mapping = string.Empty;
            private string m_deliveryAddress6Mapping = string.Empty;
            private string m_deliveryAddress7Mapping = string.Empty;
            private string m_deliveryAddress8Mapping = string.Empty;
            private string m_deliveryAddress9Mapping = string.Empty;
            private string m_deliveryAddress10Mapping = string.Empty;
            private string m_deliveryAddress11Mapping = string.Empty;
            private string m_deliveryAddress12Mapping = string.Empty;
            private string m_countryMapping = string.Empty;
            private string m_countryNameMapping = string.Empty;
            private string m_iso3166_2Mapping = string.Empty;
            private string m_iso3166_3Mapping = string.Empty;
            private string m_iso3166_NMapping = string.Empty;
            private string m_superAdministrativeAreaMapping = string.Empty;
            private string m_administrativeAreaMapping = string.Empty;
            private string m_subAdministrativeAreaMapping = string.Empty;
            private string m_localityMapping = string.Empty;
            private string m_dependentLocalityMapping = string.Empty;
            private string m_doubleDependentLocalityMapping = string.Empty;
            private string m_thoroughfareMapping = string.Empty;
            private string m_dependentThoroughfareMapping = string.Empty;
            private string m_buildingMapping = string.Empty;
            private string m_premiseMapping = string.Empty;
            private string m_subBuildingMapping = string.Empty;
            private string m_postalCodeMapping = string.Empty;
            private string m_postalCodePrimaryMapping = string.Empty;
            private string m_postalCodeSecondaryMapping = string.Empty;
            private string m_organizationMapping = string.Empty;
            private string m_postBoxMapping = string.Empty;
            private string m_unmatchedMapping = string.Empty;
            private string m_contactMapping = string.Empty;
            private string m_functionMapping = string.Empty;
            private string m_departmentMapping = string.Empty;
            private string m_thoroughfareTypeMapping = string.Empty;
            private string m_thoroughfarePreDirectionMapping = string.Empty;
            private string m_thoroughfareLeadingTypeMapping = string.Empty;
            private string m_thoroughfareNameMapping = string.Empty;
            private string m_thoroughfareTrailingTypeMapping = string.Empty;
            private string m_thoroughfarePostDirectionMapping = string.Empty;
            private string m_dependentThoroughfarePreDirectionMapping = string.Empty;
            private string m_dependentThoroughfareLeadingTypeMapping = string.Empty;
            private string m_dependentThoroughfareNameMapping = string.Empty;
            private string m_dependentThoroughfareTrailingTypeMapping = string.Empty;
            private string m_dependentThoroughfarePostDirectionMapping = string.Empty;
            private string m_buildingLeadingTypeMapping = string.Empty;
            private string m_buildingNameMapping = string.Empty;
            private string m_buildingTrailingTypeMapping = string.Empty;
            private string m_premiseTypeMapping = string.Empty;
            private string m_premiseNumberMapping = string.Empty;
            private string m_subBuildingTypeMapping = string.Empty;
            private string m_subBuildingNumberMapping = string.Empty;
            private string m_subBuildingNameMapping = string.Empty;
            private string m_organizationNameMapping = string.Empty;
            private string m_organizationTypeMapping = string.Empty;
            private string m_postBoxTypeMapping = string.Empty;
            private string m_postBoxNumberMapping = string.Empty;
            private string m_geoAccuracyMapping = string.Empty;
            private string m_geoDistanceMapping = string.Empty;
            private string m_latitudeMapping = string.Empty;
            private string m_longitudeMapping = string.Empty;
            /// <summary>
            /// These fields drop the Mapping suffix but hold templates in the same way: each is
            /// read from the like-named 'mappings/...' element and written to the like-named
            /// ProcessResultItem field.
            /// </summary>
            private string m_serpStatusEx = string.Empty;
            private string m_questionable = string.Empty;
            private string m_generalDelivery = string.Empty;
            private string m_deliveryInstallation = string.Empty;
            private string m_route = string.Empty;
            private string m_additionalContent = string.Empty;


            /// <summary>
            /// This second block of templates is read and applied after the first. The order of the
            /// blocks does not change any result, as long as the snapshot in ApplyFormatting is
            /// independent of the item, because every expansion reads from that snapshot and not
            /// from fields that have already been rewritten.
            /// </summary>
            private string m_matchRuleLabel = string.Empty;
            private string m_localityExtra = string.Empty;
            private string m_dependentLocalityName = string.Empty;
            private string m_dependentLocalityType = string.Empty;
            private string m_doubleDependentLocalityName = string.Empty;
            private string m_doubleDependentLocalityType = string.Empty;
            private string m_premiseExtra = string.Empty;
            private string m_subBuildingType = string.Empty;
            private string m_subBuildingLeadingType = string.Empty;
            private string m_deliveryInstallationAreaName = string.Empty;
            private string m_deliveryInstallationType = string.Empty;
            private string m_deliveryInstallationQualifierName = string.Empty;
            private string m_routeType = string.Empty;
            private string m_routeNumber = string.Empty;
            private string m_additionalContentType = string.Empty;
            private string m_additionalContentNumber = string.Empty;
            private string m_autoZoneIndicator = string.Empty;
            private string m_carrierRoute = string.Empty;
            private string m_CMRAIndicator = string.Empty;
            private string m_congressionalDistrict = string.Empty;
            private string m_defaultFlag = string.Empty;
            private string m_deliveryPointBarCode = string.Empty;
            private string m_DPVConfirmedIndicator = string.Empty;
            private string m_DPVFootnotes = string.Empty;
            private string m_eLOTCode = string.Empty;
            private string m_eLOTNumber = string.Empty;
            private string m_EWSFlag = string.Empty;
            private string m_falsePositiveIndicator = string.Empty;
            private string m_FIPSCountyCode = string.Empty;
            private string m_footnotes = string.Empty;
            private string m_LACSLinkCode = string.Empty;
            private string m_LACSLinkIndicator = string.Empty;
            private string m_LACSStatus = string.Empty;
            private string m_noStatIndicator = string.Empty;
            private string m_PMBNumber = string.Empty;
            private string m_PMBType = string.Empty;
            private string m_primaryAddressLine = string.Empty;
            private string m_recordType = string.Empty;
            private string m_returnCode = string.Empty;
            private string m_residentialDelivery = string.Empty;
            private string m_secondaryAddressLine = string.Empty;
            private string m_SUITELinkFootnote = string.Empty;
            private string m_vacantIndicator = string.Empty;
            private string m_DPID = string.Empty;
            private string m_floorType = string.Empty;
            private string m_floorNumber = string.Empty;
            private string m_lotNumber = string.Empty;
            private string m_postBoxNum = string.Empty;
            private string m_postBoxNumberPrefix = string.Empty;
            private string m_postBoxNumberSuffix = string.Empty;
            private string m_primaryPremise = string.Empty;
            private string m_primaryPremiseSuffix = string.Empty;
            private string m_secondaryPremise = string.Empty;
            private string m_secondaryPremiseSuffix = string.Empty;
            private string m_preSortZone = string.Empty;
            private string m_printPostZone = string.Empty;
            private string m_barcode = string.Empty;

            /// <summary>
            /// True once Initialise has finished without throwing. When it is false, some templates
            /// may still hold their string.Empty starting values.
            /// </summary>
            public bool IsValid
            {
                get { return m_isValid; }
            }

            /// <summary>
            /// Empty unless Initialise failed, in which case it holds the Message of the exception
            /// that stopped the reading.
            /// </summary>
            public string ErrorMessage
            {
                get { return m_errorMessage; }
            }

            /// <summary>
            /// The upper-cased name passed to the constructor. FormattingConfiguration compares it
            /// with upper-cased item country names and with the literal 'DEFAULT', so it must stay
            /// upper case for those lookups to match.
            /// </summary>
            public string CountryName
            {
                get { return m_countryName; }
            }

            /// <summary>
            /// Initialise catches every exception raised while reading, so a bad node or name does
            /// not make construction throw. The failure shows only through IsValid and
            /// ErrorMessage.
            /// </summary>
            public CountyConfiguration(string countryName, XmlNode formatConfigNode)
            {
                Initialise(countryName, formatConfigNode);
            }

            /// <summary>
            /// Rewrites the fields of pri in place and records the outcome in
            /// pri.FIS2FormattingInfo. A template that throws during expansion is caught here, not
            /// passed to the caller.
            /// </summary>
            public void ApplyFormatting(ProcessResultItem pri)
            {
                // Set before the try block so the item still shows which country's templates were
                // attempted if formatting then fails.
                pri.FIS2FormattingInfo.FormattingCountryName = m_countryName;
                try
                {
                    // the ProcessResultItem holds the values each field is formatted from - keep a copy with
                    // the original values, because we are now going to overwrite them with the new formatted
                    // values, and the mappings for other fields must still see the originals
                    ProcessResultItem originalItem = new ProcessResultItem(pri);
                    // Every expansion below reads from originalItem, never from pri, so a template
                    // that names a field already rewritten earlier in this list still gets the
                    // incoming value. Example: with address1 mapped to '{POSTALCODE}' and locality
                    // mapped to '{ADDRESS1}', Locality receives the item's original first address
                    // line, not the postal code just written into Address1.
                    pri.AVC.Value = GetFormattedString(m_avcMapping, originalItem);
                    // Each numbered address line is built from its own template. A line whose
                    // template is empty, or whose placeholders all expand to empty values and
                    // which has no other literal text, ends up as an empty string after trimming.
                    pri.Address1.Value = GetFormattedString(m_address1Mapping, originalItem);
                    pri.Address2.Value = GetFormattedString(m_address2Mapping, originalItem);
                    pri.Address3.Value = GetFormattedString(m_address3Mapping, originalItem);
                    pri.Address4.Value = GetFormattedString(m_address4Mapping, originalItem);
                    pri.Address5.Value = GetFormattedString(m_address5Mapping, originalItem);
                    pri.Address6.Value = GetFormattedString(m_address6Mapping, originalItem);
                    pri.Address7.Value = GetFormattedString(m_address7Mapping, originalItem);
                    pri.Address8.Value = GetFormattedString(m_address8Mapping, originalItem);
                    pri.Address9.Value = GetFormattedString(m_address9Mapping, originalItem);
                    pri.Address10.Value = GetFormattedString(m_address10Mapping, originalItem);
                    pri.Address11.Value = GetFormattedString(m_address11Mapping, originalItem);
                    pri.Address12.Value = GetFormattedString(m_address12Mapping, originalItem);
                    // The delivery address lines follow the same one-template-per-field rule. They
                    // take nothing from the Address lines above unless a template names those
                    // fields explicitly.
                    pri.DeliveryAddress.Value = GetFormattedString(m_deliveryAddressMapping, originalItem);
                    pri.DeliveryAddress1.Value = GetFormattedString(m_deliveryAddress1Mapping, originalItem);
                    pri.DeliveryAddress2.Value = GetFormattedString(m_deliveryAddress2Mapping, originalItem);
                    pri.DeliveryAddress3.Value = GetFormattedString(m_deliveryAddress3Mapping, originalItem);
                    pri.DeliveryAddress4.Value = GetFormattedString(m_deliveryAddress4Mapping, originalItem);
                    pri.DeliveryAddress5.Value = GetFormattedString(m_deliveryAddress5Mapping, originalItem);
                    pri.DeliveryAddress6.Value = GetFormattedString(m_deliveryAddress6Mapping, originalItem);
                    pri.DeliveryAddress7.Value = GetFormattedString(m_deliveryAddress7Mapping, originalItem);
                    pri.DeliveryAddress8.Value = GetFormattedString(m_deliveryAddress8Mapping, originalItem);
                    pri.DeliveryAddress9.Value = GetFormattedString(m_deliveryAddress9Mapping, originalItem);
                    pri.DeliveryAddress10.Value = GetFormattedString(m_deliveryAddress10Mapping, originalItem);
                    pri.DeliveryAddress11.Value = GetFormattedString(m_deliveryAddress11Mapping, originalItem);
                    pri.DeliveryAddress12.Value = GetFormattedString(m_deliveryAddress12Mapping, originalItem);
                    // Country fields are overwritten like any other field, and an empty template
                    // for any of them blanks that field on the output. FormattingConfiguration has
                    // already used the incoming CountryName to choose this configuration, so
                    // rewriting it here does not change which configuration runs.
                    pri.Country.Value = GetFormattedString(m_countryMapping, originalItem);
                    pri.CountryName.Value = GetFormattedString(m_countryNameMapping, originalItem);
                    pri.ISO3166_2.Value = GetFormattedString(m_iso3166_2Mapping, originalItem);
                    pri.ISO3166_3.Value = GetFormattedString(m_iso3166_3Mapping, originalItem);
                    pri.ISO3166_N.Value = GetFormattedString(m_iso3166_NMapping, originalItem);
                    pri.SuperAdministrativeArea.Value = GetFormattedString(m_superAdministrativeAreaMapping, originalItem);
                    pri.AdministrativeArea.Value = GetFormattedString(m_administrativeAreaMapping, originalItem);
                    pri.SubAdministrativeArea.Value = GetFormattedString(m_subAdministrativeAreaMapping, originalItem);
                    // Locality and its dependent levels are separate targets. A template may
                    // combine several sources: for example, '{DEPENDENTLOCALITY} {LOCALITY}' with
                    // values 'Headingley' and 'Leeds' gives 'Headingley Leeds'. If the dependent
                    // value is empty, the result is just 'Leeds' once the leading space is
                    // trimmed.
                    pri.Locality.Value = GetFormattedString(m_localityMapping, originalItem);
                    pri.DependentLocality.Value = GetFormattedString(m_dependentLocalityMapping, originalItem);
                    pri.DoubleDependentLocality.Value = GetFormattedString(m_doubleDependentLocalityMapping, originalItem);
                    // Rewriting Thoroughfare does not rebuild ThoroughfareName or the type and
                    // direction fields below. Each of those has its own template and is expanded
                    // separately.
                    pri.Thoroughfare.Value = GetFormattedString(m_thoroughfareMapping, originalItem);
                    pri.DependentThoroughfare.Value = GetFormattedString(m_dependentThoroughfareMapping, originalItem);
                    pri.Building.Value = GetFormattedString(m_buildingMapping, originalItem);
                    pri.Premise.Value = GetFormattedString(m_premiseMapping, originalItem);
                    pri.SubBuilding.Value = GetFormattedString(m_subBuildingMapping, originalItem);
                    // Postal code templates can join split parts. For example,
                    // '{POSTALCODEPRIMARY}-{POSTALCODESECONDARY}' with '12345' and '6789' gives
                    // '12345-6789'. With the secondary part empty it gives '12345-', because only
                    // spaces are collapsed and trimmed, not other separators.
                    pri.PostalCode.Value = GetFormattedString(m_postalCodeMapping, originalItem);
                    pri.PostalCodePrimary.Value = GetFormattedString(m_postalCodePrimaryMapping, originalItem);
                    pri.PostalCodeSecondary.Value = GetFormattedString(m_postalCodeSecondaryMapping, originalItem);
                    pri.Organization.Value = GetFormattedString(m_organizationMapping, originalItem);
                    pri.PostBox.Value = GetFormattedString(m_postBoxMapping, originalItem);
                    pri.Unmatched.Value = GetFormattedString(m_unmatchedMapping, originalItem);
                    pri.Contact.Value = GetFormattedString(m_contactMapping, originalItem);
                    pri.Function.Value = GetFormattedString(m_functionMapping, originalItem);
                    pri.Department.Value = GetFormattedString(m_departmentMapping, originalItem);
                    pri.ThoroughfareType.Value = GetFormattedString(m_thoroughfareTypeMapping, originalItem);
                    pri.ThoroughfarePreDirection.Value = GetFormattedString(m_thoroughfarePreDirectionMapping, originalItem);
                    pri.ThoroughfareLeadingType.Value = GetFormattedString(m_thoroughfareLeadingTypeMapping, originalItem);
                    pri.ThoroughfareName.Value = GetFormattedString(m_thoroughfareNameMapping, originalItem);
                    pri.ThoroughfareTrailingType.Value = GetFormattedString(m_thoroughfareTrailingTypeMapping, originalItem);
                    pri.ThoroughfarePostDirection.Value = GetFormattedString(m_thoroughfarePostDirectionMapping, originalItem);
                    pri.DependentThoroughfarePreDirection.Value = GetFormattedString(m_dependentThoroughfarePreDirectionMapping, originalItem);
                    pri.DependentThoroughfareLeadingType.Value = GetFormattedString(m_dependentThoroughfareLeadingTypeMapping, originalItem);
                    pri.DependentThoroughfareName.Value = GetFormattedString(m_dependentThoroughfareNameMapping, originalItem);
                    pri.DependentThoroughfareTrailingType.Value = GetFormattedString(m_dependentThoroughfareTrailingTypeMapping, originalItem);
                    pri.DependentThoroughfarePostDirection.Value = GetFormattedString(m_dependentThoroughfarePostDirectionMapping, originalItem);
                    pri.BuildingLeadingType.Value = GetFormattedString(m_buildingLeadingTypeMapping, originalItem);
                    pri.BuildingName.Value = GetFormattedString(m_buildingNameMapping, originalItem);
                    pri.BuildingTrailingType.Value = GetFormattedString(m_buildingTrailingTypeMapping, originalItem);
                    pri.PremiseType.Value = GetFormattedString(m_premiseTypeMapping, originalItem);
                    pri.PremiseNumber.Value = GetFormattedString(m_premiseNumberMapping, originalItem);
                    pri.SubBuildingType.Value = GetFormattedString(m_subBuildingTypeMapping, originalItem);
                    pri.SubBuildingNumber.Value = GetFormattedString(m_subBuildingNumberMapping, originalItem);
                    pri.SubBuildingName.Value = GetFormattedString(m_subBuildingNameMapping, originalItem);
                    pri.OrganizationName.Value = GetFormattedString(m_organizationNameMapping, originalItem);
                    pri.OrganizationType.Value = GetFormattedString(m_organizationTypeMapping, originalItem);
                    pri.PostBoxType.Value = GetFormattedString(m_postBoxTypeMapping, originalItem);
                    pri.PostBoxNumber.Value = GetFormattedString(m_postBoxNumberMapping, originalItem);
                    // Geo values are treated as plain text here. A latitude such as 51.5 passes
                    // through as whatever string GetFieldValue returns, subject only to space
                    // collapsing and trimming.
                    pri.GeoAccuracy.Value = GetFormattedString(m_geoAccuracyMapping, originalItem);
                    pri.GeoDistance.Value = GetFormattedString(m_geoDistanceMapping, originalItem);
                    pri.Latitude.Value = GetFormattedString(m_latitudeMapping, originalItem);
                    pri.Longitude.Value = GetFormattedString(m_longitudeMapping, originalItem);
                    // Each target is paired with its template by hand on its own line. Adding a
                    // field therefore needs three matching edits: the template field, its read in
                    // Initialise with the XML path, and an assignment here.
                    pri.SerpStatusEx.Value = GetFormattedString(m_serpStatusEx, originalItem);
                    pri.Questionable.Value = GetFormattedString(m_questionable, originalItem);
                    pri.GeneralDelivery.Value = GetFormattedString(m_generalDelivery, originalItem);
                    pri.DeliveryInstallation.Value = GetFormattedString(m_deliveryInstallation, originalItem);
                    pri.Route.Value = GetFormattedString(m_route, originalItem);
                    pri.AdditionalContent.Value = GetFormattedString(m_additionalContent, originalItem);

                    pri.MatchRuleLabel.Value = GetFormattedString(m_matchRuleLabel, originalItem);
                    pri.LocalityExtra.Value = GetFormattedString(m_localityExtra, originalItem);
                    pri.DependentLocalityName.Value = GetFormattedString(m_dependentLocalityName, originalItem);
                    pri.DependentLocalityType.Value = GetFormattedString(m_dependentLocalityType, originalItem);
                    pri.DoubleDependentLocalityName.Value = GetFormattedString(m_doubleDependentLocalityName, originalItem);
                    pri.DoubleDependentLocalityType.Value = GetFormattedString(m_doubleDependentLocalityType, originalItem);
                    pri.PremiseExtra.Value = GetFormattedString(m_premiseExtra, originalItem);
                    pri.SubBuildingLeadingType.Value = GetFormattedString(m_subBuildingLeadingType, originalItem);
                    pri.DeliveryInstallationAreaName.Value = GetFormattedString(m_deliveryInstallationAreaName, originalItem);
                    pri.DeliveryInstallationType.Value = GetFormattedString(m_deliveryInstallationType, originalItem);
                    pri.DeliveryInstallationQualifierName.Value = GetFormattedString(m_deliveryInstallationQualifierName, originalItem);
                    pri.RouteType.Value = GetFormattedString(m_routeType, originalItem);
                    pri.RouteNumber.Value = GetFormattedString(m_routeNumber, originalItem);
                    pri.AdditionalContentType.Value = GetFormattedString(m_additionalContentType, originalItem);
                    pri.AdditionalContentNumber.Value = GetFormattedString(m_additionalContentNumber, originalItem);
                    pri.AutoZoneIndicator.Value = GetFormattedString(m_autoZoneIndicator, originalItem);
                    pri.CarrierRoute.Value = GetFormattedString(m_carrierRoute, originalItem);
                    pri.CMRAIndicator.Value = GetFormattedString(m_CMRAIndicator, originalItem);
                    pri.CongressionalDistrict.Value = GetFormattedString(m_congressionalDistrict, originalItem);
                    pri.DefaultFlag.Value = GetFormattedString(m_defaultFlag, originalItem);
                    pri.DeliveryPointBarCode.Value = GetFormattedString(m_deliveryPointBarCode, originalItem);
                    pri.DPVConfirmedIndicator.Value = GetFormattedString(m_DPVConfirmedIndicator, originalItem);
                    pri.DPVFootnotes.Value = GetFormattedString(m_DPVFootnotes, originalItem);
                    pri.eLOTCode.Value = GetFormattedString(m_eLOTCode, originalItem);
                    pri.eLOTNumber.Value = GetFormattedString(m_eLOTNumber, originalItem);
                    pri.EWSFlag.Value = GetFormattedString(m_EWSFlag, originalItem);
                    pri.FalsePositiveIndicator.Value = GetFormattedString(m_falsePositiveIndicator, originalItem);
                    pri.FIPSCountyCode.Value = GetFormattedString(m_FIPSCountyCode, originalItem);
                    pri.Footnotes.Value = GetFormattedString(m_footnotes, originalItem);
                    pri.LACSLinkCode.Value = GetFormattedString(m_LACSLinkCode, originalItem);
                    pri.LACSLinkIndicator.Value = GetFormattedString(m_LACSLinkIndicator, originalItem);
                    pri.LACSStatus.Value = GetFormattedString(m_LACSStatus, originalItem);
                    pri.NoStatIndicator.Value = GetFormattedString(m_noStatIndicator, originalItem);
                    pri.PMBNumber.Value = GetFormattedString(m_PMBNumber, originalItem);
                    pri.PMBType.Value = GetFormattedString(m_PMBType, originalItem);
                    pri.PrimaryAddressLine.Value = GetFormattedString(m_primaryAddressLine, originalItem);
                    pri.RecordType.Value = GetFormattedString(m_recordType, originalItem);
                    pri.ReturnCode.Value = GetFormattedString(m_returnCode, originalItem);
                    pri.ResidentialDelivery.Value = GetFormattedString(m_residentialDelivery, originalItem);
                    pri.SecondaryAddressLine.Value = GetFormattedString(m_secondaryAddressLine, originalItem);
                    pri.SUITELinkFootnote.Value = GetFormattedString(m_SUITELinkFootnote, originalItem);
                    pri.VacantIndicator.Value = GetFormattedString(m_vacantIndicator, originalItem);
                    // Code fields go through the same text substitution as address fields, so a
                    // template may add literal text. For example, if GetFieldValue returns '123'
                    // for DPID, the template 'dpid {DPID}' yields 'DPID 123': the literal is
                    // upper-cased and the value is unchanged.
                    pri.DPID.Value = GetFormattedString(m_DPID, originalItem);
                    pri.FloorType.Value = GetFormattedString(m_floorType, originalItem);
                    pri.FloorNumber.Value = GetFormattedString(m_floorNumber, originalItem);
                    pri.LotNumber.Value = GetFormattedString(m_lotNumber, originalItem);
                    pri.PostBoxNum.Value = GetFormattedString(m_postBoxNum, originalItem);
                    pri.PostBoxNumberPrefix.Value = GetFormattedString(m_postBoxNumberPrefix, originalItem);
                    pri.PostBoxNumberSuffix.Value = GetFormattedString(m_postBoxNumberSuffix, originalItem);
                    pri.PrimaryPremise.Value = GetFormattedString(m_primaryPremise, originalItem);
                    pri.PrimaryPremiseSuffix.Value = GetFormattedString(m_primaryPremiseSuffix, originalItem);
                    pri.SecondaryPremise.Value = GetFormattedString(m_secondaryPremise, originalItem);
                    pri.SecondaryPremiseSuffix.Value = GetFormattedString(m_secondaryPremiseSuffix, originalItem);
                    pri.PreSortZone.Value = GetFormattedString(m_preSortZone, originalItem);
                    pri.PrintPostZone.Value = GetFormattedString(m_printPostZone, originalItem);
                    pri.Barcode.Value = GetFormattedString(m_barcode, originalItem);
                    // Reached only after every assignment above has run, so true means no template
                    // threw. A partial run never reports custom formatting as used.
                    pri.FIS2FormattingInfo.CustomFormattingUsed = true;
                }
                catch (Exception e)
                {
                    // A throw leaves the item partly rewritten. Fields assigned before the failing
                    // template hold formatted values, the rest keep what they held on entry, and
                    // this flag plus the message below are the only signal of the failure.
                    pri.FIS2FormattingInfo.CustomFormattingUsed = false;
                    pri.FIS2FormattingInfo.FormattingInfoMessage = e.Message;
                }
            }

            // initialise this configuration
            private void Initialise(string countryName, XmlNode formatConfigNode)
            {
                try
                {
                    // Upper-cased so that lookups in FormattingConfiguration, which upper-case the
                    // item's country name, match whatever case the configuration file uses. A null
                    // countryName throws here and is reported through m_errorMessage.
                    m_countryName = countryName.ToUpper();

                    // Each read looks up a 'mappings/<name>' path relative to formatConfigNode and
                    // passes string.Empty as its fallback. Whenever GetOptionalStringValue uses
                    // that fallback, the template is empty and the matching field is later
                    // cleared.
                    m_avcMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/avc", string.Empty);
                    m_addressStrMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/addressStr", string.Empty);
                    // Each XML element name is the field name without the m_ prefix and the
                    // Mapping suffix; for example, 'mappings/address1' feeds m_address1Mapping.
                    // Keep that pairing when adding a field.
                    m_address1Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address1", string.Empty);
                    m_address2Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address2", string.Empty);
                    m_address3Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address3", string.Empty);
                    m_address4Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address4", string.Empty);
                    m_address5Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address5", string.Empty);
                    m_address6Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address6", string.Empty);
                    m_address7Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address7", string.Empty);
                    m_address8Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address8", string.Empty);
                    m_address9Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address9", string.Empty);
                    m_address10Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address10", string.Empty);
                    m_address11Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address11", string.Empty);
                    m_address12Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/address12", string.Empty);
                    // 'deliveryAddress' with no number is a separate element from
                    // 'deliveryAddress1' to 'deliveryAddress12', and each feeds its own field.
                    m_deliveryAddressMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress", string.Empty);
                    m_deliveryAddress1Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress1", string.Empty);
                    m_deliveryAddress2Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress2", string.Empty);
                    m_deliveryAddress3Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress3", string.Empty);
                    m_deliveryAddress4Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress4", string.Empty);
                    m_deliveryAddress5Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress5", string.Empty);
                    m_deliveryAddress6Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress6", string.Empty);
                    m_deliveryAddress7Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress7", string.Empty);
                    m_deliveryAddress8Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress8", string.Empty);
                    m_deliveryAddress9Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress9", string.Empty);
                    m_deliveryAddress10Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress10", string.Empty);
                    m_deliveryAddress11Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress11", string.Empty);
                    m_deliveryAddress12Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryAddress12", string.Empty);
                    m_countryMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/country", string.Empty);
                    m_countryNameMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/countryName", string.Empty);
                    m_iso3166_2Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/iso3166_2", string.Empty);
                    m_iso3166_3Mapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/iso3166_3", string.Empty);
                    m_iso3166_NMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/iso3166_N", string.Empty);
                    m_superAdministrativeAreaMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/superAdministrativeArea", string.Empty);
                    m_administrativeAreaMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/administrativeArea", string.Empty);
                    m_subAdministrativeAreaMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/subAdministrativeArea", string.Empty);
                    m_localityMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/locality", string.Empty);
                    m_dependentLocalityMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/dependentLocality", string.Empty);
                    m_doubleDependentLocalityMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/doubleDependentLocality", string.Empty);
                    m_thoroughfareMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/thoroughfare", string.Empty);
                    m_dependentThoroughfareMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/dependentThoroughfare", string.Empty);
                    m_buildingMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/building", string.Empty);
                    m_premiseMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/premise", string.Empty);
                    m_subBuildingMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/subBuilding", string.Empty);
                    m_postalCodeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/postalCode", string.Empty);
                    m_postalCodePrimaryMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/postalCodePrimary", string.Empty);
                    m_postalCodeSecondaryMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/postalCodeSecondary", string.Empty);
                    m_organizationMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/organization", string.Empty);
                    m_postBoxMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/postBox", string.Empty);
                    m_unmatchedMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/unmatched", string.Empty);
                    m_contactMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/contact", string.Empty);
                    m_functionMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/function", string.Empty);
                    m_departmentMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/department", string.Empty);
                    m_thoroughfareTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/thoroughfareType", string.Empty);
                    m_thoroughfarePreDirectionMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/thoroughfarePreDirection", string.Empty);
                    m_thoroughfareLeadingTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/thoroughfareLeadingType", string.Empty);
                    m_thoroughfareNameMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/thoroughfareName", string.Empty);
                    m_thoroughfareTrailingTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/thoroughfareTrailingType", string.Empty);
                    m_thoroughfarePostDirectionMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/thoroughfarePostDirection", string.Empty);
                    m_dependentThoroughfarePreDirectionMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/dependentThoroughfarePreDirection", string.Empty);
                    m_dependentThoroughfareLeadingTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/dependentThoroughfareLeadingType", string.Empty);
                    m_dependentThoroughfareNameMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/dependentThoroughfareName", string.Empty);
                    m_dependentThoroughfareTrailingTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/dependentThoroughfareTrailingType", string.Empty);
                    m_dependentThoroughfarePostDirectionMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/dependentThoroughfarePostDirection", string.Empty);
                    m_buildingLeadingTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/buildingLeadingType", string.Empty);
                    m_buildingNameMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/buildingName", string.Empty);
                    m_buildingTrailingTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/buildingTrailingType", string.Empty);
                    m_premiseTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/premiseType", string.Empty);
                    m_premiseNumberMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/premiseNumber", string.Empty);
                    m_subBuildingTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/subBuildingType", string.Empty);
                    m_subBuildingNumberMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/subBuildingNumber", string.Empty);
                    m_subBuildingNameMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/subBuildingName", string.Empty);
                    m_organizationNameMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/organizationName", string.Empty);
                    m_organizationTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/organizationType", string.Empty);
                    m_postBoxTypeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/postBoxType", string.Empty);
                    m_postBoxNumberMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/postBoxNumber", string.Empty);
                    m_geoAccuracyMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/geoAccuracy", string.Empty);
                    m_geoDistanceMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/geoDistance", string.Empty);
                    m_latitudeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/latitude", string.Empty);
                    m_longitudeMapping = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/longitude", string.Empty);
                    // From here the element name equals the field name without m_, for example
                    // 'mappings/serpStatusEx' for m_serpStatusEx and 'mappings/CMRAIndicator' for
                    // m_CMRAIndicator.
                    m_serpStatusEx = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/serpStatusEx", string.Empty);
                    m_questionable = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/questionable", string.Empty);
                    m_generalDelivery = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/generalDelivery", string.Empty);
                    m_deliveryInstallation = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryInstallation", string.Empty);
                    m_route = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/route", string.Empty);
                    m_additionalContent = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/additionalContent", string.Empty);


                    // The second block uses the same path pattern and fallback. A failure here
                    // leaves the first block filled, this block partly read, and IsValid false.
                    m_matchRuleLabel = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/matchRuleLabel", string.Empty);
                    m_localityExtra = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/localityExtra", string.Empty);
                    m_dependentLocalityName = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/dependentLocalityName", string.Empty);
                    m_dependentLocalityType = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/dependentLocalityType", string.Empty);
                    m_doubleDependentLocalityName = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/doubleDependentLocalityName", string.Empty);
                    m_doubleDependentLocalityType = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/doubleDependentLocalityType", string.Empty);
                    m_premiseExtra = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/premiseExtra", string.Empty);
                    m_subBuildingLeadingType = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/subBuildingLeadingType", string.Empty);
                    m_deliveryInstallationAreaName = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryInstallationAreaName", string.Empty);
                    m_deliveryInstallationType = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryInstallationType", string.Empty);
                    m_deliveryInstallationQualifierName = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryInstallationQualifierName", string.Empty);
                    m_routeType = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/routeType", string.Empty);
                    m_routeNumber = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/routeNumber", string.Empty);
                    m_additionalContentType = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/additionalContentType", string.Empty);
                    m_additionalContentNumber = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/additionalContentNumber", string.Empty);
                    m_autoZoneIndicator = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/autoZoneIndicator", string.Empty);
                    m_carrierRoute = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/carrierRoute", string.Empty);
                    m_CMRAIndicator = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/CMRAIndicator", string.Empty);
                    m_congressionalDistrict = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/congressionalDistrict", string.Empty);
                    m_defaultFlag = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/defaultFlag", string.Empty);
                    m_deliveryPointBarCode = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/deliveryPointBarCode", string.Empty);
                    m_DPVConfirmedIndicator = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/DPVConfirmedIndicator", string.Empty);
                    m_DPVFootnotes = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/DPVFootnotes", string.Empty);
                    m_eLOTCode = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/eLOTCode", string.Empty);
                    m_eLOTNumber = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/eLOTNumber", string.Empty);
                    m_EWSFlag = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/EWSFlag", string.Empty);
                    m_falsePositiveIndicator = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/falsePositiveIndicator", string.Empty);
                    m_FIPSCountyCode = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/FIPSCountyCode", string.Empty);
                    m_footnotes = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/footnotes", string.Empty);
                    m_LACSLinkCode = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/LACSLinkCode", string.Empty);
                    m_LACSLinkIndicator = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/LACSLinkIndicator", string.Empty);
                    m_LACSStatus = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/LACSStatus", string.Empty);
                    m_noStatIndicator = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/noStatIndicator", string.Empty);
                    m_PMBNumber = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/PMBNumber", string.Empty);
                    m_PMBType = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/PMBType", string.Empty);
                    m_primaryAddressLine = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/primaryAddressLine", string.Empty);
                    m_recordType = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/recordType", string.Empty);
                    m_returnCode = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/returnCode", string.Empty);
                    m_residentialDelivery = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/residentialDelivery", string.Empty);
                    m_secondaryAddressLine = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/secondaryAddressLine", string.Empty);
                    m_SUITELinkFootnote = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/SUITELinkFootnote", string.Empty);
                    m_vacantIndicator = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/vacantIndicator", string.Empty);
                    m_DPID = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/DPID", string.Empty);
                    m_floorType = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/floorType", string.Empty);
                    m_floorNumber = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/floorNumber", string.Empty);
                    m_lotNumber = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/lotNumber", string.Empty);
                    m_postBoxNum = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/postBoxNum", string.Empty);
                    m_postBoxNumberPrefix = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/postBoxNumberPrefix", string.Empty);
                    m_postBoxNumberSuffix = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/postBoxNumberSuffix", string.Empty);
                    m_primaryPremise = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/primaryPremise", string.Empty);
                    m_primaryPremiseSuffix = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/primaryPremiseSuffix", string.Empty);
                    m_secondaryPremise = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/secondaryPremise", string.Empty);
                    m_secondaryPremiseSuffix = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/secondaryPremiseSuffix", string.Empty);
                    m_preSortZone = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/preSortZone", string.Empty);
                    m_printPostZone = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/printPostZone", string.Empty);
                    m_barcode = ConfigurationFileReader.GetOptionalStringValue(formatConfigNode, "mappings/barcode", string.Empty);

                    // Reached only when every read above has returned; any exception skips it.
                    m_isValid = true;
                }
                catch (Exception e)
                {
                    // Reading stops at the first exception. Templates read before it keep their
                    // values, the rest stay string.Empty, and the object still exists with IsValid
                    // false.
                    m_isValid = false;
                    m_errorMessage = e.Message;
                }
            }

            // takes a format string for a mapping, and builds the formatted result using the data in the provided result item
            private string GetFormattedString(string formatString, ProcessResultItem pri)
            {
                // Placeholder names are taken from the template before it is upper-cased, but
                // GetFormatItems upper-cases each name itself. The '{NAME}' strings built below
                // therefore match the upper-cased template. For example, 'Box {PostBoxNumber}'
                // gives the single name POSTBOXNUMBER.
                List<string> formatItems = GetFormatItems(formatString);
                // Upper-casing the whole template also upper-cases its literal text, while values
                // substituted afterwards keep their own case. For example, 'Box {PostBoxNumber}'
                // with the value '12a' becomes 'BOX 12a'.
                formatString = formatString.ToUpper();

                // Names are replaced in the order they were found. A name listed twice does no
                // harm, because the first Replace already swaps every occurrence of '{NAME}' and
                // the later ones find nothing.
                foreach (string s in formatItems)
                {
                    // The doubled braces in the format string are escapes, so for LOCALITY the
                    // search text is '{LOCALITY}'. The value comes from pri, which ApplyFormatting
                    // passes as its unmodified snapshot. Any exception from GetFieldValue
                    // propagates to the catch in ApplyFormatting.
                    formatString = formatString.Replace(string.Format("{{{0}}}", s), pri.GetFieldValue(s));
                }

                //remove multiple whitespaces into one
                while (formatString.IndexOf("  ")!=-1)
                {
                    // Each pass turns every pair of spaces into one, so a run roughly halves per
                    // pass and the loop repeats until no pair is left: four spaces become two,
                    // then one. This removes the gaps left by empty values, so '{A} {B} {C}' with
                    // B empty gives 'x  z' and then 'x z'. It also squeezes spaces inside
                    // substituted values, but tabs and line breaks are not touched.
                    formatString = formatString.Replace("  ", " ");
                }

                // Trim drops the space left at either end by an empty first or last value, so '{A}
                // {B}' with A empty returns 'b' rather than ' b'. An empty template has no names
                // and returns an empty string.
                return formatString.Trim();
            }

            /// <summary>
            /// Lists the text between each '{' and the next '}' after it, upper-cased, in order of
            /// appearance. A '}' with no '{' before it is ignored, '{}' yields an empty name, and a
            /// '{' with no later '}' ends the scan. Example: '{Address1}, {Locality}' yields
            /// ADDRESS1 and LOCALITY.
            /// </summary>
            public static List<string> GetFormatItems(string str)
            {
                // A new list is made on each call, so the method keeps no state between calls.
                List<string> items = new List<string>();

                // start is the index where the next '{' search begins; end is the index of the '}'
                // that closes the current name.
                int start = 0;
                int end = 0;
                // The assignment inside the condition moves start onto the next '{', and the loop
                // stops when none remains. start is only ever set to a found index plus one, so it
                // never passes str.Length and IndexOf's start argument stays in range. An empty
                // string fails the first test and returns an empty list; a null str throws at
                // str.Length.
                while (start < str.Length && ((start = str.IndexOf('{', start)) != -1))
                {
                    // The search starts from the '{' itself, so in '{Address1}, {Locality}' the
                    // first pass finds '{' at 0 and '}' at 9.
                    end = str.IndexOf('}', start);
                    // Any later '{' cannot have a '}' after it either, so stopping here loses
                    // nothing, and the unmatched text stays in the template as literal text.
                    if (end == -1)
                        break;

                    // Stepping past the '{' sets the start of the substring and also makes the
                    // next search begin after this brace. The search does not jump past end, so a
                    // nested '{a{b}}' yields 'A{B' and then 'B'.
                    start++;
                    // The name is end - start characters long. For '{Address1}', start is 1 and
                    // end is 9, giving the 8 characters 'Address1', stored as ADDRESS1.
                    items.Add(str.Substring(start, end - start).ToUpper());
                }
                // Duplicates are kept, one entry per occurrence.
                return items;
            }
        }
    }
}
