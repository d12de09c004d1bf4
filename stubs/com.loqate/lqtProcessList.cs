// Stand-in for the address engine's process list and process options.
using System;
using System.Collections.Generic;

namespace com.loqate
{
    /// <summary>Per-process options; the stand-in takes all options from the server.</summary>
    public class lqtProcessOptions : IDisposable
    {
        public static lqtProcessOptions create()
        {
            return new lqtProcessOptions();
        }

        public static void destroy(lqtProcessOptions options)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The named processes (Verify, CASS, Search, AutoComplete, ...) one call runs.</summary>
    public class lqtProcessList : IDisposable
    {
        internal readonly List<string> m_names = new List<string>();

        public static lqtProcessList create()
        {
            return new lqtProcessList();
        }

        public static void destroy(lqtProcessList list)
        {
            if (list != null) list.m_names.Clear();
        }

        public void add(string name, lqtProcessOptions options)
        {
            m_names.Add(name);
        }

        internal bool Has(params string[] names)
        {
            foreach (string name in names)
            {
                if (m_names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) return true;
            }
            return false;
        }

        public void Dispose()
        {
        }
    }
}
