/*
 * Restores generator settings from a semicolon-separated string and upgrades older layouts to the
 * current index scheme. It also moves the selected row in the historical or custom grid, and grows
 * or trims the custom schedule to a requested race count by cycling clones of the existing tracks.
 * It also builds the scrolling generator help dialog. The help helpers share a vertical cursor
 * passed by ref, so each section or row is placed below the previous one. After theming, Tag
 * strings on the panels decide which panels get their colors set again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Fields 0–17 are required, so fewer than 18 parts returns null, as does any exception.
        /// Field 18 holds minimum type counts, 19 preferred venues, 20 preferred types and 21–23
        /// the separate oval flags. Field 24 is a layout marker from "2" to "5", with "5" current.
        /// Any other marker, or none, is treated as the oldest layout. Each step below runs in
        /// order, so a value from an old layout passes through every remap that its layout falls
        /// under.
        /// </summary>
        private static GeneratorSettings DeserializeGeneratorSettings(string text)
        {
            try
            {
                // A null text becomes one empty part, which fails the length check and returns
                // null.
                string[] parts = (text ?? string.Empty).Split(';');
                if (parts.Length < 18)
                    return null;
                GeneratorSettings settings = new GeneratorSettings();
                // int.TryParse writes 0 to its out field when parsing fails, so an unreadable
                // number becomes 0. EraYear, RaceCount and MaximumVisits are lifted to defaults at
                // the end.
                int.TryParse(parts[0], out settings.CategoryIndex);
                int.TryParse(parts[1], out settings.StyleIndex);
                int.TryParse(parts[2], out settings.SeriesIndex);
                int.TryParse(parts[3], out settings.EraYear);
                int.TryParse(parts[4], out settings.OrderIndex);
                int.TryParse(parts[5], out settings.LightingIndex);
                int.TryParse(parts[6], out settings.RaceCount);
                settings.MatchReferenceCount = parts[7] == "1";
                settings.VaryTrackTypes = parts[8] == "1";
                settings.UseSuper = parts[9] == "1";
                // Older layouts stored one intermediate flag, which is copied to all three oval
                // types. Layouts with marker 2–5 overwrite these from fields 21–23.
                bool oldIntermediate = parts[10] == "1";
                settings.UseMile = oldIntermediate;
                settings.UseMedium = oldIntermediate;
                settings.UseLong = oldIntermediate;
                settings.UseShort = parts[11] == "1";
                settings.UseRoad = parts[12] == "1";
                settings.UseDirt = parts[13] == "1";
                settings.AllowRepeats = parts[14] == "1";
                int.TryParse(parts[15], out settings.MaximumVisits);
                settings.SpreadRepeats = parts[16] == "1";
                settings.ReplaceCurrent = parts[17] == "1";
                // Only one of these four flags can be true, because field 24 is compared against
                // distinct strings.
                bool currentVersion = parts.Length > 24 && parts[24] == "5";
                bool version4 = parts.Length > 24 && parts[24] == "4";
                bool version3 = parts.Length > 24 && parts[24] == "3";
                bool version2 = parts.Length > 24 && parts[24] == "2";
                if (currentVersion || version4 || version3 || version2)
                {
                    settings.UseMile = parts[21] == "1";
                    settings.UseMedium = parts[22] == "1";
                    settings.UseLong = parts[23] == "1";
                }
                else if (settings.CategoryIndex == 1) settings.CategoryIndex = 5;
                else if (settings.CategoryIndex == 2) settings.CategoryIndex = 0;
                else if (settings.CategoryIndex == 3) settings.CategoryIndex = 1;
                else if (settings.CategoryIndex == 4) settings.CategoryIndex = 6;
                else if (settings.CategoryIndex == 5) settings.CategoryIndex = 7;
                // Entries are comma-separated "name:count" pairs with a URI-escaped name. Older
                // names Short and Road are renamed, and Intermediate and Dirt are skipped. Names
                // that normalize to UnknownManagerTrackType are dropped.
                if (parts.Length > 18 && !string.IsNullOrWhiteSpace(parts[18]))
                {
                    foreach (string raw in parts[18].Split(','))
                    {
                        // The last colon splits name from count, so "Mile%20Oval:3" yields name
                        // "Mile Oval" and count 3. A colon at position 0 means an empty name, and
                        // that entry is skipped.
                        int colon = raw.LastIndexOf(':');
                        int n;
                        if (colon > 0 && int.TryParse(raw.Substring(colon + 1), out n))
                        {
                            string name = Uri.UnescapeDataString(raw.Substring(0, colon));
                            if (string.Equals(name, "Short", StringComparison.OrdinalIgnoreCase))
                                name = "Short Track";
                            else if (string.Equals(name, "Road", StringComparison.OrdinalIgnoreCase))
                                name = "Road Course";
                            else if (string.Equals(name, "Intermediate", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(name, "Dirt", StringComparison.OrdinalIgnoreCase))
                                continue;
                            // Normalization runs only after the legacy renames, so "Short" reaches
                            // it as "Short Track".
                            name = NormalizeManagerTrackType(name);
                            if (!string.Equals(name, UnknownManagerTrackType, StringComparison.OrdinalIgnoreCase))
                                settings.MinimumTypeCounts[name] = n;
                        }
                    }
                }
                // Venue names are pipe-separated and URI-unescaped, and are added with no
                // normalization or filtering.
                if (parts.Length > 19 && !string.IsNullOrWhiteSpace(parts[19]))
                {
                    foreach (string raw in parts[19].Split('|'))
                        settings.PreferredRepeatVenues.Add(Uri.UnescapeDataString(raw));
                }
                // Type ids are pipe-separated. Intermediate expands into the three oval types,
                // Short and Road are renamed and Dirt is dropped. Unlike field 18, other ids are
                // added even if they normalize to the unknown type.
                if (parts.Length > 20 && !string.IsNullOrWhiteSpace(parts[20]))
                {
                    foreach (string raw in parts[20].Split('|'))
                    {
                        string id = Uri.UnescapeDataString(raw);
                        if (string.Equals(id, "Intermediate", StringComparison.OrdinalIgnoreCase))
                        {
                            settings.PreferredRepeatTypes.Add("Mile Oval");
                            settings.PreferredRepeatTypes.Add("Medium Oval");
                            settings.PreferredRepeatTypes.Add("Long Oval");
                        }
                        else if (string.Equals(id, "Short", StringComparison.OrdinalIgnoreCase))
                            settings.PreferredRepeatTypes.Add("Short Track");
                        else if (string.Equals(id, "Road", StringComparison.OrdinalIgnoreCase))
                            settings.PreferredRepeatTypes.Add("Road Course");
                        else if (!string.Equals(id, "Dirt", StringComparison.OrdinalIgnoreCase))
                            settings.PreferredRepeatTypes.Add(NormalizeManagerTrackType(id));
                    }
                }
                // Layouts before marker 3 fold style 4 into 0 and styles 5 and above into 4. They
                // also shift order indices of 3 and above up one slot.
                if (!version3 && !version4 && !currentVersion)
                {
                    if (settings.StyleIndex == 4) settings.StyleIndex = 0;
                    else if (settings.StyleIndex >= 5) settings.StyleIndex = 4;
                    if (settings.OrderIndex >= 3) settings.OrderIndex++;
                }
                if (!version4 && !currentVersion)
                {
                    if (settings.OrderIndex == 2) settings.OrderIndex = 1;
                    else if (settings.OrderIndex == 3) settings.OrderIndex = 2;
                    else if (settings.OrderIndex == 4) settings.OrderIndex = 3;
                    else if (settings.OrderIndex != 0) settings.OrderIndex = 0;
                }
                // All non-current layouts shift category up one, capped at 8, with zero or
                // negative clamped to 0. Style 4 becomes style 0 with category 1, and any style
                // above 4 becomes 0.
                if (!currentVersion)
                {
                    int oldCategory = settings.CategoryIndex;
                    // For example, a marker-4 category of 2 becomes 3, and a category of 8 stays
                    // 8.
                    settings.CategoryIndex = oldCategory <= 0 ? 0 : Math.Min(8, oldCategory + 1);
                    if (settings.StyleIndex == 4)
                    {
                        settings.StyleIndex = 0;
                        settings.CategoryIndex = 1;
                    }
                    else if (settings.StyleIndex > 3)
                        settings.StyleIndex = 0;
                }
                // These floors also catch the zeros left by failed parses. For example, an empty
                // race-count field loads as 36.
                if (settings.EraYear < 1949) settings.EraYear = 2003;
                if (settings.RaceCount < 1) settings.RaceCount = 36;
                if (settings.MaximumVisits < 2) settings.MaximumVisits = 2;
                return settings;
            }
            catch { return null; }
        }

        /// <summary>
        /// Moves the current row by direction, typically -1 or +1. A target outside the list does
        /// nothing. The Order values are then renumbered from 1 and the row stays selected at its
        /// new position.
        /// </summary>
        private void MoveHistoricalSelected(int direction)
        {
            if (historicalGrid.CurrentRow == null) return;
            HistoricalRow row = historicalGrid.CurrentRow.DataBoundItem as HistoricalRow;
            if (row == null) return;
            int oldIndex = historicalRows.IndexOf(row);
            int newIndex = oldIndex + direction;
            if (newIndex < 0 || newIndex >= historicalRows.Count) return;
            // Change events are muted so the grid never sees the list with the row removed. Only
            // the single ResetBindings below refreshes it.
            historicalRows.RaiseListChangedEvents = false;
            historicalRows.RemoveAt(oldIndex);
            historicalRows.Insert(newIndex, row);
            historicalRows.RaiseListChangedEvents = true;
            // Order is rebuilt from list position, so moving the third row up gives it Order 2 and
            // the displaced row Order 3.
            for (int index = 0; index < historicalRows.Count; index++)
                historicalRows[index].Order = index + 1;
            historicalRows.ResetBindings();
            historicalGrid.ClearSelection();
            // Rows are reselected by index, which relies on the grid rows following list order
            // after the reset.
            historicalGrid.Rows[newIndex].Selected = true;
            historicalGrid.CurrentCell = historicalGrid.Rows[newIndex].Cells[0];
            // Row colors are applied again after the rebind.
            ColorHistoricalRows();
        }

        /// <summary>
        /// Same move as the historical grid, but it is blocked when AllowHistoricalStructureChange
        /// refuses. Renumbering is left to RefreshCustomOrder.
        /// </summary>
        private void MoveCustomSelected(int direction)
        {
            if (!AllowHistoricalStructureChange()) return;
            if (customGrid.CurrentRow == null) return;
            TrackEntry track = customGrid.CurrentRow.DataBoundItem as TrackEntry;
            if (track == null) return;
            int oldIndex = customTracks.IndexOf(track);
            int newIndex = oldIndex + direction;
            if (newIndex < 0 || newIndex >= customTracks.Count) return;

            customTracks.RaiseListChangedEvents = false;
            customTracks.RemoveAt(oldIndex);
            customTracks.Insert(newIndex, track);
            customTracks.RaiseListChangedEvents = true;
            customTracks.ResetBindings();
            RefreshCustomOrder();
            customGrid.ClearSelection();
            customGrid.Rows[newIndex].Selected = true;
            customGrid.CurrentCell = customGrid.Rows[newIndex].Cells[0];
        }

        /// <summary>
        /// Copies only the properties listed here into a new TrackEntry. Any property not named
        /// stays at its default in the copy, so a new TrackEntry field has to be added here to
        /// survive duplication and resizing.
        /// </summary>
        private static TrackEntry CloneTrack(TrackEntry t)
        {
            return new TrackEntry
            {
                EventName = t.EventName,
                TrackFolder = t.TrackFolder,
                TrackName = t.TrackName,
                Location = t.Location,
                Laps = t.Laps,
                RaceDate = t.RaceDate,
                FolderPath = t.FolderPath,
                StartingGrid = t.StartingGrid,
                TrackLength = t.TrackLength,
                TrackTypeHint = t.TrackTypeHint,
                ChassisTypeHint = t.ChassisTypeHint,
                SurfaceHint = t.SurfaceHint,
                GenerationReason = t.GenerationReason,
                HistoricalVenueId = t.HistoricalVenueId,
                HistoricalVenueName = t.HistoricalVenueName,
                HistoricalMissing = t.HistoricalMissing,
                HistoricalSubstitution = t.HistoricalSubstitution,
                IsPapyrusStock = t.IsPapyrusStock,
                PapyrusStockId = t.PapyrusStockId,
                IsFantasy = t.IsFantasy
            };
        }

        private void ApplyCustomRaceCount()
        {
            if (!AllowHistoricalStructureChange()) return;
            int requestedCount = (int)customRaceCount.Value;
            if (customTracks.Count == 0)
            {
                MessageBox.Show("Add at least one track before setting the race count.");
                return;
            }

            if (requestedCount < customTracks.Count)
            {
                while (customTracks.Count > requestedCount)
                {
                    customTracks.RemoveAt(customTracks.Count - 1);
                }
            }
            else if (requestedCount > customTracks.Count)
            {
                // Clones are taken before adding, so the cycle reads the original tracks rather
                // than the growing list. For example, A,B,C with a request of 7 gives
                // A,B,C,A,B,C,A.
                List<TrackEntry> existing = customTracks.Select(CloneTrack).ToList();
                int index = 0;
                while (customTracks.Count < requestedCount)
                {
                    // Each added race is cloned again, so no two list entries share one TrackEntry
                    // object.
                    customTracks.Add(CloneTrack(existing[index % existing.Count]));
                    index++;
                }
            }

            // Order numbers and weekly dates are rebuilt for the new length.
            RefreshCustomOrder();
            ApplyWeeklyDates();
            statusLabel.Text = "Custom schedule set to " + requestedCount + " races.";
        }

        /// <summary>
        /// Draws a section heading at the shared cursor y and advances it by 49. A 12-pixel gap is
        /// added before every section except one starting at 116, which is where
        /// ShowSeasonGeneratorHelp starts its cursor.
        /// </summary>
        private void AddGeneratorHelpSection(Panel parent, ref int y, string heading, string subtitle)
        {
            if (y > 116) y += 12;

            Panel stripe = new Panel();
            stripe.Location = new Point(24, y + 2);
            stripe.Size = new Size(4, 35);
            stripe.BackColor = ThemeBrandRed;
            // The Tag lets ShowSeasonGeneratorHelp find this stripe after theming and color it red
            // again.
            stripe.Tag = "GeneratorHelpSectionStripe";
            parent.Controls.Add(stripe);

            Label headingLabel = new Label();
            headingLabel.Text = heading;
            headingLabel.AutoSize = true;
            headingLabel.Location = new Point(38, y);
            Font headingFont = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            headingLabel.Font = headingFont;
            // The label does not dispose a Font it was given, so the font is disposed together
            // with the label.
            headingLabel.Disposed += delegate { headingFont.Dispose(); };
            headingLabel.ForeColor = ThemeHeaderText;
            parent.Controls.Add(headingLabel);

            Label subtitleLabel = new Label();
            subtitleLabel.Text = subtitle;
            subtitleLabel.AutoSize = true;
            subtitleLabel.Location = new Point(38, y + 22);
            subtitleLabel.ForeColor = ThemeMutedText;
            parent.Controls.Add(subtitleLabel);

            y += 49;
        }

        /// <summary>
        /// Adds one 64-pixel bordered row with a bold heading on the left and wrapped text on the
        /// right. The cursor advances by 70, which leaves a 6-pixel gap.
        /// </summary>
        private void AddGeneratorHelpRow(Panel parent, ref int y, string heading, string explanation)
        {
            Panel row = new Panel();
            row.Location = new Point(24, y);
            row.Size = new Size(602, 64);
            row.BackColor = ThemeInput;
            row.BorderStyle = BorderStyle.FixedSingle;
            // The Tag marks the panel for the input background to be set again after theming.
            row.Tag = "GeneratorHelpRow";

            Label head = new Label();
            head.Text = heading;
            head.AutoSize = false;
            head.Location = new Point(16, 9);
            head.Size = new Size(175, 44);
            Font headFont = new Font("Segoe UI", 9f, FontStyle.Bold);
            head.Font = headFont;
            // Disposed alongside its label for the same reason as in the section helper.
            head.Disposed += delegate { headFont.Dispose(); };
            head.ForeColor = ThemeHeaderText;
            head.TextAlign = ContentAlignment.MiddleLeft;
            row.Controls.Add(head);

            Label text = new Label();
            text.Text = explanation;
            text.AutoSize = false;
            text.Location = new Point(199, 8);
            text.Size = new Size(384, 46);
            text.ForeColor = ThemeText;
            text.TextAlign = ContentAlignment.MiddleLeft;
            row.Controls.Add(text);

            parent.Controls.Add(row);
            y += 70;
        }

        /// <summary>
        /// Builds a modal help window and shows it, and the using block disposes it once the dialog
        /// closes. A scrolling content panel sits between a 5-pixel top stripe and a 56-pixel
        /// button bar, and anchors keep that layout if the size changes.
        /// </summary>
        private void ShowSeasonGeneratorHelp(Form owner)
        {
            using (Form helpForm = new Form())
            {
                helpForm.Text = "NR Season Generator v1.5 - Help";
                helpForm.StartPosition = FormStartPosition.CenterParent;
                helpForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                helpForm.MaximizeBox = false;
                helpForm.MinimizeBox = false;
                helpForm.ShowInTaskbar = false;
                helpForm.AutoScaleMode = AutoScaleMode.Dpi;
                helpForm.ClientSize = new Size(650, 600);
                helpForm.BackColor = ThemeBackground;
                helpForm.ForeColor = ThemeText;
                helpForm.Font = Font;
                helpForm.Icon = LoadAppIcon();
                helpForm.ShowIcon = true;

                Panel topStripe = new Panel();
                topStripe.Location = new Point(0, 0);
                topStripe.Size = new Size(helpForm.ClientSize.Width, 5);
                topStripe.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                topStripe.BackColor = ThemeBrandRed;

                Panel buttons = new Panel();
                // The button bar sits at the bottom of the 600-pixel client area, at 544.
                buttons.Location = new Point(0, helpForm.ClientSize.Height - 56);
                buttons.Size = new Size(helpForm.ClientSize.Width, 56);
                buttons.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                buttons.BackColor = ThemeSurface;

                Button closeButton = new Button();
                closeButton.Text = "Close";
                closeButton.Size = new Size(96, 32);
                // 114 pixels from the right edge leaves an 18-pixel margin beside the 96-pixel
                // button.
                closeButton.Location = new Point(buttons.Width - 114, 12);
                closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                // With this DialogResult, clicking Close ends the modal loop without a click
                // handler.
                closeButton.DialogResult = DialogResult.OK;
                buttons.Controls.Add(closeButton);

                Panel content = new Panel();
                content.Location = new Point(0, 5);
                // Fills the space between the stripe and the button bar, 539 pixels here.
                content.Size = new Size(helpForm.ClientSize.Width, buttons.Top - 5);
                content.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                content.AutoScroll = true;
                content.BackColor = ThemeBackground;

                Label titleLabel = new Label();
                titleLabel.Text = "SEASON GENERATOR HELP";
                titleLabel.AutoSize = true;
                titleLabel.Location = new Point(24, 20);
                titleLabel.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
                titleLabel.ForeColor = ThemeHeaderText;
                content.Controls.Add(titleLabel);

                Label introLabel = new Label();
                introLabel.Text = "The generator works in three steps: choose which tracks can be used, choose how the races are selected, then choose how the finished schedule is ordered.";
                introLabel.AutoSize = false;
                introLabel.Location = new Point(25, 55);
                introLabel.Size = new Size(600, 48);
                introLabel.ForeColor = ThemeMutedText;
                content.Controls.Add(introLabel);

                // The cursor starts below the intro label, which ends at 103. It starts at the
                // value AddGeneratorHelpSection treats as first, so the first heading gets no
                // extra gap.
                int y = 116;
                AddGeneratorHelpSection(content, ref y, "CORE CONTROLS", "The three controls that define a generated season");
                AddGeneratorHelpRow(content, ref y, "Track Pool", "Controls which installed tracks are eligible to be chosen.");
                AddGeneratorHelpRow(content, ref y, "Schedule Style", "Controls how NRSG chooses the race lineup from the eligible tracks.");
                AddGeneratorHelpRow(content, ref y, "Organization", "Controls only the final race order. It does not add, remove, or replace races.");

                AddGeneratorHelpSection(content, ref y, "TRACK POOL", "Choose which tracks are allowed into the selection pool");
                AddGeneratorHelpRow(content, ref y, "All Tracks", "Use all eligible installed tracks, still subject to the track-type and Dirt checkboxes below.");
                AddGeneratorHelpRow(content, ref y, "Fantasy Tracks", "Use only tracks classified as Fantasy.");
                AddGeneratorHelpRow(content, ref y, "Track-type pools", "Limit eligibility to Short Tracks, Mile Ovals, Medium Ovals, Long Ovals, Superspeedways, or Road Courses.");
                AddGeneratorHelpRow(content, ref y, "Dirt Tracks", "Use only tracks whose detected or manually overridden surface is Dirt.");
                AddGeneratorHelpRow(content, ref y, "Track types included", "These checkboxes further narrow which NR2003 track types are eligible. Dirt is controlled separately as a surface.");

                AddGeneratorHelpSection(content, ref y, "SCHEDULE STYLE", "Choose how NRSG selects the races");
                AddGeneratorHelpRow(content, ref y, "Balanced", "Build a varied lineup and honor the minimum track-type race counts when possible.");
                AddGeneratorHelpRow(content, ref y, "Random", "Choose the lineup randomly from the eligible pool. Minimum track-type counts do not rebalance it.");
                AddGeneratorHelpRow(content, ref y, "Real Season Mix", "Use the track-type rhythm of a selected real NASCAR season while choosing tracks from your own eligible library.");
                AddGeneratorHelpRow(content, ref y, "Historical Season", "Load the selected historical schedule and match its venues to installed tracks. The historical schedule defines race order.");
                AddGeneratorHelpRow(content, ref y, "Reference Season", "Series and Year choose the real schedule used by Real Season Mix or Historical Season.");

                AddGeneratorHelpSection(content, ref y, "ORGANIZATION", "Choose how the selected races are ordered");
                AddGeneratorHelpRow(content, ref y, "NASCAR Style", "Use NASCAR-inspired pacing and marquee-event placement.");
                AddGeneratorHelpRow(content, ref y, "East to West", "Order recognized U.S. tracks from east to west using the track Location field. Other locations follow.");
                AddGeneratorHelpRow(content, ref y, "West to East", "Order recognized U.S. tracks from west to east using the track Location field. Other locations follow.");
                AddGeneratorHelpRow(content, ref y, "Random", "Shuffle the final selected race list without changing which races are included.");
                AddGeneratorHelpRow(content, ref y, "Vary track types", "With Random Organization, try to reduce back-to-back races of the same track type.");

                AddGeneratorHelpSection(content, ref y, "SEASON SETTINGS", "Other controls that shape the generated season");
                AddGeneratorHelpRow(content, ref y, "Number of races", "Set the requested season length. Real Season Mix can optionally match the reference season race count.");
                AddGeneratorHelpRow(content, ref y, "Lighting", "Prefer day or night versions when multiple eligible versions of a track are available.");
                AddGeneratorHelpRow(content, ref y, "Minimum track-type races", "Balanced only. Request at least this many races of a selected type when the eligible pool can support it.");
                AddGeneratorHelpRow(content, ref y, "Repeat venues", "Allow the same venue more than once and control how repeat visits are used.");
                AddGeneratorHelpRow(content, ref y, "Replace current schedule", "Replace the existing custom schedule with the newly generated season instead of appending to it.");

                Panel bottomSpacer = new Panel();
                bottomSpacer.Location = new Point(24, y);
                bottomSpacer.Size = new Size(1, 18);
                bottomSpacer.BackColor = ThemeBackground;
                content.Controls.Add(bottomSpacer);
                // The scroll height comes from the final cursor, so adding help rows extends
                // scrolling automatically.
                content.AutoScrollMinSize = new Size(0, y + 20);

                helpForm.Controls.Add(content);
                helpForm.Controls.Add(buttons);
                helpForm.Controls.Add(topStripe);
                helpForm.AcceptButton = closeButton;
                // Using Close as both accept and cancel lets Enter and Escape close the dialog
                // too.
                helpForm.CancelButton = closeButton;

                // The colors are set again after ApplyDarkTheme. Whatever that pass assigns, the
                // stripe, bar, content and tagged panels end with their own colors.
                ApplyDarkTheme(helpForm);
                topStripe.BackColor = ThemeBrandRed;
                buttons.BackColor = ThemeSurface;
                content.BackColor = ThemeBackground;
                // Only direct children of content are checked. The helpers add stripes and rows
                // there, while labels inside rows keep their own colors.
                foreach (Control child in content.Controls)
                {
                    Panel panel = child as Panel;
                    if (panel != null)
                    {
                        // Untagged panels become an empty string here and match neither tag.
                        string tag = Convert.ToString(panel.Tag, CultureInfo.InvariantCulture) ?? string.Empty;
                        if (string.Equals(tag, "GeneratorHelpRow", StringComparison.Ordinal))
                            panel.BackColor = ThemeInput;
                        else if (string.Equals(tag, "GeneratorHelpSectionStripe", StringComparison.Ordinal))
                            panel.BackColor = ThemeBrandRed;
                    }
                }

                // Passing the owner centers the dialog on it, and the call blocks until the window
                // closes.
                helpForm.ShowDialog(owner);
            }
        }
    }
}
