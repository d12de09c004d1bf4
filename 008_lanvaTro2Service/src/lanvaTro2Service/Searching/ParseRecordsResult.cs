/*
 * Builds the reply for a parse call in its constructor: one output record per input record, in
 * input order. Failures are reported through Success and LastError instead of being thrown. A
 * parameterless instance holds an empty list, with Success false and LastError null.
 */
using System;
using System.Collections.Generic;

namespace lanvaTro2Service.Searching
{
    /// <summary>
    /// Result of a parse call; Record here is the Searching type, filled field by field from
    /// lanvaTro2Service.Record.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class ParseRecordsResult
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<Record> ResultRecords { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LastError { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success { get; set; }

        public ParseRecordsResult()
        {
            Initialise();
        }

        /// <summary>
        /// A null list fails at the foreach, and a null element fails at its first field read. Both
        /// are caught: Success becomes false and LastError holds the prefixed message. For example,
        /// three records with the second null leave one record in ResultRecords. On success
        /// LastError is not assigned and stays null.
        /// </summary>
        public ParseRecordsResult(List<lanvaTro2Service.Record> records)
        {
            Initialise();
            try
            {
                foreach (lanvaTro2Service.Record record in records)
                {
                    Record r = new Record();
                    // Only the fields assigned below carry over, so a field added to either Record
                    // type needs its own line here to reach the reply.
                    r.Address1 = record.Address1;
                    r.Address2 = record.Address2;
                    r.Address3 = record.Address3;
                    r.Address4 = record.Address4;
                    r.Address5 = record.Address5;
                    r.Address6 = record.Address6;
                    r.Address7 = record.Address7;
                    r.Address8 = record.Address8;
                    r.Address9 = record.Address9;
                    r.Contact = record.Contact;
                    r.Country = record.Country;
                    r.CustomField1 = record.CustomField1;
                    r.CustomField2 = record.CustomField2;
                    r.CustomField3 = record.CustomField3;
                    r.CustomField4 = record.CustomField4;
                    r.CustomField5 = record.CustomField5;
                    r.CustomField6 = record.CustomField6;
                    r.CustomField7 = record.CustomField7;
                    r.CustomField8 = record.CustomField8;
                    r.CustomField9 = record.CustomField9;
                    r.DateOfBirth = record.DateOfBirth;
                    r.Department = record.Department;
                    r.Domain = record.Domain;
                    r.Email = record.Email;
                    r.Fax = record.Fax;
                    r.FirstNames = record.FirstNames;
                    r.FlatNo = record.FlatNo;
                    r.FullName = record.FullName;
                    r.Initials = record.Initials;
                    r.JobTitle = record.JobTitle;
                    r.LastName = record.LastName;
                    r.MiddleNames = record.MiddleNames;
                    r.Organization = record.Organization;
                    r.Postcode = record.Postcode;
                    r.Prefix = record.Prefix;
                    r.Premise = record.Premise;
                    r.Qualification = record.Qualification;
                    r.Region = record.Region;
                    r.Salutation = record.Salutation;
                    r.SecondFirstNames = record.SecondFirstNames;
                    r.SecondInitials = record.SecondInitials;
                    r.SecondLastName = record.SecondLastName;
                    r.SecondPrefix = record.SecondPrefix;
                    r.Suffix = record.Suffix;
                    r.Telephone = record.Telephone;
                    r.Thoroughfare = record.Thoroughfare;
                    r.Town = record.Town;
                    r.UniqueRef = record.UniqueRef;
                    r.Username = record.Username;
                    ResultRecords.Add(r);
                }
                // Set only after every record has been copied, so true means ResultRecords matches
                // the input count.
                Success = true;
            }
            catch (Exception ex)
            {
                Success = false;
                LastError = string.Format("An error occurred initialising the ParseRecordsResult object - {0}", ex.Message);
            }
        }

        private void Initialise()
        {
            ResultRecords = new List<Record>();
        }
    }
}
