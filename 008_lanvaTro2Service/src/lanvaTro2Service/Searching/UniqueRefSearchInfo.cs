/*
 * Holds a unique ref value together with the data source, table and column it belongs to, as a
 * data contract. The location packs into one slash-separated string and unpacks from it.
 */
using System;
using System.Runtime.Serialization;

namespace lanvaTro2Service.Searching
{
    /// <summary>
    /// Object which defines a UniqueRefsearch element.
    /// </summary>
    [DataContract(Namespace = "http://www.ixvonix.com/matchit_api/webservices/")]
    public class UniqueRefSearchInfo
    {
        [DataMember]
        public string UniqueRefValue { get; set; }
        [DataMember]
        public string DataSourceID { get; set; }
        [DataMember]
        public string TableName { get; set; }
        [DataMember]
        public string ColumnName { get; set; }

        public string GetUniqueRefColumnString()
        {
            // For example, DataSourceID 1, TableName Contacts and ColumnName Ref give
            // 1/Contacts/Ref.
            return String.Format("{0}/{1}/{2}", DataSourceID, TableName, ColumnName);
        }

        public void LoadFromString(string value, string column)
        {
            UniqueRefValue = value;
            String[] uniqueRefElements = column.Split('/');

            // The value is always stored. The location is taken only when the split yields exactly
            // three parts; otherwise the three location properties are left unchanged.
            if (uniqueRefElements.Length == 3)
            {
                DataSourceID = uniqueRefElements[0];
                TableName = uniqueRefElements[1];
                ColumnName = uniqueRefElements[2];
            }
        }
    }
}
