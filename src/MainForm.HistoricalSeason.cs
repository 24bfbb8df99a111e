/*
 * Builds, edits, saves and restores the season schedule on the main form, including a locked mode
 * that mirrors a real-world historical season. A historical load reads ordered events from
 * ScheduleDatabase and matches each venue against the scanned tracks with FindBestMatch. Each
 * event then becomes either a row built from the matched installed track or a blank missing row in
 * the bound customTracks list. Auto-fill swaps missing rows for the highest-scoring installed
 * substitute, and reset reruns the load from the remembered source series and year. Save and load
 * round-trip the list through a tab-separated text file. The mode flags, source series and year,
 * and customPaths are shared state these paths read or update before the grid is refreshed and
 * recolored.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;

using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Tracks found by the folder scan. Substitute scoring ranks every entry here, and state
        /// loading uses it to recover folder paths and stock or fantasy flags by folder name.
        /// </summary>
        private readonly List<TrackEntry> installedTracks;

        // Active season schedule and editable UI controls.
        private readonly BindingList<TrackEntry> customTracks;
        /// <summary>
        /// Shows customTracks; ShowMissingTrackSummary uses a position in customTracks directly as
        /// a row index here.
        /// </summary>
        private readonly DataGridView customGrid;
        private readonly TextBox customSeasonName;
        private readonly NumericUpDown customYear;
        private readonly NumericUpDown customRaceCount;
        private readonly ToolStripStatusLabel statusLabel;
        /// <summary>
        /// Folder paths of installed tracks used by the current schedule. It is cleared together
        /// with customTracks on each load, and a path is added whenever a row receives a non-blank
        /// FolderPath.
        /// </summary>
        private readonly HashSet<string> customPaths;

        // Real-world historical season mode. In this mode the race order,
        // venue, date, and race count are locked; only the track folder for
        // a historical venue can be changed to another installed version.
        private bool historicalSeasonMode;
        /// <summary>
        /// Becomes true once auto-fill places at least one substitute. It is saved and restored
        /// with the state file and reset to false by a fresh historical load.
        /// </summary>
        private bool historicalSeasonModified;
        /// <summary>
        /// Series key and year the historical lineup came from; ResetHistoricalSeason refuses to
        /// run unless the series is non-blank and the year is positive.
        /// </summary>
        private string historicalSourceSeries = "";
        private int historicalSourceYear;
        /// <summary>
        /// Raised while rows are written in bulk by the historical load and auto-fill, and lowered
        /// afterwards; the historical load also lowers it in its catch and finally blocks.
        /// </summary>
        private bool suppressHistoricalTrackWarning;

        /// <summary>
        /// Flags each non-null track as fantasy and prefixes its reason once, ignoring case. For
        /// example, "Short oval" becomes "Fantasy Track Pool - Short oval", and a null or blank
        /// reason becomes "Fantasy Track Pool". A reason that already starts with the prefix is
        /// left exactly as stored, so repeated calls add nothing. A null sequence is ignored.
        /// </summary>
        private void MarkFantasyScheduleReasons(IEnumerable<TrackEntry> tracks)
        {
            if (tracks == null) return;
            foreach (TrackEntry track in tracks)
            {
                if (track == null) continue;
                track.IsFantasy = true;
                string reason = (track.GenerationReason ?? "").Trim();
                if (!reason.StartsWith("Fantasy Track Pool", StringComparison.OrdinalIgnoreCase))
                    track.GenerationReason = reason.Length == 0 ? "Fantasy Track Pool" : "Fantasy Track Pool - " + reason;
            }
        }
        /// <summary>
        /// Replaces the schedule with one row per database event for the series and year, in race
        /// order, then locks the grid into historical mode. If the database has no events, only a
        /// message is shown and the current schedule is left unchanged.
        /// </summary>
        private void BuildExactHistoricalCustomSeason(string series, int year)
        {
            List<ScheduleEvent> historical = ScheduleDatabase.Get(series, year);
            if (historical.Count == 0)
            {
                MessageBox.Show(
                    "No exact historical schedule exists in the database for " + year.ToString() + " " + SeriesDisplayName(series) + ".",
                    "Historical schedule unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            BeginStatusProgress("Loading " + year.ToString() + " " + SeriesDisplayName(series) + " historical season...", false);
            this.UseWaitCursor = true;
            try
            {
                UpdateStatusProgress("Preparing historical schedule data...", 3);
                // Unlocks the grid and clears the mode flag before rebuilding; the mode is
                // switched back on only after all rows and settings are in place.
                SetHistoricalSeasonMode(false);
                historicalSourceSeries = series;
                historicalSourceYear = year;
                historicalSeasonModified = false;

                // Historical season loading is a bulk browser operation.
                // Suspend per-row notifications and pump the UI between races so the
                // window can repaint instead of appearing frozen while matching runs.
                customTracks.RaiseListChangedEvents = true;
                // The clear happens while notifications are on, so the grid sees the emptied list
                // before notifications are switched off for the bulk adds below.
                customTracks.Clear();
                customPaths.Clear();
                customTracks.RaiseListChangedEvents = false;
                suppressHistoricalTrackWarning = true;

                // Rows follow the events' Order values whatever order the database returns them
                // in.
                List<ScheduleEvent> orderedEvents = historical.OrderBy(r => r.Order).ToList();
                for (int i = 0; i < orderedEvents.Count; i++)
                {
                    ScheduleEvent race = orderedEvents[i];
                    // Maps the race loop onto 5 to 85 percent with integer division. With 36
                    // races, race 18 gives 5 + 18*80/36 = 45, and the last race gives 85.
                    int pct = 5 + (i + 1) * 80 / Math.Max(1, orderedEvents.Count);
                    UpdateStatusProgress("Matching historical race " + (i + 1).ToString() + " of " + orderedEvents.Count.ToString() + ": " + race.VenueName, pct);
                    Application.DoEvents();

                    TrackEntry matched;
                    int score;
                    string reason;
                    FindBestMatch(race, out matched, out score, out reason);

                    // A score of 84 or a null match makes the row missing; only matches scoring 85
                    // or more are used.
                    bool trusted = matched != null && score >= 85;
                    // A trusted row starts from CloneTrack of the match. The schedule's order,
                    // event name, laps, date and grid then overwrite it, so the historical event
                    // data always wins over the installed entry.
                    TrackEntry row = trusted ? CloneTrack(matched) : new TrackEntry();
                    row.Order = race.Order;
                    row.EventName = race.RaceName;
                    row.Laps = race.Laps;
                    row.RaceDate = race.Date;
                    row.StartingGrid = race.StartingGrid;
                    row.HistoricalVenueId = race.VenueId;
                    row.HistoricalVenueName = race.VenueName;
                    // Exact loads never mark substitutions; that flag is set only by auto-fill.
                    row.HistoricalMissing = !trusted;
                    row.HistoricalSubstitution = false;

                    if (trusted)
                    {
                        // TrackLength is not assigned in this branch, so a trusted row keeps
                        // whatever length the cloned entry carries.
                        row.TrackFolder = matched.TrackFolder;
                        row.TrackName = matched.TrackName;
                        row.Location = matched.Location;
                        row.FolderPath = matched.FolderPath;
                        row.TrackTypeHint = TrackTypeCodeText(GetEffectiveTrackType(matched));
                        row.SurfaceHint = matched.SurfaceHint;
                        row.IsPapyrusStock = matched.IsPapyrusStock;
                        row.PapyrusStockId = matched.PapyrusStockId;
                        row.IsFantasy = IsSeasonFantasyTrack(matched);
                        row.GenerationReason = "EXACT HISTORICAL EVENT - matched " + race.VenueName;
                        // Only rows with a real folder path are registered in customPaths.
                        if (!string.IsNullOrWhiteSpace(row.FolderPath))
                            customPaths.Add(row.FolderPath);
                    }
                    else
                    {
                        // A missing row gets an empty folder, so ShowMissingTrackSummary lists it.
                        // It also stores the schedule's length, type and surface, which auto-fill
                        // later reads back as the target for choosing a substitute.
                        row.TrackFolder = "";
                        row.TrackName = race.VenueName;
                        row.Location = "MISSING - download a version of " + race.VenueName;
                        row.TrackLength = race.TrackLength;
                        row.TrackTypeHint = TrackTypeCodeText(HistoricalTrackType(race));
                        row.SurfaceHint = race.Surface;
                        row.GenerationReason = "MISSING HISTORICAL TRACK - use Auto-fill Best Match or select a track manually";
                    }

                    // Notifications are off here, so the grid does not see these rows until
                    // ResetBindings below.
                    customTracks.Add(row);

                    // Keep the main window responsive while matching a full schedule.
                    // This lets Windows repaint/resize/close normally during the bulk load.
                    Application.DoEvents();
                }

                suppressHistoricalTrackWarning = false;
                UpdateStatusProgress("Applying historical season settings...", 88);
                // NumericUpDown throws when Value is outside Minimum..Maximum, so the year is
                // clamped. For example, with a Maximum of 2030, a year of 2035 would be stored as
                // 2030.
                customYear.Value = Math.Max(customYear.Minimum, Math.Min(customYear.Maximum, year));
                // Index for HistoricalSeriesName: "cup" is 0, "xfinity" is 1, "trucks" is 2, and
                // any other key is 3.
                int displaySeries = series == "cup" ? 0 : series == "xfinity" ? 1 : series == "trucks" ? 2 : 3;
                customSeasonName.Text = year.ToString() + " " + HistoricalSeriesName(year, displaySeries);
                customRaceCount.Value = Math.Min(customRaceCount.Maximum, Math.Max(customRaceCount.Minimum, historical.Count));

                // Turning the mode on disables year, race count and drag-drop, and makes every
                // column except the track folder read-only.
                SetHistoricalSeasonMode(true);
                Application.DoEvents();
                UpdateStatusProgress("Updating track choices...", 93);
                RefreshCustomTrackFolderChoices();
                UpdateStatusProgress("Coloring and displaying the historical schedule...", 97);
                // Notifications are switched back on before ResetBindings, so the grid receives
                // one full refresh of all added rows. Coloring, stats and scroll bars then work
                // from the displayed rows.
                customTracks.RaiseListChangedEvents = true;
                customTracks.ResetBindings();
                ColorCustomRows();
                UpdateCustomStats();
                UpdateCustomScrollBars();

                // Counts only rows flagged missing at load, which are the rows colored red.
                int missing = customTracks.Count(t => t.HistoricalMissing);
                EndStatusProgress(year.ToString() + " " + SeriesDisplayName(series) + ": " + historical.Count.ToString() + "-race historical lineup loaded. " + missing.ToString() + " missing track" + (missing == 1 ? "" : "s") + ".");
                // The wait cursor is cleared before the result dialog is shown.
                this.UseWaitCursor = false;

                if (missing > 0)
                {
                    MessageBox.Show(
                        "The exact historical lineup is loaded. " + missing.ToString() + " required track" + (missing == 1 ? " is" : "s are") + " missing and highlighted bright red.\r\n\r\nInstall those tracks, choose replacements manually, or use Auto-fill Best Match above the schedule list.",
                        "Historical tracks missing",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show(
                        "The exact historical schedule is loaded. Every venue was matched to an installed version of the correct track.",
                        "Historical season loaded",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // The user sees the exception message. The finally block below still restores
                // notifications, the warning flag and the cursor.
                suppressHistoricalTrackWarning = false;
                UpdateStatusProgress("Historical season load failed.", 0);
                MessageBox.Show(
                    "The historical season could not be loaded.\r\n\r\n" + ex.Message,
                    "Historical season load failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, so a failure while notifications were off cannot leave later
                // list edits hidden from the grid.
                customTracks.RaiseListChangedEvents = true;
                suppressHistoricalTrackWarning = false;
                this.UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Replaces every missing row of a historical season with the best-scoring installed track,
        /// after a Yes/No confirmation. Race order and event details are kept, but the season is
        /// marked modified.
        /// </summary>
        private void AutoFillHistoricalMissingTracks()
        {
            if (!historicalSeasonMode)
            {
                MessageBox.Show("Auto-fill Best Match is intended for missing tracks in a Historical Season.", "No historical season loaded", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var missing = customTracks.Where(t => t.HistoricalMissing).ToList();
            if (missing.Count == 0)
            {
                MessageBox.Show("There are no missing historical tracks to auto-fill.", "Nothing to auto-fill", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult confirm = MessageBox.Show(
                "Auto-fill Best Match will replace all " + missing.Count.ToString() + " missing historical track" + (missing.Count == 1 ? "" : "s") + " with tracks already in your folder.\r\n\r\nThe app will score installed tracks using track type, paved/dirt/road surface, track length, venue-name clues, and day/night hints. These are substitute venues, not exact historical matches.\r\n\r\nContinuing means this season will no longer be an exact Historical Season. Do you want to continue?",
                "Auto-fill missing historical tracks?",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;

            int filled = 0;
            suppressHistoricalTrackWarning = true;
            foreach (TrackEntry row in missing)
            {
                // Rebuilds the event from the row itself. RaceName feeds the night check, and the
                // length and surface are the schedule values a missing row kept at load.
                var race = new ScheduleEvent
                {
                    Order = row.Order,
                    RaceName = row.EventName,
                    VenueId = row.HistoricalVenueId,
                    VenueName = row.HistoricalVenueName,
                    TrackLength = row.TrackLength,
                    Surface = row.SurfaceHint
                };
                // A null result happens only when there are no installed tracks; in that case
                // every row is skipped and filled stays 0.
                TrackEntry replacement = FindClosestHistoricalSubstitute(race);
                if (replacement == null) continue;

                row.TrackFolder = replacement.TrackFolder;
                row.TrackName = replacement.TrackName;
                row.Location = replacement.Location;
                row.FolderPath = replacement.FolderPath;
                // From here on the row carries the substitute's length, not the historical one.
                row.TrackLength = replacement.TrackLength;
                row.TrackTypeHint = TrackTypeCodeText(GetEffectiveTrackType(replacement));
                row.SurfaceHint = replacement.SurfaceHint;
                row.HistoricalMissing = false;
                row.HistoricalSubstitution = true;
                row.GenerationReason = "AUTO-FILL SUBSTITUTE - scored by type, surface, length, venue clues, and lighting; historical parameters changed";
                if (!string.IsNullOrWhiteSpace(row.FolderPath)) customPaths.Add(row.FolderPath);
                filled++;
            }

            // Historical mode itself stays on, so the grid remains locked; only the modified flag
            // changes.
            if (filled > 0)
                historicalSeasonModified = true;

            suppressHistoricalTrackWarning = false;
            RefreshCustomTrackFolderChoices();
            // ResetBindings makes the grid reread every row after the in-place edits above.
            customTracks.ResetBindings();
            ColorCustomRows();
            UpdateCustomScrollBars();

            // Rows that got no substitute stay flagged missing and are reported here.
            int stillMissing = customTracks.Count(t => t.HistoricalMissing);
            statusLabel.Text = "Auto-filled " + filled.ToString() + " missing historical track" + (filled == 1 ? "" : "s") + ". Season is modified and no longer exact historical." + (stillMissing > 0 ? " " + stillMissing.ToString() + " remain unresolved." : "");
            MessageBox.Show(
                filled.ToString() + " missing track" + (filled == 1 ? " was" : "s were") + " auto-filled and highlighted orange.\r\n\r\nThis schedule keeps the historical race order and event details, but it is now a modified season rather than an exact Historical Season." + (stillMissing > 0 ? "\r\n\r\n" + stillMissing.ToString() + " track" + (stillMissing == 1 ? " remains" : "s remain") + " unresolved and highlighted red." : ""),
                "Best matches applied",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Discards every change by reloading the remembered series and year through
        /// BuildExactHistoricalCustomSeason. That reload also clears the modified flag and rebuilds
        /// customPaths. The status text set afterwards replaces the one written by the load.
        /// </summary>
        private void ResetHistoricalSeason()
        {
            if (!historicalSeasonMode || string.IsNullOrWhiteSpace(historicalSourceSeries) || historicalSourceYear <= 0)
            {
                MessageBox.Show("No historical source season is available to reset.", "Reset Historical Season", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult answer = MessageBox.Show(
                "Reset this schedule to the original " + historicalSourceYear.ToString() + " " + SeriesDisplayName(historicalSourceSeries) + " historical lineup?\r\n\r\nAll substitutions and manual track selections will be discarded. Missing historical tracks will return as blank red rows.",
                "Reset Historical Season?",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) return;
            BuildExactHistoricalCustomSeason(historicalSourceSeries, historicalSourceYear);
            statusLabel.Text = "Historical season reset to its original lineup.";
        }

        private void ShowMissingTrackSummary()
        {
            // A row counts as missing if it is flagged or has a blank folder, so custom seasons
            // with empty rows are listed too.
            var missing = customTracks.Where(t => t.HistoricalMissing || string.IsNullOrWhiteSpace(t.TrackFolder)).ToList();
            if (missing.Count == 0)
            {
                MessageBox.Show("There are no missing tracks in this season.", "Missing Tracks", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (Form dialog = new Form())
            {
                dialog.Text = "Missing Tracks (" + missing.Count.ToString() + ")";
                dialog.Icon = LoadAppIcon();
                dialog.ShowIcon = true;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(650, 470);
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                Label instructions = new Label
                {
                    Text = "Double-click a missing track to jump to that race in the main schedule.",
                    Dock = DockStyle.Top,
                    Height = 42,
                    Padding = new Padding(12, 12, 0, 0)
                };
                ListView list = new ListView
                {
                    Dock = DockStyle.Fill,
                    View = View.Details,
                    FullRowSelect = true,
                    GridLines = true
                };
                list.Columns.Add("Race", 55);
                list.Columns.Add("Historical Track", 245);
                list.Columns.Add("Event", 290);
                foreach (TrackEntry t in missing)
                {
                    var item = new ListViewItem(t.Order.ToString());
                    // Prefers the historical venue name and falls back to the row's track name.
                    item.SubItems.Add(string.IsNullOrWhiteSpace(t.HistoricalVenueName) ? t.TrackName : t.HistoricalVenueName);
                    item.SubItems.Add(t.EventName ?? "");
                    // The Tag holds the row object itself, so the double-click handler can find
                    // its position in customTracks with IndexOf.
                    item.Tag = t;
                    list.Items.Add(item);
                }
                // Closes the dialog, selects the matching grid row and puts the current cell on
                // the track folder column, ready for a manual choice.
                list.DoubleClick += delegate
                {
                    if (list.SelectedItems.Count == 0) return;
                    var selected = list.SelectedItems[0].Tag as TrackEntry;
                    int index = selected == null ? -1 : customTracks.IndexOf(selected);
                    if (index < 0) return;
                    dialog.Close();
                    customGrid.ClearSelection();
                    customGrid.Rows[index].Selected = true;
                    customGrid.CurrentCell = customGrid.Rows[index].Cells["CustomTrackFolder"];
                    // Any exception from scrolling is ignored, so selection and focus still
                    // happen.
                    try { customGrid.FirstDisplayedScrollingRowIndex = index; }
                    catch { }
                    customGrid.Focus();
                };
                // WinForms docks the last-added control first, so the Top label is placed before
                // the Fill list takes the remaining space. Adding them in the other order would
                // let the list extend under the label.
                dialog.Controls.Add(list);
                dialog.Controls.Add(instructions);
                dialog.ShowDialog(this);
            }
        }

        private void SaveSeasonState()
        {
            // An empty schedule is not saved.
            if (customTracks.Count == 0)
            {
                MessageBox.Show("Create or load a season first.", "Save Season State", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "NR2003 Season State (*.nrsb)|*.nrsb";
                // The suggested file name is the season name with characters that are invalid in
                // file names replaced.
                dialog.FileName = SafeFileName(customSeasonName.Text) + ".nrsb";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                var lines = new List<string>();
                // Line format: a version header, then TAB-separated KEY/value lines, then one RACE
                // line per row with 18 fields. SafeProject removes tabs and line breaks
                // that would shift the columns.
                lines.Add("NRSB2");
                lines.Add("NAME\t" + SafeProject(customSeasonName.Text));
                lines.Add("MODE\t" + (historicalSeasonMode ? "HISTORICAL" : "CUSTOM"));
                // bool.ToString writes "True" or "False", which bool.TryParse reads back on load.
                lines.Add("MODIFIED\t" + historicalSeasonModified.ToString());
                lines.Add("SOURCE_SERIES\t" + SafeProject(historicalSourceSeries));
                lines.Add("SOURCE_YEAR\t" + historicalSourceYear.ToString());
                lines.Add("DISPLAY_YEAR\t" + ((int)customYear.Value).ToString());
                foreach (TrackEntry t in customTracks)
                {
                    // Field positions, which LoadSeasonState reads by index: 1 order, 2 date, 3
                    // event, 4 folder, 5 name, 6 location, 7 laps, 8 grid, 9 length, 10 type, 11
                    // surface, 12 reason, 13 venue id, 14 venue name, 15 missing, 16 substitution,
                    // 17 chassis. The date and length use the invariant culture so the file parses
                    // the same way under any regional settings.
                    lines.Add(string.Join("\t", new string[] {
                        "RACE",
                        t.Order.ToString(),
                        t.RaceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        SafeProject(t.EventName), SafeProject(t.TrackFolder), SafeProject(t.TrackName),
                        SafeProject(t.Location),
                        t.Laps.ToString(), t.StartingGrid.ToString(), t.TrackLength.ToString(CultureInfo.InvariantCulture),
                        SafeProject(NormalizeTrackTypeHintCode(t.TrackTypeHint)), SafeProject(t.SurfaceHint),
                        SafeProject(t.GenerationReason), SafeProject(t.HistoricalVenueId), SafeProject(t.HistoricalVenueName),
                        t.HistoricalMissing.ToString(), t.HistoricalSubstitution.ToString(), SafeProject(t.ChassisTypeHint)
                    }));
                }
                // The UTF-8 byte order mark written here is stripped again by ReadAllLines, so the
                // header compares equal to "NRSB2" on load.
                System.IO.File.WriteAllLines(dialog.FileName, lines.ToArray(), Encoding.UTF8);
                statusLabel.Text = "Season state saved: " + Path.GetFileName(dialog.FileName);
            }
        }

        private void LoadSeasonState()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "NR2003 Season State (*.nrsb)|*.nrsb";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                string[] lines = System.IO.File.ReadAllLines(dialog.FileName, Encoding.UTF8);
                // A file with a wrong or missing header is rejected before the current schedule is
                // cleared.
                if (lines.Length == 0 || lines[0] != "NRSB2")
                {
                    MessageBox.Show("This is not a valid v1.1 season-state file.", "Load Season State", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                customTracks.Clear();
                customPaths.Clear();
                bool loadedHistorical = false;
                bool loadedModified = false;
                string loadedSourceSeries = "";
                int loadedSourceYear = 0;
                // Lines with an unknown key, or too few fields, are skipped. A repeated key
                // overwrites the earlier value.
                foreach (string line in lines.Skip(1))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length == 0) continue;
                    if (parts[0] == "NAME" && parts.Length > 1) customSeasonName.Text = parts[1];
                    else if (parts[0] == "MODE" && parts.Length > 1) loadedHistorical = parts[1] == "HISTORICAL";
                    else if (parts[0] == "MODIFIED" && parts.Length > 1) bool.TryParse(parts[1], out loadedModified);
                    else if (parts[0] == "SOURCE_SERIES" && parts.Length > 1) loadedSourceSeries = parts[1];
                    else if (parts[0] == "SOURCE_YEAR" && parts.Length > 1) int.TryParse(parts[1], out loadedSourceYear);
                    else if (parts[0] == "DISPLAY_YEAR" && parts.Length > 1)
                    {
                        int year;
                        if (int.TryParse(parts[1], out year)) customYear.Value = Math.Max(customYear.Minimum, Math.Min(customYear.Maximum, year));
                    }
                    else if (parts[0] == "RACE" && parts.Length >= 17)
                    {
                        int order, laps, grid;
                        double len;
                        DateTime date;
                        if (int.TryParse(parts[1], out order) && DateTime.TryParseExact(parts[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        {
                            int.TryParse(parts[7], out laps);
                            int.TryParse(parts[8], out grid);
                            double.TryParse(parts[9], NumberStyles.Float, CultureInfo.InvariantCulture, out len);
                            bool savedMissing;
                            bool.TryParse(parts[15], out savedMissing);
                            bool savedSubstitution;
                            bool.TryParse(parts[16], out savedSubstitution);

                            // The file stores no folder path, so the path and the stock and
                            // fantasy flags come from the current scan, matched by folder name
                            // ignoring case.
                            TrackEntry installed = installedTracks.FirstOrDefault(t =>
                                string.Equals(t.TrackFolder, parts[4], StringComparison.OrdinalIgnoreCase));

                            TrackEntry row = new TrackEntry
                            {
                                Order = order,
                                RaceDate = date,
                                EventName = parts[3],
                                TrackFolder = parts[4],
                                TrackName = parts[5],
                                Location = parts[6],
                                Laps = laps,
                                StartingGrid = grid,
                                TrackLength = len,
                                TrackTypeHint = NormalizeTrackTypeHintCode(parts[10]),
                                SurfaceHint = parts[11],
                                ChassisTypeHint = parts.Length > 17 ? parts[17] : "",
                                GenerationReason = parts[12],
                                HistoricalVenueId = parts[13],
                                HistoricalVenueName = parts[14],
                                HistoricalMissing = savedMissing,
                                HistoricalSubstitution = savedSubstitution,
                                FolderPath = installed == null ? "" : installed.FolderPath,
                                IsPapyrusStock = installed != null && installed.IsPapyrusStock,
                                PapyrusStockId = installed == null ? "" : installed.PapyrusStockId,
                                IsFantasy = installed != null && installed.IsFantasy
                            };
                            // A saved folder that is no longer installed makes the row missing
                            // only in a historical file and only if the row was not a
                            // substitution. A deleted substitute stays unflagged but gets a new
                            // reason. Rows with a blank folder skip this branch and keep their
                            // saved flag.
                            if (!string.IsNullOrWhiteSpace(row.TrackFolder) && installed == null)
                            {
                                row.HistoricalMissing = loadedHistorical && !row.HistoricalSubstitution;
                                row.GenerationReason = "Saved track folder is not present in the current scan";
                            }
                            customTracks.Add(row);
                            if (!string.IsNullOrWhiteSpace(row.FolderPath)) customPaths.Add(row.FolderPath);
                        }
                    }
                }
                // State fields are applied after all lines are read, so the order of KEY lines in
                // the file does not matter.
                historicalSourceSeries = loadedSourceSeries;
                historicalSourceYear = loadedSourceYear;
                historicalSeasonModified = loadedModified;
                // Set only when rows were read; an empty schedule leaves the previous value.
                if (customTracks.Count > 0) customRaceCount.Value = Math.Min(customRaceCount.Maximum, customTracks.Count);
                // The mode is applied after the rows are in place, so column locking matches the
                // saved MODE.
                SetHistoricalSeasonMode(loadedHistorical);
                RefreshCustomTrackFolderChoices();
                customTracks.ResetBindings();
                ColorCustomRows();
                UpdateCustomScrollBars();
                statusLabel.Text = "Season state loaded: " + Path.GetFileName(dialog.FileName);
            }
        }

        /// <summary>
        /// A blank name becomes "NR2003 Season", and each invalid file-name character becomes an
        /// underscore. For example, "2004 Cup: Final" becomes "2004 Cup_ Final".
        /// </summary>
        private static string SafeFileName(string value)
        {
            string clean = string.IsNullOrWhiteSpace(value) ? "NR2003 Season" : value;
            foreach (char c in Path.GetInvalidFileNameChars()) clean = clean.Replace(c, '_');
            return clean;
        }

        /// <summary>
        /// Scores every installed track and returns the highest score. Ties go to the smallest
        /// length gap, then to the natural-key name order ignoring case. It returns null only for a
        /// null event or an empty scan.
        /// </summary>
        private TrackEntry FindClosestHistoricalSubstitute(ScheduleEvent race)
        {
            if (race == null || installedTracks.Count == 0) return null;
            string wantedType = HistoricalTrackType(race);
            string wantedSurface = (race.Surface ?? "").ToLowerInvariant();
            // The venue id is used only when the venue name is null, not when it is empty.
            string wantedName = NormalizeVenueKey(race.VenueName ?? race.VenueId ?? "");

            var best = installedTracks.Select(t => new { Track = t, Score = SubstituteMatchScore(race, t, wantedType, wantedSurface, wantedName) })
                .OrderByDescending(x => x.Score)
                .ThenBy(x => TrackLengthDistance(race.TrackLength, x.Track.TrackLength))
                .ThenBy(x => NaturalKey(x.Track.TrackName), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            return best == null ? null : best.Track;
        }

        /// <summary>
        /// Type match adds 5000, otherwise subtracts 1800. Dirt wanted: +2500 for dirt, else -2500;
        /// a dirt track for a paved race loses 1800. Road wanted: +2500 or -2500; a road course for
        /// an oval loses 1500. Length gives 2200 minus 4000 times the relative gap, floored at
        /// -1200. An exact normalized name adds 4000, each name token of four or more letters found
        /// adds 120, and agreeing night hints add 100.
        /// </summary>
        private int SubstituteMatchScore(ScheduleEvent race, TrackEntry track, string wantedType, string wantedSurface, string wantedName)
        {
            int score = 0;
            string type = GetEffectiveTrackType(track);
            string surface = GetEffectiveTrackSurface(track);
            string haystack = (track.TrackName + " " + track.TrackFolder + " " + track.Location).ToLowerInvariant();

            if (type == wantedType) score += 5000;
            else score -= 1800;

            if (wantedSurface.Contains("dirt") || wantedSurface.Contains("clay"))
                score += String.Equals(surface, "Dirt", StringComparison.OrdinalIgnoreCase) ? 2500 : -2500;
            else if (String.Equals(surface, "Dirt", StringComparison.OrdinalIgnoreCase))
                score -= 1800;

            if (String.Equals(wantedType, "Road Course", StringComparison.OrdinalIgnoreCase))
                score += type == "Road Course" ? 2500 : -2500;
            else if (type == "Road Course")
                score -= 1500;

            if (race.TrackLength > 0 && track.TrackLength > 0)
            {
                // Example: a wanted length of 1.5 and a track of 1.366 give 0.134 / 1.5 = 0.0893,
                // so 2200 - 357 = 1843. A gap of 85 percent or more reaches the -1200 floor.
                double pct = Math.Abs(race.TrackLength - track.TrackLength) / race.TrackLength;
                score += Math.Max(-1200, 2200 - (int)(pct * 4000));
            }
            else
            {
                score -= 250;
            }

            if (!String.IsNullOrWhiteSpace(wantedName))
            {
                string normalizedInstalled = NormalizeVenueKey(track);
                if (normalizedInstalled == wantedName) score += 4000;
                foreach (string token in wantedName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (token.Length >= 4 && haystack.Contains(token)) score += 120;
                }
            }

            bool wantedNight = (race.RaceName + " " + race.VenueName).ToLowerInvariant().Contains("night");
            bool installedNight = haystack.Contains("night") || haystack.Contains("nite") || haystack.Contains("lights");
            if (wantedNight == installedNight) score += 100;

            return score;
        }

        /// <summary>
        /// Both lengths unknown gives 0, one unknown gives 1000, so tracks with known lengths sort
        /// ahead in tie-breaks. Otherwise the result is the absolute difference.
        /// </summary>
        private static double TrackLengthDistance(double expected, double installed)
        {
            if (expected <= 0 && installed <= 0) return 0;
            if (expected <= 0 || installed <= 0) return 1000;
            return Math.Abs(expected - installed);
        }

        /// <summary>
        /// Checks run in order: road surface or a road-like venue first, then superspeedway names,
        /// then length bands. Because under 1.0 is tested first, 0.99 is a Short Track while 1.02
        /// is a Mile Oval. Lengths over 1.05 and below 2.0 are Medium, 2.0 or more is Long, and an
        /// unknown length falls back to Medium Oval.
        /// </summary>
        private static string HistoricalTrackType(ScheduleEvent race)
        {
            string surface = (race.Surface ?? "").ToLowerInvariant();
            string venue = (race.VenueName ?? "").ToLowerInvariant();
            if (surface.Contains("road") || IsLikelyRoadCourse(venue)) return "Road Course";
            if (HasAny(venue, "daytona", "talladega", "superspeedway")) return "Superspeedway";
            if (race.TrackLength > 0 && race.TrackLength < 1.0) return "Short Track";
            if (race.TrackLength >= .95 && race.TrackLength <= 1.05) return "Mile Oval";
            if (race.TrackLength > 1.05 && race.TrackLength < 2.0) return "Medium Oval";
            if (race.TrackLength >= 2.0) return "Long Oval";
            return "Medium Oval";
        }

        /// <summary>
        /// Dirt or clay anywhere in the surface text gives "Dirt"; anything else, including a null
        /// event, gives "Paved".
        /// </summary>
        private static string HistoricalSurface(ScheduleEvent race)
        {
            string surface = (race == null ? "" : race.Surface ?? "").ToLowerInvariant();
            return surface.Contains("dirt") || surface.Contains("clay") ? "Dirt" : "Paved";
        }

        /// <summary>
        /// Any key other than "trucks" or "xfinity" gets the Cup name.
        /// </summary>
        private static string SeriesDisplayName(string series)
        {
            if (series == "trucks") return "NASCAR Craftsman Truck Series";
            if (series == "xfinity") return "NASCAR Busch / Xfinity Series";
            return "NASCAR Cup Series";
        }

        /// <summary>
        /// Compares the track's normalized key first with the venue name, then with each alias
        /// VenueAliases returns for the id. A null track never matches.
        /// </summary>
        private static bool IsSameHistoricalVenue(string venueId, string venueName, TrackEntry track)
        {
            if (track == null) return false;
            string normalized = NormalizeVenueKey(track);
            if (!string.IsNullOrWhiteSpace(venueName) && string.Equals(normalized, NormalizeVenueKey(venueName), StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string alias in VenueAliases.Get(venueId))
                if (string.Equals(normalized, NormalizeVenueKey(alias), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Uses the same 85-point threshold as the historical load and returns an empty string when
        /// no installed track clears it.
        /// </summary>
        private string FindHistoricalInstalledFolder(string venueId, string venueName)
        {
            ScheduleEvent race = new ScheduleEvent { VenueId = venueId, VenueName = venueName };
            TrackEntry match;
            int score;
            string reason;
            FindBestMatch(race, out match, out score, out reason);
            return match != null && score >= 85 ? match.TrackFolder : "";
        }

        /// <summary>
        /// When enabled, every column except CustomTrackFolder becomes read-only. When disabled,
        /// the first loop clears every read-only flag and the second loop re-locks everything
        /// except track folder, event name, laps, grid and date. Year, race count and drag-drop are
        /// enabled only outside the mode.
        /// </summary>
        private void SetHistoricalSeasonMode(bool enabled)
        {
            historicalSeasonMode = enabled;
            customYear.Enabled = !enabled;
            customRaceCount.Enabled = !enabled;
            customGrid.AllowDrop = !enabled;
            foreach (DataGridViewColumn column in customGrid.Columns)
            {
                // Only the Track Folder column may remain editable in a locked historical season.
                column.ReadOnly = enabled && column.Name != "CustomTrackFolder";
            }
            if (!enabled)
            {
                foreach (DataGridViewColumn column in customGrid.Columns)
                    column.ReadOnly = column.Name != "CustomTrackFolder" && column.DataPropertyName != "EventName" && column.DataPropertyName != "Laps" && column.DataPropertyName != "StartingGrid" && column.DataPropertyName != "RaceDate";
            }
        }

        /// <summary>
        /// Returns true outside historical mode. Inside it, a false result comes with the
        /// explanation already shown to the user.
        /// </summary>
        private bool AllowHistoricalStructureChange()
        {
            if (!historicalSeasonMode) return true;
            MessageBox.Show("This is a locked Historical Season. Race order, dates, names, laps, and race count must remain exactly as they occurred.\r\n\r\nYou may change the Track Folder to any installed version of the same real venue. Replacing it with a different venue will trigger a warning.", "Historical season is locked", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }
}
