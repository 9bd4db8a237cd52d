// How the stand-ins read the records that the data file's "outside" section gives them: a text may
// name a day relative to the run, for the jobs that ask for yesterday's or today's records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public static class OutsideRecords
    {
        static readonly Regex Day = new Regex(@"\{today(?<shift>[+-]\d+)?(:(?<format>[^}]+))?\}");
        static readonly JsonSerializer Reader = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new RunDays() } });

        /// <summary>The record's text, where "{today}", "{today-1}" or "{today+1:yyyyMMdd}" stand for that day of the run (yyyy-MM-dd unless a format is given).</summary>
        public static string Text(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null) return null;
            return Day.Replace((string)value, m => DateTime.Today.AddDays(m.Groups["shift"].Success ? int.Parse(m.Groups["shift"].Value) : 0)
                .ToString(m.Groups["format"].Success ? m.Groups["format"].Value : "yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        /// <summary>The record's date and time ("2024-05-31 10:00", or "{today-1} 10:00" for yesterday of the run).</summary>
        public static DateTime Time(JToken value)
        {
            return DateTime.Parse(Text(value), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The record as an object of T, each field taken from the property of its name (in any case), its texts as
        /// Text and its dates as Time read them.
        /// </summary>
        public static T Record<T>(JToken record)
        {
            return record.ToObject<T>(Reader);
        }

        /// <summary>The data's list of records as objects of T (as Record reads each); none when the data has no list.</summary>
        public static List<T> List<T>(JToken records)
        {
            return (records as JArray ?? new JArray()).Select(Record<T>).ToList();
        }

        /// <summary>Holds, instead of what the list held, the data's records (as List reads them); the list is locked meanwhile.</summary>
        public static void Replace<T>(List<T> held, JToken records)
        {
            lock (held)
            {
                held.Clear();
                held.AddRange(List<T>(records));
            }
        }

        /// <summary>Holds, instead of what the dictionary held, the data's object of names and texts (a system's secrets by its ID).</summary>
        public static void Replace(Dictionary<string, string> held, JToken pairs)
        {
            lock (held)
            {
                held.Clear();
                foreach (var p in (pairs as JObject ?? new JObject()).Properties()) held[p.Name] = Text(p.Value);
            }
        }

        /// <summary>Reads a record's texts as Text and its dates and times as Time read them.</summary>
        class RunDays : JsonConverter
        {
            public override bool CanConvert(Type type) { return type == typeof(string) || type == typeof(DateTime); }

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
            {
                JToken value = JToken.Load(reader);
                return type == typeof(string) ? (object)Text(value) : Time(value);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
        }
    }
}
