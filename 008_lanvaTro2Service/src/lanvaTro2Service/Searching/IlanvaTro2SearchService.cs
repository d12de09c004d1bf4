using System.ServiceModel;
using System.Collections.Generic;

namespace lanvaTro2Service.Searching
{
   /// <summary>
   /// The namespace is part of the wire contract. Changing it breaks existing clients.
   /// </summary>
   [ServiceContract(Namespace = "http://www.ixvonix.com/matchit_api/webservices/")]
   public interface IlanvaTro2SearchService
   {
      /// <summary>
      /// Performs a search of the primary matchIT data source engine for matches, returning an array of matches
      /// </summary>
      /// <param name="objFRInput">An input object containing the parameters to use to perform the search</param>
      /// <returns>An object containing the results of the search</returns>
      [OperationContract]
      FindRecordsResult FindRecords(FindRecordsInput objFRInput);

      /// <summary>
      /// Compares two or more records and returns a single score object.
      /// </summary>
      /// <param name="records">The records to compare</param>
      [OperationContract]
      CompareRecordsResult CompareRecords(List<Record> records);

      /// <summary>
      /// Parse records against a Human Readable Address configuration.
      /// </summary>
      /// <param name="records">The records to parse</param>
      [OperationContract]
      ParseRecordsResult ParseRecords(List<Record> records);
   }
}
