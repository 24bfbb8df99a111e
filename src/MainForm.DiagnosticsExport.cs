/*
 * Builds the diagnostic reports NRSG exports and the dialog that triggers them, and handles
 * click-away behaviour and filter controls for the Season Generator and Track Manager. Each
 * single-report export asks for a file path, runs a writer, reveals the file and shows a message
 * box. The full package writes all writers' output into a temporary folder, zips it into the logs
 * directory and then deletes the folder. The click-away helpers first commit or cancel pending
 * grid edits, then close open drop-downs and release mouse capture, then clear grid selection. The
 * Fantasy and Type filters keep their state in the `trackManagerFantasyOnly` check box and the
 * `selectedManagerTrackTypes` collection, and refresh the venue browser from there.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SysPath = System.IO.Path;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Exports the venue report and reports the count the writer returns as the number of track
        /// versions. It sets the status label before revealing the file. If revealing then throws,
        /// the file is already written and the status shows success, but the user still sees the
        /// error box. Any exception from path creation, writing or revealing ends in the error
        /// message box instead of propagating.
        /// </summary>
        private void ExportVenueDiagnostics(IWin32Window owner)
        {
            try
            {
                string path = CreateDiagnosticFilePath("venue_diagnostics", ".tsv");
                int count = WriteVenueDiagnosticsReport(path);
                statusLabel.Text = "Venue diagnostics exported: " + count + " track versions.";
                RevealDiagnosticFile(path);
                MessageBox.Show(owner,
                    "Venue Resolution diagnostics exported successfully." + Environment.NewLine + Environment.NewLine +
                    count.ToString(CultureInfo.InvariantCulture) + " track versions were written." + Environment.NewLine + Environment.NewLine +
                    "The report is read-only and excludes track assets, Notes, and absolute user paths.",
                    "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "NRSG could not export Venue Resolution diagnostics." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportTrackManagerDiagnostics(IWin32Window owner)
        {
            try
            {
                // Unlike the venue export, this one leaves the status label unchanged and only
                // reports the count in the message box.
                string path = CreateDiagnosticFilePath("track_manager_diagnostics", ".tsv");
                int count = WriteTrackManagerDiagnosticsReport(path);
                RevealDiagnosticFile(path);
                MessageBox.Show(owner,
                    "Track Manager diagnostics exported successfully." + Environment.NewLine + Environment.NewLine +
                    count.ToString(CultureInfo.InvariantCulture) + " track versions were written.",
                    "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "NRSG could not export Track Manager diagnostics." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportSeasonGeneratorDiagnostics(IWin32Window owner)
        {
            try
            {
                string path = CreateDiagnosticFilePath("season_generator_diagnostics", ".tsv");
                // The writer's result, if it has one, is ignored, so the message shows no row
                // count.
                WriteSeasonGeneratorDiagnosticsReport(path);
                RevealDiagnosticFile(path);
                MessageBox.Show(owner, "Season Generator diagnostics exported successfully.", "NRSG Diagnostics",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "NRSG could not export Season Generator diagnostics." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportPerformanceDiagnostics(IWin32Window owner)
        {
            try
            {
                // This report uses a .log extension instead of .tsv, and the same extension is
                // used inside the full package.
                string path = CreateDiagnosticFilePath("performance_diagnostics", ".log");
                WritePerformanceDiagnosticsReport(path);
                RevealDiagnosticFile(path);
                MessageBox.Show(owner, "Performance diagnostics exported successfully.", "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "NRSG could not export Performance diagnostics." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportAppSystemDiagnostics(IWin32Window owner)
        {
            try
            {
                string path = CreateDiagnosticFilePath("app_system_diagnostics", ".tsv");
                WriteAppSystemDiagnosticsReport(path);
                RevealDiagnosticFile(path);
                MessageBox.Show(owner, "App and System diagnostics exported successfully.", "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "NRSG could not export App and System diagnostics." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds one ZIP holding every report plus a manifest and the UI breadcrumbs. `tempFolder`
        /// starts as null so that the cleanup in `finally` skips deletion when a failure happens
        /// before the folder exists. The folder is removed whether the export succeeds or fails.
        /// </summary>
        private void ExportFullDiagnosticPackage(IWin32Window owner)
        {
            string tempFolder = null;
            try
            {
                Directory.CreateDirectory(PortableDataStore.LogsDirectory);
                // The timestamp is taken before any report is written, so the ZIP name reflects
                // when the export started rather than when it finished.
                string stamp = DiagnosticTimestamp();
                // A GUID in "N" format (32 hex digits, no hyphens) makes the working folder name
                // unique, so concurrent or leftover runs never share a folder.
                tempFolder = SysPath.Combine(PortableDataStore.LogsDirectory, "_nrsg_diagnostics_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempFolder);
                WriteDiagnosticManifest(tempFolder);
                WriteAppSystemDiagnosticsReport(SysPath.Combine(tempFolder, "app_system.tsv"));
                WriteTrackManagerDiagnosticsReport(SysPath.Combine(tempFolder, "track_manager.tsv"));
                WriteVenueDiagnosticsReport(SysPath.Combine(tempFolder, "venue_resolution.tsv"));
                WriteSeasonGeneratorDiagnosticsReport(SysPath.Combine(tempFolder, "season_generator.tsv"));
                WritePerformanceDiagnosticsReport(SysPath.Combine(tempFolder, "performance.log"));
                WriteUiBreadcrumbDiagnosticsReport(SysPath.Combine(tempFolder, "ui_breadcrumbs.log"));

                // The ZIP goes into the logs directory, not into the temporary folder, because
                // zipping a folder into itself would try to include the archive being written.
                string zipPath = SysPath.Combine(PortableDataStore.LogsDirectory, "NRSG_Diagnostics_" + stamp + ".zip");
                // `ZipFile.CreateFromDirectory` throws if the destination exists, so an earlier
                // package with the same stamp is deleted and replaced.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                // Passing false for includeBaseDirectory puts the report files at the root of the
                // archive instead of under the random folder name.
                ZipFile.CreateFromDirectory(tempFolder, zipPath, CompressionLevel.Optimal, false);
                RevealDiagnosticFile(zipPath);
                statusLabel.Text = "Full diagnostic package exported.";
                MessageBox.Show(owner,
                    "Full diagnostic package exported successfully." + Environment.NewLine + Environment.NewLine +
                    "The ZIP contains technical reports only. It does not include track assets, personal Notes, or unredacted absolute user paths." + Environment.NewLine + Environment.NewLine +
                    "The package also includes persistent Track Manager UI breadcrumbs so a forced quit can still be investigated after restart." + Environment.NewLine + Environment.NewLine +
                    "For support, send this ZIP to support@mail.example.",
                    "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "NRSG could not create the full diagnostic package." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "NRSG Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleanup errors are swallowed so that a locked temp file cannot replace the
                // success or error message already shown.
                try
                {
                    if (!string.IsNullOrWhiteSpace(tempFolder) && Directory.Exists(tempFolder))
                        Directory.Delete(tempFolder, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the modal diagnostics window in code and disposes it with `using` when it closes.
        /// Every export button passes the dialog as owner, so result message boxes are parented to
        /// this dialog and not the main form. Coordinates are authored for 96 DPI and scaled
        /// through `AutoScaleMode.Dpi`.
        /// </summary>
        private void ShowDiagnosticsDialog(IWin32Window owner)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "NRSG Diagnostics";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.AutoScaleDimensions = new SizeF(96F, 96F);
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.ClientSize = new Size(690, 590);
                dialog.BackColor = ThemeBackground;
                dialog.ForeColor = ThemeText;
                dialog.Font = Font;
                dialog.Icon = LoadAppIcon();

                Panel accent = new Panel { Dock = DockStyle.Top, Height = 5, BackColor = ThemeBrandRed };
                dialog.Controls.Add(accent);
                Label title = new Label
                {
                    Text = "DIAGNOSTICS",
                    AutoSize = true,
                    Location = new Point(24, 22),
                    Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold),
                    ForeColor = ThemeHeaderText
                };
                dialog.Controls.Add(title);
                Label intro = new Label
                {
                    AutoSize = false,
                    Location = new Point(25, 57),
                    Size = new Size(640, 54),
                    ForeColor = ThemeMutedText,
                    Text = "Export read-only troubleshooting reports when NRSG behaves unexpectedly. Reports exclude track assets and personal Notes, and user-specific paths are redacted by default."
                };
                dialog.Controls.Add(intro);

                GroupBox managerGroup = new GroupBox { Text = "Track Manager", Location = new Point(24, 120), Size = new Size(642, 105), ForeColor = ThemeText };
                dialog.Controls.Add(managerGroup);
                Button trackManagerButton = new Button { Text = "Export Track Manager Report", Location = new Point(16, 31), Size = new Size(286, 36) };
                Button venueButton = new Button { Text = "Export Venue Resolution Report", Location = new Point(320, 31), Size = new Size(286, 36) };
                managerGroup.Controls.Add(trackManagerButton);
                managerGroup.Controls.Add(venueButton);

                // The group height comes from `TrackVenueCardCollapsedHeight` instead of a
                // literal. The App group below starts at a fixed Y of 331, which leaves 95 pixels
                // from Y 236 before the groups meet.
                GroupBox generatorGroup = new GroupBox { Text = "Season Generator", Location = new Point(24, 236), Size = new Size(642, TrackVenueCardCollapsedHeight), ForeColor = ThemeText };
                dialog.Controls.Add(generatorGroup);
                Button generatorButton = new Button { Text = "Export Season Generator Report", Location = new Point(16, 29), Size = new Size(590, 36) };
                generatorGroup.Controls.Add(generatorButton);

                GroupBox appGroup = new GroupBox { Text = "App / Performance", Location = new Point(24, 331), Size = new Size(642, 105), ForeColor = ThemeText };
                dialog.Controls.Add(appGroup);
                Button performanceButton = new Button { Text = "Export Performance Report", Location = new Point(16, 31), Size = new Size(286, 36) };
                // In WinForms button text a single ampersand marks a mnemonic, so "&&" is needed
                // to show one literal ampersand.
                Button appSystemButton = new Button { Text = "Export App && System Report", Location = new Point(320, 31), Size = new Size(286, 36) };
                appGroup.Controls.Add(performanceButton);
                appGroup.Controls.Add(appSystemButton);

                Button fullButton = new Button { Text = "Export Full Diagnostic Package", Location = new Point(24, 454), Size = new Size(398, 40), Font = new Font(Font, FontStyle.Bold) };
                Button openFolderButton = new Button { Text = "Open Diagnostics Folder", Location = new Point(434, 454), Size = new Size(232, 40) };
                Label support = new Label { Text = "Need help? Send your Full Diagnostic Package to support@mail.example", AutoSize = false, Location = new Point(25, 505), Size = new Size(525, 36), ForeColor = ThemeMutedText, TextAlign = ContentAlignment.MiddleLeft };
                // `DialogResult.Cancel` together with `CancelButton` lets both the Close button
                // and the Escape key end `ShowDialog`.
                Button closeButton = new Button { Text = "Close", Location = new Point(570, 546), Size = new Size(96, 30), DialogResult = DialogResult.Cancel };
                dialog.Controls.Add(fullButton);
                dialog.Controls.Add(openFolderButton);
                dialog.Controls.Add(support);
                dialog.Controls.Add(closeButton);
                dialog.CancelButton = closeButton;

                trackManagerButton.Click += (s, e) => ExportTrackManagerDiagnostics(dialog);
                venueButton.Click += (s, e) => ExportVenueDiagnostics(dialog);
                generatorButton.Click += (s, e) => ExportSeasonGeneratorDiagnostics(dialog);
                performanceButton.Click += (s, e) => ExportPerformanceDiagnostics(dialog);
                appSystemButton.Click += (s, e) => ExportAppSystemDiagnostics(dialog);
                fullButton.Click += (s, e) => ExportFullDiagnosticPackage(dialog);
                openFolderButton.Click += (s, e) => RevealDiagnosticFolder(PortableDataStore.LogsDirectory);

                // Theming runs only after every control has been added, so all of them are already
                // in the tree when it runs.
                ApplyDarkTheme(dialog);
                dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// The steps run in a set order: pending edits are committed or cancelled first, then
        /// drop-downs close, and only then is `CurrentCell` cleared. This way removing the current
        /// cell never happens while an editor or popup is still active. Focus is dropped last, and
        /// any exception from that is ignored.
        /// </summary>
        private void ClearSeasonGeneratorSelection()
        {
            FinishSeasonGeneratorTransientEditState();
            CloseSeasonGeneratorDropDowns();
            if (customGrid != null && !customGrid.IsDisposed)
            {
                customGrid.ClearSelection();
                customGrid.CurrentCell = null;
                customGrid.Invalidate();
            }
            try { ActiveControl = null; } catch { }
        }

        /// <summary>
        /// Ends any in-progress edit in `customGrid`. An open editing combo is collapsed and its
        /// capture released. The cell is committed with `EndEdit`, and if the commit is rejected,
        /// `CancelEdit` is called so the grid still leaves edit mode. `EndCurrentEdit` on the
        /// `customTracks` binding then pushes the pending row change to the data source. An
        /// `InvalidOperationException` from any step falls back to cancelling the edit, and errors
        /// from that fallback are ignored too.
        /// </summary>
        private void FinishSeasonGeneratorTransientEditState()
        {
            try
            {
                ComboBox editingCombo = customGrid == null ? null : customGrid.EditingControl as ComboBox;
                if (editingCombo != null)
                {
                    editingCombo.DroppedDown = false;
                    editingCombo.Capture = false;
                }

                if (customGrid != null && customGrid.IsCurrentCellInEditMode)
                {
                    bool committed = customGrid.EndEdit(DataGridViewDataErrorContexts.Commit);
                    if (!committed)
                        customGrid.CancelEdit();
                }

                CurrencyManager manager = BindingContext[customTracks] as CurrencyManager;
                if (manager != null)
                    manager.EndCurrentEdit();
            }
            catch (InvalidOperationException)
            {
                try { customGrid.CancelEdit(); } catch { }
            }
        }


        /// <summary>
        /// Closes both Season Generator menus, the editing combo's list and the grid's context
        /// menu, then releases mouse capture on the grid and the form. Every failure is swallowed
        /// because this runs as best-effort cleanup on click-away.
        /// </summary>
        private void CloseSeasonGeneratorDropDowns()
        {
            try
            {
                if (seasonGeneratorSeasonMenu != null && seasonGeneratorSeasonMenu.Visible)
                    seasonGeneratorSeasonMenu.Close(ToolStripDropDownCloseReason.AppClicked);
                if (seasonGeneratorOrganizeMenu != null && seasonGeneratorOrganizeMenu.Visible)
                    seasonGeneratorOrganizeMenu.Close(ToolStripDropDownCloseReason.AppClicked);

                ComboBox editingCombo = customGrid == null ? null : customGrid.EditingControl as ComboBox;
                if (editingCombo != null)
                {
                    editingCombo.DroppedDown = false;
                    editingCombo.Capture = false;
                }

                ContextMenuStrip menu = customGrid == null ? null : customGrid.ContextMenuStrip;
                if (menu != null && menu.Visible)
                    menu.Close(ToolStripDropDownCloseReason.AppClicked);
                if (customGrid != null)
                    customGrid.Capture = false;
                Capture = false;
            }
            catch { }
        }

        /// <summary>
        /// Walks the control tree depth-first and attaches a `MouseDown` handler that clears the
        /// Season Generator selection. `customGrid` and interactive controls are excluded so clicks
        /// on them keep their own behaviour. Children are visited before the type check, so the
        /// children of an excluded control are still wired. Each call adds new handlers, so calling
        /// it twice on the same tree clears twice per click.
        /// </summary>
        private void WireSeasonGeneratorInactiveClickAway(Control root)
        {
            if (root == null)
                return;
            // The child list is copied with `ToList` before recursing so the loop does not
            // enumerate the live `Controls` collection directly.
            foreach (Control child in root.Controls.Cast<Control>().ToList())
                WireSeasonGeneratorInactiveClickAway(child);
            if (root == customGrid ||
                root is Button ||
                root is TextBoxBase ||
                root is ComboBox ||
                root is NumericUpDown ||
                root is DateTimePicker ||
                root is ScrollBar ||
                root is LinkLabel)
                return;
            root.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                ClearSeasonGeneratorSelection();
            };
        }

        /// <summary>
        /// Same order as the Season Generator version: a breadcrumb is logged, edits are finished
        /// and drop-downs closed before any selection is cleared.
        /// `trackManagerGridSelectionSyncRunning` is raised around the clears and lowered in
        /// `finally` even if a clear throws. Stats are updated only after the flag is lowered.
        /// </summary>
        private void ClearTrackManagerSelection()
        {
            LogTrackManagerBreadcrumb("click-away", "Clearing Track Manager selection");
            FinishTrackManagerTransientEditState();
            CloseTrackManagerDropDowns();
            trackManagerGridSelectionSyncRunning = true;
            try
            {
                foreach (TrackManagerVenueDetailState state in trackManagerVenueDetails.Values)
                {
                    if (state == null || state.Grid == null || state.Grid.IsDisposed)
                        continue;
                    state.Grid.ClearSelection();
                    state.Grid.CurrentCell = null;
                    state.Grid.Invalidate();
                }
                // `trackVersionGrid` is skipped when it is registered as a venue detail grid,
                // because the loop above has already cleared it.
                if (trackVersionGrid != null && !trackVersionGrid.IsDisposed && !trackManagerVenueDetailsByGrid.ContainsKey(trackVersionGrid))
                {
                    trackVersionGrid.ClearSelection();
                    trackVersionGrid.CurrentCell = null;
                    trackVersionGrid.Invalidate();
                }
                if (trackVenueListGrid != null && !trackVenueListGrid.IsDisposed)
                {
                    trackVenueListGrid.ClearSelection();
                    trackVenueListGrid.CurrentCell = null;
                    trackVenueListGrid.Invalidate();
                }
            }
            finally
            {
                trackManagerGridSelectionSyncRunning = false;
            }
            ResetTrackManagerTextClickState();
            UpdateTrackManagerStatsInPlace();
        }

        /// <summary>
        /// Closes every Track Manager popup: the type drop-down, the cell modifier menu, the
        /// version grid's editing combo and context menu, and the list of any of the four filter
        /// combos. It then releases capture on the grid and the form. Disposed filters are skipped
        /// and all exceptions are swallowed.
        /// </summary>
        private void CloseTrackManagerDropDowns()
        {
            try
            {
                if (trackTypeDropDown != null && trackTypeDropDown.Visible)
                    trackTypeDropDown.Close(ToolStripDropDownCloseReason.AppClicked);
                CloseTrackManagerCellModifierMenu(ToolStripDropDownCloseReason.AppClicked);
                ComboBox editingCombo = trackVersionGrid == null ? null : trackVersionGrid.EditingControl as ComboBox;
                if (editingCombo != null)
                {
                    editingCombo.DroppedDown = false;
                    editingCombo.Capture = false;
                }
                ComboBox[] filters = new ComboBox[] { trackManagerChassisFilter, trackManagerCreatorFilter, trackManagerSeasonFilter, trackManagerRatingFilter };
                foreach (ComboBox filter in filters)
                {
                    if (filter != null && !filter.IsDisposed && filter.DroppedDown)
                        filter.DroppedDown = false;
                }
                ContextMenuStrip menu = trackVersionGrid == null ? null : trackVersionGrid.ContextMenuStrip;
                if (menu != null && menu.Visible)
                    menu.Close(ToolStripDropDownCloseReason.AppClicked);
                if (trackVersionGrid != null)
                    trackVersionGrid.Capture = false;
                Capture = false;
            }
            catch { }
        }


        /// <summary>
        /// The visible Fantasy button never holds state itself. Each click flips the hidden check
        /// box, and its `CheckedChanged` handler redraws the button and the legend. The venue
        /// browser refreshes only when `trackManagerUpdatingFilters` is false, so a bulk filter
        /// reset can change the box without a refresh per change. Calling this twice would attach a
        /// second set of handlers.
        /// </summary>
        private void BuildFantasyFilterControl(Control parent, int x, int y, int width)
        {
            // Kept hidden as the stable checked-state backing field. The visible
            // Fantasy tag toggles this on and off.
            trackManagerFantasyOnly.Visible = false;
            trackManagerFantasyOnly.CheckedChanged += delegate(object sender, EventArgs e)
            {
                UpdateFantasyFilterAppearance();
                UpdateTrackTypeLegendButtonAppearance();
                if (!trackManagerUpdatingFilters) RefreshVenueBrowser();
            };

            trackManagerFantasyFilter.Text = "Fantasy";
            // The one-pixel downward offset and 26-pixel height line the button up with the
            // neighbouring filter controls.
            trackManagerFantasyFilter.Location = new Point(x, y + 1);
            trackManagerFantasyFilter.Size = new Size(width, 26);
            trackManagerFantasyFilter.BackColor = ThemeButton;
            trackManagerFantasyFilter.ForeColor = ThemeText;
            trackManagerFantasyFilter.FlatStyle = FlatStyle.Flat;
            trackManagerFantasyFilter.UseVisualStyleBackColor = false;
            trackManagerFantasyFilter.FlatAppearance.BorderColor = ThemeBorder;
            trackManagerFantasyFilter.Cursor = Cursors.Hand;
            trackManagerFantasyFilter.Click += delegate
            {
                trackManagerFantasyOnly.Checked = !trackManagerFantasyOnly.Checked;
            };
            parent.Controls.Add(trackManagerFantasyFilter);
            UpdateFantasyFilterAppearance();
        }

        /// <summary>
        /// Text and fill are reset on every call, so only the border colour and bold weight signal
        /// the active state.
        /// </summary>
        private void UpdateFantasyFilterAppearance()
        {
            bool active = trackManagerFantasyOnly.Checked;
            trackManagerFantasyFilter.Text = "Fantasy";
            trackManagerFantasyFilter.BackColor = ThemeButton;
            trackManagerFantasyFilter.ForeColor = ThemeText;
            // Active state only changes the thin border/weight; the fill and text
            // stay exactly aligned with Clear and any other toolbar buttons.
            trackManagerFantasyFilter.FlatAppearance.BorderColor = active ? FantasyBadgeColor : ThemeBorder;
            trackManagerFantasyFilter.Font = new Font(Font, active ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// Places the label at y and the combo 21 pixels below it, matching
        /// `AddCompactTrackFilter`. The combo's `PopupRequested` event is routed to
        /// `ShowTrackTypeMultiSelect`, so the checklist popup appears instead of an ordinary list.
        /// </summary>
        private void AddTrackTypeMultiFilter(Control parent, int x, int y, int width)
        {
            Label lbl = new Label { Text = "Type", AutoSize = true, Location = new Point(x, y) };
            parent.Controls.Add(lbl);
            trackManagerTypeFilter.Location = new Point(x, y + 21);
            trackManagerTypeFilter.Width = width;
            trackManagerTypeFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            trackManagerTypeFilter.FlatStyle = FlatStyle.Flat;
            trackManagerTypeFilter.BackColor = ThemeInput;
            trackManagerTypeFilter.ForeColor = ThemeText;
            trackManagerTypeFilter.SetDisplayText("All Types");
            trackManagerTypeFilter.PopupRequested += delegate { ShowTrackTypeMultiSelect(trackManagerTypeFilter); };
            parent.Controls.Add(trackManagerTypeFilter);
        }

        /// <summary>
        /// Positions a labelled filter combo and makes any selection change refresh the venue
        /// browser. While `trackManagerUpdatingFilters` is set, the refresh is skipped, so code can
        /// repopulate or reset combos without repeated refreshes.
        /// </summary>
        private void AddCompactTrackFilter(Control parent, string labelText, ComboBox combo, int x, int y, int width)
        {
            Label lbl = new Label { Text = labelText, AutoSize = true, Location = new Point(x, y) };
            parent.Controls.Add(lbl);
            combo.Location = new Point(x, y + 21);
            combo.Width = width;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                if (trackManagerUpdatingFilters) return;
                RefreshVenueBrowser();
            };
            parent.Controls.Add(combo);
        }

        /// <summary>
        /// Toggles a checklist popup under the Type filter. A second request while the popup is
        /// open only closes it. Each open builds a new `ListBox` and `ToolStripDropDown`. Checked
        /// state lives in `selectedManagerTrackTypes`, not in the list's selection, which serves
        /// only as a keyboard cursor.
        /// </summary>
        private void ShowTrackTypeMultiSelect(Control owner)
        {
            if (trackTypeDropDown != null && trackTypeDropDown.Visible)
            {
                trackTypeDropDown.Close(ToolStripDropDownCloseReason.CloseCalled);
                return;
            }

            // The height is one 22-pixel row per entry in `ManagerTrackTypes`, and
            // `IntegralHeight` is off, so every type is visible without scrolling. For example, 6
            // types give a 132-pixel list.
            trackTypeCheckedList = new ListBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = ThemeInput,
                ForeColor = ThemeText,
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 22,
                SelectionMode = SelectionMode.One,
                Size = new Size(owner.Width, ManagerTrackTypes.Length * 22)
            };
            // Each row gets a 14-pixel box 7 pixels from the left. The check mark is two white
            // strokes, from (3,7) to (6,11) and from (6,11) to (12,3), relative to the box. The
            // label starts 8 pixels right of the box.
            trackTypeCheckedList.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                if (e.Index < 0) return;
                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                using (Brush backBrush = new SolidBrush(selected ? ThemeSelectionBack : ThemeInput)) e.Graphics.FillRectangle(backBrush, e.Bounds);
                string item = trackTypeCheckedList.Items[e.Index].ToString();
                bool isChecked = selectedManagerTrackTypes.Contains(item);
                Rectangle boxRect = new Rectangle(e.Bounds.Left + 7, e.Bounds.Top + 4, 14, 14);
                using (Brush checkBrush = new SolidBrush(isChecked ? ThemeAccent : ThemeSurface)) e.Graphics.FillRectangle(checkBrush, boxRect);
                using (Pen pen = new Pen(ThemeBorder)) e.Graphics.DrawRectangle(pen, boxRect);
                if (isChecked)
                {
                    using (Pen checkPen = new Pen(Color.White, 2F))
                    {
                        e.Graphics.DrawLine(checkPen, boxRect.Left + 3, boxRect.Top + 7, boxRect.Left + 6, boxRect.Bottom - 3);
                        e.Graphics.DrawLine(checkPen, boxRect.Left + 6, boxRect.Bottom - 3, boxRect.Right - 2, boxRect.Top + 3);
                    }
                }
                TextRenderer.DrawText(e.Graphics, item, trackTypeCheckedList.Font, new Rectangle(boxRect.Right + 8, e.Bounds.Top, e.Bounds.Width - boxRect.Right - 10, e.Bounds.Height), selected ? Color.White : ThemeText, TextFormatFlags.VerticalCenter);
                if (selected) DrawNrsgSelectionOutline(e.Graphics, e.Bounds);
            };
            foreach (string trackType in ManagerTrackTypes)
                trackTypeCheckedList.Items.Add(trackType);
            // Adds the type if absent and removes it if present, then updates the combo text and
            // repaints only that row. `Stop` followed by `Start` restarts the filter timer's
            // interval, so rapid toggles keep pushing its next tick back.
            Action<int> toggleTrackType = delegate(int index)
            {
                if (index < 0 || index >= trackTypeCheckedList.Items.Count) return;
                string item = trackTypeCheckedList.Items[index].ToString();
                if (selectedManagerTrackTypes.Contains(item)) selectedManagerTrackTypes.Remove(item);
                else selectedManagerTrackTypes.Add(item);
                UpdateTrackTypeFilterText();
                trackTypeCheckedList.Invalidate(trackTypeCheckedList.GetItemRectangle(index));
                trackManagerTypeFilterTimer.Stop();
                trackManagerTypeFilterTimer.Start();
            };
            // Only the left button toggles, and clicks below the last row return -1 from
            // `IndexFromPoint` and do nothing.
            trackTypeCheckedList.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                int index = trackTypeCheckedList.IndexFromPoint(e.Location);
                if (index < 0) return;
                trackTypeCheckedList.SelectedIndex = index;
                toggleTrackType(index);
            };
            trackTypeCheckedList.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Space toggles the highlighted row. The key is marked handled and suppressed so
                // the list does not process it further.
                if (e.KeyCode != Keys.Space || trackTypeCheckedList.SelectedIndex < 0) return;
                toggleTrackType(trackTypeCheckedList.SelectedIndex);
                e.Handled = true;
                e.SuppressKeyPress = true;
            };
            ToolStripControlHost host = new ToolStripControlHost(trackTypeCheckedList)
            {
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoSize = false,
                Size = trackTypeCheckedList.Size
            };
            // The drop-down is two pixels wider and taller than the list to leave room for the
            // one-pixel border drawn on each side.
            trackTypeDropDown = new ToolStripDropDown
            {
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                AutoClose = true,
                BackColor = ThemeInput,
                AutoSize = false,
                Size = new Size(trackTypeCheckedList.Width + 2, trackTypeCheckedList.Height + 2)
            };
            trackTypeDropDown.Items.Add(host);
            ApplyNrsgDropDownStyle(trackTypeDropDown);
            // The field is cleared on close so the next click on the filter builds a fresh popup,
            // and the toggle check above sees it as closed. The closed popup and its list are
            // disposed on the next UI tick.
            trackTypeDropDown.Closed += delegate(object sender, ToolStripDropDownClosedEventArgs e) { trackTypeDropDown = null; BeginInvoke(new Action(((ToolStripDropDown)sender).Dispose)); };
            // Showing at (0, owner.Height) places the popup's top-left corner at the owner's
            // bottom-left, directly under the filter.
            trackTypeDropDown.Show(owner, new Point(0, owner.Height));
            // Deferred to the next message so it runs after the popup is shown. It focuses the
            // list so Space works and sets `SelectedIndex` to -1 so no row starts highlighted. The
            // popup may already have closed by then, which is why visibility is checked again.
            BeginInvoke(new Action(delegate
            {
                if (trackTypeDropDown != null && trackTypeDropDown.Visible && trackTypeCheckedList != null)
                {
                    trackTypeCheckedList.Focus();
                    trackTypeCheckedList.SelectedIndex = -1;
                }
            }));
        }

        /// <summary>
        /// Summarises the selection for the combo text: none gives "All Types", one gives that
        /// type's name, and three gives "3 Types".
        /// </summary>
        private void UpdateTrackTypeFilterText()
        {
            string display;
            if (selectedManagerTrackTypes.Count == 0) display = "All Types";
            else if (selectedManagerTrackTypes.Count == 1) display = selectedManagerTrackTypes.First();
            else display = selectedManagerTrackTypes.Count + " Types";
            trackManagerTypeFilter.SetDisplayText(display);
        }

    }
}
