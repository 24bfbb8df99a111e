/*
 * Picks and orders the tracks for a generated season. ApplyTrackTypeTargets fills per-type
 * minimums and then deals the remaining races round-robin across the selected types, leaving any
 * problems in lastTrackTypeBalanceMessage. BuildRealSeasonTemplateSelection maps each race onto an
 * event of a reference schedule from ScheduleDatabase and picks the best-matching track for it.
 * The era and non-template builders pick tracks by era score or hash and pass them to
 * ApplySeasonFlow, which orders them by orderMode. ApplyAuthenticAnchors moves or inserts marquee
 * venues at fixed fractions of an existing list, and SoftenConsecutiveTypes breaks runs of one
 * track type by swapping. Visit counts keyed by NormalizeVenueKey enforce the per-venue cap in
 * both the type-target path and the template path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Returns at most requested cloned tracks. On invalid targets, or when no track matches
        /// them, it returns an empty list and leaves the reason in lastTrackTypeBalanceMessage.
        /// </summary>
        private List<TrackEntry> ApplyTrackTypeTargets(List<TrackEntry> pool, List<TrackEntry> preferredOrder,
            Dictionary<string, int> targets, int requested, bool varyTypes, bool allowRepeats, int maximumPerVenue,
            List<string> repeatVenueNames, List<string> repeatTypeNames)
        {
            // The message is reset first so a stale message never survives a later call. It stays
            // empty when the season is built as asked.
            lastTrackTypeBalanceMessage = "";
            if (targets == null || targets.Count == 0 || requested <= 0) {
                lastTrackTypeBalanceMessage = "Select at least one track type before generating the season.";
                return new List<TrackEntry>();
            }
            // For example, minimums of Short Track 3 and Road Course 2 for a 4-race season add up
            // to 5, which is more than 4, so the call is rejected.
            var requestedTotal = targets.Values.Sum();
            if (requestedTotal > requested) {
                lastTrackTypeBalanceMessage = "The track-type minimums add up to " + requestedTotal + ", which is greater than the requested " + requested + " races. Lower one or more minimum counts.";
                return new List<TrackEntry>();
            }
            // The cap is forced to 1 without repeats. With repeats it is at least 1 even when zero
            // or a negative number is passed.
            maximumPerVenue = allowRepeats ? Math.Max(1, maximumPerVenue) : 1;
            // Repeat venue names go through the same NormalizeVenueKey as the tracks, so lookups
            // against venueUse keys line up.
            var repeatVenueKeys = new HashSet<string>((repeatVenueNames ?? new List<string>()).Select(NormalizeVenueKey), StringComparer.OrdinalIgnoreCase);
            var repeatTypeKeys = new HashSet<string>(repeatTypeNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // preferredOrder comes first, so its entries win the First() of each duplicate group.
            // Tracks whose type is not a target key are dropped. Duplicates are keyed by folder
            // path, then folder, then name, ignoring case; tracks with all three null share the
            // key "" and collapse into one.
            var ordered = preferredOrder.Concat(pool)
                .Where(t => targets.ContainsKey(GetEffectiveTrackType(t)))
                .GroupBy(t => t.FolderPath ?? t.TrackFolder ?? t.TrackName ?? "", StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();
            if (ordered.Count == 0) {
                lastTrackTypeBalanceMessage = "None of the installed tracks matched the selected track types.";
                return new List<TrackEntry>();
            }

            var result = new List<TrackEntry>();
            var venueUse = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var actualByType = targets.Keys.ToDictionary(k => k, k => 0, StringComparer.OrdinalIgnoreCase);
            var shortages = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Returns the first track in ordered of the wanted type whose venue is still unused.
            // With repeats allowed, it can also return a used venue listed by name or type for
            // repeats, as long as its count is below the cap. Because ordered is fixed, earlier
            // tracks are always tried first.
            Func<string, TrackEntry> findTrack = wantedType => ordered.FirstOrDefault(t => {
                if (!string.Equals(GetEffectiveTrackType(t), wantedType, StringComparison.OrdinalIgnoreCase)) return false;
                string venueKey = NormalizeVenueKey(t); int used = venueUse.ContainsKey(venueKey) ? venueUse[venueKey] : 0;
                if (used == 0) return true;
                if (!allowRepeats) return false;
                return (repeatVenueKeys.Contains(venueKey) || repeatTypeKeys.Contains(GetEffectiveTrackType(t))) && used < maximumPerVenue;
            });
            // The pool entry is cloned so its hint and reason are not overwritten. venueUse is
            // shared by all types, so visits made for one type count against the same venue under
            // later types.
            Action<TrackEntry, string, string> add = (source, type, reason) => {
                var copy = CloneTrack(source); copy.TrackTypeHint = TrackTypeCodeText(type); copy.GenerationReason = reason;
                result.Add(copy);
                string venueKey = NormalizeVenueKey(source); venueUse[venueKey] = venueUse.ContainsKey(venueKey) ? venueUse[venueKey] + 1 : 1;
                actualByType[type] = actualByType.ContainsKey(type) ? actualByType[type] + 1 : 1;
            };

            // Minimums are filled in TrackTypeOrder order, and targets of zero or less are
            // skipped. An earlier type can use up venues that a later type also needed.
            foreach (var item in targets.Where(x => x.Value > 0).OrderBy(x => TrackTypeOrder(x.Key))) {
                int supplied = 0;
                for (; supplied < item.Value; supplied++) {
                    var found = findTrack(item.Key); if (found == null) break;
                    add(found, item.Key, item.Key + " minimum");
                }
                if (supplied < item.Value) shortages[item.Key] = item.Value - supplied;
            }
            // Remaining slots are dealt round-robin. cursor moves to the type after the one just
            // served. With types [A, B, C] and cursor 1, if B has nothing left, C is used and
            // cursor becomes (1+1+1)%3 = 0. A full pass that adds nothing ends the loop.
            var balanced = targets.Keys.OrderBy(TrackTypeOrder).ToList();
            int cursor = 0;
            while (result.Count < requested) {
                bool added = false;
                for (int offset = 0; offset < balanced.Count && result.Count < requested; offset++) {
                    var type = balanced[(cursor + offset) % balanced.Count];
                    var found = findTrack(type);
                    if (found == null) continue;
                    add(found, type, "Automatic fill / " + type);
                    cursor = (cursor + offset + 1) % balanced.Count;
                    added = true;
                    break;
                }
                if (!added) break;
            }
            var messages = new List<string>();
            if (shortages.Count > 0) {
                messages.Add("The requested minimum could not be met for:");
                foreach (var shortage in shortages.OrderBy(x => TrackTypeOrder(x.Key))) {
                    int requestedForType = targets[shortage.Key], suppliedForType = requestedForType - shortage.Value;
                    // Capacity is the number of distinct venues of the type, plus extra visits for
                    // repeat-eligible venues. For example, 3 venues with 1 eligible and a cap of 3
                    // give 3 + 1×(3−1) = 5.
                    int uniqueCapacity = ordered.Where(t => string.Equals(GetEffectiveTrackType(t), shortage.Key, StringComparison.OrdinalIgnoreCase)).Select(NormalizeVenueKey).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    int repeatCapacity = ordered.Where(t => string.Equals(GetEffectiveTrackType(t), shortage.Key, StringComparison.OrdinalIgnoreCase)).GroupBy(NormalizeVenueKey, StringComparer.OrdinalIgnoreCase).Count(g => repeatVenueKeys.Contains(g.Key) || repeatTypeKeys.Contains(shortage.Key));
                    int capacity = uniqueCapacity + (allowRepeats ? repeatCapacity * (maximumPerVenue - 1) : 0);
                    messages.Add("- " + shortage.Key + ": requested " + requestedForType + ", usable capacity " + capacity + ", supplied " + suppliedForType);
                }
                messages.Add("The missing races were redistributed among the other selected track types where possible.");
            }
            if (result.Count < requested) {
                messages.Add("Only " + result.Count + " of " + requested + " races can be created with the current settings.");
                messages.Add(allowRepeats
                    ? "Increase Maximum visits per venue, select more track types, add more tracks, or lower the race count."
                    : "Enable Allow repeat venues, select more track types, add more tracks, or lower the race count.");
            }
            // Lines are joined with newlines into a single message. It is set only when there was
            // a shortage or the season came up short.
            if (messages.Count > 0) lastTrackTypeBalanceMessage = string.Join(Environment.NewLine, messages);

            // Ordering by a hash seeded with the tick count mixes the minimum-filled and automatic
            // entries, so repeated runs can give different orders.
            result = result.OrderBy(t => StableTrackHash(t, Environment.TickCount)).ToList();
            if (varyTypes) result = SoftenConsecutiveTypes(result);
            return result.Take(requested).ToList();
        }

        /// <summary>
        /// Returns a list the same length as source, with marquee venues moved or inserted at
        /// target positions. A scheduled entry that becomes an anchor has its GenerationReason
        /// changed in place.
        /// </summary>
        private List<TrackEntry> ApplyAuthenticAnchors(List<TrackEntry> source, List<TrackEntry> pool, int year, bool allowRepeats, int maximumPerVenue)
        {
            var result = source.ToList();
            if (result.Count == 0) return result;
            var anchors = new HashSet<TrackEntry>();

            Action<int, string[], string> place = (slot, names, reason) => {
                // The slot is clamped to the list's current bounds, which may already have grown
                // from earlier inserts.
                slot = Math.Max(0, Math.Min(result.Count - 1, slot));
                // A matching track that is already scheduled is moved rather than duplicated. Only
                // when none is present is a copy of the best-era version from the pool inserted,
                // which makes the list one longer.
                TrackEntry hitInSchedule = result.FirstOrDefault(t => names.Any(n => TrackText(t).Contains(n)));
                var candidate = hitInSchedule ?? pool
                    .Where(t => names.Any(n => TrackText(t).Contains(n)))
                    .OrderByDescending(t => EraVersionScore(t, year))
                    .FirstOrDefault();
                if (candidate == null) return;
                // A pool track is cloned and its hint is set from its effective type. For such a
                // clone, IndexOf below gives -1, so nothing is removed.
                if (candidate != hitInSchedule) { candidate = CloneTrack(candidate); candidate.TrackTypeHint = TrackTypeCodeText(GetEffectiveTrackType(candidate)); }
                int old = result.IndexOf(candidate);
                if (old >= 0) result.RemoveAt(old);
                if (slot > result.Count) slot = result.Count;
                result.Insert(slot, candidate);
                anchors.Add(candidate);
                candidate.GenerationReason = reason + " / closest version to " + year;
            };

            // Later slots are computed from the list's current length, which can include earlier
            // inserts. For 36 races with no growth: bristol 5, martinsville 8, charlotte 12,
            // indianapolis 20, road course 23, talladega 30, finale 35. The Math.Max floors keep
            // short seasons in this order.
            place(0, new[] { "daytona" }, "Season-opening marquee superspeedway");
            place(Math.Max(1, (int)Math.Round(result.Count * 0.14)), new[] { "bristol" }, "Early-season short-track anchor");
            place(Math.Max(2, (int)Math.Round(result.Count * 0.22)), new[] { "martinsville" }, "Spring short-track anchor");
            place(Math.Max(3, (int)Math.Round(result.Count * 0.33)), new[] { "charlotte", "lowe" }, "Memorial Day / Charlotte-style marquee slot");
            place(Math.Max(4, (int)Math.Round(result.Count * 0.55)), new[] { "indianapolis" }, "Midsummer marquee event");
            place(Math.Max(5, (int)Math.Round(result.Count * 0.65)), new[] { "watkins", "sonoma", "sears", "infineon" }, "Late-summer road-course slot");
            place(Math.Max(6, (int)Math.Round(result.Count * 0.82)), new[] { "talladega" }, "Fall superspeedway anchor");
            // Year 2000 or earlier gives atlanta, 2001 through 2020 gives homestead, and later
            // years give phoenix.
            string[] finale = year <= 2000 ? new[] { "atlanta" } : (year <= 2020 ? new[] { "homestead" } : new[] { "phoenix" });
            place(result.Count - 1, finale, "Era-appropriate season finale");
            // Growth caused by pool inserts is trimmed back to the original length by dropping the
            // last entries that are not anchors, so a finale placed at the end stays. The take
            // cuts only when there are more anchors than the original length.
            for (int i = result.Count - 1; i >= 0 && result.Count > source.Count; i--) if (!anchors.Contains(result[i])) result.RemoveAt(i);
            return result.Take(source.Count).ToList();
        }

        /// <summary>
        /// Builds a season modelled on a reference schedule. It may return fewer than requested
        /// tracks when no track with spare venue capacity can fill a slot.
        /// </summary>
        private List<TrackEntry> BuildRealSeasonTemplateSelection(List<TrackEntry> pool, int requested,
            string series, int year, bool varyTypes,
            bool allowRepeats, int maximumPerVenue)
        {
            var template = ScheduleDatabase.Get(series, year);
            if (template.Count == 0) {
                // Without a template, the user is told and a tick-count-shuffled selection ordered
                // by mode 0 is returned.
                MessageBox.Show("No " + series + " schedule template was found for " + year + ". A balanced schedule will be used instead.", "Template unavailable");
                return BuildNonTemplateSelection(pool, requested, 0, varyTypes);
            }
            var selected = new List<TrackEntry>();
            var venueUse = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Without repeats the cap is 1; every pick below skips a venue that has reached it.
            maximumPerVenue = allowRepeats ? Math.Max(1, maximumPerVenue) : 1;
            Func<TrackEntry, bool> hasCapacity = t => !venueUse.ContainsKey(NormalizeVenueKey(t)) || venueUse[NormalizeVenueKey(t)] < maximumPerVenue;
            for (int slot = 0; slot < requested; slot++) {
                // Slots are spread evenly across the template. For 36 events and 10 races, slot 3
                // maps to round(3×35/9) = 12. A single race maps to the first event, and more
                // races than events reuse events.
                int templateIndex = requested == 1 ? 0 : (int)Math.Round(slot * (template.Count - 1.0) / (requested - 1.0));
                var ev = template[Math.Max(0, Math.Min(template.Count - 1, templateIndex))];
                string templateText = Normalize(ev.VenueName + " " + ev.VenueId);
                string wantedType = TemplateTrackType(ev.VenueName);
                // The first choice is a track whose text matches the event, best era score first,
                // then the type closest in TrackTypeOrder to the event's inferred type.
                var ranked = pool.Where(t => hasCapacity(t) && VenueTemplateMatch(t, templateText))
                    .OrderByDescending(t => EraVersionScore(t, year))
                    .ThenBy(t => Math.Abs(TrackTypeOrder(GetEffectiveTrackType(t)) - TrackTypeOrder(wantedType)))
                    .FirstOrDefault();
                // If no venue matches the template text, the fallback is a track of the same
                // inferred type, the best era fit first. Ties go by a hash seeded with the year and
                // slot, which keeps the choice repeatable for a given year.
                if (ranked == null) ranked = pool.Where(t => hasCapacity(t) && string.Equals(GetEffectiveTrackType(t), wantedType, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(t => EraVersionScore(t, year))
                    .ThenBy(t => StableTrackHash(t, year + slot))
                    .FirstOrDefault();
                // The last resort is any era-allowed track with capacity, taking the lowest
                // TrackTypeOrder first.
                if (ranked == null) ranked = pool.Where(t => hasCapacity(t) && EraTrackAllowed(t, year)).OrderBy(t => TrackTypeOrder(GetEffectiveTrackType(t))).ThenByDescending(t => EraVersionScore(t, year)).FirstOrDefault();
                if (ranked == null) break;
                // ranked is the pool entry itself, so its GenerationReason is written on the pool
                // object.
                ranked.GenerationReason = VenueTemplateMatch(ranked, templateText)
                    ? "Matches " + ev.VenueName + " from the " + year + " reference schedule"
                    : "Substitutes a " + wantedType + " for the " + ev.VenueName + " slot";
                selected.Add(ranked);
                string key = NormalizeVenueKey(ranked); venueUse[key] = venueUse.ContainsKey(key) ? venueUse[key] + 1 : 1;
            }
            if (varyTypes) selected = SoftenConsecutiveTypes(selected);
            return selected;
        }

        /// <summary>
        /// Words shorter than four characters and the four generic venue words are ignored. Any
        /// remaining template word found inside the track's name, folder and location text counts
        /// as a match.
        /// </summary>
        private static bool VenueTemplateMatch(TrackEntry track, string normalizedTemplate)
        {
            string trackText = Normalize(track.TrackName + " " + track.TrackFolder + " " + track.Location);
            if (string.IsNullOrWhiteSpace(trackText) || string.IsNullOrWhiteSpace(normalizedTemplate)) return false;
            return normalizedTemplate.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 4 && w != "international" && w != "speedway" && w != "raceway" && w != "motor")
                .ToArray().Any(w => trackText.Contains(w));
        }

        /// <summary>
        /// The name is lowercased and checked against the keyword groups in order, and the first
        /// group hit decides the type. A null, empty or unknown name yields Medium Oval.
        /// </summary>
        private static string TemplateTrackType(string venue)
        {
            string v = (venue ?? "").ToLowerInvariant();
            if (HasAny(v, new[] { "watkins", "sonoma", "sears", "infineon", "riverside", "road america", "cota", "mid-ohio", "mosport", "roval", "street" })) return "Road Course";
            if (HasAny(v, new[] { "daytona", "talladega" })) return "Superspeedway";
            if (HasAny(v, new[] { "bristol", "martinsville", "richmond", "north wilkesboro", "bowman gray", "eldora" })) return "Short Track";
            if (HasAny(v, new[] { "phoenix", "dover", "new hampshire", "loudon", "milwaukee", "springfield", "duquoin" })) return "Mile Oval";
            if (HasAny(v, new[] { "michigan", "fontana", "auto club", "indianapolis", "brickyard", "pocono" })) return "Long Oval";
            return "Medium Oval";
        }

        /// <summary>
        /// Takes requested tracks in an order hashed from the tick count, so picks vary between
        /// calls, then orders them with the era year fixed at 2003.
        /// </summary>
        private List<TrackEntry> BuildNonTemplateSelection(List<TrackEntry> pool, int requested, int orderMode, bool varyTypes)
        {
            var selected = pool.OrderBy(t => StableTrackHash(t, Environment.TickCount)).Take(requested).ToList();
            return ApplySeasonFlow(selected, orderMode, 2003, varyTypes);
        }
        /// <summary>
        /// A greedy single pass. Where an entry repeats its predecessor's type, the first later
        /// entry of a different type is swapped in. Types A A A B become A B A A: the last pair
        /// stays because nothing different follows. Types are compared case-sensitively.
        /// </summary>
        private List<TrackEntry> SoftenConsecutiveTypes(List<TrackEntry> source)
        {
            var result = source.ToList();
            for (int i = 1; i < result.Count; i++) {
                if (GetEffectiveTrackType(result[i]) != GetEffectiveTrackType(result[i - 1])) continue;
                int swap = -1;
                for (int j = i + 1; j < result.Count; j++) {
                    if (GetEffectiveTrackType(result[j]) != GetEffectiveTrackType(result[i - 1])) { swap = j; break; }
                }
                if (swap >= 0) { var temp = result[i]; result[i] = result[swap]; result[swap] = temp; }
            }
            return result;
        }
        /// <summary>
        /// Keeps the highest era scores, with ties broken by a year-seeded hash, so the same pool
        /// and year give the same picks.
        /// </summary>
        private List<TrackEntry> BuildEraScheduleSelection(List<TrackEntry> pool, int requested, int orderMode, int eraYear, bool varyTypes)
        {
            var selected = pool.OrderByDescending(t => EraVersionScore(t, eraYear))
                .ThenBy(t => StableTrackHash(t, eraYear))
                .Take(requested)
                .ToList();
            return ApplySeasonFlow(selected, orderMode, eraYear, varyTypes).Take(requested).ToList();
        }

        private List<TrackEntry> ApplySeasonFlow(List<TrackEntry> source, int orderMode, int year, bool varyTypes)
        {
            // A null source becomes an empty list. Fewer than two tracks are returned unordered.
            var selected = source == null ? new List<TrackEntry>() : source.ToList();
            if (selected.Count < 2) return selected;
            // Mode 0 uses NASCAR-style ordering, while 1 and 2 call the geographic tour with its
            // flag true or false. Any other mode shuffles by tick count, and varyTypes is applied
            // only in that case.
            if (orderMode == 0) return OrderNascarStyle(selected, year);
            if (orderMode == 1) return BuildGeographicTour(selected, selected.Count, true);
            if (orderMode == 2) return BuildGeographicTour(selected, selected.Count, false);
            selected = selected.OrderBy(t => StableTrackHash(t, Environment.TickCount)).ToList();
            if (varyTypes) selected = SoftenConsecutiveTypes(selected);
            return selected;
        }
    }
}
