/*
 * Keeps the custom race list behind the season editor: it adds races of a chosen track type from
 * the installed track pool, deletes or clears races, reorders them, and writes the list out as
 * season.ini text. Every edit works on the shared customTracks binding list, the customPaths
 * folder list and the customGrid that shows them, and several also touch the historical-season
 * flags. After a structural change the code renumbers Order with RefreshCustomOrder, often
 * reassigns weekly dates with ApplyWeeklyDates, and rebinds the grid. Before export, any cell
 * still being edited is committed so that BuildSeason reads the current values.
 */
#pragma warning disable CS0436
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Shows a modal picker of the six track types and returns the chosen label, or null if the
        /// user cancels or closes it. The labels must match what GetEffectiveTrackType returns,
        /// because callers compare against them.
        /// </summary>
        private string ChooseTrackType(string title, string message)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ClientSize = new Size(390, 135);
                f.Icon = LoadAppIcon();
                Label lbl = new Label { Text = message, AutoSize = true, Location = new Point(14, 14) };
                ComboBox cbo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(14, 42), Width = 360 };
                cbo.Items.AddRange(new object[] { "Short Track", "Mile Oval", "Medium Oval", "Long Oval", "Superspeedway", "Road Course" });
                cbo.SelectedIndex = 0;
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(204, 88), Size = new Size(80, 30) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(294, 88), Size = new Size(80, 30) };
                f.Controls.AddRange(new Control[] { lbl, cbo, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                ApplyDarkTheme(f);
                return f.ShowDialog(this) == DialogResult.OK ? cbo.SelectedItem.ToString() : null;
            }
        }

        /// <summary>
        /// Returns the pool entry of the given type whose venue appears least often in
        /// customTracks, or null if none qualifies. Usage is recounted on every call, so repeated
        /// calls spread picks across venues. Ties are broken first by ranking avoidVenue last, then
        /// at random.
        /// </summary>
        private TrackEntry ChooseBestTrackOfType(List<TrackEntry> pool, string type, bool allowAlreadyUsed, string avoidVenue)
        {
            // Venue keys are counted across the current list. Names that differ only in letter
            // case share one dictionary key.
            Dictionary<string, int> usage = customTracks.GroupBy(NormalizeVenueKey).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            var typed = pool.Where(t => string.Equals(GetEffectiveTrackType(t), type, StringComparison.OrdinalIgnoreCase)).ToList();
            // With allowAlreadyUsed false, only venues absent from the list remain. All of them
            // then have a usage of zero, and the avoidVenue tie-break has no effect because the
            // last added venue is already in the list.
            if (!allowAlreadyUsed) typed = typed.Where(t => !usage.ContainsKey(NormalizeVenueKey(t))).ToList();
            if (typed.Count == 0) return null;
            Random rng = new Random();
            return typed
                .OrderBy(t => usage.ContainsKey(NormalizeVenueKey(t)) ? usage[NormalizeVenueKey(t)] : 0)
                .ThenBy(t => string.Equals(NormalizeVenueKey(t), avoidVenue, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ThenBy(t => rng.Next())
                .FirstOrDefault();
        }

        /// <summary>
        /// Adds up to the requested number of races of one type. Each race first tries an unused
        /// venue and then, if repeats are allowed, the least used one. It stops early when nothing
        /// fits and reports the shortfall.
        /// </summary>
        private void AddCustomTrackType()
        {
            List<TrackEntry> pool = LoadInstalledTrackPool();
            // With no installed tracks the command does nothing and shows no message.
            if (pool.Count == 0) return;
            using (Form f = new Form())
            {
                f.Text = "Add Track Type";
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false; f.ClientSize = new Size(420, 205);
                f.Icon = LoadAppIcon();
                f.Controls.Add(new Label { Text = "Track type", AutoSize = true, Location = new Point(16, 16) });
                ComboBox cbo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(16, 35), Width = 388 };
                cbo.Items.AddRange(new object[] { "Short Track", "Mile Oval", "Medium Oval", "Long Oval", "Superspeedway", "Road Course" });
                cbo.SelectedIndex = 0;
                f.Controls.Add(cbo);
                f.Controls.Add(new Label { Text = "Number of races to add", AutoSize = true, Location = new Point(16, 74) });
                NumericUpDown qty = new NumericUpDown { Minimum = 1, Maximum = 50, Value = 1, Location = new Point(16, 94), Width = 90 };
                f.Controls.Add(qty);
                CheckBox repeat = new CheckBox { Text = "Allow repeat venues when unused venues run out", AutoSize = true, Location = new Point(16, 130), Checked = true };
                f.Controls.Add(repeat);
                Button ok = new Button { Text = "Add Races", DialogResult = DialogResult.OK, Location = new Point(220, 162), Size = new Size(90, 30) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(320, 162), Size = new Size(84, 30) };
                f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton=ok; f.CancelButton=cancel;
                ApplyDarkTheme(f);
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // last holds the venue just added, so the next pick ranks that venue behind others
                // with the same usage. Example: with two unused ovals A and B, three races
                // requested and repeats on, A and B are taken, and the third pick is whichever of
                // them was not added last.
                int added = 0; string last = customTracks.Count==0?"":NormalizeVenueKey(customTracks[customTracks.Count-1]);
                for (int i = 0; i < (int)qty.Value; i++)
                {
                    TrackEntry pick = ChooseBestTrackOfType(pool, cbo.SelectedItem.ToString(), false, last);
                    // The second attempt runs only after unused venues run out, and only when the
                    // repeat box is ticked.
                    if (pick == null && repeat.Checked) pick = ChooseBestTrackOfType(pool, cbo.SelectedItem.ToString(), true, last);
                    if (pick == null) break;
                    // The list gets the result of CloneTrack rather than the pool entry itself.
                    // The clone's type hint is stored as a code so the type stays fixed on the
                    // row.
                    TrackEntry clone = CloneTrack(pick);
                    clone.TrackTypeHint = TrackTypeCodeText(GetEffectiveTrackType(clone));
                    customTracks.Add(clone);
                    // Paths are stored as full paths with any trailing separator removed. Delete
                    // removes a path in the same form, so both must stay in step.
                    customPaths.Add(Path.GetFullPath(clone.FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    last = NormalizeVenueKey(clone);
                    added++;
                }
                // ApplyWeeklyDates rewrites every race date, not only the new ones, so manual date
                // edits are replaced after an add.
                RefreshCustomOrder(); ApplyWeeklyDates(); customTracks.ResetBindings();
                // The race-count control is clamped to its Maximum, because assigning a value
                // above it would throw.
                if (customTracks.Count > 0) customRaceCount.Value = Math.Min(customRaceCount.Maximum, customTracks.Count);
                statusLabel.Text = added + " " + cbo.SelectedItem + " race" + (added == 1 ? " added." : "s added.");
                if (added < (int)qty.Value) MessageBox.Show("Only " + added + " eligible races could be added with those settings.", "Add Track Type", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Removes the race in the grid's current row after an optional confirmation. It then keeps
        /// the selection on the same position, or on the new last row if the removed row was last.
        /// </summary>
        private void DeleteSelectedCustomRace()
        {
            // The index check also guards against the grid's new-row placeholder or a stale
            // current row that lies beyond the list.
            if (customGrid.CurrentRow == null || customGrid.CurrentRow.Index < 0 || customGrid.CurrentRow.Index >= customTracks.Count)
            {
                MessageBox.Show("Select a race to delete.", "Delete Race", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int index = customGrid.CurrentRow.Index;
            TrackEntry entry = customTracks[index];
            if (!skipDeleteRaceConfirmation)
            {
                using (Form confirm = new Form())
                {
                    confirm.Text = "Delete Race?";
                    confirm.Icon = LoadAppIcon();
                    confirm.ShowIcon = true;
                    confirm.StartPosition = FormStartPosition.CenterParent;
                    confirm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    confirm.MaximizeBox = false;
                    confirm.MinimizeBox = false;
                    confirm.ClientSize = new Size(430, 155);
                    Label msg = new Label();
                    msg.Text = "Delete race " + entry.Order + ": " + entry.EventName + "?" + (historicalSeasonMode ? Environment.NewLine + Environment.NewLine + "This Historical Season will be marked as Modified." : "");
                    msg.Location = new Point(16, 16);
                    msg.Size = new Size(398, 62);
                    CheckBox skipCheck = new CheckBox { Text = "Don't show this again", AutoSize = true, Location = new Point(16, 88) };
                    Button yes = new Button { Text = "Delete", DialogResult = DialogResult.Yes, Location = new Point(244, 112), Size = new Size(80, 28) };
                    Button no = new Button { Text = "Cancel", DialogResult = DialogResult.No, Location = new Point(334, 112), Size = new Size(80, 28) };
                    confirm.Controls.AddRange(new Control[] { msg, skipCheck, yes, no });
                    confirm.AcceptButton = yes;
                    confirm.CancelButton = no;
                    // Cancelling returns before the checkbox is read, so "Don't show this again"
                    // is saved only when a deletion is confirmed.
                    if (confirm.ShowDialog(this) != DialogResult.Yes)
                        return;
                    if (skipCheck.Checked)
                    {
                        skipDeleteRaceConfirmation = true;
                        SavePreferences();
                    }
                }
            }
            // Deleting from a historical season flags it as modified and leaves historical mode,
            // so it is no longer locked as the source season.
            if (historicalSeasonMode) { historicalSeasonModified = true; SetHistoricalSeasonMode(false); }
            if (!string.IsNullOrWhiteSpace(entry.FolderPath)) customPaths.Remove(Path.GetFullPath(entry.FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // Dates are not reassigned here: the remaining races keep their dates while their
            // Order numbers close the gap.
            customTracks.RemoveAt(index);
            RefreshCustomOrder();
            customTracks.ResetBindings();
            if (customTracks.Count > 0)
            {
                // The count is clamped on both sides to the control's Minimum and Maximum.
                // Example: deleting from 5 races to 4 selects row min(index, 3).
                customRaceCount.Value = Math.Min(customRaceCount.Maximum, Math.Max(customRaceCount.Minimum, customTracks.Count));
                int select = Math.Min(index, customTracks.Count - 1);
                customGrid.ClearSelection();
                customGrid.Rows[select].Selected = true;
                customGrid.CurrentCell = customGrid.Rows[select].Cells[0];
            }
            else
            {
                // An empty list still shows a race count of 1.
                customRaceCount.Value = 1;
                customGrid.ClearSelection();
            }
            UpdateCustomStats();
            statusLabel.Text = historicalSeasonModified ? "Race deleted. Historical Season marked Modified." : "Race deleted.";
        }
        /// <summary>
        /// Empties the whole list after a Yes/No warning. It also clears the historical season
        /// source and its flags, so the next list starts with no historical link.
        /// </summary>
        private void NukeCustomList()
        {
            if (customTracks.Count == 0)
            {
                MessageBox.Show("The list is already empty.", "Nuke List", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show("Nuke the entire race list and start fresh?" + Environment.NewLine + Environment.NewLine + "This will clear every race, including a locked Historical Season.", "Nuke List?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            SetHistoricalSeasonMode(false);
            historicalSeasonModified = false;
            historicalSourceSeries = "";
            historicalSourceYear = 0;
            // Any pending cell edit is committed first, so no edit stays open on rows that are
            // about to be removed.
            CommitCustomGridEditForExport();
            // Change notifications are paused during Clear and replaced by a single ResetBindings,
            // so the grid redraws once.
            customTracks.RaiseListChangedEvents = false;
            customTracks.Clear();
            customTracks.RaiseListChangedEvents = true;
            customTracks.ResetBindings();
            customPaths.Clear();
            customRaceCount.Value = 1;
            customGrid.ClearSelection();
            customGrid.Invalidate();
            UpdateCustomStats();
            statusLabel.Text = "List nuked. Ready for a fresh season.";
        }

        /// <summary>
        /// Sorts by track name with numbers compared by value, after the historical lock check.
        /// Dates stay attached to their races, so they move with the reordered rows.
        /// </summary>
        private void SortCustom()
        {
            if (!AllowHistoricalStructureChange()) return;
            ReplaceCustom(customTracks.OrderBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase).ToList());
        }

        /// <summary>
        /// Shuffles the list with a Fisher–Yates pass: each position from the end swaps with a
        /// random position at or before it. Weekly dates are then reassigned in the new order.
        /// </summary>
        private void RandomizeCustom()
        {
            if (!AllowHistoricalStructureChange()) return;
            List<TrackEntry> list = customTracks.ToList();
            Random rng = new Random();
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                TrackEntry t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
            ReplaceCustom(list);
            ApplyWeeklyDates();
        }

        /// <summary>
        /// Swaps the whole list contents with one rebind instead of one notification per row, then
        /// renumbers Order from 1.
        /// </summary>
        private void ReplaceCustom(List<TrackEntry> list)
        {
            customTracks.RaiseListChangedEvents = false;
            customTracks.Clear();
            foreach (TrackEntry t in list)
                customTracks.Add(t);
            customTracks.RaiseListChangedEvents = true;
            customTracks.ResetBindings();
            RefreshCustomOrder();
        }

        /// <summary>
        /// Reorders the list using ApplySeasonFlow for the given mode and the season year. Modes 0
        /// to 2 have their own status text, and any other mode is reported as randomized.
        /// </summary>
        private void ReorganizeCustom(int mode)
        {
            if (!AllowHistoricalStructureChange()) return;
            // A list with fewer than two races cannot change order, so the method leaves the list
            // and its dates untouched.
            if (customTracks.Count < 2) return;
            int year = (int)customYear.Value;

            List<TrackEntry> ordered = ApplySeasonFlow(customTracks.ToList(), mode, year, false);
            customTracks.RaiseListChangedEvents = false;
            customTracks.Clear();
            foreach (TrackEntry t in ordered)
                customTracks.Add(t);
            customTracks.RaiseListChangedEvents = true;
            customTracks.ResetBindings();
            RefreshCustomOrder();
            ApplyWeeklyDates();
            if (mode == 0) statusLabel.Text = "Race list organized in NASCAR Style.";
            else if (mode == 1) statusLabel.Text = "Race list organized East to West using recognized U.S. state locations.";
            else if (mode == 2) statusLabel.Text = "Race list organized West to East using recognized U.S. state locations.";
            else statusLabel.Text = "Race list randomized.";
        }

        /// <summary>
        /// Picks the season's first race day from the year: 1 January up to 1981, 1 February up to
        /// 2000, otherwise 8 February. The date then moves forward to the first Sunday on or after
        /// it, so a Wednesday start moves four days later.
        /// </summary>
        private static DateTime GeneratedSeasonStartDate(int year)
        {
            DateTime start;
            if (year <= 1981) start = new DateTime(year, 1, 1);
            else if (year <= 2000) start = new DateTime(year, 2, 1);
            else start = new DateTime(year, 2, 8);
            while (start.DayOfWeek != DayOfWeek.Sunday) start = start.AddDays(1);
            return start;
        }

        /// <summary>
        /// Gives race i the date start + 7·i, so a three-race list runs on three consecutive
        /// Sundays. It also moves the first-date picker to the computed start.
        /// </summary>
        private void ApplyWeeklyDates()
        {
            DateTime start = GeneratedSeasonStartDate((int)customYear.Value);
            customFirstDate.Value = start;
            for (int i = 0; i < customTracks.Count; i++)
                customTracks[i].RaceDate = start.AddDays(i * 7);
            customGrid.Refresh();
        }

        /// <summary>
        /// Sets Order to the 1-based list position. Every reorder, add or delete calls this so the
        /// numbers match the rows.
        /// </summary>
        private void RefreshCustomOrder()
        {
            for (int i = 0; i < customTracks.Count; i++)
                customTracks[i].Order = i + 1;
            customGrid.Refresh();
        }

        /// <summary>
        /// Shows the exact season.ini text BuildSeason would produce, in a read-only fixed-width
        /// window. Nothing is written to disk.
        /// </summary>
        private void PreviewCustom()
        {
            string season = BuildSeason(customTracks.ToList(), customSeasonName.Text.Trim(), (int)customYear.Value);
            // The font is declared before the form, so it is disposed only after the form that
            // uses it.
            using (Font font = new Font("Consolas", 10f))
            using (Form f = new Form
            {
                Text = "season.ini Preview", Icon = LoadAppIcon(),
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(820, 650)
            })
            {
                TextBox tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = font, Dock = DockStyle.Fill, Text = season };
                f.Controls.Add(tb);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Refuses an empty list, commits any open grid edit, then builds the text and passes it to
        /// SaveSeason.
        /// </summary>
        private void ExportCustom()
        {
            if (customTracks.Count == 0)
            {
                MessageBox.Show("Add at least one track first.");
                return;
            }
            CommitCustomGridEditForExport();
            SaveSeason(BuildSeason(customTracks.ToList(), customSeasonName.Text.Trim(), (int)customYear.Value));
        }

        private void CommitCustomGridEditForExport()
        {
            // When a DataGridView is in edit mode, the visible control can hold the latest date/text
            // even before the underlying TrackEntry property is committed. Force the grid and binding
            // list to write that value back before the BuildSeason() method reads the rows.
            try
            {
                if (customGrid.IsCurrentCellInEditMode)
                {
                    customGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                    customGrid.EndEdit(DataGridViewDataErrorContexts.Commit);
                }
                // EndCurrentEdit pushes a pending edit on the bound TrackEntry into the list, in
                // addition to the grid's own commit.
                CurrencyManager cm = BindingContext[customTracks] as CurrencyManager;
                if (cm != null) cm.EndCurrentEdit();
            }
            catch (InvalidOperationException)
            {
                // If the commit fails, the edit is cancelled and the cell's previous value is what
                // gets exported.
                customGrid.CancelEdit();
            }
        }

        /// <summary>
        /// Writes the season text to a user-chosen file. An existing file is first copied to a
        /// timestamped backup next to it.
        /// </summary>
        private void SaveSeason(string text)
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Save NR2003 season.ini";
                sfd.Filter = "NR2003 season file (season.ini)|season.ini|INI files (*.ini)|*.ini";
                sfd.FileName = "season.ini";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Copy is called with overwrite false, so a backup name that already exists
                    // throws. The catch below then reports the error and the new file is not
                    // written.
                    if (File.Exists(sfd.FileName)) File.Copy(sfd.FileName, sfd.FileName + ".backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture), false);
                    // Code page 1252 with a replacement fallback writes '?' for characters that
                    // page cannot hold, instead of throwing.
                    Encoding enc = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
                    // Line endings become CRLF. The second Replace undoes the doubling for text
                    // that already had CRLF, so "a\r\nb" stays "a\r\nb".
                    File.WriteAllText(sfd.FileName, text.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"), enc);
                    statusLabel.Text = "season.ini exported: " + Path.GetFileName(sfd.FileName);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Could not save", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Builds season.ini text: one "[ EventN ]" block per entry, numbered from 1 in list order
        /// and ending with a blank line, then a "[ Season ]" block. Only the day and month of each
        /// race date are written, and the season year comes from the seasonYear argument. The
        /// padding before each ";" only aligns the trailing comments.
        /// </summary>
        private static string BuildSeason(List<TrackEntry> entries, string seasonName, int seasonYear)
        {
            List<string> lines = new List<string>();
            for (int i = 0; i < entries.Count; i++)
            {
                TrackEntry t = entries[i];
                lines.Add("[ Event" + (i + 1).ToString(CultureInfo.InvariantCulture) + " ]");
                lines.Add("day = " + t.RaceDate.Day.ToString(CultureInfo.InvariantCulture) + "                                \t; Day of the event [1-31]");
                lines.Add("month = " + t.RaceDate.Month.ToString(CultureInfo.InvariantCulture) + "                               \t; Month of the event [1-12]");
                lines.Add("name = " + CleanIniValue(t.EventName) + "\t\t\t; Name of the event");
                lines.Add("numberOfLaps = " + t.Laps.ToString(CultureInfo.InvariantCulture) + "                       \t; Number of laps for the race session");
                lines.Add("trackDirectory = " + CleanIniValue(t.TrackFolder) + "\t\t; Directory for the track data");
                lines.Add("startingGrid = " + t.StartingGrid.ToString(CultureInfo.InvariantCulture) + "\t\t\t\t; Starting grid: grid_2x2_InLinePoleOnLeft");
                lines.Add("");
            }
            lines.Add("[ Season ]");
            // A blank season name is written as "Custom Season", and numEvents always equals the
            // number of blocks written above.
            lines.Add("name = " + CleanIniValue(string.IsNullOrWhiteSpace(seasonName) ? "Custom Season" : seasonName) + "                  \t; Name of the season");
            lines.Add("numEvents = " + entries.Count.ToString(CultureInfo.InvariantCulture) + "                           \t; Number of events in the season");
            lines.Add("year = " + seasonYear.ToString(CultureInfo.InvariantCulture) + "                              \t; Year for the season");
            return string.Join("\n", lines) + "\n";
        }

        /// <summary>
        /// True when the text contains the full year or the two-digit short year as a standalone
        /// number. The lookarounds stop "98" from matching inside "1998" or "198". The short year
        /// is zero-padded, so 5 becomes "05".
        /// </summary>
        private static bool ContainsTrackYear(string text, int fullYear, int shortYear)
        {
            string t = text ?? "";
            if (Regex.IsMatch(t, "(?<!\\d)" + fullYear.ToString(CultureInfo.InvariantCulture) + "(?!\\d)")) return true;
            string shortText = shortYear.ToString("00", CultureInfo.InvariantCulture);
            return Regex.IsMatch(t, "(?<!\\d)" + shortText + "(?!\\d)");
        }

        /// <summary>
        /// Collects every standalone 19xx/20xx number and every standalone two-digit number in the
        /// text, and returns the one closest to eventYear. Two-digit values of 70 and up map to the
        /// 1900s, others to the 2000s. Example: "track 88 2004" with event year 1990 gives 2004 and
        /// 1988, so 1988 is returned.
        /// </summary>
        private static bool TryFindNearestTrackYear(string text, int eventYear, out int nearestYear)
        {
            nearestYear = 0;
            var years = new List<int>();
            foreach (Match m in Regex.Matches(text ?? "", "(?<!\\d)(19\\d{2}|20\\d{2})(?!\\d)"))
            {
                int year;
                if (int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out year)) years.Add(year);
            }
            foreach (Match m in Regex.Matches(text ?? "", "(?<!\\d)(\\d{2})(?!\\d)"))
            {
                int two;
                if (!int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out two)) continue;
                int full = two >= 70 ? 1900 + two : 2000 + two;
                years.Add(full);
            }
            if (years.Count == 0) return false;
            // OrderBy is stable, so on equal distance the four-digit matches, collected first in
            // text order, win.
            nearestYear = years.OrderBy(y => Math.Abs(y - eventYear)).First();
            return true;
        }

        /// <summary>
        /// Turns CR, LF and tab into spaces and trims the result, so a value cannot break its key =
        /// value line or the aligned comment. Null becomes an empty string.
        /// </summary>
        private static string CleanIniValue(string value)
        {
            return Regex.Replace(value ?? "", "[\\r\\n\\t]", " ").Trim();
        }

        /// <summary>
        /// Returns the first argument that is not blank, trimmed, or "Unknown Track" when every
        /// argument is null or blank.
        /// </summary>
        private static string FirstUseful(params string[] values)
        {
            foreach (string v in values) if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return "Unknown Track";
        }

        /// <summary>
        /// Turns runs of underscores or hyphens into single spaces and collapses whitespace, so
        /// "my__track-name" becomes "my track name".
        /// </summary>
        private static string CleanName(string v)
        {
            string x = Regex.Replace(v ?? "", "[_-]+", " ");
            x = Regex.Replace(x, "\\s+", " ").Trim();
            return x;
        }

        /// <summary>
        /// Joins two parts as "c, s" with both trimmed. When one part is blank, the other is
        /// returned without trimming, and an empty string is returned if s is null.
        /// </summary>
        private static string JoinLocation(string c, string s)
        {
            if (string.IsNullOrWhiteSpace(c)) return s ?? "";
            if (string.IsNullOrWhiteSpace(s)) return c;
            return c.Trim() + ", " + s.Trim();
        }

        /// <summary>
        /// Parses with the current culture and falls back for non-numeric, zero or negative input,
        /// so only values of 1 or more pass through.
        /// </summary>
        private static int ParsePositiveInt(string v, int fallback)
        {
            int x;
            if (!int.TryParse(v, out x) || x <= 0) return fallback;
            return x;
        }

        /// <summary>
        /// Lower-cases the text and left-pads each digit run to 12 digits, so "track 2" sorts
        /// before "track 10" in an ordinal comparison.
        /// </summary>
        private static string NaturalKey(string t)
        {
            string s = (t ?? "").ToLowerInvariant();
            return Regex.Replace(s, "\\d+", m => m.Value.PadLeft(12, '0'));
        }

        /// <summary>
        /// Builds a comparison key: lower-cases the text, maps several alternate venue names to one
        /// shared name, and reduces every run of other characters to one space. Example:
        /// "Some_Track-Name!" becomes "some track name".
        /// </summary>
        private static string Normalize(string s)
        {
            s = (s ?? "").ToLowerInvariant();
            s = s.Replace("lowe's", "charlotte").Replace("lowes", "charlotte").Replace("north carolina speedway", "rockingham")
                .Replace("sears point", "sonoma").Replace("california speedway", "auto club");
            return Regex.Replace(s, "[^a-z0-9]+", " ").Trim();
        }
    }
}
