/*
 * Builds and runs the modal Track Manager preferences dialog, validates the three folder paths it
 * collects, stores them with the chosen management mode, and then decides whether the track index
 * must be dropped and rescanned. ShowTrackManagerPreferences wires the dialog's controls through
 * local closures that share the saved, openTrackManager and change flags; the Save handler sets
 * those flags and the code after ShowDialog reads them. Save runs
 * ValidateTrackManagerPreferencePaths first, then may create the deactivated folder, and only
 * after that writes the fields and calls SavePreferences. After the dialog closes, a changed
 * library or active folder, or a changed deactivated folder when old rows or the new folder hold
 * deactivated content, clears the rows through ResetTrackManagerRowsAfterPreferenceChange and
 * starts ScanTrackManagerFolders. Otherwise the index is kept and only repainted.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Checks the folders in a fixed order and stops at the first failure, so the user sees one
        /// message at a time: normalization, existence of library and active, library/active
        /// overlap, then (only when a deactivated path is needed) non-empty, same volume,
        /// active/deactivated overlap and library/deactivated overlap. Returns true with an empty
        /// error on success. Only library and active must already exist, because Save creates a
        /// missing deactivated folder after this passes.
        /// </summary>
        private bool ValidateTrackManagerPreferencePaths(
            string libraryPath,
            string activePath,
            string deactivatedPath,
            bool needsDeactivatedPath,
            out string error)
        {
            // Set first so the out parameter has a value on every return path, including success.
            error = string.Empty;

            string library;
            string active;
            // Starts empty because it is normalized only when needed; for External mode it stays
            // empty and none of the deactivated checks below run.
            string deactivated = string.Empty;

            // Any exception thrown while normalizing any of the paths becomes a single user-facing
            // message with the exception text appended, rather than escaping into the Save click
            // handler.
            try
            {
                library = NormalizeDirectoryPath(libraryPath);
                active = NormalizeDirectoryPath(activePath);
                if (needsDeactivatedPath)
                    deactivated = NormalizeDirectoryPath(deactivatedPath);
            }
            catch (Exception ex)
            {
                error = "One of the selected folder paths is invalid.\r\n\r\n" + ex.Message;
                return false;
            }

            if (!Directory.Exists(library))
            {
                error = "Choose an existing Track Archive Library folder.";
                return false;
            }

            if (!Directory.Exists(active))
            {
                error = "Choose an existing NR2003 Active Tracks folder.";
                return false;
            }

            // Equal paths, and nesting in either direction, are all rejected. For example, library
            // C:\NR2003\tracks\archive with active C:\NR2003\tracks fails because one path lies
            // inside the other. That is why IsPathInsideRoot is called both ways.
            if (string.Equals(library, active, StringComparison.OrdinalIgnoreCase)
                || IsPathInsideRoot(library, active)
                || IsPathInsideRoot(active, library))
            {
                error = "The Track Archive Library and Active Tracks folders must be separate, non-overlapping locations.";
                return false;
            }

            // External mode needs no deactivated folder, so validation ends here once library and
            // active pass.
            if (!needsDeactivatedPath)
                return true;

            // An empty normalized path is caught here before the volume and overlap checks, which
            // would otherwise compare against an empty string.
            if (deactivated.Length == 0)
            {
                error = "Choose a Deactivated Tracks folder.";
                return false;
            }

            // The volume check runs before the overlap checks, so a deactivated folder on another
            // drive always gets the drive message even if it would also overlap.
            if (!ArePathsOnSameVolume(active, deactivated))
            {
                // GetPathRoot can return null, so a descriptive phrase is used in the message
                // instead.
                string activeRoot = Path.GetPathRoot(active) ?? "the Active Tracks drive";
                error = "The Deactivated Tracks folder must be on the same drive as the Active NR2003 Tracks folder. "
                      + "Choose a Deactivated Tracks location on " + activeRoot + ".";
                return false;
            }

            if (string.Equals(deactivated, active, StringComparison.OrdinalIgnoreCase)
                || IsPathInsideRoot(deactivated, active)
                || IsPathInsideRoot(active, deactivated))
            {
                error = "Active Tracks and Deactivated Tracks must be separate, non-overlapping folders.";
                return false;
            }

            // The deactivated folder must also stay clear of the library, equal or nested either
            // way, just as the library and active folders must.
            if (string.Equals(deactivated, library, StringComparison.OrdinalIgnoreCase)
                || IsPathInsideRoot(deactivated, library)
                || IsPathInsideRoot(library, deactivated))
            {
                error = "The Deactivated Tracks folder must not overlap the Track Archive Library.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drops every piece of Track Manager state built from the old folders: rows, the path
        /// lookup, projection, duplicate-verification and render caches, view states and search
        /// text. It also clears trackManagerLoadedOnce, which forces the next shouldScan test to be
        /// true, and clears the session inventory-verified flag so verification runs again for the
        /// new folders.
        /// </summary>
        private void ResetTrackManagerRowsAfterPreferenceChange()
        {
            trackManagerAllRows.Clear();
            trackManagerRowsByPath.Clear();
            InvalidateTrackManagerProjectionCaches();
            InvalidateTrackManagerExactDuplicateVerification();
            trackManagerInventoryVerifiedThisSession = false;
            InvalidateTrackManagerRenderCaches();
            trackManagerLoadedOnce = false;
            trackManagerBrowserRendered = false;
            ResetTrackManagerViewStates();
            trackManagerSearchTextCache.Clear();
        }

        /// <summary>
        /// Returns false when the dialog is already open or the user closes it without saving.
        /// Returns true after a save, whether Season Generator-only mode was chosen or the Track
        /// Manager tab is opened and possibly rescanned.
        /// </summary>
        private bool ShowTrackManagerPreferences(bool openedFromBlockedTab)
        {
            // Re-entry guard: a second request while the dialog is showing is ignored. The flag is
            // cleared in the finally block, so an exception while building or showing the dialog
            // cannot leave it stuck on.
            if (trackManagerPreferencesOpen)
                return false;

            trackManagerPreferencesOpen = true;
            // These locals are captured by the Save click closure and read after ShowDialog
            // returns. They stay false when the dialog is cancelled.
            bool saved = false;
            bool openTrackManager = false;
            bool primarySourcePathsChanged = false;
            bool deactivatedPathChanged = false;
            bool managementModeChanged = false;

            try
            {
                // The title font is not freed with the dialog, so it is disposed here.
                using (Font titleFont = new Font("Segoe UI Semibold", 14F, FontStyle.Bold))
                using (Form dialog = new Form())
                {
                    // The same dialog serves first-time setup from the tab and later editing; only
                    // the caption and title text differ.
                    dialog.Text = openedFromBlockedTab ? "Set Up Track Manager" : "Track Manager Preferences";
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dialog.MaximizeBox = false;
                    dialog.MinimizeBox = false;
                    dialog.ShowInTaskbar = false;
                    // Coordinates below are written for 96 DPI, and Dpi scaling resizes them on
                    // higher-DPI displays.
                    dialog.AutoScaleDimensions = new SizeF(96F, 96F);
                    dialog.AutoScaleMode = AutoScaleMode.Dpi;
                    dialog.ClientSize = new Size(780, 780);
                    dialog.BackColor = ThemeBackground;
                    dialog.ForeColor = ThemeText;
                    dialog.Font = this.Font;
                    dialog.Icon = LoadAppIcon();

                    Panel brandStrip = new Panel();
                    brandStrip.Dock = DockStyle.Top;
                    brandStrip.Height = 5;
                    brandStrip.BackColor = ThemeBrandRed;
                    dialog.Controls.Add(brandStrip);

                    Label title = new Label();
                    title.Text = openedFromBlockedTab ? "SET UP TRACK MANAGER" : "TRACK MANAGER PREFERENCES";
                    title.AutoSize = true;
                    title.Location = new Point(24, 22);
                    title.Font = titleFont;
                    title.ForeColor = ThemeHeaderText;
                    dialog.Controls.Add(title);

                    Label intro = new Label();
                    intro.AutoSize = false;
                    intro.Location = new Point(25, 56);
                    intro.Size = new Size(730, 76);
                    intro.ForeColor = ThemeMutedText;
                    intro.Text = "Track Manager is optional. Choose your stored track library, the NR2003 tracks folder currently used by the game, and how NRSG should handle tracks when you activate or deactivate them.";
                    dialog.Controls.Add(intro);

                    GroupBox pathsGroup = new GroupBox();
                    pathsGroup.Text = "Folder Locations";
                    pathsGroup.Location = new Point(24, 142);
                    pathsGroup.Size = new Size(732, 190);
                    pathsGroup.ForeColor = ThemeText;
                    pathsGroup.BackColor = ThemeBackground;
                    dialog.Controls.Add(pathsGroup);

                    Label library = new Label();
                    library.Text = "Track Archive Library";
                    library.AutoSize = true;
                    library.Location = new Point(16, 29);
                    library.ForeColor = ThemeText;
                    TextBox libraryBox = new TextBox();
                    libraryBox.Location = new Point(16, 50);
                    libraryBox.Width = 550;
                    libraryBox.Text = savedTrackLibraryFolder;
                    Button libraryBrowse = new Button();
                    libraryBrowse.Text = "Browse";
                    libraryBrowse.Location = new Point(576, 48);
                    libraryBrowse.Size = new Size(66, 26);
                    Button libraryOpen = new Button();
                    libraryOpen.Text = "Open";
                    libraryOpen.Location = new Point(650, 48);
                    libraryOpen.Size = new Size(60, 26);
                    pathsGroup.Controls.Add(library);
                    pathsGroup.Controls.Add(libraryBox);
                    pathsGroup.Controls.Add(libraryBrowse);
                    pathsGroup.Controls.Add(libraryOpen);

                    Label active = new Label();
                    active.Text = "Active NR2003 Tracks Folder";
                    active.AutoSize = true;
                    active.Location = new Point(16, 81);
                    active.ForeColor = ThemeText;
                    TextBox activeBox = new TextBox();
                    activeBox.Location = new Point(16, 102);
                    activeBox.Width = 550;
                    activeBox.Text = savedActiveTracksFolder;
                    Button activeBrowse = new Button();
                    activeBrowse.Text = "Browse";
                    activeBrowse.Location = new Point(576, 100);
                    activeBrowse.Size = new Size(66, 26);
                    Button activeOpen = new Button();
                    activeOpen.Text = "Open";
                    activeOpen.Location = new Point(650, 100);
                    activeOpen.Size = new Size(60, 26);
                    pathsGroup.Controls.Add(active);
                    pathsGroup.Controls.Add(activeBox);
                    pathsGroup.Controls.Add(activeBrowse);
                    pathsGroup.Controls.Add(activeOpen);

                    Label deactivated = new Label();
                    deactivated.Text = "Deactivated Tracks Folder (same drive as Active Tracks)";
                    deactivated.AutoSize = true;
                    deactivated.Location = new Point(16, 133);
                    deactivated.ForeColor = ThemeText;
                    TextBox deactivatedBox = new TextBox();
                    deactivatedBox.Location = new Point(16, 154);
                    deactivatedBox.Width = 550;
                    deactivatedBox.Text = savedDeactivatedTracksFolder;
                    Button deactivatedBrowse = new Button();
                    deactivatedBrowse.Text = "Browse";
                    deactivatedBrowse.Location = new Point(576, 152);
                    deactivatedBrowse.Size = new Size(66, 26);
                    Button deactivatedOpen = new Button();
                    deactivatedOpen.Text = "Open";
                    deactivatedOpen.Location = new Point(650, 152);
                    deactivatedOpen.Size = new Size(60, 26);
                    pathsGroup.Controls.Add(deactivated);
                    pathsGroup.Controls.Add(deactivatedBox);
                    pathsGroup.Controls.Add(deactivatedBrowse);
                    pathsGroup.Controls.Add(deactivatedOpen);

                    GroupBox modeGroup = new GroupBox();
                    modeGroup.Text = "Track Management Mode";
                    modeGroup.Location = new Point(24, 345);
                    modeGroup.Size = new Size(732, 310);
                    modeGroup.ForeColor = ThemeText;
                    modeGroup.BackColor = ThemeBackground;
                    dialog.Controls.Add(modeGroup);

                    RadioButton managedRadio = new RadioButton();
                    managedRadio.Text = "Managed Safe Mode (Recommended)";
                    managedRadio.AutoSize = true;
                    managedRadio.Location = new Point(17, 28);
                    RadioButton customRadio = new RadioButton();
                    customRadio.Text = "Custom Destination";
                    customRadio.AutoSize = true;
                    customRadio.Location = new Point(17, 62);
                    RadioButton externalRadio = new RadioButton();
                    externalRadio.Text = "External Management";
                    externalRadio.AutoSize = true;
                    externalRadio.Location = new Point(17, 96);
                    RadioButton seasonOnlyRadio = new RadioButton();
                    seasonOnlyRadio.Text = "Use Season Generator Only";
                    seasonOnlyRadio.AutoSize = true;
                    seasonOnlyRadio.Location = new Point(17, 130);
                    modeGroup.Controls.Add(managedRadio);
                    modeGroup.Controls.Add(customRadio);
                    modeGroup.Controls.Add(externalRadio);
                    modeGroup.Controls.Add(seasonOnlyRadio);

                    Label modeExplanation = new Label();
                    modeExplanation.AutoSize = false;
                    modeExplanation.Location = new Point(17, 166);
                    modeExplanation.Size = new Size(695, 128);
                    modeExplanation.ForeColor = ThemeMutedText;
                    modeExplanation.BorderStyle = BorderStyle.FixedSingle;
                    modeExplanation.Padding = new Padding(9, 7, 9, 7);
                    modeGroup.Controls.Add(modeExplanation);

                    // Fallback chain: if the normalized stored mode matches none of the four
                    // constants, Managed Safe Mode is preselected. The radios are checked before
                    // any CheckedChanged handler is attached, so no handler fires for this.
                    string startingMode = NormalizeTrackManagerMode(trackManagerManagementMode);
                    // Holds the user's Custom Destination path while other modes overwrite the
                    // shared deactivated text box, so switching back to Custom restores it.
                    string customDestinationDraft = savedDeactivatedTracksFolder;
                    if (startingMode == TrackManagerModeManaged)
                        managedRadio.Checked = true;
                    else if (startingMode == TrackManagerModeCustom)
                        customRadio.Checked = true;
                    else if (startingMode == TrackManagerModeExternal)
                        externalRadio.Checked = true;
                    else if (startingMode == TrackManagerModeSeasonOnly)
                        seasonOnlyRadio.Checked = true;
                    else
                        managedRadio.Checked = true;

                    // Each browse action opens the folder picker at the box's current path when
                    // that folder exists. The box is changed only when the user confirms with OK.
                    Action browseLibrary = delegate
                    {
                        using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                        {
                            fbd.Description = "Choose your Track Archive Library";
                            if (Directory.Exists(libraryBox.Text))
                                fbd.SelectedPath = libraryBox.Text;
                            if (fbd.ShowDialog(dialog) == DialogResult.OK)
                                libraryBox.Text = fbd.SelectedPath;
                        }
                    };

                    Action browseActive = delegate
                    {
                        using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                        {
                            fbd.Description = "Choose the NR2003 tracks folder Track Manager should manage";
                            if (Directory.Exists(activeBox.Text))
                                fbd.SelectedPath = activeBox.Text;
                            if (fbd.ShowDialog(dialog) == DialogResult.OK)
                                activeBox.Text = fbd.SelectedPath;
                        }
                    };

                    Action browseDeactivated = delegate
                    {
                        using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                        {
                            fbd.Description = "Choose a Deactivated Tracks folder on the same drive as the Active NR2003 Tracks folder";
                            if (Directory.Exists(deactivatedBox.Text))
                                fbd.SelectedPath = deactivatedBox.Text;
                            if (fbd.ShowDialog(dialog) == DialogResult.OK)
                                deactivatedBox.Text = fbd.SelectedPath;
                        }
                    };

                    libraryBrowse.Click += delegate { browseLibrary(); };
                    activeBrowse.Click += delegate { browseActive(); };
                    deactivatedBrowse.Click += delegate { browseDeactivated(); };
                    libraryOpen.Click += delegate { OpenManagerPath(libraryBox.Text); };
                    activeOpen.Click += delegate { OpenManagerPath(activeBox.Text); };
                    deactivatedOpen.Click += delegate { OpenManagerPath(deactivatedBox.Text); };

                    // Enables and fills controls for the checked mode. Season-only disables the
                    // library and active controls. The deactivated box and its Browse button are
                    // editable only in Custom. Managed shows the path derived from the active
                    // folder, and External and Season-only blank the box. Each branch also
                    // rewrites the explanation text.
                    Action updateModeUi = delegate
                    {
                        bool seasonOnly = seasonOnlyRadio.Checked;
                        bool managed = managedRadio.Checked;
                        bool custom = customRadio.Checked;

                        libraryBox.Enabled = !seasonOnly;
                        libraryBrowse.Enabled = !seasonOnly;
                        libraryOpen.Enabled = !seasonOnly;
                        activeBox.Enabled = !seasonOnly;
                        activeBrowse.Enabled = !seasonOnly;
                        activeOpen.Enabled = !seasonOnly;
                        deactivatedBox.Enabled = custom;
                        deactivatedBrowse.Enabled = custom;
                        // The Open button is offered only for a folder that already exists, since
                        // the managed or custom folder may not be created until Save.
                        deactivatedOpen.Enabled = !seasonOnly && Directory.Exists(deactivatedBox.Text);

                        if (managed)
                        {
                            deactivatedBox.Text = SuggestedManagedDeactivatedFolder(activeBox.Text);
                            modeExplanation.Text =
                                "NRSG manages the folders for you. Activate copies a track from your Track Archive Library into "
                                + "the Active NR2003 Tracks Folder so the game can use it. Deactivate moves that working folder into "
                                + "an automatically created NRSG Deactivated Tracks folder beside your Active NR2003 Tracks Folder, "
                                + "preserving any edits you made. Reactivate moves the preserved folder back into the Active NR2003 "
                                + "Tracks Folder.";
                        }
                        else if (custom)
                        {
                            // Restores the last Custom path. This assignment raises TextChanged
                            // while Custom is checked, which writes the same value back into the
                            // draft.
                            deactivatedBox.Text = customDestinationDraft;
                            modeExplanation.Text =
                                "This works like Managed Safe Mode, but you choose where deactivated working tracks are stored. "
                                + "The Deactivated Tracks Folder must be on the same drive as the Active NR2003 Tracks Folder, so "
                                + "deactivate and reactivate operations use direct folder moves without cross-drive copy-and-delete "
                                + "risk. Activate still copies a track from the Track Archive Library into the Active folder.";
                        }
                        else if (externalRadio.Checked)
                        {
                            deactivatedBox.Text = string.Empty;
                            modeExplanation.Text =
                                "NRSG shows what is in your Track Archive Library and Active NR2003 Tracks Folder, but it never "
                                + "copies, moves, overwrites, or deletes any track folder. You add and remove tracks yourself in "
                                + "Windows Explorer, then click Refresh Tracks so Track Manager can see the changes. Choose this "
                                + "mode when you already have your own file-management system.";
                        }
                        else
                        {
                            deactivatedBox.Text = string.Empty;
                            modeExplanation.Text =
                                "Track Manager stays turned off and Season Generator continues to work normally. On the Season "
                                + "Generator page, use the Select Tracks Folder button to choose the NR2003 tracks folder that "
                                + "Season Generator should scan. No Track Manager folders are required. Each time you click the "
                                + "Track Manager tab, this setup window will appear again until you choose a Track Manager mode.";
                        }
                    };

                    // Each handler acts only when its own radio becomes checked, so the event
                    // raised by the radio being unchecked does not run the update a second time.
                    managedRadio.CheckedChanged += delegate { if (managedRadio.Checked) updateModeUi(); };
                    customRadio.CheckedChanged += delegate { if (customRadio.Checked) updateModeUi(); };
                    externalRadio.CheckedChanged += delegate { if (externalRadio.Checked) updateModeUi(); };
                    seasonOnlyRadio.CheckedChanged += delegate { if (seasonOnlyRadio.Checked) updateModeUi(); };
                    // In Managed mode the deactivated path follows the active path as it is typed,
                    // so the displayed suggestion always matches what Save will compute.
                    activeBox.TextChanged += delegate
                    {
                        if (managedRadio.Checked)
                            deactivatedBox.Text = SuggestedManagedDeactivatedFolder(activeBox.Text);
                    };
                    // Only edits made while Custom is checked update the draft. The managed
                    // suggestion and the blanking in other modes also pass through this box, and
                    // they must not replace the user's custom path.
                    deactivatedBox.TextChanged += delegate
                    {
                        if (customRadio.Checked)
                            customDestinationDraft = deactivatedBox.Text;
                        deactivatedOpen.Enabled = Directory.Exists(deactivatedBox.Text);
                    };
                    // Initial call, needed because the starting radio was checked before the
                    // handlers were attached; it fills the explanation and enabled states for that
                    // mode.
                    updateModeUi();

                    Label note = new Label();
                    note.AutoSize = false;
                    note.Location = new Point(25, 668);
                    note.Size = new Size(730, 48);
                    note.ForeColor = ThemeMutedText;
                    note.Text = "Managed and Custom modes keep Active and Deactivated Tracks on the same drive. Saving may create the empty Deactivated folder, but no tracks move during setup. Files move only when you later choose Activate, Deactivate, or Reactivate.";
                    dialog.Controls.Add(note);

                    Button save = new Button();
                    save.Text = "Save Preferences";
                    save.Location = new Point(511, 731);
                    save.Size = new Size(164, 32);
                    // None keeps the dialog open when Save is clicked, so a validation or
                    // folder-creation failure can return and let the user correct the paths. The
                    // handler closes the dialog itself only on success.
                    save.DialogResult = DialogResult.None;
                    Button cancel = new Button();
                    cancel.Text = "Cancel";
                    cancel.Location = new Point(683, 731);
                    cancel.Size = new Size(73, 32);
                    cancel.DialogResult = DialogResult.Cancel;
                    dialog.Controls.Add(save);
                    dialog.Controls.Add(cancel);
                    // Escape and the Cancel button close with DialogResult.Cancel, leaving saved
                    // false and every stored preference untouched.
                    dialog.CancelButton = cancel;

                    save.Click += delegate
                    {
                        // The chosen mode is read from the radios in order, with Season
                        // Generator-only as the value when none of the first three is checked.
                        string selectedMode = managedRadio.Checked ? TrackManagerModeManaged
                                            : customRadio.Checked ? TrackManagerModeCustom
                                            : externalRadio.Checked ? TrackManagerModeExternal
                                            : TrackManagerModeSeasonOnly;
                        // Season-only stores just the mode and skips path validation. The folder
                        // fields keep their previous values, and openTrackManager stays false, so
                        // the caller goes back to the first tab.
                        if (selectedMode == TrackManagerModeSeasonOnly)
                        {
                            trackManagerManagementMode = TrackManagerModeSeasonOnly;
                            SavePreferences();
                            saved = true;
                            openTrackManager = false;
                            dialog.DialogResult = DialogResult.OK;
                            dialog.Close();
                            return;
                        }

                        string selectedLibrary = libraryBox.Text.Trim();
                        string selectedActive = activeBox.Text.Trim();
                        // Managed mode recomputes the suggestion from the trimmed active path
                        // instead of reading the text box. Custom takes the typed path, and
                        // External uses an empty string, which validation accepts because
                        // needsDeactivatedPath is false.
                        string selectedDeactivated = selectedMode == TrackManagerModeManaged
                                                   ? SuggestedManagedDeactivatedFolder(selectedActive)
                                                   : selectedMode == TrackManagerModeCustom
                                                   ? deactivatedBox.Text.Trim()
                                                   : string.Empty;
                        bool needsDeactivatedPath = selectedMode == TrackManagerModeManaged
                                                 || selectedMode == TrackManagerModeCustom;
                        string pathError;
                        if (!ValidateTrackManagerPreferencePaths(
                                selectedLibrary,
                                selectedActive,
                                selectedDeactivated,
                                needsDeactivatedPath,
                                out pathError))
                        {
                            MessageBox.Show(dialog, pathError, "Track Manager Preferences",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // The deactivated folder is created after validation but before any
                        // preference is written. A failure here reports the error, keeps the
                        // dialog open and changes no stored setting.
                        try
                        {
                            if (needsDeactivatedPath && !Directory.Exists(selectedDeactivated))
                                Directory.CreateDirectory(selectedDeactivated);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(dialog,
                                "NRSG could not create the Deactivated Tracks folder. No track folders were moved.\r\n\r\n" + ex.Message,
                                "Track Manager Preferences",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            return;
                        }

                        // The previous values are captured before the fields are overwritten,
                        // because the change flags below compare old against new.
                        string previousLibrary = savedTrackLibraryFolder;
                        string previousActive = savedActiveTracksFolder;
                        string previousDeactivated = savedDeactivatedTracksFolder;
                        string previousMode = trackManagerManagementMode;
                        // Validation has already normalized these same strings inside its try
                        // block, and stored values are always in normalized form.
                        string normalizedLibrary = NormalizeDirectoryPath(selectedLibrary);
                        string normalizedActive = NormalizeDirectoryPath(selectedActive);
                        string normalizedDeactivated = needsDeactivatedPath ? NormalizeDirectoryPath(selectedDeactivated) : string.Empty;
                        string normalizedPreviousLibrary = SafeNormalizeDirectoryPath(previousLibrary);
                        string normalizedPreviousActive = SafeNormalizeDirectoryPath(previousActive);
                        string normalizedPreviousDeactivated = SafeNormalizeDirectoryPath(previousDeactivated);
                        string normalizedPreviousMode = NormalizeTrackManagerMode(previousMode);
                        // Comparison ignores case, so replacing D:\Tracks with d:\tracks counts as
                        // no change and does not force a rescan.
                        primarySourcePathsChanged = !string.Equals(normalizedLibrary, normalizedPreviousLibrary, StringComparison.OrdinalIgnoreCase)
                                                 || !string.Equals(normalizedActive, normalizedPreviousActive, StringComparison.OrdinalIgnoreCase);
                        // Switching from Managed or Custom to External counts as a change here,
                        // because the new normalized deactivated value is empty while the old one
                        // was not.
                        deactivatedPathChanged = !string.Equals(normalizedDeactivated, normalizedPreviousDeactivated, StringComparison.OrdinalIgnoreCase);
                        managementModeChanged = !string.Equals(selectedMode, normalizedPreviousMode, StringComparison.OrdinalIgnoreCase);
                        savedTrackLibraryFolder = normalizedLibrary;
                        savedActiveTracksFolder = normalizedActive;
                        savedDeactivatedTracksFolder = normalizedDeactivated;
                        trackManagerManagementMode = selectedMode;
                        // Copies the saved values into the main form's folder boxes so they match
                        // the new preferences.
                        trackLibraryFolderBox.Text = savedTrackLibraryFolder;
                        activeTracksFolderBox.Text = savedActiveTracksFolder;
                        deactivatedTracksFolderBox.Text = savedDeactivatedTracksFolder;

                        SavePreferences();
                        saved = true;
                        openTrackManager = true;
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    };

                    // The theme is applied after all controls exist so it reaches every child.
                    // ShowDialog then blocks until Save or Cancel closes the form.
                    ApplyDarkTheme(dialog);
                    dialog.ShowDialog(this);
                }
            }
            finally
            {
                trackManagerPreferencesOpen = false;
            }

            // Cancelled or closed without saving: nothing changed, so there is nothing to refresh.
            if (!saved)
                return false;

            if (!openTrackManager)
            {
                SelectPrimaryTab(0);
                statusLabel.Text = "Season Generator-only mode selected. Track Manager setup remains available from its tab.";
                return true;
            }

            // Must be computed before any reset below clears trackManagerAllRows; it records
            // whether the old index held rows with a deactivated path.
            bool hadDetectedRows = trackManagerAllRows.Any(row => row != null && !string.IsNullOrWhiteSpace(row.DeactivatedPath));
            // Checks the new deactivated folder, which savedDeactivatedTracksFolder already holds.
            // For External mode it is empty, so this is false and only hadDetectedRows can mark
            // managed content as retired.
            bool deactivatedContentChanged = deactivatedPathChanged
                && DeactivatedFolderContainsManagedContent(savedDeactivatedTracksFolder);
            // A moved deactivated folder forces a reset and rescan only when something deactivated
            // was known or is present. Changing an empty deactivated folder to another empty one
            // keeps the index.
            bool managedContentRetired = deactivatedPathChanged && (hadDetectedRows || deactivatedContentChanged);
            // Set from the source-path change alone, before the tab is selected.
            trackManagerSourceChangeRenderPending = primarySourcePathsChanged;
            SelectPrimaryTab(1);
            // The index of the old folders is dropped before the rescan below, so none of its
            // rows, cards or view states outlive the change.
            if (!trackManagerScanInProgress && (primarySourcePathsChanged || managedContentRetired))
                ResetTrackManagerRowsAfterPreferenceChange();
            // True after a reset, because the reset clears trackManagerLoadedOnce. It is also true
            // on the first load or when sources or deactivated content changed. No new scan starts
            // while one is already running.
            bool shouldScan = !trackManagerLoadedOnce || primarySourcePathsChanged || managedContentRetired;
            if (!trackManagerScanInProgress && shouldScan)
                ScanTrackManagerFolders();
            else
            {
                // Without a rescan the rows are reused, so only detail grids for the current view
                // mode that are still alive are invalidated, letting them repaint under the new
                // mode.
                foreach (TrackManagerVenueDetailState detail in trackManagerVenueDetails.Values)
                {
                    if (detail != null && string.Equals(detail.ViewMode, trackManagerViewMode, StringComparison.OrdinalIgnoreCase)
                        && detail.Grid != null && !detail.Grid.IsDisposed)
                    {
                        detail.Grid.Invalidate();
                    }
                }
                // Iterates a copy of the expanded venue keys and refreshes each one.
                foreach (string venueKey in GetTrackManagerViewState(trackManagerViewMode).ExpandedVenues.ToList())
                    RefreshExpandedVenue(venueKey);
                // With a scan running, only the mode-changed message can be shown; the second
                // message is reserved for the case where no scan is in progress.
                if (managementModeChanged && !primarySourcePathsChanged && !managedContentRetired)
                    statusLabel.Text = "Track Manager preferences saved. Management mode changed without rescanning track metadata.";
                else if (!trackManagerScanInProgress)
                    statusLabel.Text = "Track Manager preferences saved. Existing track index preserved.";
            }

            return true;
        }

        /// <summary>
        /// Returns true as soon as the folder holds any file or directory other than the conflicts
        /// folder, matched case-insensitively. A missing or blank path, an enumeration error, or a
        /// folder containing only _NRSG Conflicts all give false.
        /// </summary>
        private static bool DeactivatedFolderContainsManagedContent(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return false;

            try
            {
                // Conflict records are audit-only and are not managed deactivated tracks.
                foreach (string entry in Directory.EnumerateFileSystemEntries(root))
                {
                    if (!string.Equals(Path.GetFileName(entry), "_NRSG Conflicts",
                            StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Used in External mode in place of any file operation. It explains the manual step, then
        /// opens folders in Explorer: the source folder only when activating, and the Active Tracks
        /// folder every time.
        /// </summary>
        private void ShowExternalManagementInstructions(TrackLibraryRow row, bool deactivating)
        {
            if (row == null)
                return;
            string action = deactivating ? "remove this track from the Active Tracks folder" : "copy or move this track into the Active Tracks folder";
            // When deactivating, the source is where the track is expected in the Active folder.
            // When activating, it is the existing path returned by PreferredExistingTrackPath. A
            // blank result is left out of the message.
            string source = deactivating ? GetExpectedActiveTrackPath(row) : PreferredExistingTrackPath(row);
            MessageBox.Show(this,
                "External Management Mode is enabled. NRSG did not copy, move, overwrite, or delete any files.\r\n\r\n" +
                "Use Windows Explorer to " + action + ", then click Refresh Tracks.\r\n\r\n" +
                "Track: " + row.Folder + (string.IsNullOrWhiteSpace(source) ? string.Empty : "\r\nSource: " + source) +
                "\r\nActive Tracks: " + savedActiveTracksFolder,
                "External Track Management",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            if (!deactivating)
                OpenManagerPath(source);
            OpenManagerPath(savedActiveTracksFolder);
        }
    }
}
