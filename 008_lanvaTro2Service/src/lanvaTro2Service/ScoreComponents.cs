/*
 * Turns each score component flag into an int constant so it can be tested against, or combined
 * into, the int mask a data source's field mappings hold, for example (mask & AddressMask) != 0.
 * BatchCompare sets the mask by ORing in these same flag values taken from its fields.
 */
namespace lanvaTro2Service
{
    /// <summary>
    /// Masks over a data source's mapped score components (FieldMappings.ScoreComponents), the
    /// same bits as MatchITFields.MatchITField.MatchITFieldScoreComponents.
    /// </summary>
    public static class ScoreComponents
    {
        public const int None = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.None;
        /// <summary>
        /// The contact mask is the Name component's bit, so a test for contact data and a test for
        /// the name score are the same test.
        /// </summary>
        public const int ContactMask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.Name;
        public const int OrganizationMask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.Organization;
        public const int AddressMask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.Address;
        public const int PostcodeMask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.Postcode;
        public const int EmailMask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.Email;
        public const int TelephoneMask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.Telephone;
        /// <summary>
        /// DOBMask is the DateOfBirth component's bit, the same one the dobscore output reports.
        /// </summary>
        public const int DOBMask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.DateOfBirth;
        /// <summary>
        /// CustomField1Mask through CustomField9Mask map one to one onto the nine custom field
        /// components.
        /// </summary>
        public const int CustomField1Mask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField1;
        public const int CustomField2Mask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField2;
        public const int CustomField3Mask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField3;
        public const int CustomField4Mask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField4;
        public const int CustomField5Mask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField5;
        public const int CustomField6Mask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField6;
        public const int CustomField7Mask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField7;
        public const int CustomField8Mask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField8;
        public const int CustomField9Mask = (int)MatchITFields.MatchITField.MatchITFieldScoreComponents.CustomField9;
    }
}
