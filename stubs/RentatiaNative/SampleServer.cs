// Stand-in for the address server behind the native client library: pools, columns and address searches over RentatiaSample.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Rentatia
{
    /// <summary>
    /// Answers the library's calls from the sample file beside this assembly. Each call that fails
    /// returns 0 or null and sets the last error.
    /// </summary>
    internal static unsafe class SampleServer
    {
        #region Fields

        // Numbers as the adapter's enums give them.
        private const int CT_SERVICE = 1;
        private const int PID_STYLESHEET_URL = 1;
        private const int AMBIGLIST_ITEM = 12;

        private const int ERR_NOT_STARTED = 1, ERR_HANDLE = 2, ERR_POOL = 3, ERR_SAMPLE = 4,
            ERR_FIELD = 5, ERR_STATUS = 6, ERR_ITEM = 7, ERR_MODE = 8, ERR_PARAM = 9;
        private static readonly string[] s_errors =
        {
            "No error", "Client not started", "Invalid connection handle", "Unknown pool",
            "Sample file cannot be read", "Unknown field", "Unknown search status",
            "List item out of range", "Invalid connection mode", "Invalid parameter"
        };

        // Columns every pool reports beside the stored ones.
        private static readonly string[] s_computed = { "RESCODE", "OUTPUTSTATUS", "MATCHLVL", "SEARCHSTATUS", "AMBIGLIST" };

        // Most ambiguity lists kept per connection.
        private const int MaxLists = 100;

        private sealed class Pool
        {
            public int CodePage;
            public List<Dictionary<string, string>> Addresses = new List<Dictionary<string, string>>();
        }

        private sealed class Session
        {
            public Pool Pool;
            public Encoding Encoding;
            public Dictionary<string, List<List<Dictionary<string, string>>>> Lists
                = new Dictionary<string, List<List<Dictionary<string, string>>>>();
            public Queue<string> ListOrder = new Queue<string>();
            public int NextList;
            public List<IntPtr> Owned = new List<IntPtr>();
        }

        private sealed class Result
        {
            public Dictionary<string, string> Address;
            public string ResCode, OutputStatus, MatchLevel = string.Empty, SearchStatus = string.Empty;
            public List<List<Dictionary<string, string>>> Cases = new List<List<Dictionary<string, string>>>();
        }

        private static readonly object s_lock = new object();
        private static Dictionary<string, Pool> s_pools;
        private static string[] s_columns;
        private static bool s_started;
        private static int s_connectionMode;
        private static readonly Dictionary<string, string> s_params = new Dictionary<string, string>();
        private static readonly Dictionary<int, Session> s_sessions = new Dictionary<int, Session>();

        #endregion

        #region Startup and connections

        internal static string ErrorText(int number)
        {
            return number >= 0 && number < s_errors.Length ? s_errors[number] : null;
        }

        private static bool Fail(int error)
        {
            Module1.SetError(error);
            return false;
        }

        internal static bool SetConnectionMode(int connectionType, int mode)
        {
            if (connectionType != CT_SERVICE || mode < 0 || mode > 7)
                return Fail(ERR_MODE);
            s_connectionMode = mode;
            return true;
        }

        /// <summary>The value is kept; the stand-in calls no remote server.</summary>
        internal static bool SetParam(int paramID, string name, string value)
        {
            if (paramID != PID_STYLESHEET_URL || string.IsNullOrEmpty(name))
                return Fail(ERR_PARAM);
            lock (s_lock)
                s_params[name] = value;
            return true;
        }

        internal static bool Startup()
        {
            lock (s_lock)
            {
                if (s_pools == null && !Load())
                    return Fail(ERR_SAMPLE);
                s_started = true;
                return true;
            }
        }

        internal static void Cleanup()
        {
            lock (s_lock)
                s_started = false;
        }

        /// <summary>
        /// Reads the tab separated sample: "pool" lines (name, code page), one "columns" line and one
        /// address per line (pool, then a value per column).
        /// </summary>
        private static bool Load()
        {
            string path = Path.Combine(Path.GetDirectoryName(
                new Uri(typeof(SampleServer).Assembly.CodeBase).LocalPath), "RentatiaSample.txt");
            if (!File.Exists(path))
                return false;
            Dictionary<string, Pool> pools = new Dictionary<string, Pool>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] cells = line.Split('\t');
                Pool pool;
                if (cells[0] == "pool")
                {
                    pools[cells[1]] = new Pool { CodePage = int.Parse(cells[2]) };
                }
                else if (cells[0] == "columns")
                {
                    s_columns = new string[cells.Length - 1];
                    Array.Copy(cells, 1, s_columns, 0, s_columns.Length);
                }
                else if (pools.TryGetValue(cells[0], out pool) && s_columns != null)
                {
                    Dictionary<string, string> address = new Dictionary<string, string>();
                    for (int i = 0; i < s_columns.Length; i++)
                        address[s_columns[i]] = i + 1 < cells.Length ? cells[i + 1] : string.Empty;
                    pool.Addresses.Add(address);
                }
            }
            s_pools = pools;
            return s_columns != null;
        }

        private static Pool FindPool(string pools)
        {
            Pool pool = null;
            if (pools != null && s_pools != null)
                foreach (string name in pools.Split(','))
                    if (s_pools.TryGetValue(name.Trim(), out pool))
                        break;
            return pool;
        }

        private static Session FindSession(int hConnection)
        {
            Session session;
            if (!s_sessions.TryGetValue(hConnection, out session))
                Module1.SetError(ERR_HANDLE);
            return session;
        }

        internal static void* Connect(string pool)
        {
            lock (s_lock)
            {
                if (!s_started)
                    { Module1.SetError(ERR_NOT_STARTED); return null; }
                Pool found = FindPool(pool);
                if (found == null)
                    { Module1.SetError(ERR_POOL); return null; }
                void* handle = Module1.@new(4);
                s_sessions[(int)handle] = new Session { Pool = found, Encoding = Encoding.GetEncoding(found.CodePage) };
                return handle;
            }
        }

        internal static bool Shutdown(int hConnection)
        {
            lock (s_lock)
            {
                Session session = FindSession(hConnection);
                if (session == null)
                    return false;
                Module1.FreeAll(session.Owned);
                s_sessions.Remove(hConnection);
                Module1.delete((void*)hConnection);
                return true;
            }
        }

        internal static bool SwitchPool(int hConnection, string pools)
        {
            lock (s_lock)
            {
                Session session = FindSession(hConnection);
                if (session == null)
                    return false;
                Pool found = FindPool(pools);
                if (found == null)
                    return Fail(ERR_POOL);
                session.Pool = found;
                session.Encoding = Encoding.GetEncoding(found.CodePage);
                return true;
            }
        }

        internal static int CodePage(int hConnection, string pools)
        {
            lock (s_lock)
            {
                Session session = FindSession(hConnection);
                if (session == null)
                    return 0;
                Pool found = FindPool(pools);
                return (found ?? session.Pool).CodePage;
            }
        }

        internal static sbyte** Columns(int hConnection, short* count)
        {
            lock (s_lock)
            {
                Session session = FindSession(hConnection);
                if (session == null)
                    return null;
                Module1.FreeAll(session.Owned);
                List<string> columns = new List<string>(s_columns);
                columns.AddRange(s_computed);
                *count = (short)columns.Count;
                return Module1.NewList(columns.ToArray(), session.Encoding, session.Owned);
            }
        }

        #endregion

        #region Searching

        private static string[] ReadList(sbyte** list, int count, Encoding encoding)
        {
            string[] values = new string[count];
            for (int i = 0; list != null && i < count; i++)
                values[i] = Module1.ReadString(list[i], encoding);
            return values;
        }

        /// <summary>
        /// Runs a search or, for AMBIGLIST_ITEM, picks one item of an earlier ambiguity list. The
        /// result has one value per selected field; the list stays valid until the next call on
        /// the connection.
        /// </summary>
        internal static sbyte** Search(int hConnection, int searchType, short selectCount, sbyte** select,
            short whereCount, sbyte** where, sbyte** data)
        {
            lock (s_lock)
            {
                Session session = FindSession(hConnection);
                if (session == null)
                    return null;
                Module1.FreeAll(session.Owned);
                string[] fields = ReadList(select, selectCount, session.Encoding);
                string[] whereFields = ReadList(where, whereCount, session.Encoding);
                string[] values = ReadList(data, whereCount, session.Encoding);

                Result result = searchType == AMBIGLIST_ITEM
                    ? Refine(session, whereFields, values)
                    : Match(session, whereFields, values);
                if (result == null)
                    return null;

                string[] output = new string[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    string value = Value(result, fields[i]);
                    if (value == null)
                        { Module1.SetError(ERR_FIELD); return null; }
                    output[i] = value;
                }
                return Module1.NewList(output, session.Encoding, session.Owned);
            }
        }

        /// <summary>
        /// A selected field is a column name, optionally followed by options in brackets; DE="x"
        /// sets the delimiter between the address lines of an ambiguity list item.
        /// </summary>
        private static string Value(Result result, string field)
        {
            int bracket = field.IndexOf('(');
            string name = bracket < 0 ? field : field.Substring(0, bracket);
            switch (name)
            {
                case "RESCODE": return result.ResCode;
                case "OUTPUTSTATUS": return result.OutputStatus;
                case "MATCHLVL": return result.MatchLevel;
                case "SEARCHSTATUS": return result.SearchStatus;
                case "AMBIGLIST":
                    string delimiter = ",";
                    int de = field.IndexOf("DE=\"", StringComparison.Ordinal);
                    if (de >= 0)
                        delimiter = field.Substring(de + 4, field.IndexOf('"', de + 4) - de - 4);
                    List<string> cases = new List<string>();
                    foreach (List<Dictionary<string, string>> c in result.Cases)
                        cases.Add(c.Count == 1
                            ? c[0]["ADDR"].Replace(",", delimiter)
                            : "{" + GroupName(c[0], delimiter) + "}");
                    return string.Join(";", cases.ToArray());
            }
            if (Array.IndexOf(s_columns, name) < 0)
                return null;
            return result.Address != null ? result.Address[name] : string.Empty;
        }

        private static string GroupName(Dictionary<string, string> address, string delimiter)
        {
            string street, town;
            address.TryGetValue("STREET", out street);
            address.TryGetValue("POSTTOWN", out town);
            return street + delimiter + town;
        }

        private static List<string> Tokens(string text)
        {
            List<string> tokens = new List<string>();
            StringBuilder token = new StringBuilder();
            foreach (char c in (text ?? string.Empty) + " ")
            {
                if (char.IsLetterOrDigit(c))
                {
                    token.Append(char.ToLowerInvariant(c));
                }
                else if (token.Length > 0)
                {
                    tokens.Add(token.ToString());
                    token.Length = 0;
                }
            }
            return tokens;
        }

        /// <summary>
        /// 4 organisation, 3 premise, 2 street, 1 locality: the deepest column holding one of the
        /// tokens, or any value when tokens is null.
        /// </summary>
        private static int Level(Dictionary<string, string> address, List<string> tokens)
        {
            int level = 0;
            foreach (KeyValuePair<string, string> column in address)
            {
                int columnLevel;
                switch (column.Key)
                {
                    case "ADDR": continue;
                    case "ORGANISATION": columnLevel = 4; break;
                    case "SUBBUILDING": case "BUILDINGNAME": case "BUILDINGNUMBER": columnLevel = 3; break;
                    case "STREET": columnLevel = 2; break;
                    default: columnLevel = 1; break;
                }
                bool hit = tokens == null ? column.Value.Length > 0
                    : Tokens(column.Value).Exists(t => tokens.Contains(t));
                if (hit)
                    level = Math.Max(level, columnLevel);
            }
            return level;
        }

        /// <summary>
        /// ADDR matches when every word of the input is a word of the address or of its country;
        /// any other column when it contains the input, ignoring case.
        /// </summary>
        private static Result Match(Session session, string[] whereFields, string[] values)
        {
            List<string> input = new List<string>();
            foreach (string value in values)
                input.AddRange(Tokens(value));
            if (input.Count == 0)
                return new Result { ResCode = "3", OutputStatus = "N", MatchLevel = "0" };

            List<Dictionary<string, string>> hits = new List<Dictionary<string, string>>();
            foreach (Dictionary<string, string> address in session.Pool.Addresses)
            {
                bool match = true;
                for (int i = 0; i < whereFields.Length && match; i++)
                {
                    string value;
                    if (!address.TryGetValue(whereFields[i] ?? string.Empty, out value))
                        { Module1.SetError(ERR_FIELD); return null; }
                    if (whereFields[i] == "ADDR")
                    {
                        string country;
                        address.TryGetValue("COUNTRY", out country);
                        match = Tokens(values[i]).TrueForAll(Tokens(value + "," + country).Contains);
                    }
                    else
                        match = value.IndexOf(values[i] ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                if (match)
                    hits.Add(address);
            }

            if (hits.Count == 0)
                return new Result { ResCode = "2", OutputStatus = "N", MatchLevel = "0" };
            if (hits.Count == 1)
                return new Result
                {
                    Address = hits[0],
                    ResCode = "1",
                    OutputStatus = Tokens(hits[0]["ADDR"]).TrueForAll(input.Contains) ? "V" : "C",
                    MatchLevel = Level(hits[0], input).ToString()
                };

            // Hits in more than one street are grouped by street; a group is expanded by picking it.
            Dictionary<string, List<Dictionary<string, string>>> groups = new Dictionary<string, List<Dictionary<string, string>>>();
            List<List<Dictionary<string, string>>> cases = new List<List<Dictionary<string, string>>>();
            foreach (Dictionary<string, string> address in hits)
            {
                List<Dictionary<string, string>> group;
                if (!groups.TryGetValue(GroupName(address, ","), out group))
                {
                    groups[GroupName(address, ",")] = group = new List<Dictionary<string, string>>();
                    cases.Add(group);
                }
                group.Add(address);
            }
            return Ambiguous(session, cases.Count == 1 ? Singles(hits) : cases);
        }

        private static List<List<Dictionary<string, string>>> Singles(List<Dictionary<string, string>> addresses)
        {
            List<List<Dictionary<string, string>>> cases = new List<List<Dictionary<string, string>>>();
            foreach (Dictionary<string, string> address in addresses)
                cases.Add(new List<Dictionary<string, string>> { address });
            return cases;
        }

        private static Result Ambiguous(Session session, List<List<Dictionary<string, string>>> cases)
        {
            string key = "L" + (++session.NextList);
            session.Lists[key] = cases;
            session.ListOrder.Enqueue(key);
            if (session.ListOrder.Count > MaxLists)
                session.Lists.Remove(session.ListOrder.Dequeue());
            return new Result { ResCode = "4", OutputStatus = "P", SearchStatus = key, Cases = cases };
        }

        /// <summary>SEARCHSTATUS names the list and LISTITEM the index of the item picked.</summary>
        private static Result Refine(Session session, string[] whereFields, string[] values)
        {
            int keyIndex = Array.IndexOf(whereFields, "SEARCHSTATUS");
            int itemIndex = Array.IndexOf(whereFields, "LISTITEM");
            List<List<Dictionary<string, string>>> cases;
            if (keyIndex < 0 || values[keyIndex] == null || !session.Lists.TryGetValue(values[keyIndex], out cases))
                { Module1.SetError(ERR_STATUS); return null; }
            int item;
            if (itemIndex < 0 || !int.TryParse(values[itemIndex], out item) || item < 0 || item >= cases.Count)
                { Module1.SetError(ERR_ITEM); return null; }

            List<Dictionary<string, string>> picked = cases[item];
            if (picked.Count > 1)
                return Ambiguous(session, Singles(picked));
            return new Result
            {
                Address = picked[0],
                ResCode = "1",
                OutputStatus = "C",
                MatchLevel = Level(picked[0], null).ToString()
            };
        }

        #endregion
    }
}
