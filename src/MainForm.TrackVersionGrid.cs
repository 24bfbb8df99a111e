/*
 * Sets up a track-library DataGridView: its dark styling, a fixed set of bound columns, and the
 * mouse, selection, editing and context-menu behaviour. The same setup runs on the grid passed in
 * or, if none is passed, on the one already held in trackVersionGrid; only trackVenueListGrid gets
 * multi-select, the batch menu and the CellMouseDown selection logic. Selection changes are kept
 * apart across track-manager grids through the trackManagerGridSelectionSyncRunning flag. No cell
 * enters edit mode on its own: Type and Surface change through a popup menu, and text cells start
 * editing on a slow second click, tracked in the trackManagerLastTextClick* fields. The popup
 * currently open is held in trackManagerCellModifierMenu so that only one exists at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO.Compression;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Reassigns trackVersionGrid when a grid is passed, so the handlers and closures below
        /// that read the field work on whichever grid was configured last, while those that read
        /// their sender work on the grid that raised the event.
        /// </summary>
        private void ConfigureTrackVersionGrid(DataGridView configuredGrid = null)
        {
            if (configuredGrid != null)
            {
                trackVersionGrid = configuredGrid;
            }

            // The menu's Opening handler captures this local rather than the field, so each grid's
            // menu keeps acting on its own grid after a later call reassigns trackVersionGrid.
            DataGridView gridForMenu = trackVersionGrid;
            trackVersionGrid.AutoGenerateColumns = false;
            trackVersionGrid.Tag = "DarkGrid";
            trackVersionGrid.AllowUserToAddRows = false;
            trackVersionGrid.AllowUserToDeleteRows = false;
            trackVersionGrid.AllowUserToResizeRows = false;
            trackVersionGrid.RowHeadersVisible = false;
            trackVersionGrid.EnableHeadersVisualStyles = false;
            trackVersionGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            trackVersionGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Only the venue list grid allows several selected rows; every other grid is
            // single-select, which the menu code relies on when it takes selectedRows[0].
            trackVersionGrid.MultiSelect = object.ReferenceEquals(trackVersionGrid, trackVenueListGrid);
            // Cells never enter edit mode on their own; the only BeginEdit call is the slow second
            // click in TrackVersionGrid_CellClick.
            trackVersionGrid.EditMode = DataGridViewEditMode.EditProgrammatically;
            trackVersionGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            trackVersionGrid.RowTemplate.Height = 34;
            trackVersionGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            trackVersionGrid.BackgroundColor = ThemeInput;
            trackVersionGrid.GridColor = ThemeBorder;
            trackVersionGrid.DefaultCellStyle.BackColor = ThemeInput;
            trackVersionGrid.DefaultCellStyle.ForeColor = ThemeText;
            trackVersionGrid.AlternatingRowsDefaultCellStyle.BackColor = ThemeSurface;
            trackVersionGrid.AlternatingRowsDefaultCellStyle.ForeColor = ThemeText;
            Color selectedBackColor = ThemeSelectionBack;
            trackVersionGrid.DefaultCellStyle.SelectionBackColor = selectedBackColor;
            trackVersionGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            trackVersionGrid.AlternatingRowsDefaultCellStyle.SelectionBackColor = selectedBackColor;
            trackVersionGrid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;
            trackVersionGrid.ColumnHeadersDefaultCellStyle.BackColor = ThemeButton;
            trackVersionGrid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeHeaderText;
            trackVersionGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ThemeButton;
            trackVersionGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = ThemeHeaderText;
            // Clearing first means a repeated configuration replaces the columns instead of
            // appending a second set.
            trackVersionGrid.Columns.Clear();
            // Status is the only column with no DataPropertyName, so binding leaves it empty. It
            // sits at index 0, which VisibleTrackManagerColumnIndex(0) prefers and
            // UpdateTrackVersionGridForCurrentView forces visible.
            trackVersionGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TrackAction",
                HeaderText = "Status",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 190,
                MinimumWidth = 170,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            trackVersionGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TrackVersion",
                HeaderText = "Track / Version",
                DataPropertyName = "TrackVersion",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            trackVersionGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Folder",
                HeaderText = "Folder",
                DataPropertyName = "Folder",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                ReadOnly = true
            });
            trackVersionGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Season",
                HeaderText = "Year",
                DataPropertyName = "Season",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            // The width is taken from the TrackVenueCardCollapsedHeight constant, with 76 as the
            // floor a user can shrink the column to.
            trackVersionGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TrackLength",
                HeaderText = "Length",
                DataPropertyName = "TrackLengthDisplay",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = TrackVenueCardCollapsedHeight,
                MinimumWidth = 76,
                ReadOnly = true
            });
            // Read-only, so the drop-down never opens inline; TrackVersionGrid_CellClick leaves
            // combo columns out of its read-only early return and shows
            // ShowTrackManagerCellModifierMenu instead.
            DataGridViewComboBoxColumn managerTrackTypeColumn = new DataGridViewComboBoxColumn
            {
                Name = "ManagerTrackType",
                HeaderText = "Type",
                DataPropertyName = "TrackType",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                ReadOnly = true
            };
            // The items must contain every bound TrackType value; a value missing from the list
            // makes the combo cell raise DataError, which the handler further down swallows.
            managerTrackTypeColumn.Items.AddRange(ManagerTrackTypes.Cast<object>().ToArray());
            trackVersionGrid.Columns.Add(managerTrackTypeColumn);
            DataGridViewComboBoxColumn managerSurfaceColumn = new DataGridViewComboBoxColumn
            {
                Name = "ManagerSurface",
                HeaderText = "Surface",
                DataPropertyName = "Surface",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                ReadOnly = true
            };
            managerSurfaceColumn.Items.AddRange(ManagerSurfaceTypes.Cast<object>().ToArray());
            trackVersionGrid.Columns.Add(managerSurfaceColumn);
            trackVersionGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ManagerTags",
                HeaderText = "Tag",
                DataPropertyName = "TrackTags",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                ReadOnly = true
            });
            trackVersionGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Creator",
                HeaderText = "Creator",
                DataPropertyName = "Creator",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            trackVersionGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Notes",
                HeaderText = "Notes",
                DataPropertyName = "Notes",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            trackVersionGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "RatingStars",
                HeaderText = "Rating",
                DataPropertyName = "Rating",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 120,
                MinimumWidth = 104,
                ReadOnly = true
            });
            // Must run after the columns exist, since it looks up TrackAction by name.
            UpdateTrackVersionGridForCurrentView();
            trackVersionGrid.CellFormatting += new DataGridViewCellFormattingEventHandler(TrackVersionGrid_CellFormatting);
            trackVersionGrid.CellPainting += new DataGridViewCellPaintingEventHandler(TrackVersionGrid_CellPainting);
            trackVersionGrid.RowPostPaint += new DataGridViewRowPostPaintEventHandler(TrackVersionGrid_RowPostPaint);
            // Both guard flags mean the selection is being changed by code: clearing other grids
            // here, or binding rows. Then the grid is only repainted, so clearing one grid does
            // not in turn clear this one.
            trackVersionGrid.SelectionChanged += delegate(object sender, EventArgs e)
            {
                DataGridView gridWhoseSelectionChanged = sender as DataGridView;
                if (trackManagerGridSelectionSyncRunning || trackManagerGridBindingRunning)
                {
                    if (gridWhoseSelectionChanged != null) gridWhoseSelectionChanged.Invalidate();
                    return;
                }

                ActivateTrackManagerGrid(gridWhoseSelectionChanged);
                if (gridWhoseSelectionChanged != null && gridWhoseSelectionChanged.SelectedRows.Count > 0)
                {
                    // The flag is set during the clear, so the SelectionChanged events raised on
                    // the other grids stop at the guard above; finally resets it even if clearing
                    // throws.
                    trackManagerGridSelectionSyncRunning = true;
                    try
                    {
                        ClearOtherTrackManagerGridSelections(gridWhoseSelectionChanged);
                    }
                    finally
                    {
                        trackManagerGridSelectionSyncRunning = false;
                    }
                }

                if (gridWhoseSelectionChanged != null)
                {
                    gridWhoseSelectionChanged.Invalidate();
                }
                // Runs on every user-driven selection change, after the other grids are cleared.
                UpdateTrackManagerStatsInPlace();
            };
            trackVersionGrid.Scroll += delegate(object sender, ScrollEventArgs e)
            {
                DataGridView gridThatScrolled = sender as DataGridView;
                ActivateTrackManagerGrid(gridThatScrolled);
                // A horizontal scroll repaints the whole grid instead of only the newly exposed
                // strip; vertical scrolls keep the default redraw.
                if (e.ScrollOrientation == ScrollOrientation.HorizontalScroll && gridThatScrolled != null)
                {
                    gridThatScrolled.Invalidate();
                }
            };
            trackVersionGrid.CellMouseClick += new DataGridViewCellMouseEventHandler(TrackVersionGrid_CellMouseClick);
            trackVersionGrid.CellClick += new DataGridViewCellEventHandler(TrackVersionGrid_CellClick);
            trackVersionGrid.CellBeginEdit += new DataGridViewCellCancelEventHandler(TrackVersionGrid_CellBeginEdit);
            trackVersionGrid.CellEndEdit += new DataGridViewCellEventHandler(TrackVersionGrid_CellEndEdit);
            trackVersionGrid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e)
            {
                // Suppresses the default error dialog, for example when a bound TrackType is not
                // among the combo items; the cell is then drawn without that value.
                e.ThrowException = false;
            };
            ContextMenuStrip versionMenu = new ContextMenuStrip();
            ApplyNrsgDropDownStyle(versionMenu);
            // The menu is rebuilt on every opening from the rows selected at that moment, so its
            // items always match the current selection.
            versionMenu.Opening += delegate(object sender, CancelEventArgs e)
            {
                ActivateTrackManagerGrid(gridForMenu);
                List<TrackLibraryRow> selectedRows = SelectedTrackManagerRows(gridForMenu);
                versionMenu.Items.Clear();
                if (selectedRows.Count == 0)
                {
                    // With no selected rows the menu does not open at all, rather than showing an
                    // empty strip.
                    e.Cancel = true;
                    return;
                }

                // The batch layout is used only for the multi-select venue grid with two or more
                // rows; a single row, or any other grid, falls through to the single-row menu.
                if (object.ReferenceEquals(gridForMenu, trackVenueListGrid) && selectedRows.Count > 1)
                {
                    versionMenu.Items.Add(new ToolStripMenuItem(selectedRows.Count.ToString(CultureInfo.InvariantCulture) + " tracks selected") { Enabled = false });
                    versionMenu.Items.Add(new ToolStripSeparator());
                    if (IsTrackManagerExternalMode())
                    {
                        versionMenu.Items.Add(new ToolStripMenuItem("Batch lifecycle actions unavailable in External Management") { Enabled = false });
                    }
                    else
                    {
                        // Rows are counted by the action text each would show, and physical-copy
                        // projections are left out. For example, three rows where two show
                        // "Activate" and one is a physical copy give "Activate Selected (2)" and
                        // no other lifecycle item.
                        int activateCount = selectedRows.Count(item => !item.IsPhysicalCopyProjection && string.Equals(TrackManagerPrimaryActionText(item), "Activate", StringComparison.OrdinalIgnoreCase));
                        int reactivateCount = selectedRows.Count(item => !item.IsPhysicalCopyProjection && string.Equals(TrackManagerPrimaryActionText(item), "Reactivate", StringComparison.OrdinalIgnoreCase));
                        int deactivateCount = selectedRows.Count(item => !item.IsPhysicalCopyProjection && string.Equals(TrackManagerPrimaryActionText(item), "Deactivate", StringComparison.OrdinalIgnoreCase));
                        if (activateCount > 0)
                        {
                            // Only the verb is passed; PerformSelectedTrackBatchAction works out
                            // from the selection which rows it acts on.
                            versionMenu.Items.Add("Activate Selected (" + activateCount.ToString(CultureInfo.InvariantCulture) + ")", null, delegate(object menuSender, EventArgs menuEvent) { PerformSelectedTrackBatchAction("Activate"); });
                        }
                        if (reactivateCount > 0)
                        {
                            versionMenu.Items.Add("Reactivate Selected (" + reactivateCount.ToString(CultureInfo.InvariantCulture) + ")", null, delegate(object menuSender, EventArgs menuEvent) { PerformSelectedTrackBatchAction("Reactivate"); });
                        }
                        if (deactivateCount > 0)
                        {
                            versionMenu.Items.Add("Deactivate Selected (" + deactivateCount.ToString(CultureInfo.InvariantCulture) + ")", null, delegate(object menuSender, EventArgs menuEvent) { PerformSelectedTrackBatchAction("Deactivate"); });
                        }
                        // If every selected row is a physical copy or shows some other action, a
                        // disabled note takes the place of the lifecycle items.
                        if (activateCount + reactivateCount + deactivateCount == 0)
                        {
                            versionMenu.Items.Add(new ToolStripMenuItem("No lifecycle actions available for this selection") { Enabled = false });
                        }
                    }
                    versionMenu.Items.Add(new ToolStripSeparator());
                    // These copy actions use the selectedRows list taken when the menu opened, not
                    // the selection at the time of the click.
                    versionMenu.Items.Add("Copy Selected Paths", null, delegate(object menuSender, EventArgs menuEvent) { CopyTrackManagerRowsToClipboard(selectedRows, false); });
                    versionMenu.Items.Add("Copy Selected Folder Names", null, delegate(object menuSender, EventArgs menuEvent) { CopyTrackManagerRowsToClipboard(selectedRows, true); });
                    return;
                }

                // Every item below acts on selectedRow, captured when the menu opened, except the
                // primary action, which reads the selection again when clicked.
                TrackLibraryRow selectedRow = selectedRows[0];
                versionMenu.Items.Add("Properties...", null, delegate(object menuSender, EventArgs menuEvent) { ShowTrackProperties(selectedRow); });
                versionMenu.Items.Add("Open Folder", null, delegate(object menuSender, EventArgs menuEvent) { OpenTrackRowFolder(selectedRow); });
                versionMenu.Items.Add("Copy Full Path", null, delegate(object menuSender, EventArgs menuEvent) {
                    // Clipboard.SetText throws on a null or empty string, so nothing is copied
                    // when no existing path is found.
                    string preferredPath = PreferredExistingTrackPath(selectedRow);
                    if (!string.IsNullOrWhiteSpace(preferredPath)) Clipboard.SetText(preferredPath);
                });
                versionMenu.Items.Add("Copy Folder Name", null, delegate(object menuSender, EventArgs menuEvent) {
                    // Nothing is copied for a row without a folder name, for the same reason.
                    if (!string.IsNullOrWhiteSpace(selectedRow.Folder)) Clipboard.SetText(selectedRow.Folder);
                });
                versionMenu.Items.Add(new ToolStripSeparator());
                // Physical-copy rows get two disabled lines naming the source and pointing to the
                // archive and active/deactivated views, in place of a lifecycle action.
                if (selectedRow.IsPhysicalCopyProjection)
                {
                    versionMenu.Items.Add(new ToolStripMenuItem("Physical copy: " + (selectedRow.PhysicalSource ?? "Unknown")) { Enabled = false });
                    versionMenu.Items.Add(new ToolStripMenuItem("Use Archive Library / Active Tracks / Deactivated Tracks for file moves") { Enabled = false });
                }
                else
                {
                    // The item label is the row's current primary action, for example "Activate",
                    // read when the menu opens.
                    string primaryActionText = TrackManagerPrimaryActionText(selectedRow);
                    versionMenu.Items.Add(primaryActionText, null, delegate(object menuSender, EventArgs menuEvent) {
                        PerformSelectedTrackPrimaryAction();
                    });
                }
                versionMenu.Items.Add(new ToolStripSeparator());
                versionMenu.Items.Add("Edit track.ini", null, delegate(object menuSender, EventArgs menuEvent) { EditTrackIni(selectedRow); });
                ToolStripMenuItem restoreOriginalItem = new ToolStripMenuItem("Restore Original track.ini");
                // The restore item is enabled only if a file named track(O).ini sits in the same
                // folder as the row's track.ini. This is checked once when the menu opens; with no
                // track.ini found, the path stays empty and the item is disabled.
                string restoreTrackIniPath = FindTrackIniPath(selectedRow);
                string restoreOriginalPath = string.IsNullOrWhiteSpace(restoreTrackIniPath) ? string.Empty : Path.Combine(Path.GetDirectoryName(restoreTrackIniPath), "track(O).ini");
                restoreOriginalItem.Enabled = !string.IsNullOrWhiteSpace(restoreOriginalPath) && File.Exists(restoreOriginalPath);
                restoreOriginalItem.Click += delegate(object menuSender, EventArgs menuEvent) { RestoreOriginalTrackIni(selectedRow); };
                versionMenu.Items.Add(restoreOriginalItem);

                ToolStripMenuItem typeMenu = new ToolStripMenuItem("Set track type");
                foreach (string choice in ManagerTrackTypes)
                {
                    // Each item's Click handler captures its own copy of the choice.
                    string chosen = choice;
                    ToolStripMenuItem item = new ToolStripMenuItem(choice)
                    {
                        Checked = string.Equals(selectedRow.TrackType, choice, StringComparison.OrdinalIgnoreCase)
                    };
                    item.Click += delegate(object menuSender, EventArgs menuEvent) { ApplyTrackTypeOverride(selectedRow, chosen); };
                    typeMenu.DropDownItems.Add(item);
                }
                versionMenu.Items.Add(typeMenu);

                ToolStripMenuItem surfaceMenu = new ToolStripMenuItem("Set surface");
                foreach (string choice in ManagerSurfaceTypes)
                {
                    string chosenSurface = choice;
                    ToolStripMenuItem item = new ToolStripMenuItem(choice)
                    {
                        Checked = string.Equals(selectedRow.Surface, choice, StringComparison.OrdinalIgnoreCase)
                    };
                    item.Click += delegate(object menuSender, EventArgs menuEvent) { ApplySurfaceOverride(selectedRow, chosenSurface); };
                    surfaceMenu.DropDownItems.Add(item);
                }
                versionMenu.Items.Add(surfaceMenu);

                // The label comes from IsFantasy when the menu opens, while the click handler
                // reads IsFantasy again and passes its opposite.
                ToolStripMenuItem fantasyItem = new ToolStripMenuItem(selectedRow.IsFantasy ? "Remove Fantasy tag" : "Mark as Fantasy");
                fantasyItem.Click += delegate(object menuSender, EventArgs menuEvent) { ApplyFantasyOverride(selectedRow, !selectedRow.IsFantasy); };
                versionMenu.Items.Add(fantasyItem);
            };
            trackVersionGrid.ContextMenuStrip = versionMenu;

            // Runs its selection logic only on the venue list grid, for row cells; header and
            // out-of-range rows leave the default handling in place.
            trackVersionGrid.CellMouseDown += delegate(object sender, DataGridViewCellMouseEventArgs e)
            {
                DataGridView grid = sender as DataGridView;
                if (grid == null || !object.ReferenceEquals(grid, trackVenueListGrid) || e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count)
                {
                    return;
                }

                ActivateTrackManagerGrid(grid);
                DataGridViewRow hitRow = grid.Rows[e.RowIndex];
                if (e.Button == MouseButtons.Left)
                {
                    if (!grid.Focused) grid.Focus();
                    // A plain left click makes the clicked row the only selected one; with Shift
                    // or Ctrl held, the grid's own range or toggle selection applies.
                    if ((ModifierKeys & (Keys.Shift | Keys.Control)) == Keys.None)
                    {
                        grid.ClearSelection();
                        hitRow.Selected = true;
                        if (e.ColumnIndex >= 0)
                        {
                            grid.CurrentCell = hitRow.Cells[e.ColumnIndex];
                        }
                        grid.InvalidateRow(e.RowIndex);
                    }
                    return;
                }

                if (e.Button != MouseButtons.Right)
                {
                    return;
                }
                // Right-clicking a row outside the selection selects that row alone, so the menu
                // that follows acts on it.
                if (!hitRow.Selected)
                {
                    grid.ClearSelection();
                    hitRow.Selected = true;
                    if (e.ColumnIndex >= 0)
                    {
                        grid.CurrentCell = hitRow.Cells[e.ColumnIndex];
                    }
                    grid.InvalidateRow(e.RowIndex);
                    return;
                }

                // Right-clicking a row that is already selected keeps the multi-row selection: the
                // indexes are saved before the current cell moves, then reselected, in case moving
                // the current cell changes the selection.
                List<int> selectedIndexes = grid.SelectedRows.Cast<DataGridViewRow>().Select(item => item.Index).ToList();
                if (e.ColumnIndex >= 0)
                {
                    grid.CurrentCell = hitRow.Cells[e.ColumnIndex];
                }
                foreach (int index in selectedIndexes)
                {
                    if (index >= 0 && index < grid.Rows.Count)
                    {
                        grid.Rows[index].Selected = true;
                    }
                }
                grid.Invalidate();
            };
            // Raised for clicks anywhere in the grid, including headers and empty space below the
            // rows.
            trackVersionGrid.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                DataGridView grid = sender as DataGridView;
                ActivateTrackManagerGrid(grid);
                if (grid == null)
                {
                    return;
                }
                DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
                // HitTest gives RowIndex -1 for column headers as well as empty space, so a click
                // on either clears the track-manager selection.
                if (hit.RowIndex < 0)
                {
                    ClearTrackManagerSelection();
                    return;
                }
                // On the single-select grids a right click selects the row under the cursor and
                // makes its first visible cell current, preferring Status at index 0, before the
                // context menu opens.
                if (e.Button == MouseButtons.Right && !object.ReferenceEquals(grid, trackVenueListGrid))
                {
                    grid.ClearSelection();
                    grid.Rows[hit.RowIndex].Selected = true;
                    int actionColumnIndex = VisibleTrackManagerColumnIndex(0);
                    if (actionColumnIndex >= 0)
                    {
                        grid.CurrentCell = grid.Rows[hit.RowIndex].Cells[actionColumnIndex];
                    }
                }
            };
            trackVersionGrid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                ActivateTrackManagerGrid(sender as DataGridView);
                // Double-clicking the Status cell does nothing here; anywhere else the selected
                // track's folder is opened.
                if (e.ColumnIndex >= 0 && trackVersionGrid.Columns[e.ColumnIndex].Name == "TrackAction") return;
                OpenSelectedTrackManagerFolder();
            };
        }

        /// <summary>
        /// Returns preferredIndex when it names a visible column, otherwise the first visible
        /// column in collection order, and -1 when the grid is missing, disposed, has no columns or
        /// shows none. For example, with Status hidden and Track / Version visible,
        /// VisibleTrackManagerColumnIndex(0) returns 1.
        /// </summary>
        private int VisibleTrackManagerColumnIndex(int preferredIndex)
        {
            if (trackVersionGrid == null || trackVersionGrid.IsDisposed || trackVersionGrid.Columns.Count == 0) return -1;
            if (preferredIndex >= 0 && preferredIndex < trackVersionGrid.Columns.Count && trackVersionGrid.Columns[preferredIndex].Visible) return preferredIndex;
            foreach (DataGridViewColumn column in trackVersionGrid.Columns)
            {
                if (column.Visible) return column.Index;
            }
            return -1;
        }

        /// <summary>
        /// Only forces the Status column visible; no other column's visibility is touched here.
        /// </summary>
        private void UpdateTrackVersionGridForCurrentView()
        {
            if (trackVersionGrid == null || trackVersionGrid.IsDisposed) return;
            if (trackVersionGrid.Columns.Contains("TrackAction")) trackVersionGrid.Columns["TrackAction"].Visible = true;
        }

        private void TrackVersionGrid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            ActivateTrackManagerGrid(grid);
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            // On the venue grid a Shift or Ctrl click only changes the selection, so it never
            // counts toward the slow-click edit.
            if (object.ReferenceEquals(grid, trackVenueListGrid) && (Control.ModifierKeys & (Keys.Shift | Keys.Control)) != Keys.None)
            {
                ResetTrackManagerTextClickState();
                return;
            }

            DataGridViewCell clickedCell = trackVersionGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (!object.ReferenceEquals(trackVersionGrid.CurrentCell, clickedCell))
            {
                trackVersionGrid.CurrentCell = clickedCell;
            }
            // On a single-select grid this replaces the previous selection with the clicked row.
            trackVersionGrid.Rows[e.RowIndex].Selected = true;

            DataGridViewColumn column = trackVersionGrid.Columns[e.ColumnIndex];
            // Status and read-only text cells clear the click tracking and stop; read-only combo
            // cells go on to the popup below.
            if (column.Name == "TrackAction" || clickedCell.ReadOnly && !(column is DataGridViewComboBoxColumn))
            {
                ResetTrackManagerTextClickState();
                return;
            }

            if (column is DataGridViewComboBoxColumn)
            {
                ResetTrackManagerTextClickState();
                TrackLibraryRow modifierRow = trackVersionGrid.Rows[e.RowIndex].DataBoundItem as TrackLibraryRow;
                ShowTrackManagerCellModifierMenu(modifierRow, column, e.RowIndex, e.ColumnIndex);
                return;
            }

            // The slow-click test: a second click on the same text cell that comes later than the
            // system double-click time starts editing. With a 500 ms setting, clicks 800 ms apart
            // call BeginEdit(true), which selects the cell text. Clicks 300 ms apart only restamp
            // the time, leaving the double-click handler to act.
            DateTime now = DateTime.UtcNow;
            bool sameCell = trackManagerLastTextClickRow == e.RowIndex && trackManagerLastTextClickColumn == e.ColumnIndex;
            double elapsedMilliseconds = (now - trackManagerLastTextClickTime).TotalMilliseconds;
            // After a reset the stored row and column are -1, which never match a real cell, so
            // the next click is always counted as a first click.
            if (sameCell && elapsedMilliseconds > SystemInformation.DoubleClickTime)
            {
                trackVersionGrid.BeginEdit(true);
                ResetTrackManagerTextClickState();
                return;
            }

            // Any click that does not start an edit becomes the new first click for the next
            // comparison.
            trackManagerLastTextClickRow = e.RowIndex;
            trackManagerLastTextClickColumn = e.ColumnIndex;
            trackManagerLastTextClickTime = now;
        }

        /// <summary>
        /// Called after an edit starts and on any click that must not count toward a slow second
        /// click.
        /// </summary>
        private void ResetTrackManagerTextClickState()
        {
            trackManagerLastTextClickRow = -1;
            trackManagerLastTextClickColumn = -1;
            trackManagerLastTextClickTime = DateTime.MinValue;
        }

        // One-click modifier editing for Type/Surface through a styled popup
        // instead of DataGridView cell editing.
        private void ShowTrackManagerCellModifierMenu(TrackLibraryRow row, DataGridViewColumn column, int rowIndex, int columnIndex)
        {
            // The popup needs a bound row and a real cell, since it is placed under the cell and
            // writes back to that row.
            if (row == null || column == null || rowIndex < 0 || columnIndex < 0) return;
            // Whether this is the Type or the Surface popup is decided by the column's
            // DataPropertyName, not by its Name; any other column shows nothing.
            bool isTrackType = string.Equals(column.DataPropertyName, "TrackType", StringComparison.OrdinalIgnoreCase);
            bool isSurface = string.Equals(column.DataPropertyName, "Surface", StringComparison.OrdinalIgnoreCase);
            if (!isTrackType && !isSurface) return;

            // Closes any earlier popup first, so trackManagerCellModifierMenu always refers to at
            // most one open menu.
            CloseTrackManagerCellModifierMenu(ToolStripDropDownCloseReason.CloseCalled);
            ContextMenuStrip menu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                ShowCheckMargin = true,
                BackColor = ThemeSurface,
                ForeColor = ThemeText
            };
            ApplyNrsgDropDownStyle(menu);
            trackManagerCellModifierMenu = menu;

            string[] choices = isTrackType ? ManagerTrackTypes : ManagerSurfaceTypes;
            // The current value is normalized so that it matches the spelling of the list entries,
            // both for the check mark and for the unchanged test in the click handler.
            string currentValue = isTrackType ? NormalizeManagerTrackType(row.TrackType) : NormalizeTrackSurface(row.Surface);
            foreach (string choice in choices)
            {
                string selectedChoice = choice;
                ToolStripMenuItem item = new ToolStripMenuItem(choice)
                {
                    Checked = string.Equals(currentValue, choice, StringComparison.OrdinalIgnoreCase),
                    CheckOnClick = false,
                    BackColor = ThemeSurface,
                    ForeColor = ThemeText
                };
                item.Click += delegate(object sender, EventArgs e)
                {
                    // Choosing the value that is already checked is logged with Changed=No and
                    // writes nothing.
                    bool unchanged = string.Equals(currentValue, selectedChoice, StringComparison.OrdinalIgnoreCase);
                    LogTrackManagerBreadcrumb("modifier-select", (isTrackType ? "TrackType=" : "Surface=") + selectedChoice + "; Changed=" + DiagnosticYesNo(!unchanged));
                    if (unchanged) return;
                    if (isTrackType) ApplyTrackTypeOverride(row, selectedChoice);
                    else ApplySurfaceOverride(row, selectedChoice);
                };
                menu.Items.Add(item);
            }

            // Releases mouse capture on the grid and the form, then clears the field only if it
            // still points at this menu, since a newer popup may already have replaced it.
            menu.Closed += delegate(object sender, ToolStripDropDownClosedEventArgs e)
            {
                LogTrackManagerBreadcrumb("modifier-popup-close", isTrackType ? "TrackType" : "Surface");
                try { trackVersionGrid.Capture = false; this.Capture = false; } catch { }
                if (object.ReferenceEquals(trackManagerCellModifierMenu, menu)) trackManagerCellModifierMenu = null;
                // Defer disposal to the next UI tick.
                try { this.BeginInvoke((MethodInvoker)delegate { try { if (!menu.IsDisposed) menu.Dispose(); } catch { } }); }
                catch { try { if (!menu.IsDisposed) menu.Dispose(); } catch { } }
            };

            // The popup opens at the cell's lower-left corner in grid coordinates; for a cell that
            // is not on screen, the rectangle is empty and the popup opens at the grid's top-left.
            Rectangle cellBounds = trackVersionGrid.GetCellDisplayRectangle(columnIndex, rowIndex, false);
            Point location = new Point(cellBounds.Left, cellBounds.Bottom);
            // Mouse capture from the click is released before the popup opens; any failure to do
            // so is ignored.
            try { trackVersionGrid.Capture = false; this.Capture = false; } catch { }
            LogTrackManagerBreadcrumb("modifier-popup-open", (isTrackType ? "TrackType" : "Surface") + "; NativeGridEdit=No");
            menu.Show(trackVersionGrid, location);
        }

        /// <summary>
        /// A visible menu is closed with the given reason, which raises its Closed handler to clear
        /// the field and schedule disposal. A menu that is hidden but not yet disposed is disposed
        /// here directly. Errors are ignored, and finally clears the field either way if it still
        /// holds this menu.
        /// </summary>
        private void CloseTrackManagerCellModifierMenu(ToolStripDropDownCloseReason reason)
        {
            ContextMenuStrip menu = trackManagerCellModifierMenu;
            if (menu == null) return;
            try
            {
                if (!menu.IsDisposed && menu.Visible) menu.Close(reason);
                else if (!menu.IsDisposed) menu.Dispose();
            }
            catch { }
            finally { if (object.ReferenceEquals(trackManagerCellModifierMenu, menu)) trackManagerCellModifierMenu = null; }
        }
    }
}
