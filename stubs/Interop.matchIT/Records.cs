// Stand-in for the matching engine's COM interop: the record, its input, matching and key fields.
using System;
using System.Reflection;

namespace matchIT
{
    public enum Country { countryUnknown = 0, countryUK = 1 }

    public enum Gender { BlankGender = 0, Male, Female, NonPerson, UnknownGender }

    public class NameElements
    {
        public string Prefix = "", FirstNames = "", MiddleNames = "", Initials = "", LastName = "", Suffix = "", Qualification = "";
    }

    public class Addressee
    {
        public string FullName = "", Salutation = "", Contact = "";
        public NameElements NameElements = new NameElements();
        public NameElements SecondNameElements = new NameElements();
    }

    public class DateOfBirthFields { public string Date = ""; }

    public class OrganizationFields { public string Name = "", Department = "", JobTitle = ""; }

    public class AddressLines { public string Line1 = "", Line2 = "", Line3 = "", Line4 = "", Line5 = "", Line6 = "", Line7 = "", Line8 = "", Line9 = ""; }

    public class AddressElements { public string FlatNo = "", Premise = "", Thoroughfare = "", Town = "", Region = "", Postcode = "", Country = ""; }

    public class AddressFields
    {
        public AddressLines Lines = new AddressLines();
        public AddressElements Elements = new AddressElements();
    }

    public class TelephoneFields { public string Number = "", Fax = ""; }

    public class EmailFields { public string Address = "", Username = "", Domain = ""; }

    public class CustomFields { public string Field1 = "", Field2 = "", Field3 = "", Field4 = "", Field5 = "", Field6 = "", Field7 = "", Field8 = "", Field9 = ""; }

    public class InputFields
    {
        public Addressee Addressee = new Addressee();
        public DateOfBirthFields DateOfBirth = new DateOfBirthFields();
        public OrganizationFields Organization = new OrganizationFields();
        public AddressFields Address = new AddressFields();
        public TelephoneFields Telephone = new TelephoneFields();
        public EmailFields Email = new EmailFields();
        public CustomFields CustomFields = new CustomFields();
    }

    public class MatchingFields
    {
        public string DataFlags = "", NormalizedOrganization = "", NormalizedName = "", PostIn = "", PostOut = "", FirstNameFound = "";
        public string TelAreaCode = "", TelLocalNumber = "", FaxAreaCode = "", FaxLocalNumber = "";
        public Gender Gender = Gender.BlankGender;
    }

    public class KeyFields
    {
        public string NameKey = "", PhoneticLastName = "", PhoneticFirstName = "", PhoneticMiddleName = "", OrganizationKey = "";
        public string PhoneticOrganizationName1 = "", PhoneticOrganizationName2 = "", PhoneticOrganizationName3 = "";
        public string AddressKey = "", PhoneticStreet = "", PhoneticTown = "";
    }

    /// <summary>
    /// One engine record: what was put in, and what GenerateEx derived from it.
    /// </summary>
    public class Record
    {
        public InputFields InputFields = new InputFields();
        public MatchingFields MatchingFields = new MatchingFields();
        public KeyFields KeyFields = new KeyFields();

        public void Clear()
        {
            InputFields = new InputFields();
            MatchingFields = new MatchingFields();
            KeyFields = new KeyFields();
        }

        public void Copy(Record source)
        {
            CopyFields(source, this);
        }

        /// <summary>
        /// Copies every value field and descends into every nested field object, so the two
        /// records share no objects afterwards.
        /// </summary>
        internal static void CopyFields(object from, object to)
        {
            foreach (FieldInfo f in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = f.GetValue(from);
                if (value == null || value is string || f.FieldType.IsValueType)
                    f.SetValue(to, value);
                else
                    CopyFields(value, f.GetValue(to));
            }
        }
    }
}
