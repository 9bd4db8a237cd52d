// How the stand-ins read the records that the data file's "outside" section gives them: a text may
// name a day relative to the run, for the jobs that ask for yesterday's or today's records.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public static class OutsideRecords
    {
        static readonly Regex Day = new Regex(@"\{today(?<shift>[+-]\d+)?(:(?<format>[^}]+))?\}");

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
    }
}
