// Stand-in for the address engine's process result: the records one process call returned.
using System;
using System.Collections.Generic;

namespace com.loqate
{
    /// <summary>One returned record: its fields in order, with status and score per field.</summary>
    internal sealed class ResultRecord
    {
        internal readonly List<string> Names = new List<string>();
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, fieldStatus> Statuses = new Dictionary<string, fieldStatus>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, string> Inputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal int Matchscore;
        internal string AccuracyCode = string.Empty;

        internal void Set(string name, string value)
        {
            if (!Values.ContainsKey(name)) Names.Add(name);
            Values[name] = value ?? string.Empty;
        }

        internal string Get(string name)
        {
            string value;
            return Values.TryGetValue(name, out value) ? value : string.Empty;
        }
    }

    public class lqtProcessResult : IDisposable
    {
        internal List<ResultRecord> m_records = new List<ResultRecord>();
        internal processStatus m_status = processStatus.PROCESS_SERVER_UNINITIALIZED;
        internal string m_lastError = string.Empty;

        public static lqtProcessResult create()
        {
            return new lqtProcessResult();
        }

        public static void destroy(lqtProcessResult result)
        {
            if (result != null) result.m_records.Clear();
        }

        public uint getCount()
        {
            return (uint)m_records.Count;
        }

        public processStatus getStatus()
        {
            return m_status;
        }

        public string getLastError()
        {
            return m_lastError;
        }

        /// <summary>Accuracy code of the first record ("" when there is none).</summary>
        public string getAccuracyCode()
        {
            return getAccuracyCode(0);
        }

        public string getAccuracyCode(uint record)
        {
            return record < m_records.Count ? m_records[(int)record].AccuracyCode : string.Empty;
        }

        public uint getFieldCount(uint record)
        {
            return record < m_records.Count ? (uint)m_records[(int)record].Names.Count : 0;
        }

        /// <summary>Value of a field; "" for an unknown record or field, never null.</summary>
        public string getField(uint record, string name)
        {
            return record < m_records.Count ? m_records[(int)record].Get(name) : string.Empty;
        }

        public string getField(uint record, uint field)
        {
            return getField(record, getFieldName(record, field));
        }

        public string getFieldName(uint record, uint field)
        {
            if (record >= m_records.Count) return string.Empty;
            List<string> names = m_records[(int)record].Names;
            return field < names.Count ? names[(int)field] : string.Empty;
        }

        public fieldStatus getFieldStatus(uint record, string name)
        {
            fieldStatus status;
            if (record < m_records.Count && m_records[(int)record].Statuses.TryGetValue(name, out status)) return status;
            return fieldStatus.fsNotApplicable;
        }

        /// <summary>100 for a field confirmed unchanged, the record's score for one the engine set.</summary>
        public int getFieldConfidence(uint record, string name)
        {
            if (record >= m_records.Count) return 0;
            switch (getFieldStatus(record, name))
            {
                case fieldStatus.fsVerifiedNoChange:
                case fieldStatus.fsIdentifiedNoChange:
                    return 100;
                case fieldStatus.fsVerifiedSmallChange:
                    return Math.Min(90, m_records[(int)record].Matchscore);
                case fieldStatus.fsEmpty:
                case fieldStatus.fsNotApplicable:
                    return 0;
                default:
                    return m_records[(int)record].Matchscore;
            }
        }

        /// <summary>The input value a changed field replaced; "" when the field kept its input.</summary>
        public string getFieldInfo(uint record, string name)
        {
            if (record >= m_records.Count) return string.Empty;
            ResultRecord r = m_records[(int)record];
            string input;
            if (!r.Inputs.TryGetValue(name, out input) || string.Equals(input, r.Get(name), StringComparison.OrdinalIgnoreCase)) return string.Empty;
            return input;
        }

        public float getFieldMatchscore(uint record, string name)
        {
            if (record >= m_records.Count) return 0;
            fieldStatus status = getFieldStatus(record, name);
            if (status == fieldStatus.fsEmpty || status == fieldStatus.fsNotApplicable) return 0;
            return status == fieldStatus.fsVerifiedNoChange ? 100 : m_records[(int)record].Matchscore;
        }

        public void Dispose()
        {
        }
    }
}
