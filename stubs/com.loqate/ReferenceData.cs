// Stand-in for the address engine's reference data: reads the tab-separated sample file of its data folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace com.loqate
{
    internal static class ReferenceData
    {
        /// <summary>The sample reference file in the data folder: a header line of field names, then one row per delivery point.</summary>
        internal const string FileName = "addresses.txt";

        private static readonly Dictionary<string, List<Dictionary<string, string>>> s_cache = new Dictionary<string, List<Dictionary<string, string>>>();

        internal static List<Dictionary<string, string>> Load(string dataPath)
        {
            string file = Path.Combine(dataPath.TrimEnd('\\', '/'), FileName);
            lock (s_cache)
            {
                List<Dictionary<string, string>> rows;
                if (s_cache.TryGetValue(file, out rows)) return rows;

                rows = new List<Dictionary<string, string>>();
                string[] header = null;
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                    string[] cells = line.Split('\t');
                    if (header == null)
                    {
                        header = cells;
                        continue;
                    }
                    Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < header.Length; i++)
                    {
                        row[header[i].Trim()] = i < cells.Length ? cells[i].Trim() : string.Empty;
                    }
                    rows.Add(row);
                }
                if (header == null) throw new InvalidDataException("No reference rows in " + file);
                s_cache[file] = rows;
                return rows;
            }
        }
    }
}
