/*
 * Turns a record-comparison reply, given as an XML string, into objects that can be returned
 * through a data contract. CompareRecordsResult parses the whole document: a non-empty "error"
 * value marks the call failed, and otherwise every "comparison" element under the root becomes a
 * Comparison. Each Comparison reads the two record identifiers from its element's attributes and
 * hands the same element to Scores, which reads one attribute per score. Parsing runs inside the
 * constructors, so a parsed object is complete as soon as it exists. The parameterless
 * constructors give empty instances for the serializer or a caller to fill.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace lanvaTro2Service.Searching
{
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class CompareRecordsResult
    {
        public CompareRecordsResult()
        {
            Initialise();
        }

        /// <summary>
        /// Initialise must run before LoadFromXML because parsing adds to Results, and without it
        /// the first Add would hit a null list.
        /// </summary>
        public CompareRecordsResult(string xml)
        {
            Initialise();
            LoadFromXML(xml);
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LastError { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<Comparison> Results { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalTime { get; set; }

        private void Initialise()
        {
            Results = new List<Comparison>();
        }

        /// <summary>
        /// Never throws. Any exception from loading or reading the XML, including one raised while
        /// building a Comparison, is caught and turned into Success = false with the message in
        /// LastError. In that case Results keeps whatever comparisons were added before the
        /// failure, so callers should check Success before using Results.
        /// </summary>
        private void LoadFromXML(string xml)
        {
            try
            {
                System.Xml.XmlDocument doc = ConfigurationFileReader.LoadDocumentFromString(xml);
                // The error check takes priority: when "error" has any text, no comparison
                // elements are read even if they are present. Because the fallback is an empty
                // string, a missing element is treated the same as an empty one and counts as no
                // error.
                string error = ConfigurationFileReader.GetOptionalStringValue(doc.DocumentElement, "error", string.Empty);
                if (!string.IsNullOrEmpty(error))
                {
                    this.Success = false;
                    this.LastError = error;
                }
                else
                {
                    System.Xml.XmlNodeList nodeList = ConfigurationFileReader.SelectNodes(doc.DocumentElement, "comparison");
                    foreach (System.Xml.XmlNode comparisonNode in nodeList)
                    {
                        Results.Add(new Comparison(comparisonNode));
                    }

                    // Success is set only after every comparison element has loaded, so true means
                    // Results is complete.
                    Success = true;
                }
            }
            catch (Exception ex)
            {
                Success = false;
                // The exception text is kept but prefixed. For example, a malformed reply gives
                // "An error occurred initialising the CompareRecordsResult object - " followed by
                // the parser's message.
                LastError = string.Format("An error occurred initialising the CompareRecordsResult object - {0}", ex.Message);
            }
        }
    }

    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class Comparison
    {
        public Comparison()
        {
            Initialise();
        }

        public Comparison(System.Xml.XmlNode node)
        {
            Initialise();
            LoadFromXML(node);

        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Record1 { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Record2 { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Scores Scores { get; set; }

        /// <summary>
        /// Gives Scores a non-null default so that a Comparison built without XML still serializes
        /// a scores object. LoadFromXML replaces it.
        /// </summary>
        private void Initialise()
        {
            Scores = new Scores();
        }

        private void LoadFromXML(System.Xml.XmlNode node)
        {
            // Both identifiers come from attributes on the comparison element itself and are read
            // without a fallback value, unlike the scores.
            this.Record1 = ConfigurationFileReader.GetStringAttributeValue(node, "Record1");
            this.Record2 = ConfigurationFileReader.GetStringAttributeValue(node, "Record2");
            // The scores are attributes on the same element as Record1 and Record2, so the node is
            // passed down whole rather than a child of it.
            this.Scores = new Scores(node);
        }
    }

    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class Scores
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double TotalScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double MaxScore { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double MinScore { get; set; }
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

        /// <summary>
        /// Leaves every score at 0, whereas the XML constructor falls back to -1 for absent
        /// attributes. So 0 and -1 tell a default-constructed object apart from a parsed one with
        /// missing values.
        /// </summary>
        public Scores()
        {
        }

        public Scores(System.Xml.XmlNode node)
        {
            LoadFromXML(node);
        }

        private void LoadFromXML(System.Xml.XmlNode node)
        {
            // Each score is read from a lowercase attribute of the comparison element, with -1 as
            // the fallback. An element carrying only totalscore="87.5" yields TotalScore 87.5 and
            // -1 for the other eighteen scores.
            this.TotalScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "totalscore", -1);
            this.MaxScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "maxscore", -1);
            this.MinScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "minscore", -1);
            this.NameScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "namescore", -1);
            this.OrganizationScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "organizationscore", -1);
            this.AddressScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "addressscore", -1);
            this.PostcodeScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "postcodescore", -1);
            this.EmailScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "emailscore", -1);
            this.TelephoneScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "telephonescore", -1);
            // The attribute is named "dobscore", not after the property.
            this.DateOfBirthScore = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "dobscore", -1);
            this.CustomField1Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield1score", -1);
            this.CustomField2Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield2score", -1);
            this.CustomField3Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield3score", -1);
            this.CustomField4Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield4score", -1);
            this.CustomField5Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield5score", -1);
            this.CustomField6Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield6score", -1);
            this.CustomField7Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield7score", -1);
            this.CustomField8Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield8score", -1);
            this.CustomField9Score = ConfigurationFileReader.GetOptionalDoubleAttributeValue(node, "customfield9score", -1);
        }
    }
}
