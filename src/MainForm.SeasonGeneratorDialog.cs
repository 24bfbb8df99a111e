/*
 * Runs the modal Season Generator dialog and turns its choices into a custom schedule. It first
 * makes sure a tracks folder exists and loads the installed candidates, then builds the controls
 * in code. Delegate closures keep dependent controls in step: the year range, the per-type minimum
 * fields, the reference race count, which controls each style enables, and the layout for repeat
 * venues. Preview runs the generation pipeline without touching the schedule. Generate saves the
 * settings, then either loads an exact historical season or filters, builds, adjusts and orders a
 * lineup and appends cloned entries with weekly dates. Changing the folder closes the dialog with
 * Retry and reopens it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Opens the generator. When editExisting is true and saved settings exist, the controls
        /// are restored from lastGeneratorSettings and the action button reads Regenerate. The
        /// method calls itself after a folder change, so each call reloads the candidates from the
        /// current lastTracksFolder.
        /// </summary>
        private void ShowCustomImportDialog(bool editExisting)
        {
            // The folder prompt appears only when the remembered tracks folder is missing;
            // cancelling it ends the method without opening the dialog.
            if (!Directory.Exists(lastTracksFolder))
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.Description = "Choose the main NR2003 tracks folder";
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    lastTracksFolder = d.SelectedPath;
                    SavePreferences();
                    UpdateSeasonGeneratorSourceLabel(null);
                }
            }

            // With no candidates there is nothing to pick from, so the dialog is never built. This
            // also guarantees that the race-count default below is at least 1.
            List<TrackEntry> candidates = LoadSeasonGeneratorCandidatesWithStatus();
            if (candidates.Count == 0)
            {
                MessageBox.Show("No usable NR2003 track folders were found.");
                return;
            }
            RefreshHistoricalMatchChoices();
            RefreshCustomTrackFolderChoices();

            using (Form dialog = new Form())
            {
                dialog.Text = editExisting ? "Edit Season" : "Season Generator";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ClientSize = new Size(650, 668);
                dialog.BackColor = ThemeBackground;
                dialog.ForeColor = ThemeText;
                dialog.Icon = LoadAppIcon();
                GroupBox sourceGroup = new GroupBox { Text = "Track directory", Location = new Point(10, 8), Size = new Size(630, 64) };
                dialog.Controls.Add(sourceGroup);
                // The bold font is created from the form's font and assigned to this label only.
                Label sourceLabel = new Label { Text = candidates.Count + " installed tracks found", AutoSize = true, Location = new Point(12, 20), Font = new Font(Font, FontStyle.Bold) };
                sourceGroup.Controls.Add(sourceLabel);
                // The label shows a shortened path, capped by the 58 passed to ShortenPath; the
                // tooltip carries the full folder so nothing is lost.
                Label sourceFolder = new Label { Text = ShortenPath(lastTracksFolder, 58), AutoSize = false, Location = new Point(12, 40), Size = new Size(410, 18), ForeColor = ThemeMutedText };
                mainToolTip.SetToolTip(sourceFolder, lastTracksFolder);
                sourceGroup.Controls.Add(sourceFolder);
                Button changeFolder = new Button { Text = "Change Track Directory...", Location = new Point(438, 25), Size = new Size(176, 28) };
                sourceGroup.Controls.Add(changeFolder);
                // The new folder is not applied here. The path travels in dialog.Tag, and the
                // Retry result tells the code after ShowDialog to save it and reopen a fresh
                // dialog for that folder.
                changeFolder.Click += delegate
                {
                    using (FolderBrowserDialog selector = new FolderBrowserDialog())
                    {
                        selector.Description = "Choose the main NR2003 tracks folder";
                        // An empty SelectedPath lets the browser open at its default location when
                        // the remembered folder no longer exists.
                        selector.SelectedPath = Directory.Exists(lastTracksFolder) ? lastTracksFolder : "";
                        if (selector.ShowDialog(dialog) != DialogResult.OK) return;
                        dialog.Tag = selector.SelectedPath;
                        dialog.DialogResult = DialogResult.Retry;
                        dialog.Close();
                    }
                };
                Label categoryLabel = new Label { Text = "Track Pool", AutoSize = true, Location = new Point(18, 80) };
                dialog.Controls.Add(categoryLabel);
                ComboBox category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(18, 97), Width = 614 };
                // The index order matters: index 1 (Fantasy Tracks) is what fantasyPoolSelected
                // tests, and the index is passed as-is to FilterImportCandidates.
                category.Items.AddRange(new object[] { "All Tracks", "Fantasy Tracks", "Short Tracks", "Mile Ovals", "Medium Ovals", "Long Ovals", "Superspeedways", "Road Courses", "Dirt Tracks" });
                category.SelectedIndex = 0; dialog.Controls.Add(category);
                Label templateLabel = new Label { Text = "Schedule Style", AutoSize = true, Location = new Point(18, 133) }; dialog.Controls.Add(templateLabel);
                ComboBox authenticity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(18, 150), Width = 180 };
                // Code below relies on these positions: 0 Balanced enables the minimum fields and
                // ApplyTrackTypeTargets, 1 Random, 2 Real Season Mix and 3 Historical Season use
                // the reference series and year.
                authenticity.Items.AddRange(new object[] { "Balanced", "Random", "Real Season Mix", "Historical Season" });
                authenticity.SelectedIndex = 0; dialog.Controls.Add(authenticity);
                Label referenceLabel = new Label { Text = "Reference Season", AutoSize = true, Location = new Point(18, 183), Font = new Font(Font, FontStyle.Bold) };
                dialog.Controls.Add(referenceLabel);
                Label seriesLabel = new Label { Text = "Series", AutoSize = true, Location = new Point(150, 184) };
                dialog.Controls.Add(seriesLabel);
                ComboBox templateSeries = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(198, 180), Width = 138 };
                // The series index maps to a database key throughout the method: 1 is "xfinity", 2
                // is "trucks", anything else "cup".
                templateSeries.Items.AddRange(new object[] { "Cup", "BGN / Xfinity", "Trucks" });
                templateSeries.SelectedIndex = 0; dialog.Controls.Add(templateSeries);
                Label generatorYearLabel = new Label { Text = "Year", AutoSize = true, Location = new Point(354, 184) };
                dialog.Controls.Add(generatorYearLabel);
                // These bounds are placeholders; updateGeneratorYearMode replaces them with the
                // selected series' range before the dialog is shown.
                NumericUpDown eraYear = new NumericUpDown { Minimum = 1949, Maximum = 2026, Value = 2003, Location = new Point(392, 180), Width = 82 };
                dialog.Controls.Add(eraYear);
                Label eraHelp = new Label { Text = "Used by Real Season Mix and Historical Season.", AutoSize = false, Location = new Point(484, 178), Size = new Size(148, 34), ForeColor = ThemeMutedText };
                dialog.Controls.Add(eraHelp);
                // Recomputes the year range for the series and clamps the current year into it.
                // Example: with Trucks selected the minimum is 1995, so a year of 1980 becomes
                // 1995, while 2003 stays. Math.Max keeps Maximum at or above Minimum even if the
                // database reports a lower last season.
                Action updateGeneratorYearMode = delegate
                {
                    int minimum = templateSeries.SelectedIndex == 1 ? 1982 : (templateSeries.SelectedIndex == 2 ? 1995 : 1949);
                    int maximum = ScheduleDatabase.GetMaximumSeason(templateSeries.SelectedIndex == 1 ? "xfinity" : (templateSeries.SelectedIndex == 2 ? "trucks" : "cup"));
                    decimal oldValue = eraYear.Value;
                    eraYear.Minimum = minimum;
                    eraYear.Maximum = Math.Max(minimum, maximum);
                    eraYear.Value = Math.Max(eraYear.Minimum, Math.Min(eraYear.Maximum, oldValue));
                };
                // This handler is subscribed before the one that recalculates the reference race
                // count. Multicast handlers run in subscription order, so the year is already
                // clamped when the race count is looked up.
                templateSeries.SelectedIndexChanged += delegate { updateGeneratorYearMode(); };
                updateGeneratorYearMode();
                Label seasonFlowLabel = new Label { Text = "Organization", AutoSize = true, Location = new Point(210, 133) }; dialog.Controls.Add(seasonFlowLabel);
                ComboBox order = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(210, 150), Width = 116 };
                // Index 3, Random, is the only ordering that enables the vary-track-types option
                // in syncStyleControls.
                order.Items.AddRange(new object[] { "NASCAR Style", "East to West", "West to East", "Random" });
                order.SelectedIndex = 0; dialog.Controls.Add(order);
                Label lightingLabel = new Label { Text = "Lighting", AutoSize = true, Location = new Point(337, 133) }; dialog.Controls.Add(lightingLabel);
                ComboBox lighting = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(337, 150), Width = 295 };
                lighting.Items.AddRange(new object[] { "Preserve track default", "Mostly day", "Mostly night", "All day", "All night", "Realistic NASCAR" });
                lighting.SelectedIndex = 0; dialog.Controls.Add(lighting);
                Label countLabel = new Label { Text = "Number of races", AutoSize = true, Location = new Point(18, 219) }; dialog.Controls.Add(countLabel);
                // Defaults to 36 races, or fewer when fewer tracks are installed. Example: 20
                // candidates give a default of 20.
                NumericUpDown count = new NumericUpDown { Minimum = 1, Maximum = 200, Value = Math.Min(36, candidates.Count), Location = new Point(18, 236), Width = 90 };
                dialog.Controls.Add(count);
                CheckBox matchReferenceCount = new CheckBox { Text = "Match reference season race count", AutoSize = true, Location = new Point(126, 238), Checked = false, Enabled = true };
                dialog.Controls.Add(matchReferenceCount);
                CheckBox avoidConsecutive = new CheckBox { Text = "Vary track types between races", AutoSize = true, Location = new Point(400, 238), Checked = true }; dialog.Controls.Add(avoidConsecutive);
                GroupBox types = new GroupBox { Text = "NR2003 track types included", Location = new Point(18, 272), Size = new Size(614, 82) };
                CheckBox useShort = new CheckBox { Text = "Short Track", AutoSize = true, Location = new Point(12, 22), Checked = true };
                CheckBox useMile = new CheckBox { Text = "Mile Oval", AutoSize = true, Location = new Point(132, 22), Checked = true };
                CheckBox useMedium = new CheckBox { Text = "Medium Oval", AutoSize = true, Location = new Point(235, 22), Checked = true };
                CheckBox useLong = new CheckBox { Text = "Long Oval", AutoSize = true, Location = new Point(365, 22), Checked = true };
                CheckBox useSuper = new CheckBox { Text = "Superspeedway", AutoSize = true, Location = new Point(12, 50), Checked = true };
                CheckBox useRoad = new CheckBox { Text = "Road Course", AutoSize = true, Location = new Point(160, 50), Checked = true };
                // Dirt is a surface filter, not a track type. It has no minimum field and no
                // repeat-type entry, and it only removes dirt-surfaced tracks when unchecked.
                CheckBox useDirt = new CheckBox { Text = "Include Dirt surfaces", AutoSize = true, Location = new Point(292, 50), Checked = true };
                types.Controls.AddRange(new Control[] { useShort, useMile, useMedium, useLong, useSuper, useRoad, useDirt });
                dialog.Controls.Add(types);

                GroupBox balanceGroup = new GroupBox { Text = "Minimum track-type races", Location = new Point(18, 362), Size = new Size(614, 136) };
                Label balanceHint = new Label { Text = "Balanced only: 0 = no minimum. Higher values guarantee that many races when possible.", AutoSize = false, Location = new Point(12, 22), Size = new Size(552, 30), ForeColor = ThemeMutedText };
                balanceGroup.Controls.Add(balanceHint);
                Panel balancePanel = new Panel { Location = new Point(12, 48), Size = new Size(590, 82) };
                balanceGroup.Controls.Add(balancePanel);
                dialog.Controls.Add(balanceGroup);

                // Maps each selected track-type name to its minimum-count field. The map is
                // cleared and refilled every time the balance panel is rebuilt, and lookups ignore
                // case.
                Dictionary<string, NumericUpDown> typeCountFields = new Dictionary<string, NumericUpDown>(StringComparer.OrdinalIgnoreCase);
                Label balanceTotal = null;
                // The bold font is shared by labels that are repeatedly created and disposed, so
                // it is freed only once, when the dialog itself is disposed.
                Font balanceBold = new Font(Font, FontStyle.Bold);
                dialog.Disposed += delegate { balanceBold.Dispose(); };
                // Holds the live per-type minimums read by preview, generation and the saved
                // settings. Only the balance delegates write to it.
                Dictionary<string, int> requestedTypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                GroupBox dupGroup = new GroupBox { Text = "Repeat venues", Location = new Point(18, 508), Size = new Size(614, 58) };
                CheckBox allowRepeats = new CheckBox { Text = "Allow repeat venues", AutoSize = true, Location = new Point(12, 25), Checked = false };
                dupGroup.Controls.Add(allowRepeats);
                Label maxVisitsLabel = new Label { Text = "Maximum visits per venue", AutoSize = true, Location = new Point(280, 28), Visible = false };
                dupGroup.Controls.Add(maxVisitsLabel);
                // The minimum is 2 because a venue allowed once is the same as repeats being off,
                // which is passed as a maximum of 1 elsewhere.
                NumericUpDown maxPerVenue = new NumericUpDown { Minimum = 2, Maximum = 20, Value = 2, Location = new Point(445, 24), Width = 70, Enabled = false, Visible = false };
                dupGroup.Controls.Add(maxPerVenue);
                CheckBox spreadDuplicates = new CheckBox { Text = "Spread repeat visits throughout the season", AutoSize = true, Location = new Point(12, 58), Checked = true, Enabled = false, Visible = false };
                dupGroup.Controls.Add(spreadDuplicates);
                Label repeatTypesLabel = new Label { Text = "Repeat these track types", AutoSize = true, Location = new Point(12, 88), Enabled = false, Visible = false };
                dupGroup.Controls.Add(repeatTypesLabel);
                CheckedListBox preferredRepeatTypes = new CheckedListBox { CheckOnClick = true, Location = new Point(12, 108), Size = new Size(175, 126), Enabled = false, Visible = false };
                // Every repeatable type starts checked; restored settings may uncheck some of them
                // later.
                foreach (string typeName in new string[] { "Short Track", "Mile Oval", "Medium Oval", "Long Oval", "Superspeedway", "Road Course" })
                    preferredRepeatTypes.Items.Add(typeName, true);
                dupGroup.Controls.Add(preferredRepeatTypes);
                Label preferredLabel = new Label { Text = "Or repeat these specific venues", AutoSize = true, Location = new Point(202, 88), Enabled = false, Visible = false };
                dupGroup.Controls.Add(preferredLabel);
                CheckedListBox preferredDuplicates = new CheckedListBox { CheckOnClick = true, Location = new Point(202, 108), Size = new Size(400, 126), MultiColumn = true, ColumnWidth = 195, Enabled = false, Visible = false };
                // Builds the venue list from the installed tracks. Venue keys are normalised,
                // blanks dropped, case-insensitive duplicates removed, sorted, then turned into
                // display names, so each venue appears once however many layouts it has.
                foreach (string venueName in candidates.Select(NormalizeVenueKey).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).Select(DisplayVenueName).ToList())
                    preferredDuplicates.Items.Add(venueName, false);
                dupGroup.Controls.Add(preferredDuplicates);
                dialog.Controls.Add(dupGroup);
                CheckBox clearFirst = new CheckBox { Text = "Replace the current custom schedule", AutoSize = true, Location = new Point(18, 576), Checked = true }; dialog.Controls.Add(clearFirst);
                Button generatorHelp = new Button { Text = "Help", Location = new Point(18, 623), Size = new Size(86, 28), FlatStyle = FlatStyle.Standard, UseVisualStyleBackColor = true };
                generatorHelp.Click += delegate { ShowSeasonGeneratorHelp(dialog); };
                dialog.Controls.Add(generatorHelp);
                Button previewButton = new Button { Text = "Preview Season", Location = new Point(320, 623), Size = new Size(108, 28), FlatStyle = FlatStyle.Standard, UseVisualStyleBackColor = true };
                Button import = new Button { Text = "Generate", DialogResult = DialogResult.OK, Location = new Point(436, 623), Size = new Size(108, 28), FlatStyle = FlatStyle.Standard, UseVisualStyleBackColor = true };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(552, 623), Size = new Size(80, 28), FlatStyle = FlatStyle.Standard, UseVisualStyleBackColor = true };
                dialog.Controls.Add(previewButton); dialog.Controls.Add(import); dialog.Controls.Add(cancel); dialog.AcceptButton = import; dialog.CancelButton = cancel;
                // Restores a previous run. Every index and number is clamped into its control's
                // range, so settings saved against different lists or limits cannot throw. The
                // count change happens before count.ValueChanged is wired, so it does not rebuild
                // the balance panel yet.
                if (editExisting && lastGeneratorSettings != null)
                {
                    GeneratorSettings previous = lastGeneratorSettings;
                    category.SelectedIndex = Math.Max(0, Math.Min(category.Items.Count - 1, previous.CategoryIndex));
                    authenticity.SelectedIndex = Math.Max(0, Math.Min(authenticity.Items.Count - 1, previous.StyleIndex));
                    templateSeries.SelectedIndex = Math.Max(0, Math.Min(templateSeries.Items.Count - 1, previous.SeriesIndex));
                    // The year is restored only after the series, so it is clamped against the
                    // restored series' range rather than the default Cup range.
                    updateGeneratorYearMode();
                    eraYear.Value = Math.Max(eraYear.Minimum, Math.Min(eraYear.Maximum, previous.EraYear));
                    order.SelectedIndex = Math.Max(0, Math.Min(order.Items.Count - 1, previous.OrderIndex));
                    lighting.SelectedIndex = Math.Max(0, Math.Min(lighting.Items.Count - 1, previous.LightingIndex));
                    count.Value = Math.Max(count.Minimum, Math.Min(count.Maximum, previous.RaceCount));
                    matchReferenceCount.Checked = previous.MatchReferenceCount;
                    avoidConsecutive.Checked = previous.VaryTrackTypes;
                    useShort.Checked = previous.UseShort; useMile.Checked = previous.UseMile; useMedium.Checked = previous.UseMedium; useLong.Checked = previous.UseLong; useSuper.Checked = previous.UseSuper; useRoad.Checked = previous.UseRoad; useDirt.Checked = previous.UseDirt;
                    allowRepeats.Checked = previous.AllowRepeats;
                    maxPerVenue.Value = Math.Max(maxPerVenue.Minimum, Math.Min(maxPerVenue.Maximum, previous.MaximumVisits));
                    spreadDuplicates.Checked = previous.SpreadRepeats;
                    // The replace option is checked on every edit, whatever ReplaceCurrent was
                    // saved as.
                    clearFirst.Checked = true;
                    // Venues are matched by display text ignoring case. Saved venues no longer
                    // installed are dropped silently because they have no item to check.
                    for (int i = 0; i < preferredDuplicates.Items.Count; i++) { string item = preferredDuplicates.Items[i].ToString(); preferredDuplicates.SetItemChecked(i, previous.PreferredRepeatVenues.Any(v => string.Equals(v, item, StringComparison.OrdinalIgnoreCase))); }
                    // Type checks are restored only when the saved list is non-empty; otherwise
                    // all types keep their default checked state.
                    if (previous.PreferredRepeatTypes.Count > 0) for (int i = 0; i < preferredRepeatTypes.Items.Count; i++) { string item = preferredRepeatTypes.Items[i].ToString(); preferredRepeatTypes.SetItemChecked(i, previous.PreferredRepeatTypes.Any(v => string.Equals(v, item, StringComparison.OrdinalIgnoreCase))); }
                    import.Text = "Regenerate";
                }
                // Returns the checked type boxes paired with their canonical names in a fixed
                // order. This order sets the grid position of each minimum field.
                Func<List<KeyValuePair<string, CheckBox>>> selectedTypeBoxes = delegate
                {
                    return new List<KeyValuePair<string, CheckBox>>(new KeyValuePair<string, CheckBox>[] {
                new KeyValuePair<string, CheckBox>("Short Track", useShort), new KeyValuePair<string, CheckBox>("Mile Oval", useMile), new KeyValuePair<string, CheckBox>("Medium Oval", useMedium), new KeyValuePair<string, CheckBox>("Long Oval", useLong), new KeyValuePair<string, CheckBox>("Superspeedway", useSuper), new KeyValuePair<string, CheckBox>("Road Course", useRoad)
                    }).Where(x => x.Value.Checked).ToList();
                };
                Action syncBalanceControls = null;
                // Rebuilds the minimum-count panel from the checked types and the current race
                // count. Any change of type or count therefore resets every minimum to zero. It
                // also sets whether Generate and Preview are enabled.
                syncBalanceControls = delegate
                {
                    // The controls are copied out before Clear, because Clear only detaches them;
                    // disposing each one releases its handles and the ValueChanged handlers
                    // attached to it.
                    Control[] oldBalanceControls = balancePanel.Controls.Cast<Control>().ToArray();
                    // The stale map entries and total label are dropped with the controls, so
                    // nothing reads a disposed field afterwards.
                    balancePanel.Controls.Clear(); foreach (Control removedControl in oldBalanceControls) removedControl.Dispose(); typeCountFields.Clear(); requestedTypeCounts.Clear(); balanceTotal = null;
                    List<KeyValuePair<string, CheckBox>> selected = selectedTypeBoxes();
                    int raceTotal = (int)count.Value;
                    // With no type checked no track can qualify, so both action buttons are
                    // disabled until a type is checked again.
                    if (selected.Count == 0)
                    {
                        balancePanel.Controls.Add(new Label { Text = "Select at least one track type.", AutoSize = true, Location = new Point(0, 8), ForeColor = Color.FromArgb(255, 120, 120) });
                        import.Enabled = false;
                        previewButton.Enabled = false;
                        return;
                    }
                    // A single type must fill every race, so no field is shown. Its minimum equals
                    // the race count, for example Road Course: 36.
                    if (selected.Count == 1)
                    {
                        requestedTypeCounts[selected[0].Key] = raceTotal;
                        balancePanel.Controls.Add(new Label
                        {
                            Text = selected[0].Value.Text + ": " + raceTotal,
                            AutoSize = true,
                            Location = new Point(0, 8),
                            Font = balanceBold
                        });
                        import.Enabled = true;
                        previewButton.Enabled = true;
                        return;
                    }
                    // Lays the fields out in rows of three, each column 190 pixels wide. Example:
                    // the fifth type (i = 4) lands in column 1 of row 1, with its label at x 190,
                    // y 39 and its field at x 295, y 36. Six types fill two rows, above the total
                    // at y 70.
                    for (int i = 0; i < selected.Count; i++)
                    {
                        int column = i % 3;
                        int line = i / 3;
                        int x = column * 190;
                        Label label = new Label { Text = selected[i].Value.Text, AutoSize = true, Location = new Point(x, line * 34 + 5) };
                        NumericUpDown field = new NumericUpDown { Minimum = 0, Maximum = 200, Value = 0, Location = new Point(x + 105, line * 34 + 2), Width = 60 };
                        typeCountFields[selected[i].Key] = field;
                        balancePanel.Controls.Add(label); balancePanel.Controls.Add(field);
                    }
                    balanceTotal = new Label { AutoSize = true, Location = new Point(0, 70), Font = balanceBold };
                    balancePanel.Controls.Add(balanceTotal);
                    // Sums the fields into requestedTypeCounts and validates the sum against the
                    // race count. Example: 36 races with minimums of 10 and 8 shows "Minimums: 18
                    // / 36 (18 auto-filled)"; a total of 40 turns the line red and disables both
                    // buttons.
                    Action updateTotal = delegate
                    {
                        requestedTypeCounts.Clear();
                        int requested = 0;
                        foreach (KeyValuePair<string, NumericUpDown> pair in typeCountFields)
                        {
                            int value = (int)pair.Value.Value;
                            requestedTypeCounts[pair.Key] = value;
                            requested += value;
                        }
                        bool valid = requested <= raceTotal;
                        int free = Math.Max(0, raceTotal - requested);
                        balanceTotal.Text = "Minimums: " + requested + " / " + raceTotal + (valid ? "  (" + free + " auto-filled)" : "  - minimums exceed race count");
                        balanceTotal.ForeColor = valid ? ThemeText : Color.FromArgb(255, 120, 120);
                        import.Enabled = valid;
                        previewButton.Enabled = valid;
                    };
                    foreach (NumericUpDown field in typeCountFields.Values) field.ValueChanged += delegate { updateTotal(); };
                    updateTotal();
                };
                // Dirt is left out on purpose: toggling it changes no track type, so the minimum
                // fields do not need rebuilding.
                foreach (CheckBox typeBox in new CheckBox[] { useShort, useMile, useMedium, useLong, useSuper, useRoad }) typeBox.CheckedChanged += delegate { syncBalanceControls(); };
                count.ValueChanged += delegate { syncBalanceControls(); };
                syncBalanceControls();
                // Puts the saved minimums into the freshly built fields. Saved types that are not
                // currently checked have no field and are skipped.
                if (editExisting && lastGeneratorSettings != null)
                {
                    foreach (KeyValuePair<string, int> previousPair in lastGeneratorSettings.MinimumTypeCounts)
                    {
                        NumericUpDown field;
                        if (typeCountFields.TryGetValue(previousPair.Key, out field)) field.Value = Math.Max(field.Minimum, Math.Min(field.Maximum, previousPair.Value));
                    }
                }
                Func<bool> styleUsesReference = delegate { return authenticity.SelectedIndex == 2 || authenticity.SelectedIndex == 3; };
                Func<bool> historicalStyleSelected = delegate { return authenticity.SelectedIndex == 3; };
                Func<bool> fantasyPoolSelected = delegate { return category.SelectedIndex == 1; };
                Action syncReferenceRaceCount = null;
                Action syncStyleControls = null;
                // Enables the match-count option only for Real Season Mix, and locks the race
                // count when it is in use. Historical Season disables the count outright. When
                // matching, the race count becomes the reference schedule's length, clamped to
                // 1–200. A zero-length result leaves the current value unchanged, but the field is
                // still locked.
                syncReferenceRaceCount = delegate
                {
                    bool historical = historicalStyleSelected();
                    bool reference = styleUsesReference();
                    matchReferenceCount.Enabled = reference && !historical;
                    if (!reference || historical) matchReferenceCount.Checked = false;
                    if (historical)
                    {
                        count.Enabled = false;
                        return;
                    }
                    if (!matchReferenceCount.Checked)
                    {
                        count.Enabled = true;
                        return;
                    }
                    int referenceRaceCount = ScheduleDatabase.Get(templateSeries.SelectedIndex == 1 ? "xfinity" : templateSeries.SelectedIndex == 2 ? "trucks" : "cup", (int)eraYear.Value).Count;
                    // Setting count.Value raises ValueChanged, which rebuilds the balance panel
                    // and clears any minimums entered so far.
                    if (referenceRaceCount > 0) count.Value = Math.Max(count.Minimum, Math.Min(count.Maximum, referenceRaceCount));
                    count.Enabled = false;
                };
                // Central switch for style-dependent controls. Historical Season disables the
                // pool, lighting, types, repeat and replace controls plus Preview; the minimum
                // group is enabled only for Balanced. The reference series and year are enabled
                // for both reference styles.
                syncStyleControls = delegate
                {
                    bool historical = historicalStyleSelected();
                    bool fantasy = fantasyPoolSelected();
                    bool referenceSelected = authenticity.SelectedIndex == 2;
                    bool balanced = authenticity.SelectedIndex == 0;
                    bool reference = historical || referenceSelected;
                    bool flowSelected = !historical;
                    // Vary-track-types is offered only for the Random ordering, and never in
                    // historical mode.
                    bool naturalSequence = flowSelected && order.SelectedIndex == 3;
                    referenceLabel.Enabled = reference;
                    seriesLabel.Enabled = reference;
                    templateSeries.Enabled = reference;
                    generatorYearLabel.Enabled = reference;
                    eraYear.Enabled = reference;
                    eraHelp.Enabled = reference;
                    seasonFlowLabel.Visible = flowSelected;
                    order.Visible = flowSelected;
                    order.Enabled = flowSelected;
                    category.Enabled = !historical;
                    lighting.Enabled = !historical;
                    avoidConsecutive.Enabled = !historical && naturalSequence;
                    types.Enabled = !historical;
                    dupGroup.Enabled = !historical;
                    clearFirst.Enabled = !historical;
                    previewButton.Enabled = !historical;
                    balanceGroup.Enabled = !historical && balanced;
                    balanceHint.Text = balanced
                        ? "Balanced only: 0 = no minimum. Higher values guarantee that many races when possible."
                        : authenticity.SelectedIndex == 1 ? "Random selection ignores minimum track-type counts so the chosen race lineup stays random."
                        : referenceSelected ? "Real Season Mix follows the selected real season's track-type rhythm instead of minimum counts."
                        : "Historical Season uses the real schedule and does not use track-type minimums.";
                    eraHelp.Text = historical ? "Select the exact historical series and season to load."
                        : referenceSelected ? "Select the real season whose track-type rhythm will guide selection."
                        : "Used only by Real Season Mix and Historical Season.";
                    import.Text = historical ? "Load Historical" : fantasy ? "Generate Fantasy" : "Generate";
                    // Historical loading needs no track types, so Generate stays enabled even with
                    // every type unchecked. In the other modes syncBalanceControls decides, which
                    // also rebuilds and zeroes the minimum fields.
                    if (historical)
                    {
                        import.Enabled = true;
                        previewButton.Enabled = false;
                    }
                    else
                        syncBalanceControls();
                    syncReferenceRaceCount();
                };
                matchReferenceCount.CheckedChanged += delegate { syncReferenceRaceCount(); };
                eraYear.ValueChanged += delegate { syncReferenceRaceCount(); };
                templateSeries.SelectedIndexChanged += delegate { syncReferenceRaceCount(); };
                authenticity.SelectedIndexChanged += delegate { syncStyleControls(); };
                category.SelectedIndexChanged += delegate { syncStyleControls(); };
                order.SelectedIndexChanged += delegate { syncStyleControls(); };
                // The initial sync runs after all handlers are wired. Because it rebuilds the
                // balance panel, it discards the minimums restored earlier.
                syncStyleControls();
                // Reapplies the saved minimums and the Regenerate wording, since the style sync
                // above just reset both.
                if (editExisting && lastGeneratorSettings != null)
                {
                    foreach (KeyValuePair<string, int> previousPair in lastGeneratorSettings.MinimumTypeCounts)
                    {
                        NumericUpDown field;
                        if (typeCountFields.TryGetValue(previousPair.Key, out field)) field.Value = Math.Max(field.Minimum, Math.Min(field.Maximum, previousPair.Value));
                    }
                    if (fantasyPoolSelected() && !historicalStyleSelected()) import.Text = "Regenerate Fantasy";
                    else if (!historicalStyleSelected()) import.Text = "Regenerate";
                }
                // Shows or hides the repeat options and resizes the layout to fit. Enabling grows
                // the group from 58 to 248 pixels and moves the controls below down by 190, giving
                // a client height of 858 instead of 668.
                allowRepeats.CheckedChanged += delegate
                {
                    bool enabled = allowRepeats.Checked;
                    maxVisitsLabel.Enabled = enabled;
                    maxVisitsLabel.Visible = enabled;
                    maxPerVenue.Enabled = enabled;
                    maxPerVenue.Visible = enabled;
                    spreadDuplicates.Enabled = enabled;
                    spreadDuplicates.Visible = enabled;
                    repeatTypesLabel.Enabled = enabled;
                    repeatTypesLabel.Visible = enabled;
                    preferredRepeatTypes.Enabled = enabled;
                    preferredRepeatTypes.Visible = enabled;
                    preferredLabel.Enabled = enabled;
                    preferredLabel.Visible = enabled;
                    preferredDuplicates.Enabled = enabled;
                    preferredDuplicates.Visible = enabled;
                    dupGroup.Height = enabled ? 248 : 58;
                    clearFirst.Location = new Point(18, enabled ? 766 : 576);
                    generatorHelp.Location = new Point(18, enabled ? 808 : 618);
                    previewButton.Location = new Point(320, enabled ? 808 : 618);
                    import.Location = new Point(436, enabled ? 808 : 618);
                    cancel.Location = new Point(552, enabled ? 808 : 618);
                    dialog.ClientSize = new Size(650, enabled ? 858 : 668);
                };
                // Toggle twice so a restored edit dialog runs the same layout change as user input.
                if (editExisting && lastGeneratorSettings != null)
                {
                    bool restoredAllowRepeats = allowRepeats.Checked;
                    allowRepeats.Checked = !restoredAllowRepeats;
                    allowRepeats.Checked = restoredAllowRepeats;
                }

                Func<List<TrackEntry>> buildPreviewSelection = delegate
                {
                    // This mirrors the generation path without changing the
                    // active schedule.
                    List<string> previewAllowed = new List<string>();
                    if (useShort.Checked) previewAllowed.Add("Short Track");
                    if (useMile.Checked) previewAllowed.Add("Mile Oval");
                    if (useMedium.Checked) previewAllowed.Add("Medium Oval");
                    if (useLong.Checked) previewAllowed.Add("Long Oval");
                    if (useSuper.Checked) previewAllowed.Add("Superspeedway");
                    if (useRoad.Checked) previewAllowed.Add("Road Course");
                    List<string> previewPreferred = preferredDuplicates.CheckedItems.Cast<object>().Select(x => x.ToString()).ToList();
                    List<string> previewPreferredTypes = preferredRepeatTypes.CheckedItems.Cast<object>().Select(x => x.ToString()).ToList();

                    // The filters run in this order: pool category, allowed types with the dirt
                    // exclusion, the fantasy-only restriction, then lighting. Favourite venues are
                    // sorted to the front, then tracks are sorted by natural name order.
                    List<TrackEntry> previewPool = FilterImportCandidates(candidates, category.SelectedIndex);
                    previewPool = previewPool.Where(t => previewAllowed.Contains(GetEffectiveTrackType(t)) && (useDirt.Checked || !string.Equals(GetEffectiveTrackSurface(t), "Dirt", StringComparison.OrdinalIgnoreCase))).ToList();
                    if (fantasyPoolSelected()) previewPool = previewPool.Where(t => IsSeasonFantasyTrack(t)).ToList();
                    previewPool = ApplyLightingPreference(previewPool, lighting.SelectedIndex);
                    previewPool = previewPool.OrderByDescending(t => favoriteVenueKeys.Contains(NormalizeVenueKey(t))).ThenBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase).ToList();

                    string previewSeries = templateSeries.SelectedIndex == 1 ? "xfinity" : templateSeries.SelectedIndex == 2 ? "trucks" : "cup";
                    // Reference styles pass the chosen era year, and other styles pass the custom
                    // season year. With repeats off the per-venue maximum is 1.
                    List<TrackEntry> previewSchedule = BuildScheduleByStyle(previewPool, (int)count.Value, authenticity.SelectedIndex, styleUsesReference(), previewSeries, styleUsesReference() ? (int)eraYear.Value : (int)customYear.Value, order.SelectedIndex, avoidConsecutive.Checked, allowRepeats.Checked, allowRepeats.Checked ? (int)maxPerVenue.Value : 1);
                    // A required minimum of 2 is passed only when repeats are allowed; 0
                    // otherwise.
                    int previewMinimum = allowRepeats.Checked ? 2 : 0;
                    previewSchedule = ApplyDuplicatePolicy(previewPool, previewSchedule, (int)count.Value, previewMinimum, allowRepeats.Checked ? (int)maxPerVenue.Value : 1, previewPreferred, previewPreferredTypes, spreadDuplicates.Checked);
                    // Type minimums are applied only in Balanced style, using the live
                    // requestedTypeCounts dictionary.
                    List<TrackEntry> adjustedPreview = authenticity.SelectedIndex == 0
                        ? ApplyTrackTypeTargets(previewPool, previewSchedule, requestedTypeCounts, (int)count.Value, avoidConsecutive.Checked, allowRepeats.Checked, allowRepeats.Checked ? (int)maxPerVenue.Value : 1, previewPreferred, previewPreferredTypes)
                        : previewSchedule;
                    if (fantasyPoolSelected()) MarkFantasyScheduleReasons(adjustedPreview);
                    // Season flow orders the final lineup. The historical check is defensive,
                    // since Preview is disabled in that style.
                    if (!historicalStyleSelected()) adjustedPreview = ApplySeasonFlow(adjustedPreview, order.SelectedIndex, styleUsesReference() ? (int)eraYear.Value : (int)customYear.Value, avoidConsecutive.Checked);
                    return adjustedPreview;
                };
                previewButton.Click += delegate
                {
                    List<TrackEntry> preview = buildPreviewSelection();
                    // An empty preview is reported here and nothing is passed on.
                    if (preview.Count == 0)
                    {
                        MessageBox.Show("No tracks matched those generator settings.");
                        return;
                    }
                    ConfirmGeneratedSeasonPreview(preview, true);
                };
                ApplyDarkTheme(dialog);
                // Set after ApplyDarkTheme, so the generator background is the colour left on the
                // dialog.
                dialog.BackColor = GeneratorBackground;
                DialogResult dialogResult = dialog.ShowDialog(this);
                // Retry comes only from the change-folder button. A valid folder is saved and the
                // dialog reopens with fresh candidates. This instance's settings are not saved
                // first, so the new dialog starts from defaults or from lastGeneratorSettings. An
                // invalid path simply ends the method.
                if (dialogResult == DialogResult.Retry)
                {
                    string selectedFolder = dialog.Tag as string;
                    if (!string.IsNullOrWhiteSpace(selectedFolder) && Directory.Exists(selectedFolder))
                    {
                        lastTracksFolder = selectedFolder;
                        SavePreferences();
                        UpdateSeasonGeneratorSourceLabel(null);
                        ShowCustomImportDialog(editExisting);
                    }
                    return;
                }
                // Cancel or closing the window leaves the schedule and saved settings unchanged.
                if (dialogResult != DialogResult.OK) return;

                // Settings are captured and saved before any generation, so they are remembered
                // for historical loads too, and even if generation later finds no tracks.
                // MaximumVisits is stored even when repeats are off.
                GeneratorSettings remembered = new GeneratorSettings();
                remembered.CategoryIndex = category.SelectedIndex;
                remembered.StyleIndex = authenticity.SelectedIndex;
                remembered.SeriesIndex = templateSeries.SelectedIndex;
                remembered.EraYear = (int)eraYear.Value;
                remembered.OrderIndex = order.SelectedIndex;
                remembered.LightingIndex = lighting.SelectedIndex;
                remembered.RaceCount = (int)count.Value;
                remembered.MatchReferenceCount = matchReferenceCount.Checked;
                remembered.VaryTrackTypes = avoidConsecutive.Checked;
                remembered.UseShort = useShort.Checked; remembered.UseMile = useMile.Checked; remembered.UseMedium = useMedium.Checked; remembered.UseLong = useLong.Checked; remembered.UseSuper = useSuper.Checked; remembered.UseRoad = useRoad.Checked; remembered.UseDirt = useDirt.Checked;
                remembered.AllowRepeats = allowRepeats.Checked;
                remembered.MaximumVisits = (int)maxPerVenue.Value;
                remembered.SpreadRepeats = spreadDuplicates.Checked;
                remembered.ReplaceCurrent = clearFirst.Checked;
                // Holds whatever the last balance sync produced: the race total for a single type,
                // the field values for several types, or nothing when no type was checked.
                foreach (KeyValuePair<string, int> pair in requestedTypeCounts) remembered.MinimumTypeCounts[pair.Key] = pair.Value;
                foreach (object item in preferredDuplicates.CheckedItems) remembered.PreferredRepeatVenues.Add(item.ToString());
                foreach (object item in preferredRepeatTypes.CheckedItems) remembered.PreferredRepeatTypes.Add(item.ToString());
                lastGeneratorSettings = remembered;
                SavePreferences();
                string chosenSeriesKey = templateSeries.SelectedIndex == 1 ? "xfinity" : templateSeries.SelectedIndex == 2 ? "trucks" : "cup";
                // Historical Season skips the progress reporting and the generation pipeline
                // entirely below.
                if (historicalStyleSelected())
                {
                    BuildExactHistoricalCustomSeason(chosenSeriesKey, (int)eraYear.Value);
                    return;
                }
                // Generated seasons leave historical mode, and the modified flag is reset so this
                // schedule is not treated as an edited historical season.
                SetHistoricalSeasonMode(false);
                historicalSeasonModified = false;
                BeginStatusProgress("Generating season...", false);
                UpdateStatusProgress("Preparing track-type and surface filters...", 8);
                // Generation runs on the UI thread, so pumping messages lets the status text and
                // progress repaint between stages.
                Application.DoEvents();

                List<string> allowed = new List<string>();
                if (useShort.Checked) allowed.Add("Short Track");
                if (useMile.Checked) allowed.Add("Mile Oval");
                if (useMedium.Checked) allowed.Add("Medium Oval");
                if (useLong.Checked) allowed.Add("Long Oval");
                if (useSuper.Checked) allowed.Add("Superspeedway");
                if (useRoad.Checked) allowed.Add("Road Course");
                List<string> selectedPreferred = preferredDuplicates.CheckedItems.Cast<object>().Select(x => x.ToString()).ToList();
                List<string> selectedPreferredTypes = preferredRepeatTypes.CheckedItems.Cast<object>().Select(x => x.ToString()).ToList();
                // The pool is rebuilt with the same filters the preview uses, rather than reusing
                // any earlier preview result.
                List<TrackEntry> pool = FilterImportCandidates(candidates, category.SelectedIndex).Where(t => allowed.Contains(GetEffectiveTrackType(t)) && (useDirt.Checked || !string.Equals(GetEffectiveTrackSurface(t), "Dirt", StringComparison.OrdinalIgnoreCase))).ToList();
                if (fantasyPoolSelected()) pool = pool.Where(t => IsSeasonFantasyTrack(t)).ToList();
                UpdateStatusProgress("Filtered to " + pool.Count + (fantasyPoolSelected() ? " Fantasy" : "") + " eligible installed tracks...", 24);
                Application.DoEvents();
                pool = ApplyLightingPreference(pool, lighting.SelectedIndex);
                pool = pool.OrderByDescending(t => favoriteVenueKeys.Contains(NormalizeVenueKey(t))).ThenBy(t => NaturalKey(t.TrackName), StringComparer.OrdinalIgnoreCase).ToList();
                UpdateStatusProgress("Building the season lineup...", 38);
                Application.DoEvents();
                // Same arguments as the preview path: the reference year for reference styles, the
                // custom year otherwise, and a venue maximum of 1 when repeats are off.
                List<TrackEntry> finalSchedule = BuildScheduleByStyle(pool, (int)count.Value, authenticity.SelectedIndex, styleUsesReference(), chosenSeriesKey, styleUsesReference() ? (int)eraYear.Value : (int)customYear.Value, order.SelectedIndex, avoidConsecutive.Checked, allowRepeats.Checked, allowRepeats.Checked ? (int)maxPerVenue.Value : 1);
                UpdateStatusProgress("Applying venue and repeat rules...", 58);
                Application.DoEvents();
                int minimum = allowRepeats.Checked ? 2 : 0;
                finalSchedule = ApplyDuplicatePolicy(pool, finalSchedule, (int)count.Value, minimum, allowRepeats.Checked ? (int)maxPerVenue.Value : 1, selectedPreferred, selectedPreferredTypes, spreadDuplicates.Checked);
                UpdateStatusProgress("Balancing requested NR2003 track types...", 72);
                Application.DoEvents();
                // Outside Balanced style the balance message is cleared, so the checks below
                // cannot show text left from an earlier Balanced run.
                if (authenticity.SelectedIndex == 0)
                    finalSchedule = ApplyTrackTypeTargets(pool, finalSchedule, requestedTypeCounts, (int)count.Value, avoidConsecutive.Checked, allowRepeats.Checked, allowRepeats.Checked ? (int)maxPerVenue.Value : 1, selectedPreferred, selectedPreferredTypes);
                else
                    lastTrackTypeBalanceMessage = "";
                // The method returns before ClearCustom, so the current custom schedule is kept
                // when nothing could be generated.
                if (finalSchedule.Count == 0)
                {
                    UpdateStatusProgress("No eligible tracks matched the requested settings.", 0);
                    MessageBox.Show(string.IsNullOrWhiteSpace(lastTrackTypeBalanceMessage) ? "No eligible tracks could be used with the current track-type and repeat settings." : lastTrackTypeBalanceMessage, "Unable to generate season", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (fantasyPoolSelected()) MarkFantasyScheduleReasons(finalSchedule);
                finalSchedule = ApplySeasonFlow(finalSchedule, order.SelectedIndex, styleUsesReference() ? (int)eraYear.Value : (int)customYear.Value, avoidConsecutive.Checked);
                if (!string.IsNullOrWhiteSpace(lastTrackTypeBalanceMessage)) MessageBox.Show(lastTrackTypeBalanceMessage, "Track balance adjusted", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // A short lineup is still added; the message only reports the gap. Example: 30 of
                // 36 races.
                if (finalSchedule.Count < (int)count.Value)
                {
                        MessageBox.Show("The app could only create " + finalSchedule.Count + " of " + count.Value + " races with the current eligible tracks and venue limits. Choose additional repeat track types or specific venues, increase Maximum visits per venue, select more track types, or lower the race count.", "Schedule shortened", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // When unchecked, the new races are appended after the existing ones and numbered
                // and dated from them.
                if (clearFirst.Checked) ClearCustom();
                // Reference styles make the custom season year follow the chosen era year, clamped
                // to customYear's own range.
                if (styleUsesReference())
                    customYear.Value = Math.Max(customYear.Minimum, Math.Min(customYear.Maximum, eraYear.Value));
                // The start date is recomputed from the custom year, which may just have changed
                // above.
                customFirstDate.Value = GeneratedSeasonStartDate((int)customYear.Value);
                int added = 0;
                // Build the whole season with list-change events suspended,
                // then reset the bindings once after generation finishes.
                customTracks.RaiseListChangedEvents = false;
                try
                {
                    foreach (TrackEntry source in finalSchedule)
                    {
                        // The adding phase maps onto 82–96 percent using integer division.
                        // Example: with 36 races the first step gives 82 + 14/36 = 82 and the last
                        // gives 82 + 14 = 96.
                        int addingPercent = 82 + ((added + 1) * 14 / Math.Max(1, finalSchedule.Count));
                        UpdateStatusProgress("Adding race " + (added + 1) + " of " + finalSchedule.Count + ": " + source.TrackName, addingPercent);
                        // Each source entry is cloned, so the candidates and the pool stay
                        // unmodified while the type hint, fantasy flag, order and date are set on
                        // the copy.
                        TrackEntry destination = CloneTrack(source);
                        destination.TrackTypeHint = TrackTypeCodeText(GetEffectiveTrackType(destination));
                        destination.IsFantasy = IsSeasonFantasyTrack(destination);
                        destination.Order = customTracks.Count + 1;
                        // The first race of an empty list takes the season start date; each later
                        // race falls seven days after the previous last entry. Example: a start of
                        // 16 February gives 23 February for the second race.
                        destination.RaceDate = customTracks.Count == 0 ? customFirstDate.Value.Date : customTracks[customTracks.Count - 1].RaceDate.AddDays(7);
                        customTracks.Add(destination);
                        // The stored path is absolute without a trailing separator, so
                        // "C:\Tracks\atlanta\" and "C:\Tracks\atlanta" are recorded the same way.
                        customPaths.Add(Path.GetFullPath(destination.FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        added++;
                        // Pumps messages after every second race to keep the window responsive
                        // while adding.
                        if ((added & 1) == 0) Application.DoEvents();
                    }
                }
                finally
                {
                    // Runs even if cloning or adding throws, so the list never stays muted.
                    customTracks.RaiseListChangedEvents = true;
                }
                // A single reset tells bound controls about every race added while notifications
                // were off.
                customTracks.ResetBindings();
                RefreshCustomOrder();
                ApplyWeeklyDates();
                // The race-count control follows the list size, capped at its maximum; an empty
                // list leaves it unchanged.
                if (customTracks.Count > 0) customRaceCount.Value = Math.Min(customRaceCount.Maximum, customTracks.Count);
                UpdateCustomScrollBars();
                string summary;
                // Real Season Mix names the reference year and series; the other styles report the
                // style name and repeat setting, for example "Generated 36 races using Balanced
                // style / no repeat venues."
                if (authenticity.SelectedIndex != 2)
                    summary = "Generated " + added + " races using " + authenticity.SelectedItem?.ToString() + " style" + (allowRepeats.Checked ? " / repeat venues allowed." : " / no repeat venues.");
                else
                    summary = "Generated a " + added + "-race Real Season Mix based on the " + eraYear.Value + " " + SeriesDisplayName(chosenSeriesKey) + " schedule.";
                EndStatusProgress(summary);
            }
        }
    }
}
