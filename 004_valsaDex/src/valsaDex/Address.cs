using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using com.loqate;

namespace valsaDex
{
    /// <summary>
    /// The address sent to the service: the engine input fields it fills, each named as the
    /// engine's field.
    /// </summary>
    [DataContract(Namespace = "http://www.ixvonix.example/matchit_api/webservices/")]
    public class Address
    {
        #region Properties

        [DataMember(EmitDefaultValue = false)]
        public string Organization { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Address1 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Address2 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Address3 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Address4 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Address5 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Address6 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Address7 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Address8 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Locality { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AdministrativeArea { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PostalCode { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Country { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Puts the address into the engine's input record. The record is reused between
        /// requests, so it is cleared first and only the fields given are set.
        /// </summary>
        public void SetValues(lqtInputRecord record)
        {
            record.clear();
            foreach (KeyValuePair<string, string> field in GetFields())
            {
                if (!string.IsNullOrEmpty(field.Value))
                    record.set(field.Key, field.Value);
            }
        }

        /// <summary>
        /// Returns the value of the named field, whatever its case; an unknown name or an unset
        /// field gives an empty string.
        /// </summary>
        public string GetFieldValue(string fieldName)
        {
            foreach (KeyValuePair<string, string> field in GetFields())
            {
                if (field.Key.ToUpper() == fieldName.ToUpper())
                    return field.Value ?? string.Empty;
            }
            return string.Empty;
        }

        private Dictionary<string, string> GetFields()
        {
            return new Dictionary<string, string>
            {
                {"Organization", Organization},
                {"Address1", Address1},
                {"Address2", Address2},
                {"Address3", Address3},
                {"Address4", Address4},
                {"Address5", Address5},
                {"Address6", Address6},
                {"Address7", Address7},
                {"Address8", Address8},
                {"Locality", Locality},
                {"AdministrativeArea", AdministrativeArea},
                {"PostalCode", PostalCode},
                {"Country", Country}
            };
        }

        #endregion
    }
}
