/*
 * Normalizes the track library's type, surface and creator metadata, then uses it to fill the
 * Track Manager's filter combos, merge duplicate track rows, summarize where copies live, and
 * match and rank rows against a search box. RefreshTrackManagerFilterChoices is the entry point.
 * The first time it runs while the metadata is unprepared, it rewrites every row in
 * trackManagerAllRows and merges creator spellings. It then rebuilds each combo through
 * ResetFilterItems from the rows in the current view. CollapseEquivalentTrackVersions merges rows
 * that share a normalized identity into one representative, using the path counters.
 * TrackManagerSearchMatches filters on a cached per-row text, and TrackManagerSearchScore ranks
 * rows so that closer matches score lower.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using DrawFont = System.Drawing.Font;
using WinForms = System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Works in two passes over the rows. The first pass cleans each creator and counts the
        /// non-blank results case-insensitively. Names are then ranked by count, highest first,
        /// with shorter names first on ties. Each ranked name either joins the first existing group
        /// it is equivalent to or starts a new group, so a row's final spelling is the most
        /// frequent one in its group. Example: equivalent spellings seen 5 and 2 times leave all 7
        /// rows with the 5-count spelling.
        /// </summary>
        private void ConsolidateCreatorNames(IList<TrackLibraryRow> rows)
        {
            Dictionary<TrackLibraryRow, string> cleaned = new Dictionary<TrackLibraryRow, string>();
            // The comparer makes spellings that differ only in case share one entry, and the
            // dictionary keeps the casing first seen for that entry.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (TrackLibraryRow row in rows)
            {
                string value = CleanCreatorName(row.Creator);
                cleaned[row] = value;
                // Blank names are not counted, so they can never become a group's canonical
                // spelling.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    int count;
                    counts.TryGetValue(value, out count);
                    counts[value] = count + 1;
                }
            }

            List<string> rankedNames = counts.Keys.OrderByDescending(delegate(string name) { return counts[name]; }).ThenBy(delegate(string name) { return name.Length; }).ToList();
            Dictionary<string, string> canonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> groups = new List<string>();
            foreach (string name in rankedNames)
            {
                // A name is compared only with group heads, not with every member. Groups are
                // tried in rank order, so a name joins the highest-ranked head it matches.
                string existing = groups.FirstOrDefault(delegate(string current) { return CreatorNamesAreEquivalent(name, current); });
                if (existing == null)
                {
                    groups.Add(name);
                    existing = name;
                }
                canonical[name] = existing;
            }

            foreach (TrackLibraryRow row in rows)
            {
                string source = cleaned[row];
                // Blank cleaned values are stored as an empty string rather than the raw creator
                // text.
                if (string.IsNullOrWhiteSpace(source)) { row.Creator = ""; continue; }
                string replacement;
                row.Creator = canonical.TryGetValue(source, out replacement) ? replacement : source;
            }
        }

        /// <summary>
        /// If both names resolve to a known alias, only the aliases' comparison keys are compared.
        /// Otherwise, including when only one side has an alias, the raw comparison keys are
        /// compared, and an empty key never matches anything.
        /// </summary>
        private static bool CreatorNamesAreEquivalent(string left, string right)
        {
            string leftAlias = NormalizeKnownCreatorAlias(left);
            string rightAlias = NormalizeKnownCreatorAlias(right);
            if (!string.IsNullOrWhiteSpace(leftAlias) && !string.IsNullOrWhiteSpace(rightAlias))
            {
                return string.Equals(CreatorComparisonKey(leftAlias), CreatorComparisonKey(rightAlias), StringComparison.OrdinalIgnoreCase);
            }

            string leftKey = CreatorComparisonKey(left);
            string rightKey = CreatorComparisonKey(right);
            if (leftKey.Length == 0 || rightKey.Length == 0) return false;
            return string.Equals(leftKey, rightKey, StringComparison.OrdinalIgnoreCase);
        }

        private string InferManagerTrackType(string value)
        {
            // Puts the same text into the name, folder and type-hint fields with an "Unknown"
            // surface, so ClassifyTrack can infer a type from that text alone.
            return ClassifyTrack(new TrackEntry { TrackName = value ?? "", TrackFolder = value ?? "", TrackTypeHint = value ?? "", SurfaceHint = "Unknown" });
        }

        /// <summary>
        /// Reduces any spelling to one of six canonical type names or UnknownManagerTrackType.
        /// Names are checked before numeric codes, and any unrecognized text becomes unknown.
        /// </summary>
        private static string NormalizeManagerTrackType(string value)
        {
            string trimmed = (value ?? "").Trim();
            if (string.Equals(trimmed, "Short", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Short Track", StringComparison.OrdinalIgnoreCase)) return "Short Track";
            if (string.Equals(trimmed, "Mile", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Mile Oval", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "One Mile Oval", StringComparison.OrdinalIgnoreCase)) return "Mile Oval";
            if (string.Equals(trimmed, "Medium", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Medium Oval", StringComparison.OrdinalIgnoreCase)) return "Medium Oval";
            if (string.Equals(trimmed, "Long", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Long Oval", StringComparison.OrdinalIgnoreCase)) return "Long Oval";
            if (string.Equals(trimmed, "Superspeedway", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Super Speedway", StringComparison.OrdinalIgnoreCase)) return "Superspeedway";
            if (string.Equals(trimmed, "Road", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Road Course", StringComparison.OrdinalIgnoreCase)) return "Road Course";
            // "Intermediate", "Dirt" and blank input all go to the unknown bucket rather than to a
            // type.
            if (string.Equals(trimmed, "Unknown", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, UnknownManagerTrackType, StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Intermediate", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Dirt", StringComparison.OrdinalIgnoreCase) || trimmed.Length == 0) return UnknownManagerTrackType;

            int code;
            // Only reached when the text matched no name, so a code such as "4" still resolves
            // through TrackTypeName.
            if (TryParseTrackTypeCode(trimmed, out code))
            {
                return TrackTypeName(code);
            }

            return UnknownManagerTrackType;
        }

        /// <summary>
        /// Maps surface aliases onto five fixed labels. Combined or generic paved wordings all
        /// become "Asphalt / Concrete", and anything else, including blank input, becomes the
        /// literal "Unknown".
        /// </summary>
        private static string NormalizeTrackSurface(string value)
        {
            string trimmed = (value ?? "").Trim();
            if (string.Equals(trimmed, "Asphalt / Concrete", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "Asphalt/Concrete", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "Concrete / Asphalt", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "Concrete/Asphalt", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "Paved", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "Paved Surface", StringComparison.OrdinalIgnoreCase))
            {
                return "Asphalt / Concrete";
            }
            if (string.Equals(trimmed, "Asphalt", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Tarmac", StringComparison.OrdinalIgnoreCase)) return "Asphalt";
            if (string.Equals(trimmed, "Concrete", StringComparison.OrdinalIgnoreCase)) return "Concrete";
            if (string.Equals(trimmed, "Dirt", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Clay", StringComparison.OrdinalIgnoreCase)) return "Dirt";
            if (string.Equals(trimmed, "Mixed", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Mixed Surface", StringComparison.OrdinalIgnoreCase)) return "Mixed";
            return "Unknown";
        }

        /// <summary>
        /// Codes 0 to 5 are the inverse of TrackTypeCodeText, and any other code gives the unknown
        /// type.
        /// </summary>
        private static string TrackTypeName(int code)
        {
            switch (code)
            {
                case 0: return "Short Track";
                case 1: return "Mile Oval";
                case 2: return "Medium Oval";
                case 3: return "Long Oval";
                case 4: return "Superspeedway";
                case 5: return "Road Course";
                default: return UnknownManagerTrackType;
            }
        }

        private static string TrackTypeCodeText(string type)
        {
            // Normalizes the input first, so "Short", "0" and "Short Track" all give "0". Example:
            // "Super Speedway" becomes "Superspeedway" and then "4". Unknown types give an empty
            // string.
            switch (NormalizeManagerTrackType(type))
            {
                case "Short Track": return "0";
                case "Mile Oval": return "1";
                case "Medium Oval": return "2";
                case "Long Oval": return "3";
                case "Superspeedway": return "4";
                case "Road Course": return "5";
                default: return "";
            }
        }

        private static string NormalizeTrackTypeHintCode(string value)
        {
            int code;
            // A parsable code is written back as invariant-culture digits. Any other input is
            // treated as a type name and converted to its code text.
            if (TryParseTrackTypeCode(value, out code)) return code.ToString(CultureInfo.InvariantCulture);
            return TrackTypeCodeText(value);
        }

        internal static string DisplayTrackType(string value)
        {
            int code;
            // Unlike NormalizeManagerTrackType, this tries the numeric code before matching names.
            if (TryParseTrackTypeCode(value, out code))
            {
                return TrackTypeName(code);
            }
            return NormalizeManagerTrackType(value);
        }

        internal static string DisplayTrackSurface(string value)
        {
            return NormalizeTrackSurface(value);
        }

        /// <summary>
        /// Uses its own numbering, 1 to 5, separate from the track-type codes. "Short Track" is
        /// code 3 here but code 0 in TrackTypeName, and 0 or any other value gives the unknown
        /// type.
        /// </summary>
        private static string ChassisTypeName(int code)
        {
            switch (code)
            {
                case 1: return "Plate Superspeedway";
                case 2: return "Speedway";
                case 3: return "Short Track";
                case 4: return "Road Course";
                case 5: return "Unrestricted Superspeedway";
                default: return UnknownManagerTrackType;
            }
        }

        private void RefreshTrackManagerFilterChoices()
        {
            // While a refresh is running, nested calls return immediately. The flag is always
            // cleared in the finally block.
            if (trackManagerUpdatingFilters) return;
            trackManagerUpdatingFilters = true;
            try
            {
                // Normalize/consolidate only when the underlying metadata can actually
                // change. Combo filtering and every search keystroke must reuse the
                // already-prepared rows.
                if (!trackManagerFilterMetadataPrepared)
                {
                    foreach (TrackLibraryRow row in trackManagerAllRows)
                    {
                        row.TrackType = NormalizeManagerTrackType(row.TrackType);
                        // Surface falls back to SurfaceHint when it is not useful. The hint is
                        // then overwritten so that both fields hold the same normalized value.
                        row.Surface = NormalizeTrackSurface(FirstUseful(row.Surface, row.SurfaceHint));
                        row.SurfaceHint = row.Surface;
                        row.Creator = NormalizeCreatorForFilter(row.Creator);
                    }
                    // Runs after NormalizeCreatorForFilter, so equivalence and counting work on
                    // names that are already normalized.
                    ConsolidateCreatorNames(trackManagerAllRows);
                    trackManagerFilterMetadataPrepared = true;
                    // The rows' metadata has just been rewritten, so the cached physical rows
                    // derived from them are dropped.
                    InvalidateTrackManagerPhysicalRowsCache();
                }

                List<TrackLibraryRow> scoped = ManagerRowsForCurrentView().ToList();
                // When the current view yields nothing but the library has rows, the choices come
                // from the cached physical rows for the view mode. If those are empty too, the
                // rows from all three modes are combined so the combos are not left empty.
                if (scoped.Count == 0 && trackManagerAllRows.Count > 0)
                {
                    // Any view mode other than Active or Deactivated is treated as Library.
                    string cacheMode = trackManagerViewMode == "Active" ? "Active" : trackManagerViewMode == "Deactivated" ? "Deactivated" : "Library";
                    scoped = CachedMainTrackManagerPhysicalRows(cacheMode).ToList();
                    if (scoped.Count == 0)
                    {
                        scoped = CachedMainTrackManagerPhysicalRows("Library")
                            .Concat(CachedMainTrackManagerPhysicalRows("Active"))
                            .Concat(CachedMainTrackManagerPhysicalRows("Deactivated"))
                            .ToList();
                    }
                }
                // Drops remembered track-type selections that are no longer in ManagerTrackTypes,
                // comparing case-insensitively.
                selectedManagerTrackTypes.RemoveWhere(type => !ManagerTrackTypes.Contains(type, StringComparer.OrdinalIgnoreCase));
                UpdateTrackTypeFilterText();
                UpdateTrackTypeLegendButtonAppearance();
                ResetFilterItems(trackManagerChassisFilter, "All Chassis Types", scoped.Select(row => row.ChassisType));
                ResetFilterItems(trackManagerCreatorFilter, "All Creators", scoped.Select(row => row.Creator));
                // Seasons equal to "Unknown" are excluded from the choices.
                ResetFilterItems(trackManagerSeasonFilter, "All Seasons", scoped.Select(row => row.Season).Where(value => !string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase)));
                List<string> ratings = new List<string>();
                // The rating options are cumulative thresholds, and each one is offered only if at
                // least one row meets it. Example: ratings {3, 4} give "4+ Stars" and "3+ Stars",
                // while ratings of 0 or below add "Unrated".
                if (scoped.Any(row => row.Rating >= 5)) ratings.Add("5 Stars");
                if (scoped.Any(row => row.Rating >= 4)) ratings.Add("4+ Stars");
                if (scoped.Any(row => row.Rating >= 3)) ratings.Add("3+ Stars");
                if (scoped.Any(row => row.Rating <= 0)) ratings.Add("Unrated");
                ResetFilterItems(trackManagerRatingFilter, "Any Rating", ratings);
            }
            finally { trackManagerUpdatingFilters = false; }
        }

        private void ResetFilterItems(ComboBox combo, string first, IEnumerable<string> values)
        {
            // Remembers the current selection as text so it can be restored after the list is
            // rebuilt.
            string selected = combo.SelectedItem == null ? first : combo.SelectedItem.ToString();
            // Drops blank values, removes case-only duplicates and sorts case-insensitively, with
            // values starting with "Unknown" always placed last.
            List<string> unique = values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase) ? 1 : 0).ThenBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
            // BeginUpdate and EndUpdate suppress redrawing while the items are replaced. EndUpdate
            // sits in the finally block so drawing resumes even if an add throws.
            combo.BeginUpdate();
            try
            {
                combo.Items.Clear();
                combo.Items.Add(first);
                foreach (string value in unique) combo.Items.Add(value);
                int selectedIndex = -1;
                for (int i = 0; i < combo.Items.Count; i++) if (string.Equals(combo.Items[i].ToString(), selected, StringComparison.OrdinalIgnoreCase)) { selectedIndex = i; break; }
                // If the old selection is no longer listed, the combo falls back to index 0, which
                // is the "All" item.
                combo.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
                // Bounded list.
                combo.MaxDropDownItems = Math.Max(1, Math.Min(16, combo.Items.Count));
            }
            finally
            {
                combo.EndUpdate();
            }
        }

        /// <summary>
        /// Counts distinct normalized paths separately for each location kind and skips null rows
        /// and empty paths. Example: two rows sharing one archive path but with different active
        /// paths give "Archive + Active x2". No paths at all gives "Not found".
        /// </summary>
        private static string BuildCopyLocationsSummary(IEnumerable<TrackLibraryRow> rows)
        {
            List<TrackLibraryRow> list = (rows ?? Enumerable.Empty<TrackLibraryRow>()).Where(row => row != null).ToList();
            int archiveCount = list.Select(row => NormalizeTrackPath(row.LibraryPath)).Where(path => path.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int activeCount = list.Select(row => NormalizeTrackPath(row.ActivePath)).Where(path => path.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int deactivatedCount = list.Select(row => NormalizeTrackPath(row.DeactivatedPath)).Where(path => path.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            List<string> parts = new List<string>();
            if (archiveCount > 0) parts.Add(archiveCount == 1 ? "Archive" : ("Archive x" + archiveCount.ToString(CultureInfo.InvariantCulture)));
            if (activeCount > 0) parts.Add(activeCount == 1 ? "Active" : ("Active x" + activeCount.ToString(CultureInfo.InvariantCulture)));
            if (deactivatedCount > 0) parts.Add(deactivatedCount == 1 ? "Deactivated" : ("Deactivated x" + deactivatedCount.ToString(CultureInfo.InvariantCulture)));
            return parts.Count == 0 ? "Not found" : string.Join(" + ", parts.ToArray());
        }

        private static int CountDistinctPhysicalPaths(IEnumerable<TrackLibraryRow> rows)
        {
            // One set is shared by all three path slots, so a path that appears in two slots is
            // counted once.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrackLibraryRow row in (rows ?? Enumerable.Empty<TrackLibraryRow>()))
            {
                if (row == null) continue;
                foreach (string path in new string[] { row.LibraryPath, row.ActivePath, row.DeactivatedPath })
                {
                    string normalized = NormalizeTrackPath(path);
                    if (normalized.Length > 0) paths.Add(normalized);
                }
            }
            return paths.Count;
        }

        private static bool IsUnarchivedTrackRow(TrackLibraryRow row)
        {
            // Unarchived means there is no library path but there is at least one active or
            // deactivated path.
            return row != null && string.IsNullOrWhiteSpace(row.LibraryPath) && (!string.IsNullOrWhiteSpace(row.ActivePath) || !string.IsNullOrWhiteSpace(row.DeactivatedPath));
        }

        private static bool HasActiveAndDeactivatedCopies(TrackLibraryRow row)
        {
            return row != null && !string.IsNullOrWhiteSpace(row.ActivePath) && !string.IsNullOrWhiteSpace(row.DeactivatedPath);
        }

        private static int CountActiveAndDeactivatedVersions(IEnumerable<TrackLibraryRow> rows)
        {
            // Rows that have both an active and a deactivated copy are counted once per distinct
            // non-empty metadata key, so duplicate rows for the same track do not inflate the
            // count.
            return (rows ?? Enumerable.Empty<TrackLibraryRow>())
                .Where(HasActiveAndDeactivatedCopies)
                .Select(row => TrackMetadataKey(row))
                .Where(key => key.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        private static int CountUnarchivedPhysicalFiles(IEnumerable<TrackLibraryRow> rows)
        {
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrackLibraryRow row in (rows ?? Enumerable.Empty<TrackLibraryRow>()))
            {
                // Only unarchived rows contribute, and only their active and deactivated paths.
                if (!IsUnarchivedTrackRow(row)) continue;
                foreach (string path in new string[] { row.ActivePath, row.DeactivatedPath })
                {
                    string normalized = NormalizeTrackPath(path);
                    if (normalized.Length > 0) paths.Add(normalized);
                }
            }
            return paths.Count;
        }

        private int CountFolderContentConflicts(IEnumerable<TrackLibraryRow> rows)
        {
            // Mismatched rows are counted per distinct folder key, so several mismatched rows for
            // one folder give a count of 1.
            return (rows ?? Enumerable.Empty<TrackLibraryRow>())
                .Where(row => row != null && row.CopyMismatch)
                .Select(row => TrackMetadataKey(row.Folder))
                .Where(key => key.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        /// <summary>
        /// Groups rows on a key built from nine normalized fields joined with "|" and keeps the
        /// first row of each group as the representative. The Select is lazy, so the input rows
        /// themselves are modified only when the result is enumerated, and again on each
        /// enumeration.
        /// </summary>
        private static IEnumerable<TrackLibraryRow> CollapseEquivalentTrackVersions(IEnumerable<TrackLibraryRow> rows)
        {
            return rows.GroupBy(delegate(TrackLibraryRow row)
            {
                return string.Join("|", new string[] {
                    NormalizeVenueTextStatic(row.Folder),
                    StableIdentityToken(row.IdentitySignature),
                    NormalizeVenueTextStatic(row.Venue),
                    NormalizeVenueTextStatic(row.TrackVersion),
                    NormalizeVenueTextStatic(row.Differences),
                    NormalizeVenueTextStatic(row.Season),
                    NormalizeVenueTextStatic(row.TrackType),
                    row.TrackLength.ToString("0.####", CultureInfo.InvariantCulture),
                    NormalizeVenueTextStatic(row.Surface)
                });
            }, StringComparer.OrdinalIgnoreCase).Select(delegate(IGrouping<string, TrackLibraryRow> group)
            {
                // The representative is the group's first row, modified in place. Its own path and
                // flag values stay whenever no row in the group supplies a replacement.
                TrackLibraryRow representative = group.First();
                // Each path kind is taken from the first row in the group that has that kind of
                // copy.
                TrackLibraryRow active = group.FirstOrDefault(x => x.Active);
                TrackLibraryRow deactivated = group.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.DeactivatedPath));
                TrackLibraryRow archived = group.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.LibraryPath));
                if (active != null)
                {
                    representative.Active = true;
                    representative.ActivePath = active.ActivePath;
                }
                if (deactivated != null)
                {
                    representative.DeactivatedPath = deactivated.DeactivatedPath;
                }
                if (archived != null)
                {
                    representative.LibraryPath = archived.LibraryPath;
                }
                // The merged row is fantasy if any member is.
                representative.IsFantasy = group.Any(x => x.IsFantasy);
                // Preserve Papyrus stock membership through duplicate physical rows.
                TrackLibraryRow papyrusRow = group.FirstOrDefault(x => x.IsPapyrusStock);
                representative.IsPapyrusStock = papyrusRow != null;
                // The ID comes from the same row that set the flag, so the two always agree. It is
                // cleared when no member is stock.
                representative.PapyrusStockId = papyrusRow == null ? "" : papyrusRow.PapyrusStockId;
                representative.CopyMismatch = group.Any(x => x.CopyMismatch);
                // Takes the first non-blank warning, or an empty string if there is none.
                representative.CopyWarning = group.Select(x => x.CopyWarning).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
                representative.CopyLocationsSummary = BuildCopyLocationsSummary(group);
                // Counts distinct paths across all slots, so this can be lower than the sum of the
                // summary's per-location counts when one path fills two slots.
                representative.PhysicalCopyCount = CountDistinctPhysicalPaths(group);
                // Called after the paths are merged, because availability depends on the merged
                // paths.
                UpdateTrackRowAvailability(representative);
                return representative;
            });
        }

        private static string NormalizeVenueTextStatic(string value)
        {
            // Lowercases the text and turns every run of characters other than ASCII letters and
            // digits into a single space, then trims. Accented letters therefore also act as
            // separators.
            return Regex.Replace((value ?? "").ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
        }

        /// <summary>
        /// Removes word sequences that immediately repeat, keeping the first copy. Example: "Big
        /// Oval Big Oval Speedway" has width 2 repeated at start 0, which leaves "Big Oval
        /// Speedway".
        /// </summary>
        private static string CollapseRepeatedVenueName(string value)
        {
            string normalized = Regex.Replace(value ?? "", @"\s+", " ").Trim();
            if (normalized.Length == 0) return normalized;
            List<string> words = normalized.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            bool changed;
            do
            {
                changed = false;
                // After any removal the scan restarts from the first word, and the outer loop runs
                // until a full pass changes nothing.
                for (int start = 0; start < words.Count && !changed; start++)
                {
                    // Tries the widest repeat first. The width is capped so the second copy still
                    // fits within the list.
                    for (int width = (words.Count - start) / 2; width >= 1; width--)
                    {
                        bool repeated = true;
                        for (int index = 0; index < width; index++)
                        {
                            if (!string.Equals(words[start + index], words[start + width + index], StringComparison.OrdinalIgnoreCase)) { repeated = false; break; }
                        }
                        if (repeated) { words.RemoveRange(start + width, width); changed = true; break; }
                    }
                }
            }
            while (changed);
            return string.Join(" ", words);
        }

        private string TrackManagerSearchText(TrackLibraryRow row)
        {
            // This string is independent of the text currently being typed, so cache
            // it per display row.
            string cached;
            // The cache is keyed by row object. Physical-copy projections and main physical folder
            // rows are never cached, so their text is rebuilt on every call.
            if (!row.IsPhysicalCopyProjection && !row.IsMainPhysicalFolderRow && trackManagerSearchTextCache.TryGetValue(row, out cached)) return cached;
            cached = NormalizeVenueTextStatic(string.Join(" ", new string[] {
                row.Venue,
                EffectiveTrackManagerVenueKey(row.Venue),
                VenueCardDisplayTitle(EffectiveTrackManagerVenueKey(row.Venue)),
                VenueCardLocationOverrideValue(EffectiveTrackManagerVenueKey(row.Venue)),
                row.Location,
                row.VenueName,
                row.TrackVersion,
                row.Differences,
                row.Folder,
                row.Creator,
                row.Season,
                row.TrackType,
                row.Surface,
                row.ChassisType,
                row.Notes,
                row.PhysicalSource,
                row.PhysicalRelativePath
            }));
            if (!row.IsPhysicalCopyProjection && !row.IsMainPhysicalFolderRow) trackManagerSearchTextCache[row] = cached;
            return cached;
        }

        private bool TrackManagerSearchMatches(TrackLibraryRow row, string search)
        {
            // The query is normalized the same way as the row text, so punctuation and case do not
            // matter. An empty query matches every row.
            string normalized = NormalizeVenueTextStatic(search);
            if (normalized.Length == 0) return true;
            string searchable = TrackManagerSearchText(row);
            // Every term must appear as a substring, so "road 2003" matches only rows whose text
            // contains both.
            return normalized.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(term => searchable.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Starts at 1000 and subtracts bonuses, so lower means a better match. Example: venue text
        /// "xyz road course" and query "road" lose 250 for containment and 80 for a whole-word
        /// term, giving 670. A 100-character searchable text then adds (100-4)/20, which is 4, for
        /// a score of 674.
        /// </summary>
        private int TrackManagerSearchScore(TrackLibraryRow row, string search)
        {
            string normalized = NormalizeVenueTextStatic(search);
            string venueKey = EffectiveTrackManagerVenueKey(row.Venue);
            string venue = NormalizeVenueTextStatic(row.Venue + " " + venueKey + " " + VenueCardDisplayTitle(venueKey) + " " + VenueCardLocationOverrideValue(venueKey) + " " + row.Location + " " + row.VenueName);
            string folder = NormalizeVenueTextStatic(row.Folder);
            string season = NormalizeVenueTextStatic(row.Season);
            string version = NormalizeVenueTextStatic(row.TrackVersion + " " + row.Differences);
            string searchable = TrackManagerSearchText(row);
            string[] terms = normalized.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int score = 1000;
            // Whole-query matches on venue text score higher than on folder text, and exact beats
            // prefix, which beats containment.
            if (venue == normalized) score -= 500;
            else if (venue.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)) score -= 350;
            else if (venue.Contains(normalized)) score -= 250;
            if (folder == normalized) score -= 220;
            else if (folder.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)) score -= 150;
            else if (folder.Contains(normalized)) score -= 100;
            foreach (string term in terms)
            {
                // A term that matches a whole venue word earns more than one found only inside a
                // word.
                if (venue.Split(' ').Contains(term)) score -= 80; else if (venue.Contains(term)) score -= 55;
                if (season == term) score -= 90; else if (season.Contains(term)) score -= 35;
                if (version.Contains(term)) score -= 20;
                if (folder.Contains(term)) score -= 10;
            }
            // Longer row text adds 1 per 20 characters beyond the query length, using integer
            // division, so among equal matches the shorter rows rank first.
            score += Math.Max(0, searchable.Length - normalized.Length) / 20;
            return score;
        }
    }
}
