/*
 * Builds season track lists from a pool of TrackEntry items. Several selection strategies pick
 * tracks by effective type: a rivalry rotation, an era cutoff, an ARCA-style oval set, a trucks
 * ordering and type-balanced quotas. ExpandToCount then pads short results by cycling through
 * them. The duplicate policies cap how often one venue may appear, where a venue is the key
 * NormalizeVenueKey makes by folding years, edition tags and generic words together.
 * SpreadDuplicateVenues can then reorder the list so repeats are spaced apart.
 * OrderImportCandidates with method 0 shuffles, so strategies that use it can return different
 * lists on each call.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter {
        /// <summary>
        /// Tracks whose effective type is not one of the six rotation types are never picked here.
        /// </summary>
        private System.Collections.Generic.List<TrackEntry> BuildRivalrySelection(System.Collections.Generic.List<TrackEntry> pool, int requested) {
            // Distinct reduces the eight-entry rotation to six group keys, and method 0 shuffles
            // each group, so the first entry of each group is random.
            var groups = new[] { "Short Track", "Medium Oval", "Road Course", "Mile Oval", "Short Track", "Superspeedway", "Long Oval", "Medium Oval" }.Distinct().ToDictionary(g => g, g => OrderImportCandidates(pool.Where(t => GetEffectiveTrackType(t) == g).ToList(), 0));
            var selected = new System.Collections.Generic.List<TrackEntry>(); int i = 0;
            // The rotation visits Short Track and Medium Oval twice in every eight steps and the
            // other types once. Empty groups are skipped but still use up a step. The loop ends
            // when the count is reached or every group is empty.
            while (selected.Count < requested && groups.Values.Any(v => v.Count > 0)) { var key = new[] { "Short Track", "Medium Oval", "Road Course", "Mile Oval", "Short Track", "Superspeedway", "Long Oval", "Medium Oval" }[i++ % 8]; if (groups[key].Count > 0) { selected.Add(groups[key][0]); groups[key].RemoveAt(0); } }
            // If the groups ran dry before the count was reached, the picks are repeated in order
            // to fill it.
            return ExpandToCount(selected, requested, true);
        }
        /// <summary>
        /// Tracks dated after the given year are dropped, and undated tracks (9999) are appended
        /// after the dated ones. The balanced pick is capped at what is available and then cycled
        /// up to the requested count.
        /// </summary>
        private System.Collections.Generic.List<TrackEntry> BuildEraSelection(System.Collections.Generic.List<TrackEntry> pool, int requested, int year) { var ordered = pool.Where(t => ExtractTrackYear(t) != 9999 && ExtractTrackYear(t) <= year).OrderByDescending(t => ExtractTrackYear(t)).ToList(); var unknown = pool.Where(t => ExtractTrackYear(t) == 9999).ToList(); ordered.AddRange(unknown); return ExpandToCount(BuildBalancedSelection(ordered, Math.Min(requested, ordered.Count), 0), requested, true); }
        /// <summary>
        /// Seed tracks are taken first, then pool tracks, each only while its venue is under the
        /// cap, which is clamped to at least 1. Pool tracks with a blank GenerationReason get a
        /// default reason; this changes the entry itself. Spreading runs only when repeats are
        /// allowed and there are more than two tracks.
        /// </summary>
        private System.Collections.Generic.List<TrackEntry> ApplyTemplateDuplicatePolicy(System.Collections.Generic.List<TrackEntry> pool, System.Collections.Generic.List<TrackEntry> seed, int requested, int maximumPerVenue, bool spread) { maximumPerVenue=Math.Max(1,maximumPerVenue); var counts=new System.Collections.Generic.Dictionary<string,int>(StringComparer.OrdinalIgnoreCase); var selected=new System.Collections.Generic.List<TrackEntry>(); foreach(var t in seed){ if(selected.Count>=requested)break; string k=NormalizeVenueKey(t); int c=counts.ContainsKey(k)?counts[k]:0; if(c<maximumPerVenue){selected.Add(t);counts[k]=c+1;}} foreach(var t in pool){ if(selected.Count>=requested)break; string k=NormalizeVenueKey(t); int c=counts.ContainsKey(k)?counts[k]:0; if(c<maximumPerVenue){ if(string.IsNullOrWhiteSpace(t.GenerationReason)) t.GenerationReason="Fills an open schedule slot while respecting venue limits"; selected.Add(t); counts[k]=c+1; } } if(spread && maximumPerVenue>1 && selected.Count>2) selected=SpreadDuplicateVenues(selected); return selected.Take(requested).ToList(); }
        private System.Collections.Generic.List<TrackEntry> ApplyDuplicatePolicy(System.Collections.Generic.List<TrackEntry> pool, System.Collections.Generic.List<TrackEntry> seed, int requested, int mode, int maximumPerVenue, List<string> preferredNames, List<string> preferredTypes, bool spread) {
            // Mode 0 allows one track per venue, and mode 4 sets the cap to the requested count,
            // so it never limits. Other modes use the given cap, raised to at least 1.
            if (mode == 0) maximumPerVenue = 1;
            else if (mode == 4) maximumPerVenue = Math.Max(requested, 1);
            else maximumPerVenue = Math.Max(1, maximumPerVenue);
            // Preferred names go through the same venue normalisation, so any edition of a
            // preferred venue matches.
            var preferredKeys = new HashSet<string>((preferredNames ?? new List<string>()).Select(NormalizeVenueKey), StringComparer.OrdinalIgnoreCase);
            var preferredTypeKeys = new HashSet<string>(preferredTypes ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // In mode 2, a venue may repeat only if it is a preferred venue or its effective type
            // is a preferred type.
            Func<TrackEntry,bool> isPreferredRepeat = t => preferredKeys.Contains(NormalizeVenueKey(t)) || preferredTypeKeys.Contains(GetEffectiveTrackType(t));
            // Seed entries come first, so they win the first slot of their venue. Distinct drops
            // repeated entries under TrackEntry's default equality.
            var queue = seed.Concat(pool).Distinct().ToList();
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var result = new List<TrackEntry>();
            // A first-pass call admits only venues not yet used, and a repeat call admits only
            // venues already used. passKeys lets each venue gain at most one track per call, so
            // repeats build up in even layers instead of one venue filling its whole cap at once.
            Action<IEnumerable<TrackEntry>, bool> add = (source, repeatsOnly) => { var passKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var t in source) { if (result.Count >= requested) break; string key = NormalizeVenueKey(t); int current = counts.ContainsKey(key) ? counts[key] : 0; if (repeatsOnly && current == 0) continue; if (!repeatsOnly && current > 0) continue; if (current >= maximumPerVenue) continue; if (current > 0 && mode==2 && !isPreferredRepeat(t)) continue; if (!passKeys.Add(key)) continue; result.Add(t); counts[key] = current + 1; } };
            add(queue, false);
            // Repeat passes continue until the count is reached or a pass adds nothing. For
            // example, with mode 4, venues A and B and 5 requested, the passes give A,B, then A,B,
            // then A.
            while (result.Count < requested) { int before = result.Count; add(mode == 2 ? queue.Where(isPreferredRepeat) : queue, true); if (result.Count == before) break; }
            // The count is checked after the trim, so spreading may reorder tracks that Take would
            // otherwise cut; it changes only the order, not which tracks are kept.
            if (spread && result.Count > 2) result = SpreadDuplicateVenues(result);
            return result.Take(requested).ToList();
        }
        /// <summary>
        /// Each step is greedy: it takes the venue with the most remaining tracks, other than the
        /// venue just placed, with ties broken alphabetically by key. When only the last venue has
        /// tracks left, it is used again, so repeats can still end up adjacent. For example,
        /// A,A,A,B becomes A,B,A,A. Tracks from the same venue keep their original order.
        /// </summary>
        private static List<TrackEntry> SpreadDuplicateVenues(List<TrackEntry> source) { var groups = source.GroupBy(NormalizeVenueKey).ToDictionary(g => g.Key, g => new Queue<TrackEntry>(g), StringComparer.OrdinalIgnoreCase); var result = new List<TrackEntry>(); string last = null; while (groups.Values.Any(q => q.Count > 0)) { var key = groups.Where(kv => kv.Value.Count > 0 && !string.Equals(kv.Key, last, StringComparison.OrdinalIgnoreCase)).OrderByDescending(kv => kv.Value.Count).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv=>kv.Key).FirstOrDefault(); if (key == null) key = groups.Where(kv=>kv.Value.Count>0).OrderByDescending(kv=>kv.Value.Count).Select(kv=>kv.Key).First(); result.Add(groups[key].Dequeue()); last = key; } return result; }
        /// <summary>
        /// A blank key shows as "Unknown Venue". Otherwise the key is lowercased and then
        /// title-cased using the current culture.
        /// </summary>
        private static string DisplayVenueName(string venueKey) { return string.IsNullOrWhiteSpace(venueKey) ? "Unknown Venue" : System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(venueKey.ToLowerInvariant()); }
        /// <summary>
        /// Uses TrackName, or TrackFolder when the name is blank. It also falls back to the folder
        /// when the name normalises to nothing.
        /// </summary>
        private static string NormalizeVenueKey(TrackEntry t) { string source = string.IsNullOrWhiteSpace(t.TrackName) ? t.TrackFolder : t.TrackName; string key = NormalizeVenueKey(source); if (string.IsNullOrWhiteSpace(key)) key = NormalizeVenueKey(t.TrackFolder); return key; }
        private static string NormalizeVenueKey(string value) { string key = Normalize(value);
            // make venue names equivalent even across eras/editions (1975 vs 2018)
            key = Regex.Replace(key, @"\b(19|20)\d{2}\b", " ");
            // Removes session, version and series tags as whole words, so that, for example, a
            // "v2" or "night" variant maps to the same venue.
            key = Regex.Replace(key, @"\b(day|night|nite|lights|dusk|sunset|v\d+|version\s*\d+|revamped|sbp|bbmc|tmb|pst|update|final|gtp|gns|cts|cup|pta|trans[ -]?am|imsa|wec|endurance|24\s*(?:h|hr|hrs|hour|hours))\b", " ");
            // The first substring match returns a canonical key at once and skips the generic-word
            // stripping below, so the order of checks matters. "indianapolis raceway park"/"irp"
            // is tested before "indianapolis" so it stays a separate venue. Short names such as
            // spa, monza or ahr must be whole words so they do not match inside longer words.
            if(key.Contains("auto club") || key.Contains("california speedway")) return "auto club"; if(key.Contains("bristol")) return "bristol"; if(key.Contains("martinsville")) return "martinsville"; if(key.Contains("talladega")) return "talladega"; if(key.Contains("daytona")) return "daytona"; if(key.Contains("charlotte")||key.Contains("lowe")) return "charlotte"; if(key.Contains("darlington")) return "darlington"; if(key.Contains("richmond")) return "richmond"; if(key.Contains("atlanta")) return "atlanta"; if(key.Contains("michigan")) return "michigan"; if(key.Contains("pocono")) return "pocono"; if(key.Contains("phoenix")||key.Contains("ism raceway")) return "phoenix"; if(Regex.IsMatch(key,@"\bkansas")) return "kansas"; if(key.Contains("texas")) return "texas"; if(key.Contains("las vegas")||key.Contains("vegas")) return "las vegas"; if(key.Contains("rockingham")||key.Contains("north carolina speedway")) return "rockingham"; if(key.Contains("sonoma")||key.Contains("sears point")||key.Contains("infineon")) return "sonoma"; if(key.Contains("watkins glen")) return "watkins glen"; if(key.Contains("francorchamps")||Regex.IsMatch(key,@"(?:^| )spa(?: |$)")) return "spa-francorchamps"; if(key.Contains("hermanos rodriguez")||Regex.IsMatch(key,@"(?:^| )ahr(?: |$)")) return "autodromo hermanos rodriguez"; if(key.Contains("autodromo nazionale monza")||Regex.IsMatch(key,@"(?:^| )monza(?: |$)")) return "monza"; if(key.Contains("enzo e dino ferrari")||Regex.IsMatch(key,@"(?:^| )imola(?: |$)")) return "imola"; if(key.Contains("jose carlos pace")||Regex.IsMatch(key,@"(?:^| )interlagos(?: |$)")) return "interlagos"; if(key.Contains("suzuka")) return "suzuka"; if(key.Contains("north wilkesboro")) return "north wilkesboro"; if(key.Contains("indianapolis raceway park") || key.Contains("irp")) return "indianapolis raceway park"; if(key.Contains("indianapolis")||key.Contains("brickyard")) return "indianapolis"; if(key.Contains("milwaukee")) return "milwaukee"; if(key.Contains("iowa")) return "iowa"; if(key.Contains("chicagoland")) return "chicagoland"; if(key.Contains("anderson")) return "anderson"; if(key.Contains("berlin")) return "berlin"; if(key.Contains("five flags")) return "five flags"; if(key.Contains("pukekohe")) return "pukekohe park";
            // Removes generic facility words so that, for example, "X Speedway" and "X Raceway"
            // give the same key.
            key=Regex.Replace(key, @"\b(motor|international|superspeedway|speedway|raceway|race course|road course|circuit|track|motorsports park|motor speedway)\b", " ");
            // Collapses the gaps left by the removals and splits the text into words.
            var words=Regex.Replace(key,@"\s+"," ").Trim().Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
            var unique=new System.Collections.Generic.List<string>();
            // Repeated words are dropped, ignoring case and keeping the first one, so "mesa mesa"
            // becomes "mesa".
            foreach(var word in words) if(!unique.Contains(word,StringComparer.OrdinalIgnoreCase)) unique.Add(word);
            return string.Join(" ", unique).Trim();
        }
        /// <summary>
        /// Trims the list to the requested count. When duplicates are allowed and the source is not
        /// empty, it cycles from the start, so [A,B,C] with 7 requested gives A,B,C,A,B,C,A. An
        /// empty source returns an empty list.
        /// </summary>
        private System.Collections.Generic.List<TrackEntry> ExpandToCount(System.Collections.Generic.List<TrackEntry> source, int requested, bool duplicates) {
            var result = source.Take(requested).ToList();
            if (!duplicates || source.Count == 0) return result;
            int i = 0; while (result.Count < requested) result.Add(source[i++ % source.Count]);
            return result;
        }
        private System.Collections.Generic.List<TrackEntry> AvoidConsecutiveTypes(System.Collections.Generic.List<TrackEntry> source) {
            // Each step takes the first remaining track whose type differs from the last one
            // placed, or the first remaining track if none differs. This keeps the input order
            // wherever it can, so S,S,M becomes S,M,S.
            var remaining = source.ToList(); var ordered = new System.Collections.Generic.List<TrackEntry>(); while (remaining.Count > 0) { var last = ordered.Count == 0 ? "" : GetEffectiveTrackType(ordered[ordered.Count - 1]); int idx = remaining.FindIndex(t => GetEffectiveTrackType(t) != last); if (idx < 0) idx = 0; ordered.Add(remaining[idx]); remaining.RemoveAt(idx); } return ordered;
        }
        private System.Collections.Generic.List<TrackEntry> BuildBalancedSelection(System.Collections.Generic.List<TrackEntry> candidates, int requested, int orderMethod) {
            string[] types = { "Short Track", "Mile Oval", "Medium Oval", "Long Oval", "Superspeedway", "Road Course" };
            var buckets = new Dictionary<string, System.Collections.Generic.List<TrackEntry>>(StringComparer.OrdinalIgnoreCase); foreach (var name in types) buckets[name] = OrderImportCandidates(candidates.Where(t => GetEffectiveTrackType(t) == name).ToList(), orderMethod);
            // Road course and superspeedway quotas step up with season length, and the rest is
            // split among oval types.
            int roadWanted = requested >= 24 ? 3 : requested >= 10 ? 2 : requested >= 4 ? 1 : 0;
            int supers = requested >= 18 ? 2 : requested >= 6 ? 1 : 0;
            int ovalWanted = Math.Max(0, requested - roadWanted - supers);
            var want = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Short, mile and medium ovals get 20%, 12% and 48% of the oval quota, and Long Oval
            // takes whatever is left. For example, 20 requested gives 2 road, 2 superspeedway and
            // 16 ovals, split 3 short, 2 mile (1.92 rounded), 8 medium and 3 long.
            want["Short Track"] = (int)Math.Round(ovalWanted * 0.2, MidpointRounding.AwayFromZero);
            want["Mile Oval"] = (int)Math.Round(ovalWanted * 0.12, MidpointRounding.AwayFromZero);
            want["Medium Oval"] = (int)Math.Round(ovalWanted * 0.48, MidpointRounding.AwayFromZero);
            want["Long Oval"] = Math.Max(0, ovalWanted - want["Short Track"] - want["Mile Oval"] - want["Medium Oval"]);
            want["Superspeedway"] = supers; want["Road Course"] = roadWanted;
            var selected = new System.Collections.Generic.List<TrackEntry>();
            // Each type gives up to its quota, and the untaken tracks stay in its bucket for the
            // fill loop.
            foreach (var name in types) { int take = Math.Min(want[name], buckets[name].Count); selected.AddRange(buckets[name].Take(take)); buckets[name] = buckets[name].Skip(take).ToList(); }
            var order = new[] { "Medium Oval", "Short Track", "Mile Oval", "Long Oval", "Superspeedway", "Road Course" };
            // Shortfalls are filled round-robin, one track per type per round, starting with
            // Medium Oval. If every bucket runs out, the result has fewer tracks than requested.
            while (selected.Count < requested) { bool placed = false; foreach (var name in order) if (buckets[name].Count > 0 && selected.Count < requested) { selected.Add(buckets[name][0]); buckets[name].RemoveAt(0); placed = true; } if (!placed) break; }
            // Method 0 shuffles the final list, and 1 sorts it by natural name. Any other value
            // sorts by length, with zero or negative lengths last.
            if (orderMethod == 0) return OrderImportCandidates(selected, 0);
            if (orderMethod == 1) return selected.OrderBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase).ToList();
            return selected.OrderBy(t => t.TrackLength > 0 ? 0 : 1).ThenBy(t => t.TrackLength).ThenBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase).ToList();
        }
        private System.Collections.Generic.List<TrackEntry> OrderImportCandidates(System.Collections.Generic.List<TrackEntry> candidates, int method) {
            if (method == 1) return candidates.OrderBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase).ToList();
            if (method == 2) return candidates.OrderBy(t => t.TrackLength > 0 ? 0 : 1).ThenBy(t => t.TrackLength).ThenBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase).ToList();
            // Any method other than 1 or 2 does a Fisher–Yates shuffle on a copy of the list with
            // a new Random, so the caller's list keeps its order.
            var shuffled = candidates.ToList(); var rng = new Random(); for (int i = shuffled.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); var tmp = shuffled[i]; shuffled[i] = shuffled[j]; shuffled[j] = tmp; } return shuffled;
        }
        /// <summary>
        /// Finds the first standalone four-digit year from 1900 to 2099, searching the folder text
        /// before the name. It returns 9999 when there is none, which puts undated tracks after any
        /// real year.
        /// </summary>
        private static int ExtractTrackYear(TrackEntry t) { var m = Regex.Match(t.TrackFolder + " " + t.TrackName, @"(?<!\d)(19\d{2}|20\d{2})(?!\d)"); return m.Success && int.TryParse(m.Value, out int year) ? year : 9999; }
        /// <summary>
        /// The lists are checked west, then central, then east, so text matching several regions
        /// takes the first match. West ranks 3, central 2, east 0 and unmatched 1. Null fields are
        /// treated as empty in the concatenation.
        /// </summary>
        private static int RegionRank(TrackEntry t) { string s = (t.TrackName + " " + t.TrackFolder + " " + t.Location).ToLowerInvariant(); string[] west = { "california", "fontana", "sonoma", "sears point", "phoenix", "avondale", "las vegas", "vegas", "portland", "seattle", "riverside", "laguna", "willow springs", "utah", "colorado" }; string[] central = { "texas", "kansas", "chicagoland", "chicago", "gateway", "st louis", "milwaukee", "michigan", "indianapolis", "indy", "iowa", "kentucky", "nashville", "memphis", "ohio", "minnesota", "wisconsin" }; string[] east = { "pocono", "dover", "loudon", "new hampshire", "watkins glen", "new york", "pennsylvania", "delaware", "connecticut", "massachusetts", "maine", "vermont" }; foreach (var k in west) if (s.Contains(k)) return 3; foreach (var k in central) if (s.Contains(k)) return 2; foreach (var k in east) if (s.Contains(k)) return 0; return 1; }
        /// <summary>
        /// Only short, mile and medium ovals are kept, so the road, superspeedway and long quotas
        /// find empty buckets and their share is filled round-robin from these three types.
        /// </summary>
        private System.Collections.Generic.List<TrackEntry> BuildArcaSelection(System.Collections.Generic.List<TrackEntry> pool, int requested) { var c = pool.Where(t => GetEffectiveTrackType(t) == "Short Track" || GetEffectiveTrackType(t) == "Mile Oval" || GetEffectiveTrackType(t) == "Medium Oval").ToList(); return ExpandToCount(BuildBalancedSelection(c, Math.Min(requested, c.Count), 0), requested, true); }
        /// <summary>
        /// Sorting on true-first keys orders short tracks, then mile ovals, then medium ovals, then
        /// everything else, with natural name order inside each group. The full list is then
        /// trimmed or cycled to the requested count.
        /// </summary>
        private System.Collections.Generic.List<TrackEntry> BuildTrucksSelection(System.Collections.Generic.List<TrackEntry> pool, int requested) { var ordered = pool.OrderByDescending(t => GetEffectiveTrackType(t) == "Short Track").ThenByDescending(t => GetEffectiveTrackType(t) == "Mile Oval").ThenByDescending(t => GetEffectiveTrackType(t) == "Medium Oval").ThenBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase).ToList(); return ExpandToCount(ordered, requested, true); }
    }
}
