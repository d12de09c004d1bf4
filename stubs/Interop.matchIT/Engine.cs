// Stand-in for the matching engine's COM interop: key generation, comparison, matching rules and scoring.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace matchIT
{
    public enum MatchLevel { BothEmpty = 0, OneEmpty, Different, Possible, Likely, Sure }

    public class NameCompareResult { public string LastName = "", FirstName = "", MiddleName = ""; }

    public class OrganizationCompareResult { public string Name1 = "", Name2 = "", Name3 = ""; }

    /// <summary>
    /// What Compare found: the per-part results for names and organisations, and a level for
    /// every other component (keyed as the weights are).
    /// </summary>
    public class CompareResult
    {
        public NameCompareResult Name = new NameCompareResult();
        public OrganizationCompareResult Organization = new OrganizationCompareResult();
        public Dictionary<string, MatchLevel> Levels = new Dictionary<string, MatchLevel>(StringComparer.OrdinalIgnoreCase);
    }

    public class MultiLevelMatchingResults
    {
        public Dictionary<string, MatchLevel> CustomLevel = new Dictionary<string, MatchLevel>(StringComparer.OrdinalIgnoreCase);
    }

    public class CustomFieldScores { public double Field1, Field2, Field3, Field4, Field5, Field6, Field7, Field8, Field9; }

    public class MatchingScores
    {
        public double Total, Name, Organization, Address, Postcode, Email, Telephone, DateOfBirth;
        public CustomFieldScores CustomFields = new CustomFieldScores();
    }

    public class Scores
    {
        public MatchingScores CustomLevel = new MatchingScores();
    }

    public interface Engine
    {
        EngineSettings Settings { get; }
        string LastError { get; }
        void Initialize(NamesAndWords namesAndWords);
        void GenerateEx(InputFields input, Record output, EngineSettings settings);
        void Compare(Record record1, Record record2, CompareResult result);
        void ApplyMatchingRules(CompareResult result, MultiLevelMatchingResults mlmResults);
        void Score(MultiLevelMatchingResults mlmResults, Scores scores);
    }

    public class EngineClass : Engine
    {
        private static readonly string[] s_prefixes = { "MR", "MRS", "MS", "MISS", "DR", "PROF", "SIR", "REV" };
        private static readonly string[] s_orgNoise = { "THE", "LTD", "LIMITED", "PLC", "INC", "CO", "COMPANY", "LLC", "AND", "OF" };

        private EngineSettings m_settings;
        private NamesAndWords m_namesAndWords;

        public EngineSettings Settings { get { return m_settings; } }
        public string LastError { get; private set; } = "";

        public void Initialize(NamesAndWords namesAndWords)
        {
            m_namesAndWords = namesAndWords;
            m_settings = new EngineSettingsClass();
        }

        #region Generate

        /// <summary>
        /// Copies the input into the output record (cleaned: names and organisation in proper
        /// case), then derives its matching and key fields. The postcode is split the UK way only
        /// when the settings say the data is UK.
        /// </summary>
        public void GenerateEx(InputFields input, Record output, EngineSettings settings)
        {
            if (!ReferenceEquals(input, output.InputFields)) Record.CopyFields(input, output.InputFields);
            InputFields f = output.InputFields;
            NameElements n = f.Addressee.NameElements;
            MatchingFields m = output.MatchingFields;
            KeyFields k = output.KeyFields;

            f.Addressee.FullName = ProperCase(f.Addressee.FullName);
            n.Prefix = ProperCase(n.Prefix);
            n.FirstNames = ProperCase(n.FirstNames);
            n.MiddleNames = ProperCase(n.MiddleNames);
            n.LastName = ProperCase(n.LastName);
            f.Organization.Name = ProperCase(f.Organization.Name);

            if (Empty(n.LastName) && Empty(n.FirstNames) && !Empty(f.Addressee.FullName))
                SplitFullName(f.Addressee.FullName, n);
            string last = Letters(n.LastName), first = Letters(n.FirstNames.Split(' ')[0]), middle = Letters(n.MiddleNames);
            if (first == "" && !Empty(n.Initials)) first = Letters(n.Initials).Substring(0, Math.Min(1, Letters(n.Initials).Length));
            bool hasName = last != "" || first != "";
            f.Addressee.Contact = hasName ? string.Join(" ", new[] { n.FirstNames, n.MiddleNames, n.LastName }.Where(s => !Empty(s)).Select(s => s.Trim())) : "";
            m.NormalizedName = hasName ? string.Format("{0},{1},{2}", last, first, middle) : "";
            m.FirstNameFound = first != "" ? "Y" : "";

            string[] orgParts = OrganizationParts(f.Organization.Name, settings.Generate.Organization.UseEquivalentName);
            bool hasOrg = orgParts.Length > 0;
            m.NormalizedOrganization = hasOrg ? string.Join(",", orgParts.Concat(new[] { "", "", "" }).Take(3)) : "";

            string prefix = Letters(n.Prefix);
            m.Gender = !hasName ? (hasOrg ? Gender.NonPerson : Gender.BlankGender)
                : prefix == "MR" ? Gender.Male
                : (prefix == "MRS" || prefix == "MS" || prefix == "MISS") ? Gender.Female : Gender.UnknownGender;

            string street = Street(f.Address);
            bool hasAddress = street != "" || !Empty(f.Address.Elements.Town) || !Empty(f.Address.Lines.Line1);
            m.DataFlags = string.Format("{0}{1}0{2}", hasName ? 1 : 0, hasOrg ? 1 : 0, hasAddress ? 1 : 0);

            string postcode = Alnum(f.Address.Elements.Postcode);
            bool uk = settings.NationalityOfData == Country.countryUK && postcode.Length >= 5;
            m.PostOut = uk ? postcode.Substring(0, postcode.Length - 3) : postcode;
            m.PostIn = uk ? postcode.Substring(postcode.Length - 3) : "";

            SplitNumber(f.Telephone.Number, out m.TelAreaCode, out m.TelLocalNumber);
            SplitNumber(f.Telephone.Fax, out m.FaxAreaCode, out m.FaxLocalNumber);

            f.Email.Address = (f.Email.Address ?? "").Trim().ToLowerInvariant();
            int at = f.Email.Address.IndexOf('@');
            if (at > 0 && Empty(f.Email.Username)) f.Email.Username = f.Email.Address.Substring(0, at);
            if (at > 0 && Empty(f.Email.Domain)) f.Email.Domain = f.Email.Address.Substring(at + 1);

            k.PhoneticLastName = Soundex(last);
            k.PhoneticFirstName = Soundex(first);
            k.PhoneticMiddleName = Soundex(middle);
            k.NameKey = last == "" ? "" : k.PhoneticLastName + (first == "" ? "" : first.Substring(0, 1));
            k.PhoneticOrganizationName1 = Soundex(orgParts.ElementAtOrDefault(0));
            k.PhoneticOrganizationName2 = Soundex(orgParts.ElementAtOrDefault(1));
            k.PhoneticOrganizationName3 = Soundex(orgParts.ElementAtOrDefault(2));
            k.OrganizationKey = string.Concat(orgParts.Select(p => p.Substring(0, Math.Min(3, p.Length))));
            k.PhoneticStreet = Soundex(Letters(street));
            k.PhoneticTown = Soundex(Letters(f.Address.Elements.Town));
            string number = new string((Empty(f.Address.Elements.Premise) ? street : f.Address.Elements.Premise).Where(char.IsDigit).ToArray());
            k.AddressKey = k.PhoneticStreet == "" ? "" : number + k.PhoneticStreet;
        }

        private static void SplitFullName(string fullName, NameElements n)
        {
            List<string> words = fullName.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count > 1 && Array.IndexOf(s_prefixes, Letters(words[0])) >= 0) { n.Prefix = words[0]; words.RemoveAt(0); }
            if (words.Count == 0) return;
            n.LastName = words[words.Count - 1];
            if (words.Count > 1) n.FirstNames = words[0];
            if (words.Count > 2) n.MiddleNames = string.Join(" ", words.Skip(1).Take(words.Count - 2));
        }

        private static string[] OrganizationParts(string organization, bool dropNoise)
        {
            return (organization ?? "").ToUpperInvariant().Split(new[] { ' ', ',', '-', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Alnum).Where(w => w != "" && !(dropNoise && Array.IndexOf(s_orgNoise, w) >= 0)).Take(3).ToArray();
        }

        private static readonly Dictionary<string, string> s_streetWords = new Dictionary<string, string>
            { { "ST", "STREET" }, { "RD", "ROAD" }, { "AVE", "AVENUE" }, { "LN", "LANE" }, { "DR", "DRIVE" }, { "CRES", "CRESCENT" } };

        /// <summary>The street (the thoroughfare, or else the first address line), its abbreviations written out.</summary>
        private static string Street(AddressFields a)
        {
            string street = (Empty(a.Elements.Thoroughfare) ? a.Lines.Line1 : a.Elements.Thoroughfare ?? "").Trim().ToUpperInvariant();
            return string.Join(" ", street.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(w => s_streetWords.ContainsKey(w.TrimEnd('.')) ? s_streetWords[w.TrimEnd('.')] : w));
        }

        private static void SplitNumber(string number, out string area, out string local)
        {
            string digits = new string((number ?? "").Where(char.IsDigit).ToArray());
            area = digits.Length > 6 ? digits.Substring(0, digits.Length - 6) : "";
            local = digits.Length > 6 ? digits.Substring(digits.Length - 6) : digits;
        }

        /// <summary>A four-character sound code: the first letter and up to three consonant-group digits.</summary>
        private static string Soundex(string word)
        {
            word = Letters(word);
            if (word == "") return "";
            const string codes = "01230120022455012623010202";
            StringBuilder sb = new StringBuilder(word.Substring(0, 1));
            char previous = codes[word[0] - 'A'];
            foreach (char c in word.Substring(1))
            {
                char code = codes[c - 'A'];
                if (code != '0' && code != previous) sb.Append(code);
                if (c != 'H' && c != 'W') previous = code;
                if (sb.Length == 4) break;
            }
            return sb.ToString().PadRight(4, '0');
        }

        /// <summary>Each word's first letter upper case, the rest lower.</summary>
        private static string ProperCase(string s) { return CultureInfo.InvariantCulture.TextInfo.ToTitleCase((s ?? "").ToLowerInvariant()); }
        private static bool Empty(string s) { return string.IsNullOrWhiteSpace(s); }
        private static string Letters(string s) { return new string((s ?? "").ToUpperInvariant().Where(c => c >= 'A' && c <= 'Z').ToArray()); }
        private static string Alnum(string s) { return new string((s ?? "").ToUpperInvariant().Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).ToArray()); }

        #endregion

        #region Compare, matching rules and scores

        /// <summary>
        /// Compares two generated records: names and organisations part by part (the matrices
        /// turn these into levels later), every other component straight into a level.
        /// </summary>
        public void Compare(Record record1, Record record2, CompareResult result)
        {
            string[] n1 = Parts(record1.MatchingFields.NormalizedName), n2 = Parts(record2.MatchingFields.NormalizedName);
            result.Name.LastName = PartResult(n1[0], n2[0]);
            result.Name.FirstName = PartResult(n1[1], n2[1]);
            result.Name.MiddleName = PartResult(n1[2], n2[2]);
            string[] o1 = Parts(record1.MatchingFields.NormalizedOrganization), o2 = Parts(record2.MatchingFields.NormalizedOrganization);
            result.Organization.Name1 = PartResult(o1[0], o2[0]);
            result.Organization.Name2 = PartResult(o1[1], o2[1]);
            result.Organization.Name3 = PartResult(o1[2], o2[2]);

            InputFields a = record1.InputFields, b = record2.InputFields;
            result.Levels.Clear();
            result.Levels["address"] = Level(AddressText(a), AddressText(b),
                () => record1.KeyFields.AddressKey != "" && record1.KeyFields.AddressKey == record2.KeyFields.AddressKey,
                () => (record1.KeyFields.PhoneticStreet != "" && record1.KeyFields.PhoneticStreet == record2.KeyFields.PhoneticStreet)
                   || (record1.KeyFields.PhoneticTown != "" && record1.KeyFields.PhoneticTown == record2.KeyFields.PhoneticTown));
            MatchingFields m1 = record1.MatchingFields, m2 = record2.MatchingFields;
            result.Levels["postcode"] = Level(m1.PostOut + m1.PostIn, m2.PostOut + m2.PostIn,
                () => m1.PostOut == m2.PostOut,
                () => Letters(m1.PostOut) != "" && Letters(m1.PostOut) == Letters(m2.PostOut));
            result.Levels["email"] = Level(a.Email.Address, b.Email.Address,
                () => false,
                () => !Empty(a.Email.Username) && string.Equals(a.Email.Username, b.Email.Username, StringComparison.OrdinalIgnoreCase));
            result.Levels["telephone"] = Level(m1.TelAreaCode + m1.TelLocalNumber, m2.TelAreaCode + m2.TelLocalNumber,
                () => m1.TelLocalNumber == m2.TelLocalNumber,
                () => m1.TelLocalNumber.Length >= 4 && m2.TelLocalNumber.EndsWith(m1.TelLocalNumber.Substring(m1.TelLocalNumber.Length - 4)));
            string d1 = new string((a.DateOfBirth.Date ?? "").Where(char.IsDigit).ToArray()), d2 = new string((b.DateOfBirth.Date ?? "").Where(char.IsDigit).ToArray());
            result.Levels["dateofbirth"] = Level(d1, d2, () => false,
                () => d1.Length >= 4 && d2.Length == d1.Length && d1.Substring(0, 2) == d2.Substring(2, 2) && d1.Substring(2, 2) == d2.Substring(0, 2) && d1.Substring(4) == d2.Substring(4));
            for (int i = 1; i <= 9; i++)
            {
                string field = "Field" + i;
                string c1 = (string)typeof(CustomFields).GetField(field).GetValue(a.CustomFields), c2 = (string)typeof(CustomFields).GetField(field).GetValue(b.CustomFields);
                result.Levels["customfield" + i] = Level((c1 ?? "").Trim().ToUpperInvariant(), (c2 ?? "").Trim().ToUpperInvariant(), () => false, () => false);
            }
        }

        /// <summary>
        /// Turns the name and organisation part results into levels through this engine's
        /// matrices, and passes the other component levels on.
        /// </summary>
        public void ApplyMatchingRules(CompareResult result, MultiLevelMatchingResults mlmResults)
        {
            mlmResults.CustomLevel.Clear();
            foreach (KeyValuePair<string, MatchLevel> level in result.Levels) mlmResults.CustomLevel[level.Key] = level.Value;
            mlmResults.CustomLevel["name"] = MatrixLevel(m_settings.MatchingRules.CustomLevel.NameMatchingMatrix, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { { "lastName", result.Name.LastName }, { "firstName", result.Name.FirstName }, { "middleName", result.Name.MiddleName } });
            mlmResults.CustomLevel["organization"] = MatrixLevel(m_settings.MatchingRules.CustomLevel.OrganizationMatchingMatrix, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { { "name1", result.Organization.Name1 }, { "name2", result.Organization.Name2 }, { "name3", result.Organization.Name3 } });
        }

        /// <summary>
        /// Each component earns the weight its level is given in the settings; the total is their sum.
        /// </summary>
        public void Score(MultiLevelMatchingResults mlmResults, Scores scores)
        {
            MatchingScores s = scores.CustomLevel;
            Func<string, double> score = component =>
            {
                Weight w;
                MatchLevel level;
                return m_settings.MatchingRules.CustomLevel.Weights.TryGetValue(component, out w) && mlmResults.CustomLevel.TryGetValue(component, out level) ? w.For(level) : 0;
            };
            s.Name = score("name");
            s.Organization = score("organization");
            s.Address = score("address");
            s.Postcode = score("postcode");
            s.Email = score("email");
            s.Telephone = score("telephone");
            s.DateOfBirth = score("dateofbirth");
            double custom = 0;
            for (int i = 1; i <= 9; i++)
            {
                double value = score("customfield" + i);
                typeof(CustomFieldScores).GetField("Field" + i).SetValue(s.CustomFields, value);
                custom += value;
            }
            s.Total = s.Name + s.Organization + s.Address + s.Postcode + s.Email + s.Telephone + s.DateOfBirth + custom;
        }

        private static MatchLevel MatrixLevel(MatchingMatrix matrix, Dictionary<string, string> parts)
        {
            bool bothEmpty = parts.Values.All(p => p == "BothEmpty"), oneEmpty = parts.Values.All(p => p == "BothEmpty" || p == "OneEmpty");
            if (bothEmpty) return MatchLevel.BothEmpty;
            if (oneEmpty) return MatchLevel.OneEmpty;
            return matrix.Apply(parts);
        }

        private static string[] Parts(string normalized)
        {
            string[] parts = (normalized ?? "").Split(',');
            return new[] { parts.ElementAtOrDefault(0) ?? "", parts.ElementAtOrDefault(1) ?? "", parts.ElementAtOrDefault(2) ?? "" };
        }

        /// <summary>Exact, Initial (one is the other's first letter), Phonetic (same sound code), Different, OneEmpty or BothEmpty.</summary>
        private static string PartResult(string p1, string p2)
        {
            if (p1 == "" && p2 == "") return "BothEmpty";
            if (p1 == "" || p2 == "") return "OneEmpty";
            if (p1 == p2) return "Exact";
            if ((p1.Length == 1 || p2.Length == 1) && p1[0] == p2[0]) return "Initial";
            if (Soundex(p1) != "" && Soundex(p1) == Soundex(p2)) return "Phonetic";
            return "Different";
        }

        private static string AddressText(InputFields f)
        {
            AddressElements e = f.Address.Elements;
            AddressLines l = f.Address.Lines;
            return Alnum(string.Concat(l.Line1, l.Line2, l.Line3, l.Line4, l.Line5, l.Line6, l.Line7, l.Line8, l.Line9, e.FlatNo, e.Premise, e.Thoroughfare, e.Town));
        }

        /// <summary>Sure when the values are equal, Likely or Possible as the tests say, else Different.</summary>
        private static MatchLevel Level(string v1, string v2, Func<bool> likely, Func<bool> possible)
        {
            if (string.IsNullOrEmpty(v1) && string.IsNullOrEmpty(v2)) return MatchLevel.BothEmpty;
            if (string.IsNullOrEmpty(v1) || string.IsNullOrEmpty(v2)) return MatchLevel.OneEmpty;
            if (string.Equals(v1, v2, StringComparison.OrdinalIgnoreCase)) return MatchLevel.Sure;
            if (likely()) return MatchLevel.Likely;
            if (possible()) return MatchLevel.Possible;
            return MatchLevel.Different;
        }

        #endregion
    }
}
