/*
 * Reads one Record per child element, generates each one, compares every unordered pair once and
 * keeps the best pairs that pass the threshold. Any exception, whether raised while parsing,
 * generating or comparing, cuts the output back to the opening tag before the error is written, so
 * partial comparison results never appear next to an error. Records are disposed in the finally
 * block whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace lanvaTro2Service
{
    /// <summary>
    /// Compares the records of one request with each other through the batch data source's
    /// engine. The input is a root element holding one element per record, whose attributes are
    /// record fields (e.g. &lt;records&gt;&lt;contact uniqueref="1" lastname="Smith" /&gt;...&lt;/records&gt;).
    /// The reply is &lt;results&gt; with an &lt;error&gt; or one &lt;comparison&gt; per pair that reaches the
    /// minimum score threshold (a share of the pair's maximum score), best first, at most
    /// MaxClusterSize of them, carrying the scores the batch data source's score outputs select.
    /// </summary>
    public class BatchCompare
    {
        public string Compare(string data)
        {
            StringBuilder xml = new StringBuilder();
            xml.Append("<results>");

            List<Record> records = new List<Record>();
            try
            {
                BatchDatasource ds = Configuration.BatchDatasource;
                if (ds == null)
                    throw new Exception("No batch data source is configured");
                if (ds.Engine == null || ds.Engine.LooseHandle == null || ds.Engine.TightHandle == null)
                    throw new Exception("The matching engine for the batch data source is not initialised");

                // The batch input may carry any standard field, so every score component counts
                // as mapped for this data source.
                foreach (MatchITFields.MatchITField fld in MatchITFields.GetFields(MatchITFields.MatchITField.MatchITFieldTypes.StandardField).Values)
                    ds.FieldMappings.ScoreComponents |= (int)fld.ScoreComponent;

                XmlDocument doc = ConfigurationFileReader.LoadDocumentFromString(data);
                // Text and comment nodes between the record elements are skipped.
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (node.NodeType != XmlNodeType.Element)
                        continue;

                    Record record = new Record(ds.Engine);
                    // The record is added to the list before FromXML so that one which fails to
                    // parse is still disposed in the finally block.
                    records.Add(record);
                    record.FromXML(node);
                    // The count already includes this record, so the third record without a
                    // reference gets "3".
                    if (string.IsNullOrEmpty(record.UniqueRef))
                        record.UniqueRef = records.Count.ToString();
                    record.Generate();
                }

                if (records.Count < 2)
                    throw new Exception("At least two records are needed for a comparison");

                List<KeyValuePair<string, Record.CompareResults>> comparisons = new List<KeyValuePair<string, Record.CompareResults>>();
                for (int i = 0; i < records.Count; i++)
                {
                    // Starting j at i + 1 compares each pair once and never a record with itself,
                    // so 4 records give 6 comparisons.
                    for (int j = i + 1; j < records.Count; j++)
                    {
                        Record.CompareResults result = records[i].Compare(records[j]);
                        result.Max = Math.Max(records[i].MaxScorePossible, records[j].MaxScorePossible);
                        // With a threshold of 0.6 and a larger maximum of 200, a pair needs a
                        // total of at least 120 to be kept.
                        if (result.Total >= ds.MinimumScoreThreshold * result.Max)
                            comparisons.Add(new KeyValuePair<string, Record.CompareResults>(
                                string.Format("Record1=\"{0}\" Record2=\"{1}\" ", Utils.EscapeString(records[i].UniqueRef), Utils.EscapeString(records[j].UniqueRef)), result));
                    }
                }

                // OrderByDescending is a stable sort, so pairs with equal totals keep their input
                // order, and Take returns every pair when fewer than MaxClusterSize remain.
                foreach (KeyValuePair<string, Record.CompareResults> comparison in comparisons.OrderByDescending(c => c.Value.Total).Take(ds.MaxClusterSize))
                {
                    xml.Append("<comparison ").Append(comparison.Key);
                    AppendScores(xml, ds, comparison.Value);
                    xml.Append("/>");
                }
            }
            catch (Exception ex)
            {
                // Truncating to the opening tag drops any comparisons already written.
                xml.Length = "<results>".Length;
                xml.AppendFormat("<error>{0}</error>", Utils.EscapeString(ex.Message));
            }
            finally
            {
                foreach (Record record in records)
                    record.Dispose();
            }

            xml.Append("</results>");
            return xml.ToString();
        }

        private static void AppendScores(StringBuilder xml, BatchDatasource ds, Record.CompareResults r)
        {
            DataSource.ScoreOutputSettings o = ds.ScoreOutputs;
            Score(xml, o.Total, "totalscore", r.Total);
            Score(xml, o.Max, "maxscore", r.Max);
            // minscore is the same cutoff that the filter in Compare applied.
            Score(xml, o.Min, "minscore", ds.MinimumScoreThreshold * r.Max);
            Score(xml, o.Name, "namescore", r.Name);
            Score(xml, o.Organization, "organizationscore", r.Organization);
            Score(xml, o.Address, "addressscore", r.Address);
            Score(xml, o.Postcode, "postcodescore", r.Postcode);
            Score(xml, o.Email, "emailscore", r.Email);
            Score(xml, o.Telephone, "telephonescore", r.Telephone);
            Score(xml, o.DOB, "dobscore", r.DOB);
            Score(xml, o.CustomField1, "customfield1score", r.CustomField1);
            Score(xml, o.CustomField2, "customfield2score", r.CustomField2);
            Score(xml, o.CustomField3, "customfield3score", r.CustomField3);
            Score(xml, o.CustomField4, "customfield4score", r.CustomField4);
            Score(xml, o.CustomField5, "customfield5score", r.CustomField5);
            Score(xml, o.CustomField6, "customfield6score", r.CustomField6);
            Score(xml, o.CustomField7, "customfield7score", r.CustomField7);
            Score(xml, o.CustomField8, "customfield8score", r.CustomField8);
            Score(xml, o.CustomField9, "customfield9score", r.CustomField9);
        }

        private static void Score(StringBuilder xml, bool output, string name, double value)
        {
            // Invariant culture always writes "." as the decimal separator, and the trailing space
            // separates this attribute from the next one or from the closing "/>".
            if (output)
                xml.AppendFormat("{0}=\"{1}\" ", name, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
