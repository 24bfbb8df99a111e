/*
 * Builds and shows a modal window that lists track folders found on disk, and holds helpers for
 * opening folders in Explorer and writing diagnostic logs and reports. ShowTrackFileInventory
 * checks the scan state and the loaded rows, brings those rows up to date with the file system,
 * and builds the inventory items under a wait cursor. It then creates the controls and hands them,
 * together with a few lambdas, to a FileIndexDialogState, whose handlers do the filtering,
 * sorting, selection and menu work. The diagnostic helpers write tab-separated text:
 * LogTrackManagerBreadcrumb appends to a size-capped log under a lock, and
 * WriteVenueDiagnosticsReport writes a header block followed by one row per track. Every value
 * passes through VenueDiagnosticsTsvValue, and RedactDiagnosticPath swaps configured root folders
 * for placeholder tokens.
 */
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

        /// <summary>
        /// Shows the inventory as a modal dialog and returns only after it closes. initialSearch
        /// fills the search box, and a null value becomes an empty string.
        /// </summary>
        private void ShowTrackFileInventory(string initialSearch)
        {
            // While a scan is running, the method shows a message and returns without building
            // anything.
            if (trackManagerScanInProgress)
            {
                MessageBox.Show(this, "Track Manager is still refreshing. Open Physical File Index after the refresh finishes.",
                    "Physical File Index", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // With no rows there is nothing to list, so the user is told to refresh first and no
            // dialog opens.
            if (trackManagerAllRows.Count == 0)
            {
                MessageBox.Show(this, "No Track Manager index is loaded yet. Configure your folders and click Refresh Tracks first.",
                    "Physical File Index", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The inventory is itself a physical scan, so first make sure the
            // Track Manager rows match the files currently on disk.
            ReconcileKnownTrackManagerAvailabilityFromFileSystem();
            // These calls run before BuildTrackFileInventoryItems, so any row state they change is
            // already in place when the items are built.
            MarkFolderIdentityConflicts(trackManagerAllRows);
            InvalidateTrackManagerPhysicalStateCaches();

            List<TrackFileInventoryItem> allItems;
            // The previous cursor state is saved and restored in finally, so the wait cursor is
            // cleared even if building the items throws.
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

            // Every control in these using blocks is disposed when the dialog closes and the
            // method leaves this block. The context menu is not in this list and is disposed by
            // hand after ShowDialog.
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
                // The search text is set before the TextChanged handler is attached further down,
                // so this assignment does not trigger filtering by itself.
                search.Text = initialSearch ?? "";

                sourceLabel.Text = "Location";
                sourceLabel.AutoSize = true;
                sourceLabel.Location = new Point(332, 100);
                sourceLabel.ForeColor = ThemeText;
                sourceFilter.Location = new Point(332, 120);
                sourceFilter.Width = 170;
                sourceFilter.DropDownStyle = ComboBoxStyle.DropDownList;
                // The first entry is preselected. FileIndexDialogState reads these choices through
                // its filter-changed handlers.
                sourceFilter.Items.AddRange(new object[] { "All Locations", "Archive Library", "Active Tracks", "Deactivated Tracks" });
                sourceFilter.SelectedIndex = 0;

                issueLabel.Text = "View";
                issueLabel.AutoSize = true;
                issueLabel.Location = new Point(516, 100);
                issueLabel.ForeColor = ThemeText;
                issueFilter.Location = new Point(516, 120);
                issueFilter.Width = 170;
                issueFilter.DropDownStyle = ComboBoxStyle.DropDownList;
                // As with the location list, the first entry is preselected and later changes go
                // to state.IssueFilterChanged.
                issueFilter.Items.AddRange(new object[] { "All Folders", "Not Archived", "Content Mismatch", "Intentional Variants", "Active + Deactivated", "Matched Copies", "Single Copies", "INI / Type Problems" });
                issueFilter.SelectedIndex = 0;

                summary.AutoSize = false;
                summary.TextAlign = ContentAlignment.MiddleRight;
                summary.Location = new Point(702, 113);
                summary.Size = new Size(518, 28);
                summary.ForeColor = ThemeMutedText;
                // The progress strip starts hidden at zero, directly below the summary text.
                // layoutButtons later gives it the same size as the summary label.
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
                // Columns are not generated automatically. Each column below is bound by
                // DataPropertyName to the property of that name on the bound item.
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
                // Programmatic sort mode stops the grid from sorting on its own. A header click
                // goes to state.ColumnHeaderMouseClick, which chooses the sort, and
                // updateSortGlyphs then draws the arrow.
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
                // DialogResult.OK closes the modal dialog. Close is also set as the Accept and
                // Cancel button below, so both Enter and Escape close the window.
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;


                // The dialog's state and handlers live in FileIndexDialogState; the
                // lambdas below are the pieces it is handed.
                Action layoutButtons;
                Action updateSortGlyphs;
                ContextMenuStrip fileMenu = new ContextMenuStrip();
                // The state starts sorted by Folder in ascending order. Its context carries the
                // inventory items, the dialog and this form, so its handlers can reach back to
                // them.
                FileIndexDialogState state = new FileIndexDialogState
                {
                    context = new FileIndexDialogState.FileIndexDialogContext { allItems = allItems, dialog = dialog, mainForm = this },
                    grid = grid,
                    openFolder = openFolder,
                    copyPath = copyPath,
                    search = search,
                    sourceFilter = sourceFilter,
                    issueFilter = issueFilter,
                    summary = summary,
                    backupTrackProgress = backupTrackProgress,
                    fileMenu = fileMenu,
                    sortProperty = "Folder",
                    sortDirection = ListSortDirection.Ascending
                };

                // Removes any trailing spaces and arrows from each header, then adds an arrow only
                // to the column whose DataPropertyName matches sortProperty, ignoring case. For
                // example, "Folder ▲" becomes "Folder", and with sortProperty "folder" set to
                // Descending it becomes "Folder ▼"; every other header is left bare.
                updateSortGlyphs = () =>
                {
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        string baseHeader = column.HeaderText.TrimEnd(' ', '▲', '▼');
                        bool active = !String.IsNullOrWhiteSpace(column.DataPropertyName) &&
                            String.Equals(column.DataPropertyName, state.sortProperty, StringComparison.OrdinalIgnoreCase);
                        column.HeaderText = active ? baseHeader + " " + (state.sortDirection == ListSortDirection.Descending ? "▼" : "▲") : baseHeader;
                    }
                };

                // Collects the items behind the selected rows. If no row is fully selected, it
                // falls back to the row of the current cell. A disposed grid yields an empty list
                // rather than an exception.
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
                        // Indexes outside the current row range are skipped, for example when the
                        // rows have changed since the selection was read.
                        if (rowIndex < 0 || rowIndex >= grid.Rows.Count) continue;

                        DataGridViewRow row = grid.Rows[rowIndex];
                        // The item is taken from the row Tag first, and from the data-bound object
                        // only when the Tag does not hold an inventory item.
                        TrackFileInventoryItem item = row.Tag as TrackFileInventoryItem;
                        if (item == null)
                            item = row.DataBoundItem as TrackFileInventoryItem;

                        // Duplicates are checked by reference, so two separate items with equal
                        // values are both kept, while the same object reached twice is added once.
                        if (item != null && !result.Any(existing => object.ReferenceEquals(existing, item)))
                            result.Add(item);
                    }

                    return result;
                };

                // These delegates are set after the state object exists because several of them
                // point to its own methods. The state calls back through these fields.
                state.selectedItems = selectedItems;
                state.updateSortGlyphs = updateSortGlyphs;
                state.applyFilter = state.ApplyFilter;
                state.updateSelectionButtons = state.UpdateSelectionButtons;
                state.clearFileIndexSelection = state.ClearFileIndexSelection;
                state.openSelected = state.OpenSelectedFolders;
                state.copySelectedPaths = state.CopySelectedPaths;
                state.copySelectedFolderNames = state.CopySelectedFolderNames;

                // Lays out the bottom button row, the summary width and the grid size from the
                // current client size. With the sizes set above, the button widths are
                // 90+112+104+90 and three gaps of max(34, 32) = 34 give a row width of 498. The
                // summary width is then max(220, 1204 - 1200) = 220.
                layoutButtons = () =>
                {
                    if (dialog == null || dialog.IsDisposed) return;

                    int margin = 18;
                    int referenceProgressRight = 1222;
                    int buttonGap = Math.Max(34, helpButton.Height);
                    int buttonRowWidth = helpButton.Width + openFolder.Width + copyPath.Width + close.Width + (buttonGap * 3);
                    int dynamicSummaryWidth = Math.Max(220, (referenceProgressRight - margin) - (702 + buttonRowWidth));
                    if (!summary.IsDisposed) summary.Width = dynamicSummaryWidth;
                    if (!backupTrackProgress.IsDisposed) backupTrackProgress.Size = summary.Size;
                    // The buttons sit 52 pixels above the bottom edge but never above y = 230. At
                    // the starting height of 710, y = 658, the grid height is max(260, 658 - 154 -
                    // 14) = 490, the grid width is max(620, 1240 - 36) = 1204, and Close sits at x
                    // = 1240 - 18 - 90 = 1132.
                    int y = Math.Max(230, dialog.ClientSize.Height - 52);

                    helpButton.Location = new Point(margin, y);
                    openFolder.Location = new Point(helpButton.Right + buttonGap, y);
                    copyPath.Location = new Point(openFolder.Right + buttonGap, y);
                    close.Location = new Point(dialog.ClientSize.Width - margin - close.Width, y);
                    int gridWidth = Math.Max(620, dialog.ClientSize.Width - (margin * 2));
                    int gridHeight = Math.Max(260, y - grid.Top - 14);
                    grid.Size = new Size(gridWidth, gridHeight);
                    // The filter is applied again on every layout pass, and since layoutButtons
                    // runs on every Resize, each resize re-applies the filter.
                    state.ApplyFilter();
                };
                state.layoutButtons = layoutButtons;

                // The menu is attached to the grid and filled in state.FileMenuOpening each time
                // it opens.
                ApplyNrsgDropDownStyle(fileMenu);
                fileMenu.Opening += state.FileMenuOpening;
                grid.ContextMenuStrip = fileMenu;

                search.TextChanged += state.SearchTextChanged;
                sourceFilter.SelectedIndexChanged += state.SourceFilterChanged;
                issueFilter.SelectedIndexChanged += state.IssueFilterChanged;
                helpButton.Click += (sender, args) => ShowTrackManagerHelp();
                openFolder.Click += state.OpenSelectedMenu;
                copyPath.Click += state.CopyPathsMenu;
                grid.SelectionChanged += state.SelectionChangedEvent;
                grid.ColumnHeaderMouseClick += state.ColumnHeaderMouseClick;
                grid.RowPostPaint += state.RowPostPaint;
                grid.MouseDown += state.GridMouseDown;
                grid.MouseUp += state.GridMouseUp;
                grid.CellMouseDown += state.CellMouseDown;
                grid.CellMouseClick += state.CellMouseClick;
                grid.CellDoubleClick += state.CellDoubleClickEvent;
                grid.CellFormatting += state.GridCellFormatting;
                // A right-click on the dialog surface or its header controls, outside the grid,
                // clears the grid selection. The cursor position is converted into grid
                // coordinates because args.Location is relative to whichever control raised the
                // event.
                MouseEventHandler ownerMouseDown = (sender, args) =>
                {
                    if (args.Button != MouseButtons.Right) return;
                    Point client = grid.PointToClient(Cursor.Position);
                    if (!grid.ClientRectangle.Contains(client))
                        state.ClearFileIndexSelection();
                };
                // The grid and the buttons are left out of this list. The grid has its own mouse
                // handlers, and the buttons act on the current selection.
                foreach (Control ownerControl in new Control[] { dialog, title, explanation, searchLabel, search, sourceLabel, sourceFilter, issueLabel, issueFilter, summary, backupTrackProgress })
                    ownerControl.MouseDown += ownerMouseDown;

                dialog.Controls.AddRange(new Control[] { title, explanation, searchLabel, search, sourceLabel, sourceFilter, issueLabel, issueFilter, summary, backupTrackProgress, grid, helpButton, openFolder, copyPath, close });
                dialog.AcceptButton = close;
                dialog.CancelButton = close;
                // Each resize runs the full layout, which also re-applies the filter.
                dialog.Resize += (sender, args) => layoutButtons();

                // The theme is applied before the first layout. layoutButtons already calls
                // ApplyFilter, so the filter runs twice before the dialog is shown.
                ApplyDarkTheme(dialog);
                layoutButtons();
                state.ApplyFilter();

                // ShowDialog blocks here until the dialog is closed.
                dialog.ShowDialog(this);
                // The grid does not dispose its context menu, so it is disposed with the dialog.
                fileMenu.Dispose();
            }
        }

        /// <summary>
        /// Returns without doing anything for a blank or missing folder. The path is wrapped in
        /// quotes so a path with spaces reaches Explorer as one argument. Errors from Process.Start
        /// are not caught here.
        /// </summary>
        private void OpenManagerPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return;

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "explorer.exe";
            psi.Arguments = "\"" + path + "\"";
            psi.UseShellExecute = true;
            Process.Start(psi);
        }

        /// <summary>
        /// Turns null into an empty string and replaces tabs, carriage returns and line feeds with
        /// spaces, so each value fills exactly one TSV cell on one line. For example, "a\tb\n"
        /// becomes "a b" after trimming.
        /// </summary>
        private static string VenueDiagnosticsTsvValue(string value)
        {
            return (value ?? "")
                .Replace("\t", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        private static string DiagnosticYesNo(bool value) { return value ? "Yes" : "No"; }

        /// <summary>
        /// Uses local time with milliseconds and invariant digits, so it can go into file names.
        /// Two calls within the same millisecond return the same text.
        /// </summary>
        private string DiagnosticTimestamp()
        {
            return DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        }

        private string TrackManagerBreadcrumbPath
        {
            get { return Path.Combine(PortableDataStore.LogsDirectory, "track_manager_ui_breadcrumbs.log"); }
        }

        /// <summary>
        /// Returns the Folder of the current row of the track grid when that row is bound to a
        /// TrackLibraryRow. Otherwise, or if reading the grid throws, it returns an empty string.
        /// </summary>
        private string CurrentTrackManagerBreadcrumbFolder()
        {
            try
            {
                return trackVersionGrid != null && !trackVersionGrid.IsDisposed && trackVersionGrid.CurrentRow != null &&
                    trackVersionGrid.CurrentRow.DataBoundItem is TrackLibraryRow selected ? selected.Folder ?? "" : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Best-effort logging: every exception is swallowed, so a failed write never reaches the
        /// caller. Each call appends one tab-separated line describing the grid and render state at
        /// that moment.
        /// </summary>
        private void LogTrackManagerBreadcrumb(string action, string detail = "")
        {
            try
            {
                Directory.CreateDirectory(PortableDataStore.LogsDirectory);
                string cell = "";
                bool capture = false;
                bool gridCapture = false;
                bool comboDropped = false;
                // The grid probing has its own try, so a failure here leaves the default values
                // and the line is still written.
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
                // Field order is: local timestamp with offset, process id, action, view mode,
                // selected venue, current folder, current cell, render flags and version, mutation
                // flags and queue count, capture flags, and detail.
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
                // The lock makes the append and the trim happen as one step for every caller that
                // shares trackManagerBreadcrumbLock.
                lock (trackManagerBreadcrumbLock)
                {
                    string path = TrackManagerBreadcrumbPath;
                    File.AppendAllText(path, line + System.Environment.NewLine, new UTF8Encoding(false));

                    FileInfo info = new FileInfo(path);
                    // When the file grows past TrackManagerBreadcrumbMaxBytes, it is rewritten
                    // with only its last 1500 lines. For example, 4000 lines means the first 2500
                    // are skipped. At 1500 lines or fewer, all lines are kept.
                    if (info.Exists && info.Length > TrackManagerBreadcrumbMaxBytes)
                    {
                        string[] allLines = File.ReadAllLines(path);
                        int keep = Math.Min(1500, allLines.Length);
                        File.WriteAllLines(path, allLines.Skip(Math.Max(0, allLines.Length - keep)), new UTF8Encoding(false));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the logs folder when no output folder is given and creates the folder if needed.
        /// For example, stem "venues" with extension ".tsv" gives "venues_" plus the timestamp plus
        /// ".tsv".
        /// </summary>
        private string CreateDiagnosticFilePath(string stem, string extension, string outputDirectory = null)
        {
            string directory = String.IsNullOrWhiteSpace(outputDirectory) ? PortableDataStore.LogsDirectory : outputDirectory;
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, stem + "_" + DiagnosticTimestamp() + extension);
        }

        /// <summary>
        /// The /select switch opens Explorer with the file highlighted. A blank or missing path
        /// does nothing, and launch errors are swallowed.
        /// </summary>
        private static void RevealDiagnosticFile(string path)
        {
            try
            {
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

        /// <summary>
        /// The folder is created first, so Explorer always has a folder to open. Any error is
        /// swallowed.
        /// </summary>
        private static void RevealDiagnosticFolder(string path)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(path)) return;
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Replaces a known root folder at the start of a path with a token and keeps the part
        /// after it. Roots are tried longest first, so a tracks folder inside the user profile is
        /// reported under its own token rather than %USERPROFILE%. For example, with the active
        /// folder C:\Games\Tracks, the path C:\Games\Tracks\abc becomes %ACTIVE_TRACKS%\abc.
        /// </summary>
        private string RedactDiagnosticPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) return "Not configured";
            string full;
            // If the path cannot be made absolute, the raw text is compared as given.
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

            foreach (KeyValuePair<string, string> item in roots.OrderByDescending(item => (item.Key ?? "").Length))
            {
                if (String.IsNullOrWhiteSpace(item.Key)) continue;
                string root;
                try { root = Path.GetFullPath(item.Key).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                catch { root = item.Key.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                // A path equal to a root, ignoring trailing separators and case, returns the token
                // alone.
                if (String.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
                    return item.Value;
                // The separator is added to the root before the prefix test, so a root C:\T does
                // not match C:\Tracks.
                if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return item.Value + full.Substring(root.Length);
            }
            // A path under none of the roots keeps only its last name segment after the generic
            // placeholder.
            return "%REDACTED_PATH%\\" + Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Writes the header lines, each starting with "#" and holding one tab-separated key and
        /// value, before any column row.
        /// </summary>
        private void WriteDiagnosticMetadata(StreamWriter writer, string reportName)
        {
            writer.WriteLine("# NRSG Diagnostic Report" + "\t" + VenueDiagnosticsTsvValue(reportName));
            writer.WriteLine("# NRSG Version" + "\t1.5");
            writer.WriteLine("# Diagnostic Schema" + "\t5");
            writer.WriteLine("# Generated Local" + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
            writer.WriteLine("# Privacy" + "\t" + "Absolute user paths are redacted. Track assets and personal Notes are excluded.");
        }

        /// <summary>
        /// Overwrites the file at path with a report of all non-null rows, sorted by venue and then
        /// folder, ignoring case, and returns the number of rows written. A null row list produces
        /// the header with zero rows.
        /// </summary>
        private int WriteVenueDiagnosticsReport(string path)
        {
            List<TrackLibraryRow> rows = (trackManagerAllRows ?? new List<TrackLibraryRow>())
                .Where(row => row != null)
                .OrderBy(row => row.Venue ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Folder ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The 38 headers line up one-to-one with the 38 values built for each row below, so
            // adding or moving a column means changing both lists in the same order.
            string[] columns = new string[]
            {
                "Folder", "Identity Token", "Canonical Venue", "Venue Resolution Confidence", "Venue Resolution Reason", "INI Track Name", "Track Version",
                "Location Raw", "Location Normalized", "Length", "Track Type", "Track Type Manual", "Surface", "Surface Source", "Surface Manual", "INI Chassis Type", "INI Chassis Code",
                "Creator", "Creator Source", "Creator Confidence", "Creator Manual", "Season", "Fantasy", "Fantasy Manual", "Papyrus Stock", "Papyrus Stock ID", "Status",
                "Physical Locations", "Folder Content Conflict", "Copy Warning", "Active", "Archive Copy", "Active Copy", "Deactivated Copy",
                "Folder Normalized", "Track Name Normalized", "Canonical Venue Normalized", "Differences"
            };

            // The first false overwrites any existing file, and UTF8Encoding(false) writes no byte
            // order mark.
            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                WriteDiagnosticMetadata(writer, "Venue Resolution");
                writer.WriteLine("# Logical Track Rows\t" + rows.Count.ToString(CultureInfo.InvariantCulture));
                // The counts are computed from the same filtered and sorted list that the report
                // rows use.
                writer.WriteLine("# Physical Folders\t" + BuildPhysicalTrackManagerRows(rows).Count().ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Unarchived Physical Folders\t" + CountUnarchivedPhysicalFiles(rows).ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Folder-Name Content Conflicts\t" + CountFolderContentConflicts(rows).ToString(CultureInfo.InvariantCulture));
                WriteCreatorCoverageDiagnostics(writer, rows);
                writer.WriteLine(String.Join("\t", columns));
                foreach (TrackLibraryRow row in rows)
                {
                    TrackMetadataRecord physicalRecord;
                    // The result of the lookup is ignored. When no record is found, physicalRecord
                    // is null and both manual flags that depend on it are written as "No".
                    TryGetTrackMetadataRecord(row, out physicalRecord);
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
