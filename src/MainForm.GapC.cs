using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        // Group C: Season Generator and Season Library (gaps.md sections 5 and 6)

        /// <summary>
        /// The 50 states and DC with a representative longitude (signed degrees, west negative),
        /// which the East to West and West to East organizers sort by.
        /// </summary>
        private static readonly List<UsStateGeography> UsStateGeographies = new List<UsStateGeography>
        {
            new UsStateGeography("AL", "Alabama", -86.8), new UsStateGeography("AK", "Alaska", -152.4),
            new UsStateGeography("AZ", "Arizona", -111.7), new UsStateGeography("AR", "Arkansas", -92.4),
            new UsStateGeography("CA", "California", -119.4), new UsStateGeography("CO", "Colorado", -105.5),
            new UsStateGeography("CT", "Connecticut", -72.7), new UsStateGeography("DE", "Delaware", -75.5),
            new UsStateGeography("DC", "District of Columbia", -77.0), new UsStateGeography("FL", "Florida", -81.7),
            new UsStateGeography("GA", "Georgia", -83.4), new UsStateGeography("HI", "Hawaii", -157.5),
            new UsStateGeography("ID", "Idaho", -114.6), new UsStateGeography("IL", "Illinois", -89.2),
            new UsStateGeography("IN", "Indiana", -86.3), new UsStateGeography("IA", "Iowa", -93.5),
            new UsStateGeography("KS", "Kansas", -98.4), new UsStateGeography("KY", "Kentucky", -85.3),
            new UsStateGeography("LA", "Louisiana", -92.0), new UsStateGeography("ME", "Maine", -69.2),
            new UsStateGeography("MD", "Maryland", -76.8), new UsStateGeography("MA", "Massachusetts", -71.8),
            new UsStateGeography("MI", "Michigan", -85.4), new UsStateGeography("MN", "Minnesota", -94.3),
            new UsStateGeography("MS", "Mississippi", -89.7), new UsStateGeography("MO", "Missouri", -92.5),
            new UsStateGeography("MT", "Montana", -109.6), new UsStateGeography("NE", "Nebraska", -99.8),
            new UsStateGeography("NV", "Nevada", -116.6), new UsStateGeography("NH", "New Hampshire", -71.6),
            new UsStateGeography("NJ", "New Jersey", -74.7), new UsStateGeography("NM", "New Mexico", -106.1),
            new UsStateGeography("NY", "New York", -75.5), new UsStateGeography("NC", "North Carolina", -79.4),
            new UsStateGeography("ND", "North Dakota", -100.5), new UsStateGeography("OH", "Ohio", -82.8),
            new UsStateGeography("OK", "Oklahoma", -97.5), new UsStateGeography("OR", "Oregon", -120.6),
            new UsStateGeography("PA", "Pennsylvania", -77.8), new UsStateGeography("RI", "Rhode Island", -71.5),
            new UsStateGeography("SC", "South Carolina", -80.9), new UsStateGeography("SD", "South Dakota", -100.2),
            new UsStateGeography("TN", "Tennessee", -86.3), new UsStateGeography("TX", "Texas", -99.3),
            new UsStateGeography("UT", "Utah", -111.7), new UsStateGeography("VT", "Vermont", -72.7),
            new UsStateGeography("VA", "Virginia", -78.9), new UsStateGeography("WA", "Washington", -120.5),
            new UsStateGeography("WV", "West Virginia", -80.6), new UsStateGeography("WI", "Wisconsin", -89.9),
            new UsStateGeography("WY", "Wyoming", -107.5)
        };

        /// <summary>
        /// Venue names that stand in for a state in a location ("Loudon, New Hampshire Motor
        /// Speedway"), keyed lowercase with non-alphanumerics removed.
        /// </summary>
        private static readonly Dictionary<string, string> UsStateLocationAliases = BuildUsStateLocationAliases();

        /// <summary>
        /// Derives the alias keys from the US venues' VenueAliases names. Each name is also stored
        /// without a trailing "speedway" or "raceway", so "New Hampshire Motor" finds NH as well.
        /// Venues outside the US (Mexico City, Mosport) are left out.
        /// </summary>
        private static Dictionary<string, string> BuildUsStateLocationAliases()
        {
            Dictionary<string, string> venueStates = new Dictionary<string, string>
            {
                { "daytona", "FL" }, { "rockingham", "NC" }, { "las_vegas", "NV" }, { "atlanta", "GA" },
                { "darlington", "SC" }, { "bristol", "TN" }, { "texas", "TX" }, { "martinsville", "VA" },
                { "talladega", "AL" }, { "auto_club", "CA" }, { "charlotte", "NC" }, { "dover", "DE" },
                { "richmond", "VA" }, { "michigan", "MI" }, { "pocono", "PA" }, { "sonoma", "CA" },
                { "new_hampshire", "NH" }, { "indianapolis", "IN" }, { "watkins_glen", "NY" }, { "phoenix", "AZ" },
                { "chicagoland", "IL" }, { "chicago_street", "IL" }, { "kansas", "KS" }, { "homestead", "FL" },
                { "cota", "TX" }, { "nashville", "TN" }, { "iowa", "IA" }, { "gateway", "IL" },
                { "charlotte_roval", "NC" }, { "north_wilkesboro", "NC" }, { "riverside", "CA" }, { "kentucky", "KY" },
                { "san_diego", "CA" }, { "portland", "OR" }, { "laguna_seca", "CA" }, { "mid_ohio", "OH" },
                { "road_america", "WI" }, { "indianapolis_raceway_park", "IN" }
            };
            Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> venue in venueStates)
            {
                foreach (string name in VenueAliases.Get(venue.Key))
                {
                    string lower = name.ToLowerInvariant();
                    aliases[Regex.Replace(lower, "[^a-z0-9]+", "")] = venue.Value;
                    aliases[Regex.Replace(Regex.Replace(lower, @"\s+(speedway|raceway)$", ""), "[^a-z0-9]+", "")] = venue.Value;
                }
            }
            return aliases;
        }

        /// <summary>
        /// Adds a bound text column with a fixed width; the grids set AutoSizeColumnsMode to None
        /// and manage widths themselves.
        /// </summary>
        private DataGridViewColumn AddColumn(DataGridView grid, string header, string dataProperty, int width, bool readOnly)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = dataProperty,
                Width = width,
                ReadOnly = readOnly,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            };
            grid.Columns.Add(column);
            return column;
        }

        /// <summary>
        /// Adds the page's own horizontal scrollbar and lays the grid out under the button
        /// rows, the scrollbar under the grid and the export button, if the page has one, in the
        /// bottom-right corner. The layout is redone on every resize. The grid's own horizontal
        /// bar is turned off so only the separate scrollbar is shown.
        /// </summary>
        private void FinalizeScrollableSchedulePage(TabPage page, DataGridView grid)
        {
            HScrollBar scrollBar = grid == customGrid ? customHScroll : historicalHScroll;
            scrollBar.Visible = false;
            grid.Scroll += (sender, args) => UpdateScheduleScrollBar(grid, scrollBar);
            grid.ScrollBars = ScrollBars.Vertical;
            page.Controls.Add(scrollBar);
            Control export = page.Controls["CustomExportButton"];
            Action layout = delegate
            {
                // The grid starts below the lowest control above it, so the button rows stay
                // clear whatever else is placed on the page.
                int top = page.Controls.Cast<Control>().Where(control => control != grid && control != scrollBar && control != export)
                    .Select(control => control.Bottom).DefaultIfEmpty(0).Max() + 8;
                int bottom = page.ClientSize.Height - 12 - (export == null ? 0 : export.Height + 10);
                grid.SetBounds(16, top, Math.Max(100, page.ClientSize.Width - 32), Math.Max(60, bottom - top - scrollBar.Height));
                scrollBar.SetBounds(grid.Left, grid.Bottom, grid.Width, scrollBar.Height);
                if (export != null) export.Location = new Point(page.ClientSize.Width - export.Width - 16, page.ClientSize.Height - export.Height - 12);
            };
            page.Resize += delegate { layout(); };
            layout();
        }

        private void UpdateCustomScrollBars()
        {
            UpdateScheduleScrollBar(customGrid, customHScroll);
        }

        private void UpdateHistoricalScrollBars()
        {
            UpdateScheduleScrollBar(historicalGrid, historicalHScroll);
        }

        /// <summary>
        /// Sizes the scrollbar to the visible columns' total width against the grid's data area;
        /// it is hidden, and the grid scrolled back to the left, when every column fits.
        /// </summary>
        private static void UpdateScheduleScrollBar(DataGridView grid, HScrollBar scrollBar)
        {
            int visibleWidth = grid.DisplayRectangle.Width - (grid.RowHeadersVisible ? grid.RowHeadersWidth : 0);
            int columnsWidth = grid.Columns.GetColumnsWidth(DataGridViewElementStates.Visible);
            int hiddenWidth = columnsWidth - visibleWidth;
            scrollBar.Visible = hiddenWidth > 0;
            if (hiddenWidth <= 0)
            {
                if (grid.HorizontalScrollingOffset != 0) grid.HorizontalScrollingOffset = 0;
                return;
            }

            // The largest reachable Value is Maximum - LargeChange + 1, which here is hiddenWidth.
            scrollBar.Minimum = 0;
            scrollBar.Maximum = columnsWidth - 1;
            scrollBar.LargeChange = Math.Max(1, visibleWidth);
            scrollBar.SmallChange = 20;
            scrollBar.Value = Math.Min(grid.HorizontalScrollingOffset, hiddenWidth);
        }

        private void ScrollCustomGridHorizontally()
        {
            customGrid.HorizontalScrollingOffset = customHScroll.Value;
        }

        private void ScrollHistoricalGridHorizontally()
        {
            historicalGrid.HorizontalScrollingOffset = historicalHScroll.Value;
        }

        /// <summary>
        /// Fits every visible column to its header and cell contents after a rebind, never
        /// narrower than the column's MinimumWidth.
        /// </summary>
        private void AutoFitCustomGridColumns()
        {
            foreach (DataGridViewColumn column in customGrid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible))
                column.Width = Math.Max(column.MinimumWidth, column.GetPreferredWidth(DataGridViewAutoSizeColumnMode.AllCells, true));
        }

        /// <summary>
        /// Opens a checklist of the grid's columns under the button; ticking an entry shows or
        /// hides that column. The list stays open while entries are clicked.
        /// </summary>
        private void ShowColumnChooser(DataGridView grid, Button button)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            ApplyNrsgDropDownStyle(menu);
            foreach (DataGridViewColumn column in grid.Columns)
            {
                DataGridViewColumn target = column;
                // The button column has no header, so its button caption names it instead.
                string text = string.IsNullOrWhiteSpace(column.HeaderText) ? ((column as DataGridViewButtonColumn)?.Text ?? column.Name) : column.HeaderText;
                ToolStripMenuItem item = new ToolStripMenuItem(text) { Checked = column.Visible, CheckOnClick = true };
                item.CheckedChanged += delegate { target.Visible = item.Checked; };
                menu.Items.Add(item);
            }
            menu.Closing += (sender, e) => { if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true; };
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(button, new Point(0, button.Height));
        }

        /// <summary>
        /// Refills the Track Folder drop-down with every installed folder plus any folder the
        /// season already uses, so no row holds a value outside the list.
        /// </summary>
        private void RefreshCustomTrackFolderChoices()
        {
            DataGridViewComboBoxColumn column = customGrid.Columns["CustomTrackFolder"] as DataGridViewComboBoxColumn;
            if (column == null) return;
            string[] folders = installedTracks.Select(track => track.TrackFolder)
                .Concat(customTracks.Select(track => track.TrackFolder))
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            column.Items.Clear();
            column.Items.AddRange(folders);
        }

        /// <summary>
        /// Applies a new Track Folder choice: the race takes the installed track's name, location,
        /// path, length, type, surface and tags. In a historical season a different venue warns,
        /// marks the race as a substitute and the season as Modified.
        /// </summary>
        private void CustomGridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || customGrid.Columns[e.ColumnIndex].Name != "CustomTrackFolder") return;
            TrackEntry row = customGrid.Rows[e.RowIndex].DataBoundItem as TrackEntry;
            TrackEntry chosen = row == null ? null : installedTracks.FirstOrDefault(track => string.Equals(track.TrackFolder, row.TrackFolder, StringComparison.OrdinalIgnoreCase));
            if (chosen == null) return;

            if (!string.IsNullOrWhiteSpace(row.FolderPath)) customPaths.Remove(Path.GetFullPath(row.FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            row.TrackFolder = chosen.TrackFolder;
            row.TrackName = chosen.TrackName;
            row.Location = chosen.Location;
            row.FolderPath = chosen.FolderPath;
            row.TrackLength = chosen.TrackLength;
            row.TrackTypeHint = TrackTypeCodeText(GetEffectiveTrackType(chosen));
            row.SurfaceHint = chosen.SurfaceHint;
            row.IsPapyrusStock = chosen.IsPapyrusStock;
            row.PapyrusStockId = chosen.PapyrusStockId;
            row.IsFantasy = IsSeasonFantasyTrack(chosen);
            customPaths.Add(Path.GetFullPath(row.FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            if (historicalSeasonMode)
            {
                bool sameVenue = IsSameHistoricalVenue(row.HistoricalVenueId, row.HistoricalVenueName, chosen);
                if (!sameVenue && !suppressHistoricalTrackWarning)
                {
                    MessageBox.Show(
                        chosen.TrackFolder + " is not a version of " + row.HistoricalVenueName + ".\r\n\r\nRace " + row.Order.ToString() + " keeps its historical name, date and laps, but it now runs at a different venue, so this season is a modified season rather than an exact Historical Season.",
                        "Different venue selected",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                row.HistoricalMissing = false;
                row.HistoricalSubstitution = !sameVenue;
                row.GenerationReason = sameVenue
                    ? "EXACT HISTORICAL EVENT - matched " + row.HistoricalVenueName
                    : "MANUAL SUBSTITUTE - " + chosen.TrackName + " replaces " + row.HistoricalVenueName + "; historical parameters changed";
                if (!sameVenue) historicalSeasonModified = true;
            }

            // TrackEntry raises no change events, so the row is repainted to show the copied values.
            customGrid.InvalidateRow(e.RowIndex);
            ColorCustomRows();
            UpdateCustomStats();
        }

        /// <summary>
        /// A click on an editable Track Folder cell opens its drop-down list straight away.
        /// </summary>
        private void CustomGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewColumn column = customGrid.Columns[e.ColumnIndex];
            if (column.Name != "CustomTrackFolder" || column.ReadOnly || !customGrid.BeginEdit(true)) return;
            ComboBox combo = customGrid.EditingControl as ComboBox;
            if (combo != null) combo.DroppedDown = true;
        }

        /// <summary>
        /// Paints the P, F and D badges of the race's track in the unbound Tag column, from the
        /// cell's left padding; badges that would cross the right edge are left out.
        /// </summary>
        private void CustomGrid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || customGrid.Columns[e.ColumnIndex].Name != "CustomTags") return;
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.ContentBackground | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground);
            List<KeyValuePair<string, Color>> tags = GetSeasonTrackTags(customGrid.Rows[e.RowIndex].DataBoundItem as TrackEntry);
            int tagWidth = 20;
            int tagHeight = Math.Min(18, Math.Max(14, e.CellBounds.Height - 6));
            int x = e.CellBounds.Left + e.CellStyle.Padding.Left;
            int y = e.CellBounds.Top + Math.Max(2, (e.CellBounds.Height - tagHeight) / 2);
            using (Font tagFont = new Font("Segoe UI", 8f, FontStyle.Bold))
            {
                foreach (KeyValuePair<string, Color> tag in tags)
                {
                    if (x + tagWidth > e.CellBounds.Right - 3) break;
                    Rectangle tagRect = new Rectangle(x, y, tagWidth, tagHeight);
                    using (Brush brush = new SolidBrush(tag.Value)) e.Graphics.FillRectangle(brush, tagRect);
                    TextRenderer.DrawText(e.Graphics, tag.Key, tagFont, tagRect, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    x += tagWidth + 4;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Gives the Track Folder combo editor the dark input colours of the rest of the window.
        /// </summary>
        private void TrackComboEditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            ComboBox combo = e.Control as ComboBox;
            if (combo == null) return;
            combo.FlatStyle = FlatStyle.Flat;
            combo.BackColor = ThemeInput;
            combo.ForeColor = ThemeText;
            ApplyPelbetecComboBoxSelectionStyle(combo);
        }

        /// <summary>
        /// Rescans the Season Generator tracks folder, reusing unchanged cached tracks, without
        /// touching the schedule. With no folder yet, the folder picker runs instead (and scans).
        /// </summary>
        private void RefreshSeasonGeneratorTrackList()
        {
            if (!Directory.Exists(lastTracksFolder))
            {
                ChooseSeasonGeneratorTracksFolder();
                return;
            }

            List<TrackEntry> candidates;
            int usedCacheCount;
            int refreshedTrackCount;
            BeginStatusProgress("Checking installed tracks for the Season Generator...", false);
            UseWaitCursor = true;
            try
            {
                candidates = LoadSeasonGeneratorCandidates(lastTracksFolder, true, out usedCacheCount, out refreshedTrackCount);
            }
            finally
            {
                UseWaitCursor = false;
            }
            if (candidates.Count == 0) UpdateStatusProgress("No usable NR2003 tracks were found.", 0);
            else EndStatusProgress(refreshedTrackCount > 0
                ? "Loaded " + candidates.Count + " installed tracks — " + usedCacheCount + " reused, " + refreshedTrackCount + " refreshed."
                : "Loaded " + candidates.Count + " installed tracks from cache.");
            RefreshCustomTrackFolderChoices();
        }

        /// <summary>
        /// Lets the user pick the NR2003 tracks folder, saves it and rescans it, so the installed
        /// list never belongs to the previous folder.
        /// </summary>
        private void ChooseSeasonGeneratorTracksFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose the main NR2003 tracks folder";
                dialog.SelectedPath = Directory.Exists(lastTracksFolder) ? lastTracksFolder : "";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                lastTracksFolder = dialog.SelectedPath;
            }
            SavePreferences();
            UpdateSeasonGeneratorSourceLabel(null);
            RefreshSeasonGeneratorTrackList();
        }

        /// <summary>
        /// Tracks without a year in their folder or name are always allowed; dated ones only up to
        /// the chosen year.
        /// </summary>
        private bool EraTrackAllowed(TrackEntry track, int year)
        {
            int trackYear = ExtractTrackYear(track);
            return trackYear == 9999 || trackYear <= year;
        }

        /// <summary>
        /// Rescans the tracks folder, then matches every race of a loaded schedule again against
        /// the new installed list. Edited names, dates and laps are kept.
        /// </summary>
        private void ScanInstalledTracks()
        {
            RefreshSeasonGeneratorTrackList();
            if (!Directory.Exists(lastTracksFolder)) return;
            foreach (HistoricalRow row in historicalRows.Where(item => item.Source != null))
            {
                TrackEntry best; int score; string reason;
                FindBestMatch(row.Source, out best, out score, out reason);
                row.MatchedFolder = best == null ? "" : best.TrackFolder;
                row.MatchScore = best == null ? 0 : score;
                row.MatchReason = best == null ? "No confident venue match" : reason;
                row.MatchStatus = best == null ? "Missing" : score >= 85 ? "Matched" : "Review";
                row.Surface = best == null ? "Unknown" : GetEffectiveTrackSurface(best);
            }
            RefreshHistoricalMatchChoices();
            ColorHistoricalRows();
            ApplyHistoricalFilter();
            UpdateTrackPreview();
        }

        /// <summary>
        /// Shows the selected race's match details in a small window owned by the main form. The
        /// window stays open and follows the selection; a second click brings it to the front.
        /// </summary>
        private void ShowHistoricalInspector()
        {
            Form open = trackPreview.Parent as Form;
            if (open != null)
            {
                open.Activate();
                return;
            }

            Form inspector = new Form
            {
                Text = "Inspector",
                Icon = LoadAppIcon(),
                ShowInTaskbar = false,
                MinimizeBox = false,
                MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                StartPosition = FormStartPosition.Manual,
                ClientSize = new Size(420, 360),
                Location = new Point(Math.Max(Left, Right - 460), Top + 160)
            };
            inspector.Controls.Add(trackPreview);
            // The preview box is taken out before the window is disposed, so it survives for the
            // next Inspector window and for UpdateTrackPreview meanwhile.
            inspector.FormClosed += delegate { inspector.Controls.Remove(trackPreview); };
            ApplyDarkTheme(inspector);
            UpdateTrackPreview();
            inspector.Show(this);
        }

        /// <summary>
        /// Empty text matches every folder; otherwise every space-separated term must appear in the
        /// folder name, ignoring case.
        /// </summary>
        private bool TrackSearchMatches(string folderName, string text)
        {
            return (text ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(term => (folderName ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
