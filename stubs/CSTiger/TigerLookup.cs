// Stand-in for the TIGER lookup library: finds ZIP+4 geographic records in the sample file tiger.txt of its folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace CSTiger
{
    /// <summary>One TIGER record of a ZIP+4: position, census block and tract, and street segment ends.</summary>
    public struct TigerRec_t
    {
        public string latitude;
        public string longitude;
        public string block;
        public string cmsa;
        public string latFrom;
        public string latTo;
        public string lonFrom;
        public string lonTo;
        public string plus4;
        public string pmsa;
        public string side;
        public string tract;
    }

    public class TigerLookup
    {
        /// <summary>The sample file: a header line, then tab-separated zip9 and the TigerRec_t fields in declaration order.</summary>
        private const string FileName = "tiger.txt";

        private readonly string m_file;

        public TigerLookup(string folder)
        {
            m_file = Path.Combine(folder.TrimEnd('\\', '/'), FileName);
        }

        /// <summary>The records of a 9-digit ZIP; a +4 of 0000 asks for every record of the 5-digit ZIP.</summary>
        public List<TigerRec_t> Lookup(string zip9)
        {
            List<TigerRec_t> records = new List<TigerRec_t>();
            zip9 = zip9.Trim();
            bool wholeZip = zip9.Length == 9 && zip9.EndsWith("0000");
            bool header = true;
            foreach (string line in File.ReadAllLines(m_file))
            {
                if (header || line.Trim().Length == 0)
                {
                    header = false;
                    continue;
                }
                string[] c = line.Split('\t');
                if (c.Length < 13 || !(c[0] == zip9 || (wholeZip && c[0].StartsWith(zip9.Substring(0, 5))))) continue;
                records.Add(new TigerRec_t
                {
                    latitude = c[1], longitude = c[2], block = c[3], cmsa = c[4], latFrom = c[5], latTo = c[6],
                    lonFrom = c[7], lonTo = c[8], plus4 = c[9], pmsa = c[10], side = c[11], tract = c[12]
                });
            }
            return records;
        }
    }
}
