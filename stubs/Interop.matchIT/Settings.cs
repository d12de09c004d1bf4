// Stand-in for the matching engine's COM interop: version check, names data, settings and matching matrices.
using System;
using System.Collections.Generic;
using System.Xml;

namespace matchIT
{
    public interface APIVersion
    {
        int Check(int major, int minor, int revision);
    }

    /// <summary>
    /// The version this stand-in offers is 1.3.7: Check returns 0 when that satisfies the request
    /// and -1 when the caller needs a later version.
    /// </summary>
    public class APIVersionClass : APIVersion
    {
        private static readonly Version s_version = new Version(1, 3, 7);

        public int Check(int major, int minor, int revision)
        {
            return new Version(major, minor, revision) <= s_version ? 0 : -1;
        }
    }

    public interface NamesAndWords
    {
        void Initialize(string dataPath, Country country);
    }

    /// <summary>
    /// Holds no name tables; it records the country the engines were set up for.
    /// </summary>
    public class NamesAndWordsClass : NamesAndWords
    {
        public Country Country { get; private set; }

        public void Initialize(string dataPath, Country country)
        {
            Country = country;
        }
    }

    /// <summary>
    /// A matrix maps the per-part results of a name or organisation comparison (Exact, Phonetic,
    /// Initial, Different, Empty) to a match level. Its rules are tried in order; each attribute
    /// of a rule other than "level" names a part and lists the accepted results separated by '|'
    /// ('*' accepts any). With no rule matching, the level is Different.
    /// </summary>
    public class MatchingMatrix
    {
        private readonly List<KeyValuePair<Dictionary<string, string[]>, MatchLevel>> m_rules = new List<KeyValuePair<Dictionary<string, string[]>, MatchLevel>>();

        public int Count { get { return m_rules.Count; } }

        public void Set(MatchingMatrix source)
        {
            m_rules.Clear();
            m_rules.AddRange(source.m_rules);
        }

        internal void Import(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            m_rules.Clear();
            foreach (XmlNode rule in doc.DocumentElement.SelectNodes("rule"))
            {
                Dictionary<string, string[]> parts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                MatchLevel level = MatchLevel.Different;
                foreach (XmlAttribute a in rule.Attributes)
                {
                    if (a.Name == "level")
                        level = (MatchLevel)Enum.Parse(typeof(MatchLevel), a.Value, true);
                    else
                        parts[a.Name] = a.Value.Split('|');
                }
                m_rules.Add(new KeyValuePair<Dictionary<string, string[]>, MatchLevel>(parts, level));
            }
        }

        internal MatchLevel Apply(Dictionary<string, string> partResults)
        {
            foreach (KeyValuePair<Dictionary<string, string[]>, MatchLevel> rule in m_rules)
            {
                bool matches = true;
                foreach (KeyValuePair<string, string[]> part in rule.Key)
                {
                    string result;
                    partResults.TryGetValue(part.Key, out result);
                    if (Array.IndexOf(part.Value, "*") < 0 && Array.FindIndex(part.Value, v => string.Equals(v, result, StringComparison.OrdinalIgnoreCase)) < 0)
                        matches = false;
                }
                if (matches) return rule.Value;
            }
            return MatchLevel.Different;
        }
    }

    public class NameMatchingMatrix : MatchingMatrix { }

    public class OrganizationMatchingMatrix : MatchingMatrix { }

    public interface XMLNameMatchingMatrixFactory
    {
        NameMatchingMatrix NameMatchingMatrix { get; }
        void Import(string xml);
    }

    public class XMLNameMatchingMatrixFactoryClass : XMLNameMatchingMatrixFactory
    {
        private readonly NameMatchingMatrix m_matrix = new NameMatchingMatrix();
        public NameMatchingMatrix NameMatchingMatrix { get { return m_matrix; } }
        public void Import(string xml) { m_matrix.Import(xml); }
    }

    public interface XMLOrgMatchingMatrixFactory
    {
        OrganizationMatchingMatrix OrganizationMatchingMatrix { get; }
        void Import(string xml);
    }

    public class XMLOrgMatchingMatrixFactoryClass : XMLOrgMatchingMatrixFactory
    {
        private readonly OrganizationMatchingMatrix m_matrix = new OrganizationMatchingMatrix();
        public OrganizationMatchingMatrix OrganizationMatchingMatrix { get { return m_matrix; } }
        public void Import(string xml) { m_matrix.Import(xml); }
    }

    /// <summary>
    /// The points one score component earns at each match level.
    /// </summary>
    public class Weight
    {
        public double Sure, Likely, Possible, OneEmpty, BothEmpty;

        public double For(MatchLevel level)
        {
            switch (level)
            {
                case MatchLevel.Sure: return Sure;
                case MatchLevel.Likely: return Likely;
                case MatchLevel.Possible: return Possible;
                case MatchLevel.OneEmpty: return OneEmpty;
                case MatchLevel.BothEmpty: return BothEmpty;
                default: return 0;
            }
        }
    }

    public class CustomLevel
    {
        public NameMatchingMatrix NameMatchingMatrix = new NameMatchingMatrix();
        public OrganizationMatchingMatrix OrganizationMatchingMatrix = new OrganizationMatchingMatrix();
        /// <summary>Keyed by component: name, organization, address, postcode, telephone, dateofbirth, email, customfield1 to 9.</summary>
        public Dictionary<string, Weight> Weights = new Dictionary<string, Weight>(StringComparer.OrdinalIgnoreCase);
    }

    public class MatchingRules
    {
        public CustomLevel CustomLevel = new CustomLevel();
    }

    public class OrganizationGenerateSettings
    {
        /// <summary>When set, legal and filler words (LTD, PLC, THE …) are left out of the normalised organisation.</summary>
        public bool UseEquivalentName;
    }

    public class GenerateSettings
    {
        public OrganizationGenerateSettings Organization = new OrganizationGenerateSettings();
    }

    public interface EngineSettings
    {
        Country NationalityOfData { get; set; }
        MatchingRules MatchingRules { get; }
        GenerateSettings Generate { get; }
        void FromXML(string xml);
        void Copy(EngineSettings source);
    }

    public class EngineSettingsClass : EngineSettings
    {
        private MatchingRules m_rules = new MatchingRules();
        private GenerateSettings m_generate = new GenerateSettings();

        public Country NationalityOfData { get; set; } = Country.countryUK;
        public MatchingRules MatchingRules { get { return m_rules; } }
        public GenerateSettings Generate { get { return m_generate; } }

        /// <summary>
        /// Reads settings/nationalityOfData ("UK" or any other country) and the weights under
        /// settings/matchingRules/customLevel/weights: one element per component with the
        /// attributes sure, likely, possible, oneEmpty and bothEmpty.
        /// </summary>
        public void FromXML(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode nationality = doc.SelectSingleNode("settings/nationalityOfData");
            if (nationality != null)
                NationalityOfData = nationality.InnerText.Trim().ToUpperInvariant() == "UK" ? Country.countryUK : Country.countryUnknown;

            m_rules.CustomLevel.Weights.Clear();
            XmlNode weights = doc.SelectSingleNode("settings/matchingRules/customLevel/weights");
            if (weights == null) return;
            foreach (XmlNode node in weights.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element) continue;
                m_rules.CustomLevel.Weights[node.Name] = new Weight
                {
                    Sure = Number(node, "sure"), Likely = Number(node, "likely"), Possible = Number(node, "possible"),
                    OneEmpty = Number(node, "oneEmpty"), BothEmpty = Number(node, "bothEmpty")
                };
            }
        }

        public void Copy(EngineSettings source)
        {
            NationalityOfData = source.NationalityOfData;
            m_generate.Organization.UseEquivalentName = source.Generate.Organization.UseEquivalentName;
            m_rules.CustomLevel.NameMatchingMatrix.Set(source.MatchingRules.CustomLevel.NameMatchingMatrix);
            m_rules.CustomLevel.OrganizationMatchingMatrix.Set(source.MatchingRules.CustomLevel.OrganizationMatchingMatrix);
            m_rules.CustomLevel.Weights = new Dictionary<string, Weight>(source.MatchingRules.CustomLevel.Weights, StringComparer.OrdinalIgnoreCase);
        }

        private static double Number(XmlNode node, string attribute)
        {
            XmlAttribute a = node.Attributes[attribute];
            return (a == null || a.Value.Trim() == "") ? 0 : Convert.ToDouble(a.Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
