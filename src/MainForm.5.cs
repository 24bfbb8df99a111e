using System;

using System.Collections;

using System.Collections.Generic;

using System.Drawing;

using System.Data;

using System.IO;

using System.Linq;

using System.Text;


using System.Windows.Forms;


using System.Security.Cryptography;

using System.Globalization;


using System.Runtime.Serialization.Json;

using System.Diagnostics;

using System.ComponentModel;

using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using System.Media;

using System.IO.Compression;


using Microsoft.Win32;

using System.Runtime.InteropServices;

using NRSG = NR2003SeasonBuilder;



namespace NR2003SeasonBuilder

{
    public sealed partial class MainForm

    {

        private void ShowTrackFileInventory(string initialSearch)
        {
            // A rescan in progress would leave trackManagerAllRows half built, so the index
            // refuses to open until it finishes.
            if (trackManagerScanInProgress)
            {
                MessageBox.Show(this, "Track Manager is still refreshing. Open Physical File Index after the refresh finishes.",
                    "Physical File Index", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (trackManagerAllRows.Count == 0)
            {
                MessageBox.Show(this, "No Track Manager index is loaded yet. Configure your folders and click Refresh Tracks first.",
                    "Physical File Index", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The inventory is itself a physical scan, so first make sure the
            // Track Manager rows match the files currently on disk.
            ReconcileKnownTrackManagerAvailabilityFromFileSystem();
            // Conflict flags and cached physical state are rebuilt after the reconcile, so the
            // inventory below is computed from the updated rows.
            MarkFolderIdentityConflicts(trackManagerAllRows);
            InvalidateTrackManagerPhysicalStateCaches();

            List<TrackFileInventoryItem> allItems;
            // The earlier wait-cursor state is saved and put back in finally, so a failing build
            // does not leave the form stuck busy.
            bool previousWaitCursor = UseWaitCursor;
            try
            {
                UseWaitCursor = true;
                allItems = BuildTrackFileInventoryItems();
            }
            finally
            {
                UseWaitCursor = previousWaitCursor;
            }

            using (Form dialog = new Form())
            using (Label title = new Label())
            using (Label explanation = new Label())
            using (Label searchLabel = new Label())
            using (TextBox search = new TextBox())
            using (Label sourceLabel = new Label())
            using (ComboBox sourceFilter = new ComboBox())
            using (Label issueLabel = new Label())
            using (ComboBox issueFilter = new ComboBox())
            using (Label summary = new Label())
            using (ProgressBar backupTrackProgress = new ProgressBar())
            using (DataGridView grid = new DataGridView())
            using (var helpButton = new Button())
            using (var openFolder = new Button())
            using (var copyPath = new Button())
            using (var close = new Button())
            {
                dialog.Text = "NR Season Generator v1.5 - Physical File Index (Advanced)";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(1240, 710);
                dialog.MinimumSize = new Size(980, 540);
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.BackColor = ThemeBackground;
                dialog.ForeColor = ThemeText;
                dialog.Icon = LoadAppIcon();
                dialog.ShowIcon = true;
                dialog.ShowInTaskbar = false;

                title.Text = "Physical File Index";
                title.AutoSize = true;
                title.Location = new Point(18, 16);
                title.Font = new Font("Segoe UI", 12, FontStyle.Bold);
                title.ForeColor = ThemeText;

                explanation.Text = "Advanced physical-file management. One row equals one exact track folder on disk. Select one or many rows, then right-click to inspect, copy paths, back up missing Archive copies, or review content mismatches.";
                explanation.AutoSize = false;
                explanation.Location = new Point(18, 45);
                explanation.Size = new Size(1200, 50);
                explanation.ForeColor = ThemeMutedText;

                searchLabel.Text = "Search";
                searchLabel.AutoSize = true;
                searchLabel.Location = new Point(18, 100);
                searchLabel.ForeColor = ThemeText;
                search.Location = new Point(18, 120);
                search.Width = 300;
                search.Text = initialSearch ?? "";

                sourceLabel.Text = "Location";
                sourceLabel.AutoSize = true;
                sourceLabel.Location = new Point(332, 100);
                sourceLabel.ForeColor = ThemeText;
                sourceFilter.Location = new Point(332, 120);
                sourceFilter.Width = 170;
                sourceFilter.DropDownStyle = ComboBoxStyle.DropDownList;
                sourceFilter.Items.AddRange(new object[] { "All Locations", "Archive Library", "Active Tracks", "Deactivated Tracks" });
                sourceFilter.SelectedIndex = 0;

                issueLabel.Text = "View";
                issueLabel.AutoSize = true;
                issueLabel.Location = new Point(516, 100);
                issueLabel.ForeColor = ThemeText;
                issueFilter.Location = new Point(516, 120);
                issueFilter.Width = 170;
                issueFilter.DropDownStyle = ComboBoxStyle.DropDownList;
                issueFilter.Items.AddRange(new object[] { "All Folders", "Not Archived", "Content Mismatch", "Intentional Variants", "Active + Deactivated", "Matched Copies", "Single Copies", "INI / Type Problems" });
                issueFilter.SelectedIndex = 0;

                summary.AutoSize = false;
                summary.TextAlign = ContentAlignment.MiddleRight;
                summary.Location = new Point(702, 113);
                summary.Size = new Size(518, 28);
                summary.ForeColor = ThemeMutedText;
                backupTrackProgress.Location = new Point(702, 145);
                backupTrackProgress.Size = new Size(518, 5);
                backupTrackProgress.Minimum = 0;
                backupTrackProgress.Maximum = 100;
                backupTrackProgress.Value = 0;
                backupTrackProgress.Style = ProgressBarStyle.Continuous;
                backupTrackProgress.Visible = false;

                grid.Location = new Point(18, 154);
                grid.Size = new Size(1204, 500);
                grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                grid.AutoGenerateColumns = false;
                grid.Tag = "DarkGrid";
                grid.AllowUserToAddRows = false;
                grid.AllowUserToDeleteRows = false;
                grid.AllowUserToResizeRows = false;
                grid.ReadOnly = true;
                grid.RowHeadersVisible = false;
                grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                grid.MultiSelect = true;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                grid.BackgroundColor = ThemeInput;
                grid.GridColor = ThemeBorder;
                grid.EnableHeadersVisualStyles = false;
                grid.BorderStyle = BorderStyle.FixedSingle;
                grid.DefaultCellStyle.BackColor = ThemeInput;
                grid.DefaultCellStyle.ForeColor = ThemeText;
                grid.DefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
                grid.DefaultCellStyle.SelectionForeColor = Color.White;
                grid.AlternatingRowsDefaultCellStyle.BackColor = ThemeSurface;
                grid.AlternatingRowsDefaultCellStyle.ForeColor = ThemeText;
                grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
                grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;
                grid.ColumnHeadersDefaultCellStyle.BackColor = ThemeButton;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeHeaderText;
                grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ThemeButton;
                grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = ThemeHeaderText;
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Folder", DataPropertyName = "Folder", Width = 175, MinimumWidth = 110 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Location", DataPropertyName = "Source", Width = 112, MinimumWidth = 92 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", DataPropertyName = "Status", Width = 82, MinimumWidth = 76 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "File Relationship", DataPropertyName = "CopyCheck", Width = 124, MinimumWidth = 110 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "File Path", DataPropertyName = "FilePath", Width = 285, MinimumWidth = 180 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Track", DataPropertyName = "Track", Width = 205, MinimumWidth = 140 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Type", DataPropertyName = "Type", Width = 118, MinimumWidth = 90 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tag", DataPropertyName = "Tags", Width = 48, MinimumWidth = 42 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Rating", DataPropertyName = "Rating", Width = 68, MinimumWidth = 60 });
                foreach (DataGridViewColumn column in grid.Columns)
                    column.SortMode = DataGridViewColumnSortMode.Programmatic;

                helpButton.Text = "Help";
                helpButton.Size = new Size(90, 32);
                helpButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

                openFolder.Text = "Open Folder";
                openFolder.Size = new Size(112, 32);
                openFolder.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

                copyPath.Text = "Copy Path";
                copyPath.Size = new Size(104, 32);
                copyPath.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

                close.Text = "Close";
                close.Size = new Size(90, 32);
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

                // The actions are declared before they are assigned, because the lambdas call one
                // another and are only filled in below.
                Action layoutButtons;
                Action updateSortGlyphs;
                Action updateSelectionButtons = null;
                Action clearFileIndexSelection = null;
                string sortProperty = "Folder";
                ListSortDirection sortDirection = ListSortDirection.Ascending;
                bool fileOperationInProgress = false;

                updateSortGlyphs = () =>
                {
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        // The arrow glyph is stripped before one is added again, so repeated sorts
                        // never stack arrows on a header.
                        string baseHeader = column.HeaderText.TrimEnd(' ', '▲', '▼');
                        bool active = !String.IsNullOrWhiteSpace(column.DataPropertyName) &&
                            String.Equals(column.DataPropertyName, sortProperty, StringComparison.OrdinalIgnoreCase);
                        column.HeaderText = active ? baseHeader + " " + (sortDirection == ListSortDirection.Descending ? "▼" : "▲") : baseHeader;
                    }
                };

                Func<List<TrackFileInventoryItem>> selectedItems = () =>
                {
                    List<TrackFileInventoryItem> result = new List<TrackFileInventoryItem>();
                    if (grid == null || grid.IsDisposed) return result;

                    List<int> rowIndexes = new List<int>();
                    foreach (DataGridViewRow selectedRow in grid.SelectedRows)
                        rowIndexes.Add(selectedRow.Index);

                    // If a cell click selected an unhighlighted cell, include that row too.
                    if (rowIndexes.Count == 0 && grid.CurrentCell != null)
                        rowIndexes.Add(grid.CurrentCell.RowIndex);

                    foreach (int rowIndex in rowIndexes)
                    {
                        if (rowIndex < 0 || rowIndex >= grid.Rows.Count) continue;

                        DataGridViewRow row = grid.Rows[rowIndex];
                        TrackFileInventoryItem item = row.Tag as TrackFileInventoryItem;
                        if (item == null)
                            item = row.DataBoundItem as TrackFileInventoryItem;

                        // Duplicates are compared by reference, so the same item reached through
                        // two row indexes is added only once.
                        if (item != null && !result.Any(existing => object.ReferenceEquals(existing, item)))
                            result.Add(item);
                    }

                    return result;
                };

                updateSelectionButtons = () =>
                {
                };

                clearFileIndexSelection = () =>
                {
                    if (grid == null || grid.IsDisposed) return;
                    try { grid.CurrentCell = null; } catch { }
                    grid.ClearSelection();
                    updateSelectionButtons();
                };

                Action applyFilter = () =>
                {
                    if (grid == null || grid.IsDisposed) return;

                    // The scroll position is captured before rebinding and restored afterwards,
                    // clamped to the new row count. If the filtered list is now shorter, the view
                    // returns to the top.
                    var rowIndex = grid.FirstDisplayedScrollingRowIndex;

                    IEnumerable<TrackFileInventoryItem> view = allItems;
                    string query = search.Text ?? "";
                    if (!String.IsNullOrWhiteSpace(query))
                    {
                        view = view.Where(item =>
                            (item.Folder ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.FilePath ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.Track ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.Source ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.Status ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.Type ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.Tags ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.Rating ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.CopyCheck ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                    }

                    string sourceMode = sourceFilter.SelectedItem == null ? "" : sourceFilter.SelectedItem.ToString();
                    if (String.Equals(sourceMode, "Archive Library", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => item.Source != null && item.Source.StartsWith("Archive", StringComparison.OrdinalIgnoreCase));
                    else if (String.Equals(sourceMode, "Active Tracks", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => String.Equals(item.Source, "Active Tracks", StringComparison.OrdinalIgnoreCase));
                    else if (String.Equals(sourceMode, "Deactivated Tracks", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => item.Source != null && item.Source.StartsWith("Deactivated", StringComparison.OrdinalIgnoreCase));

                    string issueMode = issueFilter.SelectedItem == null ? "" : issueFilter.SelectedItem.ToString();
                    if (String.Equals(issueMode, "Not Archived", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => item.CopyCheck != null && item.CopyCheck.StartsWith("Not archived", StringComparison.OrdinalIgnoreCase));
                    else if (String.Equals(issueMode, "Content Mismatch", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => item.CopyCheck != null && item.CopyCheck.StartsWith("Content mismatch", StringComparison.OrdinalIgnoreCase));
                    else if (String.Equals(issueMode, "Intentional Variants", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => item.CopyCheck != null && item.CopyCheck.StartsWith("Grouped versions", StringComparison.OrdinalIgnoreCase));
                    else if (String.Equals(issueMode, "Active + Deactivated", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => String.Equals(item.Source, "Active + Deactivated", StringComparison.OrdinalIgnoreCase));
                    else if (String.Equals(issueMode, "Matched Copies", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => item.CopyCheck != null && item.CopyCheck.StartsWith("Same file in", StringComparison.OrdinalIgnoreCase));
                    else if (String.Equals(issueMode, "Single Copies", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => item.CopyCheck != null && item.CopyCheck.StartsWith("Single copy", StringComparison.OrdinalIgnoreCase));
                    else if (String.Equals(issueMode, "INI / Type Problems", StringComparison.OrdinalIgnoreCase))
                        view = view.Where(item => item.Track != null && item.Track.StartsWith("INI problem:", StringComparison.OrdinalIgnoreCase));

                    Func<TrackFileInventoryItem, string> key;
                    if (String.Equals(sortProperty, "Source", StringComparison.OrdinalIgnoreCase)) key = item => item.Source ?? "";
                    else if (String.Equals(sortProperty, "Status", StringComparison.OrdinalIgnoreCase)) key = item => item.Status ?? "";
                    else if (String.Equals(sortProperty, "CopyCheck", StringComparison.OrdinalIgnoreCase)) key = item => item.CopyCheck ?? "";
                    else if (String.Equals(sortProperty, "FilePath", StringComparison.OrdinalIgnoreCase)) key = item => item.FilePath ?? "";
                    else if (String.Equals(sortProperty, "Track", StringComparison.OrdinalIgnoreCase)) key = item => item.Track ?? "";
                    else if (String.Equals(sortProperty, "Type", StringComparison.OrdinalIgnoreCase)) key = item => item.Type ?? "";
                    else if (String.Equals(sortProperty, "Tags", StringComparison.OrdinalIgnoreCase)) key = item => item.Tags ?? "";
                    else if (String.Equals(sortProperty, "Rating", StringComparison.OrdinalIgnoreCase)) key = item => item.Rating ?? "";
                    else key = item => item.Folder ?? "";
                    view = sortDirection == ListSortDirection.Descending ? view.OrderByDescending(key) : view.OrderBy(key);
                    // The query is materialised once, because the lazy view would otherwise be
                    // enumerated again for the count and for the array.
                    List<TrackFileInventoryItem> filteredItems = view.ToList();  // materialize once before replacing DataSource
                    TrackFileInventoryItem[] rebuiltItems = filteredItems.ToArray();

                    // Suppress repainting until the new snapshot is bound.
                    grid.SuspendLayout();
                    bool allowGridRedraw = true;
                    try
                    {
                        // The previous redraw state is returned so the finally block puts back
                        // exactly what was there, even if binding throws.
                        allowGridRedraw = GridRedrawWrapper.SetRedraw(grid, false);
                        try { grid.CurrentCell = null; } catch { }

                        object currentSource = grid.DataSource;
                        if (currentSource != null)
                        {
                            // The old source is detached first so the grid does not react to the
                            // old list while the new one is being bound.
                            try { grid.DataSource = null; } catch { }
                        }

                        foreach (var rebuiltItem in rebuiltItems)
                            rebuiltItem.UpdateManagerAction();
                        grid.DataSource = new BindingList<TrackFileInventoryItem>(rebuiltItems);

                        int targetRow = 0;
                        if (rowIndex >= 0 && rowIndex < filteredItems.Count)
                            targetRow = rowIndex;
                        if (grid.Rows.Count > 0)
                            grid.FirstDisplayedScrollingRowIndex = Math.Max(0, Math.Min(targetRow, grid.Rows.Count - 1));
                    }
                    finally
                    {
                        GridRedrawWrapper.RestoreRedraw(grid, allowGridRedraw);
                        grid.ResumeLayout(false);
                        try { grid.Refresh(); } catch { }
                    }

                    if (summary != null && !summary.IsDisposed)
                    {
                        summary.Text = filteredItems.Count + " of " + allItems.Count +
                            " managed file folders.";
                    }

                    updateSelectionButtons();
                    // Each filter or sort change clears the selection, so actions never act on
                    // rows that left the view.
                    clearFileIndexSelection();
                };

                Action openSelected = () =>
                {
                    List<TrackFileInventoryItem> items = selectedItems();
                    if (items.Count == 0) return;

                    List<string> paths = new List<string>();
                    foreach (TrackFileInventoryItem current in items)
                    {
                        if (!String.IsNullOrWhiteSpace(current.FolderPath))
                            paths.Add(current.FolderPath);
                    }
                    // Only existing folders are kept, and duplicates are removed ignoring case, so
                    // each folder opens once.
                    paths = paths.Where(path => Directory.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                    if (paths.Count == 0)
                    {
                        MessageBox.Show(dialog, "No selected track folder currently exists on disk.",
                            "Physical File Index", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // Asking before opening more than 20 folders keeps one large selection from
                    // flooding the desktop with Explorer windows.
                    if (paths.Count > 20)
                    {
                        DialogResult openConfirm = MessageBox.Show(dialog,
                            "Open " + paths.Count + " folders in Windows Explorer?",
                            "Physical File Index", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (openConfirm != DialogResult.Yes) return;
                    }

                    foreach (string path in paths)
                        OpenManagerPath(path);
                };

                Action copySelectedPaths = () =>
                {
                    List<TrackFileInventoryItem> items = selectedItems();
                    List<string> paths = new List<string>();
                    foreach (TrackFileInventoryItem current in items)
                    {
                        if (!String.IsNullOrWhiteSpace(current.FolderPath))
                            paths.Add(current.FolderPath);
                    }
                    paths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (paths.Count == 0) return;

                    try
                    {
                        SetClipboardText(String.Join(Environment.NewLine, paths));
                        SetStatus(paths.Count + " managed file " + (paths.Count == 1 ? "folder path was" : "folder paths were") + " copied to the Windows clipboard.");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(dialog, "NR Season Generator could not copy the path to the Windows clipboard." + Environment.NewLine + Environment.NewLine + ex.Message,
                            "Clipboard Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };

                Action copySelectedFolderNames = () =>
                {
                    List<TrackFileInventoryItem> items = selectedItems();
                    List<string> values = items.Select(item => item.Folder).Where(value => !String.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (values.Count == 0) return;

                    try
                    {
                        SetClipboardText(String.Join(Environment.NewLine, values));
                        SetStatus(values.Count + " folder " + (values.Count == 1 ? "name was" : "names were") + " copied to the Windows clipboard.");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(dialog, "NR Season Generator could not copy the value to the Windows clipboard." + Environment.NewLine + Environment.NewLine + ex.Message,
                            "Clipboard Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };

                layoutButtons = () =>
                {
                    if (dialog == null || dialog.IsDisposed) return;

                    int margin = 18;
                    int referenceProgressRight = 1222;
                    int buttonGap = Math.Max(34, helpButton.Height);
                    int buttonRowWidth = helpButton.Width + openFolder.Width + copyPath.Width + close.Width + (buttonGap * 3);
                    // The summary width shrinks as the button row widens but never drops below 220
                    // pixels. The progress bar copies that size.
                    int dynamicSummaryWidth = Math.Max(220, (referenceProgressRight - margin) - (702 + buttonRowWidth));
                    if (!summary.IsDisposed) summary.Width = dynamicSummaryWidth;
                    if (!backupTrackProgress.IsDisposed) backupTrackProgress.Size = summary.Size;
                    // The button row sits 52 pixels above the bottom edge but never higher than
                    // y=230, and the grid fills the space above it, at least 620 by 260.
                    int y = Math.Max(230, dialog.ClientSize.Height - 52);

                    helpButton.Location = new Point(margin, y);
                    openFolder.Location = new Point(helpButton.Right + buttonGap, y);
                    copyPath.Location = new Point(openFolder.Right + buttonGap, y);
                    close.Location = new Point(dialog.ClientSize.Width - margin - close.Width, y);
                    int gridWidth = Math.Max(620, dialog.ClientSize.Width - (margin * 2));
                    int gridHeight = Math.Max(260, y - grid.Top - 14);
                    grid.Size = new Size(gridWidth, gridHeight);
                    // Relayout refilters as well, so every resize rebinds the grid.
                    applyFilter();
                };

                ContextMenuStrip fileMenu = new ContextMenuStrip();
                RichTextBox editNotesBox = null;
                Label editSaveStatus = null;
                ApplyNrsgDropDownStyle(fileMenu);
                fileMenu.Opening += (sender, args) =>
                {
                    Point p = grid.PointToClient(Cursor.Position);
                    DataGridView.HitTestInfo hit = grid.HitTest(p.X, p.Y);
                    // A right-click on an unselected row selects that row alone. A right-click
                    // inside an existing multi-selection keeps the whole selection.
                    if (hit.Type == DataGridViewHitTestType.Cell)
                    {
                        if (!grid.Rows[hit.RowIndex].Selected)
                        {
                            grid.ClearSelection();
                            grid.Rows[hit.RowIndex].Selected = true;
                            if (hit.ColumnIndex >= 0 && hit.ColumnIndex < grid.Columns.Count)
                                grid.CurrentCell = grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
                        }
                    }
                    else if (hit.Type != DataGridViewHitTestType.RowHeader)
                    {
                        // Clicks on headers or on empty grid space cancel the menu, because there
                        // is no row to act on.
                        if (hit.RowIndex >= 0 || hit.Type == DataGridViewHitTestType.None)
                            args.Cancel = true;
                        updateSelectionButtons();
                        return;
                    }

                    updateSelectionButtons();
                    List<TrackFileInventoryItem> items = selectedItems();
                    if (items.Count == 0)
                    {
                        args.Cancel = true;
                        return;
                    }

                    TrackFileInventoryItem selectedItem = items.Count == 1 ? items[0] : null;
                    // The menu is built from the first selected item's model. When exactly one row
                    // is selected, that row's own logical row and changed flag replace it.
                    TrackManagerRenderModel model = items.Count > 0 ? items[0].RenderModel : null;
                    if (model == null)
                    {
                        args.Cancel = true;
                        return;
                    }
                    TrackLibraryRow detailRow = model.Logical;
                    bool changed = model.Changed;

                    if (items.Count == 1 && selectedItem != null && selectedItem.RenderModel != null)
                    {
                        detailRow = selectedItem.RenderModel.Logical ?? detailRow;
                        changed = selectedItem.RenderModel.Changed;
                    }

                    // Editing and map updates need exactly one selection, outside the Archive
                    // Library, whose folder still exists.
                    bool canUpdateMap = items.Count == 1 && selectedItem != null &&
                        !String.Equals(selectedItem.Source, "Archive Library", StringComparison.OrdinalIgnoreCase) &&
                        SourceFolderExists(selectedItem.FolderPath);
                    bool canEditMetadata = items.Count == 1 && detailRow != null &&
                        selectedItem != null &&
                        !String.Equals(selectedItem.Source, "Archive Library", StringComparison.OrdinalIgnoreCase) &&
                        SourceFolderExists(selectedItem.FolderPath);

                    UpdateOfficialPapyrusMapMenuState();

                    fileMenu.Items.Clear();

                    ToolStripMenuItem viewMenu = new ToolStripMenuItem("View");
                    viewMenu.DropDown.Items.Add(BuildManagerLinkMenuItem("Wiki", "Wiki", model.WikiUrl));
                    viewMenu.DropDown.Items.Add(BuildManagerLinkMenuItem("Wurttemburg Forums", "Wurttemburg", model.ForumsUrl));
                    viewMenu.DropDown.Items.Add(BuildManagerLinkMenuItem("Racedepartment", "Racedepartment", model.RaceDepartmentUrl));
                    viewMenu.DropDown.Items.Add(BuildManagerLinkMenuItem("Trading Paints", "Trade", model.TradingPaintsUrl));
                    fileMenu.Items.Add(viewMenu);

                    ToolStripMenuItem openMenu = new ToolStripMenuItem("Open in Windows");
                    openMenu.DropDown.Items.Add("Folder", null, (a, b) => openSelected());
                    openMenu.DropDown.Items.Add("Path", null, (a, b) => copySelectedPaths());
                    openMenu.DropDown.Items.Add("Folder Name", null, (a, b) => copySelectedFolderNames());
                    fileMenu.Items.Add(openMenu);
                    fileMenu.Items.Add("Backups...", null, (a, b) =>
                    {
                        SelectTab("Backups");
                        RefreshBackups();
                        if (txtBackupSearch != null)
                        {
                            txtBackupSearch.Text = detailRow.Venue ?? "";
                            txtBackupSearch.SelectAll();
                            txtBackupSearch.Focus();
                        }
                    });

                    ToolStripMenuItem actionsMenu = new ToolStripMenuItem(GetTrackManagerActionMenuText(model)) { Name = TrackManagerActionMenuName };
                    List<ToolStripItem> actionItems = BuildTrackManagerActionMenuItems(model, selectedItem, items.Count == 1);
                    actionsMenu.Enabled = actionItems.Count > 0;
                    // A single action is lifted up to the top menu, either its submenu or a direct
                    // click, to save one level of nesting.
                    if (actionItems.Count == 1)
                    {
                        actionsMenu.Text = actionItems[0].Text ?? actionsMenu.Text;
                        actionsMenu.Name = actionItems[0].Name ?? TrackManagerActionMenuName;
                        ToolStripMenuItem singleAction = actionItems[0] as ToolStripMenuItem;
                        if (singleAction != null && singleAction.DropDownItems.Count > 0)
                        {
                            // The submenu items are copied to a list before Clear, because each
                            // item can belong to only one collection at a time.
                            List<ToolStripItem> dropDownItems = singleAction.DropDownItems.Cast<ToolStripItem>().ToList();
                            singleAction.DropDownItems.Clear();
                            actionsMenu.DropDownItems.AddRange(dropDownItems.ToArray());
                        }
                        else
                        {
                            ToolStripItem onlyAction = actionItems[0];
                            actionsMenu.Click += (menuSender, menuArgs) => onlyAction.PerformClick();
                        }
                    }
                    else
                    {
                        actionsMenu.DropDownItems.AddRange(actionItems.ToArray());
                    }

                    fileMenu.Items.Add(new ToolStripSeparator());

                    ToolStripMenuItem editMenu = new ToolStripMenuItem("Edit Metadata");
                    editMenu.DropDownOpening += (menuSender, menuArgs) =>
                    {
                        if (editNotesBox != null && !editNotesBox.IsDisposed)
                        {
                            string manualNotes = EditableManualMetadata(detailRow);
                            // A notes draft is not overwritten while the user is typing in the
                            // box.
                            if (!editNotesBox.Focused)
                                SetInlineNotesDirty(editNotesBox, GetInlineNotesDraft(manualNotes), manualNotes);
                        }
                    };

                    ToolStripMenuItem metadataMenu = new ToolStripMenuItem("Metadata");
                    int metadataSwatchSize = Math.Max(14, editMenu.Font.Height - 2);
                    int metadataSwatchLeft = Math.Max(2, (SystemInformation.MenuCheckSize.Height - metadataSwatchSize) / 2);
                    foreach (MetadataEditorFieldGroup group in TrackMetadataEditor.GroupFields(detailRow))
                        metadataMenu.DropDown.Items.Add(BuildMetadataGroupMenuItem(group, detailRow, metadataSwatchSize, metadataSwatchLeft));
                    if (metadataMenu.DropDown.Items.Count > 0)
                        metadataMenu.DropDown.Items.Add(new ToolStripSeparator());
                    metadataMenu.DropDown.Items.Add(BuildMetadataCommandMenuItem("Auto Detect...", canEditMetadata, "Detect supported editable metadata from the selected folder.", delegate {
                        List<TrackLibraryRow> received = new List<TrackLibraryRow>();
                        received.Add(detailRow);
                        int scanned = FillTrackDetailsStatic(received, true);
                        RefreshTrackManagerRows();
                        SetStatus(scanned == 0 ? "No INI facts were available to autofill." : "INI facts filled blank editable fields. Manual details were not changed.");
                    }));
                    metadataMenu.DropDown.Items.Add(BuildMetadataCommandMenuItem("Restore INI Values...", canEditMetadata, "Remove saved manual metadata and use INI-detected values for this folder.", delegate {
                        DialogResult confirm = MessageBox.Show(dialog,
                            "Remove saved manual metadata for this folder and use INI-detected values instead?\r\n\r\nTrack folders, INI files, files, images, physical locations, and track type are not changed.",
                            "Restore INI Values", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (confirm != DialogResult.Yes) return;
                        List<TrackLibraryRow> receivedRows = new List<TrackLibraryRow>();
                        receivedRows.Add(detailRow);
                        List<string> restoreMessages = BulkClearMetadataOverrides(receivedRows);
                        RefreshTrackManagerRows();
                        SetStatus(restoreMessages.Count == 0 ? "No manual INI override layer was found for this folder." : String.Join(" ", restoreMessages.ToArray()));
                    }));
                    metadataMenu.DropDown.Items.Add(new ToolStripSeparator());
                    metadataMenu.DropDown.Items.Add(BuildMetadataCommandMenuItem("Export...", canEditMetadata, "Copy and edit this track's metadata as a portable text file.", delegate {
                        ExportMetadataTemplateForRow(detailRow);
                    }));
                    metadataMenu.DropDown.Items.Add(BuildMetadataCommandMenuItem("Import...", canEditMetadata, "Apply a previously exported metadata file to this track.", delegate {
                        ImportMetadataTemplateForRow(detailRow);
                    }));
                    editMenu.DropDown.Items.Add(metadataMenu);
                    editMenu.DropDown.Items.Add(new ToolStripSeparator());
                    ToolStripMenuItem notesToolItem = BuildEditNotesMenuItem(detailRow, canEditMetadata, out editNotesBox, out editSaveStatus);
                    editMenu.DropDown.Items.Add(notesToolItem);
                    editMenu.DropDown.Items.Add(new ToolStripSeparator());
                    editMenu.DropDown.Items.Add(BuildMetadataCommandMenuItem("Update Map...", canUpdateMap, changed ? "Refresh NR 2003 map records from manual track identity changes." : "Refresh NR 2003 map records from current track details.", delegate {
                        ScanAllTracksDetailed();
                        SelectTab("Season");
                    }));
                    editMenu.DropDown.Items.Add(new ToolStripSeparator());
                    editMenu.DropDown.Items.Add(BuildMetadataCommandMenuItem("Bulk Edit...", true, "Apply rule-based metadata changes across multiple tracks.", delegate {
                        ShowBulkMetadata();
                    }));
                    if (selectedItem != null && selectedItem.RenderModel != null)
                        AppendSafeMetadataMenuItems(editMenu.DropDown.Items, selectedItem.RenderModel);
                    bool hasManualLayer = detailRow != null && !String.IsNullOrWhiteSpace(ReadTrackMetadata(detailRow).ManualText);
                    editMenu.DropDown.Items.Add(BuildMetadataCommandMenuItem("Metadata History...", hasManualLayer, "Undo or redo recent manual metadata changes.", delegate {
                        // The flag is checked again inside the handler because it was captured
                        // when the menu was built.
                        if (hasManualLayer) ShowHistoryBrowser(detailRow);
                    }));
                    editMenu.DropDown.Items.Add(new ToolStripSeparator());
                    editMenu.DropDown.Items.Add(BuildMetadataCommandMenuItem("Restore Auto-Detected...", hasManualLayer, "Remove saved manual metadata and return to INI-detected values.", delegate {
                        DialogResult confirm = MessageBox.Show(dialog,
                            "Remove saved manual metadata for this folder and use INI-detected values instead?\r\n\r\nTrack folders, INI files, files, images, physical locations, and track type are not changed.",
                            "Restore Auto-Detected", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (confirm != DialogResult.Yes) return;
                        List<TrackLibraryRow> receivedRows = new List<TrackLibraryRow>();
                        receivedRows.Add(detailRow);
                        List<string> restoreMessages = BulkClearMetadataOverrides(receivedRows);
                        RefreshTrackManagerRows();
                        SetStatus(restoreMessages.Count == 0 ? "No manual INI override layer was found for this folder." : String.Join(" ", restoreMessages.ToArray()));
                    }));
                    fileMenu.Items.Add(actionsMenu);
                    fileMenu.Items.Add(editMenu);

                    fileMenu.Items.Add(new ToolStripSeparator());

                };
                grid.ContextMenuStrip = fileMenu;

                search.TextChanged += (sender, args) => applyFilter();
                sourceFilter.SelectedIndexChanged += (sender, args) => applyFilter();
                issueFilter.SelectedIndexChanged += (sender, args) => applyFilter();
                helpButton.Click += (sender, args) => ShowTrackManagerHelp();

                grid.SelectionChanged += (sender, args) => updateSelectionButtons();
                grid.ColumnHeaderMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs args)
                {
                    if (args.ColumnIndex < 0 || args.ColumnIndex >= grid.Columns.Count) return;
                    string property = grid.Columns[args.ColumnIndex].DataPropertyName;
                    if (String.IsNullOrWhiteSpace(property)) return;

                    if (String.Equals(sortProperty, property, StringComparison.OrdinalIgnoreCase))
                        sortDirection = sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
                    else
                    {
                        sortProperty = property;
                        sortDirection = ListSortDirection.Ascending;
                    }

                    updateSortGlyphs();
                    applyFilter();
                };

                grid.CellMouseDown += (sender, args) =>
                {
                    if (args.Button != MouseButtons.Right || args.RowIndex < 0 || args.RowIndex >= grid.Rows.Count)
                        return;

                    // The column index moves to 1 when an Image column exists, so the current cell
                    // lands on a text cell.
                    try { grid.CurrentCell = grid.Rows[args.RowIndex].Cells[grid.Columns.Contains("Image") ? 1 : 0]; } catch { }
                    if (!grid.Rows[args.RowIndex].Selected)
                    {
                        grid.ClearSelection();
                        grid.Rows[args.RowIndex].Selected = true;
                    }
                    updateSelectionButtons();
                };
                grid.MouseDown += (sender, args) =>
                {
                    if (args.Button == MouseButtons.Right && grid.HitTest(args.X, args.Y).Type == DataGridViewHitTestType.None)
                        clearFileIndexSelection();
                };
                grid.CellMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs args)
                {
                    if (args.Button == MouseButtons.Right && args.RowIndex >= 0 && !String.Equals(grid.Columns[args.ColumnIndex].Name, "Image", StringComparison.OrdinalIgnoreCase))
                    {
                        int preferredColumn = args.ColumnIndex;
                        if (preferredColumn < 0 || preferredColumn >= grid.Columns.Count ||
                            !String.Equals(grid.Columns[preferredColumn].Visible ? "Visible" : "Hidden", "Visible", StringComparison.OrdinalIgnoreCase))
                        {
                            // If the clicked column is hidden, the first useful column is used
                            // instead: Logo if present, otherwise past Image, otherwise the first
                            // column.
                            preferredColumn = grid.Columns.Contains("Logo") ? grid.Columns["Logo"].Index :
                                (grid.Columns.Contains("Image") ? (grid.Columns.Count > 1 ? 1 : -1) :
                                (grid.Columns.Count > 0 ? 0 : -1));
                        }
                        if (preferredColumn >= 0 && grid.CurrentCell != grid.Rows[args.RowIndex].Cells[preferredColumn])
                            grid.CurrentCell = grid.Rows[args.RowIndex].Cells[preferredColumn];
                        grid.Rows[args.RowIndex].Selected = true;
                        updateSelectionButtons();
                    }
                };

                openFolder.Click += (sender, args) => openSelected();
                copyPath.Click += (sender, args) => copySelectedPaths();
                grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs args)
                {
                    if (args.RowIndex < 0) return;
                    if (String.Equals(grid.Columns[args.ColumnIndex].Name, "Image", StringComparison.OrdinalIgnoreCase)) return;
                    List<TrackFileInventoryItem> items = selectedItems();
                    if (items.Count == 0) return;
                    var row = items[0].Physical;
                    if (row == null) return;

                    TrackFileInventoryItem selected = items[0];
                    Func<List<TrackLibraryRow>> openRequestedRows = () =>
                    {
                        List<TrackLibraryRow> result = new List<TrackLibraryRow>();
                        foreach (TrackFileInventoryItem item in items)
                        {
                            if (item.RenderModel != null)
                                result.Add(item.RenderModel.Logical ?? item.Visual);
                        }
                        if (result.Count == 0) result.Add(row);
                        return result;
                    };

                    // A backup counts as proved when the render model says so. Without a model,
                    // the physical row is checked directly.
                    bool selectedBackupProved = selected != null && selected.RenderModel != null ? selected.RenderModel.BackupAssociated : TrackHasProvedBackup(row);
                    Action openDetails = () => ShowTrackDetailsLauncher(row.Folder, openRequestedRows(), false);
                    Action runArchiveDouble = () =>
                    {
                        if (selectedBackupProved || MessageBox.Show(dialog,
                            "This track does not have proof of one complete unchanged backup set. Send Active/Deactivated copies to Archive / __Trash and build a new backup?",
                            "Archive and Back Up", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            ArchiveAndDoubleBackup(row);
                    };
                    Action runDelete = () => DeleteTrackManagerRow(row);
                    // One selected row runs its primary action, or opens details when it has none.
                    // A multi-row selection uses the shared dispatcher.
                    if (items.Count == 1)
                    {
                        List<ToolStripItem> primaryActions = BuildPrimaryRowActionMenuItems(selected.RenderModel, selected, true);
                        if (primaryActions.Count > 0) (primaryActions[0] as ToolStripMenuItem).PerformClick();
                        else openDetails();
                    }
                    else
                        ExecutePrimaryTrackRowAction(selected.RenderModel, openDetails, runArchiveDouble, runDelete, null, null);
                };

                grid.RowPostPaint += (sender, args) =>
                {
                    // Painting errors are swallowed, because an exception thrown from a paint
                    // handler would repeat on every repaint.
                    try
                    {
                        if (args.RowIndex < 0 || args.RowIndex >= grid.Rows.Count) return;

                        using (Pen gridPen = new Pen(ThemeBorder))
                        {
                            // The divider is drawn to the right of column 4, the File Path column.
                            Rectangle cellBounds = grid.GetCellDisplayRectangle(4, args.RowIndex, false);
                            if (!cellBounds.IsEmpty)
                            {
                                args.Graphics.DrawLine(gridPen,
                                    cellBounds.Right,
                                    args.RowBounds.Top,
                                    cellBounds.Right,
                                    args.RowBounds.Bottom - 1);
                            }
                        }

                        DataGridViewColumn ratingColumn = grid.Columns.Cast<DataGridViewColumn>()
                            .FirstOrDefault(candidate => String.Equals(candidate.DataPropertyName, "Rating", StringComparison.OrdinalIgnoreCase));
                        if (ratingColumn == null) return;

                        object value = grid.Rows[args.RowIndex].Cells[ratingColumn.Index].Value;
                        int rating = 0;
                        // A rating that is missing or not a number is treated as zero, so every
                        // star is drawn empty.
                        if (value != null) Int32.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out rating);

                        Rectangle bounds = grid.GetCellDisplayRectangle(ratingColumn.Index, args.RowIndex, false);
                        if (bounds.Width <= 0 || bounds.Height <= 0) return;

                        // The star size follows the row height minus 14, held between 12 and 18
                        // pixels. Five stars of 18 with four gaps of 3 need 102 pixels, centred in
                        // the cell.
                        int star = Math.Max(12, Math.Min(18, bounds.Height - 14));
                        int gap = 3;

                        float totalWidth = (5 * star) + (4 * gap);
                        float x = bounds.Left + (bounds.Width - totalWidth) / 2.0f;
                        float y = bounds.Top + (bounds.Height - star) / 2.0f;

                        for (int i = 0; i < 5; i++)
                        {
                            Color starColor = i < rating ? Color.FromArgb(221, 170, 41) : ThemeBorder;
                            using (Brush brush = new SolidBrush(starColor))
                            using (Pen pen = new Pen(Color.FromArgb(220, ThemeBackground), 1.5f))
                            using (GraphicsPath path = CreateStarPath(x, y, star, star * 0.45f))
                            {
                                pen.LineJoin = LineJoin.Round;
                                args.Graphics.FillPath(brush, path);
                                args.Graphics.DrawPath(pen, path);
                            }
                            x += star + gap;
                        }
                    }
                    catch
                    {
                    }
                };
                MouseEventHandler ownerMouseDown = (sender, args) =>
                {
                    if (args.Button != MouseButtons.Right) return;
                    Control ownerChild = sender as Control;
                    // A pending notes edit must be confirmed before a right-click elsewhere clears
                    // the selection.
                    if (ownerChild != null && !ConfirmPendingInlineNotesSave(grid, ref editNotesBox))
                        return;
                    Point client = grid.PointToClient(Cursor.Position);
                    if (!grid.ClientRectangle.Contains(client))
                        clearFileIndexSelection();
                };
                foreach (Control ownerControl in new Control[] { dialog, title, explanation, searchLabel, search, sourceLabel, sourceFilter, issueLabel, issueFilter, summary, backupTrackProgress })
                    ownerControl.MouseDown += ownerMouseDown;
                grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs args)
                {
                    if (args.RowIndex < 0 || args.RowIndex >= grid.Rows.Count) return;
                    if (!String.Equals(grid.Columns[args.ColumnIndex].DataPropertyName, "Rating", StringComparison.OrdinalIgnoreCase)) return;

                    // The rating number is drawn in the background colour so only the painted
                    // stars show.
                    args.CellStyle.ForeColor = ThemeBackground;
                    args.CellStyle.SelectionForeColor = ThemeBackground;
                };

                dialog.Controls.AddRange(new Control[] { title, explanation, searchLabel, search, sourceLabel, sourceFilter, issueLabel, issueFilter, summary, backupTrackProgress, grid, helpButton, openFolder, copyPath, close });
                dialog.AcceptButton = close;
                dialog.CancelButton = close;
                dialog.Resize += (sender, args) => layoutButtons();

                ApplyDarkTheme(dialog);
                layoutButtons();
                applyFilter();

                dialog.ShowDialog(this);
            }
        }

        private void OpenManagerPath(string path)
        {
            // Missing or blank folders are ignored quietly. Callers have already reported that
            // case to the user.
            if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return;

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "explorer.exe";
            // The path is quoted so folder names with spaces reach Explorer as a single argument.
            psi.Arguments = "\"" + path + "\"";
            psi.UseShellExecute = true;
            Process.Start(psi);
        }

        private static string VenueDiagnosticsTsvValue(string value)
        {
            // Tabs and line breaks become spaces, and null becomes an empty string, so one value
            // always fits in one TSV cell on one line.
            return (value ?? "")
                .Replace("\t", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        private static string DiagnosticYesNo(bool value) { return value ? "Yes" : "No"; }

        private string DiagnosticTimestamp()
        {
            // The milliseconds in the stamp keep two reports made in the same second from getting
            // the same file name.
            return DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        }

        private string TrackManagerBreadcrumbPath
        {
            get { return Path.Combine(PortableDataStore.LogsDirectory, "track_manager_ui_breadcrumbs.log"); }
        }

        private string CurrentTrackManagerBreadcrumbFolder()
        {
            try
            {
                return trackVersionGrid != null && !trackVersionGrid.IsDisposed && trackVersionGrid.CurrentRow != null &&
                    trackVersionGrid.CurrentRow.DataBoundItem is TrackLibraryRow selected ? selected.Folder ?? "" : "";
            }
            catch { return ""; }
        }

        private void LogTrackManagerBreadcrumb(string action, string detail = "")
        {
            // Breadcrumb logging must never disturb the UI, so every failure, including an
            // unwritable log folder, is swallowed and the line is dropped.
            try
            {
                Directory.CreateDirectory(PortableDataStore.LogsDirectory);
                string cell = "";
                bool capture = false;
                bool gridCapture = false;
                bool comboDropped = false;
                // Reading grid and combo state can throw while controls are being torn down, so
                // that probe is wrapped on its own and the line is still written with default
                // values.
                try
                {
                    if (trackVersionGrid != null && !trackVersionGrid.IsDisposed)
                    {
                        capture = trackVersionGrid.Capture;
                        if (trackVersionGrid.CurrentCell != null)
                            cell = trackVersionGrid.CurrentCell.RowIndex.ToString(CultureInfo.InvariantCulture) + "," +
                                trackVersionGrid.CurrentCell.ColumnIndex.ToString(CultureInfo.InvariantCulture);
                        var comboBox = trackVersionGrid.EditingControl as ComboBox;
                        comboDropped = comboBox != null && comboBox.DroppedDown;
                    }
                    gridCapture = Capture;
                }
                catch { }

                string safeAction = VenueDiagnosticsTsvValue(action);
                string safeDetail = VenueDiagnosticsTsvValue(detail);
                // The fields are joined with tabs, so every free-text value goes through
                // VenueDiagnosticsTsvValue first. A stray tab or newline in it would shift the
                // columns or split the record.
                string line = String.Join("\t", new string[]
                {
                    System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture),
                    System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture),
                    safeAction,
                    VenueDiagnosticsTsvValue(trackManagerViewMode),
                    VenueDiagnosticsTsvValue(selectedManagerVenue),
                    VenueDiagnosticsTsvValue(CurrentTrackManagerBreadcrumbFolder()),
                    "cell="+VenueDiagnosticsTsvValue(cell),
                    "render="+DiagnosticYesNo(trackManagerRenderRunning)+"/"+DiagnosticYesNo(trackManagerRenderPending)+"/v"+trackManagerRenderVersion.ToString(CultureInfo.InvariantCulture),
                    "mutation="+DiagnosticYesNo(trackManagerUiMutationRunning)+"/"+DiagnosticYesNo(trackManagerUiMutationQueued)+"/"+trackManagerPendingUiMutations.Count.ToString(CultureInfo.InvariantCulture),
                    "capture="+DiagnosticYesNo(capture)+"/"+DiagnosticYesNo(gridCapture)+"/"+DiagnosticYesNo(comboDropped),
                    safeDetail
                });
                // The append and the trim run under one lock so that two callers cannot interleave
                // a write with a rewrite of the same file.
                lock (trackManagerBreadcrumbLock)
                {
                    string path = TrackManagerBreadcrumbPath;
                    File.AppendAllText(path, line + System.Environment.NewLine, new UTF8Encoding(false));

                    FileInfo info = new FileInfo(path);
                    if (info.Exists && info.Length > TrackManagerBreadcrumbMaxBytes)
                    {
                        // Once the log grows past TrackManagerBreadcrumbMaxBytes it is cut back to
                        // its newest 1500 lines, so a 3000-line log keeps lines 1501 to 3000.
                        // Files with fewer lines are rewritten whole, and the trim runs after
                        // every append that finds the file still too large.
                        string[] allLines = File.ReadAllLines(path);
                        int keep = Math.Min(1500, allLines.Length);
                        File.WriteAllLines(path, allLines.Skip(Math.Max(0, allLines.Length - keep)), new UTF8Encoding(false));
                    }
                }
            }
            catch { }
        }

        private string CreateDiagnosticFilePath(string stem, string extension, string outputDirectory = null)
        {
            // With no output folder given, the report goes to the portable logs directory, which
            // is created if missing.
            string directory = String.IsNullOrWhiteSpace(outputDirectory) ? PortableDataStore.LogsDirectory : outputDirectory;
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, stem + "_" + DiagnosticTimestamp() + extension);
        }

        private static void RevealDiagnosticFile(string path)
        {
            try
            {
                // A file that no longer exists is not revealed, because Explorer's /select would
                // open an unrelated window.
                if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + path + "\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private static void RevealDiagnosticFolder(string path)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(path)) return;
                // The folder is created first so Explorer opens it instead of failing on a missing
                // path.
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch { }
        }

        private string RedactDiagnosticPath(string path)
        {
            // Blank input becomes a fixed label rather than being resolved against the working
            // directory.
            if (String.IsNullOrWhiteSpace(path)) return "Not configured";
            string full;
            // GetFullPath throws on malformed input. The raw text is then compared as it is.
            try { full = Path.GetFullPath(path); }
            catch { full = path; }

            List<KeyValuePair<string, string>> roots = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(savedTrackLibraryFolder, "%TRACK_LIBRARY%"),
                new KeyValuePair<string, string>(savedActiveTracksFolder, "%ACTIVE_TRACKS%"),
                new KeyValuePair<string, string>(savedDeactivatedTracksFolder, "%DEACTIVATED_TRACKS%"),
                new KeyValuePair<string, string>(PortableDataStore.ApplicationDirectory, "%NRSG%"),
                new KeyValuePair<string, string>(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%")
            };

            // Roots are tried longest first so the most specific one wins. A library folder inside
            // the user profile becomes %TRACK_LIBRARY%\x, not %USERPROFILE%\...\x.
            foreach (KeyValuePair<string, string> item in roots.OrderByDescending(item => (item.Key ?? "").Length))
            {
                if (String.IsNullOrWhiteSpace(item.Key)) continue;
                string root;
                try { root = Path.GetFullPath(item.Key).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                catch { root = item.Key.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                // An exact match returns only the token. The prefix test below needs a separator
                // after the root, so "C:\Tracks2" does not count as being under "C:\Tracks".
                if (String.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
                    return item.Value;
                if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return item.Value + full.Substring(root.Length);
            }
            // A path under no known root keeps only its last segment, so no absolute path is
            // written out.
            return "%REDACTED_PATH%\\" + Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        private void WriteDiagnosticMetadata(StreamWriter writer, string reportName)
        {
            writer.WriteLine("# NRSG Diagnostic Report" + "\t" + VenueDiagnosticsTsvValue(reportName));
            writer.WriteLine("# NRSG Version" + "\t1.5");
            writer.WriteLine("# Diagnostic Schema" + "\t5");
            writer.WriteLine("# Generated Local" + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
            writer.WriteLine("# Privacy" + "\t" + "Absolute user paths are redacted. Track assets and personal Notes are excluded.");
        }

        private int WriteVenueDiagnosticsReport(string path)
        {
            // Null rows are dropped and the rest are sorted by venue, then folder, ignoring case,
            // so reports from the same library line up row for row.
            List<TrackLibraryRow> rows = (trackManagerAllRows ?? new List<TrackLibraryRow>())
                .Where(row => row != null)
                .OrderBy(row => row.Venue ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Folder ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();

            string[] columns = new string[]
            {
                "Folder", "Identity Token", "Canonical Venue", "Venue Resolution Confidence", "Venue Resolution Reason", "INI Track Name", "Track Version",
                "Location Raw", "Location Normalized", "Length", "Track Type", "Track Type Manual", "Surface", "Surface Source", "Surface Manual", "INI Chassis Type", "INI Chassis Code",
                "Creator", "Creator Source", "Creator Confidence", "Creator Manual", "Season", "Fantasy", "Fantasy Manual", "Papyrus Stock", "Papyrus Stock ID", "Status",
                "Physical Locations", "Folder Content Conflict", "Copy Warning", "Active", "Archive Copy", "Active Copy", "Deactivated Copy",
                "Folder Normalized", "Track Name Normalized", "Canonical Venue Normalized", "Differences"
            };

            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                WriteDiagnosticMetadata(writer, "Venue Resolution");
                writer.WriteLine("# Logical Track Rows\t" + rows.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Physical Folders\t" + BuildPhysicalTrackManagerRows(rows).Count().ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Unarchived Physical Folders\t" + CountUnarchivedPhysicalFiles(rows).ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Folder-Name Content Conflicts\t" + CountFolderContentConflicts(rows).ToString(CultureInfo.InvariantCulture));
                WriteCreatorCoverageDiagnostics(writer, rows);
                writer.WriteLine(String.Join("\t", columns));
                foreach (TrackLibraryRow row in rows)
                {
                    TrackMetadataRecord physicalRecord;
                    // The return value is ignored. When no record exists, physicalRecord stays
                    // null and both manual flags report "No".
                    TryGetTrackMetadataRecord(row, out physicalRecord);
                    // This array must stay in the same order and count as the columns header
                    // above. Every value is cleaned for TSV through the Select at the end.
                    string[] values = new string[]
                    {
                        row.Folder, StableIdentityToken(row.IdentitySignature), row.Venue, row.VenueResolutionConfidence, row.VenueResolutionReason, row.VenueName, row.TrackVersion,
                        row.Location, NormalizeVenueTextStatic(row.Location),
                        row.TrackLength > 0 ? row.TrackLength.ToString("0.######", CultureInfo.InvariantCulture) : "",
                        row.TrackType, DiagnosticYesNo(physicalRecord != null && physicalRecord.TrackTypeManual),
                        row.Surface, row.SurfaceSource, DiagnosticYesNo(row.SurfaceManual), row.ChassisType,
                        row.ChassisTypeCode.ToString(CultureInfo.InvariantCulture), row.Creator, row.CreatorSource, row.CreatorConfidence, DiagnosticYesNo(row.CreatorManual), row.Season,
                        DiagnosticYesNo(row.IsFantasy), DiagnosticYesNo(physicalRecord != null && physicalRecord.FantasyManual), DiagnosticYesNo(row.IsPapyrusStock), row.PapyrusStockId, row.Status,
                        row.CopyLocationsDisplay, DiagnosticYesNo(row.CopyMismatch), row.CopyWarning, DiagnosticYesNo(row.Active),
                        DiagnosticYesNo(!String.IsNullOrWhiteSpace(row.LibraryPath)), DiagnosticYesNo(!String.IsNullOrWhiteSpace(row.ActivePath)), DiagnosticYesNo(!String.IsNullOrWhiteSpace(row.DeactivatedPath)),
                        NormalizeVenueTextStatic(row.Folder), NormalizeVenueTextStatic(row.VenueName), NormalizeVenueTextStatic(row.Venue), row.Differences
                    }.Select(VenueDiagnosticsTsvValue).ToArray();
                    writer.WriteLine(String.Join("\t", values));
                }
            }
            return rows.Count;
        }
    }
}
