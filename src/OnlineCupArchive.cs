/*
 * Builds one year's Cup race schedule from a historical CSV archive, which is downloaded once into
 * the cache directory and read from disk afterwards. GetCup parses the file with the small CSV
 * helpers and maps header names to column indexes. It keeps only rows for the requested season
 * whose Finish is 1, so there is one winner row per race, and orders them by race number. Each
 * race becomes a ScheduleEvent with a weekly date counted from the first Sunday of February, a
 * venue id matched from the track name, and a grid value chosen by a road-course name test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace NR2003SeasonBuilder
{
    internal static class OnlineCupArchive
    {
        private const string DataUrl = "https://cup-archive.example/cup_series.csv";

        public static List<ScheduleEvent> GetCup(int year)
        {
            string root = PortableDataStore.CacheDirectory;
            string csv = Path.Combine(root, "cup_series.csv");
            Directory.CreateDirectory(root);
            // Any existing cached file is reused as is; it is only replaced after the no-races
            // branch below deletes it.
            if (!File.Exists(csv))
            {
                try
                {
                    // This assignment changes the protocol setting for the whole process, not just
                    // this request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (WebClient http = new WebClient())
                    {
                        http.Headers.Add(HttpRequestHeader.UserAgent, "NR2003-Season-Builder/15.0");
                        http.Headers.Add(HttpRequestHeader.Accept, "text/csv,*/*");
                        http.DownloadFile(DataUrl, csv);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("The Cup Season Library needs to download its open historical dataset once. Check your internet connection, then try again. It will be saved for offline use.\r\n\r\n" + ex.Message);
                }
            }
            List<string[]> rows = ReadCsv(csv);
            // The file needs a header row plus at least one data row.
            if (rows.Count < 2) throw new InvalidOperationException("The downloaded Cup archive was empty.");
            Dictionary<string, int> h = HeaderMap(rows[0]);
            // Header lookup ignores case, so a missing column fails here before any row is
            // filtered.
            foreach (string need in new string[] { "Season", "Race", "Track", "Name", "Finish", "Laps" })
            {
                if (!h.ContainsKey(need)) throw new InvalidOperationException("The historical Cup archive is missing the " + need + " column.");
            }
            // Season is compared as an invariant string and Finish must be exactly "1" after
            // trimming. An unparseable Race becomes 0 and is dropped by the next Where, and an
            // unparseable Laps becomes 100.
            List<(int Race, string Track, string Name, int Laps)> won = rows.Skip(1).Where(r => Field(r, h, "Season") == year.ToString(CultureInfo.InvariantCulture) && Field(r, h, "Finish") == "1")
                .Select(r => (Race: ParseInt(Field(r, h, "Race"), 0), Track: Field(r, h, "Track"), Name: Field(r, h, "Name"), Laps: ParseInt(Field(r, h, "Laps"), 100)))
                .Where(x => x.Race > 0).OrderBy(x => x.Race).ToList();
            if (won.Count == 0)
            {
                // Errors from the delete are swallowed so that the caller sees the message about
                // missing races.
                try { File.Delete(csv); } catch { }
                throw new InvalidOperationException("No Cup races were found for " + year.ToString() + ". Try again while connected to the internet so the archive can refresh.");
            }
            // Example: 1 February 2001 is a Thursday, so the first date is 4 February, and race 3
            // lands 14 days later on 18 February. A gap in race numbers leaves an empty week.
            DateTime first = FirstSundayOfFebruary(year);
            List<ScheduleEvent> list = new List<ScheduleEvent>();
            foreach (var x in won)
            {
                string venue = MakeVenueId(x.Track);
                list.Add(new ScheduleEvent
                {
                    Order = x.Race,
                    Date = first.AddDays((x.Race - 1) * 7),
                    RaceName = string.IsNullOrWhiteSpace(x.Name) ? x.Track : x.Name,
                    VenueId = venue,
                    VenueName = x.Track,
                    Laps = x.Laps,
                    StartingGrid = IsRoadCourse(x.Track) ? 2 : 1
                });
            }
            return list;
        }

        /// <summary>
        /// The loop advances at most six days to reach a Sunday.
        /// </summary>
        private static DateTime FirstSundayOfFebruary(int year)
        {
            DateTime d = new DateTime(year, 2, 1);
            while (d.DayOfWeek != DayOfWeek.Sunday) d = d.AddDays(1);
            return d;
        }

        /// <summary>
        /// These are plain substring tests on the lower-cased name, so a key such as "cota" matches
        /// anywhere inside the name.
        /// </summary>
        private static bool IsRoadCourse(string name)
        {
            string s = (name ?? "").ToLowerInvariant();
            return s.Contains("sonoma") || s.Contains("watkins") || s.Contains("riverside") || s.Contains("road america")
                || s.Contains("circuit of the americas") || s.Contains("cota") || s.Contains("roval")
                || s.Contains("mexico") || s.Contains("coronado") || s.Contains("san diego") || s.Contains("sears point") || s.Contains("infineon");
        }

        /// <summary>
        /// The name is normalized first, so "Lowe's Motor Speedway" becomes "lowes motor speedway"
        /// and maps to charlotte.
        /// </summary>
        private static string MakeVenueId(string track)
        {
            string t = Normalize(track);
            foreach (var pair in new Dictionary<string, string>
            {
                {"daytona","daytona"},{"talladega","talladega"},{"atlanta","atlanta"},{"charlotte","charlotte"},{"lowes","charlotte"},
                {"darlington","darlington"},{"rockingham","rockingham"},{"north carolina","rockingham"},{"martinsville","martinsville"},{"bristol","bristol"},
                {"richmond","richmond"},{"dover","dover"},{"michigan","michigan"},{"pocono","pocono"},{"indianapolis","indianapolis"},
                {"watkins glen","watkins_glen"},{"sonoma","sonoma"},{"sears point","sonoma"},{"riverside","riverside"},{"phoenix","phoenix"},
                {"new hampshire","new_hampshire"},{"loudon","new_hampshire"},{"las vegas","las_vegas"},{"texas","texas"},{"homestead","homestead"},
                {"california","auto_club"},{"auto club","auto_club"},{"chicagoland","chicagoland"},{"kansas","kansas"},{"kentucky","kentucky"},
                {"gateway","gateway"},{"world wide technology","gateway"},{"nashville superspeedway","nashville"},{"north wilkesboro","north_wilkesboro"},{"iowa","iowa"},
                {"circuit of the americas","cota"},{"road america","road_america"},{"chicago street","chicago_street"}
            })
            {
                // The first key found as a substring wins, so a name that contains several keys
                // resolves by enumeration order.
                if (t.Contains(pair.Key)) return pair.Value;
            }
            // With no key matched, the normalized words are joined with underscores, so "Bowman
            // Gray Stadium" becomes "bowman_gray_stadium".
            return Regex.Replace(t, "[^a-z0-9]+", "_").Trim('_');
        }

        private static string Normalize(string value) { return Regex.Replace((value ?? "").ToLowerInvariant().Replace("'", ""), "[^a-z0-9]+", " ").Trim(); }
        private static int ParseInt(string value, int fallback) { int n; return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback; }
        /// <summary>
        /// A row shorter than the header yields an empty string instead of throwing. The key is
        /// always present because of the column check in GetCup.
        /// </summary>
        private static string Field(string[] row, Dictionary<string, int> h, string key) { int i = h[key]; return i >= 0 && i < row.Length ? row[i].Trim() : ""; }
        /// <summary>
        /// If a header name appears twice, the later column index overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, int> HeaderMap(string[] header) { Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); for (int i = 0; i < header.Length; i++) map[header[i].Trim()] = i; return map; }
        private static List<string[]> ReadCsv(string path) { List<string[]> rows = new List<string[]>(); foreach (string line in File.ReadLines(path)) rows.Add(ParseCsvLine(line)); return rows; }
        /// <summary>
        /// A quote toggles quoted mode, a doubled quote inside quotes adds one literal quote, and
        /// commas inside quotes stay in the field. Example: a,"b,""c""",d splits into a, b,"c" and
        /// d.
        /// </summary>
        private static string[] ParseCsvLine(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"') { if (q && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else q = !q; }
                else if (ch == ',' && !q) { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            // The last field is added after the loop, so an empty line gives one empty field and a
            // trailing comma gives a trailing empty field.
            fields.Add(sb.ToString());
            return fields.ToArray();
        }
    }
}
