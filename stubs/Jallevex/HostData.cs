// Stand-in for the host platform's data: one process-wide store that the ORM, the SQL, the
// system profiles and the account-set list of the stand-in answer from. A run loads it from a
// JSON file; a test builds it in code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jallevex.Host
{
    public class EntityTable
    {
        public string Table = "";
        public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
        /// <summary>Property name to the entity ID that the property's value points at.</summary>
        public Dictionary<string, int> Relations = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Child entity ID to the child's column that holds this row's ID.</summary>
        public Dictionary<int, string> Children = new Dictionary<int, string>();
        /// <summary>Column to the value a new row starts with, where the table gives one (a text column's '' for example).</summary>
        public Dictionary<string, object> Defaults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The column names the rows have, each once whatever its case (as first written).</summary>
        public IEnumerable<string> Columns
        {
            get { return Rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase); }
        }

        int lastReserved;

        /// <summary>The next free ID, counting the IDs already given to rows not saved yet.</summary>
        public int NextID()
        {
            lastReserved = Math.Max(lastReserved, Rows.Select(r => r.TryGetValue("ID", out object v) && v != null ? Convert.ToInt32(v) : 0).DefaultIfEmpty(0).Max()) + 1;
            return lastReserved;
        }
    }

    public class QueryAnswer
    {
        public string Match = "";
        public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
        /// <summary>The result's columns when it has no rows to give them.</summary>
        public List<string> Columns = new List<string>();
        /// <summary>Parameter values the statement must carry for this answer (names without their @ or :).</summary>
        public Dictionary<string, object> Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>When set, the database refuses the statement with this text.</summary>
        public string Error;
    }

    public class Statement
    {
        public string Text;
        public Dictionary<string, object> Parameters = new Dictionary<string, object>();
        /// <summary>The text on one line, with its parameters.</summary>
        public override string ToString()
        {
            string text = Regex.Replace(Text ?? "", @"\s+", " ").Trim();
            return Parameters.Count == 0 ? text : text + "  -- " + string.Join(", ", Parameters.Select(p => p.Key + "=" + p.Value));
        }
    }

    public static class HostData
    {
        public static Dictionary<int, EntityTable> Entities = new Dictionary<int, EntityTable>();
        public static Dictionary<string, string> Profiles = new Dictionary<string, string>();
        public static List<QueryAnswer> Queries = new List<QueryAnswer>();
        public static List<Dictionary<string, object>> Actsets = new List<Dictionary<string, object>>();
        public static List<Statement> Statements = new List<Statement>();
        /// <summary>Rows written by SaveChanges, as "entity/ID action", in order.</summary>
        public static List<string> Changes = new List<string>();
        /// <summary>What the data file says an outside system holds (its "outside" section, by the system's route), for the start to give its stand-in.</summary>
        public static Dictionary<string, JToken> Outside = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

        static HostData() { HostAssemblies.Register(); }

        public static void Clear()
        {
            Entities.Clear(); Profiles.Clear(); Queries.Clear(); Actsets.Clear(); Statements.Clear(); Changes.Clear(); Outside.Clear();
        }

        /// <summary>The outside system's part of the data file, or null when it has none.</summary>
        public static JToken OutsideData(string route)
        {
            return Outside.TryGetValue(route, out JToken data) ? data : null;
        }

        public static void Load(string path)
        {
            LoadJson(File.ReadAllText(path));
        }

        public static void LoadJson(string json)
        {
            Clear();
            JObject root;
            using (var reader = new JsonTextReader(new StringReader(json)) { FloatParseHandling = FloatParseHandling.Decimal })
                root = JObject.Load(reader);
            foreach (var p in (root["entities"] as JObject ?? new JObject()).Properties())
            {
                var e = new EntityTable { Table = (string)p.Value["table"] ?? "" };
                foreach (JObject r in (p.Value["rows"] as JArray ?? new JArray())) e.Rows.Add(ToRow(r));
                foreach (var rel in (p.Value["relations"] as JObject ?? new JObject()).Properties()) e.Relations[rel.Name] = (int)rel.Value;
                foreach (var ch in (p.Value["children"] as JObject ?? new JObject()).Properties()) e.Children[int.Parse(ch.Name)] = (string)ch.Value;
                if (p.Value["defaults"] is JObject defaults) e.Defaults = ToRow(defaults);
                Entities[int.Parse(p.Name)] = e;
            }
            foreach (var p in (root["profiles"] as JObject ?? new JObject()).Properties()) Profiles[p.Name] = (string)p.Value;
            foreach (JObject q in (root["queries"] as JArray ?? new JArray()))
                Queries.Add(new QueryAnswer
                {
                    Match = (string)q["match"] ?? "",
                    Rows = (q["rows"] as JArray ?? new JArray()).Cast<JObject>().Select(ToRow).ToList(),
                    Columns = (q["columns"] as JArray ?? new JArray()).Select(c => (string)c).ToList(),
                    Parameters = q["parameters"] is JObject ps ? ToRow(ps) : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase),
                    Error = (string)q["error"]
                });
            foreach (JObject a in (root["actsets"] as JArray ?? new JArray())) Actsets.Add(ToRow(a));
            foreach (var p in (root["outside"] as JObject ?? new JObject()).Properties()) Outside[p.Name] = p.Value;
        }

        public static Dictionary<string, object> ToRow(JObject o)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in o.Properties()) row[p.Name] = ToValue(p.Value);
            return row;
        }

        static object ToValue(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Null: case JTokenType.Undefined: return null;
                case JTokenType.Integer: long l = (long)t; return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case JTokenType.Float: return (decimal)t;
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.Date: return (DateTime)t;
                // A binary column (file content) is written "base64:..." and read as bytes.
                case JTokenType.String when ((string)t).StartsWith("base64:"): return Convert.FromBase64String(((string)t).Substring(7));
                default: return (string)t;
            }
        }

        public static EntityTable Entity(int entityID)
        {
            if (!Entities.TryGetValue(entityID, out EntityTable e))
                Entities[entityID] = e = new EntityTable();
            return e;
        }

        static string Fold(string s)
        {
            return Regex.Replace(s ?? "", @"\s+", " ").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Keeps the statement and answers it from the first query entry whose match occurs in its text
        /// and whose parameters, if it names any, the statement carries with the same values.
        /// </summary>
        public static QueryAnswer Answer(string text, IDictionary<string, object> parameters = null)
        {
            var st = new Statement { Text = text };
            if (parameters != null) foreach (var p in parameters) st.Parameters[p.Key] = p.Value;
            Statements.Add(st);
            string folded = Fold(text);
            var given = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in st.Parameters) given[p.Key.TrimStart('@', ':')] = Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture);
            return Queries.FirstOrDefault(q => folded.Contains(Fold(q.Match))
                && q.Parameters.All(p => given.TryGetValue(p.Key, out string v) && v == Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture)));
        }

        public static string Profile(int id, int? org)
        {
            if (org.HasValue && Profiles.TryGetValue(id + "/" + org.Value, out string v)) return v;
            return Profiles.TryGetValue(id.ToString(), out v) ? v : null;
        }
    }
}
