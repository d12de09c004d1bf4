namespace zalviRen
{
    /// <summary>
    /// The field names a form control can carry. They are parsed from the names in the control and
    /// address format configurations, sent as attribute names in the matching service's query and
    /// read back from its processed input, so they are the standard field names the matching
    /// service's Record accepts, plus Zip, the US lookups' ZIP code box.
    /// </summary>
    public static class MatchITFieldMappings
    {
        public enum MatchITFields
        {
            UniqueRef,
            FullName,
            Salutation,
            Contact,
            Prefix,
            LastName,
            FirstNames,
            MiddleNames,
            Initials,
            Qualification,
            Suffix,
            DateOfBirth,
            SecondPrefix,
            SecondLastName,
            SecondFirstNames,
            SecondInitials,
            Organization,
            Department,
            JobTitle,
            Address1,
            Address2,
            Address3,
            Address4,
            Address5,
            Address6,
            Address7,
            Address8,
            Address9,
            FlatNo,
            Premise,
            Thoroughfare,
            Town,
            Region,
            Postcode,
            Country,
            Telephone,
            Fax,
            Email,
            Username,
            Domain,
            CustomField1,
            CustomField2,
            CustomField3,
            CustomField4,
            CustomField5,
            CustomField6,
            CustomField7,
            CustomField8,
            CustomField9,
            Zip
        }
    }
}
