/*
 * Carries one contact's name, organisation, address, contact and custom fields as strings,
 * exchanged as a data contract, and converts them to and from XML. GetSearchXML writes the fields
 * as a run of lowercase name="value" attribute pairs. LoadFromXMLNode reads those same names back
 * from the attributes of a single node. LoadFromDataProcessedXMLNode reads them from pElement
 * children that each carry a name and a value. The constructor creates the PassThroughFields list,
 * and LoadFromXMLNode appends to that list rather than replacing it.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.Serialization;
using lanvaTro2Service;

namespace lanvaTro2Service.Searching
{
    /// <summary>
    /// Object which defines individual contact elements.
    /// </summary>
    [DataContract(Namespace = "http://www.ixvonix.com/matchit_api/webservices/")]
    public class Record
    {
        /// <summary>
        /// This is the record's identifier. GetSearchXML writes it only when asked, LoadFromXMLNode
        /// reads it unless told to ignore it, and LoadFromDataProcessedXMLNode has no case for it,
        /// so it never sets it.
        /// </summary>
        [DataMember]
        public string UniqueRef { get; set; }
        /// <summary>
        /// The name fields from here to SecondInitials are plain strings. This class does no
        /// parsing or validation on them.
        /// </summary>
        [DataMember]
        public string FullName { get; set; }
        [DataMember]
        public string Salutation { get; set; }
        [DataMember]
        public string Contact { get; set; }
        [DataMember]
        public string Prefix { get; set; }
        [DataMember]
        public string LastName { get; set; }
        [DataMember]
        public string FirstNames { get; set; }
        [DataMember]
        public string MiddleNames { get; set; }
        [DataMember]
        public string Initials { get; set; }
        [DataMember]
        public string Qualification { get; set; }
        [DataMember]
        public string Suffix { get; set; }
        /// <summary>
        /// The date of birth is kept as text. Neither loader checks or converts its format, so
        /// whatever string arrives is stored unchanged.
        /// </summary>
        [DataMember]
        public string DateOfBirth { get; set; }
        /// <summary>
        /// The Second* fields hold a second set of name parts. They are written and read under the
        /// keys secondprefix, secondlastname, secondfirstnames and secondinitials.
        /// </summary>
        [DataMember]
        public string SecondPrefix { get; set; }
        [DataMember]
        public string SecondLastName { get; set; }
        [DataMember]
        public string SecondFirstNames { get; set; }
        [DataMember]
        public string SecondInitials { get; set; }
        /// <summary>
        /// Each organisation field is read and written under its property name in lowercase; for
        /// example, JobTitle uses jobtitle.
        /// </summary>
        [DataMember]
        public string Organization { get; set; }
        [DataMember]
        public string Department { get; set; }
        [DataMember]
        public string JobTitle { get; set; }
        /// <summary>
        /// These are nine free address lines, address1 to address9. Each is handled on its own,
        /// separately from the structured address parts that follow.
        /// </summary>
        [DataMember]
        public string Address1 { get; set; }
        [DataMember]
        public string Address2 { get; set; }
        [DataMember]
        public string Address3 { get; set; }
        [DataMember]
        public string Address4 { get; set; }
        [DataMember]
        public string Address5 { get; set; }
        [DataMember]
        public string Address6 { get; set; }
        [DataMember]
        public string Address7 { get; set; }
        [DataMember]
        public string Address8 { get; set; }
        [DataMember]
        public string Address9 { get; set; }
        /// <summary>
        /// The structured address parts from FlatNo to Country, and the contact fields after them,
        /// follow the same rule of a lowercase property name as the key.
        /// </summary>
        [DataMember]
        public string FlatNo { get; set; }
        [DataMember]
        public string Premise { get; set; }
        [DataMember]
        public string Thoroughfare { get; set; }
        [DataMember]
        public string Town { get; set; }
        [DataMember]
        public string Region { get; set; }
        [DataMember]
        public string Postcode { get; set; }
        [DataMember]
        public string Country { get; set; }
        [DataMember]
        public string Telephone { get; set; }
        [DataMember]
        public string Fax { get; set; }
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Domain { get; set; }
        /// <summary>
        /// These are nine custom slots, customfield1 to customfield9. All three conversions carry
        /// them, and this class gives them no meaning.
        /// </summary>
        [DataMember]
        public string CustomField1 { get; set; }
        [DataMember]
        public string CustomField2 { get; set; }
        [DataMember]
        public string CustomField3 { get; set; }
        [DataMember]
        public string CustomField4 { get; set; }
        [DataMember]
        public string CustomField5 { get; set; }
        [DataMember]
        public string CustomField6 { get; set; }
        [DataMember]
        public string CustomField7 { get; set; }
        [DataMember]
        public string CustomField8 { get; set; }
        [DataMember]
        public string CustomField9 { get; set; }
        /// <summary>
        /// These are extra fields outside the fixed set. GetSearchXML does not write them, and only
        /// the three-argument LoadFromXMLNode adds to them. DataContractSerializer does not run the
        /// constructor, so a deserialized Record has this list only if the payload carries it.
        /// </summary>
        [DataMember]
        public List<PassThroughField> PassThroughFields { get; set; }

        /// <summary>
        /// Ensures PassThroughFields starts as an empty, non-null list. LoadFromXMLNode depends on
        /// this when it calls Add.
        /// </summary>
        public Record()
        {
            initialise();
        }

        /// <summary>
        /// Produces XML detail for search method.
        /// </summary>
        /// <param name="includeUniqueRef">Include unique ref in results.</param>
        /// <returns>XML string containing search data
        /// </returns>
        public string GetSearchXML(Boolean includeUniqueRef)
        {
            // Builds attribute text only, with no enclosing element, so the caller must wrap the
            // result in a tag. Each pair ends with a space, which leaves a trailing space after
            // the last pair.
            StringBuilder output = new StringBuilder();
            
            // The uniqueref pair is added only when the flag is true. Otherwise the output begins
            // with fullname.
            if (includeUniqueRef == true)
            {
                // When requested, UniqueRef comes first, so the output starts with a uniqueref
                // pair followed by the fullname pair.
                output.AppendFormat("uniqueref=\"{0}\" ", Utils.EscapeString(UniqueRef));
            }

            // Each value goes through Utils.EscapeString before it is placed between the double
            // quotes. The pairs follow a fixed order that mirrors the property declarations.
            output.AppendFormat("fullname=\"{0}\" ", Utils.EscapeString(FullName));
            output.AppendFormat("salutation=\"{0}\" ", Utils.EscapeString(Salutation));
            output.AppendFormat("contact=\"{0}\" ", Utils.EscapeString(Contact));
            output.AppendFormat("prefix=\"{0}\" ", Utils.EscapeString(Prefix));
            output.AppendFormat("lastname=\"{0}\" ", Utils.EscapeString(LastName));
            output.AppendFormat("firstnames=\"{0}\" ", Utils.EscapeString(FirstNames));
            output.AppendFormat("middlenames=\"{0}\" ", Utils.EscapeString(MiddleNames));
            output.AppendFormat("initials=\"{0}\" ", Utils.EscapeString(Initials));
            output.AppendFormat("qualification=\"{0}\" ", Utils.EscapeString(Qualification));
            output.AppendFormat("suffix=\"{0}\" ", Utils.EscapeString(Suffix));
            output.AppendFormat("dateofbirth=\"{0}\" ", Utils.EscapeString(DateOfBirth));
            output.AppendFormat("secondprefix=\"{0}\" ", Utils.EscapeString(SecondPrefix));
            output.AppendFormat("secondlastname=\"{0}\" ", Utils.EscapeString(SecondLastName));
            output.AppendFormat("secondfirstnames=\"{0}\" ", Utils.EscapeString(SecondFirstNames));
            output.AppendFormat("secondinitials=\"{0}\" ", Utils.EscapeString(SecondInitials));
            output.AppendFormat("organization=\"{0}\" ", Utils.EscapeString(Organization));
            output.AppendFormat("department=\"{0}\" ", Utils.EscapeString(Department));
            output.AppendFormat("jobtitle=\"{0}\" ", Utils.EscapeString(JobTitle));
            // Address lines are written individually as address1 through address9 rather than
            // joined into one value.
            output.AppendFormat("address1=\"{0}\" ", Utils.EscapeString(Address1));
            output.AppendFormat("address2=\"{0}\" ", Utils.EscapeString(Address2));
            output.AppendFormat("address3=\"{0}\" ", Utils.EscapeString(Address3));
            output.AppendFormat("address4=\"{0}\" ", Utils.EscapeString(Address4));
            output.AppendFormat("address5=\"{0}\" ", Utils.EscapeString(Address5));
            output.AppendFormat("address6=\"{0}\" ", Utils.EscapeString(Address6));
            output.AppendFormat("address7=\"{0}\" ", Utils.EscapeString(Address7));
            output.AppendFormat("address8=\"{0}\" ", Utils.EscapeString(Address8));
            output.AppendFormat("address9=\"{0}\" ", Utils.EscapeString(Address9));
            // The structured address parts come after the nine free lines, in declaration order
            // from flatno to country.
            output.AppendFormat("flatno=\"{0}\" ", Utils.EscapeString(FlatNo));
            output.AppendFormat("premise=\"{0}\" ", Utils.EscapeString(Premise));
            output.AppendFormat("thoroughfare=\"{0}\" ", Utils.EscapeString(Thoroughfare));
            output.AppendFormat("town=\"{0}\" ", Utils.EscapeString(Town));
            output.AppendFormat("region=\"{0}\" ", Utils.EscapeString(Region));
            output.AppendFormat("postcode=\"{0}\" ", Utils.EscapeString(Postcode));
            output.AppendFormat("country=\"{0}\" ", Utils.EscapeString(Country));
            output.AppendFormat("telephone=\"{0}\" ", Utils.EscapeString(Telephone));
            output.AppendFormat("fax=\"{0}\" ", Utils.EscapeString(Fax));
            output.AppendFormat("email=\"{0}\" ", Utils.EscapeString(Email));
            output.AppendFormat("username=\"{0}\" ", Utils.EscapeString(Username));
            output.AppendFormat("domain=\"{0}\" ", Utils.EscapeString(Domain));
            // The custom slots close the list, and PassThroughFields are not written at all. A
            // full result therefore runs from fullname through customfield9, plus uniqueref when
            // requested.
            output.AppendFormat("customfield1=\"{0}\" ", Utils.EscapeString(CustomField1));
            output.AppendFormat("customfield2=\"{0}\" ", Utils.EscapeString(CustomField2));
            output.AppendFormat("customfield3=\"{0}\" ", Utils.EscapeString(CustomField3));
            output.AppendFormat("customfield4=\"{0}\" ", Utils.EscapeString(CustomField4));
            output.AppendFormat("customfield5=\"{0}\" ", Utils.EscapeString(CustomField5));
            output.AppendFormat("customfield6=\"{0}\" ", Utils.EscapeString(CustomField6));
            output.AppendFormat("customfield7=\"{0}\" ", Utils.EscapeString(CustomField7));
            output.AppendFormat("customfield8=\"{0}\" ", Utils.EscapeString(CustomField8));
            output.AppendFormat("customfield9=\"{0}\" ", Utils.EscapeString(CustomField9));

            return output.ToString();
        }

        /// <summary>
        /// Load record object from supplied XML node.
        /// </summary>
        /// <param name="node">XML node containing search parameters</param>
        public void LoadFromXMLNode(XmlNode node, Boolean ignoreUniqueRef)
        {
            // Delegates with an empty list, so PassThroughFields stays exactly as it was.
            List<PassThroughField> passThroughFields = new List<PassThroughField>();
            LoadFromXMLNode(node, ignoreUniqueRef, passThroughFields);
        }

        /// <summary>
        /// Fills the fixed fields from the node's own attributes and then adds the supplied
        /// pass-through fields. Child elements of the node are not read here.
        /// </summary>
        public void LoadFromXMLNode(XmlNode node, Boolean ignoreUniqueRef, List<PassThroughField> passThroughFields)
        {
            // When ignoreUniqueRef is true, UniqueRef keeps its current value instead of being
            // reloaded from the node.
            if (ignoreUniqueRef == false)
            {
                UniqueRef = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "uniqueref", String.Empty);
            }

            // Every other fixed field is overwritten on each call, with String.Empty passed as the
            // default for an attribute the node lacks, so earlier values are replaced. The
            // attribute names are the same lowercase keys that GetSearchXML writes.
            FullName = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "fullname", String.Empty);
            Salutation = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "salutation", String.Empty);
            Contact = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "contact", String.Empty);
            Prefix = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "prefix", String.Empty);
            LastName = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "lastname", String.Empty);
            FirstNames = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "firstnames", String.Empty);
            MiddleNames = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "middlenames", String.Empty);
            Initials = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "initials", String.Empty);
            Qualification = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "qualification", String.Empty);
            Suffix = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "suffix", String.Empty); 
            DateOfBirth = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "dateofbirth", String.Empty);
            SecondPrefix = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "secondprefix", String.Empty);
            SecondLastName = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "secondlastname", String.Empty);
            SecondFirstNames = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "secondfirstnames", String.Empty);
            SecondInitials = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "secondinitials", String.Empty);
            Organization = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "organization", String.Empty);
            Department = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "department", String.Empty);
            JobTitle = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "jobtitle", String.Empty);
            Address1 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "address1", String.Empty);
            Address2 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "address2", String.Empty);
            Address3 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "address3", String.Empty);
            Address4 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "address4", String.Empty);
            Address5 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "address5", String.Empty);
            Address6 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "address6", String.Empty);
            Address7 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "address7", String.Empty);
            Address8 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "address8", String.Empty);
            Address9 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "address9", String.Empty);
            FlatNo = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "flatno", String.Empty);
            Premise = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "premise", String.Empty);
            Thoroughfare = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "thoroughfare", String.Empty);
            Town = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "town", String.Empty);
            Region = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "region", String.Empty);
            Postcode = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "postcode", String.Empty);
            Country = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "country", String.Empty);
            Telephone = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "telephone", String.Empty);
            Fax = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "fax", String.Empty);
            Email = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "email", String.Empty);
            Username = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "username", String.Empty);
            Domain = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "domain", String.Empty);
            // The custom slots are read from customfield1 to customfield9 in the same way, each
            // defaulting through the same String.Empty argument.
            CustomField1 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "customfield1", String.Empty);
            CustomField2 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "customfield2", String.Empty);
            CustomField3 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "customfield3", String.Empty);
            CustomField4 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "customfield4", String.Empty);
            CustomField5 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "customfield5", String.Empty);
            CustomField6 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "customfield6", String.Empty);
            CustomField7 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "customfield7", String.Empty);
            CustomField8 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "customfield8", String.Empty);
            CustomField9 = ConfigurationFileReader.GetOptionalStringAttributeValue(node, "customfield9", String.Empty);

            // This appends rather than replaces, so loading twice with the same list doubles its
            // entries. It relies on PassThroughFields not being null.
            foreach (PassThroughField passThroughField in passThroughFields)
            {
                this.PassThroughFields.Add(passThroughField);
            }
        }

        /// <summary>
        /// Load contact element object from supplied XML node.
        /// </summary>
        /// <param name="Node">Xml node</param>
        public void LoadFromDataProcessedXMLNode(XmlNode Node)
        {
            // SelectNodes with a bare name matches only direct children called pElement, not
            // deeper descendants. Any other child elements are ignored.
            XmlNodeList contactNodes = Node.SelectNodes("pElement");
            foreach (XmlNode contactNode in contactNodes)
            {
                // An attribute lookup returns null when that attribute is absent, and the check
                // below skips such elements.
                XmlAttribute nameAttrib = contactNode.Attributes["name"];
                XmlAttribute valueAttrib = contactNode.Attributes["value"];

                // An element that lacks either the name or the value attribute is skipped silently
                // rather than treated as an error.
                if (nameAttrib != null && valueAttrib != null)
                {
                    // Values are taken exactly as given, including empty strings, with no
                    // trimming.
                    String nodeName = nameAttrib.Value;
                    String nodeValue = valueAttrib.Value;

                    // Names are lowercased before matching, so LastName, lastname and LASTNAME all
                    // set LastName. Unknown names, including uniqueref, match no case and have no
                    // effect. A later pElement with the same name overwrites an earlier one.
                    // Unlike in LoadFromXMLNode, fields that are never named keep their previous
                    // values.
                    switch (nodeName.ToLower())
                    {
                        // For example, a child pElement with name FullName and value X matches
                        // this case and sets FullName to X.
                        case "fullname":
                            FullName = nodeValue;
                            break;
                        case "salutation":
                            Salutation = nodeValue;
                            break;
                        case "contact":
                            Contact = nodeValue;
                            break;
                        case "prefix":
                            Prefix = nodeValue;
                            break;
                        case "lastname":
                            LastName = nodeValue;
                            break;
                        case "firstnames":
                            FirstNames = nodeValue;
                            break;
                        case "middlenames":
                            MiddleNames = nodeValue;
                            break;
                        case "initials":
                            Initials = nodeValue;
                            break;
                        case "qualification":
                            Qualification = nodeValue;
                            break;
                        case "suffix":
                            Suffix = nodeValue;
                            break;
                        case "dateofbirth":
                            DateOfBirth = nodeValue;
                            break;
                        case "secondprefix":
                            SecondPrefix = nodeValue;
                            break;
                        case "secondlastname":
                            SecondLastName = nodeValue;
                            break;
                        case "secondfirstnames":
                            SecondFirstNames = nodeValue;
                            break;
                        case "secondinitials":
                            SecondInitials = nodeValue;
                            break;
                        case "organization":
                            Organization = nodeValue;
                            break;
                        case "department":
                            Department = nodeValue;
                            break;
                        case "jobtitle":
                            JobTitle = nodeValue;
                            break;
                        // The address lines map one-to-one by their number suffix, so address4
                        // sets Address4.
                        case "address1":
                            Address1 = nodeValue;
                            break;
                        case "address2":
                            Address2 = nodeValue;
                            break;
                        case "address3":
                            Address3 = nodeValue;
                            break;
                        case "address4":
                            Address4 = nodeValue;
                            break;
                        case "address5":
                            Address5 = nodeValue;
                            break;
                        case "address6":
                            Address6 = nodeValue;
                            break;
                        case "address7":
                            Address7 = nodeValue;
                            break;
                        case "address8":
                            Address8 = nodeValue;
                            break;
                        case "address9":
                            Address9 = nodeValue;
                            break;
                        case "flatno":
                            FlatNo = nodeValue;
                            break;
                        case "premise":
                            Premise = nodeValue;
                            break;
                        case "thoroughfare":
                            Thoroughfare = nodeValue;
                            break;
                        case "town":
                            Town = nodeValue;
                            break;
                        case "region":
                            Region = nodeValue;
                            break;
                        case "postcode":
                            Postcode = nodeValue;
                            break;
                        case "country":
                            Country = nodeValue;
                            break;
                        case "telephone":
                            Telephone = nodeValue;
                            break;
                        case "fax":
                            Fax = nodeValue;
                            break;
                        case "email":
                            Email = nodeValue;
                            break;
                        case "username":
                            Username = nodeValue;
                            break;
                        case "domain":
                            Domain = nodeValue;
                            break;
                        // The custom slots also map by number, so a name of customfield3 sets
                        // CustomField3.
                        case "customfield1":
                            CustomField1 = nodeValue;
                            break;
                        case "customfield2":
                            CustomField2 = nodeValue;
                            break;
                        case "customfield3":
                            CustomField3 = nodeValue;
                            break;
                        case "customfield4":
                            CustomField4 = nodeValue;
                            break;
                        case "customfield5":
                            CustomField5 = nodeValue;
                            break;
                        case "customfield6":
                            CustomField6 = nodeValue;
                            break;
                        case "customfield7":
                            CustomField7 = nodeValue;
                            break;
                        case "customfield8":
                            CustomField8 = nodeValue;
                            break;
                        case "customfield9":
                            CustomField9 = nodeValue;
                            break;
                    }
                }
            }
        }

        // ----------------------------
        // PRIVATE methods
        // ----------------------------

        /// <summary>
        /// Setup all variables to defaults
        /// </summary>
        private void initialise()
        {
            // Only PassThroughFields gets a default here. The string properties stay null until
            // they are set or loaded.
            PassThroughFields = new List<PassThroughField>();
        }
    }
}
