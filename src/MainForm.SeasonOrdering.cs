/*
 * Builds season track lists: it orders a given set of tracks like a historical NASCAR calendar,
 * sorts a pool by state longitude, and picks subsets by themed rules. OrderNascarStyle works in
 * passes over a slot list the same size as its input. First it pins named venues at fixed
 * fractions of the season. Next, slots still open are filled from a per-slot track-type plan built
 * by EraTypeTargets and BuildEraTypeSlots and ranked by EraScheduleScore. Last, any leftovers are
 * placed. The selection builders choose or repeat tracks from a pool and then hand the list to
 * ExpandToCount or return it as is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Returns every input track once, reordered. The closure and both fill loops share the
        /// result slots and the used set, so a track placed by one pass is never considered again.
        /// </summary>
        private List<TrackEntry> OrderNascarStyle(List<TrackEntry> source, int year)
        {
            // With fewer than two tracks no ordering is possible, so a copy is returned; null
            // input gives an empty list.
            if (source == null || source.Count < 2)
            {
                return source == null ? new List<TrackEntry>() : source.ToList();
            }

            int requested = source.Count;
            // Slots start as null placeholders and are filled out of order; the final filter drops
            // any slot left empty.
            var result = Enumerable.Repeat((TrackEntry)null, requested).ToList();
            var used = new HashSet<TrackEntry>();

            Action<double, string[]> placeAt = delegate(double fraction, string[] names)
            {
                // Maps the season fraction to an index clamped to the list. For example, with 36
                // tracks and fraction 0.24, (35 × 0.24) = 8.4 rounds to slot 8.
                int preferred = Math.Max(0, Math.Min(requested - 1, (int)Math.Round((requested - 1) * fraction)));
                // Candidates are gathered name by name and then ranked by closeness to the era.
                // Because the sort is stable, ties keep the order of the names and then the order
                // of the source list.
                var match = names
                    .SelectMany(name => source.Where(t => TrackText(t).Contains(name)))
                    .Where(t => !used.Contains(t))
                    .OrderByDescending(t => EraVersionScore(t, year))
                    .FirstOrDefault();
                // A venue missing from the source, or a full schedule, just skips this anchor. The
                // remaining anchors still apply.
                if (match == null) return;
                int slot = NearestEmptySlot(result, preferred);
                if (slot < 0) return;
                result[slot] = match;
                used.Add(match);
            };

            // Venues listed twice (Daytona, Bristol, Charlotte) get a second slot only when a
            // second unused entry matches, because each entry can be used once.
            placeAt(0.00, new string[] { "daytona" });
            placeAt(0.04, year <= 2004 ? new string[] { "rockingham", "north carolina" } : new string[] { "california", "auto club", "las vegas" });
            placeAt(0.09, new string[] { "atlanta" });
            placeAt(0.14, new string[] { "bristol" });
            placeAt(0.19, new string[] { "martinsville" });
            placeAt(0.24, new string[] { "talladega" });
            placeAt(0.29, new string[] { "richmond" });
            placeAt(0.34, new string[] { "charlotte", "lowe" });
            placeAt(0.39, new string[] { "dover" });
            placeAt(0.44, new string[] { "pocono" });
            placeAt(0.49, new string[] { "michigan" });
            placeAt(0.54, new string[] { "sonoma", "sears point", "infineon" });
            placeAt(0.59, new string[] { "daytona" });
            placeAt(0.64, new string[] { "indianapolis", "brickyard" });
            placeAt(0.69, new string[] { "watkins glen" });
            placeAt(0.74, new string[] { "bristol" });
            placeAt(0.79, new string[] { "darlington" });
            placeAt(0.84, new string[] { "kansas" });
            placeAt(0.89, new string[] { "charlotte", "lowe", "martinsville" });
            // The season finale venue depends on the era: Atlanta up to 2000, Homestead up to
            // 2020, Phoenix afterwards.
            if (year <= 2000) placeAt(1.00, new string[] { "atlanta" });
            else if (year <= 2020) placeAt(1.00, new string[] { "homestead", "miami" });
            else placeAt(1.00, new string[] { "phoenix", "ism" });

            // The type plan assigns each slot index a track type, so open slots are filled to
            // roughly match the era's mix of track types.
            Dictionary<string, int> typeTargets = EraTypeTargets(requested, year);
            List<string> slotTypes = BuildEraTypeSlots(requested, year, typeTargets);
            for (int i = 0; i < result.Count; i++)
            {
                if (result[i] != null) continue;
                string wanted = slotTypes[i];
                // Prefers an unused track of the slot's planned type, taking the best schedule
                // score for that position.
                var typed = source
                    .Where(t => !used.Contains(t) && GetEffectiveTrackType(t) == wanted)
                    .OrderByDescending(t => EraScheduleScore(t, i, requested, year, wanted))
                    .FirstOrDefault();
                if (typed == null)
                {
                    // When no track of the planned type remains, any unused track may fill the
                    // slot. Off-type tracks lose 400 points, so an on-type track wins unless it
                    // scores far lower.
                    typed = source
                        .Where(t => !used.Contains(t))
                        .OrderByDescending(t => EraScheduleScore(t, i, requested, year, wanted) - (GetEffectiveTrackType(t) == wanted ? 0 : 400))
                        .FirstOrDefault();
                }
                if (typed != null)
                {
                    result[i] = typed;
                    used.Add(typed);
                }
            }

            // Any track still unused goes into the open slot nearest the start of the season.
            foreach (TrackEntry t in source)
            {
                if (used.Contains(t)) continue;
                int slot = NearestEmptySlot(result, 0);
                if (slot < 0) break;
                result[slot] = t;
                used.Add(t);
            }

            return result.Where(t => t != null).ToList();
        }

        private static string TrackText(TrackEntry t)
        {
            // Lowercased name, folder and location joined by spaces, so a venue keyword can match
            // in any of the three. A null field concatenates as an empty string.
            return (t.TrackName + " " + t.TrackFolder + " " + t.Location).ToLowerInvariant();
        }

        /// <summary>
        /// Searches outward from the preferred index, checking the left side before the right at
        /// each distance. For example, if preferred 5 and 4 are both taken and 6 is open, it
        /// returns 6. It returns -1 when every slot is taken. The preferred index must be within
        /// the list.
        /// </summary>
        private static int NearestEmptySlot(List<TrackEntry> result, int preferred)
        {
            if (result[preferred] == null) return preferred;
            for (int d = 1; d < result.Count; d++)
            {
                int left = preferred - d;
                int right = preferred + d;
                if (left >= 0 && result[left] == null) return left;
                if (right < result.Count && result[right] == null) return right;
            }
            return -1;
        }

        /// <summary>
        /// Resolves a location string to a US state in four steps, stopping at the first hit: a
        /// two-letter code, an alias table, a full state name, and finally the first segment when a
        /// later segment names the USA.
        /// </summary>
        private static bool TryGetUsStateGeography(TrackEntry track, out UsStateGeography geography)
        {
            geography = null;
            if (track == null || string.IsNullOrWhiteSpace(track.Location)) return false;
            // Remove parenthetical venue descriptions before analyzing geography.
            string locationWithoutParentheticals = Regex.Replace(track.Location.Trim(), @"\([^)]*\)", "");
            var parts = locationWithoutParentheticals.Split(',');
            // Segments are lowercased with punctuation collapsed to single spaces, for example "
            // North-Carolina " becomes "north carolina". Empty segments are dropped.
            var segments = parts.Select(segment => Regex.Replace(segment.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim())
                .Where(segment => segment.Length > 0).ToList();
            if (segments.Count == 0) return false;

            // Prefer explicit USPS codes, including codes attached to city/building names.
            for (int i = 1; i < parts.Length; i++)
            {
                // Only comma parts after the first are tested, so the city is skipped. The pattern
                // needs exactly two letters followed by a word boundary: "FL 32114" yields FL,
                // while "Michigan" does not match.
                var match = Regex.Match(parts[i].Trim(), @"^([A-Za-z]{2})\.?\b");
                if (!match.Success) continue;
                string code = match.Groups[1].Value.ToUpperInvariant();
                geography = UsStateGeographies.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
                if (geography != null) return true;
            }

            // Alias table for common venue-only locations that do not carry a state suffix.
            for (int i = segments.Count == 1 ? 0 : 1; i < segments.Count; i++)
            {
                string alias = Regex.Replace(segments[i], @"[^a-z0-9]+", "");
                string aliasCode;
                if (!UsStateLocationAliases.TryGetValue(alias, out aliasCode)) continue;
                geography = UsStateGeographies.FirstOrDefault(x => string.Equals(x.Code, aliasCode, StringComparison.OrdinalIgnoreCase));
                if (geography != null) return true;
            }

            // Matches a whole segment against state names, as in "Concord, North Carolina".
            for (int i = segments.Count == 1 ? 0 : 1; i < segments.Count; i++)
            {
                string segment = segments[i];
                geography = UsStateGeographies.FirstOrDefault(x => string.Equals(x.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (geography != null) return true;
            }

            // Covers "State, USA" forms, where the state name is the first segment rather than a
            // later one.
            if (segments.Skip(1).Any(segment => segment == "usa" || segment == "us" || segment == "united states" || segment == "united states of america"))
            {
                geography = UsStateGeographies.FirstOrDefault(x => string.Equals(x.Name, segments[0], StringComparison.OrdinalIgnoreCase));
                if (geography != null) return true;
            }

            // Leave venue-country entries such as Australia or United Kingdom unclassified.
            geography = null;
            return false;
        }

        /// <summary>
        /// Returns at most the requested count. Tracks with a resolvable state come first, sorted
        /// by their state's longitude (descending when eastToWest), then by location and name.
        /// Unresolved tracks follow alphabetically, so truncation drops them first.
        /// </summary>
        private List<TrackEntry> BuildGeographicTour(List<TrackEntry> pool, int requested, bool eastToWest)
        {
            if (pool == null || requested <= 0) return new List<TrackEntry>();
            var classified = new List<TrackEntry>();
            var unclassified = new List<TrackEntry>();
            foreach (TrackEntry track in pool)
            {
                UsStateGeography geography;
                if (TryGetUsStateGeography(track, out geography)) classified.Add(track);
                else unclassified.Add(track);
            }

            // The state is looked up again here for the sort key; 0 is only a fallback, since this
            // runs on classified tracks only.
            Func<TrackEntry, double> longitude = delegate(TrackEntry track)
            {
                UsStateGeography geography;
                return TryGetUsStateGeography(track, out geography) ? geography.Longitude : 0d;
            };
            var ordered = eastToWest
                ? classified.OrderByDescending(longitude).ThenBy(t => NaturalKey(t.Location), StringComparer.OrdinalIgnoreCase).ThenBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase)
                : classified.OrderBy(longitude).ThenBy(t => NaturalKey(t.Location), StringComparer.OrdinalIgnoreCase).ThenBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase);

            return ordered.Concat(unclassified.OrderBy(t => NaturalKey(t.Location), StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase))
                .Take(requested)
                .ToList();
        }

        /// <summary>
        /// Turns era fractions into whole counts per type that add up to the requested total. For
        /// example, 36 races in 2005 give Superspeedway 4, Short Track 10 and Road Course 3, which
        /// leaves 19 ovals split into Mile 3, Medium 13 and Long 3.
        /// </summary>
        private static Dictionary<string, int> EraTypeTargets(int requested, int year)
        {
            double superFrac, shortFrac, roadFrac;
            if (year <= 1988) { superFrac = .10; shortFrac = .42; roadFrac = .07; }
            else if (year <= 2006) { superFrac = .12; shortFrac = .27; roadFrac = .09; }
            else if (year <= 2012) { superFrac = .12; shortFrac = .22; roadFrac = .08; }
            else if (year <= 2021) { superFrac = .11; shortFrac = .22; roadFrac = .15; }
            else { superFrac = .10; shortFrac = .22; roadFrac = .20; }

            var targets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            targets["Superspeedway"] = Math.Max(0, (int)Math.Round(requested * superFrac));
            targets["Short Track"] = Math.Max(0, (int)Math.Round(requested * shortFrac));
            targets["Road Course"] = Math.Max(0, (int)Math.Round(requested * roadFrac));

            // The oval share is whatever the three fixed types leave. It is clamped at zero, so
            // rounding can push the total over the request, which the trim loop below corrects.
            int ovalRemaining = Math.Max(0, requested - targets.Values.Sum());
            // Split the remaining ovals 15/70/15 between mile, medium and long.
            targets["Mile Oval"] = (int)Math.Round(ovalRemaining * .15, MidpointRounding.AwayFromZero);
            targets["Medium Oval"] = (int)Math.Round(ovalRemaining * .70, MidpointRounding.AwayFromZero);
            targets["Long Oval"] = Math.Max(0, ovalRemaining - targets["Mile Oval"] - targets["Medium Oval"]);

            while (targets.Values.Sum() < requested) targets["Medium Oval"]++;
            // Trims one from the currently largest count at a time until the sum equals the
            // request.
            while (targets.Values.Sum() > requested)
            {
                var largest = targets.Where(x => x.Value > 0).OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault();
                if (largest == null) break;
                targets[largest]--;
            }
            return targets;
        }

        /// <summary>
        /// Produces one type name per race index. Fixed anchors are pinned first, then remaining
        /// counts are spread out greedily, and any slot still empty becomes Medium Oval.
        /// </summary>
        private static List<string> BuildEraTypeSlots(int requested, int year, Dictionary<string, int> targets)
        {
            var slots = Enumerable.Repeat((string)null, requested).ToList();
            var remaining = new Dictionary<string, int>(targets, StringComparer.OrdinalIgnoreCase);
            Action<int, string> pinType = delegate(int index, string type)
            {
                if (index < 0 || index >= slots.Count) return;
                // A pin is skipped when the index is out of range, the type's quota is used up, or
                // an earlier pin already holds the slot. Pin order therefore decides collisions.
                if (!remaining.ContainsKey(type) || remaining[type] <= 0 || slots[index] != null) return;
                slots[index] = type;
                remaining[type]--;
            };

            pinType(0, "Superspeedway");
            pinType(Math.Max(1, requested / 4), "Superspeedway");
            if (targets.ContainsKey("Superspeedway") && targets["Superspeedway"] >= 3)
                pinType(Math.Max(2, (requested * 3) / 4), "Superspeedway");

            // For 36 races the short-track anchors are 3, 5, 12, 18, 27 and 32.
            foreach (int anchor in new int[] { 3, 5, requested / 3, requested / 2, (requested * 3) / 4, requested - 4 })
                pinType(anchor, "Short Track");

            // Through 2006 there are two road-course anchors. For 36 races these are 12 and 24,
            // and 12 is skipped because a short track already holds it.
            foreach (int anchor in year <= 2006
                ? new int[] { Math.Max(4, requested / 3), Math.Max(6, (requested * 2) / 3) }
                : new int[] { Math.Max(4, requested / 4), Math.Max(6, requested / 2), Math.Max(8, (requested * 2) / 3), Math.Max(10, requested - 7) })
                pinType(anchor, "Road Course");

            foreach (string type in new string[] { "Short Track", "Road Course", "Superspeedway", "Mile Oval", "Long Oval", "Medium Oval" })
            {
                while (remaining.ContainsKey(type) && remaining[type] > 0)
                {
                    var open = Enumerable.Range(0, slots.Count).Where(i => slots[i] == null).ToList();
                    if (open.Count == 0) break;
                    // Picks the open slot farthest from any slot of the same type, with the lowest
                    // index winning ties. A type with no slots yet sees every distance as the list
                    // length, so it starts at the earliest open slot.
                    int index = open
                        .OrderByDescending(i => DistanceFromSameType(slots, i, type))
                        .ThenBy(i => i)
                        .First();
                    slots[index] = type;
                    remaining[type]--;
                }
            }
            for (int i = 0; i < slots.Count; i++) if (slots[i] == null) slots[i] = "Medium Oval";
            return slots;
        }

        private static int DistanceFromSameType(List<string> slots, int index, string type)
        {
            // The list length is the result when the type does not appear at all, which ranks
            // above any real distance.
            int best = slots.Count;
            for (int i = 0; i < slots.Count; i++)
                if (slots[i] == type) best = Math.Min(best, Math.Abs(i - index));
            return best;
        }

        /// <summary>
        /// Ranks a track for one race index. The score adds era closeness, a small per-track
        /// jitter, season opener and finale bonuses, regional bonuses for each quarter of the
        /// season, and road-course timing adjustments.
        /// </summary>
        private int EraScheduleScore(TrackEntry t, int raceIndex, int raceCount, int year, string wantedType)
        {
            string text = (t.TrackName + " " + t.TrackFolder + " " + t.Location).ToLowerInvariant();
            // position runs from 0 at the first race to 1 at the last; a one-race season stays at
            // 0.
            double position = raceCount <= 1 ? 0d : (double)raceIndex / (raceCount - 1);
            int score = EraVersionScore(t, year);

            // Stable variation keeps alternate venue versions from always beating the
            // same historical edition, while preserving era/version intent.
            score += StableTrackHash(t, year) % 23;

            // Opener bonuses are ranked so that Daytona beats Talladega, which beats any other
            // superspeedway.
            if (raceIndex == 0)
            {
                if (HasAny(text, "daytona")) score += 5000;
                else if (HasAny(text, "talladega")) score += 2600;
                else if (GetEffectiveTrackType(t) == "Superspeedway") score += 900;
            }
            if (raceIndex == raceCount - 1)
            {
                if (year <= 2000 && HasAny(text, "atlanta")) score += 3600;
                else if (year > 2000 && year <= 2020 && HasAny(text, "homestead", "miami")) score += 3600;
                else if (year > 2020 && HasAny(text, "phoenix", "ism")) score += 3600;
                if (HasAny(text, "darlington", "charlotte", "lowe")) score += 900;
            }

            // Regional clustering with timing, avoiding a purely alphabetical feel.
            if (position < 0.25)
            {
                if (HasAny(text, "rockingham", "north carolina", "atlanta", "las vegas", "darlington", "bristol", "martinsville", "richmond", "talladega")) score += 950;
                if (HasAny(text, "florida", "georgia", "alabama", "south carolina", "north carolina", "virginia", "california", "nevada", "arizona")) score += 250;
            }
            else if (position < 0.48)
            {
                if (HasAny(text, "charlotte", "lowe", "dover", "pocono", "michigan", "sonoma", "sears point", "kansas")) score += 850;
            }
            else if (position < 0.72)
            {
                if (HasAny(text, "daytona", "indianapolis", "brickyard", "pocono", "michigan", "watkins glen", "new hampshire", "chicago", "milwaukee")) score += 1000;
                if (HasAny(text, "michigan", "pennsylvania", "new york", "new hampshire", "indiana", "illinois", "wisconsin", "ohio")) score += 250;
            }
            else
            {
                if (HasAny(text, "richmond", "dover", "kansas", "talladega", "charlotte", "lowe", "martinsville", "phoenix", "homestead", "atlanta", "darlington")) score += 900;
            }

            if (wantedType == "Road Course")
            {
                // Road courses are pushed toward the middle of the season: positions before 0.35
                // or after 0.82 lose 450 points.
                if (position < 0.35 || position > 0.82) score -= 450;
                if (HasAny(text, "watkins glen") && position > 0.50 && position < 0.78) score += 900;
                if (HasAny(text, "sonoma", "sears point", "infineon") && position > 0.30 && position < 0.62) score += 750;
            }
            return score;
        }

        /// <summary>
        /// Ranks track editions by closeness to the season year. A track year of 9999 scores 0.
        /// Each year of distance costs 18 points from 500, floored at 0, and editions newer than
        /// the season lose up to 300 more. For example, season 2003 with edition 2007 gives 500 −
        /// 72 − 100 = 328. Edition 1990 gives 266.
        /// </summary>
        private static int EraVersionScore(TrackEntry t, int year)
        {
            int trackYear = ExtractTrackYear(t);
            if (trackYear == 9999) return 0;
            int distance = Math.Abs(year - trackYear);
            int score = Math.Max(0, 500 - distance * 18);
            if (trackYear > year) score -= Math.Min(300, (trackYear - year) * 25);
            return score;
        }

        private static int StableTrackHash(TrackEntry t, int seed)
        {
            // Overflow wraps instead of throwing, and masking with int.MaxValue keeps the result
            // non-negative so the caller's % 23 stays within 0–22. Unlike string.GetHashCode, the
            // value is the same on every run.
            unchecked
            {
                string text = (t.TrackFolder + "|" + t.TrackName + "|" + seed.ToString(CultureInfo.InvariantCulture));
                int hash = 17;
                foreach (char c in text) hash = hash * 31 + c;
                return hash & int.MaxValue;
            }
        }

        private static bool HasAny(string text, params string[] terms)
        {
            // A plain substring test on the text, which the callers lowercase; the first hit
            // returns true.
            foreach (string term in terms) if (text.Contains(term)) return true;
            return false;
        }

        private static int TrackTypeOrder(string type)
        {
            // Unrecognized types sort after all known ones.
            if (type == "Short Track") return 0;
            if (type == "Mile Oval") return 1;
            if (type == "Medium Oval") return 2;
            if (type == "Long Oval") return 3;
            if (type == "Superspeedway") return 4;
            if (type == "Road Course") return 5;
            return 6;
        }

        private List<TrackEntry> BuildClassicSelection(List<TrackEntry> pool, int requested)
        {
            // Named tracks keep their pool order and come first, followed by the rest of the pool.
            // Only name and folder are searched, not location.
            string[] names = new string[] { "daytona","rockingham","north carolina","darlington","bristol","martinsville","richmond","north wilkesboro","charlotte","lowe","atlanta","talladega","michigan","pocono","dover","riverside","watkins glen","sonoma" };
            List<TrackEntry> preferred = pool.Where(t => names.Any(n => (t.TrackName + " " + t.TrackFolder).ToLowerInvariant().Contains(n))).ToList();
            preferred.AddRange(pool.Where(t => !preferred.Contains(t)));
            return ExpandToCount(preferred, requested, true);
        }

        private List<TrackEntry> BuildEvenBalancedSelection(List<TrackEntry> pool, int requested)
        {
            string[] order = new string[] { "Short Track", "Mile Oval", "Medium Oval", "Long Oval", "Superspeedway", "Road Course" };
            // Each type bucket is ordered by OrderImportCandidates, and the loop then takes one
            // track per type in turn.
            Dictionary<string, List<TrackEntry>> buckets = order.ToDictionary(c => c, c => OrderImportCandidates(pool.Where(t => GetEffectiveTrackType(t) == c).ToList(), 0));
            List<TrackEntry> result = new List<TrackEntry>();
            int i = 0;
            while (result.Count < requested && buckets.Values.Any(v => v.Count > 0))
            {
                // The counter advances even for an empty bucket, so exhausted types are passed
                // over without stopping the rotation. The loop ends at the requested count or when
                // every bucket is empty.
                string c = order[(i++) % order.Length];
                if (buckets[c].Count > 0) { result.Add(buckets[c][0]); buckets[c].RemoveAt(0); }
            }
            return ExpandToCount(result, requested, true);
        }

        private List<TrackEntry> BuildCrownJewelSelection(List<TrackEntry> pool, int requested)
        {
            string[] crown = new string[] { "daytona","charlotte","lowe","darlington","indianapolis","brickyard","bristol","talladega","martinsville" };
            List<TrackEntry> result = new List<TrackEntry>();
            foreach (string name in crown)
            {
                // Takes the first pool track matching each name, skipping tracks already picked,
                // so "charlotte" and "lowe" can add two different tracks.
                TrackEntry hit = pool.FirstOrDefault(x => (x.TrackName + " " + x.TrackFolder).ToLowerInvariant().Contains(name) && !result.Contains(x));
                if (hit != null) result.Add(hit);
            }
            // The balanced selection fills the remaining count from tracks not yet chosen.
            result.AddRange(BuildBalancedSelection(pool.Where(t => !result.Contains(t)).ToList(), Math.Max(0, requested - result.Count), 0));
            return ExpandToCount(result, requested, true);
        }

        private List<TrackEntry> BuildMirrorSelection(List<TrackEntry> pool, int requested)
        {
            // The first half is the larger half when the count is odd. The second half replays it
            // backwards: for 5 races and balanced picks A, B, C the result is A B C C B.
            int first = (requested + 1) / 2;
            List<TrackEntry> firstHalf = BuildBalancedSelection(pool, first, 0);
            List<TrackEntry> all = firstHalf.ToList();
            List<TrackEntry> reverseHalf = firstHalf.AsEnumerable().Reverse().ToList();
            while (all.Count < requested) all.Add(reverseHalf[(all.Count - first) % reverseHalf.Count]);
            return all;
        }

        private List<TrackEntry> BuildHomeAwaySelection(List<TrackEntry> pool, int requested)
        {
            // The second half repeats the first half in the same order: for 5 races and picks A,
            // B, C the result is A B C A B.
            int first = Math.Max(1, (requested + 1) / 2);
            List<TrackEntry> firstHalf = BuildBalancedSelection(pool, first, 0);
            List<TrackEntry> all = firstHalf.ToList();
            int i = 0;
            while (all.Count < requested) all.Add(firstHalf[i++ % firstHalf.Count]);
            return all;
        }
    }
}
