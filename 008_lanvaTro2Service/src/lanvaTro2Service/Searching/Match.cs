/*
 * Builds one search match from a "match" element. The data source, an overall score with its
 * bounds, per-field scores and a search index come from the element's attributes, and the matched
 * record's fields are loaded into Record. Extra output columns are collected from the static
 * Configuration: for each data source's field mapping whose pass-through name is also an output
 * field, the attribute of that name is read and passed to Record along with the node. A Match
 * therefore depends on Configuration having been loaded before any reply is parsed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace lanvaTro2Service.Searching
{
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class Match
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DataSourceID { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Record Record { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double MinScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double MaxScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double NameScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double OrganizationScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double AddressScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double PostcodeScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double EmailScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double TelephoneScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double DateOfBirthScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CustomField1Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CustomField2Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CustomField3Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CustomField4Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CustomField5Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CustomField6Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CustomField7Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CustomField8Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CustomField9Score { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int SearchIndex { get; set; }

        public Match()
        {
            Initialise();
        }

        /// <summary>
        /// Initialise must run first because the last step loads into Record, which Initialise
        /// creates.
        /// </summary>
        public Match(System.Xml.XmlNode node)
        {
            Initialise();

            DataSourceID = ConfigurationFileReader.GetStringAttributeValue(node, "DatasourceID");
            // Every score falls back to -1.0 and SearchIndex falls back to -1, so a missing
            // attribute can be told apart from a real score of 0. A parameterless Match leaves
            // them all at 0.
            Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "Score", -1.0);
            MinScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "MinScore", -1.0);
            MaxScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "MaxScore", -1.0);
            NameScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "namescore", -1.0);
            OrganizationScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "organizationscore", -1.0);
            AddressScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "addressscore", -1.0);
            PostcodeScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "postcodescore", -1.0);
            EmailScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "emailscore", -1.0);
            TelephoneScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "telephonescore", -1.0);
            DateOfBirthScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "dobscore", -1.0);
            CustomField1Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield1score", -1.0);
            CustomField2Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield2score", -1.0);
            CustomField3Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield3score", -1.0);
            CustomField4Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield4score", -1.0);
            CustomField5Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield5score", -1.0);
            CustomField6Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield6score", -1.0);
            CustomField7Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield7score", -1.0);
            CustomField8Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield8score", -1.0);
            CustomField9Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield9score", -1.0);
            SearchIndex = ConfigurationFileReader.GetOptionalIntegerAttributeValue(node, "SearchIndex", -1);

            // Pass-through fields are gathered across every configured data source, not just the
            // one named by DataSourceID, so a name mapped in two sources is added twice.
            List<PassThroughField> passThroughFields = new List<PassThroughField>();

            foreach(DataSource source in Configuration.Datasources)
            {
                foreach(DataSource.FieldMapping mappingInfo in source.FieldMappings)
                {
                    // A mapping is skipped when its pass-through name is empty or is not among
                    // Configuration.OutputFields. For instance, a mapping named "Ref" is read only
                    // if "Ref" is also an output field.
                    if(mappingInfo.passThroughName != "" && Configuration.OutputFields.Contains(mappingInfo.passThroughName))
                    {
                        // An attribute absent from the element yields an empty value rather than
                        // dropping the field, so every qualifying name produces an entry.
                        string value = ConfigurationFileReader.GetOptionalStringAttributeValue(node, mappingInfo.passThroughName, string.Empty);
                        PassThroughField field = new PassThroughField(mappingInfo.passThroughName, value);
                        passThroughFields.Add(field);
                    }
                }
            }

            // The matched record is loaded from the same attributes as the scores, together with
            // the collected pass-through values. The second argument is false here, whereas
            // FindRecordsInput passes true for the search record.
            Record.LoadFromXMLNode(node, false, passThroughFields);
        }

        private void Initialise()
        {
            Record = new Record();
        }
    }
}
