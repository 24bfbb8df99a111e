/*
 * Builds the track manager's sidebar filters and the grids that list track versions per venue, in
 * either a card layout or one flat list. Each expanded venue gets its own panel and grid, stored
 * in a detail state under a "viewMode|venue" key and also indexed by its grid. Activating a grid
 * points the shared trackVersionGrid and trackVenueDetailPanel fields at it, so the other grid
 * methods act on whichever grid was activated last. Switching browser mode saves the outgoing view
 * state, clears selection and redraws. List mode binds one sorted grid and restores its scroll
 * position and selected row from the view state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Resets every sidebar filter flag, set and control to its first or empty value, then
        /// refreshes the browser. Changing a combo's index can also raise the handler added in
        /// AddSidebarFilter. That handler refreshes unless trackManagerUpdatingFilters is set, so
        /// the final call still guarantees one refresh when no combo actually changed.
        /// </summary>
        private void ClearTrackManagerFilters()
        {
            trackManagerDuplicateOnly = false;
            // The duplicate path set is cleared along with the duplicate-only flag, so no stale
            // duplicate matches survive the reset.
            exactDuplicatePaths.Clear();
            trackManagerSearch.Clear();
            selectedManagerTrackTypes.Clear();
            trackManagerDirtSurfaceOnly = false;
            trackManagerPapyrusOnly = false;
            trackManagerFantasyOnly.Checked = false;
            UpdateTrackTypeFilterText();
            UpdateTrackTypeLegendButtonAppearance();
            // Each combo is reset only when it has items, because setting SelectedIndex to 0 on an
            // empty ComboBox throws.
            if (trackManagerChassisFilter.Items.Count > 0) trackManagerChassisFilter.SelectedIndex = 0;
            if (trackManagerCreatorFilter.Items.Count > 0) trackManagerCreatorFilter.SelectedIndex = 0;
            if (trackManagerSeasonFilter.Items.Count > 0) trackManagerSeasonFilter.SelectedIndex = 0;
            if (trackManagerRatingFilter.Items.Count > 0) trackManagerRatingFilter.SelectedIndex = 0;
            RefreshVenueBrowser();
        }

        /// <summary>
        /// Sidebar buttons are 220 wide, the same width AddSidebarFilter gives the combos, so the
        /// sidebar column lines up.
        /// </summary>
        private Button MakeSidebarButton(Control parent, string text, int x, int y)
        {
            Button button = MakeButton(parent, text, x, y, 220);
            button.Height = 30;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.FromArgb(51, 51, 51);
            button.TextAlign = ContentAlignment.MiddleLeft;
            return button;
        }

        /// <summary>
        /// Places the label at (18, y) and the combo 21 pixels below it, and makes the combo
        /// pick-only.
        /// </summary>
        private void AddSidebarFilter(Control parent, string labelText, ComboBox combo, int y)
        {
            Label label = new Label { Text = labelText, AutoSize = true, Location = new Point(18, y) };
            parent.Controls.Add(label);
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Location = new Point(18, y + 21);
            combo.Width = 220;
            // The refresh is skipped while trackManagerUpdatingFilters is true, so code that fills
            // the filter combos can do so without one refresh per change.
            combo.SelectedIndexChanged += (sender, e) => { if (!trackManagerUpdatingFilters) RefreshVenueBrowser(); };
            parent.Controls.Add(combo);
        }


        /// <summary>
        /// Rebuilds the shared detail panel from scratch. The collapse button, title and subtitle
        /// are added but hidden, so only the version grid shows, 8 pixels below the top.
        /// </summary>
        private void BuildTrackVenueDetailPanel()
        {
            trackVenueDetailPanel.Controls.Clear();
            Button collapse = MakeButton(trackVenueDetailPanel, "Collapse", 0, 0, 90);
            collapse.Visible = false;
            collapse.Click += (sender, e) => CollapseTrackVenue();

            trackVenueTitle.Visible = false;
            trackVenueDetailPanel.Controls.Add(trackVenueTitle);
            trackVenueSubtitle.Visible = false;
            trackVenueDetailPanel.Controls.Add(trackVenueSubtitle);

            ConfigureTrackVersionGrid(null);
            trackVersionGrid.Name = "trackVersionGrid";
            trackVersionGrid.Location = new Point(0, 8);
            trackVersionGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            trackVenueDetailPanel.Controls.Add(trackVersionGrid);

            trackVenueDetailPanel.Resize += (sender, e) =>
            {
                // Keeps the grid at least 120 high. For example, a client height of 100 gives 92,
                // which is raised to 120.
                trackVersionGrid.Size = new Size(trackVenueDetailPanel.ClientSize.Width, Math.Max(120, trackVenueDetailPanel.ClientSize.Height - 8));
            };
        }

        private static string NormalizeTrackManagerBrowserMode(string mode)
        {
            // Only "List" in any letter case keeps list mode; null, blank or any other text
            // becomes "Cards".
            return string.Equals(mode, "List", StringComparison.OrdinalIgnoreCase) ? "List" : "Cards";
        }

        private void ConfigureTrackManagerBrowserModeButton(Button button, string text)
        {
            button.Text = text;
            button.Size = new Size(94, 26);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.BackColor = ThemeSurface;
            button.ForeColor = ThemeText;
            button.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.TabStop = false;
        }

        private void UpdateTrackManagerBrowserModeButtons()
        {
            // Reads the normalized mode from the current view's state, so a view whose mode was
            // never set shows Cards as selected.
            bool cards = string.Equals(NormalizeTrackManagerBrowserMode(GetTrackManagerViewState(trackManagerViewMode).BrowserMode), "Cards", StringComparison.OrdinalIgnoreCase);
            foreach (Button button in new[] { trackManagerVenueCardsButton, trackManagerVenueListButton })
            {
                // Either button may not exist yet or may already be disposed, so those are skipped
                // instead of restyled.
                if (button == null || button.IsDisposed) continue;
                bool selected = button == (cards ? trackManagerVenueCardsButton : trackManagerVenueListButton);
                button.BackColor = selected ? ThemeSelectionBack : ThemeSurface;
                button.ForeColor = selected ? Color.White : ThemeText;
                button.FlatAppearance.BorderColor = selected ? ThemeBrandRed : ThemeBorder;
            }
        }

        private void SetTrackManagerBrowserMode(string mode)
        {
            mode = NormalizeTrackManagerBrowserMode(mode);
            TrackManagerViewState state = GetTrackManagerViewState(trackManagerViewMode);
            // Returns early when the mode is unchanged, so selection and scroll are not reset by a
            // repeated click.
            if (string.Equals(state.BrowserMode, mode, StringComparison.OrdinalIgnoreCase)) return;
            // The current view state is saved before the mode is switched, so what is saved
            // belongs to the outgoing layout.
            SaveCurrentTrackManagerViewState(trackManagerViewMode);
            state.BrowserMode = mode;
            ClearTrackManagerSelection();
            UpdateTrackManagerBrowserModeButtons();
            LogTrackManagerBreadcrumb("browser-mode", "Mode=" + mode + "; Source=" + trackManagerViewMode);
            ShowVenueBrowser();
        }

        private string TrackManagerVenueDetailKey(string venue, string viewMode = null)
        {
            // A blank viewMode falls back to the current view, so mode "X" and venue "Y" give
            // "X|Y". The same venue can therefore have a separate detail state in each view mode.
            return (string.IsNullOrWhiteSpace(viewMode) ? trackManagerViewMode : viewMode) + "|" + venue;
        }

        /// <summary>
        /// Points the shared trackVersionGrid at the given grid. For grids that have a detail
        /// state, such as the per-venue grids, it also points trackVenueDetailPanel at that grid's
        /// panel. A grid with no detail state, such as the list grid, changes only
        /// trackVersionGrid. The venue is made the selected and expanded one only when focusVenue
        /// is set and the state belongs to the current view mode.
        /// </summary>
        private void SetTrackManagerGridContext(DataGridView grid, bool focusVenue)
        {
            if (grid == null || grid.IsDisposed) return;
            trackVersionGrid = grid;
            TrackManagerVenueDetailState state;
            if (trackManagerVenueDetailsByGrid.TryGetValue(grid, out state) && state != null)
            {
                trackVenueDetailPanel = state.Panel;
                if (focusVenue && string.Equals(state.ViewMode, trackManagerViewMode, StringComparison.OrdinalIgnoreCase))
                {
                    selectedManagerVenue = state.Venue;
                    GetTrackManagerViewState(trackManagerViewMode).ExpandedVenue = state.Venue;
                }
            }
        }

        private void ActivateTrackManagerGrid(DataGridView grid)
        {
            SetTrackManagerGridContext(grid, true);
        }

        /// <summary>
        /// Clears selection and the current cell on every venue grid and the list grid except keep,
        /// then repaints them. This way only one grid shows a selection at a time.
        /// </summary>
        private void ClearOtherTrackManagerGridSelections(DataGridView keep)
        {
            foreach (TrackManagerVenueDetailState state in trackManagerVenueDetails.Values)
            {
                if (state == null || state.Grid == null || state.Grid.IsDisposed || state.Grid == keep) continue;
                state.Grid.ClearSelection();
                state.Grid.CurrentCell = null;
                state.Grid.Invalidate();
            }
            if (trackVenueListGrid != null && !trackVenueListGrid.IsDisposed && trackVenueListGrid != keep)
            {
                trackVenueListGrid.ClearSelection();
                trackVenueListGrid.CurrentCell = null;
                trackVenueListGrid.Invalidate();
            }
        }

        /// <summary>
        /// Returns null when no state exists for that venue and view mode.
        /// </summary>
        private TrackManagerVenueDetailState GetTrackManagerVenueDetailState(string venue, string viewMode = null)
        {
            TrackManagerVenueDetailState state;
            trackManagerVenueDetails.TryGetValue(TrackManagerVenueDetailKey(venue, viewMode), out state);
            return state;
        }

        /// <summary>
        /// Reuses the stored state only when both its panel and grid are still alive. Otherwise it
        /// builds a new pair and replaces whatever entry was under the key.
        /// </summary>
        private TrackManagerVenueDetailState EnsureTrackManagerVenueDetailState(string venue)
        {
            string key = TrackManagerVenueDetailKey(venue);
            TrackManagerVenueDetailState state;
            if (trackManagerVenueDetails.TryGetValue(key, out state) && state != null && state.Panel != null && !state.Panel.IsDisposed && state.Grid != null && !state.Grid.IsDisposed)
            {
                return state;
            }

            // The panel starts hidden until a caller places it. Its top margin of -1 pulls it up
            // by one pixel onto the control above it.
            Panel panel = new Panel
            {
                Name = "trackVenueDetailPanel",
                BackColor = ThemeBackground,
                ForeColor = ThemeText,
                Tag = "DarkContent",
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, -1, 0, 10),
                Padding = Padding.Empty,
                Visible = false
            };
            DataGridView grid = new DataGridView
            {
                Name = "trackVersionGrid",
                Location = new Point(0, 8),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            state = new TrackManagerVenueDetailState { ViewMode = trackManagerViewMode, Venue = venue, Panel = panel, Grid = grid };
            trackManagerVenueDetails[key] = state;
            trackManagerVenueDetailsByGrid[grid] = state;
            // Activating the grid makes it the shared trackVersionGrid and marks this venue as
            // selected and expanded for the current view before the grid is configured.
            ActivateTrackManagerGrid(grid);
            ConfigureTrackVersionGrid(grid);
            panel.Controls.Add(grid);
            panel.Resize += (sender, e) =>
            {
                if (grid.IsDisposed || panel.IsDisposed) return;
                grid.Size = new Size(panel.ClientSize.Width, Math.Max(120, panel.ClientSize.Height - 8));
            };
            // A click on the panel outside the grid makes this venue's grid active and clears the
            // track manager selection.
            panel.MouseDown += (sender, e) =>
            {
                ActivateTrackManagerGrid(grid);
                ClearTrackManagerSelection();
            };
            return state;
        }

        /// <summary>
        /// Takes the panel out of its parent and hides it without disposing it, so
        /// EnsureTrackManagerVenueDetailState can reuse it later. When the parent is named
        /// "venueCard", the card shrinks back to its collapsed height.
        /// </summary>
        private void DetachTrackVenueDetailPanel(string venue, string viewMode = null)
        {
            TrackManagerVenueDetailState state = GetTrackManagerVenueDetailState(venue, viewMode);
            if (state == null || state.Panel == null || state.Panel.IsDisposed) return;
            Control parent = state.Panel.Parent;
            if (parent != null)
            {
                parent.Controls.Remove(state.Panel);
                if (!parent.IsDisposed && string.Equals(parent.Name, "venueCard", StringComparison.Ordinal))
                    parent.Height = TrackVenueCardCollapsedHeight;
            }
            state.Panel.Visible = false;
        }

        /// <summary>
        /// Full teardown: detaches the panel, removes the grid from the by-grid index, disposes the
        /// grid and panel, and finally drops the keyed entry. It does nothing when no state exists.
        /// </summary>
        private void RemoveTrackManagerVenueDetailState(string venue, string viewMode = null)
        {
            string key = TrackManagerVenueDetailKey(venue, viewMode);
            TrackManagerVenueDetailState state;
            if (!trackManagerVenueDetails.TryGetValue(key, out state) || state == null) return;
            DetachTrackVenueDetailPanel(venue, viewMode);
            if (state.Grid != null)
            {
                trackManagerVenueDetailsByGrid.Remove(state.Grid);
                if (!state.Grid.IsDisposed) state.Grid.Dispose();
            }
            if (state.Panel != null && !state.Panel.IsDisposed) state.Panel.Dispose();
            trackManagerVenueDetails.Remove(key);
        }

        private bool TrackManagerViewHasExpandedVenue(string venue, string viewMode = null)
        {
            string mode = string.IsNullOrWhiteSpace(viewMode) ? trackManagerViewMode : viewMode;
            TrackManagerViewState state = GetTrackManagerViewState(mode);
            // As a side effect, the single ExpandedVenue is merged into the ExpandedVenues set
            // before the check. A blank venue always returns false.
            if (!string.IsNullOrWhiteSpace(state.ExpandedVenue)) state.ExpandedVenues.Add(state.ExpandedVenue);
            return !string.IsNullOrWhiteSpace(venue) && state.ExpandedVenues.Contains(venue);
        }

        private void ConfigureTrackManagerVenueListGrid()
        {
            trackVenueListGrid.Name = "trackVenueListGrid";
            // The list grid gets the same column setup as the venue grids, but it allows selecting
            // several rows at once.
            ConfigureTrackVersionGrid(trackVenueListGrid);
            trackVenueListGrid.MultiSelect = true;
        }

        private List<TrackLibraryRow> BuildTrackManagerVenueListRows(List<TrackLibraryRow> filtered)
        {
            // A null input gives an empty list. Rows are sorted by venue display title, then
            // season, then version. Next comes source rank: Library 0, Active 1, Deactivated 2,
            // anything else 3. Last come relative path and full path, all case-insensitive.
            return (filtered ?? new List<TrackLibraryRow>())
                .OrderBy(row => VenueCardDisplayTitle(EffectiveTrackManagerVenueKey(row.Venue)), StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Season, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.TrackVersion, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => string.Equals(row.PhysicalSource, "Library", StringComparison.OrdinalIgnoreCase) ? 0
                    : string.Equals(row.PhysicalSource, "Active", StringComparison.OrdinalIgnoreCase) ? 1
                    : string.Equals(row.PhysicalSource, "Deactivated", StringComparison.OrdinalIgnoreCase) ? 2 : 3)
                .ThenBy(row => row.PhysicalRelativePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.PhysicalPath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void RenderTrackManagerVenueList(List<TrackLibraryRow> filtered, TrackManagerViewState state)
        {
            List<TrackLibraryRow> rows = BuildTrackManagerVenueListRows(filtered);
            // List mode hides the card panel and shows the single list grid, which then becomes
            // the active grid.
            trackVenuePanel.Visible = false;
            trackVenueListGrid.Visible = true;
            ActivateTrackManagerGrid(trackVenueListGrid);
            UpdateTrackVersionGridForCurrentView();
            // The binding flag is set while the data source is replaced and cleared in finally, so
            // it is reset even if binding throws.
            trackManagerGridBindingRunning = true;
            try
            {
                trackVenueListGrid.DataSource = new BindingList<TrackLibraryRow>(rows);
                AutoSizeTrackVersionColumnsToContent();
                trackVenueListGrid.ClearSelection();
                trackVenueListGrid.CurrentCell = null;
            }
            finally
            {
                trackManagerGridBindingRunning = false;
            }
            // Restores the saved scroll position. A stored row index outside the row range is
            // ignored, and a negative horizontal offset is raised to 0.
            try
            {
                if (state.VenueListFirstDisplayedRow >= 0 && state.VenueListFirstDisplayedRow < trackVenueListGrid.Rows.Count)
                    trackVenueListGrid.FirstDisplayedScrollingRowIndex = state.VenueListFirstDisplayedRow;
                trackVenueListGrid.HorizontalScrollingOffset = Math.Max(0, state.VenueListHorizontalOffset);
            }
            catch { }
            // Reselects the first row with the saved folder. When a saved physical source or path
            // exists, the row must match those as well, with paths compared after normalizing.
            if (!string.IsNullOrWhiteSpace(state.VenueListSelectedFolder))
            {
                foreach (DataGridViewRow row in trackVenueListGrid.Rows)
                {
                    TrackLibraryRow model = row.DataBoundItem as TrackLibraryRow;
                    if (model == null || !string.Equals(model.Folder, state.VenueListSelectedFolder, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(state.VenueListSelectedPhysicalSource) && !string.Equals(model.PhysicalSource, state.VenueListSelectedPhysicalSource, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(state.VenueListSelectedPhysicalPath) && !string.Equals(NormalizeTrackPath(model.PhysicalPath), NormalizeTrackPath(state.VenueListSelectedPhysicalPath), StringComparison.OrdinalIgnoreCase)) continue;
                    row.Selected = true;
                    // The stored column index is capped at the last column. For example, 9 with 5
                    // columns becomes 4, which is then mapped to a visible column. If no visible
                    // index comes back, the row stays selected without a current cell.
                    int storedIndex = Math.Min(state.VenueListSelectedColumnIndex, Math.Max(0, trackVenueListGrid.Columns.Count - 1));
                    int visibleIndex = VisibleTrackManagerColumnIndex(storedIndex);
                    if (visibleIndex < 0) break;
                    trackVenueListGrid.CurrentCell = row.Cells[visibleIndex];
                    break;
                }
            }
            // Counts the distinct non-blank venue keys among the listed rows, ignoring case, while
            // the physical count comes from the cached Active rows whatever the filters are.
            int venueCount = rows.Select(row => EffectiveTrackManagerVenueKey(row.Venue)).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int physicalCount = CachedMainTrackManagerPhysicalRows("Active").Count;
            SetTrackManagerStatsForView(venueCount, rows.Count, physicalCount);
        }

    }
}
