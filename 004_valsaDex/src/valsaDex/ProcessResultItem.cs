/*
 * Holds one address from the engine as a set of ProcessResultItemField properties and lets callers
 * read or write them by field name. A static map, built once by reflection, links each normalised
 * field name to its property; the engine constructor, GetFieldValue and SetFieldValue all look
 * names up through it. Initialise first gives every field property a new field object, either
 * empty or copied from a source item, and the engine constructor then replaces the objects for the
 * fields the engine sends. Engine fields with no matching property are dropped, and
 * FIS2FormattingInfo is kept apart from the name map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using com.loqate;

namespace valsaDex
{
    /// <summary>
    /// One address returned by the address engine: a field for each engine output field, and how
    /// the service's own formatting treated it.
    /// </summary>
    [DataContract(Namespace = "http://www.ixvonix.example/matchit_api/webservices/")]
    public class ProcessResultItem
    {
        #region Fields

        /// <summary>
        /// The field properties by normalised name (upper case, no '_' or '-'), so the engine's
        /// "ISO3166-2", a configuration's "iso3166_2" and the property ISO3166_2 are one field. The
        /// engine's whole-address field "Address" is held by AddressStr.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> s_fields = GetFieldProperties();

        #endregion

        #region Constructors

        /// <summary>
        /// Instance constructor assigning the fields of one record in an engine result
        /// </summary>
        public ProcessResultItem(lqtProcessResult result, uint index)
        {
            // Every property gets its own field object before the loop, so a field the engine
            // leaves out is not null afterwards; the loop only replaces the objects for fields the
            // engine sends.
            Initialise(null);
            // When the record at index reports 0 fields, the loop does not run and the item keeps
            // only the fields from Initialise.
            uint fieldCount = result.getFieldCount(index);
            for (uint fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                // The field's Name picks the property. For example, the engine name "ISO3166-2"
                // normalises to "ISO31662", which is the key of the ISO3166_2 property, and
                // "Address" normalises to "ADDRESS", which maps to AddressStr. If the engine sends
                // the same name twice, the later field replaces the earlier one.
                ProcessResultItemField field = new ProcessResultItemField(result, index, fieldIndex);
                PropertyInfo property;
                // Engine fields that the item has no property for are not returned.
                if (s_fields.TryGetValue(Normalise(field.Name), out property))
                    property.SetValue(this, field, null);
            }
        }

        /// <summary>
        /// Copy instance constructor
        /// </summary>
        public ProcessResultItem(ProcessResultItem pri)
        {
            // A null pri takes the same path as Initialise(null) in the engine constructor and
            // gives an item whose fields are all empty.
            Initialise(pri);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Not in the name map because its type is not ProcessResultItemField, so it can't be read
        /// or set by name; Initialise sets it separately.
        /// </summary>
        [DataMember]
        public FIS2FormattingInfo FIS2FormattingInfo { get; set; }

        /// <summary>
        /// Each public ProcessResultItemField property is found by reflection, so adding one here
        /// is enough for the engine constructor, GetFieldValue and SetFieldValue to handle it. Its
        /// normalised name must differ from every other property's and from "ADDRESS", or building
        /// the map throws.
        /// </summary>
        [DataMember]
        public ProcessResultItemField AVC { get; set; }

        /// <summary>
        /// Reached under two keys: "ADDRESSSTR" from its own name and "ADDRESS", the engine's name
        /// for this field, which GetFieldProperties adds by hand.
        /// </summary>
        [DataMember]
        public ProcessResultItemField AddressStr { get; set; }

        [DataMember]
        public ProcessResultItemField Address1 { get; set; }

        [DataMember]
        public ProcessResultItemField Address2 { get; set; }

        [DataMember]
        public ProcessResultItemField Address3 { get; set; }

        [DataMember]
        public ProcessResultItemField Address4 { get; set; }

        [DataMember]
        public ProcessResultItemField Address5 { get; set; }

        [DataMember]
        public ProcessResultItemField Address6 { get; set; }

        [DataMember]
        public ProcessResultItemField Address7 { get; set; }

        [DataMember]
        public ProcessResultItemField Address8 { get; set; }

        [DataMember]
        public ProcessResultItemField Address9 { get; set; }

        [DataMember]
        public ProcessResultItemField Address10 { get; set; }

        [DataMember]
        public ProcessResultItemField Address11 { get; set; }

        [DataMember]
        public ProcessResultItemField Address12 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress1 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress2 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress3 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress4 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress5 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress6 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress7 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress8 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress9 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress10 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress11 { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryAddress12 { get; set; }

        [DataMember]
        public ProcessResultItemField Country { get; set; }

        [DataMember]
        public ProcessResultItemField CountryName { get; set; }

        /// <summary>
        /// Normalised key "ISO31662". Requests for "iso3166_2", "ISO3166-2" or "Iso3166_2" all land
        /// here.
        /// </summary>
        [DataMember]
        public ProcessResultItemField ISO3166_2 { get; set; }

        [DataMember]
        public ProcessResultItemField ISO3166_3 { get; set; }

        [DataMember]
        public ProcessResultItemField ISO3166_N { get; set; }

        [DataMember]
        public ProcessResultItemField SuperAdministrativeArea { get; set; }

        [DataMember]
        public ProcessResultItemField AdministrativeArea { get; set; }

        [DataMember]
        public ProcessResultItemField SubAdministrativeArea { get; set; }

        [DataMember]
        public ProcessResultItemField Locality { get; set; }

        [DataMember]
        public ProcessResultItemField DependentLocality { get; set; }

        [DataMember]
        public ProcessResultItemField DoubleDependentLocality { get; set; }

        [DataMember]
        public ProcessResultItemField Thoroughfare { get; set; }

        [DataMember]
        public ProcessResultItemField DependentThoroughfare { get; set; }

        [DataMember]
        public ProcessResultItemField Building { get; set; }

        [DataMember]
        public ProcessResultItemField Premise { get; set; }

        [DataMember]
        public ProcessResultItemField SubBuilding { get; set; }

        [DataMember]
        public ProcessResultItemField PostalCode { get; set; }

        [DataMember]
        public ProcessResultItemField PostalCodePrimary { get; set; }

        [DataMember]
        public ProcessResultItemField PostalCodeSecondary { get; set; }

        [DataMember]
        public ProcessResultItemField Organization { get; set; }

        [DataMember]
        public ProcessResultItemField PostBox { get; set; }

        [DataMember]
        public ProcessResultItemField Unmatched { get; set; }

        [DataMember]
        public ProcessResultItemField Contact { get; set; }

        [DataMember]
        public ProcessResultItemField Function { get; set; }

        [DataMember]
        public ProcessResultItemField Department { get; set; }

        [DataMember]
        public ProcessResultItemField ThoroughfareType { get; set; }

        [DataMember]
        public ProcessResultItemField ThoroughfarePreDirection { get; set; }

        [DataMember]
        public ProcessResultItemField ThoroughfareLeadingType { get; set; }

        [DataMember]
        public ProcessResultItemField ThoroughfareName { get; set; }

        [DataMember]
        public ProcessResultItemField ThoroughfareTrailingType { get; set; }

        [DataMember]
        public ProcessResultItemField ThoroughfarePostDirection { get; set; }

        [DataMember]
        public ProcessResultItemField DependentThoroughfarePreDirection { get; set; }

        [DataMember]
        public ProcessResultItemField DependentThoroughfareLeadingType { get; set; }

        [DataMember]
        public ProcessResultItemField DependentThoroughfareName { get; set; }

        [DataMember]
        public ProcessResultItemField DependentThoroughfareTrailingType { get; set; }

        [DataMember]
        public ProcessResultItemField DependentThoroughfarePostDirection { get; set; }

        [DataMember]
        public ProcessResultItemField BuildingLeadingType { get; set; }

        [DataMember]
        public ProcessResultItemField BuildingName { get; set; }

        [DataMember]
        public ProcessResultItemField BuildingTrailingType { get; set; }

        [DataMember]
        public ProcessResultItemField PremiseType { get; set; }

        [DataMember]
        public ProcessResultItemField PremiseNumber { get; set; }

        [DataMember]
        public ProcessResultItemField SubBuildingType { get; set; }

        [DataMember]
        public ProcessResultItemField SubBuildingNumber { get; set; }

        [DataMember]
        public ProcessResultItemField SubBuildingName { get; set; }

        [DataMember]
        public ProcessResultItemField OrganizationName { get; set; }

        [DataMember]
        public ProcessResultItemField OrganizationType { get; set; }

        [DataMember]
        public ProcessResultItemField PostBoxType { get; set; }

        [DataMember]
        public ProcessResultItemField PostBoxNumber { get; set; }

        [DataMember]
        public ProcessResultItemField GeoAccuracy { get; set; }

        [DataMember]
        public ProcessResultItemField GeoDistance { get; set; }

        [DataMember]
        public ProcessResultItemField Latitude { get; set; }

        [DataMember]
        public ProcessResultItemField Longitude { get; set; }

        [DataMember]
        public ProcessResultItemField SerpStatusEx { get; set; }

        [DataMember]
        public ProcessResultItemField Questionable { get; set; }

        [DataMember]
        public ProcessResultItemField GeneralDelivery { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryInstallation { get; set; }

        [DataMember]
        public ProcessResultItemField Route { get; set; }

        [DataMember]
        public ProcessResultItemField AdditionalContent { get; set; }

        [DataMember]
        public ProcessResultItemField MatchRuleLabel { get; set; }

        [DataMember]
        public ProcessResultItemField LocalityExtra { get; set; }

        [DataMember]
        public ProcessResultItemField DependentLocalityName { get; set; }

        [DataMember]
        public ProcessResultItemField DependentLocalityType { get; set; }

        [DataMember]
        public ProcessResultItemField DoubleDependentLocalityName { get; set; }

        [DataMember]
        public ProcessResultItemField DoubleDependentLocalityType { get; set; }

        [DataMember]
        public ProcessResultItemField PremiseExtra { get; set; }

        [DataMember]
        public ProcessResultItemField SubBuildingLeadingType { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryInstallationAreaName { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryInstallationType { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryInstallationQualifierName { get; set; }

        [DataMember]
        public ProcessResultItemField RouteType { get; set; }

        [DataMember]
        public ProcessResultItemField RouteNumber { get; set; }

        [DataMember]
        public ProcessResultItemField AdditionalContentType { get; set; }

        [DataMember]
        public ProcessResultItemField AdditionalContentNumber { get; set; }

        [DataMember]
        public ProcessResultItemField AutoZoneIndicator { get; set; }

        [DataMember]
        public ProcessResultItemField CarrierRoute { get; set; }

        [DataMember]
        public ProcessResultItemField CMRAIndicator { get; set; }

        [DataMember]
        public ProcessResultItemField CongressionalDistrict { get; set; }

        [DataMember]
        public ProcessResultItemField DefaultFlag { get; set; }

        [DataMember]
        public ProcessResultItemField DeliveryPointBarCode { get; set; }

        [DataMember]
        public ProcessResultItemField DPVConfirmedIndicator { get; set; }

        [DataMember]
        public ProcessResultItemField DPVFootnotes { get; set; }

        /// <summary>
        /// Case in the property name doesn't matter: the key is "ELOTCODE", so "ELOTCODE" or
        /// "elot_code" finds it.
        /// </summary>
        [DataMember]
        public ProcessResultItemField eLOTCode { get; set; }

        [DataMember]
        public ProcessResultItemField eLOTNumber { get; set; }

        [DataMember]
        public ProcessResultItemField EWSFlag { get; set; }

        [DataMember]
        public ProcessResultItemField FalsePositiveIndicator { get; set; }

        [DataMember]
        public ProcessResultItemField FIPSCountyCode { get; set; }

        [DataMember]
        public ProcessResultItemField Footnotes { get; set; }

        [DataMember]
        public ProcessResultItemField LACSLinkCode { get; set; }

        [DataMember]
        public ProcessResultItemField LACSLinkIndicator { get; set; }

        [DataMember]
        public ProcessResultItemField LACSStatus { get; set; }

        [DataMember]
        public ProcessResultItemField NoStatIndicator { get; set; }

        [DataMember]
        public ProcessResultItemField PMBNumber { get; set; }

        [DataMember]
        public ProcessResultItemField PMBType { get; set; }

        [DataMember]
        public ProcessResultItemField PrimaryAddressLine { get; set; }

        [DataMember]
        public ProcessResultItemField RecordType { get; set; }

        [DataMember]
        public ProcessResultItemField ReturnCode { get; set; }

        [DataMember]
        public ProcessResultItemField ResidentialDelivery { get; set; }

        [DataMember]
        public ProcessResultItemField SecondaryAddressLine { get; set; }

        [DataMember]
        public ProcessResultItemField SUITELinkFootnote { get; set; }

        [DataMember]
        public ProcessResultItemField VacantIndicator { get; set; }

        [DataMember]
        public ProcessResultItemField DPID { get; set; }

        [DataMember]
        public ProcessResultItemField FloorType { get; set; }

        [DataMember]
        public ProcessResultItemField FloorNumber { get; set; }

        [DataMember]
        public ProcessResultItemField LotNumber { get; set; }

        /// <summary>
        /// Its key is "POSTBOXNUM" and PostBoxNumber's is "POSTBOXNUMBER". Normalising removes only
        /// '_' and '-', so the two stay separate.
        /// </summary>
        [DataMember]
        public ProcessResultItemField PostBoxNum { get; set; }

        [DataMember]
        public ProcessResultItemField PostBoxNumberPrefix { get; set; }

        [DataMember]
        public ProcessResultItemField PostBoxNumberSuffix { get; set; }

        [DataMember]
        public ProcessResultItemField PrimaryPremise { get; set; }

        [DataMember]
        public ProcessResultItemField PrimaryPremiseSuffix { get; set; }

        [DataMember]
        public ProcessResultItemField SecondaryPremise { get; set; }

        [DataMember]
        public ProcessResultItemField SecondaryPremiseSuffix { get; set; }

        [DataMember]
        public ProcessResultItemField PreSortZone { get; set; }

        [DataMember]
        public ProcessResultItemField PrintPostZone { get; set; }

        [DataMember]
        public ProcessResultItemField Barcode { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the value of the named field, whatever its case; an unknown name gives an empty
        /// string.
        /// </summary>
        public string GetFieldValue(string fieldName)
        {
            // A null name returns an empty string before Normalise, which would throw on null.
            PropertyInfo property;
            if (fieldName == null || !s_fields.TryGetValue(Normalise(fieldName), out property))
                return string.Empty;
            // A property can still be null if a caller set it to null, so the check below covers
            // both a missing field and a missing value.
            ProcessResultItemField field = (ProcessResultItemField)property.GetValue(this, null);
            return field == null || field.Value == null ? string.Empty : field.Value;
        }

        /// <summary>
        /// Sets the value of the named field, whatever its case; an unknown name is ignored.
        /// </summary>
        public void SetFieldValue(string fieldName, string value)
        {
            // Unknown or null names return quietly, so a misspelt name fails without any signal;
            // callers can't tell from here whether the value was stored.
            PropertyInfo property;
            if (fieldName == null || !s_fields.TryGetValue(Normalise(fieldName), out property))
                return;
            // Fields are normally present from Initialise. When a caller has set the property to
            // null, a new empty field is stored first so the value has somewhere to go.
            ProcessResultItemField field = (ProcessResultItemField)property.GetValue(this, null);
            if (field == null)
            {
                field = new ProcessResultItemField();
                property.SetValue(this, field, null);
            }
            // Only Value changes. Any other data on an existing field object is kept as it was.
            field.Value = value;
        }

        /// <summary>
        /// Gives every field a value: a copy of the source item's field, or an empty field.
        /// </summary>
        private void Initialise(ProcessResultItem pri)
        {
            // The formatting info is copied, not shared, so a change to the copy doesn't reach the
            // source. When pri.FIS2FormattingInfo is null, the copy constructor gets null and
            // fills empty strings and false.
            FIS2FormattingInfo = pri == null ? new FIS2FormattingInfo() : new FIS2FormattingInfo(pri.FIS2FormattingInfo);
            // AddressStr sits in the map under two keys. Distinct drops the repeat, and a second
            // pass would only store another copy of the same source field.
            foreach (PropertyInfo property in s_fields.Values.Distinct())
            {
                // When there is no source item, the source field is null, and new
                // ProcessResultItemField(null) makes an empty field. Each property gets a new
                // object, so the copy and the source never share field objects.
                ProcessResultItemField source = pri == null ? null : (ProcessResultItemField)property.GetValue(pri, null);
                property.SetValue(this, new ProcessResultItemField(source), null);
            }
        }

        /// <summary>
        /// Matches are made this way for map keys and for lookups alike, so names that differ only
        /// by '_', '-', surrounding spaces or case resolve to one property.
        /// </summary>
        private static string Normalise(string fieldName)
        {
            // Worked example: " iso3166-2 " becomes " iso31662 " after the replacements,
            // "iso31662" after Trim and "ISO31662" at the end. ToUpperInvariant keeps the result
            // the same under any thread culture. A null fieldName throws here, which is why both
            // name lookups check for null first.
            return fieldName.Replace("_", "").Replace("-", "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Runs once, from the static field initialiser. Any exception here, such as a duplicate
        /// key, leaves the type unusable for the life of the process.
        /// </summary>
        private static Dictionary<string, PropertyInfo> GetFieldProperties()
        {
            Dictionary<string, PropertyInfo> fields = new Dictionary<string, PropertyInfo>();
            // Only public instance properties are scanned. Static or non-public properties are
            // never keys, even when their type is ProcessResultItemField.
            foreach (PropertyInfo property in typeof(ProcessResultItem).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Add throws on a duplicate key. Two properties whose names normalise alike, such
                // as ISO3166_2 and ISO3166-2 style variants, can't both exist.
                if (property.PropertyType == typeof(ProcessResultItemField))
                    fields.Add(Normalise(property.Name), property);
            }
            // The engine calls the whole-address field "Address", but the property is AddressStr,
            // so this key is added by hand. No current property normalises to "ADDRESS", because
            // Address1 to Address12 become "ADDRESS1" to "ADDRESS12". A new property named Address
            // would make this Add throw.
            fields.Add("ADDRESS", typeof(ProcessResultItem).GetProperty("AddressStr"));
            // Lookups and Values enumeration both run against this one shared dictionary, and
            // nothing in the type writes to it after this point.
            return fields;
        }

        #endregion
    }
}
