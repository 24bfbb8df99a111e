/*
 * Applies a dark color theme to WinForms control trees, sets up the two season grids and builds
 * the small colored letter badges used to tag tracks. ApplyDarkTheme walks a control tree depth
 * first and picks colors from each control's type and from string Tag markers: "WhiteContent"
 * keeps a light area, "TrackTypeSwatch" keeps a badge's own color and "DarkGrid" picks the dark
 * grid style. Because the theme pass overwrites colors, its order against the grid setup methods
 * matters: a later pass replaces colors those methods set. Both grids share
 * SeasonGrid_RowPostPaint, which outlines the selected row, and both drive an external horizontal
 * scroll bar. The tag helpers return letter and color pairs in a fixed P, F, D order for
 * MakeCompactTagBadge to turn into badges.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO.Compression;
using System.Runtime.Serialization.Json;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Styles root, then recurses into every child, so one call on a form themes the whole
        /// tree. A null root returns at once. The first block sets only background and text colors
        /// for containers. The second chain sets per-type details. Each control goes through both
        /// blocks, so a Panel gets container colors and no per-type styling.
        /// </summary>
        private static void ApplyDarkTheme(Control root)
        {
            if (root == null)
            {
                return;
            }

            // Only root's own Tag is checked here. A Panel nested inside a "WhiteContent" area
            // without that Tag itself still falls to the ThemeSurface branch below. Labels walk
            // their ancestors instead, through IsInsideWhiteContent.
            bool insideWhiteContent = object.Equals(root.Tag, "WhiteContent");
            if (insideWhiteContent)
            {
                root.BackColor = Color.White;
                root.ForeColor = SystemColors.ControlText;
            }
            else if ((root is Form || root is TabPage) &&
                     !object.Equals(root.Tag, "TrackTypeSwatch"))
            {
                root.BackColor = ThemeBackground;
                root.ForeColor = ThemeText;
            }
            else if ((root is Panel || root is GroupBox) &&
                     !object.Equals(root.Tag, "TrackTypeSwatch") &&
                     !insideWhiteContent)
            {
                // Controls tagged "TrackTypeSwatch", such as the badges from MakeCompactTagBadge,
                // skip this branch and keep their own colors.
                root.BackColor = ThemeSurface;
                root.ForeColor = ThemeText;
            }

            if (root is Label label)
            {
                label.BackColor = Color.Transparent;
                // Inside a white area, labels use system text colors so they stay readable on
                // white. Elsewhere, bold labels get ThemeHeaderText and disabled labels get
                // ThemeMutedText. The Enabled state is read only at this moment, so a label
                // disabled later keeps its old color until the theme runs again.
                bool labelInWhiteContent = IsInsideWhiteContent(label);
                label.ForeColor = labelInWhiteContent
                    ? (label.Enabled ? SystemColors.ControlText : SystemColors.GrayText)
                    : (label.Enabled ? (label.Font.Bold ? ThemeHeaderText : ThemeText) : ThemeMutedText);
            }
            else if (root is Button button)
            {
                // Raises short buttons to a 26 pixel height, the same height MakeButton uses.
                // Taller buttons are left as they are.
                if (button.Height < 26)
                {
                    button.Height = 26;
                }

                // Keeps the left and right padding, sets the top padding to zero and the bottom
                // padding to 1.
                button.Padding = new Padding(button.Padding.Left, 0, button.Padding.Right, 1);
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = ThemeBorder;
                button.FlatAppearance.BorderSize = 1;
                button.UseVisualStyleBackColor = false;
                // The button named CustomExportButton gets the green palette with white text and
                // its own hover and pressed colors. It is matched by control Name, ignoring case,
                // not by its caption.
                if (string.Equals(button.Name, "CustomExportButton", StringComparison.OrdinalIgnoreCase))
                {
                    button.BackColor = ThemeFlagGreen;
                    button.ForeColor = Color.White;
                    button.FlatAppearance.BorderColor = ThemeFlagGreenBorder;
                    button.FlatAppearance.MouseOverBackColor = ThemeFlagGreenHover;
                    button.FlatAppearance.MouseDownBackColor = ThemeFlagGreenPressed;
                }
                else
                {
                    // A button whose text is "Nuke List", ignoring case, keeps the BackColor it
                    // already had. Every other button, including one with blank text, gets
                    // ThemeButton. Either way its text color becomes ThemeText.
                    if (string.IsNullOrWhiteSpace(button.Text) ||
                        !string.Equals(button.Text, "Nuke List", StringComparison.OrdinalIgnoreCase))
                    {
                        button.BackColor = ThemeButton;
                    }
                    button.ForeColor = ThemeText;
                }
            }
            else if (root is TextBoxBase textBox)
            {
                // A text box tagged "TrackManagerInfoStrip" takes the surface color and no border,
                // so it blends into its container. All other text boxes look like bordered input
                // fields.
                bool isStripBox = object.Equals(textBox.Tag, "TrackManagerInfoStrip");
                textBox.BackColor = isStripBox ? ThemeSurface : ThemeInput;
                textBox.ForeColor = ThemeText;
                textBox.BorderStyle = isStripBox ? BorderStyle.None : BorderStyle.FixedSingle;
            }
            else if (root is ComboBox combo)
            {
                combo.BackColor = ThemeInput;
                combo.ForeColor = ThemeText;
                combo.FlatStyle = FlatStyle.Flat;
                // After setting the base colors, the selection look is handed to
                // ApplyPelbetecComboBoxSelectionStyle.
                ApplyPelbetecComboBoxSelectionStyle(combo);
            }
            else if (root is CheckedListBox checkedListBox)
            {
                checkedListBox.BackColor = ThemeInput;
                checkedListBox.ForeColor = ThemeText;
            }
            else if (root is ListBox listBox)
            {
                listBox.BackColor = ThemeInput;
                listBox.ForeColor = ThemeText;
                ApplyPelbetecListSelectionStyle(listBox);
            }
            else if (root is NumericUpDown numericUpDown)
            {
                numericUpDown.BackColor = ThemeInput;
                numericUpDown.ForeColor = ThemeText;
            }
            else if (root is DateTimePicker dateTimePicker)
            {
                dateTimePicker.CalendarMonthBackground = ThemeInput;
                dateTimePicker.CalendarForeColor = ThemeText;
                dateTimePicker.BackColor = ThemeInput;
                dateTimePicker.ForeColor = ThemeText;
            }
            else if (root is CheckBox checkBox)
            {
                checkBox.BackColor = Color.Transparent;
                checkBox.ForeColor = checkBox.Enabled ? ThemeText : ThemeMutedText;
            }
            else if (root is RadioButton radioButton)
            {
                radioButton.BackColor = Color.Transparent;
                radioButton.ForeColor = radioButton.Enabled ? ThemeText : ThemeMutedText;
            }
            else if (root is DataGridView grid)
            {
                // Grids tagged "DarkGrid" get theme colors. Any other grid gets a fixed light
                // palette with system highlight colors. Header visual styles are turned off in
                // both cases, because otherwise the header colors set here would be ignored.
                if (object.Equals(grid.Tag, "DarkGrid"))
                {
                    grid.BackgroundColor = ThemeInput;
                    grid.GridColor = ThemeBorder;
                    grid.BorderStyle = BorderStyle.FixedSingle;
                    grid.EnableHeadersVisualStyles = false;
                    grid.ColumnHeadersDefaultCellStyle.BackColor = ThemeButton;
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeHeaderText;
                    grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ThemeButton;
                    grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = ThemeHeaderText;
                    grid.DefaultCellStyle.BackColor = ThemeInput;
                    grid.DefaultCellStyle.ForeColor = ThemeText;
                    grid.DefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
                    grid.DefaultCellStyle.SelectionForeColor = Color.White;
                    grid.AlternatingRowsDefaultCellStyle.BackColor = ThemeSurface;
                    grid.AlternatingRowsDefaultCellStyle.ForeColor = ThemeText;
                    // trackVersionGrid is matched by exact, case-sensitive Name. It is the only
                    // grid for which this method also sets the alternating-row selection colors.
                    if (string.Equals(grid.Name, "trackVersionGrid", StringComparison.Ordinal))
                    {
                        grid.DefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
                        grid.DefaultCellStyle.SelectionForeColor = Color.White;
                        grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
                        grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;
                    }
                }
                else
                {
                    grid.BackgroundColor = Color.White;
                    grid.GridColor = Color.FromArgb(150, 150, 150);
                    grid.BorderStyle = BorderStyle.FixedSingle;
                    grid.EnableHeadersVisualStyles = false;
                    grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 238, 238);
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = SystemColors.ControlText;
                    grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(238, 238, 238);
                    grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = SystemColors.ControlText;
                    grid.DefaultCellStyle.BackColor = Color.White;
                    grid.DefaultCellStyle.ForeColor = SystemColors.ControlText;
                    grid.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
                    grid.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
                    grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 248);
                    grid.AlternatingRowsDefaultCellStyle.ForeColor = SystemColors.ControlText;
                }
            }
            else if (root is TabControl tabControl)
            {
                tabControl.BackColor = ThemeBackground;
                tabControl.ForeColor = ThemeText;
            }
            else if (root is StatusStrip statusStrip)
            {
                statusStrip.BackColor = ThemeSurface;
                statusStrip.ForeColor = ThemeText;
            }

            // Children are themed after their parent. A child's settings therefore win over
            // anything the parent's styling pushed down.
            foreach (Control child in root.Controls)
            {
                ApplyDarkTheme(child);
            }
        }

        /// <summary>
        /// Returns true when control or any ancestor up to the top-level parent has the Tag
        /// "WhiteContent". A null control gives false. The result depends on where the control sits
        /// in the tree when this is called.
        /// </summary>
        private static bool IsInsideWhiteContent(Control control)
        {
            Control current = control;
            while (current != null)
            {
                if (object.Equals(current.Tag, "WhiteContent"))
                {
                    return true;
                }

                current = current.Parent;
            }
            return false;
        }

        /// <summary>
        /// Sets up historicalGrid with hand-made columns in a fixed display order and wires its
        /// events. This method leaves the grid's Tag unchanged, and ApplyDarkTheme chooses the
        /// grid's palette by that Tag. If the theme pass runs after this method and takes the light
        /// branch, it replaces the selection colors set here.
        /// </summary>
        private void ConfigureHistoricalGrid()
        {
            historicalGrid.AutoGenerateColumns = false;
            historicalGrid.AllowUserToAddRows = false;
            historicalGrid.AllowUserToDeleteRows = false;
            historicalGrid.RowHeadersVisible = false;
            historicalGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            historicalGrid.MultiSelect = false;
            historicalGrid.DefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
            historicalGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            historicalGrid.AlternatingRowsDefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
            historicalGrid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;
            // Disable DataGridView auto-shrink; column widths are controlled manually.
            historicalGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Header height follows the header text, so long captions can wrap instead of being
            // cut off, while column widths stay fixed.
            historicalGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            historicalGrid.ScrollBars = ScrollBars.Both;

            AddColumn(historicalGrid, "#", "Order", 35, true);
            // AddColumn returns the column, so the date format can be set in the same statement.
            // Dates show as month/day/four-digit year.
            AddColumn(historicalGrid, "Date", "Date", 75, false).DefaultCellStyle.Format = "MM/dd/yyyy";
            AddColumn(historicalGrid, "Race", "RaceName", 180, false);
            AddColumn(historicalGrid, "Venue", "Venue", 145, true);
            AddColumn(historicalGrid, "Laps", "Laps", 55, false);
            // This column is built by hand rather than through AddColumn so that it can also get a
            // minimum width and cell padding. It binds to MatchedFolder and is read only.
            DataGridViewTextBoxColumn matchedColumn = new DataGridViewTextBoxColumn();
            matchedColumn.Name = "HistoricalMatchedTrack";
            matchedColumn.HeaderText = "Matched Track";
            matchedColumn.DataPropertyName = "MatchedFolder";
            matchedColumn.ReadOnly = true;
            matchedColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            matchedColumn.Width = 190;
            matchedColumn.MinimumWidth = 160;
            matchedColumn.DefaultCellStyle.Padding = new Padding(4, 0, 6, 0);
            historicalGrid.Columns.Add(matchedColumn);
            AddColumn(historicalGrid, "Surface", "Surface", 125, true);
            // A button column whose every cell shows "Change..." whatever the bound value is.
            // Clicks on it arrive through CellContentClick and are handled by
            // HistoricalGridCellContentClick.
            DataGridViewButtonColumn changeColumn = new DataGridViewButtonColumn();
            changeColumn.Name = "HistoricalChangeTrack";
            changeColumn.HeaderText = "";
            changeColumn.Text = "Change...";
            changeColumn.UseColumnTextForButtonValue = true;
            changeColumn.Width = 82;
            changeColumn.MinimumWidth = 76;
            changeColumn.FlatStyle = FlatStyle.Flat;
            historicalGrid.Columns.Add(changeColumn);
            AddColumn(historicalGrid, "Score", "MatchScore", 55, true);
            AddColumn(historicalGrid, "Status", "MatchStatus", 80, true);
            AddColumn(historicalGrid, "Why", "MatchReason", 210, true);
            historicalGrid.CellContentClick += HistoricalGridCellContentClick;
            historicalGrid.RowPostPaint += SeasonGrid_RowPostPaint;
            // On a selection change the preview is updated and the grid is repainted. The repaint
            // moves the RowPostPaint outline to the new row and clears it from the old one.
            historicalGrid.SelectionChanged += (sender, args) =>
            {
                UpdateTrackPreview();
                historicalGrid.Invalidate();
            };
            // Data errors are swallowed, so a value that does not fit a cell neither throws nor
            // shows the grid's default error dialog.
            historicalGrid.DataError += (sender, e) => { e.ThrowException = false; };
            // The horizontal scroll is driven by the separate historicalHScroll control. Size,
            // column and binding changes recompute that scroll bar so its range matches the total
            // column width.
            historicalHScroll.Scroll += (sender, args) => ScrollHistoricalGridHorizontally();
            historicalGrid.SizeChanged += (sender, args) => UpdateHistoricalScrollBars();
            historicalGrid.ColumnWidthChanged += (sender, args) => UpdateHistoricalScrollBars();
            historicalGrid.ColumnStateChanged += (sender, args) => UpdateHistoricalScrollBars();
            historicalGrid.DataBindingComplete += (sender, args) => UpdateHistoricalScrollBars();
        }

        /// <summary>
        /// Passes straight through to Program.LoadApplicationIcon.
        /// </summary>
        private static Icon LoadAppIcon()
        {
            return Program.LoadApplicationIcon();
        }

        /// <summary>
        /// Loads an image embedded in the assembly. A missing resource or any exception while
        /// reading gives null, so callers must handle a missing image.
        /// </summary>
        private static Image LoadBrandImage()
        {
            try
            {
                using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream("NR2003SeasonBuilder.NR2K3SG_ICON.png"))
                {
                    if (stream != null)
                    {
                        using (Image source = Image.FromStream(stream))
                        {
                            // Image.FromStream needs its stream to stay open for the image's
                            // lifetime. Copying into a new Bitmap frees the returned image from
                            // that, so the stream and the source image can both be disposed here.
                            return new Bitmap(source);
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Creates a themed flat button 26 pixels high and adds it to parent. The button is placed
        /// 1 pixel below y, which lines it up with neighbouring controls placed at the same y. It
        /// is returned so the caller can attach handlers.
        /// </summary>
        private Button MakeButton(Control parent, string text, int x, int y, int width)
        {
            Button button = new Button
            {
                Text = text,
                Location = new Point(x, y + 1),
                Size = new Size(width, 26),
                BackColor = ThemeButton,
                ForeColor = ThemeText,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderColor = ThemeBorder;
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Colors a button as an on or off action. When activate is true the button is green with
        /// fill (35,150,70), hover (45,175,82) and pressed (25,125,58). Otherwise it is red with
        /// fill (205,55,55), hover (225,68,68) and pressed (175,42,42). The border matches the
        /// fill, so no outline shows. A null button is ignored.
        /// </summary>
        private static void ApplyActionButtonColor(Button button, bool activate)
        {
            if (button == null)
            {
                return;
            }

            Color activeColor = activate ? Color.FromArgb(35, 150, 70) : Color.FromArgb(205, 55, 55);
            button.BackColor = activeColor;
            button.ForeColor = Color.White;
            button.UseVisualStyleBackColor = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = activeColor;
            button.FlatAppearance.MouseOverBackColor = activate ? Color.FromArgb(45, 175, 82) : Color.FromArgb(225, 68, 68);
            button.FlatAppearance.MouseDownBackColor = activate ? Color.FromArgb(25, 125, 58) : Color.FromArgb(175, 42, 42);
        }

        /// <summary>
        /// Draws a 1.5 pixel ThemeBrandRed outline around the selected row after the row is
        /// painted. Both season grids use it. The row index is checked against the row count first,
        /// because paint events can arrive for rows that no longer exist.
        /// </summary>
        private void SeasonGrid_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null || e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count)
            {
                return;
            }

            if (!grid.Rows[e.RowIndex].Selected)
            {
                return;
            }

            // The outline uses the grid's client width rather than the row bounds, so it spans the
            // visible area whatever the horizontal scroll position. For example, a client width of
            // 600 and a row height of 22 give a rectangle at x 1 that is 597 wide and 21 high.
            // Math.Max keeps both sizes at least 1 when the grid is tiny.
            Rectangle bounds = new Rectangle(1, e.RowBounds.Top, Math.Max(1, grid.ClientSize.Width - 3), Math.Max(1, e.RowBounds.Height - 1));
            using (Pen pen = new Pen(ThemeBrandRed, 1.5f))
            {
                e.Graphics.DrawRectangle(pen, bounds);
            }
        }

        /// <summary>
        /// Sets up customGrid as an editable, drag-reorderable dark grid. Its Tag is set to
        /// "DarkGrid" so that a later ApplyDarkTheme pass keeps it dark. Such a pass would still
        /// replace the GridColor set here with ThemeBorder.
        /// </summary>
        private void ConfigureCustomGrid()
        {
            customGrid.AutoGenerateColumns = false;
            customGrid.Tag = "DarkGrid";
            customGrid.BackgroundColor = ThemeInput;
            customGrid.GridColor = Color.FromArgb(175, 175, 175);
            customGrid.DefaultCellStyle.BackColor = ThemeInput;
            customGrid.DefaultCellStyle.ForeColor = ThemeText;
            customGrid.AlternatingRowsDefaultCellStyle.BackColor = ThemeSurface;
            customGrid.AlternatingRowsDefaultCellStyle.ForeColor = ThemeText;
            customGrid.ColumnHeadersDefaultCellStyle.BackColor = ThemeButton;
            customGrid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeHeaderText;
            customGrid.EnableHeadersVisualStyles = false;
            customGrid.AllowUserToAddRows = false;
            customGrid.AllowUserToDeleteRows = false;
            customGrid.RowHeadersVisible = false;
            customGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            customGrid.MultiSelect = false;
            customGrid.DefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
            customGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            customGrid.AlternatingRowsDefaultCellStyle.SelectionBackColor = ThemeSelectionBack;
            customGrid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;
            // EditOnEnter opens the editor as soon as a cell becomes current. A single click on
            // the Track Folder combo therefore shows its drop-down list.
            customGrid.EditMode = DataGridViewEditMode.EditOnEnter;
            // Disable DataGridView auto-shrink; column widths are controlled manually.
            customGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            customGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            customGrid.ScrollBars = ScrollBars.Both;
            // Dragging is started by the mouse handlers. DragOver accepts only data carrying a
            // TrackEntry, showing the Move effect, and refuses everything else.
            customGrid.AllowDrop = true;
            customGrid.MouseDown += CustomGridMouseDown;
            customGrid.MouseMove += CustomGridMouseMove;
            customGrid.DragOver += (s, e) =>
            {
                e.Effect = e.Data.GetDataPresent(typeof(TrackEntry)) ? DragDropEffects.Move : DragDropEffects.None;
            };
            customGrid.DragDrop += CustomGridDragDrop;

            AddColumn(customGrid, "#", "Order", 35, true);
            AddColumn(customGrid, "Event Name", "EventName", 180, false);
            // The Track Folder column is a combo box bound to TrackFolder. The drop-down button
            // shows on every row, not just the current cell.
            DataGridViewComboBoxColumn trackFolderColumn = new DataGridViewComboBoxColumn();
            trackFolderColumn.Name = "CustomTrackFolder";
            trackFolderColumn.HeaderText = "Track Folder";
            trackFolderColumn.DataPropertyName = "TrackFolder";
            trackFolderColumn.FlatStyle = FlatStyle.Flat;
            trackFolderColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
            trackFolderColumn.DisplayStyleForCurrentCellOnly = false;
            trackFolderColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            trackFolderColumn.Width = 160;
            trackFolderColumn.MinimumWidth = 130;
            trackFolderColumn.DefaultCellStyle.Padding = new Padding(4, 0, 6, 0);
            customGrid.Columns.Add(trackFolderColumn);
            AddColumn(customGrid, "Track Name", "TrackName", 150, true);
            AddColumn(customGrid, "Location", "Location", 110, true);
            // The Tag column has no DataPropertyName, so binding never fills it. It cannot be
            // sorted and is read only.
            DataGridViewTextBoxColumn tagsColumn = new DataGridViewTextBoxColumn();
            tagsColumn.Name = "CustomTags";
            tagsColumn.HeaderText = "Tag";
            tagsColumn.ReadOnly = true;
            tagsColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            tagsColumn.Width = 86;
            tagsColumn.MinimumWidth = 76;
            tagsColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            tagsColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            tagsColumn.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            customGrid.Columns.Add(tagsColumn);
            AddColumn(customGrid, "Type", "TrackTypeDisplay", 112, true);
            AddColumn(customGrid, "Surface", "SurfaceDisplay", 125, true);
            AddColumn(customGrid, "Length", "TrackLengthDisplay", 82, true);
            AddColumn(customGrid, "Why Chosen", "GenerationReason", 230, true);
            AddColumn(customGrid, "Laps", "Laps", 55, false);
            AddColumn(customGrid, "Date", "RaceDate", 80, false).DefaultCellStyle.Format = "MM/dd/yyyy";

            // A combo box cell normally commits its value only when the user leaves the cell.
            // Committing as soon as the Track Folder cell becomes dirty makes CellValueChanged
            // fire the moment a folder is picked. Other columns keep the normal commit on leave.
            customGrid.CurrentCellDirtyStateChanged += (sender, args) =>
            {
                if (customGrid.IsCurrentCellDirty && customGrid.CurrentCell != null &&
                    customGrid.CurrentCell.OwningColumn != null &&
                    string.Equals(customGrid.CurrentCell.OwningColumn.Name, "CustomTrackFolder", StringComparison.Ordinal))
                {
                    customGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            customGrid.CellClick += CustomGridCellClick;
            customGrid.CellValueChanged += CustomGridCellValueChanged;
            customGrid.CellPainting += CustomGrid_CellPainting;
            customGrid.RowPostPaint += SeasonGrid_RowPostPaint;
            // Repaints on every selection change so the row outline follows the selected row.
            customGrid.SelectionChanged += (sender, args) => customGrid.Invalidate();
            customGrid.EditingControlShowing += TrackComboEditingControlShowing;
            customGrid.DataError += (sender, e) => { e.ThrowException = false; };
            customHScroll.Scroll += (sender, args) => ScrollCustomGridHorizontally();
            customGrid.SizeChanged += (sender, args) => UpdateCustomScrollBars();
            customGrid.ColumnWidthChanged += (sender, args) => UpdateCustomScrollBars();
            customGrid.ColumnStateChanged += (sender, args) => UpdateCustomScrollBars();
            // After each rebind, columns are fitted first, then rows are colored, and then the
            // scroll bar range is updated. Updating the scroll bar last lets it see the fitted
            // column widths.
            customGrid.DataBindingComplete += (sender, args) =>
            {
                AutoFitCustomGridColumns();
                ColorCustomRows();
                UpdateCustomScrollBars();
            };
        }

        /// <summary>
        /// Builds a 22×18 colored badge with a centered white bold letter. The panel's
        /// "TrackTypeSwatch" Tag stops ApplyDarkTheme from recoloring the panel. The inner label
        /// has no such Tag, so a later theme pass still sets its text color.
        /// </summary>
        private Panel MakeCompactTagBadge(string letter, Color color, string tooltip, string venue = null)
        {
            Panel badge = new Panel
            {
                Name = "TrackTagBadge",
                Tag = "TrackTypeSwatch",
                BackColor = color,
                Size = new Size(22, 18),
                Margin = new Padding(5, 0, 2, 0),
                Cursor = string.IsNullOrWhiteSpace(venue) ? Cursors.Default : Cursors.Hand
            };
            Label label = new Label
            {
                Text = letter,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Margin = new Padding(0),
                Cursor = badge.Cursor
            };
            badge.Controls.Add(label);
            // The label fills the whole panel and receives the mouse events, so the tooltip and
            // the click handler are attached to both controls.
            mainToolTip.SetToolTip(badge, tooltip);
            mainToolTip.SetToolTip(label, tooltip);
            // Only a non-blank venue makes the badge clickable and gives it the hand cursor.
            // Otherwise the badge shows a tooltip only.
            if (!string.IsNullOrWhiteSpace(venue))
            {
                badge.Click += (sender, args) => OpenTrackVenue(venue);
                label.Click += (sender, args) => OpenTrackVenue(venue);
            }
            return badge;
        }

        /// <summary>
        /// Returns up to three tags for a library row, always in the order P (Papyrus stock), F
        /// (fantasy), D (dirt surface). A null row gives an empty list rather than null. The
        /// surface must equal "Dirt", ignoring case.
        /// </summary>
        private List<KeyValuePair<string, Color>> GetTrackManagerTags(TrackLibraryRow row)
        {
            List<KeyValuePair<string, Color>> tags = new List<KeyValuePair<string, Color>>();
            if (row == null)
            {
                return tags;
            }

            if (row.IsPapyrusStock)
            {
                tags.Add(new KeyValuePair<string, Color>("P", PapyrusBadgeColor));
            }

            if (row.IsFantasy)
            {
                tags.Add(new KeyValuePair<string, Color>("F", FantasyBadgeColor));
            }

            if (string.Equals(row.Surface, "Dirt", StringComparison.OrdinalIgnoreCase))
            {
                tags.Add(new KeyValuePair<string, Color>("D", SurfaceLegendColor("Dirt")));
            }

            return tags;
        }

        /// <summary>
        /// Decides a track's fantasy status for the season. A stored entry in fantasyOverrides,
        /// looked up by TrackTypeOverrideKey of the folder, wins even when it is false. A track
        /// without that entry, or with a blank folder, falls back to track.IsFantasy. A null track
        /// gives false.
        /// </summary>
        private bool IsSeasonFantasyTrack(TrackEntry track)
        {
            if (track == null)
            {
                return false;
            }

            bool assigned;
            if (!string.IsNullOrWhiteSpace(track.TrackFolder) && fantasyOverrides.TryGetValue(TrackTypeOverrideKey(track.TrackFolder), out assigned))
            {
                return assigned;
            }

            return track.IsFantasy;
        }

        /// <summary>
        /// Works like GetTrackManagerTags, with the same P, F, D order, but for a season entry. The
        /// fantasy and dirt tests use the override-aware IsSeasonFantasyTrack and
        /// GetEffectiveTrackSurface, so the season badges can differ from the library flags.
        /// </summary>
        private List<KeyValuePair<string, Color>> GetSeasonTrackTags(TrackEntry track)
        {
            List<KeyValuePair<string, Color>> tags = new List<KeyValuePair<string, Color>>();
            if (track == null)
            {
                return tags;
            }

            if (track.IsPapyrusStock)
            {
                tags.Add(new KeyValuePair<string, Color>("P", PapyrusBadgeColor));
            }

            if (IsSeasonFantasyTrack(track))
            {
                tags.Add(new KeyValuePair<string, Color>("F", FantasyBadgeColor));
            }

            if (string.Equals(GetEffectiveTrackSurface(track), "Dirt", StringComparison.OrdinalIgnoreCase))
            {
                tags.Add(new KeyValuePair<string, Color>("D", SurfaceLegendColor("Dirt")));
            }

            return tags;
        }
    }
}
