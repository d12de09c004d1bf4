// Stand-in for the address engine's input record: named input fields of one address.
using System;
using System.Collections.Generic;

namespace com.loqate
{
    public class lqtInputRecord : IDisposable
    {
        internal readonly Dictionary<string, string> m_fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static lqtInputRecord create()
        {
            return new lqtInputRecord();
        }

        public static void destroy(lqtInputRecord record)
        {
            if (record != null) record.clear();
        }

        public void clear()
        {
            m_fields.Clear();
        }

        public void set(string name, string value)
        {
            m_fields[name] = value ?? string.Empty;
        }

        internal string Get(string name)
        {
            string value;
            return m_fields.TryGetValue(name, out value) ? value : string.Empty;
        }

        public void Dispose()
        {
        }
    }
}
