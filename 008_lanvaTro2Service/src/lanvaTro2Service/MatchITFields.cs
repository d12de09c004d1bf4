/*
 * Defines the catalogue of field names the service recognises, plus a lazily built, lock-guarded
 * registry. The registry maps each lowercase name to a MatchITField holding its type, score
 * component and column width. The first call to any GetFields overload or to VerifyFieldName runs
 * InitialiseFields, which fills the shared static dictionary once and sets a flag so later calls
 * reuse it. Lookups lowercase the caller's name before searching, so names match regardless of
 * case. An unregistered name makes GetFields(List) throw UnknownFieldNameException, while
 * VerifyFieldName just returns false.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Field = lanvaTro2Service.MatchITFields.MatchITField;

namespace lanvaTro2Service
{
	/// <summary>
	/// The const strings are the mixed-case spellings stored in MatchITField.Name, and their
	/// lowercase forms are the dictionary keys, so two constants that differ only in case would
	/// collide as keys.
	/// </summary>
	static public class MatchITFields
	{
		// All Key Field names.
		public const string MK_NAME_KEY = "mkNameKey";
		public const string MK_ORG_KEY = "mkOrganizationKey";
		public const string MK_ADDR_KEY = "mkAddressKey";

		/// <summary>
		/// These and all the other MK_ constants are registered as KeyField in InitialiseFields, 36
		/// entries in all. The standard names further down are registered as StandardField, and
		/// PASS_THROUGH_FIELD alone as PassThroughField.
		/// </summary>
		public const string MK_PHON_STREET = "mkPhoneticStreet";
		public const string MK_PHON_TOWN = "mkPhoneticTown";
		public const string MK_POST_OUT = "mkPostOut";
		public const string MK_POST_IN = "mkPostIn";

		public const string MK_NAME_1 = "mkName1";
		public const string MK_NAME_2 = "mkName2";
		public const string MK_NAME_3 = "mkName3";
		public const string MK_ORG_NAME_1 = "mkOrgName1";
		public const string MK_ORG_NAME_2 = "mkOrgName2";
		public const string MK_ORG_NAME_3 = "mkOrgName3";

		public const string MK_NORMALIZED_NAME = "mkNormalizedName";
		public const string MK_NORMALIZED_FIRST_NAME = "mkNormalizedFirstName";
		public const string MK_NORMALIZED_MIDDLE_NAME = "mkNormalizedMiddleName";
		public const string MK_NORMALIZED_LAST_NAME = "mkNormalizedLastName";
		public const string MK_GENDER = "mkGender";
		public const string MK_SUFFIX = "mkSuffix";

		public const string MK_NORMALIZED_ORG = "mkNormalizedOrganization";
		public const string MK_NORMALIZED_ORG_TIGHT = "mkNormalizedOrganizationTight";
		public const string MK_NORMALIZED_ORG_1_TIGHT = "mkNormalizedOrg1Tight";
		public const string MK_NORMALIZED_ORG_2_TIGHT = "mkNormalizedOrg2Tight";
		public const string MK_NORMALIZED_ORG_3_TIGHT = "mkNormalizedOrg3Tight";

		public const string MK_FLAT_NO = "mkFlatNo";
		public const string MK_PREMISE = "mkPremise";
		public const string MK_DATA_FLAGS = "mkDataFlags";
		public const string MK_DATA_FLAGS_TIGHT = "mkDataFlagsTight";
		public const string MK_FIRST_NAME_INI = "mkFirstNameIni";

		public const string MK_ORG_ACRONYM = "mkOrgAcronym";

		public const string MK_TELEPHONE = "mkTelephone";
		public const string MK_TELEPHONE_AREA_CODE = "mkTelAreaCode";
		public const string MK_TELEPHONE_LOCAL_NUMBER = "mkTelLocalNumber";

		public const string MK_EMAIL = "mkEmail";
		public const string MK_EMAIL_USER = "mkEmailUser";
		public const string MK_EMAIL_DOMAIN = "mkEmailDomain";

		// All Standard Field names.
		public const string UNIQUE_REF = "UniqueRef";

		/// <summary>
		/// In the registry, UniqueRef, Prefix, Qualification, Suffix, SecondPrefix, Department,
		/// JobTitle and Fax get ScoreComponent None. Every other standard name carries one
		/// component bit; for example, Country is filed under Address rather than having a bit of
		/// its own.
		/// </summary>
		public const string FULL_NAME = "FullName";
		public const string SALUTATION = "Salutation";
		public const string CONTACT = "Contact";
		public const string PREFIX = "Prefix";
		public const string LAST_NAME = "LastName";
		public const string FIRST_NAMES = "FirstNames";
		public const string MIDDLE_NAMES = "MiddleNames";
		public const string INITIALS = "Initials";
		public const string QUALIFICATION = "Qualification";
		public const string SUFFIX = "Suffix";
		public const string DATE_OF_BIRTH = "DateOfBirth";

		public const string SECOND_PREFIX = "SecondPrefix";
		public const string SECOND_LAST_NAME = "SecondLastName";
		public const string SECOND_FIRST_NAMES = "SecondFirstNames";
		public const string SECOND_INITIALS = "SecondInitials";

		public const string ORGANIZATION = "Organization";
		public const string DEPARTMENT = "Department";
		public const string JOB_TITLE = "JobTitle";

		public const string ADDRESS_1 = "Address1";
		public const string ADDRESS_2 = "Address2";
		public const string ADDRESS_3 = "Address3";
		public const string ADDRESS_4 = "Address4";
		public const string ADDRESS_5 = "Address5";
		public const string ADDRESS_6 = "Address6";
		public const string ADDRESS_7 = "Address7";
		public const string ADDRESS_8 = "Address8";
		public const string ADDRESS_9 = "Address9";

		public const string FLAT_NO = "FlatNo";
		public const string PREMISE = "Premise";
		public const string THOROUGHFARE = "Thoroughfare";
		public const string TOWN = "Town";
		public const string REGION = "Region";
		public const string POSTCODE = "Postcode";
		public const string COUNTRY = "Country";

		public const string TELEPHONE = "Telephone";
		public const string FAX = "Fax";

		public const string EMAIL = "Email";
		public const string USERNAME = "Username";
		public const string DOMAIN = "Domain";

		/// <summary>
		/// The nine custom names map one-to-one onto the CustomField1 to CustomField9 bits, 0x80 up
		/// to 0x8000, so no two custom fields share a component bit.
		/// </summary>
		public const string CUSTOM_FIELD_1 = "CustomField1";
		public const string CUSTOM_FIELD_2 = "CustomField2";
		public const string CUSTOM_FIELD_3 = "CustomField3";
		public const string CUSTOM_FIELD_4 = "CustomField4";
		public const string CUSTOM_FIELD_5 = "CustomField5";
		public const string CUSTOM_FIELD_6 = "CustomField6";
		public const string CUSTOM_FIELD_7 = "CustomField7";
		public const string CUSTOM_FIELD_8 = "CustomField8";
		public const string CUSTOM_FIELD_9 = "CustomField9";

		/// <summary>
		/// This is the only field registered as PassThroughField. Its MatchITField is built with
		/// GetSetValueFns set to null, so code reading the accessors must handle null for this
		/// entry.
		/// </summary>
		public const string PASS_THROUGH_FIELD = "PassThroughField";

		//--------------------------------------------------------------------------------------------------
		/// <summary>
		/// Dictionary of MatchIT Field names with corresponding field information
		/// </summary>

		private static bool m_fieldsLoaded = false;
		/// <summary>
		/// Guards both the loaded flag and the filling of m_fields, so concurrent first callers
		/// cannot interleave Clear and Add on the shared dictionary.
		/// </summary>
		private static readonly object m_fieldsLock = new object();
		/// <summary>
		/// Keyed by lowercase field name, with the MatchITField structs as values; it is built once
		/// and then shared by every caller of this class.
		/// </summary>
		private static Dictionary<string, MatchITField> m_fields = new Dictionary<string, MatchITField>();

		/// <summary>
		/// Returns the shared registry itself rather than a copy, so any change a caller makes to
		/// it is seen by every later lookup and by the other overloads.
		/// </summary>
		public static Dictionary<string, MatchITField> GetFields()
		{
			InitialiseFields();
			return m_fields;
		}

		/// <summary>
		/// Builds a new dictionary holding only the entries whose FieldType matches, with keys
		/// still lowercase. For example, KeyField yields the 36 MK_ entries and PassThroughField
		/// yields only "passthroughfield". Because the result is a new dictionary, changing it
		/// leaves the registry untouched.
		/// </summary>
		public static Dictionary<string, MatchITField> GetFields(MatchITField.MatchITFieldTypes fieldType)
		{
			InitialiseFields();
			return m_fields.Where(
				f => f.Value.FieldType == fieldType
                ).ToDictionary(f => f.Key, f => f.Value);
		}

		/// <summary>
		/// Resolves each requested name case-insensitively into a new dictionary keyed by its
		/// lowercase form, and an empty list gives an empty dictionary. A name missing from the
		/// registry aborts the whole call with UnknownFieldNameException, quoting the caller's
		/// spelling. Two requests that lower to the same key, such as "Town" and "TOWN", make the
		/// second Add throw ArgumentException.
		/// </summary>
		public static Dictionary<string, MatchITField> GetFields(List<string> fieldNames)
		{
			InitialiseFields();
			Dictionary <string, MatchITField>fields = new Dictionary<string, MatchITField>();
			foreach (string fieldName in fieldNames)
			{
				// For example, "PostCode" lowers to "postcode", which is a key, so the entry is
				// added under "postcode". "Postal" has no key, so the exception is thrown and no
				// partial result is returned.
				if (m_fields.ContainsKey(fieldName.ToLower()))
					fields.Add(fieldName.ToLower(), m_fields[fieldName.ToLower()]);
				else
					throw new UnknownFieldNameException(string.Format("Error retrieving field - The field name '{0}' is not recognised", fieldName));
			}
			return fields;
		}

		/// <summary>
		/// Returns true only when the lowercased name is registered with exactly the given type.
		/// Keys are unique, so Count() is always 0 or 1. For example, ("mkEmail", KeyField) gives
		/// true but ("mkEmail", StandardField) gives false. The Where scans every entry instead of
		/// doing a keyed lookup.
		/// </summary>
		public static bool VerifyFieldName(string fieldName, MatchITField.MatchITFieldTypes fieldType)
		{
			InitialiseFields();
			return m_fields.Where(
				f => f.Key == fieldName.ToLower() && f.Value.FieldType == fieldType
                ).Count() == 1;
		}

		/// <summary>
		/// Fills m_fields on first use. The flag is checked inside the lock, so every call takes
		/// the lock. A caller that arrives while another thread is loading waits, then returns at
		/// the flag check.
		/// </summary>
		private static void InitialiseFields()
		{
			lock (m_fieldsLock)
			{
			if (m_fieldsLoaded)
				return;

			// Clear removes any entries left by an earlier attempt that stopped before the flag
			// was set. Dictionary.Add throws on a duplicate key, so without this a retry would
			// fail on its first name.
			m_fields.Clear();
			//                      Field name              Field type              Score Component                     Col Width
			m_fields.Add(MK_NAME_KEY.ToLower(),               new MatchITField(MK_NAME_KEY,               MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Name, 50));
			m_fields.Add(MK_ORG_KEY.ToLower(),                new MatchITField(MK_ORG_KEY,                MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 50));
			m_fields.Add(MK_ADDR_KEY.ToLower(),               new MatchITField(MK_ADDR_KEY,               MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Address, 50));
			m_fields.Add(MK_PHON_STREET.ToLower(),            new MatchITField(MK_PHON_STREET,            MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(MK_PHON_TOWN.ToLower(),              new MatchITField(MK_PHON_TOWN,              MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			// The two key fields mkPostOut and mkPostIn share the Postcode bit; the standard
			// Postcode field is the only other entry carrying that bit.
			m_fields.Add(MK_POST_OUT.ToLower(),               new MatchITField(MK_POST_OUT,               MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Postcode, 50));
			m_fields.Add(MK_POST_IN.ToLower(),                new MatchITField(MK_POST_IN,                MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Postcode, 50));
			m_fields.Add(MK_NAME_1.ToLower(),                 new MatchITField(MK_NAME_1,                 MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Name, 50));
			m_fields.Add(MK_NAME_2.ToLower(),                 new MatchITField(MK_NAME_2,                 MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Name, 50));
			m_fields.Add(MK_NAME_3.ToLower(),                 new MatchITField(MK_NAME_3,                 MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Name, 50));
			m_fields.Add(MK_ORG_NAME_1.ToLower(),             new MatchITField(MK_ORG_NAME_1,             MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 50));
			m_fields.Add(MK_ORG_NAME_2.ToLower(),             new MatchITField(MK_ORG_NAME_2,             MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 50));
			m_fields.Add(MK_ORG_NAME_3.ToLower(),             new MatchITField(MK_ORG_NAME_3,             MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 50));
			m_fields.Add(MK_NORMALIZED_NAME.ToLower(),        new MatchITField(MK_NORMALIZED_NAME,        MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Name, 255));
			m_fields.Add(MK_NORMALIZED_FIRST_NAME.ToLower(),  new MatchITField(MK_NORMALIZED_FIRST_NAME,  MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Name, 255));
			m_fields.Add(MK_NORMALIZED_MIDDLE_NAME.ToLower(), new MatchITField(MK_NORMALIZED_MIDDLE_NAME, MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Name, 255));
			m_fields.Add(MK_NORMALIZED_LAST_NAME.ToLower(),   new MatchITField(MK_NORMALIZED_LAST_NAME,   MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Name, 255));
			// The gender and suffix keys, like the two data-flags keys, carry ScoreComponent None,
			// so no single component bit selects them.
			m_fields.Add(MK_GENDER.ToLower(),                 new MatchITField(MK_GENDER,                 MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.None, 50));
			m_fields.Add(MK_SUFFIX.ToLower(),                 new MatchITField(MK_SUFFIX,                 MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.None, 50));
			m_fields.Add(MK_NORMALIZED_ORG.ToLower(),         new MatchITField(MK_NORMALIZED_ORG,         MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 255));
			m_fields.Add(MK_NORMALIZED_ORG_TIGHT.ToLower(),   new MatchITField(MK_NORMALIZED_ORG_TIGHT,   MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 255));
			m_fields.Add(MK_NORMALIZED_ORG_1_TIGHT.ToLower(), new MatchITField(MK_NORMALIZED_ORG_1_TIGHT, MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 100));
			m_fields.Add(MK_NORMALIZED_ORG_2_TIGHT.ToLower(), new MatchITField(MK_NORMALIZED_ORG_2_TIGHT, MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 100));
			m_fields.Add(MK_NORMALIZED_ORG_3_TIGHT.ToLower(), new MatchITField(MK_NORMALIZED_ORG_3_TIGHT, MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 100));
			m_fields.Add(MK_FLAT_NO.ToLower(),                new MatchITField(MK_FLAT_NO,                MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Address, 50));
			m_fields.Add(MK_PREMISE.ToLower(),                new MatchITField(MK_PREMISE,                MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Address, 50));
			m_fields.Add(MK_DATA_FLAGS.ToLower(),              new MatchITField(MK_DATA_FLAGS,              MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.None, 20));
			m_fields.Add(MK_DATA_FLAGS_TIGHT.ToLower(),        new MatchITField(MK_DATA_FLAGS_TIGHT,        MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.None, 20));
			// Key-field column widths range from 5 here up to 255 for the normalised name,
			// normalised organisation, email and email domain keys; the email user key gets 64.
			m_fields.Add(MK_FIRST_NAME_INI.ToLower(),         new MatchITField(MK_FIRST_NAME_INI,         MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Name, 5));
			m_fields.Add(MK_ORG_ACRONYM.ToLower(),            new MatchITField(MK_ORG_ACRONYM,            MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Organization, 20));
			m_fields.Add(MK_TELEPHONE.ToLower(),              new MatchITField(MK_TELEPHONE,              MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Telephone, 100));
			m_fields.Add(MK_TELEPHONE_AREA_CODE.ToLower(),    new MatchITField(MK_TELEPHONE_AREA_CODE,    MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Telephone, 50));
			m_fields.Add(MK_TELEPHONE_LOCAL_NUMBER.ToLower(), new MatchITField(MK_TELEPHONE_LOCAL_NUMBER, MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Telephone, 50));
			m_fields.Add(MK_EMAIL.ToLower(),                  new MatchITField(MK_EMAIL,                  MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Email, 255));
			m_fields.Add(MK_EMAIL_USER.ToLower(),             new MatchITField(MK_EMAIL_USER,             MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Email, 64));
			m_fields.Add(MK_EMAIL_DOMAIN.ToLower(),           new MatchITField(MK_EMAIL_DOMAIN,           MatchITField.MatchITFieldTypes.KeyField, MatchITField.MatchITFieldScoreComponents.Email, 255));

			//                      Field name          Field type              Score Component                     Col Width
			m_fields.Add(UNIQUE_REF.ToLower(), new MatchITField(UNIQUE_REF, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.None, 100));
			// Standard fields get a column width of 100, except Email and Domain, which get 255.
			m_fields.Add(FULL_NAME.ToLower(), new MatchITField(FULL_NAME, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(SALUTATION.ToLower(), new MatchITField(SALUTATION, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(CONTACT.ToLower(), new MatchITField(CONTACT, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(PREFIX.ToLower(), new MatchITField(PREFIX, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.None, 100));
			m_fields.Add(LAST_NAME.ToLower(), new MatchITField(LAST_NAME, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(FIRST_NAMES.ToLower(), new MatchITField(FIRST_NAMES, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(MIDDLE_NAMES.ToLower(), new MatchITField(MIDDLE_NAMES, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(INITIALS.ToLower(), new MatchITField(INITIALS, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(QUALIFICATION.ToLower(), new MatchITField(QUALIFICATION, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.None, 100));
			m_fields.Add(SUFFIX.ToLower(), new MatchITField(SUFFIX, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.None, 100));
			m_fields.Add(DATE_OF_BIRTH.ToLower(), new MatchITField(DATE_OF_BIRTH, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.DateOfBirth, 100));
			m_fields.Add(SECOND_PREFIX.ToLower(), new MatchITField(SECOND_PREFIX, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.None, 100));
			m_fields.Add(SECOND_LAST_NAME.ToLower(), new MatchITField(SECOND_LAST_NAME, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(SECOND_FIRST_NAMES.ToLower(), new MatchITField(SECOND_FIRST_NAMES, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(SECOND_INITIALS.ToLower(), new MatchITField(SECOND_INITIALS, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Name, 100));
			m_fields.Add(ORGANIZATION.ToLower(), new MatchITField(ORGANIZATION, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Organization, 100));
			m_fields.Add(DEPARTMENT.ToLower(), new MatchITField(DEPARTMENT, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.None, 100));
			m_fields.Add(JOB_TITLE.ToLower(), new MatchITField(JOB_TITLE, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.None, 100));
			m_fields.Add(ADDRESS_1.ToLower(), new MatchITField(ADDRESS_1, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(ADDRESS_2.ToLower(), new MatchITField(ADDRESS_2, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(ADDRESS_3.ToLower(), new MatchITField(ADDRESS_3, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(ADDRESS_4.ToLower(), new MatchITField(ADDRESS_4, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(ADDRESS_5.ToLower(), new MatchITField(ADDRESS_5, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(ADDRESS_6.ToLower(), new MatchITField(ADDRESS_6, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(ADDRESS_7.ToLower(), new MatchITField(ADDRESS_7, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(ADDRESS_8.ToLower(), new MatchITField(ADDRESS_8, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(ADDRESS_9.ToLower(), new MatchITField(ADDRESS_9, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(FLAT_NO.ToLower(), new MatchITField(FLAT_NO, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(PREMISE.ToLower(), new MatchITField(PREMISE, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(THOROUGHFARE.ToLower(), new MatchITField(THOROUGHFARE, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(TOWN.ToLower(), new MatchITField(TOWN, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(REGION.ToLower(), new MatchITField(REGION, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(POSTCODE.ToLower(), new MatchITField(POSTCODE, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Postcode, 100));
			m_fields.Add(COUNTRY.ToLower(), new MatchITField(COUNTRY, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Address, 100));
			m_fields.Add(TELEPHONE.ToLower(), new MatchITField(TELEPHONE, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Telephone, 100));
			// Fax stays a standard field but carries None, unlike Telephone, so it sets no
			// component bit.
			m_fields.Add(FAX.ToLower(), new MatchITField(FAX, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.None, 100));
			m_fields.Add(EMAIL.ToLower(), new MatchITField(EMAIL, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Email, 255));
			m_fields.Add(USERNAME.ToLower(), new MatchITField(USERNAME, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Email, 100));
			m_fields.Add(DOMAIN.ToLower(), new MatchITField(DOMAIN, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.Email, 255));
			m_fields.Add(CUSTOM_FIELD_1.ToLower(), new MatchITField(CUSTOM_FIELD_1, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.CustomField1, 100));
			m_fields.Add(CUSTOM_FIELD_2.ToLower(), new MatchITField(CUSTOM_FIELD_2, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.CustomField2, 100));
			m_fields.Add(CUSTOM_FIELD_3.ToLower(), new MatchITField(CUSTOM_FIELD_3, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.CustomField3, 100));
			m_fields.Add(CUSTOM_FIELD_4.ToLower(), new MatchITField(CUSTOM_FIELD_4, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.CustomField4, 100));
			m_fields.Add(CUSTOM_FIELD_5.ToLower(), new MatchITField(CUSTOM_FIELD_5, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.CustomField5, 100));
			m_fields.Add(CUSTOM_FIELD_6.ToLower(), new MatchITField(CUSTOM_FIELD_6, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.CustomField6, 100));
			m_fields.Add(CUSTOM_FIELD_7.ToLower(), new MatchITField(CUSTOM_FIELD_7, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.CustomField7, 100));
			m_fields.Add(CUSTOM_FIELD_8.ToLower(), new MatchITField(CUSTOM_FIELD_8, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.CustomField8, 100));
			m_fields.Add(CUSTOM_FIELD_9.ToLower(), new MatchITField(CUSTOM_FIELD_9, MatchITField.MatchITFieldTypes.StandardField, MatchITField.MatchITFieldScoreComponents.CustomField9, 100));

			//                      Field name          Field type                      Score Component                     Col Width
			m_fields.Add(PASS_THROUGH_FIELD.ToLower(), new MatchITField(PASS_THROUGH_FIELD, MatchITField.MatchITFieldTypes.PassThroughField, MatchITField.MatchITFieldScoreComponents.None, 100));

            // Set only after every Add has succeeded. If any Add throws, the flag stays false and
            // the next call clears and rebuilds the dictionary.
            m_fieldsLoaded = true;
			}
		}

		/// <summary>
		/// Immutable description of one registered field. Being a struct, it is copied whenever it
		/// is read out of the dictionary, and default(MatchITField) has a null Name and null
		/// GetSetValueFns.
		/// </summary>
		public struct MatchITField
		{
			public readonly string Name;
			public readonly MatchITFieldTypes FieldType;
			public readonly MatchITFieldScoreComponents ScoreComponent;
			public readonly int ColumnWidth;
			/// <summary>
			/// Accessor functions returned by Record.GetSetFunctions for this field's name; null
			/// for a PassThroughField.
			/// </summary>
			public readonly Record.GetSetRecordFunctions GetSetValueFns;

			/// <summary>
			/// Decides which registration block a field belongs to and whether it gets accessors;
			/// only PassThroughField skips Record.GetSetFunctions.
			/// </summary>
			public enum MatchITFieldTypes
			{
				StandardField,
				KeyField,
				PassThroughField
			}

			/// <summary>
			/// Each non-None member is a distinct single bit, so several components can be combined
			/// with bitwise OR and tested with AND. For example, Name | Postcode is 0x09; 0x09
			/// &amp; Postcode is non-zero, while 0x09 &amp; Email is 0.
			/// </summary>
			public enum MatchITFieldScoreComponents
			{
				/// <summary>
				/// None is zero and so is not a bit of its own: ANDing any mask with None gives 0,
				/// and None only appears in a combined value as the absence of every other bit.
				/// </summary>
				None			= 0,
				Name			= 0x00000001,
				Organization	= 0x00000002,
				Address			= 0x00000004,
				Postcode		= 0x00000008,
				Telephone		= 0x00000010,
				DateOfBirth		= 0x00000020,
				Email			= 0x00000040, 
				CustomField1	= 0x00000080,
				CustomField2	= 0x00000100,
				CustomField3	= 0x00000200,
				CustomField4	= 0x00000400,
				CustomField5	= 0x00000800,
				CustomField6	= 0x00001000,
				CustomField7	= 0x00002000,
				CustomField8	= 0x00004000,
				CustomField9	= 0x00008000
			}

			/// <summary>
			/// Copies the four descriptive values. Unless the type is PassThroughField, it also
			/// asks Record.GetSetFunctions for accessors, using the name as given rather than
			/// lowercased. During InitialiseFields this runs once for each non-pass-through entry,
			/// inside the lock.
			/// </summary>
			public MatchITField(string name, MatchITFieldTypes fieldType, MatchITFieldScoreComponents scoreComponent, int columnWidth)
			{
				this.Name = name;
				this.FieldType = fieldType;
				this.ScoreComponent = scoreComponent;
				this.ColumnWidth = columnWidth;
				this.GetSetValueFns = (fieldType != MatchITFieldTypes.PassThroughField) ? Record.GetSetFunctions(name) : null;
			}
		}

		/// <summary>
		/// Thrown by GetFields(List&lt;string&gt;) when a requested name has no registry entry; the
		/// three constructors pass their arguments to the matching Exception base constructors.
		/// </summary>
		public class UnknownFieldNameException : Exception
		{
			public UnknownFieldNameException() {  }
			public UnknownFieldNameException(string message) : base(message) { }
			public UnknownFieldNameException(string message, Exception inner) : base(message, inner) { }
		}
	}
}
