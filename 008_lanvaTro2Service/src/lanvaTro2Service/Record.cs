/*
 * Holds one contact record as plain string fields and moves it into and out of a matchIT.Record
 * COM object for key generation and pairwise scoring. A record is filled from a Searching.Record,
 * XML attributes, a data reader or the name-keyed getter/setter table. Generate then runs the
 * engine's loose and tight generators, reads the derived matching and key fields back, and works
 * out the maximum possible score. Compare writes both records back into their COM objects and
 * scores the pair. Every getter ORs a score-component bit into a per-record mask whenever its
 * field is non-empty. That shared mask decides tight versus loose handling and which match weights
 * count toward the maximum score.
 */
namespace lanvaTro2Service
{
	using System;
	using System.Collections.Generic;
    using System.Text;
	using System.Text.RegularExpressions;
    using System.Xml;

    using matchIT;

	/// <summary>
	/// Each instance that an Engine constructor builds owns one matchIT.Record, which Dispose
	/// releases. Instances made with the parameterless constructor have no engine and no COM
	/// record, so they can only hold and copy string values. Generate must run before Compare when
	/// the maximum score matters, because Compare reports the m_maxScore that Generate computed.
	/// </summary>
	public sealed class Record : IDisposable 
	{
        /// <summary>
        /// Sum of the match weights worked out by CalculateMaxScore at the end of Generate. It
        /// stays 0 until Generate has run.
        /// </summary>
        private double m_maxScore;
        /// <summary>
        /// Set once the COM record has been released, so that a later Dispose or the finalizer does
        /// nothing.
        /// </summary>
        private bool m_disposed;
		/// <summary>
		/// The COM record that Apply writes into and that GetFields and GetTightFields read from.
		/// It is null for parameterless-constructed records and after Dispose.
		/// </summary>
		private matchIT.Record m_record;
		/// <summary>
		/// All-empty template built with the parameterless constructor. Clear copies its initial
		/// empty strings over every copied field.
		/// </summary>
		private static Record BlankRecord = new Record();
		/// <summary>
		/// Supplies the loose and tight COM handles, their settings and the data source's field
		/// mappings and match weights. It is null unless an Engine constructor was used.
		/// </summary>
		private Engine m_engine;
		private matchIT.CompareResult m_compareResult;
		private matchIT.MultiLevelMatchingResults m_mlmResults;
		private matchIT.Scores m_scores;
        /// <summary>
        /// Built on the first call to DeterminePostCodeType and then reused for the life of this
        /// instance.
        /// </summary>
        private Regex m_postcodeRegex;
        /// <summary>
        /// Bitmask of the score components whose fields were non-empty when last read through a
        /// getter. Generate resets it to zero, and getters only ever add bits to it. Compare and
        /// Apply() compare it with the organization mask, and CalculateMaxScore intersects it with
        /// the mapped components.
        /// </summary>
        private int m_scoreComponentsAssigned;
        /// <summary>
        /// Copied from the data source at construction. When true, GetFields fills an empty PostOut
        /// from the cleaned Postcode.
        /// </summary>
        private bool m_CopyPostcode;

		/// <summary>
		/// Snapshot of one comparison. It copies the per-component doubles out of the COM scores
		/// object so that they survive the release of that object. Compare sets Max and the name
		/// results after construction.
		/// </summary>
		public class CompareResults
		{
			public double Total  { get; set; }
			public double Max    { get; set; }
			public double Name   { get; set; }
			public double Organization  { get; set; }
            public double Address  { get; set; }
            public double Postcode   { get; set; }
            public double Email  { get; set; }
            public double Telephone   { get; set; }
            public double DOB  { get; set; }
            public double CustomField1   { get; set; }
            public double CustomField2  { get; set; }
            public double CustomField3  { get; set; }
            public double CustomField4   { get; set; }
            public double CustomField5   { get; set; }
            public double CustomField6   { get; set; }
            public double CustomField7   { get; set; }
            public double CustomField8   { get; set; }
            public double CustomField9   { get; set; }

			/// <summary>
			/// Holds semicolon-joined comparison outcomes: last;first;middle for the person name
			/// and name1;name2;name3 for the organisation.
			/// </summary>
			public struct NameResults
			{
				public string NameResult;
				public string OrgResult;
			}
			public NameResults NameComparisonResults;

			/// <summary>
			/// Copies every score from the COM MatchingScores into plain properties. Max is left at
			/// 0 for the caller to set.
			/// </summary>
			[CLSCompliant(false)]
			public CompareResults(matchIT.MatchingScores scores)
			{
				Total  = scores.Total;
				Name   = scores.Name;
				Organization  = scores.Organization;
                Address  = scores.Address;
                Postcode   = scores.Postcode;
                Email  = scores.Email;
                Telephone   = scores.Telephone;
                DOB  = scores.DateOfBirth;
                CustomField1   = scores.CustomFields.Field1;
                CustomField2  = scores.CustomFields.Field2;
                CustomField3  = scores.CustomFields.Field3;
                CustomField4   = scores.CustomFields.Field4;
                CustomField5   = scores.CustomFields.Field5;
                CustomField6   = scores.CustomFields.Field6;
                CustomField7   = scores.CustomFields.Field7;
                CustomField8   = scores.CustomFields.Field8;
                CustomField9   = scores.CustomFields.Field9;
			}
		}

		/// <summary>
		/// Pairs a getter delegate with a setter delegate so that a field can be read or written by
		/// its lowercase name through the static lookup table.
		/// </summary>
		public class GetSetRecordFunctions
		{
			public GetValueFn GetFunction;
			public PutValueFn SetFunction;
			public GetSetRecordFunctions(GetValueFn getFunction, PutValueFn setFunction) 
			{ 
				GetFunction = getFunction;
				SetFunction = setFunction;
			}
		};

        /// <summary>
        /// Exposes the score-component bitmask that the getters build up. It holds only the bits
        /// set since the last Generate.
        /// </summary>
        public int ScoreComponentsAssigned
		{		
            get { return m_scoreComponentsAssigned; }
        }

        /// <summary>
        /// Nine address lines, read and written through Address1 to Address9 at indexes 0 to 8.
        /// CommonCopy copies element by element up to Length, so both records need arrays of the
        /// same size.
        /// </summary>
        public string[] Address = { "", "", "", "", "", "", "", "", "" };

        /// <summary>
        /// Returns the weight total from the last Generate, or 0 if Generate has not run.
        /// </summary>
        public double MaxScorePossible
        {
            get { return m_maxScore; }
        }

		// All fields are public for performance reasons
		public string 	UniqueRef   ="";
		public string 	FullName  ="";
		public string 	Salutation  ="";
		public string 	Contact  ="";
		public string 	Prefix  ="";
		public string 	LastName  ="";
		public string 	FirstNames  ="";
		public string 	MiddleNames  ="";
		public string 	Initials  ="";
		public string 	Qualification  ="";
		public string 	Suffix  ="";
		public string 	SecondPrefix  ="";
		public string 	SecondLastName  ="";
		public string 	SecondFirstNames  ="";
		public string 	SecondInitials   ="";
		public string 	Organization   ="";
		public string 	Department   ="";
		public string 	JobTitle   ="";
		public string 	FlatNo    ="";
		public string 	Premise    ="";
		public string 	Thoroughfare    ="";
		public string 	Town    ="";
		public string 	Region    ="";
		public string 	Postcode    ="";
		public string 	Country    ="";
		public string 	Telephone    ="";
		public string 	Fax    ="";
		public string 	Email    ="";
		public string 	DateOfBirth    ="";
		public string 	Username    ="";
		public string 	Domain    ="";
		public string 	CustomField1    ="";
		public string 	CustomField2    ="";
		public string 	CustomField3    ="";
		public string 	CustomField4    ="";
		public string 	CustomField5    ="";
		public string 	CustomField6    ="";
		public string 	CustomField7    ="";
		public string 	CustomField8    ="";
		public string 	CustomField9    ="";
		/// <summary>
		/// The fields from here down are derived values. GetFields and GetTightFields fill them
		/// after generation, and Apply pushes DataFlags, the normalised organisation and name,
		/// gender, postcode parts and phone parts back into the COM record.
		/// </summary>
		public string 	DataFlags    ="";
		public string 	DataFlagsTight   ="";
		public string 	NormalizedOrganization    ="";
		public string 	NormalizedOrganizationTight    ="";
		public string 	NormalizedOrg1Tight    ="";
		public string 	NormalizedOrg2Tight    ="";
		public string 	NormalizedOrg3Tight    ="";
		public string 	NormalizedName    ="";
		public string 	NormalizedFirstName    ="";
		public string 	NormalizedMiddleName    ="";
		public string 	NormalizedLastName   ="";
		public string 	Gender    ="";
		public string 	PostIn    ="";
		public string 	PostOut    ="";
		public string 	FirstNameFound   ="";
		public string 	TelAreaCode    ="";
		public string 	TelLocalNumber    ="";
		public string 	FaxAreaCode   ="";
		public string 	FaxLocalNumber   ="";
		public string 	NameKey   ="";
		public string 	PhoneticLastName   ="";
		public string 	PhoneticFirstName   ="";
		public string 	PhoneticMiddleName   ="";
		public string 	OrganizationKey   ="";
		public string 	PhoneticOrganizationName1   ="";
		public string 	PhoneticOrganizationName2   ="";
		public string 	PhoneticOrganizationName3   ="";
		public string 	AddressKey   ="";
		public string 	PhoneticStreet   ="";
		public string 	PhoneticTown   ="";
		public string 	FirstNameIni   ="";
		public string 	OrganizationAcronym    ="";

        /// <summary>
        /// Lowercase XML attribute names that FromXML skips instead of looking them up. Without
        /// this list those names would raise the invalid-field exception.
        /// </summary>
        private string[] m_ignoredAttributes = { "specificdatasource", "uniquerefcolumns" };
        /// <summary>
        /// Values of data-source columns mapped as pass-through fields, keyed by lowercase name.
        /// CommonCopy does not copy them, so Clear and Copy leave them as they were.
        /// </summary>
        private Dictionary<string, string> m_passThroughFields = new Dictionary<string, string>();

		#region Constructors
		/// <summary>
		/// Creates a record with no engine and no COM object. Apply, Generate and Compare all
		/// dereference one of these, so this form only suits holding values, such as the blank
		/// template.
		/// </summary>
		public Record()
		{
			m_disposed = false;
		}

		/// <summary>
		/// Creates the COM record and per-engine state. All fields start as empty strings.
		/// </summary>
		public Record(Engine engine)
		{
			m_disposed = false;
			CommonConstruct(engine);
		}

		/// <summary>
		/// Copies the search record's input fields, including the nine address lines through their
		/// properties. Derived fields such as keys and normalised names keep their empty defaults
		/// until Generate runs.
		/// </summary>
		public Record(Engine engine, lanvaTro2Service.Searching.Record record)
		{
			m_disposed = false;
			CommonConstruct(engine);

			Address1 = record.Address1;
			Address2 = record.Address2;
			Address3 = record.Address3;
			Address4 = record.Address4;
			Address5 = record.Address5;
			Address6 = record.Address6;
			Address7 = record.Address7;
			Address8 = record.Address8;
			Address9 = record.Address9;
			Contact = record.Contact;
			Country = record.Country;
			CustomField1 = record.CustomField1;
			CustomField2 = record.CustomField2;
			CustomField3 = record.CustomField3;
			CustomField4 = record.CustomField4;
			CustomField5 = record.CustomField5;
			CustomField6 = record.CustomField6;
			CustomField7 = record.CustomField7;
			CustomField8 = record.CustomField8;
			CustomField9 = record.CustomField9;
			DateOfBirth = record.DateOfBirth;
			Department = record.Department;
			Domain = record.Domain;
			Email = record.Email;
			Fax = record.Fax;
			FirstNames = record.FirstNames;
			FlatNo = record.FlatNo;
			FullName = record.FullName;
			Initials = record.Initials;
			JobTitle = record.JobTitle;
			LastName = record.LastName;
			MiddleNames = record.MiddleNames;
			Organization = record.Organization;
			Postcode = record.Postcode;
			Prefix = record.Prefix;
			Premise = record.Premise;
			Qualification = record.Qualification;
			Region = record.Region;
			Salutation = record.Salutation;
			SecondFirstNames = record.SecondFirstNames;
			SecondInitials = record.SecondInitials;
			SecondLastName = record.SecondLastName;
			SecondPrefix = record.SecondPrefix;
			Suffix = record.Suffix;
			Telephone = record.Telephone;
			Thoroughfare = record.Thoroughfare;
			Town = record.Town;
			UniqueRef = record.UniqueRef;
			Username = record.Username;
		}
		#endregion

		#region IDisposable Members
		/// <summary>
		/// Releases the COM record now and stops the finalizer from running again for this
		/// instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		/// <summary>
		/// Runs only if Dispose was never called, and releases the COM record from the finalizer
		/// thread.
		/// </summary>
		~Record()
		{
			Dispose(false);
		}

		#region Properties
		public Engine Engine
		{
			get {return m_engine;}
		}

	    /// <summary>
	    /// Each AddressN property maps onto Address[N-1], so setting Address3 writes index 2.
	    /// </summary>
	    public string Address1
	    {        get { return Address[0]; } set { Address[0] = value; }}
	    public string Address2
	    {        get { return Address[1]; } set { Address[1] = value; }}
	    public string Address3
	    {        get { return Address[2]; } set { Address[2] = value; }}
	    public string Address4
	    {        get { return Address[3]; } set { Address[3] = value; }}
	    public string Address5
	    {        get { return Address[4]; } set { Address[4] = value; }}
	    public string Address6
	    {        get { return Address[5]; } set { Address[5] = value; }}
	    public string Address7
	    {        get { return Address[6]; } set { Address[6] = value; }}
	    public string Address8
	    {        get { return Address[7]; } set { Address[7] = value; }}
	    public string Address9
	    {        get { return Address[8]; } set { Address[8] = value; }}
		#endregion

		#region Methods
		/// <summary>
		/// Loads the table on first use, then looks the field up case-insensitively by lowercasing
		/// the name. For example "PostCode" and "ZIP" both resolve, to the Postcode and Zip
		/// entries. An unknown name throws a plain Exception that carries the name as supplied.
		/// </summary>
		public static GetSetRecordFunctions GetSetFunctions(string field)
		{
			InitialiseGetSetFunctions();
			if (!m_getSetFunctions.ContainsKey(field.ToLower()))
				throw new Exception(string.Format("Invalid field '{0}' supplied", field));
			return m_getSetFunctions[field.ToLower()];
		}

		/// <summary>
		/// Sets one field for each attribute on the node. XmlNode.Attributes is null for
		/// non-element nodes, so the node must be an element. Fields set before an unknown
		/// attribute name throws stay set.
		/// </summary>
		public void FromXML(XmlNode xmlRecord)
		{
			foreach (XmlAttribute attrib in xmlRecord.Attributes)
			{
				string attribName = attrib.Name.ToLower();

                // Skips the attributes in m_ignoredAttributes before the lookup, which would
                // otherwise throw for them.
                if (Array.IndexOf(m_ignoredAttributes, attribName) > -1) continue;

                GetSetFunctions(attribName).SetFunction(this, attrib.Value);
			}
		}

		/// <summary>
		/// Pulls each mapped column from the current reader row, in the order of the data source's
		/// field mappings. It needs an engine-built record, because the mappings come from
		/// m_engine.
		/// </summary>
		public void FromDataRecord(Database dbObj, System.Data.IDataReader rdr)
		{
			foreach (DataSource.FieldMapping fm in m_engine.DataSource.FieldMappings)
			{
				// Pass-through columns go into the lowercase-keyed dictionary under their
				// pass-through name. Every other column goes through the mapped field's own setter
				// delegate.
				if (fm.matchITField.FieldType == MatchITFields.MatchITField.MatchITFieldTypes.PassThroughField)
				{
					SetPassThroughValue(fm.passThroughName, dbObj.SafeGetValue(rdr, fm.queryOrdinal));
				}
				else
				{
					fm.matchITField.GetSetValueFns.SetFunction(this, dbObj.SafeGetValue(rdr, fm.queryOrdinal));
				}
			}
		}

		/// <summary>
		/// Every getter funnels through here. A non-null, non-empty value ORs the component's bit
		/// into the mask; null or empty adds nothing. For example, reading FullName "J Smith" sets
		/// the Name bit, while an empty Email leaves the Email bit unchanged. The value is always
		/// returned unchanged.
		/// </summary>
		public string GetValAndFlag(string val, MatchITFields.MatchITField.MatchITFieldScoreComponents scoreComponent)
		{
            if (!String.IsNullOrEmpty(val)) m_scoreComponentsAssigned |= (int)scoreComponent;

			return val;
		}

		/// <summary>
		/// Copies only the string fields and address lines. The engine, COM record, mask and
		/// pass-through values of this instance are kept.
		/// </summary>
		public void Copy(Record rhs)
		{
			CommonCopy(rhs);
		}

		/// <summary>
		/// Resets every copied string field to empty from the template. It then clears the COM
		/// record's contents when one exists, which is not the case after Dispose.
		/// </summary>
		public void Clear()
		{
			CommonCopy(BlankRecord);

			if (m_record!=null) m_record.Clear();
		}

		/// <summary>
		/// Uses the tight company fields only when the mask equals the organization mask exactly.
		/// Because the getters only add bits, the choice reflects the fields read in earlier calls,
		/// not in this one.
		/// </summary>
		public void Apply()
		{
            Apply(m_scoreComponentsAssigned == ScoreComponents.OrganizationMask);
		}

		/// <summary>
		/// Writes every input field and the chosen matching fields into the COM record through the
		/// getters, so each non-empty value also adds its bit to the mask. Salutation, Contact and
		/// the second-name fields are not written here. Compare calls this on both records with the
		/// same flag so that both COM records carry the same variant.
		/// </summary>
		public void Apply(bool applyTightCompanyFields)
		{
			m_record.InputFields.Addressee.FullName     = GetFullName(this);
			m_record.InputFields.Addressee.NameElements.Prefix       = GetPrefix(this);
			m_record.InputFields.Addressee.NameElements.FirstNames   = GetFirstNames(this);
			m_record.InputFields.Addressee.NameElements.MiddleNames  = GetMiddleNames(this);
			m_record.InputFields.Addressee.NameElements.Initials     = GetInitials(this);
			m_record.InputFields.Addressee.NameElements.LastName     = GetLastName(this);
			m_record.InputFields.Addressee.NameElements.Suffix       = GetSuffix(this);
			m_record.InputFields.Addressee.NameElements.Qualification= GetQualification(this);
			m_record.InputFields.DateOfBirth.Date	 = GetDateOfBirth(this);
			m_record.InputFields.Organization.Name	 = GetOrganization(this);
			m_record.InputFields.Organization.Department	  = GetDepartment(this);
			m_record.InputFields.Organization.JobTitle	= GetJobTitle(this);
			m_record.InputFields.Address.Lines.Line1 = GetAddress1(this);
			m_record.InputFields.Address.Lines.Line2 = GetAddress2(this);
			m_record.InputFields.Address.Lines.Line3 = GetAddress3(this);
			m_record.InputFields.Address.Lines.Line4 = GetAddress4(this);
			m_record.InputFields.Address.Lines.Line5 = GetAddress5(this);
			m_record.InputFields.Address.Lines.Line6 = GetAddress6(this);
			m_record.InputFields.Address.Lines.Line7 = GetAddress7(this);
			m_record.InputFields.Address.Lines.Line8 = GetAddress8(this);
			m_record.InputFields.Address.Lines.Line9 = GetAddress9(this);
			m_record.InputFields.Address.Elements.FlatNo     = GetFlatNo(this);
			m_record.InputFields.Address.Elements.Premise       = GetPremise(this);
			m_record.InputFields.Address.Elements.Thoroughfare  = GetThoroughfare(this);
			m_record.InputFields.Address.Elements.Town          = GetTown(this);
			m_record.InputFields.Address.Elements.Region        = GetRegion(this);
			m_record.InputFields.Address.Elements.Postcode      = GetPostcode(this);
			m_record.InputFields.Address.Elements.Country       = GetCountry(this);
			m_record.InputFields.Telephone.Number   = GetTelephone(this);
			m_record.InputFields.Telephone.Fax      = GetFax(this);
			m_record.InputFields.Email.Address   = GetEmail(this);
			m_record.InputFields.Email.Username			 =  GetUsername(this);
			m_record.InputFields.Email.Domain			 =  GetDomain(this);
			m_record.InputFields.CustomFields.Field1 = GetCustomField1(this);
			m_record.InputFields.CustomFields.Field2 = GetCustomField2(this);
			m_record.InputFields.CustomFields.Field3 = GetCustomField3(this);
			m_record.InputFields.CustomFields.Field4 = GetCustomField4(this);
			m_record.InputFields.CustomFields.Field5 = GetCustomField5(this);
			m_record.InputFields.CustomFields.Field6 = GetCustomField6(this);
			m_record.InputFields.CustomFields.Field7 = GetCustomField7(this);
			m_record.InputFields.CustomFields.Field8 = GetCustomField8(this);
			m_record.InputFields.CustomFields.Field9 = GetCustomField9(this);

			// The tight variant sends DataFlagsTight and the tight normalised organisation, and
			// the loose variant sends the loose pair. Both organisation strings pass through
			// StripPunc first.
			if (applyTightCompanyFields)
			{
				m_record.MatchingFields.DataFlags                 = GetDataFlagsTight(this);
				m_record.MatchingFields.NormalizedOrganization    = StripPunc(GetNormalizedOrganizationTight(this));
			}
			else
			{
				m_record.MatchingFields.DataFlags                 = GetDataFlags(this);
				m_record.MatchingFields.NormalizedOrganization    = StripPunc(GetNormalizedOrganization(this));
			}

			// GetNormalizedName is tagged with the Organization component, so a non-empty
			// normalised name sets that bit here.
			m_record.MatchingFields.NormalizedName            = StripPunc(GetNormalizedName(this));
			// Maps the one-letter codes written by GetFields back to the COM enum. Any other
			// value, including the single space that GetFields writes for a blank gender, becomes
			// BlankGender, so the round trip is stable.
			switch (GetGender(this))
			{
				case "M": m_record.MatchingFields.Gender = matchIT.Gender.Male; break;
				case "F": m_record.MatchingFields.Gender = matchIT.Gender.Female; break;
				case "E": m_record.MatchingFields.Gender = matchIT.Gender.NonPerson; break;
				case "X": m_record.MatchingFields.Gender = matchIT.Gender.UnknownGender; break;
				default:  m_record.MatchingFields.Gender = matchIT.Gender.BlankGender; break;
			}
			m_record.MatchingFields.PostIn                    = GetPostIn(this);
			m_record.MatchingFields.PostOut                   = GetPostOut(this);
			m_record.MatchingFields.FirstNameFound            = GetFirstNameFound(this);
			m_record.MatchingFields.TelAreaCode               = GetTelAreaCode(this);
			m_record.MatchingFields.TelLocalNumber            = GetTelLocalNumber(this);
			m_record.MatchingFields.FaxAreaCode               = GetFaxAreaCode(this);
			m_record.MatchingFields.FaxLocalNumber            = GetFaxLocalNumber(this);
		}

		/// <summary>
		/// Keeps only commas, ASCII digits and ASCII letters. Spaces and all other characters are
		/// dropped, and null gives an empty string. For example "Smith (J), Ltd." becomes
		/// "SmithJ,Ltd". Because the kept commas still separate the parts, the comma-split in
		/// GetFields and GetTightFields keeps working.
		/// </summary>
		private static string StripPunc(string str)
		{
            if (str == null) return "";

			// Remove parentheses from record linking values as punctuation is stripped out meaning
			// that stuff like firstname(lastname) becomes firstnamelastname.
			// This particular cleaning up is usually overriden by the tightmatching however sometimes
			// the organisation is very loose which would result in parentheses being left
			str = str.Replace("(","");
			str = str.Replace(")","");

			// Builds the result by string concatenation, one character at a time. Non-ASCII
			// letters such as accented characters are dropped.
			string s = "";
			foreach (char c in str)
			{
				if (c == ',' || // allow commas!
				   ((c >= '0') && (c <= '9')) ||
				   ((c >= 'A') && (c <= 'Z')) ||
				   ((c >= 'a') && (c <= 'z'))) s += c;
			}
			return s.Trim();
 		}

		/// <summary>
		/// Replaces null with an empty string in the input fields only; the derived fields are not
		/// touched. Generate calls it before Apply so that the values handed to the getters and the
		/// COM record are non-null.
		/// </summary>
		public void BlankNullFields()
		{
			Address1 = Address1 == null ? "" : Address1;
			Address2 = Address2 == null ? "" : Address2;
			Address3 = Address3 == null ? "" : Address3;
			Address4 = Address4 == null ? "" : Address4;
			Address5 = Address5 == null ? "" : Address5;
			Address6 = Address6 == null ? "" : Address6;
			Address7 = Address7 == null ? "" : Address7;
			Address8 = Address8 == null ? "" : Address8;
			Address9 = Address9 == null ? "" : Address9;
			Contact = Contact == null ? "" : Contact;
			Country = Country == null ? "" : Country;
			CustomField1 = CustomField1 == null ? "" : CustomField1;
			CustomField2 = CustomField2 == null ? "" : CustomField2;
			CustomField3 = CustomField3 == null ? "" : CustomField3;
			CustomField4 = CustomField4 == null ? "" : CustomField4;
			CustomField5 = CustomField5 == null ? "" : CustomField5;
			CustomField6 = CustomField6 == null ? "" : CustomField6;
			CustomField7 = CustomField7 == null ? "" : CustomField7;
			CustomField8 = CustomField8 == null ? "" : CustomField8;
			CustomField9 = CustomField9 == null ? "" : CustomField9;
			DateOfBirth = DateOfBirth == null ? "" : DateOfBirth;
			Department = Department == null ? "" : Department;
			Domain = Domain == null ? "" : Domain;
			Email = Email == null ? "" : Email;
			Fax = Fax == null ? "" : Fax;
			FirstNames = FirstNames == null ? "" : FirstNames;
			FlatNo = FlatNo == null ? "" : FlatNo;
			FullName = FullName == null ? "" : FullName;
			Initials = Initials == null ? "" : Initials;
			JobTitle = JobTitle == null ? "" : JobTitle;
			LastName = LastName == null ? "" : LastName;
			MiddleNames = MiddleNames == null ? "" : MiddleNames;
			Organization = Organization == null ? "" : Organization;
			Postcode = Postcode == null ? "" : Postcode;
			Prefix = Prefix == null ? "" : Prefix;
			Premise = Premise == null ? "" : Premise;
			Qualification = Qualification == null ? "" : Qualification;
			Region = Region == null ? "" : Region;
			Salutation = Salutation == null ? "" : Salutation;
			SecondFirstNames = SecondFirstNames == null ? "" : SecondFirstNames;
			SecondInitials = SecondInitials == null ? "" : SecondInitials;
			SecondLastName = SecondLastName == null ? "" : SecondLastName;
			SecondPrefix = SecondPrefix == null ? "" : SecondPrefix;
			Suffix = Suffix == null ? "" : Suffix;
			Telephone = Telephone == null ? "" : Telephone;
			Thoroughfare = Thoroughfare == null ? "" : Thoroughfare;
			Town = Town == null ? "" : Town;
			UniqueRef = UniqueRef == null ? "" : UniqueRef;
			Username = Username == null ? "" : Username;
		}

		/// <summary>
		/// Order matters at each step. Apply has to fill the COM input fields before the postcode
		/// type is read from them. The copy for tight generation is taken before loose generation
		/// rewrites m_record. GetFields must read the loose results before tight generation
		/// overwrites the same COM record. The maximum score comes last, because it uses the mask
		/// that Apply built.
		/// </summary>
		public void Generate()
		{
            // The mask only ever gains bits, so without this reset the bits from the previous
            // contents of this instance would carry into the tight choice and the maximum score.
            m_scoreComponentsAssigned = 0; // This call is REQUIRED!!
			BlankNullFields();
			Apply();

			// Reads the postcode element and address lines that Apply just wrote, so that the
			// engine can hand back UK or non-UK generation settings.
			PostcodeTypes postcodeType = DeterminePostCodeType();

			// Snapshots the input as Apply left it. Tight generation then starts from the raw
			// input, not from anything the loose pass rewrote in m_record.
			matchIT.Record tightRecord = new matchIT.Record();
			tightRecord.Copy(m_record);

			// Loose generation reads m_record's inputs and writes its outputs into m_record
			// itself; GetFields then copies them into the string fields.
			m_engine.LooseHandle.GenerateEx(m_record.InputFields, m_record, m_engine.GetLooseSettings(postcodeType));
			GetFields();
            
			// Tight generation reads the snapshot's inputs but writes into m_record.
			// GetTightFields only takes DataFlags and the normalised organisation from this pass.
			m_engine.TightHandle.GenerateEx(tightRecord.InputFields, m_record, m_engine.GetTightSettings(postcodeType));
			GetTightFields();

            // The mask here contains only the bits set by Apply's getter calls. The values written
            // by GetFields and GetTightFields go straight to the fields and set no bits.
            CalculateMaxScore();
		}

        /// <summary>
        /// Walks every member of the score-component enum that has a configured weight. A member
        /// adds its sure weight when its bit is both mapped by the data source and present in this
        /// record's mask; otherwise it adds its one-empty weight. For example, with Name weights
        /// 30/10 and Postcode 20/5, both mapped, and a record that has a name but no postcode, the
        /// total is 30 + 5 = 35.
        /// </summary>
        private void CalculateMaxScore()
        {
            double score = 0;
            double f1, f2;

            // For each configured match weight applied so far, add the weight (by deciding if full or half possible) towards the total maximum score
            foreach (MatchITFields.MatchITField.MatchITFieldScoreComponents fieldScoreComponent in Enum.GetValues(typeof(MatchITFields.MatchITField.MatchITFieldScoreComponents)))
            {
                if (m_engine.DataSource.MatchWeightsConfig.MatchWeights.ContainsKey(fieldScoreComponent))
                {
                    f1 = Convert.ToDouble(m_engine.DataSource.MatchWeightsConfig.MatchWeights[fieldScoreComponent].sureWeight);
                    f2 = Convert.ToDouble(m_engine.DataSource.MatchWeightsConfig.MatchWeights[fieldScoreComponent].oneEmptyWeight);

                    // A member whose enum value is zero always ANDs to zero and so always takes
                    // the one-empty weight. Members without a configured weight add nothing.
                    score += ((m_engine.DataSource.FieldMappings.ScoreComponents & m_scoreComponentsAssigned & (int)fieldScoreComponent) != 0 ? f1 : f2);
                }
            }

            m_maxScore = score;
        }

		/// <summary>
		/// Scores this record against another, with this record's engine handles doing the work.
		/// The tight path is chosen when this mask, limited to the other engine's mapped
		/// components, equals the organization mask exactly; for example, when only organisation
		/// fields are present on this side. Both records must have COM records, and this record
		/// needs an engine.
		/// </summary>
		public CompareResults Compare(Record record)
		{
            // Determine if tight compare should be used
            bool useTight = (m_scoreComponentsAssigned & record.Engine.DataSource.FieldMappings.ScoreComponents) == ScoreComponents.OrganizationMask;

            // Re-applying both records with the same flag puts the same DataFlags and organisation
            // variant into both COM objects. As a side effect, each record's mask can gain bits.
            Apply(useTight);
            record.Apply(useTight);

			matchIT.CompareResult			compareResult  = new matchIT.CompareResult();
			matchIT.MultiLevelMatchingResults mlmResults = new matchIT.MultiLevelMatchingResults();
			matchIT.Scores					scores		   = new matchIT.Scores();

			// Compare, then apply the matching rules, then score. Each step fills the object
			// created just before for the next step, so their order is fixed.
			if (useTight)
			{
                m_engine.TightHandle.Compare(m_record, record.m_record, compareResult);
                m_engine.TightHandle.ApplyMatchingRules(compareResult,mlmResults);
                m_engine.TightHandle.Score(mlmResults,scores);
            }
			else
			{
                m_engine.LooseHandle.Compare(m_record, record.m_record, compareResult);
                m_engine.LooseHandle.ApplyMatchingRules(compareResult,mlmResults);
                m_engine.LooseHandle.Score(mlmResults,scores);
            }

			CompareResults.NameResults nameCompareResult;
			// Joins the three per-part outcomes with semicolons, last name first, using each
			// value's default string form.
			nameCompareResult.NameResult = string.Format("{0};{1};{2}", compareResult.Name.LastName, compareResult.Name.FirstName, compareResult.Name.MiddleName);
			nameCompareResult.OrgResult = string.Format("{0};{1};{2}", compareResult.Organization.Name1, compareResult.Organization.Name2, compareResult.Organization.Name3);

            // Copies the custom-level scores into plain doubles before the COM objects are
            // released below. Max is this record's score from its last Generate, not the other
            // record's.
            CompareResults results = new CompareResults(scores.CustomLevel);
            
            results.NameComparisonResults = nameCompareResult;
            results.Max = m_maxScore;

			// Releases the three per-call COM objects now, after their values have been copied
			// out, instead of waiting for garbage collection.
			if (scores != null && System.Runtime.InteropServices.Marshal.IsComObject(scores)) System.Runtime.InteropServices.Marshal.ReleaseComObject(scores);
			if (mlmResults != null && System.Runtime.InteropServices.Marshal.IsComObject(mlmResults)) System.Runtime.InteropServices.Marshal.ReleaseComObject(mlmResults);
			if (compareResult != null && System.Runtime.InteropServices.Marshal.IsComObject(compareResult)) System.Runtime.InteropServices.Marshal.ReleaseComObject(compareResult);

            return results;
		}

        /// <summary>
        /// Case-insensitive through lowercasing. A name that was never set returns an empty string
        /// instead of throwing.
        /// </summary>
        public string GetPassThroughValue(string passThroughField)
        {
            if (!m_passThroughFields.ContainsKey(passThroughField.ToLower())) return String.Empty;
            return m_passThroughFields[passThroughField.ToLower()];
        }

        /// <summary>
        /// Stores under the lowercased name, overwriting any earlier value. A null value is stored
        /// as null.
        /// </summary>
        public void SetPassThroughValue(string passThroughField, string passThroughValue)
        {
            if (m_passThroughFields.ContainsKey(passThroughField.ToLower()))
            {
                m_passThroughFields[passThroughField.ToLower()] = passThroughValue;
                return;
            }

            m_passThroughFields.Add(passThroughField.ToLower(), passThroughValue);
        }
		#endregion

		#region GetSet Functions

		/// <summary>
		/// Each getter returns its field unchanged and tags it with the score component that a
		/// non-empty value should flag. Components marked None still go through GetValAndFlag.
		/// These getters run both from Apply and through the name table's GetFunction, so reading a
		/// field by name can also change the mask.
		/// </summary>
		public static string GetUniqueRef(Record record) { return record.GetValAndFlag(record.UniqueRef,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetFullName(Record record) { return record.GetValAndFlag(record.FullName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetSalutation(Record record) { return record.GetValAndFlag(record.Salutation,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetContact(Record record) { return record.GetValAndFlag(record.Contact,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetPrefix(Record record) { return record.GetValAndFlag(record.Prefix,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetLastName(Record record) { return record.GetValAndFlag(record.LastName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetFirstNames(Record record) { return record.GetValAndFlag(record.FirstNames,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetMiddleNames(Record record) { return record.GetValAndFlag(record.MiddleNames,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetInitials(Record record) { return record.GetValAndFlag(record.Initials,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetQualification(Record record) { return record.GetValAndFlag(record.Qualification,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetSuffix(Record record) { return record.GetValAndFlag(record.Suffix,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetDateOfBirth(Record record) { return record.GetValAndFlag(record.DateOfBirth,MatchITFields.MatchITField.MatchITFieldScoreComponents.DateOfBirth); }
		public static string GetSecondPrefix(Record record) { return record.GetValAndFlag(record.SecondPrefix,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetSecondLastName(Record record) { return record.GetValAndFlag(record.SecondLastName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetSecondFirstNames(Record record) { return record.GetValAndFlag(record.SecondFirstNames,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetSecondInitials(Record record) { return record.GetValAndFlag(record.SecondInitials,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetOrganization(Record record) { return record.GetValAndFlag(record.Organization,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }
		public static string GetDepartment(Record record) { return record.GetValAndFlag(record.Department,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetJobTitle(Record record) { return record.GetValAndFlag(record.JobTitle,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetAddress1(Record record) { return record.GetValAndFlag(record.Address1,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetAddress2(Record record) { return record.GetValAndFlag(record.Address2,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetAddress3(Record record) { return record.GetValAndFlag(record.Address3,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetAddress4(Record record) { return record.GetValAndFlag(record.Address4,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetAddress5(Record record) { return record.GetValAndFlag(record.Address5,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetAddress6(Record record) { return record.GetValAndFlag(record.Address6,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetAddress7(Record record) { return record.GetValAndFlag(record.Address7,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetAddress8(Record record) { return record.GetValAndFlag(record.Address8,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetAddress9(Record record) { return record.GetValAndFlag(record.Address9,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetFlatNo(Record record) { return record.GetValAndFlag(record.FlatNo,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetPremise(Record record) { return record.GetValAndFlag(record.Premise,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetThoroughfare(Record record) { return record.GetValAndFlag(record.Thoroughfare,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetTown(Record record) { return record.GetValAndFlag(record.Town,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetRegion(Record record) { return record.GetValAndFlag(record.Region,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
        public static string GetPostcode(Record record) { return record.GetValAndFlag(record.Postcode,MatchITFields.MatchITField.MatchITFieldScoreComponents.Postcode); }
		public static string GetCountry(Record record) { return record.GetValAndFlag(record.Country,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetTelephone(Record record) { return record.GetValAndFlag(record.Telephone,MatchITFields.MatchITField.MatchITFieldScoreComponents.Telephone); }
		public static string GetFax(Record record) { return record.GetValAndFlag(record.Fax,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetEmail(Record record) { return record.GetValAndFlag(record.Email,MatchITFields.MatchITField.MatchITFieldScoreComponents.Email); }
		public static string GetUsername(Record record) { return record.GetValAndFlag(record.Username,MatchITFields.MatchITField.MatchITFieldScoreComponents.Email); }
		public static string GetDomain(Record record) { return record.GetValAndFlag(record.Domain,MatchITFields.MatchITField.MatchITFieldScoreComponents.Email); }
		public static string GetCustomField1(Record record) { return record.GetValAndFlag(record.CustomField1,MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField1); }
		public static string GetCustomField2(Record record) { return record.GetValAndFlag(record.CustomField2,MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField2); }
		public static string GetCustomField3(Record record) { return record.GetValAndFlag(record.CustomField3,MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField3); }
		public static string GetCustomField4(Record record) { return record.GetValAndFlag(record.CustomField4,MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField4); }
		public static string GetCustomField5(Record record) { return record.GetValAndFlag(record.CustomField5,MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField5); }
		public static string GetCustomField6(Record record) { return record.GetValAndFlag(record.CustomField6,MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField6); }
		public static string GetCustomField7(Record record) { return record.GetValAndFlag(record.CustomField7,MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField7); }
		public static string GetCustomField8(Record record) { return record.GetValAndFlag(record.CustomField8,MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField8); }
		public static string GetCustomField9(Record record) { return record.GetValAndFlag(record.CustomField9,MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField9); }
		/// <summary>
		/// The derived-value getters are tagged mostly with None, but the tight organisation parts,
		/// the normalised name, postcode parts and telephone parts carry real components. Reading
		/// them by name therefore affects the mask just as the input fields do.
		/// </summary>
		public static string GetDataFlags(Record record) { return record.GetValAndFlag(record.DataFlags,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetDataFlagsTight(Record record) { return record.GetValAndFlag(record.DataFlagsTight,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetNormalizedOrganization(Record record) { return record.GetValAndFlag(record.NormalizedOrganization,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetNormalizedOrganizationTight(Record record) { return record.GetValAndFlag(record.NormalizedOrganizationTight,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetNormalizedOrg1Tight(Record record) { return record.GetValAndFlag(record.NormalizedOrg1Tight,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }
		public static string GetNormalizedOrg2Tight(Record record) { return record.GetValAndFlag(record.NormalizedOrg2Tight,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }
		public static string GetNormalizedOrg3Tight(Record record) { return record.GetValAndFlag(record.NormalizedOrg3Tight,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }
		public static string GetNormalizedName(Record record) { return record.GetValAndFlag(record.NormalizedName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }
		public static string GetNormalizedFirstName(Record record) { return record.GetValAndFlag(record.NormalizedFirstName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetNormalizedMiddleName(Record record) { return record.GetValAndFlag(record.NormalizedMiddleName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetNormalizedLastName(Record record) { return record.GetValAndFlag(record.NormalizedLastName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetGender(Record record) { return record.GetValAndFlag(record.Gender,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetPostIn(Record record) { return record.GetValAndFlag(record.PostIn,MatchITFields.MatchITField.MatchITFieldScoreComponents.Postcode); }
		public static string GetPostOut(Record record) { return record.GetValAndFlag(record.PostOut,MatchITFields.MatchITField.MatchITFieldScoreComponents.Postcode); }
		public static string GetFirstNameFound(Record record) { return record.GetValAndFlag(record.FirstNameFound,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetTelAreaCode(Record record) { return record.GetValAndFlag(record.TelAreaCode,MatchITFields.MatchITField.MatchITFieldScoreComponents.Telephone); }
		public static string GetTelLocalNumber(Record record) { return record.GetValAndFlag(record.TelLocalNumber,MatchITFields.MatchITField.MatchITFieldScoreComponents.Telephone); }
		public static string GetFaxAreaCode(Record record) { return record.GetValAndFlag(record.FaxAreaCode,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetFaxLocalNumber(Record record) { return record.GetValAndFlag(record.FaxLocalNumber,MatchITFields.MatchITField.MatchITFieldScoreComponents.None); }
		public static string GetNameKey(Record record) { return record.GetValAndFlag(record.NameKey,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetPhoneticLastName(Record record) { return record.GetValAndFlag(record.PhoneticLastName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetPhoneticFirstName(Record record) { return record.GetValAndFlag(record.PhoneticFirstName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetPhoneticMiddleName(Record record) { return record.GetValAndFlag(record.PhoneticMiddleName,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetOrganizationKey(Record record) { return record.GetValAndFlag(record.OrganizationKey,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }
		public static string GetPhoneticOrganizationName1(Record record) { return record.GetValAndFlag(record.PhoneticOrganizationName1,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }
		public static string GetPhoneticOrganizationName2(Record record) { return record.GetValAndFlag(record.PhoneticOrganizationName2,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }
		public static string GetPhoneticOrganizationName3(Record record) { return record.GetValAndFlag(record.PhoneticOrganizationName3,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }
		public static string GetAddressKey(Record record) { return record.GetValAndFlag(record.AddressKey,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetPhoneticStreet(Record record) { return record.GetValAndFlag(record.PhoneticStreet,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetPhoneticTown(Record record) { return record.GetValAndFlag(record.PhoneticTown,MatchITFields.MatchITField.MatchITFieldScoreComponents.Address); }
		public static string GetFirstNameIni(Record record) { return record.GetValAndFlag(record.FirstNameIni,MatchITFields.MatchITField.MatchITFieldScoreComponents.Name); }
		public static string GetOrganizationAcronym(Record record) { return record.GetValAndFlag(record.OrganizationAcronym,MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization); }

		/// <summary>
		/// Signature shared by all the static getters, stored in GetSetRecordFunctions and returned
		/// by name lookup.
		/// </summary>
		public delegate string GetValueFn(Record record);

		/// <summary>
		/// Setters assign directly, with no null handling and no mask change. A null stored here in
		/// an input field becomes empty only when BlankNullFields runs.
		/// </summary>
		public static void PutUniqueRef(Record record, string val) { record.UniqueRef = val; }
		public static void PutFullName(Record record, string val) { record.FullName = val; }
		public static void PutSalutation(Record record, string val) { record.Salutation = val; }
		public static void PutContact(Record record, string val) { record.Contact = val; }
		public static void PutPrefix(Record record, string val) { record.Prefix = val; }
		public static void PutLastName(Record record, string val) { record.LastName = val; }
		public static void PutFirstNames(Record record, string val) { record.FirstNames = val; }
		public static void PutMiddleNames(Record record, string val) { record.MiddleNames = val; }
		public static void PutInitials(Record record, string val) { record.Initials = val; }
		public static void PutQualification(Record record, string val) { record.Qualification = val; }
		public static void PutSuffix(Record record, string val) { record.Suffix = val; }
		public static void PutDateOfBirth(Record record, string val) { record.DateOfBirth = val; }
		public static void PutSecondPrefix(Record record, string val) { record.SecondPrefix = val; }
		public static void PutSecondLastName(Record record, string val) { record.SecondLastName = val; }
		public static void PutSecondFirstNames(Record record, string val) { record.SecondFirstNames = val; }
		public static void PutSecondInitials(Record record, string val) { record.SecondInitials = val; }
		public static void PutOrganization(Record record, string val) { record.Organization = val; }
		public static void PutDepartment(Record record, string val) { record.Department = val; }
		public static void PutJobTitle(Record record, string val) { record.JobTitle = val; }
		public static void PutAddress1(Record record, string val) { record.Address1 = val; }
		public static void PutAddress2(Record record, string val) { record.Address2 = val; }
		public static void PutAddress3(Record record, string val) { record.Address3 = val; }
		public static void PutAddress4(Record record, string val) { record.Address4 = val; }
		public static void PutAddress5(Record record, string val) { record.Address5 = val; }
		public static void PutAddress6(Record record, string val) { record.Address6 = val; }
		public static void PutAddress7(Record record, string val) { record.Address7 = val; }
		public static void PutAddress8(Record record, string val) { record.Address8 = val; }
		public static void PutAddress9(Record record, string val) { record.Address9 = val; }
		public static void PutFlatNo(Record record, string val) { record.FlatNo = val; }
		public static void PutPremise(Record record, string val) { record.Premise = val; }
		public static void PutThoroughfare(Record record, string val) { record.Thoroughfare = val; }
		public static void PutTown(Record record, string val) { record.Town = val; }
		public static void PutRegion(Record record,string  val) { record.Region = val; }
		public static void PutPostcode(Record record, string val) { record.Postcode = val; }
		public static void PutCountry(Record record, string val) { record.Country = val; }
		public static void PutTelephone(Record record, string val) { record.Telephone = val; }
		public static void PutFax(Record record, string val) { record.Fax = val; }
		public static void PutEmail(Record record, string val) { record.Email = val; }
		public static void PutUsername(Record record, string val) { record.Username = val; }
		public static void PutDomain(Record record, string val) { record.Domain = val; }
		public static void PutCustomField1(Record record, string val) { record.CustomField1 = val; }
		public static void PutCustomField2(Record record, string val) { record.CustomField2 = val; }
		public static void PutCustomField3(Record record, string val) { record.CustomField3 = val; }
		public static void PutCustomField4(Record record, string val) { record.CustomField4 = val; }
		public static void PutCustomField5(Record record, string val) { record.CustomField5 = val; }
		public static void PutCustomField6(Record record, string val) { record.CustomField6 = val; }
		public static void PutCustomField7(Record record, string val) { record.CustomField7 = val; }
		public static void PutCustomField8(Record record, string val) { record.CustomField8 = val; }
		public static void PutCustomField9(Record record, string val) { record.CustomField9 = val; }
		public static void PutDataFlags(Record record, string val) { record.DataFlags = val; }
		public static void PutDataFlagsTight(Record record, string val) { record.DataFlagsTight = val; }
		public static void PutNormalizedOrganization(Record record, string val) { record.NormalizedOrganization = val; }
		public static void PutNormalizedOrganizationTight(Record record, string val) { record.NormalizedOrganizationTight = val; }
		public static void PutNormalizedOrg1Tight(Record record, string val) { record.NormalizedOrg1Tight = val; }
		public static void PutNormalizedOrg2Tight(Record record, string val) { record.NormalizedOrg2Tight = val; }
		public static void PutNormalizedOrg3Tight(Record record, string val) { record.NormalizedOrg3Tight = val; }
		public static void PutNormalizedName(Record record, string val) { record.NormalizedName = val; }
		public static void PutNormalizedFirstName(Record record, string val) { record.NormalizedFirstName = val; }
		public static void PutNormalizedMiddleName(Record record, string val) { record.NormalizedMiddleName = val; }
		public static void PutNormalizedLastName(Record record, string val) { record.NormalizedLastName = val; }
		public static void PutGender(Record record, string val) { record.Gender = val; }
		public static void PutPostIn(Record record, string val) { record.PostIn = val; }
		public static void PutPostOut(Record record, string val) { record.PostOut = val; }
		public static void PutFirstNameFound(Record record, string val) { record.FirstNameFound = val; }
		public static void PutTelAreaCode(Record record, string val) { record.TelAreaCode = val; }
		public static void PutTelLocalNumber(Record record, string val) { record.TelLocalNumber = val; }
		public static void PutFaxAreaCode(Record record, string val) { record.FaxAreaCode = val; }
		public static void PutFaxLocalNumber(Record record, string val) { record.FaxLocalNumber = val; }
		public static void PutNameKey(Record record, string val) { record.NameKey = val; }
		public static void PutPhoneticLastName(Record record, string val) { record.PhoneticLastName = val; }
		public static void PutPhoneticFirstName(Record record, string val) { record.PhoneticFirstName = val; }
		public static void PutPhoneticMiddleName(Record record, string val) { record.PhoneticMiddleName = val; }
		public static void PutOrganizationKey(Record record, string val) { record.OrganizationKey = val; }
		public static void PutPhoneticOrganizationName1(Record record, string val) { record.PhoneticOrganizationName1 = val; }
		public static void PutPhoneticOrganizationName2(Record record, string val) { record.PhoneticOrganizationName2 = val; }
		public static void PutPhoneticOrganizationName3(Record record, string val) { record.PhoneticOrganizationName3 = val; }
		public static void PutAddressKey(Record record, string val) { record.AddressKey = val; }
		public static void PutPhoneticStreet(Record record, string val) { record.PhoneticStreet = val; }
		public static void PutPhoneticTown(Record record, string val) { record.PhoneticTown = val; }
		public static void PutFirstNameIni(Record record, string val) { record.FirstNameIni = val; }
		public static void PutOrganizationAcronym(Record record, string val) { record.OrganizationAcronym = val; }
		/// <summary>
		/// Signature shared by all the static setters. FromXML and FromDataRecord call it with the
		/// field's raw text.
		/// </summary>
		public delegate void PutValueFn(Record record, string val);

		/// <summary>
		/// Guards the one-time load of the table. It is set only after every entry has been added.
		/// </summary>
		private static bool m_getSetFunctionsLoaded = false;
		/// <summary>
		/// Maps each lowercase field name to its getter and setter pair. Several names share the
		/// same pair.
		/// </summary>
		private static Dictionary<string, GetSetRecordFunctions> m_getSetFunctions = new System.Collections.Generic.Dictionary<string, GetSetRecordFunctions>();
		/// <summary>
		/// Fills the table on first use; later calls return at once. Dictionary.Add throws on a
		/// repeated key, so every name added must be unique or loading stops with the flag still
		/// false.
		/// </summary>
		private static void InitialiseGetSetFunctions()
		{
			if (m_getSetFunctionsLoaded) return;
			m_getSetFunctions.Clear();
			m_getSetFunctions.Add("UniqueRef".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetUniqueRef				),new PutValueFn(PutUniqueRef				)));
			m_getSetFunctions.Add("FullName".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetFullName				),new PutValueFn(PutFullName				)));
			m_getSetFunctions.Add("Salutation".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetSalutation				),new PutValueFn(PutSalutation				)));
			m_getSetFunctions.Add("Contact".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetContact				),new PutValueFn(PutContact					)));
			m_getSetFunctions.Add("Prefix".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetPrefix					),new PutValueFn(PutPrefix					)));
			m_getSetFunctions.Add("LastName".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetLastName				),new PutValueFn(PutLastName				)));
			m_getSetFunctions.Add("FirstNames".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetFirstNames				),new PutValueFn(PutFirstNames				)));
			m_getSetFunctions.Add("MiddleNames".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetMiddleNames			),new PutValueFn(PutMiddleNames				)));
			m_getSetFunctions.Add("Initials".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetInitials				),new PutValueFn(PutInitials				)));
			m_getSetFunctions.Add("Qualification".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetQualification			),new PutValueFn(PutQualification			)));
			m_getSetFunctions.Add("Suffix".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetSuffix					),new PutValueFn(PutSuffix					)));
			m_getSetFunctions.Add("DateOfBirth".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetDateOfBirth			),new PutValueFn(PutDateOfBirth				)));
			m_getSetFunctions.Add("SecondPrefix".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetSecondPrefix			),new PutValueFn(PutSecondPrefix			)));
			m_getSetFunctions.Add("SecondLastName".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetSecondLastName			),new PutValueFn(PutSecondLastName			)));
			m_getSetFunctions.Add("SecondFirstNames".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetSecondFirstNames		),new PutValueFn(PutSecondFirstNames		)));
			m_getSetFunctions.Add("SecondInitials".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetSecondInitials			),new PutValueFn(PutSecondInitials			)));
			m_getSetFunctions.Add("Organization".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetOrganization			),new PutValueFn(PutOrganization			)));
			m_getSetFunctions.Add("Department".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetDepartment				),new PutValueFn(PutDepartment				)));
			m_getSetFunctions.Add("JobTitle".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetJobTitle				),new PutValueFn(PutJobTitle				)));
			m_getSetFunctions.Add("Address1".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetAddress1				),new PutValueFn(PutAddress1				)));
			m_getSetFunctions.Add("Address2".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetAddress2				),new PutValueFn(PutAddress2				)));
			m_getSetFunctions.Add("Address3".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetAddress3				),new PutValueFn(PutAddress3				)));
			m_getSetFunctions.Add("Address4".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetAddress4				),new PutValueFn(PutAddress4				)));
			m_getSetFunctions.Add("Address5".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetAddress5				),new PutValueFn(PutAddress5				)));
			m_getSetFunctions.Add("Address6".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetAddress6				),new PutValueFn(PutAddress6				)));
			m_getSetFunctions.Add("Address7".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetAddress7				),new PutValueFn(PutAddress7				)));
			m_getSetFunctions.Add("Address8".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetAddress8				),new PutValueFn(PutAddress8				)));
			m_getSetFunctions.Add("Address9".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetAddress9				),new PutValueFn(PutAddress9				)));
			m_getSetFunctions.Add("FlatNo".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetFlatNo					),new PutValueFn(PutFlatNo					)));
			m_getSetFunctions.Add("Premise".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetPremise				),new PutValueFn(PutPremise					)));
			m_getSetFunctions.Add("Thoroughfare".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetThoroughfare			),new PutValueFn(PutThoroughfare			)));
			m_getSetFunctions.Add("Town".ToLower()			,new GetSetRecordFunctions(new GetValueFn(GetTown					),new PutValueFn(PutTown					)));
			m_getSetFunctions.Add("Region".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetRegion					),new PutValueFn(PutRegion					)));
			m_getSetFunctions.Add("Postcode".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetPostcode				),new PutValueFn(PutPostcode				)));
			// The web site's US ZIP box sends its value as "Zip": it is the postcode.
			m_getSetFunctions.Add("Zip".ToLower()			,new GetSetRecordFunctions(new GetValueFn(GetPostcode				),new PutValueFn(PutPostcode				)));
			m_getSetFunctions.Add("Country".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetCountry				),new PutValueFn(PutCountry					)));
			m_getSetFunctions.Add("Telephone".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetTelephone				),new PutValueFn(PutTelephone				)));
			m_getSetFunctions.Add("Fax".ToLower()			,new GetSetRecordFunctions(new GetValueFn(GetFax					),new PutValueFn(PutFax						)));
			m_getSetFunctions.Add("Email".ToLower()			,new GetSetRecordFunctions(new GetValueFn(GetEmail					),new PutValueFn(PutEmail					)));
			m_getSetFunctions.Add("Username".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetUsername				),new PutValueFn(PutUsername				)));
			m_getSetFunctions.Add("Domain".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetDomain					),new PutValueFn(PutDomain					)));
			m_getSetFunctions.Add("CustomField1".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetCustomField1			),new PutValueFn(PutCustomField1			)));
			m_getSetFunctions.Add("CustomField2".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetCustomField2			),new PutValueFn(PutCustomField2			)));
			m_getSetFunctions.Add("CustomField3".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetCustomField3			),new PutValueFn(PutCustomField3			)));
			m_getSetFunctions.Add("CustomField4".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetCustomField4			),new PutValueFn(PutCustomField4			)));
			m_getSetFunctions.Add("CustomField5".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetCustomField5			),new PutValueFn(PutCustomField5			)));
			m_getSetFunctions.Add("CustomField6".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetCustomField6			),new PutValueFn(PutCustomField6			)));
			m_getSetFunctions.Add("CustomField7".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetCustomField7			),new PutValueFn(PutCustomField7			)));
			m_getSetFunctions.Add("CustomField8".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetCustomField8			),new PutValueFn(PutCustomField8			)));
			m_getSetFunctions.Add("CustomField9".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetCustomField9			),new PutValueFn(PutCustomField9			)));
			// Names prefixed "mk" reach the derived fields that generation fills, such as data
			// flags, normalised names and the phonetic and key fields.
			m_getSetFunctions.Add("mkDataFlags".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetDataFlags				),new PutValueFn(PutDataFlags				)));
			m_getSetFunctions.Add("mkDataFlagsTight".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetDataFlagsTight		),new PutValueFn(PutDataFlagsTight			)));
			m_getSetFunctions.Add("mkNormalizedOrganization".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetNormalizedOrganization),new PutValueFn(PutNormalizedOrganization)));
			m_getSetFunctions.Add("mkNormalizedOrganizationTight".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetNormalizedOrganizationTight),new PutValueFn(PutNormalizedOrganizationTight)));
			m_getSetFunctions.Add("mkNormalizedOrg1Tight".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetNormalizedOrg1Tight),new PutValueFn(PutNormalizedOrg1Tight)));
			m_getSetFunctions.Add("mkNormalizedOrg2Tight".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetNormalizedOrg2Tight),new PutValueFn(PutNormalizedOrg2Tight)));
			m_getSetFunctions.Add("mkNormalizedOrg3Tight".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetNormalizedOrg3Tight),new PutValueFn(PutNormalizedOrg3Tight)));
			m_getSetFunctions.Add("mkNormalizedName".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetNormalizedName			),new PutValueFn(PutNormalizedName)));
			m_getSetFunctions.Add("mkNormalizedFirstName".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetNormalizedFirstName),new PutValueFn(PutNormalizedFirstName)));
			m_getSetFunctions.Add("mkNormalizedMiddleName".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetNormalizedMiddleName),new PutValueFn(PutNormalizedMiddleName)));
			m_getSetFunctions.Add("mkNormalizedLastName".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetNormalizedLastName),new PutValueFn(PutNormalizedLastName)));
			m_getSetFunctions.Add("mkGender".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetGender),new PutValueFn(PutGender)));
			// Some mk names are aliases for plain input fields: mkSuffix, mkTelephone, mkEmail,
			// mkEmailUser, mkEmailDomain, mkFlatNo and mkPremise share the pairs of Suffix,
			// Telephone, Email, Username, Domain, FlatNo and Premise.
			m_getSetFunctions.Add("mkSuffix".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetSuffix					),new PutValueFn(PutSuffix					)));
			m_getSetFunctions.Add("mkPostIn".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetPostIn					),new PutValueFn(PutPostIn)));
			m_getSetFunctions.Add("mkPostOut".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetPostOut				),new PutValueFn(PutPostOut)));
			m_getSetFunctions.Add("mkTelephone".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetTelephone				),new PutValueFn(PutTelephone				)));
			m_getSetFunctions.Add("mkTelAreaCode".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetTelAreaCode			),new PutValueFn(PutTelAreaCode				)));
			m_getSetFunctions.Add("mkTelLocalNumber".ToLower(),new GetSetRecordFunctions(new GetValueFn(GetTelLocalNumber		),new PutValueFn(PutTelLocalNumber			)));
			m_getSetFunctions.Add("mkEmail".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetEmail),new PutValueFn(PutEmail)));
			m_getSetFunctions.Add("mkEmailUser".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetUsername				),new PutValueFn(PutUsername				)));
			m_getSetFunctions.Add("mkEmailDomain".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetDomain					),new PutValueFn(PutDomain)));
			m_getSetFunctions.Add("mkNameKey".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetNameKey				),new PutValueFn(PutNameKey)));
			// mkName1 to mkName3 map to the phonetic last, first and middle name fields, in that
			// order.
			m_getSetFunctions.Add("mkName1".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetPhoneticLastName		),new PutValueFn(PutPhoneticLastName)));
			m_getSetFunctions.Add("mkName2".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetPhoneticFirstName		),new PutValueFn(PutPhoneticFirstName)));
			m_getSetFunctions.Add("mkName3".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetPhoneticMiddleName		),new PutValueFn(PutPhoneticMiddleName)));
			m_getSetFunctions.Add("mkOrganizationKey".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetOrganizationKey),new PutValueFn(PutOrganizationKey)));
			// mkOrgName1 to mkOrgName3 map to the three phonetic organisation name fields.
			m_getSetFunctions.Add("mkOrgName1".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetPhoneticOrganizationName1),new PutValueFn(PutPhoneticOrganizationName1)));
			m_getSetFunctions.Add("mkOrgName2".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetPhoneticOrganizationName2),new PutValueFn(PutPhoneticOrganizationName2)));
			m_getSetFunctions.Add("mkOrgName3".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetPhoneticOrganizationName3),new PutValueFn(PutPhoneticOrganizationName3)));
			m_getSetFunctions.Add("mkAddressKey".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetAddressKey				),new PutValueFn(PutAddressKey)));
			m_getSetFunctions.Add("mkFlatNo".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetFlatNo					),new PutValueFn(PutFlatNo					)));
			m_getSetFunctions.Add("mkPremise".ToLower()		,new GetSetRecordFunctions(new GetValueFn(GetPremise				),new PutValueFn(PutPremise					)));
			m_getSetFunctions.Add("mkPhoneticStreet".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetPhoneticStreet		),new PutValueFn(PutPhoneticStreet)));
			m_getSetFunctions.Add("mkPhoneticTown".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetPhoneticTown		),new PutValueFn(PutPhoneticTown)));
			m_getSetFunctions.Add("mkFirstNameIni".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetFirstNameIni		),new PutValueFn(PutFirstNameIni)));
			m_getSetFunctions.Add("mkOrgAcronym".ToLower()	,new GetSetRecordFunctions(new GetValueFn(GetOrganizationAcronym),new PutValueFn(PutOrganizationAcronym)));

			// Marks the table as complete so that later lookups skip reloading it.
			m_getSetFunctionsLoaded = true;
		}
		#endregion

		#region Privates
		/// <summary>
		/// Releases the COM record at most once, from either path, and nulls it so that Clear skips
		/// it afterwards. The string fields stay readable after disposal.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!this.m_disposed)
			{
				if (m_record!=null && System.Runtime.InteropServices.Marshal.IsComObject(m_record))
				{
					System.Runtime.InteropServices.Marshal.ReleaseComObject(m_record);
					m_record = null;
				}
				m_disposed = true;
			}
		}
		/// <summary>
		/// Creates the COM record and per-instance COM result objects, keeps the engine and reads
		/// the postcode-copy option from its data source. A null engine throws here.
		/// </summary>
		private void CommonConstruct(Engine engine)
		{
			m_record = new matchIT.Record();
			m_engine = engine;
			m_compareResult = new matchIT.CompareResult();
			m_mlmResults	= new matchIT.MultiLevelMatchingResults();
			m_scores		= new matchIT.Scores();
            m_CopyPostcode  = engine.DataSource.CopyPostcode;
		}

		/// <summary>
		/// Copies every string field and each address line. The template's and source's arrays stay
		/// separate from this record's own array. The engine, COM objects, mask, maximum score and
		/// pass-through values are not copied.
		/// </summary>
		private void CommonCopy(Record rhs)
		{
			UniqueRef		= rhs.UniqueRef;
			FullName		= rhs.FullName;
			Salutation		= rhs.Salutation;
			Contact			= rhs.Contact;
			Prefix			= rhs.Prefix;
			LastName		= rhs.LastName;
			FirstNames		= rhs.FirstNames;
			MiddleNames		= rhs.MiddleNames;
			Initials		= rhs.Initials;
			Qualification	= rhs.Qualification;
			Suffix			= rhs.Suffix;
			DateOfBirth		= rhs.DateOfBirth;
			SecondPrefix	= rhs.SecondPrefix;
			SecondLastName	= rhs.SecondLastName;
			SecondFirstNames = rhs.SecondFirstNames;
			SecondInitials	= rhs.SecondInitials;
			Organization	= rhs.Organization;
			Department		= rhs.Department;
			JobTitle		= rhs.JobTitle;

		    // Copies element by element, so this record keeps its own array instead of sharing the
		    // source's.
		    for (int i = 0; i < Address.Length; ++i)
		        Address[i] = rhs.Address[i];

			FlatNo			= rhs.FlatNo;
			Premise			= rhs.Premise;
			Thoroughfare	= rhs.Thoroughfare;
			Town			= rhs.Town;
			Region			= rhs.Region;
			Postcode		= rhs.Postcode;
			Country			= rhs.Country;
			Telephone		= rhs.Telephone;
			Fax				= rhs.Fax;
			Email			= rhs.Email;
			Username		= rhs.Username;
			Domain			= rhs.Domain;
			CustomField1	= rhs.CustomField1;
			CustomField2	= rhs.CustomField2;
			CustomField3	= rhs.CustomField3;
			CustomField4	= rhs.CustomField4;
			CustomField5	= rhs.CustomField5;
			CustomField6	= rhs.CustomField6;
			CustomField7	= rhs.CustomField7;
			CustomField8	= rhs.CustomField8;
			CustomField9	= rhs.CustomField9;
			DataFlags		= rhs.DataFlags;
			DataFlagsTight  = rhs.DataFlagsTight;
			NormalizedOrganization = rhs.NormalizedOrganization;
			NormalizedOrganizationTight = rhs.NormalizedOrganizationTight;
			NormalizedOrg1Tight = rhs.NormalizedOrg1Tight;
			NormalizedOrg2Tight = rhs.NormalizedOrg2Tight;
			NormalizedOrg3Tight = rhs.NormalizedOrg3Tight;
			NormalizedName  = rhs.NormalizedName;
			NormalizedFirstName = rhs.NormalizedFirstName;
			NormalizedMiddleName = rhs.NormalizedMiddleName;
			NormalizedLastName  = rhs.NormalizedLastName;
			Gender			= rhs.Gender;
			PostIn			= rhs.PostIn;
			PostOut			= rhs.PostOut;
			FirstNameFound	= rhs.FirstNameFound;
			TelAreaCode		= rhs.TelAreaCode;
			TelLocalNumber	= rhs.TelLocalNumber;
			FaxAreaCode		= rhs.FaxAreaCode;
			FaxLocalNumber	= rhs.FaxLocalNumber;
			NameKey			= rhs.NameKey;
			PhoneticLastName = rhs.PhoneticLastName;
			PhoneticFirstName = rhs.PhoneticFirstName;
			PhoneticMiddleName = rhs.PhoneticMiddleName;
			OrganizationKey = rhs.OrganizationKey;
			PhoneticOrganizationName1 = rhs.PhoneticOrganizationName1;
			PhoneticOrganizationName2 = rhs.PhoneticOrganizationName2;
			PhoneticOrganizationName3 = rhs.PhoneticOrganizationName3;
			AddressKey		= rhs.AddressKey;
			PhoneticStreet	= rhs.PhoneticStreet;
			PhoneticTown	= rhs.PhoneticTown;
			FirstNameIni	= rhs.FirstNameIni;
			OrganizationAcronym	= rhs.OrganizationAcronym;
		}

		/// <summary>
		/// Copies the loose generation results from the COM record back into the string fields,
		/// overwriting the inputs with their cleaned forms, then works out the derived name,
		/// gender, postcode, phone and key fields. Assigning these fields directly sets no mask
		/// bits.
		/// </summary>
		private void GetFields()
		{
			FullName	= m_record.InputFields.Addressee.FullName;
			Salutation	= m_record.InputFields.Addressee.Salutation; 
			Contact		= m_record.InputFields.Addressee.Contact;
			Prefix		= m_record.InputFields.Addressee.NameElements.Prefix;
			LastName	= m_record.InputFields.Addressee.NameElements.LastName;
			FirstNames	= m_record.InputFields.Addressee.NameElements.FirstNames;
			MiddleNames	= m_record.InputFields.Addressee.NameElements.MiddleNames;
			// Initials, Suffix and Qualification are converted with ToString, unlike the
			// neighbouring name parts.
			Initials	= m_record.InputFields.Addressee.NameElements.Initials.ToString();
			Suffix		= m_record.InputFields.Addressee.NameElements.Suffix.ToString();
			DateOfBirth	= m_record.InputFields.DateOfBirth.Date;
			Qualification = m_record.InputFields.Addressee.NameElements.Qualification.ToString();
			SecondPrefix  = m_record.InputFields.Addressee.SecondNameElements.Prefix;
			SecondLastName = m_record.InputFields.Addressee.SecondNameElements.LastName;
			SecondFirstNames = m_record.InputFields.Addressee.SecondNameElements.FirstNames;
			SecondInitials = m_record.InputFields.Addressee.SecondNameElements.Initials;
			Organization = m_record.InputFields.Organization.Name;
			Department = m_record.InputFields.Organization.Department;
			JobTitle = m_record.InputFields.Organization.JobTitle;
		    Address[0] = m_record.InputFields.Address.Lines.Line1;
		    Address[1] = m_record.InputFields.Address.Lines.Line2;
		    Address[2] = m_record.InputFields.Address.Lines.Line3;
		    Address[3] = m_record.InputFields.Address.Lines.Line4;
		    Address[4] = m_record.InputFields.Address.Lines.Line5;
		    Address[5] = m_record.InputFields.Address.Lines.Line6;
		    Address[6] = m_record.InputFields.Address.Lines.Line7;
		    Address[7] = m_record.InputFields.Address.Lines.Line8;
		    Address[8] = m_record.InputFields.Address.Lines.Line9;
			FlatNo = m_record.InputFields.Address.Elements.FlatNo;
			Premise = m_record.InputFields.Address.Elements.Premise;
			Thoroughfare = m_record.InputFields.Address.Elements.Thoroughfare;
			Town = m_record.InputFields.Address.Elements.Town;
			Region = m_record.InputFields.Address.Elements.Region;
			Postcode = m_record.InputFields.Address.Elements.Postcode;
			Country = m_record.InputFields.Address.Elements.Country;
			Telephone = m_record.InputFields.Telephone.Number;
            Fax = m_record.InputFields.Telephone.Fax;
			Email		= m_record.InputFields.Email.Address;
			Username	= m_record.InputFields.Email.Username;
			Domain		= m_record.InputFields.Email.Domain;
			CustomField1 = m_record.InputFields.CustomFields.Field1;
			CustomField2 = m_record.InputFields.CustomFields.Field2;
			CustomField3 = m_record.InputFields.CustomFields.Field3;
			CustomField4 = m_record.InputFields.CustomFields.Field4;
			CustomField5 = m_record.InputFields.CustomFields.Field5;
			CustomField6 = m_record.InputFields.CustomFields.Field6;
			CustomField7 = m_record.InputFields.CustomFields.Field7;
			CustomField8 = m_record.InputFields.CustomFields.Field8;
			CustomField9 = m_record.InputFields.CustomFields.Field9;
			CustomField1 = m_record.InputFields.CustomFields.Field1;
			CustomField2 = m_record.InputFields.CustomFields.Field2;
			CustomField3 = m_record.InputFields.CustomFields.Field3;
			CustomField4 = m_record.InputFields.CustomFields.Field4;
			CustomField5 = m_record.InputFields.CustomFields.Field5;
			CustomField6 = m_record.InputFields.CustomFields.Field6;
			CustomField7 = m_record.InputFields.CustomFields.Field7;
			CustomField8 = m_record.InputFields.CustomFields.Field8;
			CustomField9 = m_record.InputFields.CustomFields.Field9;
			DataFlags = m_record.MatchingFields.DataFlags;
			NormalizedOrganization = m_record.MatchingFields.NormalizedOrganization;
			NormalizedName = m_record.MatchingFields.NormalizedName;
			// The normalised name is split on commas. Exactly three parts are taken as last, first
			// and middle, in that order; any other count leaves the three normalised parts as they
			// were.
			string[] names = NormalizedName.Split(new char[]{','});
			if (names.Length == 3)
			{
				NormalizedFirstName = names[1];
				NormalizedMiddleName = names[2];
				NormalizedLastName = names[0];
				// For example "SMITH,JOHN,PAUL" gives last SMITH, first JOHN, middle PAUL and
				// first initial "J". With three parts but an empty first name, FirstNameIni keeps
				// its previous value.
				if (!String.IsNullOrEmpty(NormalizedFirstName)) FirstNameIni = NormalizedFirstName.Substring(0, 1);
			}
			else if (String.IsNullOrEmpty(FirstNames))
			{
				// Without three name parts, the initial comes from the first character of
				// FirstNames if present, else from the first character of Initials, else it is
				// empty.
				FirstNameIni = String.IsNullOrEmpty(Initials) ? String.Empty : Initials.Substring(0, 1);
			}
			else
			{
				FirstNameIni = FirstNames.Substring(0, 1);
			}

			// Turns the COM gender into the one-letter codes that Apply maps back. Blank or any
			// other value becomes a single space.
			switch (m_record.MatchingFields.Gender)
			{
				case matchIT.Gender.Male:		Gender = "M"; break;
				case matchIT.Gender.Female:		Gender = "F"; break;
				case matchIT.Gender.NonPerson:	Gender = "E"; break;
				case matchIT.Gender.UnknownGender:	Gender = "X"; break;
				default:						Gender = " "; break;
			}
			PostIn				= m_record.MatchingFields.PostIn;
			PostOut				= m_record.MatchingFields.PostOut;
            // Fills an empty PostOut from the cleaned Postcode only when the data source enables
            // it and a postcode exists.
            if (m_CopyPostcode && String.IsNullOrEmpty(PostOut) && !String.IsNullOrEmpty(Postcode))
            {
            	PostOut = CleanPostcode(Postcode);
            }

			FirstNameFound		= m_record.MatchingFields.FirstNameFound;
			TelAreaCode			= m_record.MatchingFields.TelAreaCode;
			TelLocalNumber		= m_record.MatchingFields.TelLocalNumber;
			FaxAreaCode			= m_record.MatchingFields.FaxAreaCode;
			FaxLocalNumber		= m_record.MatchingFields.FaxLocalNumber;
			// The phonetic and key fields come from the COM key block. They are only read here and
			// are never written back by Apply.
			NameKey						= m_record.KeyFields.NameKey;
			PhoneticLastName			= m_record.KeyFields.PhoneticLastName;
			PhoneticFirstName			= m_record.KeyFields.PhoneticFirstName;
			PhoneticMiddleName			= m_record.KeyFields.PhoneticMiddleName;
			OrganizationKey				= m_record.KeyFields.OrganizationKey;
			PhoneticOrganizationName1	= m_record.KeyFields.PhoneticOrganizationName1;
			PhoneticOrganizationName2	= m_record.KeyFields.PhoneticOrganizationName2;
			PhoneticOrganizationName3	= m_record.KeyFields.PhoneticOrganizationName3;
			AddressKey				= m_record.KeyFields.AddressKey;
			PhoneticStreet			= m_record.KeyFields.PhoneticStreet;
			PhoneticTown			= m_record.KeyFields.PhoneticTown;
		}

        /// <summary>
        /// Strips punctuation and spaces, then keeps at most 10 characters. For example "12-345
        /// ABC" becomes "12345ABC", and "1234-5678-901" becomes "12345678901", cut to "1234567890".
        /// </summary>
        private string CleanPostcode(string postcode)
        {
            string postout = PunTrim(postcode);
            if (postout.Length > 10)
            {
                postout=postout.Substring(0, 10);
            }
            return postout;
        }

        /// <summary>
        /// Drops characters that Char.IsPunctuation accepts and plain spaces. Tabs and symbols such
        /// as '+' are kept, since they are not classed as punctuation.
        /// </summary>
        private String PunTrim(string s)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char thischar in s)
            {
                if (!Char.IsPunctuation(thischar) && (thischar != ' '))
                {
                    sb.Append(thischar);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the tight DataFlags and normalised organisation from the COM record, splits the
        /// organisation into up to three parts, and works out an acronym. The data flags string
        /// must be at least three characters long, because its third character is read.
        /// </summary>
        private void GetTightFields()
        {
            DataFlagsTight = m_record.MatchingFields.DataFlags;
            NormalizedOrganizationTight = m_record.MatchingFields.NormalizedOrganization;

            // Takes the uppercased first letter of each non-empty comma part. For example
            // "ACME,WIDGETS," gives the parts ACME, WIDGETS and an empty one, and so "AW".
            StringBuilder acronym = new StringBuilder();
            string[] tempOrgs = NormalizedOrganizationTight.Split(new char[] { ',' });
            foreach (string tempOrg in tempOrgs)
            {
                if (!String.IsNullOrEmpty(tempOrg)) acronym.Append(tempOrg.Substring(0, 1).ToUpper());
            }

            // The three tight organisation parts are set only for exactly three parts; otherwise
            // they keep their earlier values, which the fallback below may then read.
            if (tempOrgs.Length == 3)
            {
                NormalizedOrg1Tight = tempOrgs[0];
                NormalizedOrg2Tight = tempOrgs[1];
                NormalizedOrg3Tight = tempOrgs[2];
            }

            // Two or more non-empty parts make the acronym directly. With zero or one, the code
            // below tries a short organisation part instead, and if nothing qualifies the previous
            // acronym stays.
            if (acronym.Length > 1)
            {
                OrganizationAcronym = acronym.ToString();
            }
            else
            {
                int orgPos;
                // A third flag character of '1', '2' or '3' picks which part to use.
                if ((m_record.MatchingFields.DataFlags[2] == '1') || (m_record.MatchingFields.DataFlags[2] == '2') || (m_record.MatchingFields.DataFlags[2] == '3'))
                {
                    // Converts the flag digit to a zero-based index. For example, flag '2' on
                    // ",IBM," gives index 1; "IBM" is shorter than five characters, so it becomes
                    // the acronym.
                    orgPos = (Convert.ToInt16(m_record.MatchingFields.DataFlags[2].ToString()) - 1);

                    if (tempOrgs.Length > orgPos)
                    {
                        if (tempOrgs[orgPos].Length < 5)
                        {
                            OrganizationAcronym = tempOrgs[orgPos];
                        }
                    }
                }
                else
                {
                    // With no part selected by the flag, a first tight part of two to four
                    // characters becomes the acronym.
                    if ((NormalizedOrg1Tight.Length < 5) && (NormalizedOrg1Tight.Length > 1))
                    {
                        OrganizationAcronym = NormalizedOrg1Tight;
                        // Sets the third character of both the loose and tight data flags to '1'
                        // to record the first part as the organisation. For example "AB0CD"
                        // becomes "AB1CD".
                        DataFlags = DataFlags.Substring(0, 2) + "1" + DataFlags.Substring(3);
                        DataFlagsTight = DataFlagsTight.Substring(0, 2) + "1" + DataFlagsTight.Substring(3);
                    }
                }
            }
        }

        /// <summary>
        /// The explicit values pick which of the engine's loose and tight settings Generate uses.
        /// </summary>
        public enum PostcodeTypes
        {
            UK=0,
            NonUK=1
        }

		private PostcodeTypes DeterminePostCodeType()
        {
            // The pattern is compiled on first use and kept for the life of this instance.
            if (m_postcodeRegex == null)
            {
                m_postcodeRegex = new Regex(@"^(([gG][iI][rR] {0,}0[aA]{2})|((([a-pr-uwyzA-PR-UWYZ][a-hk-yA-HK-Y]?[0-9][0-9]?)|(([a-pr-uwyzA-PR-UWYZ][0-9][a-hjkstuwA-HJKSTUW])|([a-pr-uwyzA-PR-UWYZ][a-hk-yA-HK-Y][0-9][abehmnprv-yABEHMNPRV-Y]))) {0,}[0-9]{0,}[abd-hjlnp-uw-zABD-HJLNP-UW-Z]{0,}))$");
            }

            // A filled postcode element returns straight away: uppercased, it matches or the
            // record is non-UK. The address lines are not consulted in that case.
            if (!String.IsNullOrEmpty(m_record.InputFields.Address.Elements.Postcode))
            {
                if (!m_postcodeRegex.IsMatch(m_record.InputFields.Address.Elements.Postcode.ToUpper())) return PostcodeTypes.NonUK;
                return PostcodeTypes.UK;
            }

            // The pattern is anchored at both ends, so a line counts only when the whole line is a
            // postcode. A line such as a town followed by a postcode does not match.
            if (!String.IsNullOrEmpty(m_record.InputFields.Address.Lines.Line9) && m_postcodeRegex.IsMatch(m_record.InputFields.Address.Lines.Line9.ToUpper())) return PostcodeTypes.UK;
            if (!String.IsNullOrEmpty(m_record.InputFields.Address.Lines.Line8) && m_postcodeRegex.IsMatch(m_record.InputFields.Address.Lines.Line8.ToUpper())) return PostcodeTypes.UK;
            if (!String.IsNullOrEmpty(m_record.InputFields.Address.Lines.Line7) && m_postcodeRegex.IsMatch(m_record.InputFields.Address.Lines.Line7.ToUpper())) return PostcodeTypes.UK;
            if (!String.IsNullOrEmpty(m_record.InputFields.Address.Lines.Line6) && m_postcodeRegex.IsMatch(m_record.InputFields.Address.Lines.Line6.ToUpper())) return PostcodeTypes.UK;
            if (!String.IsNullOrEmpty(m_record.InputFields.Address.Lines.Line5) && m_postcodeRegex.IsMatch(m_record.InputFields.Address.Lines.Line5.ToUpper())) return PostcodeTypes.UK;
            if (!String.IsNullOrEmpty(m_record.InputFields.Address.Lines.Line4) && m_postcodeRegex.IsMatch(m_record.InputFields.Address.Lines.Line4.ToUpper())) return PostcodeTypes.UK;
            if (!String.IsNullOrEmpty(m_record.InputFields.Address.Lines.Line3) && m_postcodeRegex.IsMatch(m_record.InputFields.Address.Lines.Line3.ToUpper())) return PostcodeTypes.UK;
            if (!String.IsNullOrEmpty(m_record.InputFields.Address.Lines.Line2) && m_postcodeRegex.IsMatch(m_record.InputFields.Address.Lines.Line2.ToUpper())) return PostcodeTypes.UK;

            // No postcode element and no address line that is wholly a postcode means non-UK
            // settings.
            return PostcodeTypes.NonUK;
		}
		#endregion
	}
}
