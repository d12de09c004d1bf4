// Stand-in for the address engine's matching: verifies or searches one input record against the sample reference rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace com.loqate
{
    internal sealed class AddressMatcher
    {
        private static readonly string[] s_verifyProcesses = { "Verify", "CASS", "Match", "AMAS", "SERP", "Geocode" };
        private static readonly string[] s_searchProcesses = { "Search", "AutoComplete", "Query" };
        private static readonly Dictionary<string, string> s_abbreviations = new Dictionary<string, string>
        {
            {"north", "n"}, {"south", "s"}, {"east", "e"}, {"west", "w"},
            {"street", "st"}, {"avenue", "ave"}, {"road", "rd"}, {"drive", "dr"}, {"lane", "ln"},
            {"court", "ct"}, {"boulevard", "blvd"}, {"place", "pl"}, {"suite", "ste"}, {"apartment", "apt"}
        };
        private static readonly HashSet<string> s_designators = new HashSet<string> { "apt", "ste", "unit", "flat", "bldg", "fl", "rm", "lot", "trlr", "spc" };
        private static readonly HashSet<string> s_casedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Address1", "PrimaryAddressLine", "SubBuilding", "Organization", "ThoroughfareName", "ThoroughfareTrailingType",
            "SubBuildingLeadingType", "DependentLocality", "Locality", "SubAdministrativeArea", "CountryName", "Unmatched"
        };

        private readonly List<Dictionary<string, string>> m_rows;
        private readonly Dictionary<string, string> m_options;
        private readonly lqtInputRecord m_input;
        private bool m_verify;

        /// <summary>What the input address has in common with one reference row.</summary>
        private sealed class Comparison
        {
            internal Dictionary<string, string> Row;
            internal bool StreetMatch, PremiseMatch, SubMatch, InZip, InCity;
            internal string InputPremise = string.Empty;
            internal List<string> Leftovers = new List<string>();
        }

        internal AddressMatcher(List<Dictionary<string, string>> rows, Dictionary<string, string> options, lqtInputRecord input)
        {
            m_options = options;
            m_input = input;
            string country = Option("ForceCountry");
            if (country.Length == 0) country = input.Get("Country").Trim();
            if (country.Length == 0) country = Option("DefaultCountry");
            m_rows = rows.Where(r => country.Length == 0 || Same(country, Cell(r, "Country")) || Same(country, Cell(r, "ISO3166-3"))
                || Same(country, Cell(r, "CountryName"))).ToList();
        }

        internal List<ResultRecord> Run(lqtProcessList list)
        {
            List<ResultRecord> records;
            if (list.Has(s_verifyProcesses))
            {
                m_verify = true;
                records = Verify();
            }
            else if (list.Has(s_searchProcesses))
            {
                records = Search();
            }
            else
            {
                records = new List<ResultRecord> { Identify() };
            }

            int max;
            if (int.TryParse(Option("MaxResults"), out max) && max > 0 && records.Count > max)
            {
                records.RemoveRange(max, records.Count - max);
            }
            foreach (ResultRecord record in records)
            {
                SetStatuses(record);
            }
            return records;
        }

        #region Processes

        /// <summary>The one row that best fits the input, with its delivery point answer.</summary>
        private List<ResultRecord> Verify()
        {
            List<string> tokens = Tokens(AddressText());
            Comparison best = null;
            int bestRank = -1;
            foreach (Dictionary<string, string> row in m_rows)
            {
                Comparison c = Compare(row, tokens);
                if (c == null || !c.StreetMatch) continue;
                int rank = (c.PremiseMatch ? 8 : 0) + (c.SubMatch ? 4 : 0) + (c.InZip ? 2 : 0) + (c.InCity ? 1 : 0);
                if (rank > bestRank)
                {
                    best = c;
                    bestRank = rank;
                }
            }

            List<ResultRecord> records = new List<ResultRecord>();
            if (best == null) return records;

            ResultRecord record = Build(best.Row, best.PremiseMatch ? Cell(best.Row, "PremiseNumber") : best.InputPremise,
                best.SubMatch || Cell(best.Row, "SubBuildingNumber").Length == 0, best.PremiseMatch);
            int minimum;
            int.TryParse(Option("MinimumMatchscore"), out minimum);
            if (record.Matchscore < minimum) return records;

            bool us = Same(Cell(best.Row, "Country"), "US");
            string dpv = !best.PremiseMatch ? "N" : best.SubMatch || Cell(best.Row, "SubBuildingNumber").Length == 0 ? "Y" : best.Leftovers.Count > 0 ? "S" : "D";
            StringBuilder footnotes = new StringBuilder();
            if (m_input.Get("PostalCode").Trim().Length > 0 && !best.InZip) footnotes.Append("A#");
            if ((Input("Locality").Length > 0 && !Same(Input("Locality"), Cell(best.Row, "Locality")))
                || (Input("AdministrativeArea").Length > 0 && !Same(Input("AdministrativeArea"), Cell(best.Row, "AdministrativeArea"))))
            {
                footnotes.Append("B#");
            }
            footnotes.Append("AA");
            footnotes.Append(dpv == "Y" ? "BB" : dpv == "S" ? "CC" : dpv == "D" ? "N1" : best.InputPremise.Length == 0 ? "M1" : "M3");

            record.Set("DPVConfirmedIndicator", us ? dpv : string.Empty);
            record.Set("Footnotes", us ? footnotes.ToString() : string.Empty);
            record.Set("Unmatched", Case("Unmatched", string.Join(" ", best.Leftovers.Where(t => t != Cell(best.Row, "SubBuildingNumber").ToLower()))));
            record.AccuracyCode = string.Format("{0}-{1}", best.PremiseMatch ? "V" : "P", record.Matchscore);
            records.Add(record);
            return records;
        }

        /// <summary>Every row whose postal code, locality, state and address line start as the input does.</summary>
        private List<ResultRecord> Search()
        {
            string address = string.Join(" ", Tokens(AddressText()));
            string postal = Alnum(Input("PostalCode"));
            string locality = Input("Locality");
            string state = Input("AdministrativeArea");

            List<ResultRecord> records = new List<ResultRecord>();
            foreach (Dictionary<string, string> row in m_rows)
            {
                if (postal.Length > 0 && !Alnum(Cell(row, "PostalCodePrimary") + Cell(row, "PostalCodeSecondary")).StartsWith(postal)) continue;
                if (locality.Length > 0 && !Cell(row, "Locality").StartsWith(locality, StringComparison.OrdinalIgnoreCase)) continue;
                if (state.Length > 0 && !Same(state, Cell(row, "AdministrativeArea"))) continue;
                if (address.Length > 0 && !string.Join(" ", Tokens(StreetLine(row, Cell(row, "PremiseNumber"), true))).StartsWith(address)) continue;

                ResultRecord record = Build(row, Cell(row, "PremiseNumber"), true, true);
                record.AccuracyCode = string.Format("I-{0}", record.Matchscore);
                records.Add(record);
            }
            return records;
        }

        /// <summary>The input fields as given, with the country the record resolves to.</summary>
        private ResultRecord Identify()
        {
            ResultRecord record = new ResultRecord();
            foreach (KeyValuePair<string, string> field in m_input.m_fields)
            {
                record.Set(field.Key, field.Value);
            }
            if (m_rows.Count > 0 && (Input("Country").Length > 0 || Option("DefaultCountry").Length > 0 || Option("ForceCountry").Length > 0))
            {
                record.Set("Country", Cell(m_rows[0], "Country"));
                record.Set("CountryName", Case("CountryName", Cell(m_rows[0], "CountryName")));
            }
            record.Matchscore = 100;
            record.AccuracyCode = "I-100";
            return record;
        }

        #endregion

        #region Matching

        private Comparison Compare(Dictionary<string, string> row, List<string> tokens)
        {
            Comparison c = new Comparison { Row = row };
            string postal = Alnum(Input("PostalCode"));
            string locality = Input("Locality");
            string state = Input("AdministrativeArea");
            string primary = Alnum(Cell(row, "PostalCodePrimary"));

            c.InZip = postal.Length > 0 && primary.Length > 0 && postal.StartsWith(primary);
            c.InCity = locality.Length > 0 && Same(locality, Cell(row, "Locality")) && (state.Length == 0 || Same(state, Cell(row, "AdministrativeArea")));
            if ((postal.Length > 0 || locality.Length > 0) && !c.InZip && !c.InCity) return null;
            if (postal.Length == 0 && locality.Length == 0 && state.Length > 0 && !Same(state, Cell(row, "AdministrativeArea"))) return null;

            List<string> nameTokens = Tokens(Cell(row, "ThoroughfareName"));
            List<string> premiseTokens = Tokens(Cell(row, "PremiseNumber"));
            c.StreetMatch = nameTokens.Count > 0 && nameTokens.All(tokens.Contains);
            c.PremiseMatch = premiseTokens.Count > 0 && premiseTokens.All(tokens.Contains);
            c.InputPremise = tokens.FirstOrDefault(t => t.All(char.IsDigit)) ?? string.Empty;

            HashSet<string> known = new HashSet<string>(premiseTokens);
            known.UnionWith(Tokens(StreetLine(row, string.Empty, false)));
            known.UnionWith(Tokens(Cell(row, "Locality") + " " + Cell(row, "AdministrativeArea")));
            known.UnionWith(Tokens(Cell(row, "PostalCodePrimary") + " " + Cell(row, "PostalCodeSecondary")));
            known.UnionWith(s_designators);
            known.Add(c.InputPremise);
            c.Leftovers = tokens.Where(t => !known.Contains(t)).ToList();
            string sub = Cell(row, "SubBuildingNumber").ToLower();
            c.SubMatch = sub.Length > 0 && c.Leftovers.Contains(sub);
            return c;
        }

        /// <summary>The result record of one row: its address lines, postal code and columns, cased as the options say.</summary>
        private ResultRecord Build(Dictionary<string, string> row, string premise, bool withSub, bool deliveryPoint)
        {
            ResultRecord record = new ResultRecord();
            string line = StreetLine(row, premise, withSub);
            string secondary = deliveryPoint ? Cell(row, "PostalCodeSecondary") : string.Empty;
            string postalCode = Cell(row, "PostalCodePrimary") + (secondary.Length > 0 ? "-" + secondary : string.Empty);
            HashSet<string> suppressed = new HashSet<string>(Option("SuppressAddressFields").Split(',').Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
            string lastLine = string.Join(" ", new[] {
                suppressed.Contains("Locality") ? "" : Case("Locality", Cell(row, "Locality")),
                suppressed.Contains("AdministrativeArea") ? "" : Cell(row, "AdministrativeArea"),
                suppressed.Contains("PostalCode") ? "" : postalCode }.Where(s => s.Length > 0));

            record.Set("Address1", Case("Address1", line));
            record.Set("Address2", lastLine);
            record.Set("PrimaryAddressLine", Case("PrimaryAddressLine", line));
            record.Set("SubBuilding", Case("SubBuilding", withSub ? JoinNonEmpty(Cell(row, "SubBuildingLeadingType"), Cell(row, "SubBuildingNumber")) : string.Empty));
            record.Set("PostalCode", postalCode);
            foreach (KeyValuePair<string, string> cell in row)
            {
                string value = cell.Value;
                if (cell.Key == "PremiseNumber") value = premise;
                else if (!withSub && cell.Key.StartsWith("SubBuilding")) value = string.Empty;
                else if (!deliveryPoint && (cell.Key == "PostalCodeSecondary" || cell.Key == "DeliveryPointBarCode")) value = string.Empty;
                record.Set(cell.Key, Case(cell.Key, value));
            }

            List<string> input = Tokens(AddressText());
            input.AddRange(Tokens(Input("Locality") + " " + Input("AdministrativeArea")));
            string postal = Alnum(Input("PostalCode")).ToLower();
            HashSet<string> output = new HashSet<string>(Tokens(line + " " + Cell(row, "Locality") + " " + Cell(row, "AdministrativeArea")));
            int explained = input.Count(output.Contains);
            if (postal.Length > 0 && (postal == Alnum(Cell(row, "PostalCodePrimary")).ToLower() || postal == Alnum(postalCode).ToLower())) explained++;
            int total = input.Count + (postal.Length > 0 ? 1 : 0);
            record.Matchscore = total == 0 ? 0 : 100 * explained / total;
            return record;
        }

        /// <summary>Field status of every output field against the input field of the same name.</summary>
        private void SetStatuses(ResultRecord record)
        {
            foreach (string name in record.Names)
            {
                string output = record.Get(name);
                string input = m_input.m_fields.ContainsKey(name) ? m_input.Get(name) : null;
                if (input != null) record.Inputs[name] = input;

                fieldStatus status;
                if (output.Length == 0) status = fieldStatus.fsEmpty;
                else if (string.IsNullOrEmpty(input)) status = fieldStatus.fsAdded;
                else if (Same(input.Trim(), output)) status = m_verify ? fieldStatus.fsVerifiedNoChange : fieldStatus.fsIdentifiedNoChange;
                else if (string.Join(" ", Tokens(input)) == string.Join(" ", Tokens(output))) status = fieldStatus.fsVerifiedSmallChange;
                else status = fieldStatus.fsVerifiedLargeChange;
                record.Statuses[name] = status;
            }
        }

        #endregion

        #region Helpers

        /// <summary>The input's address lines (fields named Address...) and street parts, in input order.</summary>
        private string AddressText()
        {
            return string.Join(" ", m_input.m_fields.Where(f => f.Key.StartsWith("Address", StringComparison.OrdinalIgnoreCase)
                || Same(f.Key, "Premise") || Same(f.Key, "Thoroughfare") || Same(f.Key, "SubBuilding")).Select(f => f.Value));
        }

        private static string StreetLine(Dictionary<string, string> row, string premise, bool withSub)
        {
            return JoinNonEmpty(premise, Cell(row, "ThoroughfarePreDirection"), Cell(row, "ThoroughfareName"), Cell(row, "ThoroughfareTrailingType"),
                Cell(row, "ThoroughfarePostDirection"), withSub ? Cell(row, "SubBuildingLeadingType") : "", withSub ? Cell(row, "SubBuildingNumber") : "");
        }

        /// <summary>Lower-case words without punctuation, long forms shortened (north to n, street to st).</summary>
        internal static List<string> Tokens(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in (text ?? string.Empty).ToLowerInvariant())
            {
                sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            }
            List<string> tokens = new List<string>();
            foreach (string word in sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string shortForm;
                tokens.Add(s_abbreviations.TryGetValue(word, out shortForm) ? shortForm : word);
            }
            return tokens;
        }

        private string Case(string field, string value)
        {
            if (!s_casedFields.Contains(field) || Option("CasingIgnoreFields").Split(',').Any(f => Same(f.Trim(), field))) return value;
            switch (Option("OutputCasing").ToLowerInvariant())
            {
                case "title": return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());
                case "lower": return value.ToLowerInvariant();
                case "upper": return value.ToUpperInvariant();
                default: return value;
            }
        }

        private static string JoinNonEmpty(params string[] parts)
        {
            return string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        private static string Alnum(string text)
        {
            return new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        private static string Cell(Dictionary<string, string> row, string name)
        {
            string value;
            return row.TryGetValue(name, out value) ? value : string.Empty;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private string Input(string name)
        {
            return m_input.Get(name).Trim();
        }

        private string Option(string name)
        {
            string value;
            return m_options.TryGetValue(name, out value) && value != null ? value.Trim() : string.Empty;
        }

        #endregion
    }
}
