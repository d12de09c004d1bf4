using System.Collections.Generic;
using System.Text;

namespace lanvaTro2Service.Searching
{
    /// <summary>
    /// The search contract over the matching service's own classes: each request is rendered as
    /// the XML that the service's search and compare classes take, and their reply is parsed by
    /// the result classes. The configuration is loaded the way Service1's methods load it.
    /// </summary>
    public class lanvaTro2SearchService : IlanvaTro2SearchService
    {
        public FindRecordsResult FindRecords(FindRecordsInput objFRInput)
        {
            new Service1().Initialise();
            MultiSearch oMultiSearch = new MultiSearch();

            // The echoed sources come back in whichever of the two properties the caller used.
            return new FindRecordsResult(oMultiSearch.Search(objFRInput.GetSearchXML()), !string.IsNullOrEmpty(objFRInput.SpecificDataSourcesDelimited));
        }

        public CompareRecordsResult CompareRecords(List<Record> records)
        {
            new Service1().Initialise();
            StringBuilder data = new StringBuilder("<contacts>");
            foreach (Record record in records)
            {
                data.AppendFormat("<contact {0}/>", record.GetSearchXML(true));
            }
            data.Append("</contacts>");

            BatchCompare oMultiCompare = new BatchCompare();
            return new CompareRecordsResult(oMultiCompare.Compare(data.ToString()));
        }

        public ParseRecordsResult ParseRecords(List<Record> records)
        {
            new Service1().Initialise();
            List<lanvaTro2Service.Record> parsed = new List<lanvaTro2Service.Record>();
            try
            {
                foreach (Record record in records)
                {
                    lanvaTro2Service.Record r = new lanvaTro2Service.Record(Configuration.BatchDatasource.Engine, record);
                    parsed.Add(r);
                    r.Generate();
                }
                return new ParseRecordsResult(parsed);
            }
            finally
            {
                foreach (lanvaTro2Service.Record r in parsed)
                {
                    r.Dispose();
                }
            }
        }
    }
}
