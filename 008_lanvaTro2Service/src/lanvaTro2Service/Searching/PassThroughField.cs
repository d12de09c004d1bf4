/*
 * Carries one name and value pair that Match collects for the record's pass-through output
 * columns. Both strings start empty rather than null.
 */
namespace lanvaTro2Service.Searching
{
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class PassThroughField
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FieldName { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Value { get; set; }

        public PassThroughField()
        {
            Initialise();
        }

        /// <summary>
        /// Match passes the attribute value read from the match element as mapping, and it is
        /// stored in Value.
        /// </summary>
        public PassThroughField(string fieldName, string mapping)
        {
            Initialise();
            FieldName = fieldName;
            Value = mapping;
        }

        private void Initialise()
        {
            FieldName = "";
            Value = "";
        }
    }
}
