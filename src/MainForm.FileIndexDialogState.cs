/*
 * Drives the File Index grid. It filters rows by location, folder relationship and free-text
 * search, sorts them by the clicked column, keeps the selection across rebinds, and builds a
 * per-selection context menu. ApplyFilter is the central path: the filter, header and search
 * handlers, and finished backup or resolver actions, all rebuild the rows from context.allItems,
 * rebind the grid and reselect rows whose normalized physical path was selected before. The shared
 * fileOperationInProgress flag is raised while a backup or resolver action runs and cleared in a
 * finally block; the flag disables the action buttons, header sorting and the context menu. The
 * mouse handlers work together so a plain left click selects one row and Ctrl/Shift clicks are
 * left to the grid. A right click inside the selection keeps it, and a release over empty space
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;
using System.IO;

namespace NR2003SeasonBuilder
{
    /// <summary>
    /// Represents the NR Season Generator main application form.
    /// </summary>
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Holds the File Index window state and handles its filtering, selection, menu and painting events.
        /// </summary>
        private sealed partial class FileIndexDialogState
        {
            /// <summary>
            /// Returns the only selected physical file-index row, or null when zero or more than one row is selected.
            /// </summary>
            /// <returns>The sole selected inventory item, or null.</returns>
            internal TrackFileInventoryItem SelectedItem()
            {
                // The Count != 1 test covers both the empty case and the multi-row case, so
                // callers get null unless the selection is unambiguous.
                List<TrackFileInventoryItem> s = selectedItems();
                if (s.Count != 1) { return null; }
                return s[0];
            }

            /// <summary>
            /// Enables and labels the bottom file-index action buttons according to the current
            /// selection count and whether a background file/archive operation is already running.
            /// </summary>
            internal void UpdateSelectionButtons()
            {
                // The count comes straight from grid.SelectedRows. Labels follow the count even
                // while the buttons are disabled. Example: three rows selected during a backup
                // give disabled buttons reading "Open Folders" and "Copy Paths".
                int count = grid.SelectedRows.Count;
                // A running backup or resolver action disables both buttons regardless of
                // selection, so a second file operation cannot be started from them.
                openFolder.Enabled = count > 0 && !this.fileOperationInProgress;
                copyPath.Enabled = count > 0 && !this.fileOperationInProgress;
                openFolder.Text = count > 1 ? "Open Folders" : "Open Folder";
                copyPath.Text = count > 1 ? "Copy Paths" : "Copy Path";
            }
            /// <summary>
            /// Clears every selected row and the current cell, then refreshes the action buttons.
            /// </summary>
            internal void ClearFileIndexSelection()
            {
                grid.ClearSelection();
                // Any exception from clearing the current cell is swallowed, so the button refresh
                // and repaint below still run.
                try { grid.CurrentCell = null; } catch { }
                updateSelectionButtons();
                // RowPostPaint draws borders only around selected rows, so a full repaint is
                // needed to erase the borders of rows that were just deselected.
                grid.Invalidate();
            }
            /// <summary>
            /// Applies the active File Index search, location, and folder filters and rebinds the grid.
            /// </summary>
            internal void ApplyFilter()
            {
                // The selection is captured before the grid is rebound, because assigning a new
                // DataSource replaces every row. Paths are normalized with NormalizeTrackPath and
                // compared case-insensitively. Items with a blank path are skipped, so they can
                // never be reselected.
                var previouslySelectedPaths = new HashSet<string>(
                    selectedItems()
                        .Where(item => !string.IsNullOrWhiteSpace(item.PhysicalPath))
                        .Select(item => NormalizeTrackPath(item.PhysicalPath)),
                    StringComparer.OrdinalIgnoreCase);
                // A null search box text is treated as an empty query, which disables text
                // filtering.
                string query = (search.Text ?? "").Trim();
                // When a combo box has no selected item, it falls back to its "All ..." label.
                // That label matches none of the filter branches, so the list is left unfiltered.
                string selectedSource = Convert.ToString(sourceFilter.SelectedItem ?? "All Locations", CultureInfo.InvariantCulture);
                string selectedIssue = Convert.ToString(issueFilter.SelectedItem ?? "All Folders", CultureInfo.InvariantCulture);
                // The filters are chained as deferred LINQ queries over the full inventory.
                // Nothing is evaluated until ToList below.
                IEnumerable<TrackFileInventoryItem> filtered = context.allItems;
                if (!string.Equals(selectedSource, "All Locations", StringComparison.OrdinalIgnoreCase))
                {
                    filtered = filtered.Where(item => string.Equals(item.Source, selectedSource, StringComparison.OrdinalIgnoreCase));
                }
                // Combo labels are mapped to differently worded CopyCheck values; for example,
                // "Content Mismatch" keeps rows whose CopyCheck is "Different content". Any label
                // not listed, including "All Folders", leaves the rows unfiltered.
                if (string.Equals(selectedIssue, "Not Archived", StringComparison.OrdinalIgnoreCase))
                {
                    filtered = filtered.Where(item => string.Equals(item.CopyCheck, "Not archived", StringComparison.OrdinalIgnoreCase));
                }
                else if (string.Equals(selectedIssue, "Content Mismatch", StringComparison.OrdinalIgnoreCase))
                {
                    filtered = filtered.Where(item => string.Equals(item.CopyCheck, "Different content", StringComparison.OrdinalIgnoreCase));
                }
                else if (string.Equals(selectedIssue, "Intentional Variants", StringComparison.OrdinalIgnoreCase))
                {
                    filtered = filtered.Where(item => string.Equals(item.CopyCheck, "Intentional variants", StringComparison.OrdinalIgnoreCase));
                }
                else if (string.Equals(selectedIssue, "Active + Deactivated", StringComparison.OrdinalIgnoreCase))
                {
                    filtered = filtered.Where(item => string.Equals(item.CopyCheck, "Active + deactivated", StringComparison.OrdinalIgnoreCase));
                }
                else if (string.Equals(selectedIssue, "Matched Copies", StringComparison.OrdinalIgnoreCase))
                {
                    filtered = filtered.Where(item => string.Equals(item.CopyCheck, "Matched copy", StringComparison.OrdinalIgnoreCase));
                }
                else if (string.Equals(selectedIssue, "Single Copies", StringComparison.OrdinalIgnoreCase))
                {
                    filtered = filtered.Where(item => string.Equals(item.CopyCheck, "Single copy", StringComparison.OrdinalIgnoreCase));
                }
                else if (string.Equals(selectedIssue, "INI / Type Problems", StringComparison.OrdinalIgnoreCase))
                {
                    // This option tests the HasIniIssue flag instead of CopyCheck, so its rows can
                    // carry any file relationship.
                    filtered = filtered.Where(item => item.HasIniIssue);
                }
                if (query.Length > 0)
                {
                    // Ten fields are joined with single spaces and searched as one
                    // case-insensitive substring, and null fields join as empty text. Because of
                    // the join, a query can span two fields. Example: Folder "daytona" followed by
                    // Source "Active" gives "daytona Active ...", which matches the query "na ac".
                    filtered = filtered.Where(item => (string.Join(" ", new string[] { item.Folder, item.Source, item.Status, item.CopyCheck, item.FilePath, item.Track, item.Type, item.Tags, item.Rating, item.Issue }).IndexOf(query, StringComparison.OrdinalIgnoreCase)) >= 0);
                }
                List<TrackFileInventoryItem> rows = filtered.ToList();
                // The rows are sorted with the current sortProperty and sortDirection, which
                // ColumnHeaderMouseClick maintains.
                rows.Sort(delegate(TrackFileInventoryItem left, TrackFileInventoryItem right) { return ComparePhysicalFileIndexItems(left, right, sortProperty, sortDirection); });
                // A fresh BindingList over the sorted copy is bound on every call. The grid
                // therefore shows a snapshot, and later changes to context.allItems need another
                // ApplyFilter.
                grid.DataSource = new BindingList<TrackFileInventoryItem>(rows);
                updateSortGlyphs();
                // Any selection the grid makes while binding is cleared, so only rows restored
                // from the saved paths end up selected.
                grid.ClearSelection();
                bool restoredPreviousSelection = false;
                // Matching by normalized path lets a selection survive re-sorting, re-filtering
                // and a rebuilt inventory as long as the folder path is unchanged. Selected rows
                // that the new filter hides are simply dropped.
                if (previouslySelectedPaths.Count > 0)
                {
                    foreach (DataGridViewRow gridRow in grid.Rows)
                    {
                        TrackFileInventoryItem rowItem = gridRow.DataBoundItem as TrackFileInventoryItem;
                        if (rowItem != null && previouslySelectedPaths.Contains(NormalizeTrackPath(rowItem.PhysicalPath)))
                        {
                            gridRow.Selected = true;
                            restoredPreviousSelection = true;
                        }
                    }
                }
                // When nothing was restored, the current cell is cleared as well, and failures are
                // ignored as in ClearFileIndexSelection. When rows were restored, the grid's
                // current cell is left as binding set it.
                if (!restoredPreviousSelection)
                {
                    try { grid.CurrentCell = null; } catch { }
                }
                // The counts are taken over the visible rows only, so the summary describes the
                // filtered view rather than the whole inventory.
                int iniIssueVisible = rows.Count(item => item.HasIniIssue);
                int differentVisible = rows.Count(item => string.Equals(item.CopyCheck, "Different content", StringComparison.OrdinalIgnoreCase));
                int intentionalVisible = rows.Count(item => string.Equals(item.CopyCheck, "Intentional variants", StringComparison.OrdinalIgnoreCase));
                int notArchivedVisible = rows.Count(item => string.Equals(item.CopyCheck, "Not archived", StringComparison.OrdinalIgnoreCase));
                int activeDeactivatedVisible = rows.Count(item => string.Equals(item.CopyCheck, "Active + deactivated", StringComparison.OrdinalIgnoreCase));
                // The total is always shown, and each other count appears only when it is nonzero.
                // Only variants and mismatches are pluralized. Example: 12 rows, 2 INI issues and
                // 1 mismatch give "12 physical folders   |   2 INI/type   |   1 content mismatch".
                summary.Text = rows.Count.ToString(CultureInfo.InvariantCulture) + " physical folders" + (iniIssueVisible > 0 ? "   |   " + iniIssueVisible.ToString(CultureInfo.InvariantCulture) + " INI/type" : "") + (notArchivedVisible > 0 ? "   |   " + notArchivedVisible.ToString(CultureInfo.InvariantCulture) + " not archived" : "") + (activeDeactivatedVisible > 0 ? "   |   " + activeDeactivatedVisible.ToString(CultureInfo.InvariantCulture) + " active + deactivated" : "") + (intentionalVisible > 0 ? "   |   " + intentionalVisible.ToString(CultureInfo.InvariantCulture) + " intentional variant" + (intentionalVisible == 1 ? "" : "s") : "") + (differentVisible > 0 ? "   |   " + differentVisible.ToString(CultureInfo.InvariantCulture) + " content mismatch" + (differentVisible == 1 ? "" : "es") : "");
                // Rebinding changes the selection, so the button states and labels are recomputed
                // last.
                updateSelectionButtons();
            }
            /// <summary>
            /// Opens every selected distinct physical folder in Windows File Explorer after confirming large batches.
            /// </summary>
            internal void OpenSelectedFolders()
            {
                // Blank paths and folders missing on disk are dropped, and duplicates are removed
                // case-insensitively. A stale selection therefore opens only folders that still
                // exist.
                List<string> paths = selectedItems().Select(item => item.PhysicalPath).Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (paths.Count == 0) { return; }
                // Confirmation is asked only above ten folders, and No is the default button.
                // Example: 11 distinct folders prompt first, while 10 open immediately. Declining
                // opens none of them.
                if (paths.Count > 10 && MessageBox.Show(context.dialog, "Open " + paths.Count.ToString(CultureInfo.InvariantCulture) + " folders in File Explorer?", "Open Selected Folders", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
                // Each folder is opened separately through the main form's OpenManagerPath.
                foreach (string path in paths) { context.mainForm.OpenManagerPath(path); }
            }
            /// <summary>
            /// Copies the distinct selected physical folder paths to the clipboard, one path per line.
            /// </summary>
            internal void CopySelectedPaths()
            { List<string> paths = selectedItems().Select(item => item.PhysicalPath).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); if (paths.Count > 0) { Clipboard.SetText(string.Join(Environment.NewLine, paths)); } }
            /// <summary>
            /// Copies the selected track/folder identifiers to the clipboard, one identifier per line.
            /// </summary>
            internal void CopySelectedFolderNames()
            {
                // Unlike paths, folder names are not deduplicated. Two physical copies sharing a
                // folder name copy that name twice.
                List<string> names = selectedItems().Select(item => item.Folder).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
                // When there are no usable names, the clipboard is left untouched rather than
                // cleared.
                if (names.Count > 0) { Clipboard.SetText(string.Join(Environment.NewLine, names)); }
            }
            /// <summary>
            /// Builds and presents the right-click context menu for the selected File Index row(s).
            /// </summary>
            internal void FileMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
            {
                // The context menu can always access Properties for one selected track.
                // Backup actions appear only for selected rows that can be backed up.
                // Conflict actions appear only when exactly one selected row has
                // different content or intentional variants. Delete and move actions are
                // not exposed by this file index. The previous opening's items are disposed, not
                // only removed.
                foreach (ToolStripItem oldItem in fileMenu.Items.Cast<ToolStripItem>().ToList()) oldItem.Dispose();
                // The menu is rebuilt from the current selection on every opening, so its labels
                // and actions always match the rows under it.
                fileMenu.Items.Clear();
                // While a file operation runs, the menu is cancelled outright, so no second backup
                // or resolver can start from it.
                if (this.fileOperationInProgress) { e.Cancel = true; return; }
                List<TrackFileInventoryItem> selected = selectedItems();
                // Cancelling with no selection means right-clicking empty space shows no menu.
                if (selected.Count == 0) { e.Cancel = true; return; }
                // single is null for multi-row selections. It gates the conflict resolver and
                // Properties, and those handlers capture this exact item.
                TrackFileInventoryItem single = selected.Count == 1 ? selected[0] : null;
                // The open and copy actions re-read the selection when clicked, unlike the backup
                // and resolver handlers, which use the lists captured at opening time.
                fileMenu.Items.Add(selected.Count == 1 ? "Open Folder" : "Open Selected Folders", null, delegate(object openSender, EventArgs openArgs) { openSelected(); });
                fileMenu.Items.Add(selected.Count == 1 ? "Copy Path" : "Copy Paths", null, delegate(object copySender, EventArgs copyArgs) { copySelectedPaths(); });
                fileMenu.Items.Add(selected.Count == 1 ? "Copy Folder Name" : "Copy Folder Names", null, delegate(object nameSender, EventArgs nameArgs) { copySelectedFolderNames(); });
                // The backup entry appears when at least one selected row passes the main form's
                // CanBackUpFileIndexItem check. Its label depends on the total selection count.
                List<TrackFileInventoryItem> backupReady = selected.Where(context.mainForm.CanBackUpFileIndexItem).ToList();
                // The resolver is offered only for exactly one row whose relationship is either a
                // content mismatch or acknowledged intentional variants.
                bool resolverReady = single != null && (string.Equals(single.CopyCheck, "Different content", StringComparison.OrdinalIgnoreCase) || string.Equals(single.CopyCheck, "Intentional variants", StringComparison.OrdinalIgnoreCase));
                if (backupReady.Count > 0 || resolverReady)
                {
                    fileMenu.Items.Add(new ToolStripSeparator());
                    if (backupReady.Count > 0)
                    {
                        // The handler is async. The menu closes immediately, and the UI stays
                        // responsive while the backup awaits.
                        fileMenu.Items.Add(selected.Count == 1 ? "Back Up to Archive..." : "Back Up Selected to Archive...").Click += async (backupSender, backupArgs) =>
                        {
                            // The flag is raised and the grid disabled before any awaiting. This
                            // locks out header sorting, the buttons and the menu for the whole
                            // operation.
                            this.fileOperationInProgress = true;
                            this.grid.Enabled = false;
                            this.updateSelectionButtons();
                            try
                            {
                                // The progress bar is reset before it is shown, so it never shows
                                // a previous run's value.
                                backupTrackProgress.Value = 0;
                                backupTrackProgress.Visible = true;
                                // Status messages go to the summary label, and percentages are
                                // clamped to 0–100 before being assigned. Example: 130 shows as
                                // 100 and -5 as 0.
                                await context.mainForm.BackUpFileIndexSelectionAsync(context.dialog, selected, delegate(string message) { summary.Text = message; }, delegate(int percent) { backupTrackProgress.Value = Math.Max(0, Math.Min(100, percent)); });
                                // After the backup, the inventory is rebuilt from disk and the
                                // filter reapplied. This also replaces the last backup message in
                                // the summary with the recomputed counts.
                                context.allItems = context.mainForm.BuildTrackFileInventoryItems(); applyFilter();
                            }
                            finally
                            {
                                // The finally block runs whether or not the backup throws. The
                                // progress bar is hidden, the grid re-enabled and the flag cleared
                                // before the buttons are refreshed.
                                backupTrackProgress.Visible = false;
                                backupTrackProgress.Value = 0;
                                this.grid.Enabled = true;
                                this.fileOperationInProgress = false;
                                this.updateSelectionButtons();
                            }
                        };
                    }
                    if (resolverReady)
                    {
                        // The same resolver dialog serves both relationship kinds; only the menu
                        // wording differs.
                        bool intentional = string.Equals(single.CopyCheck, "Intentional variants", StringComparison.OrdinalIgnoreCase);
                        fileMenu.Items.Add(intentional ? "Review Intentional Variants..." : "Resolve Content Mismatch...").Click += delegate(object resolveSender, EventArgs resolveArgs)
                        {
                            this.fileOperationInProgress = true;
                            this.grid.Enabled = false;
                            this.updateSelectionButtons();
                            try
                            {
                                // The resolver call is synchronous and receives the current
                                // inventory. Rows are rebuilt only when it returns true, so a
                                // cancelled dialog leaves the grid and selection untouched.
                                if (context.mainForm.ShowContentMismatchResolver(context.dialog, single, context.allItems))
                                {
                                    context.allItems = context.mainForm.BuildTrackFileInventoryItems();
                                    applyFilter();
                                }
                            }
                            finally
                            {
                                // The lock is released in finally even if the resolver throws, so
                                // the grid cannot stay disabled.
                                this.grid.Enabled = true;
                                this.fileOperationInProgress = false;
                                this.updateSelectionButtons();
                            }
                        };
                    }
                }
                if (single != null)
                {
                    fileMenu.Items.Add(new ToolStripSeparator());
                    // Properties opens for the captured row's Row, using the single item from when
                    // the menu opened.
                    fileMenu.Items.Add("Properties...", null, delegate(object propertiesSender, EventArgs propertiesArgs) { context.mainForm.ShowTrackProperties(single.Row); });
                }
            }

            /// <summary>
            /// Updates the bottom summary text shown beside the bottom button row.
            /// </summary>
            /// <param name="message">The text to display.</param>
            internal void SetBackupTrackProgressText(string message)
            {
                // ApplyFilter writes its counts to this same label, so the message lasts only
                // until the next filter run.
                summary.Text = message;
            }

            /// <summary>
            /// Updates the single-track backup progress bar.
            /// </summary>
            /// <param name="percent">Clamped to the supported 0 to 100 range.</param>
            internal void UpdateBackupTrackProgress(int percent)
            {
                // Example: 250 is shown as 100, and -3 as 0.
                backupTrackProgress.Value = Math.Max(0, Math.Min(100, percent));
            }
            /// <summary>
            /// Reapplies the File Index filter after the selected location/source changes.
            /// </summary>
            internal void SourceFilterChanged(object sender, EventArgs e) { applyFilter(); }
            /// <summary>
            /// Issue-filter and search changes rebuild the grid immediately; search re-filters on
            /// every keystroke.
            /// </summary>
            internal void IssueFilterChanged(object sender, EventArgs e) { applyFilter(); }
            internal void SearchTextChanged(object sender, EventArgs e) { applyFilter(); }
            /// <summary>
            /// Invalidating the whole grid lets RowPostPaint move the selection borders along with
            /// the selection.
            /// </summary>
            internal void SelectionChangedEvent(object sender, EventArgs e) { updateSelectionButtons(); grid.Invalidate(); }

            /// <summary>
            /// Handles sortable File Index header clicks. Toggles direction for the same column and resets to
            /// ascending for a new column, then refreshes the filtered grid.
            /// </summary>
            internal void ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
            {
                // Clicks with a negative column index are ignored. Sorting is also blocked during
                // a file operation so rows are not rebound mid-operation.
                if (e.ColumnIndex < 0 || this.fileOperationInProgress) { return; }
                // Columns with no DataPropertyName cannot be sorted and are ignored.
                string property = grid.Columns[e.ColumnIndex].DataPropertyName ?? "";
                if (property.Length == 0) { return; }
                // Example: clicking Track twice sorts ascending, then descending. Clicking Status
                // next resets to Status ascending.
                if (string.Equals(this.sortProperty, property, StringComparison.Ordinal))
                {
                    this.sortDirection = this.sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
                }
                else
                {
                    this.sortProperty = property;
                    this.sortDirection = ListSortDirection.Ascending;
                }
                // Sorting goes through ApplyFilter, so the current filters stay applied and the
                // selection is restored by path.
                applyFilter();
            }

            /// <summary>
            /// Displays a highlighted active-selection border around a File Index row.
            /// </summary>
            internal void RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
            {
                // A row index outside the grid's current rows is ignored.
                if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) { return; }
                if (!grid.Rows[e.RowIndex].Selected) { return; }
                // The frame is drawn inside the client area: x from 1 to width minus 2, and y from
                // RowBounds.Top to Bottom minus 1. Example: a 400-pixel-wide grid with a row at
                // top 50, height 22, is framed by x 1–398 and y 50–71. Math.Max keeps the frame
                // from inverting on a tiny grid.
                const int borderInset = 1;
                int left = borderInset;
                int right = Math.Max(left, grid.ClientSize.Width - 2);
                int top = e.RowBounds.Top;
                int bottom = Math.Max(top, e.RowBounds.Bottom - 1);
                // A new pen is created and disposed for each painted row.
                using (Pen border = new Pen(ThemeBrandRed, 1.0f))
                {
                    e.Graphics.DrawLine(border, left, top, right, top);
                    e.Graphics.DrawLine(border, left, bottom, right, bottom);
                    e.Graphics.DrawLine(border, left, top, left, bottom);
                    e.Graphics.DrawLine(border, right, top, right, bottom);
                }
            }
            /// <summary>
            /// Left-click handler that clears the File Index selection.
            /// </summary>
            internal void GridMouseDown(object sender, MouseEventArgs e)
            {
                // A plain left press on the grid clears selection first; CellMouseDown then
                // reselects the clicked row, so only clicks outside cells leave nothing selected.
                // Ctrl and Shift presses keep the selection for the grid's own multi-select.
                if (e.Button != MouseButtons.Left || (Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0) { return; }
                clearFileIndexSelection();
            }

            /// <summary>
            /// Releasing the left or right button over a point the hit test says is over nothing,
            /// such as below the last row, clears the selection.
            /// </summary>
            internal void GridMouseUp(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right) { return; }
                // Right releases count too, so right-clicking empty space both clears the
                // selection and, through FileMenuOpening, shows no menu.
                if (grid.HitTest(e.X, e.Y).Type == DataGridViewHitTestType.None) { clearFileIndexSelection(); }
            }

            /// <summary>
            /// Selects a clicked File Index row and focuses the clicked cell.
            /// A right-click inside an existing selection keeps that selection.
            /// </summary>
            internal void CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
            {
                // Header clicks, with a row index of -1, are ignored.
                if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) { return; }
                DataGridViewRow row = grid.Rows[e.RowIndex];
                if (e.Button == MouseButtons.Left)
                {
                    if (!grid.Focused) { grid.Focus(); }
                    // A plain left press makes the clicked row the only selection. With Ctrl or
                    // Shift held, nothing is done here, and the grid's own multi-select applies.
                    if ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) == 0)
                    {
                        grid.ClearSelection();
                        row.Selected = true;
                        if (e.ColumnIndex >= 0) { grid.CurrentCell = row.Cells[e.ColumnIndex]; }
                        grid.InvalidateRow(e.RowIndex);
                    }
                    return;
                }
                if (e.Button != MouseButtons.Right) { return; }
                // Right-clicking an unselected row replaces the selection with that row, so the
                // context menu acts on what was clicked.
                if (!row.Selected)
                {
                    grid.ClearSelection();
                    row.Selected = true;
                    if (e.ColumnIndex >= 0) { grid.CurrentCell = row.Cells[e.ColumnIndex]; }
                    grid.InvalidateRow(e.RowIndex);
                    return;
                }
                // The selected indexes are saved before the current cell moves and reapplied
                // after. A right click inside a multi-row selection thus keeps every row selected
                // while the clicked cell becomes current.
                List<int> selectedIndexes = grid.SelectedRows.Cast<DataGridViewRow>().Select(selectedRow => selectedRow.Index).ToList();
                if (e.ColumnIndex >= 0) { grid.CurrentCell = row.Cells[e.ColumnIndex]; }
                foreach (int index in selectedIndexes)
                {
                    // Saved indexes are checked against the current row count before they are
                    // reselected.
                    if (index >= 0 && index < grid.Rows.Count) { grid.Rows[index].Selected = true; }
                }
                // The whole grid is repainted because several rows' borders may be affected.
                grid.Invalidate();
            }

            /// <summary>
            /// Makes a plain left-clicked row the only selected row and focuses the clicked cell.
            /// </summary>
            internal void CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
            {
                // Only plain left clicks on data rows are handled; header clicks and non-left
                // buttons return early.
                if (e.Button != MouseButtons.Left || e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) { return; }
                if ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0) { return; }
                DataGridViewRow row = grid.Rows[e.RowIndex];
                // The clicked row is reasserted as the sole selection if the selection changed
                // between press and click. Nothing changes when it is already the only selected
                // row.
                if (grid.SelectedRows.Count != 1 || !row.Selected)
                {
                    grid.ClearSelection();
                    row.Selected = true;
                }
                if (e.ColumnIndex >= 0) { grid.CurrentCell = row.Cells[e.ColumnIndex]; }
                grid.InvalidateRow(e.RowIndex);
            }
            /// <summary>
            /// Opens the selected physical folder(s) from the File Index context menu.
            /// </summary>
            internal void OpenSelectedMenu(object sender, EventArgs e) { openSelected(); }
            /// <summary>
            /// Copies the selected physical folder path(s) from the File Index context menu.
            /// </summary>
            internal void CopyPathsMenu(object sender, EventArgs e) { copySelectedPaths(); }

            /// <summary>
            /// Opens the double-clicked physical folder in File Explorer.
            /// </summary>
            internal void CellDoubleClickEvent(object sender, DataGridViewCellEventArgs e)
            {
                // Double-clicks on the header row are ignored, but double-clicks on the row header
                // still open the folder.
                if (e.RowIndex < 0) { return; }
                TrackFileInventoryItem item = grid.Rows[e.RowIndex].DataBoundItem as TrackFileInventoryItem;
                // Directory.Exists is false for null or empty paths, so rows without a usable path
                // do nothing.
                if (item != null && Directory.Exists(item.PhysicalPath)) { context.mainForm.OpenManagerPath(item.PhysicalPath); }
            }
            /// <summary>
            /// Applies presentation-only styling and tooltips to File Index Status and separate File Relation cells.
            /// This method never recalculates or changes the underlying classifications.
            /// </summary>
            internal void GridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
            {
                // Header cells, with a negative row or column index, are never styled.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) { return; }
                // The sort arrow is stripped, so the sorted column keeps its styling.
                string header = grid.Columns[e.ColumnIndex].HeaderText.TrimEnd(' ', '▲', '▼');
                // The tooltip is set on the underlying cell, while colours go through the
                // per-paint CellStyle.
                DataGridViewCell cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
                TrackFileInventoryItem displayedItem = grid.Rows[e.RowIndex].DataBoundItem as TrackFileInventoryItem;
                // Any status other than Active or Deactivated, including an empty value, gets the
                // red archive-only styling and tooltip.
                if (string.Equals(header, "Status", StringComparison.OrdinalIgnoreCase))
                {
                    string status = Convert.ToString(e.Value, CultureInfo.InvariantCulture) ?? "";
                    if (string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase)) { e.CellStyle.ForeColor = Color.FromArgb(86, 210, 121); cell.ToolTipText = "A matching logical track is physically present in Active Tracks."; }
                    else if (string.Equals(status, "Deactivated", StringComparison.OrdinalIgnoreCase)) { e.CellStyle.ForeColor = Color.FromArgb(225, 168, 87); cell.ToolTipText = "No matching Active copy exists, but a matching logical track is physically present in Deactivated Tracks."; }
                    else { e.CellStyle.ForeColor = Color.FromArgb(245, 105, 105); cell.ToolTipText = "This matching logical track exists only in Archive Library."; }
                }
                else if (string.Equals(header, "File Relationship", StringComparison.OrdinalIgnoreCase))
                {
                    // Relationship values are matched case-insensitively, so a differently cased
                    // CopyCheck still gets its colour. An unmatched value keeps the default colour
                    // and the single-copy tooltip.
                    string copyCheck = Convert.ToString(e.Value, CultureInfo.InvariantCulture) ?? "";
                    if (string.Equals(copyCheck, "Different content", StringComparison.OrdinalIgnoreCase)) { e.CellStyle.ForeColor = Color.FromArgb(245, 105, 105); cell.ToolTipText = "The same folder name is used by different track contents. Right-click one row and choose Resolve Content Mismatch..."; }
                    else if (string.Equals(copyCheck, "Intentional variants", StringComparison.OrdinalIgnoreCase)) { e.CellStyle.ForeColor = Color.FromArgb(86, 210, 121); cell.ToolTipText = "These same-named folders were explicitly acknowledged as intentional variants. Their identities and metadata remain separate. Right-click to review or preserve the working version in Archive."; }
                    else if (string.Equals(copyCheck, "Not archived", StringComparison.OrdinalIgnoreCase)) { e.CellStyle.ForeColor = Color.FromArgb(225, 168, 87); cell.ToolTipText = "This working folder has no compatible Archive Library copy. Select one or many Not archived rows and right-click to back them up."; }
                    else if (string.Equals(copyCheck, "Active + deactivated", StringComparison.OrdinalIgnoreCase)) { e.CellStyle.ForeColor = Color.FromArgb(225, 168, 87); cell.ToolTipText = "Matching physical copies currently exist in both Active Tracks and Deactivated Tracks."; }
                    else if (string.Equals(copyCheck, "Matched copy", StringComparison.OrdinalIgnoreCase)) { e.CellStyle.ForeColor = Color.FromArgb(86, 210, 121); cell.ToolTipText = "This physical folder matches another managed copy by folder name and stable track-content identity."; }
                    else { cell.ToolTipText = "Only one physical copy of this track identity is currently indexed."; }
                    // The INI note is appended after the relationship tooltip, only when the row
                    // has an INI issue and non-blank issue text.
                    if (displayedItem != null && displayedItem.HasIniIssue && !string.IsNullOrWhiteSpace(displayedItem.Issue)) { cell.ToolTipText = cell.ToolTipText + " INI/type review: " + displayedItem.Issue; }
                }
                else if (string.Equals(header, "File Path", StringComparison.OrdinalIgnoreCase))
                {
                    // The tooltip shows the item's PhysicalPath rather than the displayed cell
                    // value, and it is empty when the row has no bound item.
                    cell.ToolTipText = displayedItem == null ? "" : displayedItem.PhysicalPath;
                }
            }

            /// <summary>
            /// Repositions the bottom-row buttons when the footer changes size.
            /// </summary>
            internal void PanelResize(object sender, EventArgs e) { layoutButtons(); }
        }
		// End FileIndexDialogState partial class.
	} // End MainForm partial class.
} // End NR2003SeasonBuilder root namespace.
