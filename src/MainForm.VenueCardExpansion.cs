/*
 * Stacks the Track Manager's venue cards vertically and opens or closes a track list under each
 * card's header. ResizeVenueCards sorts the cards by display title, sets their width and position,
 * and grows any card whose venue detail panel is currently its child; it then restores the scroll
 * offset, clamped to the new content height. Opening a venue gathers its filtered rows, binds them
 * into the detail grid, sizes the panel to the row count and attaches it to the card. Collapsing
 * detaches the panel and updates the view state's expanded set. Helpers cover selected rows,
 * copying to the clipboard, resolving a display row to its stored row, and marking exact duplicate
 * folders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NR2003SeasonBuilder {
    public sealed partial class MainForm : Form, IMessageFilter {
        /// <summary>
        /// Lays out every card named venueCard, top to bottom, in one pass. The
        /// trackManagerVenueLayoutRunning guard makes any nested call return at once, and a null or
        /// disposed panel skips the layout entirely.
        /// </summary>
        private void ResizeVenueCards() {
            if (trackVenuePanel == null || trackVenuePanel.IsDisposed || trackManagerVenueLayoutRunning) return;
            trackManagerVenueLayoutRunning = true;
            // WinForms can adjust the panel scroll offset while children are being resized. Reading
            // that temporary value before suspending layout makes the next remeasurement skip
            // children and starts a layout → resume → scroll → layout loop. Capture the user's
            // vertical position first, then lock the viewport at its real origin.
            int previousVerticalScroll = Math.Max(0, -trackVenuePanel.AutoScrollPosition.Y);
            // The scroll timer is stopped before the viewport is reset, and nothing in this method
            // restarts it.
            trackManagerScrollTimer.Stop();
            trackVenuePanel.SuspendLayout();
            try {
                // With the scroll at the origin, each Location assigned below is the card's
                // position within the full content, not a position shifted by the current scroll
                // offset.
                trackVenuePanel.AutoScrollPosition = Point.Empty;
                // Card width is the client width less 28, with a floor of 320. For example, a
                // 1000-pixel client gives 972, and a 300-pixel client still gets 320.
                int width = Math.Max(320, trackVenuePanel.ClientSize.Width - 28);
                int y = trackVenuePanel.Padding.Top;
                int x = trackVenuePanel.Padding.Left;
                // Cards are ordered case-insensitively by display title and then by raw tag, so
                // two venues that share a title keep a fixed order. A card without a string tag
                // sorts as an empty key.
                var cards = trackVenuePanel.Controls.Cast<Control>().Where(control => string.Equals(control.Name, "venueCard", StringComparison.Ordinal)).OrderBy(control => VenueCardDisplayTitle(control.Tag as string ?? ""), StringComparer.OrdinalIgnoreCase).ThenBy(control => control.Tag as string ?? "", StringComparer.OrdinalIgnoreCase).ToList();
                for (int i = 0; i < cards.Count; i++) {
                    Control card = cards[i];
                    // Keeps the order of the control collection the same as the visual order.
                    trackVenuePanel.Controls.SetChildIndex(card, i);
                    card.Width = width;
                    string venue = card.Tag as string ?? "";
                    TrackManagerVenueDetailState detail = GetTrackManagerVenueDetailState(venue);
                    // A card counts as expanded only if its venue's detail panel is alive and
                    // parented to this very card. A detail state whose panel sits in another card
                    // leaves this card at its collapsed height.
                    bool expanded = detail != null && detail.Panel != null && !detail.Panel.IsDisposed
                        && ReferenceEquals(detail.Panel.Parent, card);
                    if (expanded) {
                        detail.Panel.Width = Math.Max(1, card.ClientSize.Width);
                        card.Height = TrackVenueCardCollapsedHeight + detail.Panel.Height;
                    }
                    else card.Height = TrackVenueCardCollapsedHeight;
                    card.Location = new Point(x, y);
                    // The next card starts below this card's height plus any positive bottom
                    // margin. For example, top padding 8 and a 60-pixel card with margin 4 put the
                    // next card at 72.
                    y += card.Height + Math.Max(0, card.Margin.Bottom);
                }
                // Records the full stack height, bottom padding included, for the scroll code.
                trackManagerVenueContentHeight = Math.Max(0, y + trackVenuePanel.Padding.Bottom);
            }
            finally {
                try {
                    // Re-enter layout while the guard is still active so resume cannot synchronously
                    // re-enter this method and perform a second stale layout pass.
                    trackVenuePanel.ResumeLayout(false);
                    // The saved offset is clamped into the range from 0 to the new maximum. For
                    // example, a saved 900 with a maximum of 600 restores 600, because collapsing
                    // cards can shorten the content.
                    int maximumScroll = GetTrackManagerMaximumScrollY();
                    int restoredScroll = Math.Max(0, Math.Min(previousVerticalScroll, maximumScroll));
                    SynchronizeTrackManagerScrollBarMetrics(restoredScroll);
                    trackManagerScrollTarget = restoredScroll;
                    ClampTrackManagerVenueScroll();
                }
                finally {
                    // Clears the guard last, even if a scroll step throws, so later calls are not
                    // locked out.
                    trackManagerVenueLayoutRunning = false;
                }
            }
        }

        /// <summary>
        /// Returns true only if the view lists the venue as expanded, its card exists, and the
        /// venue's detail panel is a child of that card. A null or blank venue returns false.
        /// </summary>
        private bool IsTrackVenueExpanded(string venue) {
            if (string.IsNullOrWhiteSpace(venue) || !TrackManagerViewHasExpandedVenue(venue)) return false;
            Control card = FindVenueCard(venue);
            TrackManagerVenueDetailState state = GetTrackManagerVenueDetailState(venue);
            return card != null && state != null && state.Panel != null
                && ReferenceEquals(state.Panel.Parent, card);
        }

        /// <summary>
        /// Prefers the detail state registered for the current grid and hands its venue and view
        /// mode to the other overload. Only when no such state exists does it fall back to the
        /// shared trackVenueDetailPanel.
        /// </summary>
        private void DetachTrackVenueDetailPanel() {
            TrackManagerVenueDetailState active = null;
            if (trackVersionGrid != null) trackManagerVenueDetailsByGrid.TryGetValue(trackVersionGrid, out active);
            if (active != null) {
                DetachTrackVenueDetailPanel(active.Venue, active.ViewMode);
                return;
            }
            if (trackVenueDetailPanel != null && !trackVenueDetailPanel.IsDisposed) {
                Control parent = trackVenueDetailPanel.Parent;
                if (parent != null) {
                    parent.Controls.Remove(trackVenueDetailPanel);
                    // Only a venueCard parent is shrunk back to its collapsed height; any other
                    // container keeps its size.
                    if (!parent.IsDisposed && string.Equals(parent.Name, "venueCard", StringComparison.Ordinal))
                        parent.Height = TrackVenueCardCollapsedHeight;
                }
                trackVenueDetailPanel.Visible = false;
            }
        }

        /// <summary>
        /// Moves the shared detail panel into this card if it is not there already. It is placed
        /// directly under the header at the collapsed height, stretched to the card's width and
        /// anchored left and right so it follows later width changes. The card then grows by the
        /// panel's height; a 150-pixel panel, for example, adds 150.
        /// </summary>
        private void AttachTrackVenueDetailPanel(Control card) {
            if (card == null || card.IsDisposed || trackVenueDetailPanel == null || trackVenueDetailPanel.IsDisposed) return;
            if (!ReferenceEquals(trackVenueDetailPanel.Parent, card)) {
                Control oldParent = trackVenueDetailPanel.Parent;
                if (oldParent != null) oldParent.Controls.Remove(trackVenueDetailPanel);
                card.Controls.Add(trackVenueDetailPanel);
            }
            trackVenueDetailPanel.Dock = DockStyle.None;
            trackVenueDetailPanel.Location = new Point(0, TrackVenueCardCollapsedHeight);
            trackVenueDetailPanel.Width = Math.Max(1, card.ClientSize.Width);
            trackVenueDetailPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            trackVenueDetailPanel.Visible = true;
            // Raises the panel above the card's other children in z-order so the header controls
            // do not cover it.
            trackVenueDetailPanel.BringToFront();
            card.Height = TrackVenueCardCollapsedHeight + trackVenueDetailPanel.Height;
        }

        /// <summary>
        /// Ensures a detail state exists for the venue, makes its grid the active context, re-sorts
        /// the rows and binds them. Season and TrackVersion use their default comparer here. Ties
        /// are broken by source rank: Library 0, Active 1, Deactivated 2, and anything else 3.
        /// </summary>
        private void BindExpandedVenue(string venue, List<TrackLibraryRow> rows, bool focusVenue = true) {
            TrackManagerVenueDetailState detailState = EnsureTrackManagerVenueDetailState(venue);
            SetTrackManagerGridContext(detailState.Grid, focusVenue);
            rows = rows.OrderBy(row => row.Season).ThenBy(row => row.TrackVersion)
                .ThenBy(row => string.Equals(row.PhysicalSource, "Library", StringComparison.OrdinalIgnoreCase) ? 0
                    : string.Equals(row.PhysicalSource, "Active", StringComparison.OrdinalIgnoreCase) ? 1
                    : string.Equals(row.PhysicalSource, "Deactivated", StringComparison.OrdinalIgnoreCase) ? 2 : 3)
                .ThenBy(row => row.PhysicalRelativePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.PhysicalPath, StringComparer.OrdinalIgnoreCase).ToList();
            trackVenueTitle.Text = VenueCardDisplayTitle(venue);
            UpdateTrackVersionGridForCurrentView();
            // The binding flag is raised only for the bind itself and is cleared in finally even
            // if binding throws.
            trackManagerGridBindingRunning = true;
            try {
                trackVersionGrid.DataSource = new BindingList<TrackLibraryRow>(rows);
                AutoSizeTrackVersionColumnsToContent();
                // A DataGridView selects its first cell on binding, so both the selection and the
                // current cell are cleared to leave no row picked.
                trackVersionGrid.ClearSelection();
                trackVersionGrid.CurrentCell = null;
            }
            finally {
                trackManagerGridBindingRunning = false;
            }

            // Sets the panel height from the row count: rows are at least 24 pixels, plus headers,
            // 4 pixels and 58 more, clamped to 150–430. For example, a 30-pixel header with 5 rows
            // gives 30+120+4+58 = 212, while 20 rows hit the 430 cap and the grid scrolls.
            int rowHeight = Math.Max(24, trackVersionGrid.RowTemplate.Height);
            int naturalHeight = trackVersionGrid.ColumnHeadersHeight + rows.Count * rowHeight + 4;
            int detailHeight = Math.Max(150, Math.Min(430, naturalHeight + 58));
            trackVenueDetailPanel.Dock = DockStyle.None;
            trackVenueDetailPanel.Height = detailHeight;
            trackVenueDetailPanel.Margin = new Padding(0, -1, 0, 10);
            trackVenueDetailPanel.Padding = Padding.Empty;
            trackVenueDetailPanel.BorderStyle = BorderStyle.FixedSingle;
            trackVenueDetailPanel.BackColor = ThemeBackground;
        }

        private void AutoSizeTrackVersionColumnsToContent() {
            if (trackVersionGrid == null || trackVersionGrid.IsDisposed || trackVersionGrid.Columns.Count == 0) return;
            // Sets starting widths by column position; columns past these eleven entries keep
            // their current width.
            int[] minimumWidths = { 190, 220, 190, 72, 84, 145, 120, 80, 145, 210, 120 };
            // Automatic sizing is switched off for the grid and for each column, so the widths set
            // here stick and the user can still drag the columns.
            trackVersionGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            for (int i = 0; i < trackVersionGrid.Columns.Count; i++) {
                DataGridViewColumn column = trackVersionGrid.Columns[i];
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                column.Resizable = DataGridViewTriState.True;
                if (i < minimumWidths.Length) {
                    // The minimum width becomes the smaller of an existing positive minimum and
                    // the table value, while the width is set to the table value. For example, an
                    // existing minimum of 100 against 190 keeps 100 and sets width 190.
                    column.MinimumWidth = Math.Min(column.MinimumWidth > 0 ? column.MinimumWidth : minimumWidths[i], minimumWidths[i]);
                    column.Width = minimumWidths[i];
                }
            }
        }

        /// <summary>
        /// Returns the first venueCard whose tag matches the venue case-insensitively, or null if
        /// there is none.
        /// </summary>
        private Control FindVenueCard(string venue) {
            return trackVenuePanel.Controls.Cast<Control>().FirstOrDefault(control =>
                control.Name == "venueCard" && string.Equals(control.Tag as string, venue, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Syncs the card's visuals with its state: the expand label text, the first context menu
        /// item, the accent strip and the background colour. Only direct children are searched, and
        /// any missing piece is skipped.
        /// </summary>
        private static void UpdateVenueCardExpansionState(Control card, bool expanded) {
            if (card == null) return;
            Label expandLabel = card.Controls.Find("venueExpandLabel", false).FirstOrDefault() as Label;
            if (expandLabel != null) expandLabel.Text = expanded ? "Hide tracks  ⌃" : "View tracks  ›";
            if (card.ContextMenuStrip != null && card.ContextMenuStrip.Items.Count > 0) {
                card.ContextMenuStrip.Items[0].Text = expanded ? "Collapse tracks" : "Expand tracks";
            }
            Panel accent = card.Controls.Find("venueSelectionAccent", false).FirstOrDefault() as Panel;
            if (accent != null) accent.Visible = expanded;
            card.BackColor = expanded ? ThemeButton : ThemeSurface;
        }

        /// <summary>
        /// An unknown venue resolves to a null card, which the static overload ignores.
        /// </summary>
        private void UpdateVenueCardExpansionState(string venue, bool expanded) {
            UpdateVenueCardExpansionState(FindVenueCard(venue), expanded);
        }

        /// <summary>
        /// Gets the filtered rows whose effective venue key equals the venue, ignoring case.
        /// BindExpandedVenue re-sorts them by its own order.
        /// </summary>
        private List<TrackLibraryRow> RowsForVenue(string venue) {
            return FilteredManagerRows().Where(row => string.Equals(EffectiveTrackManagerVenueKey(row.Venue), venue, StringComparison.OrdinalIgnoreCase))
                .OrderBy(row => row.Season, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.TrackVersion, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.PhysicalRelativePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.PhysicalPath, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Opens the venue's list, or collapses it if it is already open. The card's offset from
        /// the top of the viewport is taken before any change, so that after layout the scroll can
        /// be set to keep it in place. For example, Top 800 with scroll 500 stores 300; a Top of
        /// 820 after layout then gives scroll 520.
        /// </summary>
        private void OpenTrackVenue(string venue) {
            if (string.IsNullOrWhiteSpace(venue)) return;
            Control selectedCard = FindVenueCard(venue);
            if (selectedCard == null) return;
            ClearTrackManagerSelection();
            TrackManagerViewState state = GetTrackManagerViewState(trackManagerViewMode);
            // Counts as open only if the view state lists the venue and its panel is actually
            // attached; in that case the call collapses it instead.
            bool alreadyOpen = state.ExpandedVenues.Contains(venue) && IsTrackVenueExpanded(venue);
            int previousScroll = Math.Max(0, -trackVenuePanel.AutoScrollPosition.Y);
            int yAboveTrigger = selectedCard.Top - previousScroll;
            if (alreadyOpen) {
                CollapseTrackVenue(venue);
                return;
            }

            List<TrackLibraryRow> rows = RowsForVenue(venue);
            // A venue with no rows left after filtering is not opened.
            if (rows.Count == 0) return;
            trackVenuePanel.SuspendLayout();
            try {
                // The venue joins the expanded set and becomes the current expanded venue and the
                // selected venue.
                state.ExpandedVenues.Add(venue);
                state.ExpandedVenue = venue;
                selectedManagerVenue = venue;
                BindExpandedVenue(venue, rows);
                AttachTrackVenueDetailPanel(selectedCard);
                UpdateVenueCardExpansionState(venue, true);
            }
            finally {
                // Layout resumes without running, so ResizeVenueCards does all the sizing in a
                // single pass before the scroll is adjusted.
                trackVenuePanel.ResumeLayout(false);
                ResizeVenueCards();
                try {
                    int adjustedScroll = Math.Max(0, selectedCard.Top - yAboveTrigger);
                    trackVenuePanel.AutoScrollPosition = new Point(0, adjustedScroll);
                    trackManagerScrollTarget = adjustedScroll;
                } catch { }
            }
        }

        /// <summary>
        /// Rebinds an open venue after its data changes. If no rows remain, the panel is detached
        /// and the cards are relaid out instead.
        /// </summary>
        private void RefreshExpandedVenue(string venue) {
            if (!TrackManagerViewHasExpandedVenue(venue)) return;
            List<TrackLibraryRow> rows = RowsForVenue(venue);
            if (rows.Count == 0) {
                DetachTrackVenueDetailPanel(venue, null);
                ResizeVenueCards();
                return;
            }
            Control card = FindVenueCard(venue);
            if (card == null) return;
            // Grid focus moves only if this venue is the view's current expanded venue, so
            // refreshing another open venue does not take over the grid context.
            bool focusRefreshedVenue = string.Equals(GetTrackManagerViewState(trackManagerViewMode).ExpandedVenue, venue, StringComparison.OrdinalIgnoreCase);
            BindExpandedVenue(venue, rows, focusRefreshedVenue);
            AttachTrackVenueDetailPanel(card);
            UpdateVenueCardExpansionState(venue, true);
            ResizeVenueCards();
        }

        /// <summary>
        /// Collapses the remembered selected venue, if one is set.
        /// </summary>
        private void CollapseTrackVenue() {
            if (!string.IsNullOrWhiteSpace(selectedManagerVenue))
                CollapseTrackVenue(selectedManagerVenue);
        }

        /// <summary>
        /// Closes one venue. It clears its grid's selection, detaches the panel, marks the card
        /// collapsed and removes the venue from the expanded set. Then it relays out the cards and
        /// puts back the scroll offset taken at the start.
        /// </summary>
        private void CollapseTrackVenue(string venue) {
            if (string.IsNullOrWhiteSpace(venue)) return;
            int currentScroll = Math.Max(0, -trackVenuePanel.AutoScrollPosition.Y);
            TrackManagerViewState state = GetTrackManagerViewState(trackManagerViewMode);
            TrackManagerVenueDetailState activeState = GetTrackManagerVenueDetailState(venue);
            if (activeState != null && activeState.Grid != null && !activeState.Grid.IsDisposed) {
                ActivateTrackManagerGrid(activeState.Grid);
                activeState.Grid.ClearSelection();
                activeState.Grid.CurrentCell = null;
            }
            DetachTrackVenueDetailPanel(venue, null);
            UpdateVenueCardExpansionState(venue, false);
            state.ExpandedVenues.Remove(venue);
            // If the collapsed venue was the current one, the last venue still expanded takes
            // over, or null when none remain; the selected venue follows it.
            if (string.Equals(state.ExpandedVenue, venue, StringComparison.OrdinalIgnoreCase))
                state.ExpandedVenue = state.ExpandedVenues.LastOrDefault();
            selectedManagerVenue = state.ExpandedVenue;
            ResizeVenueCards();
            try {
                trackVenuePanel.AutoScrollPosition = new Point(0, currentScroll);
                trackManagerScrollTarget = currentScroll;
            }
            catch { }
            UpdateTrackManagerStatsInPlace();
        }

        /// <summary>
        /// Rebuilds every card from the filtered rows, grouped case-insensitively by effective
        /// venue key and ordered like ResizeVenueCards. It needs the panel to have a parent.
        /// </summary>
        private void PreloadTrackManagerBrowser() {
            if (trackVenuePanel == null || trackVenuePanel.Parent == null) return;
            List<TrackLibraryRow> rows = FilteredManagerRows().ToList();
            var groups = rows.GroupBy(row => EffectiveTrackManagerVenueKey(row.Venue), StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => VenueCardDisplayTitle(group.Key), StringComparer.OrdinalIgnoreCase)
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase).ToList();
            trackVenuePanel.SuspendLayout();
            try {
                trackVenuePanel.Controls.Clear();
                int groupCount = groups.Count;
                for (int index = 0; index < groupCount; index++) {
                    var group = groups[index];
                    trackVenuePanel.Controls.Add(GetOrCreateVenueCard(group.Key, group.ToList()));
                    // Reports progress from 80 to 94 on the first venue, every tenth venue and the
                    // last one. For example, with 25 venues: 80+14/25 = 80, 80+140/25 = 85,
                    // 80+280/25 = 91 and 80+350/25 = 94.
                    if (index == 0 || index == groupCount - 1 || (index + 1) % 10 == 0) {
                        Program.ReportStartupProgress(groupCount == 0 ? 94 : 80 + ((index + 1) * 14 / groupCount), "Preloading Track Manager... " + (index + 1) + " / " + groupCount + " venues");
                    }
                }
            }
            finally { trackVenuePanel.ResumeLayout(false); }
            trackVenuePanel.Visible = true;
            ResizeVenueCards();
            // Stats take the venue count, the filtered row count and the number of cached Active
            // physical rows.
            int activeCount = CachedMainTrackManagerPhysicalRows("Active").Count;
            SetTrackManagerStatsForView(groups.Count, rows.Count, activeCount);
            trackManagerBrowserRendered = true;
        }

        /// <summary>
        /// Selects the second tab for a moment, forces its window handles, lays it out and sizes
        /// the cards. It then restores the previous tab, or the first tab if none was selected.
        /// </summary>
        private void ForceTrackManagerUiReadyBeforeShow() {
            if (primaryTabs == null || primaryTabs.TabPages.Count < 2) return;
            int previousTabIndex = primaryTabs.SelectedIndex;
            try {
                primaryTabs.SelectedIndex = 1;
                // The tab control's window (and with it the form's) is made before the page's:
                // a page made first is left outside the tab control under Mono and never shows.
                IntPtr tabsHandle = primaryTabs.Handle;
                // Creates the handles of every control on the page, so the layout below runs
                // against real windows.
                ForceCreateControlTree(primaryTabs.TabPages[1]);
                primaryTabs.TabPages[1].PerformLayout();
                trackVenuePanel.PerformLayout();
                ResizeVenueCards();
            }
            finally {
                primaryTabs.SelectedIndex = previousTabIndex < 0 ? 0 : previousTabIndex;
                primaryTabs.PerformLayout();
            }
        }

        /// <summary>
        /// CreateControl does not create a handle for an invisible control, so the Handle is also
        /// read to force one. The method then recurses depth-first through the children.
        /// </summary>
        private static void ForceCreateControlTree(Control parent) {
            if (parent == null || parent.IsDisposed) return;
            parent.CreateControl();
            IntPtr handle = parent.Handle;
            foreach (Control child in parent.Controls) ForceCreateControlTree(child);
        }

        /// <summary>
        /// Synchronous and awaitable entry points for refreshing the venue browser.
        /// </summary>
        private void ShowVenueBrowser() { RefreshVenueBrowser(); }
        private async Task ShowVenueBrowserAsync() { await RequestVenueBrowserRefreshAsync(); }

        /// <summary>
        /// Returns null, meaning no filter, when nothing is selected or the selected item is the
        /// "all" entry, compared case-insensitively.
        /// </summary>
        private string SelectedFilter(ComboBox combo, string allValue) {
            if (combo.SelectedItem == null || string.Equals(combo.SelectedItem.ToString(), allValue, StringComparison.OrdinalIgnoreCase)) return null;
            return combo.SelectedItem.ToString();
        }

        /// <summary>
        /// Gets the selected bound rows in display order and skips rows without a TrackLibraryRow.
        /// A null or disposed grid gives an empty list.
        /// </summary>
        private List<TrackLibraryRow> SelectedTrackManagerRows(DataGridView grid) {
            if (grid == null || grid.IsDisposed) return new List<TrackLibraryRow>();
            return grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(item => item.Index)
                .Select(item => item.DataBoundItem as TrackLibraryRow).Where(item => item != null).ToList();
        }

        /// <summary>
        /// Copies either folder names or each row's preferred existing path, one per line. Blanks
        /// are dropped and duplicates are removed case-insensitively, keeping the first. A null
        /// sequence counts as empty, and the clipboard is left untouched when nothing remains.
        /// </summary>
        private void CopyTrackManagerRowsToClipboard(IEnumerable<TrackLibraryRow> rows, bool folderNamesOnly) {
            var values = (rows ?? Enumerable.Empty<TrackLibraryRow>()).Select(row => folderNamesOnly ? row.Folder ?? "" : PreferredExistingTrackPath(row))
                .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (values.Count > 0) Clipboard.SetText(string.Join(Environment.NewLine, values.ToArray()));
        }

        /// <summary>
        /// Looks first at the active grid: its current row if that row is selected, otherwise the
        /// selected row with the lowest index. Failing that, it takes the first detail grid, in
        /// dictionary order, whose current row is selected, and makes that grid active. Otherwise
        /// it returns null.
        /// </summary>
        private TrackLibraryRow SelectedTrackManagerRow() {
            if (trackVersionGrid != null && !trackVersionGrid.IsDisposed) {
                if (trackVersionGrid.CurrentRow != null && trackVersionGrid.CurrentRow.DataBoundItem is TrackLibraryRow currentRow && trackVersionGrid.CurrentRow.Selected) return currentRow;
                var selectedFirst = trackVersionGrid.SelectedRows.Cast<DataGridViewRow>().OrderBy(item => item.Index).FirstOrDefault();
                if (selectedFirst != null && selectedFirst.DataBoundItem is TrackLibraryRow selectedRow) return selectedRow;
            }
            foreach (TrackManagerVenueDetailState state in trackManagerVenueDetails.Values) {
                if (state == null || state.Grid == null || state.Grid.IsDisposed || state.Grid.CurrentRow == null || !state.Grid.CurrentRow.Selected) continue;
                if (!(state.Grid.CurrentRow.DataBoundItem is TrackLibraryRow row)) continue;
                ActivateTrackManagerGrid(state.Grid);
                return row;
            }
            return null;
        }

        /// <summary>
        /// Maps a displayed row to its stored row. Each path is tried in turn (physical, library,
        /// active, deactivated), normalized and looked up. If none matches, the first row with the
        /// same metadata key is used, and failing that the display row itself.
        /// </summary>
        private TrackLibraryRow ResolveTrackManagerActionRow(TrackLibraryRow displayRow) {
            if (displayRow == null) return null;
            foreach (string path in new[] {
                displayRow.PhysicalPath, displayRow.LibraryPath, displayRow.ActivePath, displayRow.DeactivatedPath
            }) {
                string normalized = NormalizeTrackPath(path);
                if (normalized.Length > 0 && trackManagerRowsByPath.TryGetValue(normalized, out TrackLibraryRow matched) && matched != null) return matched;
            }
            string metadataKey = TrackMetadataKey(displayRow);
            return trackManagerAllRows.FirstOrDefault(row => row != null && string.Equals(TrackMetadataKey(row), metadataKey, StringComparison.OrdinalIgnoreCase)) ?? displayRow;
        }

        private async Task ShowExactDuplicates() {
            if (trackManagerAllRows.Count == 0) { MessageBox.Show(this, "Load the Track Library or Active Tracks first.", "Exact Duplicates", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            statusLabel.Text = "Comparing track folders for exact duplicates in the background...";
            try {
                // Only distinct folders that exist on disk are compared, one per track, using its
                // preferred existing path; the comparison runs on a worker task.
                List<string> paths = trackManagerAllRows.Select(PreferredExistingTrackPath).Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                HashSet<string> duplicates = await Task.Run(() => FindExactDuplicatePaths(paths));
                exactDuplicatePaths.Clear();
                // Each track is compared by one folder, so every folder of a duplicate track is
                // marked (normalized), and each view finds its own copy of it.
                foreach (TrackLibraryRow row in trackManagerAllRows.Where(row => duplicates.Contains(PreferredExistingTrackPath(row))))
                    foreach (string path in new[] { row.PhysicalPath, row.LibraryPath, row.ActivePath, row.DeactivatedPath })
                        if (!string.IsNullOrWhiteSpace(path)) exactDuplicatePaths.Add(NormalizeTrackPath(path));
                // Turns on the duplicates-only filter before the browser refreshes, so the view
                // shows just the marked rows.
                trackManagerDuplicateOnly = true;
                ShowVenueBrowser();
                // The count reported is the number of duplicate folders found, not the number of
                // rows marked.
                statusLabel.Text = duplicates.Count == 0 ? "No exact duplicate track folders found." : duplicates.Count.ToString() + " exact duplicate folders found.";
            }
            finally {
                // The progress controls are hidden in finally, whether the comparison succeeds or
                // throws.
                trackManagerProgress.Visible = false;
                trackManagerProgressText.Visible = false;
            }
        }
    }
}
