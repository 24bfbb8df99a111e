/*
 * Reads a schedule CSV embedded in the assembly and turns the rows for one series and season into
 * ScheduleEvent objects, and also reports the latest season listed for a series. Each line is
 * split by a small quote-aware CSV parser. Venue text is mapped to a stable id through
 * VenueAliases, which picks the longest known alias phrase it finds and otherwise turns the text
 * into a slug. Laps, track lengths and dates that are missing or bad fall back to 1, 0 and a
 * generated weekly date. Every public call rereads the whole resource, and no state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace NR2003SeasonBuilder
{
    internal static class VenueAliases
    {
        /// <summary>
        /// Keys are venue ids and values are alias phrases; only key lookups ignore case, while
        /// alias matching relies on NormalizeAlias lowercasing both sides.
        /// </summary>
        private static readonly Dictionary<string, string[]> Map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "daytona", new[] { "daytona", "daytona international speedway" } },
            { "rockingham", new[] { "rockingham", "north carolina speedway", "north carolina motor speedway" } },
            { "las_vegas", new[] { "las vegas", "las vegas motor speedway" } },
            { "atlanta", new[] { "atlanta", "atlanta international raceway", "atlanta motor speedway" } },
            { "darlington", new[] { "darlington", "darlington raceway" } },
            { "bristol", new[] { "bristol", "bristol international raceway", "bristol motor speedway" } },
            { "texas", new[] { "texas", "texas motor speedway", "fort worth" } },
            { "martinsville", new[] { "martinsville", "martinsville speedway" } },
            { "talladega", new[] { "talladega", "alabama international motor speedway" } },
            { "auto_club", new[] { "auto club", "auto club speedway", "california speedway", "fontana" } },
            { "charlotte", new[] { "charlotte", "charlotte motor speedway", "lowes", "lowe's", "lowe's motor speedway", "concord" } },
            { "dover", new[] { "dover", "dover downs", "dover international speedway", "dover motor speedway" } },
            { "richmond", new[] { "richmond", "richmond fairgrounds raceway", "richmond international raceway", "richmond raceway" } },
            { "michigan", new[] { "michigan", "michigan international speedway", "brooklyn" } },
            { "pocono", new[] { "pocono", "pocono international raceway", "pocono raceway" } },
            { "sonoma", new[] { "sonoma", "sonoma raceway", "sears point", "sears point raceway", "infineon", "infineon raceway" } },
            { "new_hampshire", new[] { "new hampshire", "new hampshire international speedway", "new hampshire motor speedway", "loudon" } },
            { "indianapolis", new[] { "indianapolis motor speedway", "indianapolis", "brickyard" } },
            { "watkins_glen", new[] { "watkins glen", "watkins glen international", "the glen" } },
            { "phoenix", new[] { "phoenix", "phoenix international raceway", "phoenix raceway", "ism raceway" } },
            { "chicagoland", new[] { "chicagoland", "chicagoland speedway", "joliet" } },
            { "chicago_street", new[] { "chicago street", "chicago street course", "grant park" } },
            { "kansas", new[] { "kansas", "kansas speedway" } },
            { "homestead", new[] { "homestead", "homestead miami", "homestead-miami speedway", "miami" } },
            { "cota", new[] { "cota", "circuit of the americas", "austin" } },
            { "nashville", new[] { "nashville superspeedway", "nashville" } },
            { "mexico_city", new[] { "mexico city", "autodromo hermanos rodriguez", "hermanos rodriguez", "autodromo" } },
            { "iowa", new[] { "iowa", "iowa speedway" } },
            { "gateway", new[] { "gateway", "gateway international raceway", "world wide technology raceway", "worldwide technology raceway", "wwt", "st louis" } },
            { "charlotte_roval", new[] { "charlotte roval", "charlotte motor speedway road course", "roval" } },
            { "north_wilkesboro", new[] { "north wilkesboro", "north wilkesboro speedway", "wilkesboro" } },
            { "riverside", new[] { "riverside", "riverside international raceway" } },
            { "kentucky", new[] { "kentucky", "kentucky speedway" } },
            { "san_diego", new[] { "san diego", "coronado", "naval base" } },
            { "portland", new[] { "portland international raceway", "portland" } },
            { "mosport", new[] { "mosport", "canadian tire motorsport park" } },
            { "laguna_seca", new[] { "laguna seca", "mazda raceway laguna seca", "weathertech raceway laguna seca" } },
            { "mid_ohio", new[] { "mid ohio", "mid-ohio", "mid ohio sports car course" } },
            { "road_america", new[] { "road america" } },
            { "indianapolis_raceway_park", new[] { "indianapolis raceway park", "orp", "oreilly raceway park", "lucas oil raceway", "indianapolis raceway park at lucas oil" } },
        };

        /// <summary>
        /// Turns a venue name or id into a Map key. It returns "" for null or blank input, the key
        /// of the best matching alias when one matches, and otherwise a lowercase slug of the
        /// input.
        /// </summary>
        public static string ResolveId(string value)
        {
            string normalized = NormalizeAlias(value);
            if (string.IsNullOrWhiteSpace(normalized)) return "";
            // Aliases are tried longest first, so "charlotte motor speedway road course" reaches
            // charlotte_roval before the shorter "charlotte" can claim it. An alias wins if it
            // equals the input or appears in it as whole words. This flattened and sorted list is
            // rebuilt on every call.
            foreach (var entry in Map.SelectMany(kv => kv.Value.Select(alias => new { kv.Key, Alias = NormalizeAlias(alias) })).OrderByDescending(x => x.Alias.Length))
                if (normalized == entry.Alias || ContainsPhrase(normalized, entry.Alias)) return entry.Key;
            // This is the fallback slug, so "Some Oval #2" normalizes to "some oval 2" and comes
            // out as "some_oval_2".
            return Regex.Replace(normalized, "[^a-z0-9]+", "_").Trim('_');
        }

        /// <summary>
        /// Resolves the id first, so either a key or a venue name finds the alias list. When
        /// nothing in Map matches, it returns only the raw input with underscores turned into
        /// spaces, so "some_track" gives ["some track"].
        /// </summary>
        public static string[] Get(string id)
        {
            string resolved = ResolveId(id);
            return Map.TryGetValue(resolved, out var aliases) ? aliases : new[] { (id ?? "").Replace('_', ' ') };
        }

        private static string NormalizeAlias(string value)
        {
            // Lowercases the text, spells out "&" as "and", and collapses every run of other
            // characters to one space. For example, "Homestead-Miami Speedway" becomes "homestead
            // miami speedway" and "Lowe's" becomes "lowe s".
            return Regex.Replace((value ?? "").ToLowerInvariant().Replace("&", " and "), "[^a-z0-9]+", " ").Trim();
        }

        private static bool ContainsPhrase(string text, string phrase)
        {
            // Padding both strings with spaces makes matches land on whole words only, so "miami"
            // matches "homestead miami speedway" but "rov" does not match "roval".
            return (" " + text + " ").Contains(" " + phrase + " ");
        }
    }


    internal static class ScheduleDatabase
    {
        private static readonly string DatabaseFileName = "nascar_schedule_database.csv";

        /// <summary>
        /// Returns 0 when no row names the series. The series compare ignores case, and rows whose
        /// season does not parse are skipped.
        /// </summary>
        public static int GetMaximumSeason(string series)
        {
            int max = 0;
            foreach (string raw in ReadDatabaseLines().Skip(1))
            {
                string[] f = ParseCsvLine(raw);
                if (f.Length < 3) continue;
                if (!string.Equals(f[0], series, StringComparison.OrdinalIgnoreCase)) continue;
                int season;
                if (int.TryParse(f[1], out season)) max = Math.Max(max, season);
            }
            return max;
        }

        /// <summary>
        /// Columns are read as 0 series, 1 season, 2 race number, 3 venue, 4 race name, 5 length, 6
        /// surface, 7 laps, and an optional 8 date. Rows with fewer than 8 fields, or with another
        /// series or season, or with a season or race number that does not parse, are dropped. The
        /// result is sorted by race number.
        /// </summary>
        public static List<ScheduleEvent> Get(string series, int year)
        {
            List<ScheduleEvent> rows = new List<ScheduleEvent>();
            foreach (string raw in ReadDatabaseLines().Skip(1))
            {
                string[] f = ParseCsvLine(raw);
                if (f.Length < 8 || !string.Equals(f[0], series, StringComparison.OrdinalIgnoreCase)) continue;
                int season, race;
                if (!int.TryParse(f[1], out season) || season != year || !int.TryParse(f[2], out race)) continue;
                int laps;
                // Laps that are missing, not numeric, or below 1 become 1.
                if (!int.TryParse(f[7], out laps) || laps < 1) laps = 1;
                DateTime date;
                // Only an ISO date such as 2024-02-17 is accepted, and anything else gets a
                // generated date.
                if (f.Length < 9 || !DateTime.TryParseExact(f[8], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    date = GeneratedRaceDate(year, race, series);
                string venue = f[3];
                // StartingGrid is 2 for venues that IsRoadCourse flags and 1 for all others.
                rows.Add(new ScheduleEvent { Order = race, Date = date, RaceName = f[4], VenueId = MakeVenueId(venue), VenueName = venue, Laps = laps, StartingGrid = IsRoadCourse(venue) ? 2 : 1, TrackLength = ParseDatabaseLength(f[5]), Surface = f[6] });
            }
            return rows.OrderBy(x => x.Order).ToList();
        }

        private static double ParseDatabaseLength(string value)
        {
            double length;
            // Writing !(length > 0) also rejects NaN, so zero, negative, NaN and unparseable
            // values all become 0.
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out length) || !(length > 0)) return 0;
            return length;
        }

        private static DateTime GeneratedRaceDate(int year, int race, string series)
        {
            // Starts from the first Sunday on or after 1 February and adds one week per race after
            // the first. For example, 2024 gives Sunday 4 February, so Xfinity race 3 is 3
            // February plus 14 days, which is 17 February.
            DateTime first = new DateTime(year, 2, 1);
            while (first.DayOfWeek != DayOfWeek.Sunday) first = first.AddDays(1);
            // These compares are exact and case-sensitive, unlike the series match in Get, so
            // "Xfinity" gets no shift.
            if (series == "xfinity") first = first.AddDays(-1);
            if (series == "trucks") first = first.AddDays(-2);
            return first.AddDays((race - 1) * 7);
        }

        private static string[] ReadDatabaseLines()
        {
            System.Reflection.Assembly assembly = typeof(ScheduleDatabase).Assembly;
            // Matches by suffix because manifest resource names carry a namespace and folder
            // prefix.
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(DatabaseFileName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(resource)) throw new FileNotFoundException("The built-in schedule database could not be found inside the application.");
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                return reader.ReadToEnd().Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string MakeVenueId(string venue)
        {
            return VenueAliases.ResolveId(venue);
        }


        private static bool IsRoadCourse(string venue)
        {
            string v = (venue ?? "").ToLowerInvariant();
            // The test is a plain substring check on the lowercased venue text, so any name
            // containing "road", such as "Charlotte Motor Speedway Road Course", counts.
            return v.Contains("road") || v.Contains("glen") || v.Contains("sonoma") || v.Contains("riverside") ||
                   v.Contains("circuit") || v.Contains("street") || v.Contains("portland") ||
                   v.Contains("laguna") || v.Contains("mid-ohio") || v.Contains("road america") ||
                   v.Contains("mosport") || v.Contains("mexico") || v.Contains("sears point") || v.Contains("infineon") || v.Contains("roval");
        }

        /// <summary>
        /// Quotes switch quoted mode and are not kept, a doubled quote inside quoted text gives one
        /// literal quote, and commas inside quotes stay in the field. For example, x,"a,""b""",y
        /// gives x, a,"b" and y.
        /// </summary>
        private static string[] ParseCsvLine(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else if (c == ',' && !quoted) { fields.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            // The last field is always added, so "a,,b" gives three fields and an empty line gives
            // one empty field.
            fields.Add(current.ToString()); return fields.ToArray();
        }
    }
}
