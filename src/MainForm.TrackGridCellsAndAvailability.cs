/*
 * Custom-paints, formats and handles clicks for the track manager grid. It also defers text edits
 * into a queue of UI mutations, lets the user browse for and load track folders, and checks known
 * track rows against the disk. CellBeginEdit saves the original text of a Notes, Creator, Season
 * or TrackVersion cell. CellEndEdit compares it with the new value and, when they differ, queues a
 * keyed mutation. QueueTrackManagerUiMutation stores mutations by key, so a later one under the
 * same key replaces an earlier one. It then posts two message-loop hops:
 * PrepareTrackManagerUiMutations closes editors, menus and mouse capture, and
 * FlushTrackManagerUiMutations runs a snapshot of the pending actions. The
 * trackManagerUiMutationQueued and trackManagerUiMutationRunning flags keep at most one hop
 * scheduled and stop nested flushes. Reconciliation checks each row's library, active and
 * deactivated folders against its identity signature and then recomputes availability.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using Microsoft.Win32;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO.Compression;
using System.Text.RegularExpressions;
using NR2003SeasonBuilder;
namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Paints tag badges left to right from x and marks the cell as painted.
        /// </summary>
        private static void DrawTagBadges(DataGridViewCellPaintingEventArgs e, List<KeyValuePair<string, Color>> tags, int x, int y, int tagWidth, int tagHeight, int tagGap)
        {
            // One bold font is created per call and disposed once every badge that fits has been
            // drawn.
            using (Font tagFont = new Font("Segoe UI", 8f, FontStyle.Bold))
            {
                foreach (KeyValuePair<string, Color> tag in tags)
                {
                    // Badges do not wrap: the first badge that would pass 3 px inside the right
                    // edge ends the loop, and later tags are dropped. For example, with the right
                    // edge at 100, x = 80 and width 20, 100 > 97 stops the loop.
                    if (x + tagWidth > e.CellBounds.Right - 3) break;
                    Rectangle tagRect = new Rectangle(x, y, tagWidth, tagHeight);
                    using (Brush brush = new SolidBrush(tag.Value)) e.Graphics.FillRectangle(brush, tagRect);
                    TextRenderer.DrawText(e.Graphics, tag.Key, tagFont, tagRect, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    // Each badge moves the pen right by its width plus the gap, so badges stay
                    // evenly spaced.
                    x += tagWidth + tagGap;
                }
            }
            // Set even when there are no tags or none fit, so the grid does not paint its own
            // content over the background the caller already drew.
            e.Handled = true;
        }

        /// <summary>
        /// Custom-paints the TrackAction, ManagerTags and RatingStars columns by Name, and
        /// TrackType or Surface columns by DataPropertyName. Any other column returns without
        /// setting Handled, so the grid paints it normally.
        /// </summary>
        void TrackVersionGrid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null || grid.IsDisposed) return;
            // Header cells report index -1 and are left to default painting.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewColumn column = grid.Columns[e.ColumnIndex];

            if (column.Name == "TrackAction")
            {
                // Alternating background by row parity. It ignores selection, so this cell keeps
                // its theme colours when its row is selected.
                using (Brush background = new SolidBrush(e.RowIndex % 2 == 0 ? ThemeInput : ThemeSurface))
                    e.Graphics.FillRectangle(background, e.CellBounds);
                e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);

                TrackLibraryRow row = grid.Rows[e.RowIndex].DataBoundItem as TrackLibraryRow;
                // Insets 5 px on each side but never below 20 × 18, so a very small cell still
                // gets a usable button area, which may then overflow the cell.
                Rectangle split = new Rectangle(e.CellBounds.Left + 5, e.CellBounds.Top + 5,
                    Math.Max(20, e.CellBounds.Width - 10), Math.Max(18, e.CellBounds.Height - 10));
                // Splits the button into two halves. With an odd width the right half gets the
                // extra pixel: width 101 gives 50 and 51.
                int actionWidth = split.Width / 2;
                Rectangle statusRect = new Rectangle(split.Left, split.Top, actionWidth, split.Height);
                Rectangle actionRect = new Rectangle(split.Left + actionWidth, split.Top, split.Width - actionWidth, split.Height);
                // Unbound rows and physical-copy projections show a single greyed "Read Only"
                // button with no status half.
                if (row == null || row.IsPhysicalCopyProjection)
                {
                    using (Brush brush = new SolidBrush(ThemeButton)) e.Graphics.FillRectangle(brush, split);
                    using (Pen border = new Pen(Color.FromArgb(92, 97, 104)))
                        e.Graphics.DrawRectangle(border, split.X, split.Y, split.Width - 1, split.Height - 1);
                    TextRenderer.DrawText(e.Graphics, "Read Only", grid.Font, split,
                        Color.FromArgb(145, 148, 154), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    e.Handled = true;
                    return;
                }

                string status = TrackManagerStatusText(row);
                string primary = TrackManagerPrimaryActionText(row);
                // "Manage Externally" is shortened to "Manage" so it fits in half a button.
                string visibleAction = string.Equals(primary, "Manage Externally", StringComparison.OrdinalIgnoreCase) ? "Manage" : primary;
                bool active = string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase);
                // The action text is drawn grey when the primary action is "Unavailable" or "Read
                // Only"; every other action uses the theme text colour.
                bool actionEnabled = !string.Equals(primary, "Unavailable", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(primary, "Read Only", StringComparison.OrdinalIgnoreCase);
                Color actionFill = ThemeButton;
                Color statusBorder = Color.FromArgb(92, 97, 104);
                Color activeFill = Color.FromArgb(35, 150, 70);
                Color activeBorder = Color.FromArgb(63, 190, 99);
                Color holdFill = Color.FromArgb(157, 105, 46);
                Color holdBorder = Color.FromArgb(201, 145, 74);
                Color archiveFill = Color.FromArgb(190, 52, 52);
                Color archiveBorder = Color.FromArgb(232, 78, 78);
                // Active rows are green, "Deactivated" rows amber, and any other status red. The
                // fill and outline use the same three-way choice.
                Color statusFill = active ? activeFill : (string.Equals(status, "Deactivated", StringComparison.OrdinalIgnoreCase) ? holdFill : archiveFill);
                Color statusOutline = active ? activeBorder : (string.Equals(status, "Deactivated", StringComparison.OrdinalIgnoreCase) ? holdBorder : archiveBorder);
                // Active rows swap the halves, with status on the right and the action on the
                // left. CellMouseClick applies the same swap to decide which half acts.
                Rectangle statusArea = active ? actionRect : statusRect;
                Rectangle actionArea = active ? statusRect : actionRect;
                using (Brush brush = new SolidBrush(actionFill)) e.Graphics.FillRectangle(brush, actionArea);
                using (Brush brush = new SolidBrush(statusFill)) e.Graphics.FillRectangle(brush, statusArea);
                using (Pen border = new Pen(statusBorder)) e.Graphics.DrawRectangle(border, actionArea.X, actionArea.Y, actionArea.Width - 1, actionArea.Height - 1);
                using (Pen border = new Pen(statusOutline, 2f)) e.Graphics.DrawRectangle(border, statusArea.X, statusArea.Y, statusArea.Width - 1, statusArea.Height - 1);
                // The divider always sits at the midpoint, whichever half holds the status.
                using (Pen divider = new Pen(statusBorder)) e.Graphics.DrawLine(divider, actionRect.Left, split.Top + 2, actionRect.Left, split.Bottom - 3);
                TextRenderer.DrawText(e.Graphics, status, grid.Font, statusArea, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, visibleAction, grid.Font, actionArea,
                    actionEnabled ? ThemeText : Color.FromArgb(145, 148, 154),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                e.Handled = true;
                return;
            }

            if (column.Name == "ManagerTags")
            {
                // Paints every part except the content foreground, so the TrackTags text set in
                // CellFormatting is not drawn under the badges.
                e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.ContentBackground | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground);
                TrackLibraryRow row = grid.Rows[e.RowIndex].DataBoundItem as TrackLibraryRow;
                List<KeyValuePair<string, Color>> tags = GetTrackManagerTags(row);
                int tagWidth = 20;
                // Badge height follows the cell, clamped to 14–18 px: a 30 px cell gives 24,
                // capped to 18.
                int tagHeight = Math.Min(18, Math.Max(14, e.CellBounds.Height - 6));
                int tagGap = 4;
                // Total width of the badge row. Three tags give 3 × 20 + 2 × 4 = 68 px; no tags
                // give 0.
                int groupWidth = tags.Count == 0 ? 0 : tags.Count * tagWidth + (tags.Count - 1) * tagGap;
                // Centres the group with at least 4 px of left margin. A 100 px cell with a 68 px
                // group starts at Left + 16; a group wider than the cell starts at Left + 4 and is
                // clipped by DrawTagBadges.
                int x = e.CellBounds.Left + Math.Max(4, (e.CellBounds.Width - groupWidth) / 2);
                int y = e.CellBounds.Top + Math.Max(2, (e.CellBounds.Height - tagHeight) / 2);
                DrawTagBadges(e, tags, x, y, tagWidth, tagHeight, tagGap);
                return;
            }

            if (column.Name == "RatingStars")
            {
                // Passing true paints the selection background when the row is selected.
                e.PaintBackground(e.ClipBounds, true);
                TrackLibraryRow row = grid.Rows[e.RowIndex].DataBoundItem as TrackLibraryRow;
                // Out-of-range ratings are clamped to 0–5; an unbound row shows five empty stars.
                int rating = row == null ? 0 : Math.Max(0, Math.Min(5, row.Rating));
                Rectangle starArea = new Rectangle(e.CellBounds.Left + 4, e.CellBounds.Top, Math.Max(5, e.CellBounds.Width - 8), e.CellBounds.Height);
                using (Font starFont = new Font("Segoe UI Symbol", 17f, FontStyle.Regular))
                    for (int star = 0; star < 5; star++)
                    {
                        // Slot edges come from cumulative integer division, so rounding does not
                        // build up. A 92 px area gives edges at 0, 18, 36, 55, 73 and 92.
                        int left = starArea.Left + star * starArea.Width / 5;
                        int right = starArea.Left + (star + 1) * starArea.Width / 5;
                        Rectangle cell = new Rectangle(left, starArea.Top, Math.Max(1, right - left), starArea.Height);
                        // Slots below the rating get a gold filled star; the rest get a grey
                        // outline star.
                        TextRenderer.DrawText(e.Graphics, star < rating ? "★" : "☆", starFont, cell,
                            star < rating ? Color.Gold : Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                e.Handled = true;
                return;
            }

            // These two columns are matched by data property rather than column name, so the
            // swatch drawing applies to plain text and combo box columns alike.
            bool isTrackType = string.Equals(column.DataPropertyName, "TrackType", StringComparison.OrdinalIgnoreCase);
            bool isSurface = string.Equals(column.DataPropertyName, "Surface", StringComparison.OrdinalIgnoreCase);
            if (!isTrackType && !isSurface) return;
            e.PaintBackground(e.ClipBounds, true);
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);

            TrackLibraryRow trackRow = grid.Rows[e.RowIndex].DataBoundItem as TrackLibraryRow;
            // Unbound rows draw an empty label; the swatch colour then comes from the legend
            // lookup for "".
            string label = trackRow == null ? "" : (isTrackType ? trackRow.TrackType : trackRow.Surface);
            // A 14 px colour square, 7 px from the left edge and centred vertically.
            Rectangle swatch = new Rectangle(e.CellBounds.Left + 7, e.CellBounds.Top + (e.CellBounds.Height - 14) / 2, 14, 14);
            using (Brush brush = new SolidBrush(isTrackType ? TrackTypeLegendColor(label) : SurfaceLegendColor(label)))
                e.Graphics.FillRectangle(brush, swatch);
            using (Pen pen = new Pen(Color.FromArgb(90, 90, 90)))
                e.Graphics.DrawRectangle(pen, swatch);
            // Combo box columns reserve 22 px on the right for the arrow drawn below.
            int rightPadding = column is DataGridViewComboBoxColumn ? 22 : 4;
            // Text width is the cell width minus the swatch span (7 + 14 = 21), the right padding
            // and 5, with a floor of 1. A 120 px combo cell gives 120 − 21 − 22 − 5 = 72 px.
            Rectangle textBounds = new Rectangle(swatch.Right + 7, e.CellBounds.Top, Math.Max(1, e.CellBounds.Width - (swatch.Right - e.CellBounds.Left) - rightPadding - 5), e.CellBounds.Height);
            // Selected cells use the grid's selection fore colour, which also tints the arrow.
            Color text = (e.State & DataGridViewElementStates.Selected) != 0 ? grid.DefaultCellStyle.SelectionForeColor : ThemeText;
            TextRenderer.DrawText(e.Graphics, label, grid.Font, textBounds, text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (column is DataGridViewComboBoxColumn)
            {
                // A small triangle 8 px wide and 5 px tall, centred 12 px in from the right edge.
                // It stands in for the combo box button the grid would otherwise paint.
                int arrowX = e.CellBounds.Right - 12;
                int arrowY = e.CellBounds.Top + e.CellBounds.Height / 2;
                Point[] arrow = new Point[] { new Point(arrowX - 4, arrowY - 2), new Point(arrowX + 4, arrowY - 2), new Point(arrowX, arrowY + 3) };
                using (Brush brush = new SolidBrush(text)) e.Graphics.FillPolygon(brush, arrow);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Edits to these four text properties are committed through the mutation queue instead of
        /// straight away. A null DataPropertyName becomes "" and returns false.
        /// </summary>
        static bool IsDeferredTrackManagerTextColumn(DataGridViewColumn column)
        {
            if (column == null) return false;
            string property = column.DataPropertyName ?? "";
            return string.Equals(property, "Notes", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(property, "Creator", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(property, "Season", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(property, "TrackVersion", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The saved snapshot is cleared first, so a value left over from an edit that never
        /// reached CellEndEdit cannot be compared against a different cell.
        /// </summary>
        void TrackVersionGrid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            ActivateTrackManagerGrid(sender as DataGridView);
            trackManagerDeferredTextEditRow = -1;
            trackManagerDeferredTextEditColumn = -1;
            trackManagerDeferredTextOriginalValue = null;
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // The column and cell value are read from trackVersionGrid, not from sender.
            DataGridViewColumn column = trackVersionGrid.Columns[e.ColumnIndex];
            LogTrackManagerBreadcrumb("edit-begin", "Column=" + (column.DataPropertyName ?? column.Name ?? ""));
            if (!IsDeferredTrackManagerTextColumn(column)) return;
            trackManagerDeferredTextEditRow = e.RowIndex;
            trackManagerDeferredTextEditColumn = e.ColumnIndex;
            object originalValue = trackVersionGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            // The original value is kept as invariant-culture text, with null stored as "".
            // CellEndEdit compares against it by cell position.
            trackManagerDeferredTextOriginalValue = Convert.ToString(originalValue, CultureInfo.InvariantCulture) ?? "";
        }

        void TrackVersionGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            ActivateTrackManagerGrid(sender as DataGridView);
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewColumn column = trackVersionGrid.Columns[e.ColumnIndex];
            if (!IsDeferredTrackManagerTextColumn(column)) return;
            TrackLibraryRow row = trackVersionGrid.Rows[e.RowIndex].DataBoundItem as TrackLibraryRow;
            string originalValue = trackManagerDeferredTextEditRow == e.RowIndex && trackManagerDeferredTextEditColumn == e.ColumnIndex
                ? trackManagerDeferredTextOriginalValue ?? ""
                : null;
            string newValue = Convert.ToString(trackVersionGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value, CultureInfo.InvariantCulture) ?? "";
            // The snapshot is cleared before any early return, so each edit uses its saved value
            // at most once.
            trackManagerDeferredTextEditRow = -1;
            trackManagerDeferredTextEditColumn = -1;
            trackManagerDeferredTextOriginalValue = null;
            // Needs a bound row. The comparison is ordinal, so a change of case alone counts as an
            // edit. For example, "abc" → "ABC" is changed, and "abc" → "abc" is not.
            bool changed = row != null && (originalValue == null || !string.Equals(originalValue, newValue, StringComparison.Ordinal));
            LogTrackManagerBreadcrumb("edit-end", "Column=" + (column.DataPropertyName ?? column.Name ?? "") + "; Changed=" + DiagnosticYesNo(changed));
            if (!changed) return;
            string propertyName = column.DataPropertyName ?? "";
            // A changed Creator is marked manual with fixed source and confidence text before the
            // mutation is queued.
            if (string.Equals(propertyName, "Creator", StringComparison.OrdinalIgnoreCase))
            {
                row.CreatorManual = true;
                row.CreatorSource = "Manual edit in Track Manager";
                row.CreatorConfidence = "Manual";
            }

            // The key combines the row's metadata key and the property. Repeated edits of the same
            // field before a flush collapse into one pending action. Notes run
            // ApplyTrackNotesOnly; the other three run ApplyTrackMetadata. Both lambdas capture
            // the row.
            string mutationKey = "textmeta|" + TrackMetadataKey(row) + "|" + propertyName;
            if (string.Equals(propertyName, "Notes", StringComparison.OrdinalIgnoreCase))
                QueueTrackManagerUiMutation(mutationKey, () => ApplyTrackNotesOnly(row));
            else
                QueueTrackManagerUiMutation(mutationKey, () => ApplyTrackMetadata(row));
        }

        /// <summary>
        /// Adds an action to the pending set and makes sure exactly one Prepare → Flush cycle is
        /// scheduled for it.
        /// </summary>
        void QueueTrackManagerUiMutation(string key, Action mutation)
        {
            // A null action, or a call after the form is disposed, is dropped.
            if (mutation == null || IsDisposed) return;
            // A blank key gets a fresh GUID, so such a mutation never replaces another.
            string safeKey = string.IsNullOrWhiteSpace(key) ? Guid.NewGuid().ToString("N") : key;
            trackManagerPendingUiMutations[safeKey] = mutation;
            LogTrackManagerBreadcrumb("mutation-queued", "Key=" + safeKey);
            // If a cycle is already scheduled, the new action simply waits in the pending set for
            // it.
            if (trackManagerUiMutationQueued) return;
            trackManagerUiMutationQueued = true;
            // Without a window handle, BeginInvoke cannot post, so the pending set is flushed
            // synchronously.
            if (!IsHandleCreated)
            {
                FlushTrackManagerUiMutations();
                return;
            }
            // If posting fails, the flag is reset and the flush runs inline, so queued actions are
            // not left waiting.
            try { BeginInvoke((MethodInvoker)PrepareTrackManagerUiMutations); }
            catch { trackManagerUiMutationQueued = false; FlushTrackManagerUiMutations(); }
        }

        /// <summary>
        /// Runs on the first posted hop. It clears edit and menu state, then posts the flush as a
        /// second hop, so the flush runs only after this cleanup has finished.
        /// </summary>
        void PrepareTrackManagerUiMutations()
        {
            if (IsDisposed) return;
            LogTrackManagerBreadcrumb("mutation-prepare", "Pending=" + trackManagerPendingUiMutations.Count.ToString(CultureInfo.InvariantCulture));
            FinishTrackManagerTransientEditState();
            try { BeginInvoke((MethodInvoker)FlushTrackManagerUiMutations); }
            catch { FlushTrackManagerUiMutations(); }
        }

        /// <summary>
        /// Closes an open combo drop-down and releases its capture. It then commits a dirty cell
        /// before ending edit mode, ends any pending edit on the binding's currency manager, closes
        /// both menus and releases mouse capture on the grid and the form. Any exception is
        /// swallowed, which skips the remaining steps.
        /// </summary>
        void FinishTrackManagerTransientEditState()
        {
            if (trackVersionGrid == null || trackVersionGrid.IsDisposed) return;
            try
            {
                ComboBox editor = trackVersionGrid.EditingControl as ComboBox;
                if (editor != null) { editor.DroppedDown = false; editor.Capture = false; }
                if (trackVersionGrid.IsCurrentCellDirty) trackVersionGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                if (trackVersionGrid.IsCurrentCellInEditMode) trackVersionGrid.EndEdit(DataGridViewDataErrorContexts.Commit);
                if (trackVersionGrid.DataSource != null)
                {
                    CurrencyManager manager = BindingContext[trackVersionGrid.DataSource] as CurrencyManager;
                    if (manager != null) manager.EndCurrentEdit();
                }
                CloseTrackManagerCellModifierMenu(ToolStripDropDownCloseReason.CloseCalled);
                ContextMenuStrip menu = trackVersionGrid.ContextMenuStrip;
                if (menu != null && menu.Visible) menu.Close();
                trackVersionGrid.Capture = false;
                Capture = false;
            }
            catch { }
        }

        /// <summary>
        /// Runs every pending mutation once, in the pending set's enumeration order.
        /// </summary>
        void FlushTrackManagerUiMutations()
        {
            // Cleared first, so a mutation queued from here on schedules a new cycle.
            trackManagerUiMutationQueued = false;
            if (IsDisposed || trackManagerPendingUiMutations.Count == 0) return;
            // A flush that starts while another is running does not run nested. It reschedules
            // through Prepare and returns, leaving the pending actions in place.
            if (trackManagerUiMutationRunning)
            {
                if (!trackManagerUiMutationQueued)
                {
                    trackManagerUiMutationQueued = true;
                    try { BeginInvoke((MethodInvoker)PrepareTrackManagerUiMutations); }
                    catch { trackManagerUiMutationQueued = false; }
                }
                return;
            }
            trackManagerUiMutationRunning = true;
            // Copies and empties the pending set before running anything. Actions queued by these
            // mutations land in the fresh set and are picked up in the finally block.
            List<Action> actions = trackManagerPendingUiMutations.Values.ToList();
            trackManagerPendingUiMutations.Clear();
            LogTrackManagerBreadcrumb("mutation-flush-start", "Count=" + actions.Count.ToString(CultureInfo.InvariantCulture));
            try
            {
                // If an action throws, the loop ends and the exception propagates after the
                // finally block; the rest of this snapshot has already been removed from the
                // pending set.
                foreach (Action action in actions) action();
            }
            finally
            {
                trackManagerUiMutationRunning = false;
                LogTrackManagerBreadcrumb("mutation-flush-end", "Remaining=" + trackManagerPendingUiMutations.Count.ToString(CultureInfo.InvariantCulture));
                // Schedules another cycle for anything queued while this batch ran. If posting
                // fails, it flushes inline.
                if (trackManagerPendingUiMutations.Count > 0 && !trackManagerUiMutationQueued)
                {
                    trackManagerUiMutationQueued = true;
                    try { BeginInvoke((MethodInvoker)PrepareTrackManagerUiMutations); }
                    catch { trackManagerUiMutationQueued = false; FlushTrackManagerUiMutations(); }
                }
            }
        }

        /// <summary>
        /// Supplies display values and tooltips; the visual styling of these columns is done in
        /// CellPainting.
        /// </summary>
        void TrackVersionGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null || grid.IsDisposed) return;
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewColumn column = grid.Columns[e.ColumnIndex];
            TrackLibraryRow row = grid.Rows[e.RowIndex].DataBoundItem as TrackLibraryRow;
            DataGridViewCell cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (column.Name == "Folder")
            {
                // The folder name is shown from the bound row; an unbound row shows an empty cell
                // and tooltip.
                e.Value = row == null ? "" : row.Folder;
                cell.ToolTipText = row == null ? "" : "Right-click and choose Properties... to view this folder's location.";
            }
            else if (column.Name == "TrackVersion")
            {
                if (row != null)
                {
                    List<string> details = new List<string>();
                    // The tooltip lists Differences unless it is blank or "Standard version", in
                    // which case it is cleared. For an unbound row the existing tooltip is left
                    // unchanged.
                    if (!string.IsNullOrWhiteSpace(row.Differences) && !string.Equals(row.Differences, "Standard version", StringComparison.OrdinalIgnoreCase)) details.Add(row.Differences);
                    cell.ToolTipText = string.Join(Environment.NewLine, details.ToArray());
                }
            }
            else
            {
                if (column.Name == "ManagerTags")
                {
                    // The value is the TrackTags text, centred. CellPainting skips the content
                    // foreground for this column, so the text serves as the cell value while
                    // badges are drawn in its place.
                    e.Value = row == null ? "" : row.TrackTags;
                    e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }
                else if (column.Name == "TrackAction")
                    cell.ToolTipText = "Green = Active. Yellow = Deactivated. Red = Archive Only. Click the gray half to Activate, Deactivate, or Reactivate.";
            }
        }

        /// <summary>
        /// Handles the two clickable custom cells, the status/action button and the star rating,
        /// after making the clicked grid active.
        /// </summary>
        void TrackVersionGrid_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            DataGridView clicked = sender as DataGridView;
            ActivateTrackManagerGrid(clicked);
            // Acts only on single left clicks on data cells; double clicks and other buttons are
            // ignored here.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Button != MouseButtons.Left || e.Clicks > 1) return;
            // Shift or Ctrl clicks on the venue list grid are ignored here.
            if (clicked == trackVenueListGrid && (Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0) return;
            // Column and row are read from trackVersionGrid whichever grid raised the event.
            string columnName = trackVersionGrid.Columns[e.ColumnIndex].Name;
            TrackLibraryRow row = trackVersionGrid.Rows[e.RowIndex].DataBoundItem as TrackLibraryRow;
            if (row == null) return;

            if (columnName == "TrackAction")
            {
                trackVersionGrid.CurrentCell = trackVersionGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
                trackVersionGrid.Rows[e.RowIndex].Selected = true;
                // A projection row is only selected and repainted; it has no action.
                if (row.IsPhysicalCopyProjection)
                {
                    trackVersionGrid.InvalidateCell(e.ColumnIndex, e.RowIndex);
                    return;
                }
                // e.X is relative to the cell, so this picks the half that was clicked. Active
                // rows keep the action on the left, other rows on the right. In a 200 px cell, X =
                // 130 is the right half, so an inactive row runs its primary action and an active
                // row does nothing.
                int cellWidth = Math.Max(1, trackVersionGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Size.Width);
                bool toggleSide = e.X >= cellWidth / 2;
                bool active = string.Equals(TrackManagerStatusText(row), "Active", StringComparison.OrdinalIgnoreCase);
                if (active ? !toggleSide : toggleSide) PerformSelectedTrackPrimaryAction();
                return;
            }

            if (columnName != "RatingStars") return;
            int width = Math.Max(1, trackVersionGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Size.Width);
            int clickX = Math.Max(0, Math.Min(width - 1, e.X));
            // Maps the click to 1–5 stars. In a 100 px cell, X = 45 gives 45 × 5 / 100 + 1 = 3.
            int clickedRating = Math.Max(1, Math.Min(5, clickX * 5 / width + 1));
            // Clicking the star that matches the current rating clears it to 0.
            int updated = row.Rating == clickedRating ? 0 : clickedRating;
            row.Rating = updated;
            // The rating is written to the ratings map, to every row sharing the metadata key and
            // to the metadata record, then saved to JSON and the cache before the cell is
            // repainted.
            trackRatings[TrackRatingKey(row)] = updated;
            foreach (TrackLibraryRow related in TrackRowsSharingMetadataKey(row)) related.Rating = updated;
            UpdateTrackMetadataRecord(row);
            SaveTrackMetadataJson();
            SaveTrackManagerCache();
            trackVersionGrid.InvalidateCell(e.ColumnIndex, e.RowIndex);
            MetadataChangedInPlace(row);
            // The status bar reports the new rating or that it was cleared.
            statusLabel.Text = updated == 0 ? row.Folder + " rating cleared." : row.Folder + " rated " + updated.ToString() + " stars.";
        }
        void BrowseTrackManagerFolder(TextBox target)
        {
            // Starts from the box's current folder if it exists, otherwise from lastTracksFolder.
            using (FolderBrowserDialog folder = new FolderBrowserDialog())
            {
                folder.SelectedPath = Directory.Exists(target.Text) ? target.Text : lastTracksFolder;
                if (folder.ShowDialog(this) == DialogResult.OK)
                {
                    target.Text = folder.SelectedPath;
                    // Only the three known folder boxes update a saved path. Preferences are saved
                    // on OK for any box, and nothing changes if the dialog is cancelled.
                    if (target == trackLibraryFolderBox) savedTrackLibraryFolder = folder.SelectedPath;
                    if (target == activeTracksFolderBox) savedActiveTracksFolder = folder.SelectedPath;
                    if (target == deactivatedTracksFolderBox) savedDeactivatedTracksFolder = folder.SelectedPath;
                    SavePreferences();
                }
            }
        }

        void LoadTrackManagerSource(TextBox sourceBox, string sourceName)
        {
            // The path is trimmed before checking; a missing folder shows a warning and skips
            // saving and scanning.
            string folderPath = sourceBox.Text.Trim();
            if (!Directory.Exists(folderPath))
            {
                MessageBox.Show(this, "Choose a valid " + sourceName + " folder first.", "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (sourceBox == trackLibraryFolderBox) savedTrackLibraryFolder = folderPath;
            if (sourceBox == activeTracksFolderBox) savedActiveTracksFolder = folderPath;
            if (sourceBox == deactivatedTracksFolderBox) savedDeactivatedTracksFolder = folderPath;
            SavePreferences();
            // Saves preferences before rescanning, so the chosen folder is stored even if the scan
            // fails.
            ScanTrackManagerFolders();
        }

        /// <summary>
        /// Rechecks every known row against the disk.
        /// </summary>
        void ReconcileKnownTrackManagerAvailabilityFromFileSystem()
        {
            bool identityUpgradeRequired = false;
            foreach (TrackLibraryRow row in trackManagerAllRows)
            {
                if (ReconcileTrackRowAvailabilityFromFileSystem(row)) identityUpgradeRequired = true;
            }
            // This sets the shared upgrade flag but never clears it, so a flag raised by an
            // earlier pass stays set.
            if (identityUpgradeRequired) trackManagerIdentityUpgradeRequired = true;
            // Folder identity conflicts are marked across the whole row set after all paths are
            // updated.
            MarkFolderIdentityConflicts(trackManagerAllRows);
        }

        /// <summary>
        /// Rechecks one row against the disk as ReconcileKnownTrackManagerAvailabilityFromFileSystem
        /// does for every row. Returns true when an identity upgrade is needed.
        /// </summary>
        bool ReconcileTrackRowAvailabilityFromFileSystem(TrackLibraryRow row)
        {
            // Unset root folders become "", which turns off the expected-location check for that
            // root.
            string activePath = savedActiveTracksFolder ?? "";
            string deactivatedPath = savedDeactivatedTracksFolder ?? "";
            bool identityUpgradeRequired = false;
            // A row with no folder name is left untouched and reports no upgrade.
            if (row == null || string.IsNullOrWhiteSpace(row.Folder)) return false;
            // When the library copy exists, its current signature is checked against the stored
            // one. A missing stored signature is adopted and flags an upgrade. An incompatible one
            // flags an upgrade and marks the copy as mismatched with a warning. A blank current
            // signature changes nothing.
            if (!string.IsNullOrWhiteSpace(row.LibraryPath) && Directory.Exists(row.LibraryPath))
            {
                string currentSignature = BuildTrackIdentitySignature(row.LibraryPath);
                if (string.IsNullOrWhiteSpace(row.IdentitySignature))
                {
                    row.IdentitySignature = currentSignature;
                    identityUpgradeRequired = true;
                }
                else if (!string.IsNullOrWhiteSpace(currentSignature) && !IdentitySignaturesCompatible(row.IdentitySignature, currentSignature))
                {
                    identityUpgradeRequired = true;
                    row.CopyMismatch = true;
                    row.CopyWarning = "The archived folder contents changed since the cached index was created. Refresh Tracks before moving this track.";
                }
            }
            else if (!string.IsNullOrWhiteSpace(row.LibraryPath)) row.LibraryPath = null;
            try
            {
                // The expected active copy is the active root plus the row's folder name, checked
                // only when the root exists.
                string expectedActive = !string.IsNullOrWhiteSpace(activePath) && Directory.Exists(activePath)
                    ? Path.Combine(activePath, row.Folder)
                    : "";
                if (expectedActive.Length > 0 && Directory.Exists(expectedActive))
                {
                    // A folder found at the expected place is taken if the row has no signature
                    // yet, which also flags an upgrade, or if it matches the identity. A folder
                    // with the same name but a different identity is rejected and flags an
                    // upgrade.
                    if (string.IsNullOrWhiteSpace(row.IdentitySignature) || TrackPathMatchesIdentity(row, expectedActive))
                    {
                        row.ActivePath = expectedActive;
                        if (string.IsNullOrWhiteSpace(row.IdentitySignature)) identityUpgradeRequired = true;
                    }
                    else
                    {
                        row.ActivePath = null;
                        identityUpgradeRequired = true;
                    }
                }
                else if (string.IsNullOrWhiteSpace(row.ActivePath) || !Directory.Exists(row.ActivePath) || !TrackPathMatchesIdentity(row, row.ActivePath)) row.ActivePath = null;
            }
            catch { row.ActivePath = null; }

            try
            {
                // The deactivated location follows the same rules as the active one, using the
                // deactivated root.
                string expectedDeactivated = !string.IsNullOrWhiteSpace(deactivatedPath) && Directory.Exists(deactivatedPath)
                    ? Path.Combine(deactivatedPath, row.Folder)
                    : "";
                if (expectedDeactivated.Length > 0 && Directory.Exists(expectedDeactivated))
                {
                    if (string.IsNullOrWhiteSpace(row.IdentitySignature) || TrackPathMatchesIdentity(row, expectedDeactivated))
                    {
                        row.DeactivatedPath = expectedDeactivated;
                        if (string.IsNullOrWhiteSpace(row.IdentitySignature)) identityUpgradeRequired = true;
                    }
                    else
                    {
                        row.DeactivatedPath = null;
                        identityUpgradeRequired = true;
                    }
                }
                else if (string.IsNullOrWhiteSpace(row.DeactivatedPath) || !Directory.Exists(row.DeactivatedPath) || !TrackPathMatchesIdentity(row, row.DeactivatedPath)) row.DeactivatedPath = null;
            }
            catch { row.DeactivatedPath = null; }
            // Availability is recomputed from the three paths after they have all been settled.
            UpdateTrackRowAvailability(row);
            return identityUpgradeRequired;
        }

        /// <summary>
        /// Builds a case-insensitive set of every known library, active and deactivated path, each
        /// normalized and prefixed "L|", "A|" or "D|". The same folder recorded in two roles gives
        /// two entries. A null sequence, null rows and blank paths are skipped.
        /// </summary>
        static HashSet<string> BuildTrackInventorySet(IEnumerable<TrackLibraryRow> rows)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrackLibraryRow row in rows ?? Enumerable.Empty<TrackLibraryRow>())
            {
                if (row == null) continue;
                if (!string.IsNullOrWhiteSpace(row.LibraryPath)) result.Add("L|" + NormalizeTrackPath(row.LibraryPath));
                if (!string.IsNullOrWhiteSpace(row.ActivePath)) result.Add("A|" + NormalizeTrackPath(row.ActivePath));
                if (!string.IsNullOrWhiteSpace(row.DeactivatedPath)) result.Add("D|" + NormalizeTrackPath(row.DeactivatedPath));
            }
            return result;
        }
    }
}
