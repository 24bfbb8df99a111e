/*
 * Turns a season schedule into a list of races paired with installed tracks, shows it in a grid,
 * and lets the user correct and check the pairings. A schedule comes either from a cached CSV
 * (ParseScheduleCsv) or from ScheduleDatabase. LoadHistoricalSchedule then scores every compatible
 * entry of installedTracks against each race (FindBestMatch, ScoreTrack) and fills historicalRows.
 * Coloring, statistics and the search filter run after that. The picker dialog and
 * ApplyHistoricalTrackReplacement rescore one row by hand, and ValidateHistorical checks the
 * finished list. Tracks must be scanned and a year chosen in yearCombo first, since most entry
 * points stop or fail without them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Reads schedule CSV lines into races sorted by Order. The first non-blank row is the
        /// header, and columns are found case-insensitively under several alternative names. Rows
        /// without a venue are skipped. Missing order, date, laps and name fall back to a running
        /// counter, a weekly date, 100 laps and the venue name. A year must be selected in
        /// yearCombo, because its text is parsed for the date fallback.
        /// </summary>
        private List<ScheduleEvent> ParseScheduleCsv(string[] lines)
        {
            // Fewer than two lines means there is no header plus data row, so this throws before
            // any parsing.
            if (lines.Length < 2) throw new InvalidOperationException("The CSV does not contain any races.");

            // ParseCsvLine always returns at least one field, so r[0] exists. A line whose only
            // field is blank is treated as empty and dropped.
            List<string[]> rows = lines
                .Select(ParseCsvLine)
                .Where(r => r.Length > 1 || r[0].Trim().Length > 0)
                .ToList();
            if (rows.Count == 0) throw new InvalidOperationException("The CSV does not contain any races.");

            // If two header cells share a name, the later column wins because the index is
            // overwritten.
            Dictionary<string, int> header = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rows[0].Length; i++)
                header[rows[0][i].Trim()] = i;

            // Tries each alternative column name in order and returns the first one present in the
            // header and within this row's length. A short row therefore yields "" instead of an
            // index error. When both Venue and Site exist, Venue is used because it is listed
            // first.
            Func<string[], string[], string> get = delegate(string[] r, string[] names)
            {
                foreach (string name in names)
                {
                    int idx;
                    if (header.TryGetValue(name, out idx) && idx < r.Length)
                        return r[idx].Trim();
                }

                return "";
            };

            int year = int.Parse(yearCombo.SelectedItem.ToString(), CultureInfo.InvariantCulture);
            List<ScheduleEvent> parsed = new List<ScheduleEvent>();
            int fallbackOrder = 0;

            foreach (string[] r in rows.Skip(1))
            {
                // A row with no venue is ignored entirely and does not advance the fallback order
                // counter.
                string venue = get(r, new string[] { "Venue", "Site", "Track" });
                if (string.IsNullOrWhiteSpace(venue))
                    continue;

                // The counter advances per kept row, and an explicit positive order resets it. For
                // example, orders 1, blank, 5, blank become 1, 2, 5, 6. Explicit repeats are kept
                // as duplicates.
                fallbackOrder++;
                int order;
                if (int.TryParse(get(r, new string[] { "Order", "#", "Race" }), out order) && order > 0) fallbackOrder = order;
                order = fallbackOrder;

                DateTime date;
                // TryParse uses the current culture, so dates written by SaveScheduleCache in
                // yyyy-MM-dd form read back reliably.
                if (!DateTime.TryParse(get(r, new string[] { "Date", "Race Date" }), out date))
                {
                    // Keep a stable weekly fallback if the date is missing or unreadable.
                    date = new DateTime(year, 2, 1).AddDays((order - 1) * 7);
                }

                int laps;
                // Laps default to 100 when the value is missing, unreadable, zero or negative.
                if (!int.TryParse(get(r, new string[] { "Laps", "NumberOfLaps" }), out laps) || laps <= 0) laps = 100;

                // "Race" is also accepted as an order column, so its numeric value can appear here
                // as a name.
                string raceName = get(r, new string[] { "Race Name", "Name", "Event", "Race" });
                // A name that is just the order number, such as "7" on race 7, is replaced by the
                // venue text.
                if (string.IsNullOrWhiteSpace(raceName) || raceName == order.ToString()) raceName = venue;

                // StartingGrid is not read from the file. It is derived from the venue name: 2 for
                // a likely road course, otherwise 1.
                parsed.Add(new ScheduleEvent { Order = order, Date = date, RaceName = raceName, VenueId = MakeSimpleVenueId(venue), VenueName = venue, Laps = laps, StartingGrid = IsLikelyRoadCourse(venue) ? 2 : 1 });
            }

            // Reached when every data row lacked a venue.
            if (parsed.Count == 0) throw new InvalidOperationException("No races could be read. Use columns such as Date, Venue (or Site/Track), Race Name, and Laps.");
            // OrderBy is stable, so races sharing an order keep their file order.
            return parsed.OrderBy(x => x.Order).ToList();
        }

        /// <summary>
        /// Splits one CSV line on commas outside double quotes. The quote characters are dropped
        /// and fields are not trimmed. A doubled quote inside a quoted section becomes one literal
        /// quote. For example, a,"b,""c""",d gives a | b,"c" | d. Fields cannot span lines.
        /// </summary>
        private static string[] ParseCsvLine(string line)
        {
            List<string> values = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quote = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Any quote toggles quoted mode, even one in the middle of an unquoted field.
                if (c == '"')
                {
                    // Inside quotes, two quote characters in a row are an escaped quote. Skipping
                    // the second one keeps it from closing the section.
                    if (quote && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        quote = !quote;
                    }
                }
                else if (c == ',' && !quote)
                {
                    values.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            // The last field is added after the loop, so an empty line gives one empty field and a
            // trailing comma gives an empty final field.
            values.Add(current.ToString());
            return values.ToArray();
        }

        /// <summary>
        /// Replaces the grid contents with one row per race. Each row carries its best compatible
        /// track, or none. Status is "Matched" at a score of 85 or more, "Review" below that, and
        /// "Missing" when FindBestMatch rejected every track. The refresh calls then recolor,
        /// recount and refilter the new rows.
        /// </summary>
        private void LoadHistoricalSchedule(List<ScheduleEvent> schedule, string sourceLabel)
        {
            if (installedTracks.Count == 0)
            {
                // Returns before the clear, so rows already loaded stay in place when no tracks
                // are scanned.
                MessageBox.Show("Scan your tracks folder first."); return;
            }
            historicalRows.Clear();

            foreach (ScheduleEvent ev in schedule)
            {
                TrackEntry best; int score; string reason;
                // best comes back null when no compatible track reached the acceptance threshold.
                // The null checks below map that to an empty folder, score 0 and status Missing.
                FindBestMatch(ev, out best, out score, out reason);

                historicalRows.Add(new HistoricalRow
                {
                    Order = ev.Order,
                    Date = ev.Date,
                    RaceName = ev.RaceName,
                    Venue = ev.VenueName,
                    Laps = ev.Laps,
                    MatchedFolder = best == null ? "" : best.TrackFolder,
                    MatchScore = best == null ? 0 : score,
                    MatchReason = best == null ? "No confident venue match" : reason,
                    MatchStatus = best == null ? "Missing" : score >= 85 ? "Matched" : "Review",
                    Surface = best == null ? "Unknown" : GetEffectiveTrackSurface(best),
                    Source = ev
                });
            }

            // Coloring runs before the filter so that rows start with current styles.
            // ColorHistoricalRows also updates the statistics itself.
            RefreshHistoricalMatchChoices();
            ColorHistoricalRows();
            UpdateHistoricalStats();
            ApplyHistoricalFilter();
            statusLabel.Text = sourceLabel + ": " + schedule.Count.ToString() + " races loaded.";
        }

        /// <summary>
        /// Builds one cache file per series slug and season year, and creates the folder as a side
        /// effect of asking for the path.
        /// </summary>
        private string ScheduleCachePath()
        {
            string dir = PortableDataStore.CachePath("Schedules", SelectedSeriesSlug());
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, yearCombo.SelectedItem?.ToString() + ".csv");
        }

        /// <summary>
        /// Writes the races with a header that ParseScheduleCsv recognizes, so the cache reads back
        /// through the same parser. Dates are written as yyyy-MM-dd. StartingGrid is not stored and
        /// is derived again from the venue on reading.
        /// </summary>
        private void SaveScheduleCache(List<ScheduleEvent> schedule)
        {
            List<string> rows = new List<string>();
            rows.Add("Order,Date,Race Name,Venue,Laps");
            foreach (ScheduleEvent ev in schedule)
                rows.Add(ev.Order + "," + ev.Date.ToString("yyyy-MM-dd") + "," + Csv(ev.RaceName) + "," + Csv(ev.VenueName) + "," + ev.Laps);
            File.WriteAllLines(ScheduleCachePath(), rows.ToArray(), Encoding.UTF8);
        }

        /// <summary>
        /// Returns false when the file is absent or when parsing throws for any reason. Any
        /// exception, including one for a file with no readable races, is swallowed, and schedule
        /// is then left null or discarded.
        /// </summary>
        private bool TryLoadCachedSchedule(out List<ScheduleEvent> schedule)
        {
            schedule = null;
            string path = ScheduleCachePath();
            if (!File.Exists(path)) return false;
            try
            {
                schedule = ParseScheduleCsv(File.ReadAllLines(path));
                return schedule.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the cache for the current series and year into the grid, or tells the user that
        /// none exists.
        /// </summary>
        private void LoadCachedScheduleFromButton()
        {
            List<ScheduleEvent> schedule;
            if (TryLoadCachedSchedule(out schedule))
            {
                LoadHistoricalSchedule(schedule, "Local schedule cache");
            }
            else
            {
                MessageBox.Show("No cached schedule was found for the selected series and year.", "Schedule not cached", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The resolved id is the key used both for VenueAliases.Get in ScoreTrack and for the
        /// preferredTracks lookup.
        /// </summary>
        private static string MakeSimpleVenueId(string venue)
        {
            return VenueAliases.ResolveId(venue);
        }

        /// <summary>
        /// Guesses a road course from the lowercased venue name by substring tests. Any name
        /// containing one of these fragments counts, even inside a longer word, so "Broadway"
        /// matches through "road". A null venue counts as an empty name and returns false.
        /// </summary>
        private static bool IsLikelyRoadCourse(string venue)
        {
            string v = (venue ?? "").ToLowerInvariant();
            return v.Contains("road") || v.Contains("glen") || v.Contains("sonoma") || v.Contains("riverside") || v.Contains("circuit") || v.Contains("street") || v.Contains("portland") || v.Contains("laguna") || v.Contains("sears point") || v.Contains("infineon") || v.Contains("roval");
        }

        /// <summary>
        /// Loads the selected series and year from the built-in ScheduleDatabase into the grid. An
        /// empty result or any exception is shown in a message box, and the current rows stay as
        /// they are.
        /// </summary>
        private void BuildHistoricalSchedule()
        {
            if (installedTracks.Count == 0)
            {
                MessageBox.Show("Scan your tracks folder first.", "No tracks scanned", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Without a selected year there is nothing to query, so the method returns silently.
            if (yearCombo.SelectedItem == null) return;
            int year = int.Parse(yearCombo.SelectedItem.ToString(), CultureInfo.InvariantCulture);

            try
            {
                List<ScheduleEvent> schedule = ScheduleDatabase.Get(SelectedSeriesSlug(), year);
                if (schedule.Count == 0)
                    throw new InvalidOperationException("No races were found for this series and season.");

                LoadHistoricalSchedule(schedule, "Built-in nascaR.data schedule database (weekly dates generated)");
            }
            catch (Exception ex)
            {
                MessageBox.Show("The built-in schedule database could not load this season.\r\n\r\n" + ex.Message, "Schedule unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        private void RefreshHistoricalMatchChoices()
        {
        }

        /// <summary>
        /// Scans every installed track that passes the surface and layout filter and keeps the
        /// highest ScoreTrack result. The comparison is strict, so on a tie the track met first in
        /// installedTracks wins. A best score under 35 rejects the match. For example, one matching
        /// word (22) plus a track one year off (12) totals 34 and is rejected. Two matching words
        /// (44) are accepted but show as Review.
        /// </summary>
        private void FindBestMatch(ScheduleEvent ev, out TrackEntry best, out int bestScore, out string reason)
        {
            best = null; bestScore = int.MinValue; reason = "";
            foreach (TrackEntry t in installedTracks)
            {
                if (!IsHistoricalSurfaceCompatible(ev, t)) continue;
                string r;
                int s = ScoreTrack(ev, t, out r);
                if (s > bestScore)
                {
                    bestScore = s; best = t; reason = r;
                }
            }
            // When no track was compatible, bestScore is still int.MinValue, so this branch also
            // clears the result.
            if (bestScore < 35)
            {
                best = null;
                reason = "No confident venue match";
            }
        }

        /// <summary>
        /// Applies four rules before any scoring. A dirt race accepts only dirt tracks, and a paved
        /// race never takes a dirt track. A road-course race accepts only road courses, and any
        /// other race never takes a road course. A null race or track is never compatible.
        /// </summary>
        private bool IsHistoricalSurfaceCompatible(ScheduleEvent ev, TrackEntry track)
        {
            if (ev == null || track == null) return false;
            string raceSurface = HistoricalSurface(ev);
            string trackSurface = GetEffectiveTrackSurface(track);
            if (string.Equals(raceSurface, "Dirt", StringComparison.OrdinalIgnoreCase))
                return string.Equals(trackSurface, "Dirt", StringComparison.OrdinalIgnoreCase);

            // Do not let a pavement race latch onto a dirt layout just because
            // the venue name is similar.
            if (string.Equals(trackSurface, "Dirt", StringComparison.OrdinalIgnoreCase)) return false;

            string raceType = HistoricalTrackType(ev);
            string trackType = GetEffectiveTrackType(track);
            if (string.Equals(raceType, "Road Course", StringComparison.OrdinalIgnoreCase))
                return string.Equals(trackType, "Road Course", StringComparison.OrdinalIgnoreCase);

            // Do not let a venue like Daytona hijack Watkins Glen, Indianapolis,
            // or Phoenix when shared keywords such as speedway/raceway line up.
            if (string.Equals(trackType, "Road Course", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Scores how well one track fits one race. The venue part takes the highest of these, not
        /// their sum: 110 for an equal canonical venue key, 100 for an exact alias, 85 for an alias
        /// contained in the track text, or 22 per alias word found. Year, favorite and lap bonuses
        /// are then added. For example, a contained alias (85), the exact year (32) and laps within
        /// five (3) give 120. The reason text lists each contributing part once.
        /// </summary>
        private int ScoreTrack(ScheduleEvent ev, TrackEntry t, out string reason)
        {
            // The searched text joins the folder, track name and location, so an alias can match
            // any of them.
            string hay = Normalize(t.TrackFolder + " " + t.TrackName + " " + t.Location);
            string[] aliases = VenueAliases.Get(ev.VenueId);
            int score = 0;
            List<string> parts = new List<string>();

            // The event key combines every alias with the venue name, so it matches only a track
            // whose own venue key normalizes to the same text.
            string eventVenueKey = NormalizeVenueKey(string.Join(" ", aliases) + " " + ev.VenueName);
            string trackVenueKey = NormalizeVenueKey(t);
            if (!string.IsNullOrWhiteSpace(eventVenueKey)
                && string.Equals(eventVenueKey, trackVenueKey, StringComparison.OrdinalIgnoreCase))
            {
                score = 110;
                parts.Add("canonical venue");
            }

            foreach (string alias in aliases)
            {
                string a = Normalize(alias);
                if (hay == a) { score = Math.Max(score, 100); parts.Add("exact venue"); continue; }
                if (hay.Contains(a)) { score = Math.Max(score, 85); parts.Add("venue name"); continue; }

                // Counts alias words of three or more characters that occur anywhere in the track
                // text. Each hit is worth 22, so three hits (66) still stay under the 85 of a
                // contained alias.
                int wordScore = a.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Count(w => w.Length > 2 && hay.Contains(w));
                // "partial venue" is listed even when a higher venue score from earlier already
                // stands.
                if (wordScore > 0) parts.Add("partial venue");
                score = Math.Max(score, wordScore * 22);
            }

            // For races that used the weekly date fallback, this is the selected season year.
            int fullYear = ev.Date.Year;
            int shortYear = fullYear % 100;
            // Only the folder and track name are searched for a year; the location is not.
            string yearText = t.TrackFolder + " " + t.TrackName;
            if (ContainsTrackYear(yearText, fullYear, shortYear))
            {
                score += 32; parts.Add("exact year");
            }
            else
            {
                int nearestYear;
                // Tracks 4 to 9 years away get no adjustment, and 10 or more years away lose 3
                // points.
                if (TryFindNearestTrackYear(yearText, fullYear, out nearestYear))
                {
                    int distance = Math.Abs(nearestYear - fullYear);
                    if (distance == 1) { score += 12; parts.Add("1 year away"); }
                    else if (distance <= 3) { score += 5; parts.Add("nearby year"); }
                    else if (distance >= 10) score -= 3;
                }
            }

            string preferred;
            // A remembered favorite for this venue id adds 60, which lifts a bare partial match of
            // 44 to 104 and past the Matched threshold.
            if (preferredTracks.TryGetValue(ev.VenueId, out preferred) && string.Equals(preferred, t.TrackFolder, StringComparison.OrdinalIgnoreCase))
            {
                score += 60; parts.Add("remembered favorite");
            }

            // A race lap count within five of the track's lap value adds a small bonus of 3.
            if (Math.Abs(t.Laps - ev.Laps) <= 5) { score += 3; parts.Add("similar laps"); }

            reason = string.Join(", ", parts.Distinct().ToArray());
            // A track that scored only from nothing at all still needs a non-empty reason to
            // display.
            if (reason.Length == 0) reason = "weak text match";
            return score;
        }

        /// <summary>
        /// Restyles every bound row from its HistoricalRow. A row without a folder is pink and is
        /// forced to Missing and Unknown surface. A dirt track gets the dirt row color with white
        /// text, and any other match is white. A Review match that is not dirt also highlights its
        /// matched-track cell. The method ends by refreshing the grid and the statistics.
        /// </summary>
        private void ColorHistoricalRows()
        {
            foreach (DataGridViewRow row in historicalGrid.Rows)
            {
                HistoricalRow item = row.DataBoundItem as HistoricalRow;
                if (item == null) continue;

                row.DefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
                row.DefaultCellStyle.SelectionForeColor = Color.White;
                // Clear stale cell-level colors so theme refreshes recolor every row.
                foreach (DataGridViewCell ownedCell in row.Cells)
                {
                    ownedCell.Style.BackColor = Color.Empty;
                    ownedCell.Style.ForeColor = Color.Empty;
                }

                bool isDirt = string.Equals(NormalizeTrackSurface(item.Surface), "Dirt", StringComparison.OrdinalIgnoreCase);
                if (string.IsNullOrWhiteSpace(item.MatchedFolder))
                {
                    // A race without a physical track is always missing. Do not
                    // report it as another unrelated issue type.
                    item.MatchStatus = "Missing";
                    // This writes into the bound item, so the statistics and filter see the
                    // corrected status and surface.
                    item.Surface = "Unknown";
                    row.DefaultCellStyle.BackColor = Color.MistyRose;
                    row.DefaultCellStyle.ForeColor = SystemColors.ControlText;
                }
                else
                {
                    // Row identity must remain visible even when this row is selected.
                    row.DefaultCellStyle.BackColor = isDirt ? SeasonDirtRowColor : Color.White;
                    row.DefaultCellStyle.ForeColor = isDirt ? Color.White : SystemColors.ControlText;

                    // Only uncertain race-to-track matches get a stronger inspection
                    // color. A selected dirt track remains obvious by its row color.
                    if (item.MatchStatus == "Review" && !isDirt
                        && historicalGrid.Columns.Contains("HistoricalMatchedTrack"))
                    {
                        DataGridViewCell cell = row.Cells["HistoricalMatchedTrack"];
                        cell.Style.BackColor = Color.LightGoldenrodYellow;
                        cell.Style.ForeColor = SystemColors.ControlText;
                    }
                }
            }
            historicalGrid.Refresh();
            UpdateHistoricalStats();
        }

        /// <summary>
        /// Header clicks arrive with index -1 and are ignored, as are clicks in every column except
        /// the change-track one.
        /// </summary>
        private void HistoricalGridCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (historicalGrid.Columns[e.ColumnIndex].Name != "HistoricalChangeTrack") return;
            ShowHistoricalTrackSelector(e.RowIndex);
        }

        /// <summary>
        /// Shows a modal picker of installed track folders for one race. The folder names are
        /// de-duplicated and sorted case-insensitively, and a search box filters them. OK applies
        /// the selected folder, "Mark Missing" applies an empty folder, and Cancel or closing the
        /// window changes nothing.
        /// </summary>
        private void ShowHistoricalTrackSelector(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= historicalGrid.Rows.Count) return;
            HistoricalRow item = historicalGrid.Rows[rowIndex].DataBoundItem as HistoricalRow;
            if (item == null) return;

            string[] allFolders = installedTracks
                .Select(t => t.TrackFolder)
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            using (Form picker = new Form())
            using (TextBox search = new TextBox())
            using (ListBox choices = new ListBox())
            using (Button useTrack = new Button())
            using (Button markMissing = new Button())
            using (Button cancel = new Button())
            {
                picker.Text = "Choose replacement track";
                picker.Icon = LoadAppIcon();
                picker.ShowIcon = true;
                picker.StartPosition = FormStartPosition.CenterParent;
                picker.FormBorderStyle = FormBorderStyle.FixedDialog;
                picker.MinimizeBox = false;
                picker.MaximizeBox = false;
                picker.ShowInTaskbar = false;
                picker.ClientSize = new Size(620, 460);
                picker.Font = Font;

                Label heading = new Label();
                heading.AutoSize = false;
                heading.Location = new Point(14, 12);
                heading.Size = new Size(592, 38);
                heading.Text = "Replacement for " + item.Venue + "\r\nType part of a folder name, then select the track.";

                search.Location = new Point(14, 58);
                search.Size = new Size(592, 27);

                choices.Location = new Point(14, 94);
                choices.Size = new Size(592, 310);
                choices.IntegralHeight = false;

                useTrack.Text = "Use Selected Track";
                useTrack.Location = new Point(300, 418);
                useTrack.Size = new Size(145, 30);
                useTrack.DialogResult = DialogResult.OK;

                markMissing.Text = "Mark Missing";
                markMissing.Location = new Point(174, 418);
                markMissing.Size = new Size(112, 30);
                markMissing.DialogResult = DialogResult.No;

                cancel.Text = "Cancel";
                cancel.Location = new Point(459, 418);
                cancel.Size = new Size(147, 30);
                cancel.DialogResult = DialogResult.Cancel;

                // Rebuilds the list for the search text, shown at most 500 entries. It keeps the
                // user's current selection if that entry is still listed, otherwise the row's
                // matched folder, otherwise the first entry. The Use button is disabled whenever
                // nothing ends up selected, such as when the filter matches nothing.
                Action<string> fillChoices = delegate(string text)
                {
                    string selected = choices.SelectedItem == null ? "" : choices.SelectedItem.ToString();
                    string[] filtered = allFolders
                        .Where(folder => TrackSearchMatches(folder, text ?? ""))
                        .Take(500)
                        .ToArray();
                    choices.BeginUpdate();
                    try
                    {
                        choices.Items.Clear();
                        choices.Items.AddRange(filtered);
                        string preferred = string.IsNullOrWhiteSpace(selected) ? item.MatchedFolder : selected;
                        if (!string.IsNullOrWhiteSpace(preferred))
                        {
                            int selectedIndex = Array.FindIndex(filtered, folder => string.Equals(folder, preferred, StringComparison.OrdinalIgnoreCase));
                            if (selectedIndex >= 0) choices.SelectedIndex = selectedIndex;
                        }
                        if (choices.SelectedIndex < 0 && choices.Items.Count > 0) choices.SelectedIndex = 0;
                    }
                    finally
                    {
                        choices.EndUpdate();
                    }
                    useTrack.Enabled = choices.SelectedItem != null;
                };

                search.TextChanged += delegate { fillChoices(search.Text); };
                choices.SelectedIndexChanged += delegate { useTrack.Enabled = choices.SelectedItem != null; };
                // A double-click on an entry acts like the Use button; a double-click on empty
                // space does nothing.
                choices.DoubleClick += delegate
                {
                    if (choices.SelectedItem != null)
                    {
                        picker.DialogResult = DialogResult.OK;
                        picker.Close();
                    }
                };
                picker.AcceptButton = useTrack;
                picker.CancelButton = cancel;

                picker.Controls.Add(heading);
                picker.Controls.Add(search);
                picker.Controls.Add(choices);
                picker.Controls.Add(useTrack);
                picker.Controls.Add(markMissing);
                picker.Controls.Add(cancel);
                ApplyDarkTheme(picker);

                // The list is filled before the dialog opens, so the row's current track starts
                // out selected.
                fillChoices("");
                search.Focus();

                DialogResult result = picker.ShowDialog(this);
                if (result == DialogResult.Cancel) return;

                // Both "Mark Missing" and OK without a selection result in an empty folder, which
                // the next step records as Missing.
                string selectedFolder = result == DialogResult.No || choices.SelectedItem == null
                    ? ""
                    : choices.SelectedItem.ToString();

                ApplyHistoricalTrackReplacement(rowIndex, item, selectedFolder);
            }
        }

        /// <summary>
        /// Applies a hand-picked folder to one row. A folder not found among installedTracks,
        /// including an empty one, marks the row Missing. Otherwise the row is rescored with
        /// ScoreTrack against its original race, so a manual pick under 85 still shows Review. The
        /// surface and layout filter is not applied to manual picks.
        /// </summary>
        private void ApplyHistoricalTrackReplacement(int rowIndex, HistoricalRow item, string selectedFolder)
        {
            item.MatchedFolder = selectedFolder ?? "";
            TrackEntry track = installedTracks.FirstOrDefault(t => string.Equals(t.TrackFolder, item.MatchedFolder, StringComparison.OrdinalIgnoreCase));
            if (track == null)
            {
                item.MatchScore = 0;
                item.MatchStatus = "Missing";
                item.MatchReason = "No track selected";
                item.Surface = "Unknown";
            }
            else
            {
                string reason;
                item.MatchScore = ScoreTrack(item.Source, track, out reason);
                item.MatchStatus = item.MatchScore >= 85 ? "Matched" : "Review";
                item.MatchReason = "manual choice; " + reason;
                item.Surface = GetEffectiveTrackSurface(track);
            }

            // Writes the new values straight into this row's cells, finding each column by its
            // DataPropertyName, so the visible row updates at once.
            DataGridViewRow row = historicalGrid.Rows[rowIndex];
            foreach (DataGridViewColumn column in historicalGrid.Columns)
            {
                if (column.DataPropertyName == "MatchedFolder") row.Cells[column.Index].Value = item.MatchedFolder;
                else if (column.DataPropertyName == "MatchScore") row.Cells[column.Index].Value = item.MatchScore;
                else if (column.DataPropertyName == "MatchStatus") row.Cells[column.Index].Value = item.MatchStatus;
                else if (column.DataPropertyName == "MatchReason") row.Cells[column.Index].Value = item.MatchReason;
                else if (column.DataPropertyName == "Surface") row.Cells[column.Index].Value = item.Surface;
            }

            // Recoloring also refreshes the statistics, so the counts reflect the change.
            ColorHistoricalRows();
            UpdateTrackPreview();
        }

        /// <summary>
        /// Refills yearCombo with seasons from newest to oldest. The first year is 1949 for series
        /// index 0, 1982 for index 1 and 1995 for any other. The newest year comes from
        /// ScheduleDatabase. If that is below the first year, the current calendar year is used
        /// instead. The previous year stays selected if it is still listed, otherwise the newest is
        /// selected.
        /// </summary>
        private void PopulateHistoricalYears()
        {
            string previous = yearCombo.SelectedItem == null ? "" : yearCombo.SelectedItem.ToString();
            yearCombo.Items.Clear();
            int oldestSeasonYear = seriesCombo.SelectedIndex == 0 ? 1949 : (seriesCombo.SelectedIndex == 1 ? 1982 : 1995);
            int newestSeasonYear = ScheduleDatabase.GetMaximumSeason(SelectedSeriesSlug());
            if (newestSeasonYear < oldestSeasonYear)
                newestSeasonYear = DateTime.Now.Year;

            for (int year = newestSeasonYear; year >= oldestSeasonYear; year--)
            {
                yearCombo.Items.Add(year.ToString(CultureInfo.InvariantCulture));
            }

            if (previous.Length > 0 && yearCombo.Items.Contains(previous))
                yearCombo.SelectedItem = previous;
            else if (yearCombo.Items.Count > 0)
                yearCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Sets the season name to the year followed by that year's series title, such as the year
        /// text, a space, then the title.
        /// </summary>
        private void AutoFillHistoricalSeasonName()
        {
            if (yearCombo.SelectedItem == null) return;
            int year = int.Parse(yearCombo.SelectedItem.ToString(), CultureInfo.InvariantCulture);
            historicalSeasonName.Text = year.ToString() + " " + HistoricalSeriesName(year, seriesCombo.SelectedIndex);
        }

        /// <summary>
        /// Maps a series index and year to the series title used in that era. Index 0, 1 and 2 have
        /// their own year ranges, and any other index falls through to the last two titles. For
        /// example, 2005 with index 0 passes the 2003 check and returns the second title.
        /// </summary>
        private static string HistoricalSeriesName(int year, int seriesIndex)
        {
            if (seriesIndex == 0)
            {
                if (year <= 2003) return "NASCAR Winston Cup Series";
                if (year <= 2007) return "NASCAR Nextel Cup Series";
                if (year <= 2016) return "NASCAR Sprint Cup Series";
                if (year <= 2019) return "Monster Energy NASCAR Cup Series";
                return "NASCAR Cup Series";
            }

            if (seriesIndex == 1)
            {
                if (year <= 1983) return "NASCAR Budweiser Late Model Sportsman Series";
                if (year <= 2007) return "NASCAR Busch Series";
                if (year <= 2014) return "NASCAR Nationwide Series";
                return "NASCAR Xfinity Series";
            }

            if (seriesIndex == 2)
            {
                if (year == 1995) return "NASCAR SuperTruck Series presented by Craftsman";
                if (year <= 2008) return "NASCAR Craftsman Truck Series";
                if (year <= 2018) return "NASCAR Camping World Truck Series";
                if (year == 2019) return "NASCAR Gander Outdoors Truck Series";
                if (year == 2020) return "NASCAR Gander RV & Outdoors Truck Series";
                if (year <= 2022) return "NASCAR Camping World Truck Series";
                return "NASCAR Craftsman Truck Series";
            }

            if (year >= 2010) return "ARCA Racing Series presented by Menards";
            return "ARCA Racing Series";
        }

        /// <summary>
        /// "Matched" counts every row with a folder, including rows needing review, so matched plus
        /// missing always equals the total. The review count is a subset of matched. Venues are
        /// counted by venue id, or by venue text for a row without a source race.
        /// </summary>
        private void UpdateHistoricalStats()
        {
            int total = historicalRows.Count;
            int matched = historicalRows.Count(r => !string.IsNullOrWhiteSpace(r.MatchedFolder));
            int review = historicalRows.Count(r => r.MatchStatus == "Review");
            int missing = total - matched;
            int venues = historicalRows.Select(r => r.Source == null ? r.Venue : r.Source.VenueId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            historicalStats.Text = total == 0 ? "No schedule loaded." : string.Format(CultureInfo.InvariantCulture, "{0} races | {1} matched | {2} need review | {3} missing | {4} venues", total, matched, review, missing, venues);
        }

        private void ApplyHistoricalFilter()
        {
            // An empty search shows every row; otherwise a row stays only if its joined text
            // contains the search.
            string search = Normalize(historicalSearch.Text);
            List<DataGridViewRow> hidden = new List<DataGridViewRow>();
            foreach (DataGridViewRow row in historicalGrid.Rows)
            {
                HistoricalRow item = row.DataBoundItem as HistoricalRow;
                if (item == null) continue;
                string hay = Normalize(item.RaceName + " " + item.Venue + " " + item.MatchedFolder + " " + item.Surface + " " + item.MatchStatus);
                if (search.Length == 0 || hay.Contains(search)) row.Visible = true;
                else hidden.Add(row);
            }

            // The grid refuses to hide the row at the binding position, so the current cell first
            // moves to the first row still shown. When no row matches, that one row stays shown.
            CurrencyManager currency = (CurrencyManager)BindingContext[historicalRows];
            // Picks the first visible cell of the first row that is shown and is not about to be
            // hidden.
            DataGridViewCell shownCell = historicalGrid.Rows.Cast<DataGridViewRow>().Where(row => row.Visible && !hidden.Contains(row))
                .SelectMany(row => row.Cells.Cast<DataGridViewCell>()).FirstOrDefault(cell => cell.Visible);
            if (shownCell != null && hidden.Any(row => row.Index == currency.Position)) historicalGrid.CurrentCell = shownCell;
            foreach (DataGridViewRow row in hidden.Where(row => row.Index != currency.Position)) row.Visible = false;
        }

        /// <summary>
        /// Collects every problem that blocks export, and an empty list means the season is ready.
        /// A single race can add several issues, such as a missing track and a bad lap count at
        /// once.
        /// </summary>
        private List<string> ValidateHistorical()
        {
            List<string> issues = new List<string>();
            if (historicalRows.Count == 0) issues.Add("No schedule has been built.");
            if (string.IsNullOrWhiteSpace(historicalSeasonName.Text)) issues.Add("Season name is blank.");

            foreach (HistoricalRow r in historicalRows)
            {
                if (string.IsNullOrWhiteSpace(r.MatchedFolder)) issues.Add("Race " + r.Order.ToString() + " (" + r.Venue + ") has no matched track.");
                else if (!installedTracks.Any(t => string.Equals(t.TrackFolder, r.MatchedFolder, StringComparison.OrdinalIgnoreCase))) issues.Add("Race " + r.Order.ToString() + " points to a track folder that was not found: " + r.MatchedFolder);
                if (r.Laps <= 0) issues.Add("Race " + r.Order.ToString() + " has an invalid lap count.");
                if (string.IsNullOrWhiteSpace(r.RaceName)) issues.Add("Race " + r.Order.ToString() + " has no event name.");
            }

            return issues;
        }

        /// <summary>
        /// Lists at most 30 issues, with a note that more exist, while the title still shows the
        /// full count.
        /// </summary>
        private void ShowValidation()
        {
            List<string> issues = ValidateHistorical();
            if (issues.Count == 0)
                MessageBox.Show("Season is ready to export.\r\n\r\nAll tracks exist, lap counts are valid, and every race has a match.", "Validation passed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(string.Join("\r\n", issues.Take(30).ToArray()) + (issues.Count > 30 ? "\r\n...and more." : ""), "Validation found " + issues.Count.ToString() + " issue(s)", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
