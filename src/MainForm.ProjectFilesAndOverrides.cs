/*
 * Backs the season schedule grid's row actions, its text, CSV and project-file exports, and the
 * track manager's saved overrides, ratings, status-bar progress and cache. A project save writes a
 * tab-separated "NRSB1" file. LoadHistoricalProject reads that file back and rescores each event
 * against the tracks installed now. Each track type, surface or fantasy change is checked by an
 * Apply method, which queues a keyed UI mutation. The matching Now method then updates the
 * override store, the metadata record and every row sharing that metadata key, and saves the
 * metadata JSON and the cache. The override and rating files are UTF-8 and written sorted by key.
 * Their load and save failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;

namespace NR2003SeasonBuilder
{
    public partial class MainForm
    {
        /// <summary>
        /// Stores the current row's matched folder under its source venue id in preferredTracks and
        /// saves preferences at once. Rows without a source or a matched folder are rejected with a
        /// message.
        /// </summary>
        private void RememberSelectedTrack()
        {
            if (historicalGrid.CurrentRow == null) return;
            var row = historicalGrid.CurrentRow.DataBoundItem as HistoricalRow;
            if (row == null || row.Source == null || String.IsNullOrWhiteSpace(row.MatchedFolder)) { MessageBox.Show("Select a matched track first."); return; }
            preferredTracks[row.Source.VenueId] = row.MatchedFolder;
            SavePreferences();
            // Any earlier "remembered favorite; " prefix is removed before it is prepended again,
            // so repeated clicks show the prefix only once.
            row.MatchReason = "remembered favorite; " + row.MatchReason.Replace("remembered favorite; ", "");
            MessageBox.Show(row.MatchedFolder + " will now be preferred for " + row.Venue + ".", "Preference saved");
        }

        /// <summary>
        /// Builds the read-only explanation panel for the current schedule row: race, venue,
        /// status, score and reason, then either the installed track's details or a hint to pick
        /// one.
        /// </summary>
        private void UpdateTrackPreview()
        {
            if (historicalGrid.CurrentRow == null) { trackPreview.Text = "Select a race to see why it was matched and what to check."; return; }
            var row = historicalGrid.CurrentRow.DataBoundItem as HistoricalRow;
            if (row == null) return;
            // Folder names are compared case-insensitively. The result is null when the row has no
            // match or the folder is absent from the current scan, and that selects the suggestion
            // branch below.
            var track = installedTracks.FirstOrDefault(x => String.Equals(x.TrackFolder, row.MatchedFolder, StringComparison.OrdinalIgnoreCase));
            var b = new StringBuilder();
            b.AppendLine(row.Order + ". " + row.RaceName);
            b.AppendLine(row.Venue);
            b.AppendLine(); b.AppendLine("STATUS: " + row.MatchStatus + "   SCORE: " + row.MatchScore);
            b.AppendLine("WHY: " + (String.IsNullOrWhiteSpace(row.MatchReason) ? "No match explanation available." : row.MatchReason));
            b.AppendLine();
            // With a track found, status "Review" gets the cautionary text and any other status
            // gets the strong-match text.
            if (track == null) { b.AppendLine("SUGGESTION:"); b.AppendLine("Choose an installed track with Change... on this row. Pick the version that represents this venue and era best."); }
            else { b.AppendLine("SELECTED TRACK:"); b.AppendLine(track.TrackFolder); b.AppendLine(track.TrackName); if (!String.IsNullOrWhiteSpace(track.Location)) b.AppendLine(track.Location); b.AppendLine("track.ini default: " + track.Laps + " laps"); b.AppendLine(); b.AppendLine(row.MatchStatus == "Review" ? "SUGGESTION: Confirm this is the version you want. A yellow row is usable, but the automatic match was not strong enough to trust blindly." : "SUGGESTION: This looks like a strong match. You can still choose another track version with Change... on this row."); }
            trackPreview.Text = b.ToString();
        }

        /// <summary>
        /// Opens the matched track's folder in Explorer. The path is quoted so a folder name with
        /// spaces reaches Explorer as a single argument.
        /// </summary>
        private void OpenSelectedTrackFolder()
        {
            if (historicalGrid.CurrentRow == null) return;
            var row = historicalGrid.CurrentRow.DataBoundItem as HistoricalRow;
            var track = row == null ? null : installedTracks.FirstOrDefault(x => String.Equals(x.TrackFolder, row.MatchedFolder, StringComparison.OrdinalIgnoreCase));
            // An unmatched row and a matched folder that no longer exists on disk both end here
            // with the same message.
            if (track == null || !Directory.Exists(track.FolderPath)) { MessageBox.Show("Select an installed track first."); return; }
            try { Process.Start("explorer.exe", "\"" + track.FolderPath + "\""); } catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Writes a plain-text list of rows that have no matched folder or whose status is
        /// "Review", under the season name and a heading line.
        /// </summary>
        private void ExportMissingReport()
        {
            if (historicalRows.Count == 0) { MessageBox.Show("Build a schedule first."); return; }
            // The list may be empty, and then the file holds only the three header lines.
            var bad = historicalRows.Where(r => String.IsNullOrWhiteSpace(r.MatchedFolder) || r.MatchStatus == "Review").ToList();
            using (var d = new SaveFileDialog { Filter = "Text file (*.txt)|*.txt", FileName = "missing_tracks.txt" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var lines = new List<string> { historicalSeasonName.Text, "", "Missing or review-needed tracks:" };
                // An empty folder prints as MISSING, otherwise as the folder plus "(review)". For
                // example, order 3 with no folder gives "3. <venue> - MISSING".
                foreach (var r in bad) lines.Add(r.Order + ". " + r.Venue + " - " + (String.IsNullOrWhiteSpace(r.MatchedFolder) ? "MISSING" : r.MatchedFolder + " (review)"));
                File.WriteAllLines(d.FileName, lines.ToArray(), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Exports every schedule row as CSV in grid order, with a fixed header row.
        /// </summary>
        private void ExportHistoricalCsv()
        {
            if (historicalRows.Count == 0) { MessageBox.Show("Build a schedule first."); return; }
            using (var d = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv", FileName = "schedule.csv" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var lines = new List<string> { "Order,Date,Race,Venue,Laps,Matched Track,Status,Score" };
                // Text fields go through Csv so commas and quotes in names cannot shift columns.
                // Order, laps and score are written as bare numbers.
                foreach (var r in historicalRows) lines.Add(String.Join(",", r.Order, r.Date.ToString("yyyy-MM-dd"), Csv(r.RaceName), Csv(r.Venue), r.Laps, Csv(r.MatchedFolder), Csv(r.MatchStatus), r.MatchScore));
                File.WriteAllLines(d.FileName, lines.ToArray(), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Always wraps the value in quotes and doubles any inner quote, and null becomes an empty
        /// quoted field. For example, He said "go" becomes "He said ""go""".
        /// </summary>
        private static string Csv(string value) { return "\"" + (value ?? "").Replace("\"", "\"\"") + "\""; }

        /// <summary>
        /// Saves the schedule as a project: the header "NRSB1", then NAME and YEAR lines, then one
        /// EVENT line per row. LoadHistoricalProject reads this format back.
        /// </summary>
        private void SaveHistoricalProject()
        {
            if (historicalRows.Count == 0) { MessageBox.Show("Build a schedule first."); return; }
            using (var d = new SaveFileDialog { Filter = "NR Season Generator Project (*.nrsb)|*.nrsb", FileName = historicalSeasonName.Text + ".nrsb" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var lines = new List<string> { "NRSB1" };
                lines.Add("NAME\t" + SafeProject(historicalSeasonName.Text));
                lines.Add("YEAR\t" + yearCombo.SelectedItem);
                // Each EVENT line has nine tab-separated fields: tag, order, date, race, venue,
                // laps, matched folder, venue id and starting grid. A row without a Source saves
                // an empty venue id and a grid of 1.
                foreach (var r in historicalRows) lines.Add("EVENT\t" + r.Order + "\t" + r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\t" + SafeProject(r.RaceName) + "\t" + SafeProject(r.Venue) + "\t" + r.Laps + "\t" + SafeProject(r.MatchedFolder) + "\t" + SafeProject(r.Source == null ? "" : r.Source.VenueId) + "\t" + (r.Source == null ? 1 : r.Source.StartingGrid));
                File.WriteAllLines(d.FileName, lines.ToArray(), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Replaces the schedule with the events from a project file and recomputes match status
        /// from the tracks currently installed.
        /// </summary>
        private void LoadHistoricalProject()
        {
            using (var d = new OpenFileDialog { Filter = "NR Season Generator Project (*.nrsb)|*.nrsb" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var lines = File.ReadAllLines(d.FileName, Encoding.UTF8);
                // The header must equal "NRSB1" exactly. A rejected file returns before the
                // existing rows are touched.
                if (lines.Length == 0 || lines[0] != "NRSB1") { MessageBox.Show("This is not a valid project file."); return; }
                // Rows are cleared only after the header passes, so a file with a valid header but
                // no usable events leaves an empty schedule.
                historicalRows.Clear();
                string name = null;
                foreach (var line in lines.Skip(1))
                {
                    var p = line.Split('\t');
                    // The name is only captured here and applied after the loop.
                    if (p[0] == "NAME" && p.Length > 1) { name = p[1]; continue; }
                    // A saved year that the combo does not list is ignored, so the current
                    // selection stays.
                    if (p[0] == "YEAR" && p.Length > 1 && yearCombo.Items.Contains(p[1])) { yearCombo.SelectedItem = p[1]; continue; }
                    // EVENT lines with fewer than nine fields are skipped without notice, and any
                    // extra fields are ignored.
                    if (p[0] == "EVENT" && p.Length >= 9)
                    {
                        int order, laps, grid; DateTime date;
                        // A single unparseable order, date, laps or grid value drops the whole
                        // event. The date must be exactly yyyy-MM-dd in the invariant culture.
                        if (!Int32.TryParse(p[1], out order) || !DateTime.TryParseExact(p[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) || !Int32.TryParse(p[5], out laps) || !Int32.TryParse(p[8], out grid)) continue;
                        // A ScheduleEvent is rebuilt so that rescoring and later exports, which
                        // read StartingGrid from Source, have the saved values.
                        var ev = new ScheduleEvent { Order = order, Date = date, RaceName = p[3], VenueName = p[4], Laps = laps, VenueId = p[7], StartingGrid = grid };
                        var row = new HistoricalRow { Order = order, Date = date, RaceName = p[3], Venue = p[4], Laps = laps, MatchedFolder = p[6], Source = ev };
                        var track = installedTracks.FirstOrDefault(t => String.Equals(t.TrackFolder, row.MatchedFolder, StringComparison.OrdinalIgnoreCase));
                        if (track != null)
                        {
                            string why;
                            // The stored score is not kept. The event is scored again against the
                            // installed track, and 85 or more counts as "Matched": for example, 85
                            // gives "Matched" and 84 gives "Review".
                            int score = ScoreTrack(ev, track, out why);
                            row.MatchScore = score;
                            row.MatchReason = "loaded project; " + why;
                            row.MatchStatus = score >= 85 ? "Matched" : "Review";
                            row.Surface = GetEffectiveTrackSurface(track);
                        }
                        else
                        {
                            // A folder missing from the scan gives "Missing" when no folder was
                            // saved, or "Review" when a saved folder is simply not installed now.
                            row.MatchStatus = String.IsNullOrWhiteSpace(row.MatchedFolder) ? "Missing" : "Review";
                            row.MatchReason = "Track not found in current scan";
                            row.Surface = "Unknown";
                        }
                        historicalRows.Add(row);
                    }
                }
                // The name is applied after the year, whose change handler fills in a default name.
                if (name != null) historicalSeasonName.Text = name;
                // The match choices, row colors and filter are refreshed only after all rows are
                // added.
                RefreshHistoricalMatchChoices();
                ColorHistoricalRows();
                ApplyHistoricalFilter();
            }
        }

        /// <summary>
        /// Replaces tabs and line breaks with spaces so a field cannot split a line or shift the
        /// tab columns. The replacement is not reversed on load.
        /// </summary>
        private static string SafeProject(string value) { return (value ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        private void CommitHistoricalGridEditForExport()
        {
            // DataGridViewComboBoxCell writes back to the BindingList only while its editing
            // control is active. Committing here prevents a changed match being lost when Export
            // or project Save is pressed immediately after selecting a replacement track.
            if (historicalGrid.IsCurrentCellInEditMode)
            {
                // CommitEdit pushes the cell's pending value and EndEdit then leaves edit mode, in
                // that order.
                historicalGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                historicalGrid.EndEdit(DataGridViewDataErrorContexts.Commit);
            }
            // Ending the currency manager's current edit pushes any remaining edit into the bound
            // HistoricalRow itself.
            var currency = BindingContext[historicalRows] as CurrencyManager;
            if (currency != null) currency.EndCurrentEdit();
        }

        /// <summary>
        /// Commits pending grid edits, then stops with the validation display if ValidateHistorical
        /// reports any issue. Otherwise it builds and saves the season.
        /// </summary>
        private void ExportHistorical()
        {
            CommitHistoricalGridEditForExport();
            if (ValidateHistorical().Count > 0) { ShowValidation(); return; }
            // The selected year item is parsed as an invariant-culture integer.
            int year = int.Parse(yearCombo.SelectedItem.ToString(), CultureInfo.InvariantCulture);
            // Each row becomes one TrackEntry carrying its order, race name, folder, venue, laps,
            // date and starting grid taken from the row's Source.
            var tracks = historicalRows.Select(r => new TrackEntry { Order = r.Order, EventName = r.RaceName, TrackFolder = r.MatchedFolder, TrackName = r.Venue, Laps = r.Laps, RaceDate = r.Date, StartingGrid = r.Source.StartingGrid }).ToList();
            SaveSeason(BuildSeason(tracks, historicalSeasonName.Text.Trim(), year));
        }

        /// <summary>
        /// Keeps the same number of characters from each end of the path and joins them with "...".
        /// Null becomes "", and short or blank paths are returned unchanged.
        /// </summary>
        private static string ShortenPath(string path, int maximumLength)
        {
            if (String.IsNullOrWhiteSpace(path) || path.Length <= maximumLength) return path ?? "";
            // Each side keeps at least 8 characters, so small limits can produce a longer result.
            // For example, a 50-character path with a limit of 23 keeps 10+3+10=23 characters, but
            // with a limit of 10 it keeps 8+3+8=19.
            int side = Math.Max(8, (maximumLength - 3) / 2);
            return path.Substring(0, side) + "..." + path.Substring(path.Length - side);
        }

        private string TrackTypeOverridesPath
        {
            get { return PortableDataStore.PathFor("track_type_overrides.tsv"); }
        }

        /// <summary>
        /// The string overload normalizes a folder name with the venue-text rules. The row overload
        /// below uses the track metadata key instead.
        /// </summary>
        private static string TrackTypeOverrideKey(string folder)
        {
            return NormalizeVenueTextStatic(folder ?? "");
        }

        private static string TrackTypeOverrideKey(TrackLibraryRow row)
        {
            return TrackMetadataKey(row);
        }

        /// <summary>
        /// Reads lines of the form key TAB type into trackTypeOverrides. Lines with no tab, or a
        /// tab in the first position, are skipped.
        /// </summary>
        private void LoadTrackTypeOverrides()
        {
            try
            {
                if (!File.Exists(TrackTypeOverridesPath)) return;
                foreach (string line in File.ReadAllLines(TrackTypeOverridesPath, Encoding.UTF8))
                {
                    int split = line.IndexOf('\t');
                    if (split <= 0) continue;
                    string key = line.Substring(0, split).Trim();
                    // A value is kept only if it normalizes to one of ManagerTrackTypes. A later
                    // line with the same key overwrites an earlier one.
                    string value = NormalizeManagerTrackType(line.Substring(split + 1).Trim());
                    if (key.Length > 0 && ManagerTrackTypes.Contains(value, StringComparer.OrdinalIgnoreCase))
                        trackTypeOverrides[key] = value;
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole overrides file sorted by key, creating the data folder first. Write
        /// errors are ignored.
        /// </summary>
        private void SaveTrackTypeOverrides()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TrackTypeOverridesPath));
                File.WriteAllLines(TrackTypeOverridesPath, trackTypeOverrides.OrderBy(pair => pair.Key).Select(pair => pair.Key + "\t" + pair.Value).ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Checks the row, key and type now, but defers the actual change to a queued UI mutation
        /// identified by "track-type|" plus the metadata key.
        /// </summary>
        private void ApplyTrackTypeOverride(TrackLibraryRow sourceRow, string type)
        {
            if (sourceRow == null) return;
            string normalized = NormalizeManagerTrackType(type);
            string sourceKey = TrackTypeOverrideKey(sourceRow);
            if (sourceKey.Length == 0 || !ManagerTrackTypes.Contains(normalized, StringComparer.OrdinalIgnoreCase)) return;
            QueueTrackManagerUiMutation("track-type|" + sourceKey, delegate { ApplyTrackTypeOverrideNow(sourceRow, normalized); });
        }

        /// <summary>
        /// Runs the queued type change. Because time may have passed since queueing, it checks the
        /// row and key again.
        /// </summary>
        private void ApplyTrackTypeOverrideNow(TrackLibraryRow sourceRow, string normalized)
        {
            if (sourceRow == null) return;
            string sourceKey = TrackTypeOverrideKey(sourceRow);
            if (sourceKey.Length == 0) return;

            // The override and the clicked row's metadata record are updated and marked manual
            // before the override file is saved.
            trackTypeOverrides[sourceKey] = normalized;
            TrackMetadataRecord clicked = GetOrCreateTrackMetadata(sourceRow);
            if (clicked != null) { clicked.TrackType = normalized; clicked.TrackTypeManual = true; }
            SaveTrackTypeOverrides();

            // Every row sharing the metadata key takes the new type. The clicked row is set
            // separately as well.
            List<TrackLibraryRow> affected = TrackRowsSharingMetadataKey(sourceRow);
            foreach (TrackLibraryRow row in affected) row.TrackType = normalized;
            sourceRow.TrackType = normalized;
            // Shared differences are recalculated on the updated rows before their metadata
            // records are rewritten and saved together with the cache.
            RecalculateSharedTrackDifferences(affected);
            foreach (TrackLibraryRow row in affected) UpdateTrackMetadataRecord(row);
            SaveTrackMetadataJson();
            SaveTrackManagerCache();
            MetadataChangedInPlace(sourceRow);
            statusLabel.Text = sourceRow.Folder + " is now classified as " + normalized + ".";
        }

        /// <summary>
        /// Same validate-then-queue pattern as the type override, with the surface checked against
        /// ManagerSurfaceTypes and a "surface|" mutation key.
        /// </summary>
        private void ApplySurfaceOverride(TrackLibraryRow sourceRow, string surface)
        {
            if (sourceRow == null) return;
            string normalized = NormalizeTrackSurface(surface);
            string sourceKey = TrackMetadataKey(sourceRow);
            if (sourceKey.Length == 0 || !ManagerSurfaceTypes.Contains(normalized, StringComparer.OrdinalIgnoreCase)) return;
            QueueTrackManagerUiMutation("surface|" + sourceKey, delegate { ApplySurfaceOverrideNow(sourceRow, normalized); });
        }

        /// <summary>
        /// Surfaces have no separate override file. The manual choice lives in the metadata record,
        /// the row fields and the cache.
        /// </summary>
        private void ApplySurfaceOverrideNow(TrackLibraryRow sourceRow, string normalized)
        {
            if (sourceRow == null) return;
            string sourceKey = TrackMetadataKey(sourceRow);
            if (sourceKey.Length == 0) return;
            TrackMetadataRecord clicked = GetOrCreateTrackMetadata(sourceRow);
            // Unlike the type path, nothing changes if no metadata record can be obtained.
            if (clicked == null) return;
            clicked.Surface = normalized;
            clicked.SurfaceManual = true;

            List<TrackLibraryRow> affected = TrackRowsSharingMetadataKey(sourceRow);
            // Each sharing row gets the surface as both value and hint, is flagged manual, and has
            // its source set to "Manual override" before its record is updated.
            foreach (TrackLibraryRow row in affected)
            {
                row.Surface = normalized;
                row.SurfaceHint = normalized;
                row.SurfaceManual = true;
                row.SurfaceSource = "Manual override";
                UpdateTrackMetadataRecord(row);
            }
            RecalculateSharedTrackDifferences(affected);
            SaveTrackMetadataJson();
            SaveTrackManagerCache();
            MetadataChangedInPlace(sourceRow);
            // The CustomTags column is repainted only when the custom grid has that column.
            if (customGrid.Columns.Contains("CustomTags")) customGrid.InvalidateColumn(customGrid.Columns["CustomTags"].Index);
            statusLabel.Text = sourceRow.Folder + " surface is now " + normalized + ".";
        }

        private string FantasyOverridesPath
        {
            get { return PortableDataStore.PathFor("fantasy_overrides.tsv"); }
        }

        /// <summary>
        /// Reads key TAB flag lines into fantasyOverrides. Only "1" means fantasy, and any other
        /// value stores false.
        /// </summary>
        private void LoadFantasyOverrides()
        {
            try
            {
                if (!File.Exists(FantasyOverridesPath)) return;
                foreach (string line in File.ReadAllLines(FantasyOverridesPath, Encoding.UTF8))
                {
                    int split = line.IndexOf('\t');
                    if (split <= 0) continue;
                    string key = line.Substring(0, split).Trim();
                    bool isFantasy = line.Substring(split + 1).Trim() == "1";
                    if (key.Length > 0) fantasyOverrides[key] = isFantasy;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes every fantasy override as 1 or 0, sorted by key, and ignores failures.
        /// </summary>
        private void SaveFantasyOverrides()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FantasyOverridesPath));
                File.WriteAllLines(FantasyOverridesPath, fantasyOverrides.OrderBy(pair => pair.Key).Select(pair => pair.Key + "\t" + (pair.Value ? "1" : "0")).ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Queues the fantasy change under "fantasy|" plus the metadata key after checking that the
        /// row has a key.
        /// </summary>
        private void ApplyFantasyOverride(TrackLibraryRow sourceRow, bool isFantasy)
        {
            if (sourceRow == null) return;
            string sourceKey = TrackTypeOverrideKey(sourceRow);
            if (sourceKey.Length == 0) return;
            QueueTrackManagerUiMutation("fantasy|" + sourceKey, delegate { ApplyFantasyOverrideNow(sourceRow, isFantasy); });
        }

        /// <summary>
        /// fantasyOverrides is updated before the metadata record is fetched, so it changes even
        /// when the record lookup returns null.
        /// </summary>
        private void ApplyFantasyOverrideNow(TrackLibraryRow sourceRow, bool isFantasy)
        {
            if (sourceRow == null) return;
            string sourceKey = TrackTypeOverrideKey(sourceRow);
            if (sourceKey.Length == 0) return;
            fantasyOverrides[sourceKey] = isFantasy;
            TrackMetadataRecord clicked = GetOrCreateTrackMetadata(sourceRow);
            if (clicked == null) return;
            clicked.FantasyManual = true;
            clicked.IsFantasy = isFantasy;
            List<TrackLibraryRow> relatedRows = TrackRowsSharingMetadataKey(sourceRow);
            // All rows sharing the key take the flag first, and then each row's metadata record is
            // rewritten.
            foreach (var row in relatedRows) row.IsFantasy = isFantasy;
            foreach (var row in relatedRows) UpdateTrackMetadataRecord(row);
            SaveTrackMetadataJson();
            SaveTrackManagerCache();
            MetadataChangedInPlace(sourceRow);
            if (customGrid.Columns.Contains("CustomTags")) customGrid.InvalidateColumn(customGrid.Columns["CustomTags"].Index);
            statusLabel.Text = sourceRow.Folder + (isFantasy ? " marked as Fantasy." : " Fantasy tag removed.");
        }

        private string TrackManagerCachePath
        {
            get { return PortableDataStore.CachePath("track_manager_cache.tsv"); }
        }

        /// <summary>
        /// Backslashes are doubled first, so the \t and \n escapes added afterwards stay
        /// unambiguous. Carriage returns are dropped. For example, a value holding a real tab is
        /// written as the two characters \t.
        /// </summary>
        private static string CacheEscape(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n");
        }

        /// <summary>
        /// Shows the progress bar either as a marquee for unknown length or as an empty continuous
        /// bar.
        /// </summary>
        private void BeginStatusProgress(string message, bool marquee)
        {
            statusLabel.Text = message;
            statusProgress.Visible = true;
            statusProgress.Style = marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            statusProgress.MarqueeAnimationSpeed = marquee ? 24 : 0;
            if (!marquee) statusProgress.Value = 0;
        }

        /// <summary>
        /// A negative percent switches the bar to marquee. Other values are clamped to 0–100, so
        /// 130 shows as 100 and a value of 0 stays 0.
        /// </summary>
        private void UpdateStatusProgress(string message, int percent)
        {
            statusLabel.Text = message;
            if (!statusProgress.Visible) statusProgress.Visible = true;
            if (percent >= 0)
            {
                statusProgress.Style = ProgressBarStyle.Continuous;
                statusProgress.MarqueeAnimationSpeed = 0;
                statusProgress.Value = Math.Max(0, Math.Min(100, percent));
            }
            else
            {
                statusProgress.Style = ProgressBarStyle.Marquee;
                statusProgress.MarqueeAnimationSpeed = 24;
            }
        }

        /// <summary>
        /// Shows the message and fills the bar to 100 before the delayed reset below hides it.
        /// </summary>
        private void EndStatusProgress(string message)
        {
            statusLabel.Text = message;
            statusProgress.MarqueeAnimationSpeed = 0;
            statusProgress.Style = ProgressBarStyle.Continuous;
            statusProgress.Value = 100;
            statusProgress.Visible = true;
            // The reset is posted through BeginInvoke and awaits a delay, so the full bar stays
            // visible for about 0.7 seconds and is then hidden, without blocking the UI thread. The
            // continuation runs on the UI thread, which keeps the writes legal.
            BeginInvoke(new Action(async delegate {
                await Task.Delay(700);
                statusProgress.Value = 0;
                statusProgress.Visible = false;
            }));
        }

        private string TrackRatingsPath
        {
            get { return PortableDataStore.PathFor("track_ratings.tsv"); }
        }

        /// <summary>
        /// Folder keys are trimmed and lowercased. The row overload uses the metadata key instead.
        /// </summary>
        private static string TrackRatingKey(string folder)
        {
            return (folder ?? "").Trim().ToLowerInvariant();
        }

        private static string TrackRatingKey(TrackLibraryRow row)
        {
            return TrackMetadataKey(row);
        }

        /// <summary>
        /// Rebuilds trackRatings from the file. It clears first, so a missing or unreadable file
        /// leaves no ratings.
        /// </summary>
        private void LoadTrackRatings()
        {
            trackRatings.Clear();
            try
            {
                if (!File.Exists(TrackRatingsPath)) return;
                foreach (string line in File.ReadAllLines(TrackRatingsPath, Encoding.UTF8))
                {
                    // Blank lines and "#" lines, including the version header, are skipped.
                    if (String.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    string[] pieces = line.Split('\t');
                    int rating;
                    // Ratings are clamped to 0–5, so 7 becomes 5 and -2 becomes 0. Keys are used
                    // exactly as written, and lines with a bad number are skipped.
                    if (pieces.Length >= 2 && Int32.TryParse(pieces[1], out rating))
                        trackRatings[pieces[0]] = Math.Max(0, Math.Min(5, rating));
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the version header, then key TAB rating lines sorted by key, with numbers in the
        /// invariant culture.
        /// </summary>
        private void SaveTrackRatings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TrackRatingsPath));
                var lines = new List<string> { "#NRSG_TRACK_RATINGS_V1" };
                foreach (var pair in trackRatings.OrderBy(pair => pair.Key))
                    lines.Add(pair.Key + "\t" + pair.Value.ToString(CultureInfo.InvariantCulture));
                File.WriteAllLines(TrackRatingsPath, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Reverses CacheEscape: \t becomes a tab, \n becomes a newline, and any other escaped
        /// character is kept as itself, so \\ becomes \. A trailing lone backslash is kept.
        /// Carriage returns removed on save do not come back.
        /// </summary>
        private static string CacheUnescape(string value)
        {
            if (value == null) return "";
            var output = new System.Text.StringBuilder();
            bool escaped = false;
            foreach (char c in value)
            {
                if (escaped)
                {
                    if (c == 't') output.Append('\t');
                    else if (c == 'n') output.Append('\n');
                    else output.Append(c);
                    escaped = false;
                }
                else if (c == '\\') escaped = true;
                else output.Append(c);
            }
            if (escaped) output.Append('\\');
            return output.ToString();
        }

        /// <summary>
        /// Writes the track manager cache: a version header, the library, active and deactivated
        /// folder lines, then one tab-separated line per track.
        /// </summary>
        private void SaveTrackManagerCache()
        {
            try
            {
                // Never persist while an identity or creator upgrade is still pending.
                if (trackManagerIdentityUpgradeRequired || trackManagerCreatorUpgradeRequired) return;
                Directory.CreateDirectory(Path.GetDirectoryName(TrackManagerCachePath));
                var lines = new List<string>();
                // The header names the format version. The 29 fields written below and their
                // positions make up that format.
                lines.Add("#NRSG_TRACK_CACHE_V16");
                lines.Add("#LIB\t" + CacheEscape(savedTrackLibraryFolder));
                lines.Add("#ACTIVE\t" + CacheEscape(savedActiveTracksFolder));
                lines.Add("#DEACTIVATED\t" + CacheEscape(savedDeactivatedTracksFolder));
                // Numbers use the invariant culture and booleans are written as 1 or 0, so the
                // file does not depend on regional settings.
                foreach (var r in trackManagerAllRows)
                    lines.Add(String.Join("\t", new[] {
                        r.Active ? "1" : "0", CacheEscape(r.Venue), CacheEscape(r.VenueName), CacheEscape(r.TrackVersion), CacheEscape(r.Differences), CacheEscape(r.Season), CacheEscape(r.Creator), CacheEscape(r.TrackType), CacheEscape(r.Folder), CacheEscape(r.Status), r.Rating.ToString(CultureInfo.InvariantCulture), CacheEscape(r.Notes), CacheEscape(r.LibraryPath), CacheEscape(r.ActivePath), CacheEscape(r.DeactivatedPath), CacheEscape(r.Surface), r.TrackLength.ToString(CultureInfo.InvariantCulture), r.IsFantasy ? "1" : "0", r.ChassisTypeCode.ToString(CultureInfo.InvariantCulture), CacheEscape(r.ChassisType), CacheEscape(r.SurfaceSource), r.SurfaceManual ? "1" : "0", CacheEscape(r.SourceSignature), CacheEscape(r.Location), r.IsPapyrusStock ? "1" : "0", CacheEscape(r.PapyrusStockId), CacheEscape(r.IdentitySignature), CacheEscape(r.CreatorSource), CacheEscape(r.CreatorConfidence)
                    }));
                File.WriteAllLines(TrackManagerCachePath, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Reads the cached rows on a worker thread. After the await, the UI state is replaced on
        /// the calling context, and the method reports whether the cache was used.
        /// </summary>
        private async Task<bool> LoadTrackManagerCacheAsync()
        {
            try
            {
                List<TrackLibraryRow> loaded = await Task.Run(delegate { return ReadTrackManagerCacheRows(false); });
                // Keep showing the previous browser state instead of replacing it with a blank one.
                if (loaded == null || loaded.Count == 0) return false;
                // The row list is replaced first, then the path index and render caches are
                // rebuilt, and only then are filters, view states and the browser refreshed.
                trackManagerAllRows.Clear();
                trackManagerAllRows.AddRange(loaded);
                RebuildTrackManagerPathIndex();
                InvalidateTrackManagerRenderCaches();
                trackManagerLoadedOnce = true;
                RefreshTrackManagerFilterChoices();
                ResetTrackManagerViewStates();
                trackManagerBrowserRendered = true;
                ShowVenueBrowser();
                // The status line reports how many cached track versions were loaded.
                statusLabel.Text = "Track Manager ready — " + loaded.Count.ToString() + " cached track versions. Use Refresh only when folders change.";
                return true;
            }
            catch { return false; }
        }
    }
}
