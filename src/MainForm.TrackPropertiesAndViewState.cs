/*
 * Shows a modal properties window for a track row, opens the row's folder, and edits or restores
 * the row's track.ini. The editing paths keep a sibling backup named track(O).ini, and a restore
 * re-reads the row's derived fields from disk. The second half keeps per-mode view state for the
 * track manager: the venue panel's scroll offset and the expanded venue grid's scroll position and
 * selection. Save captures this state and Restore reapplies it, each clamping against the current
 * content height. The same group sizes the venue panel's scrollbar and pulls the scroll position
 * back into range after the content shrinks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Reads every value it needs from the row and the disk before building the window, so the
        /// dialog shows what was there when it opened and does not refresh while it is up. A null
        /// row opens nothing.
        /// </summary>
        private void ShowTrackProperties(TrackLibraryRow row)
        {
            if (row == null)
                return;

            // This one path feeds the Full Path row, the Last Modified lookup, the track.ini check
            // and both the Copy Path and Open Folder buttons, so all of them describe the same
            // folder.
            string physicalPath = PreferredExistingTrackPath(row);
            string rootFolder = PhysicalSourceDisplay(row.PhysicalSource);
            // The relative path is offered first and the folder name second as the candidate for
            // the Folder Location row.
            string folderLocation = FirstUseful(new[]
            {
                row.PhysicalRelativePath,
                row.Folder
            });

            // Stays "Unknown" when the path is blank, the folder does not exist or reading the
            // timestamp throws. The empty catch swallows any IO or permission error so the dialog
            // still opens.
            string lastModified = "Unknown";

            try
            {
                if (!string.IsNullOrWhiteSpace(physicalPath) &&
                    Directory.Exists(physicalPath))
                {
                    // The "g" format is the current culture's general pattern, which gives a short
                    // date plus hours and minutes with no seconds.
                    lastModified =
                        Directory.GetLastWriteTime(physicalPath).ToString(
                            "g",
                            CultureInfo.CurrentCulture);
                }
            }
            catch
            {
            }

            // With no path this is an empty string, and File.Exists returns false for an empty
            // string, so the track.ini row reads "Missing" instead of failing.
            string trackIniPath =
                string.IsNullOrWhiteSpace(physicalPath)
                    ? ""
                    : Path.Combine(physicalPath, "track.ini");

            // Fonts assigned to controls are not freed with the form, so they are disposed here.
            using (var titleFont = new Font("Segoe UI", 11f, FontStyle.Bold))
            using (var subtitleFont = new Font("Segoe UI", 8.5f))
            using (var form = new Form())
            {
                // A null folder name falls back to "Track", which gives the title "Track
                // Properties".
                form.Text = (row.Folder ?? "Track") + " Properties";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(680, 620);
                form.MinimumSize = new Size(560, 480);
                form.BackColor = ThemeBackground;
                form.ForeColor = ThemeText;
                form.Font = Font;
                form.Icon = LoadAppIcon();
                // Dpi scaling lets the fixed pixel sizes below grow on high-DPI screens.
                form.AutoScaleMode = AutoScaleMode.Dpi;

                // Lays out one full-width column in three rows: a fixed 58-pixel header, a content
                // area that takes all remaining height, and a fixed 40-pixel button bar.
                var root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(14),
                    Margin = Padding.Empty,
                    BackColor = ThemeBackground
                };

                root.ColumnStyles.Add(
                    new ColumnStyle(SizeType.Percent, 100));

                root.RowStyles.Add(
                    new RowStyle(SizeType.Absolute, 58));

                root.RowStyles.Add(
                    new RowStyle(SizeType.Percent, 100));

                root.RowStyles.Add(
                    new RowStyle(SizeType.Absolute, 40));

                form.Controls.Add(root);

                var header = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = ThemeSurface,
                    Margin = new Padding(0, 0, 0, 8)
                };

                // The title offers the track version before the folder name as its text.
                var title = new Label
                {
                    Text =
                        FirstUseful(new[]
                        {
                            row.TrackVersion,
                            row.Folder
                        }),

                    AutoSize = true,
                    Location = new Point(12, 8),
                    Font = titleFont,
                    ForeColor = ThemeHeaderText
                };

                // Builds the text from the venue candidate or the literal "Unknown Venue", a
                // bullet, and the raw Status. A null Status adds nothing after the bullet, because
                // string concatenation treats null as empty.
                var subtitle = new Label
                {
                    Text =
                        FirstUseful(new[]
                        {
                            row.Venue,
                            "Unknown Venue"
                        }) + "  •  " + row.Status,

                    AutoSize = true,
                    Location = new Point(12, 31),
                    Font = subtitleFont,
                    ForeColor = ThemeMutedText
                };

                header.Controls.Add(title);
                header.Controls.Add(subtitle);

                root.Controls.Add(header, 0, 0);

                // The content table is docked to the top and grows to fit its rows, so this outer
                // panel shows a scrollbar once the rows are taller than the visible area.
                var contentScroll = new Panel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    BackColor = ThemeInput,
                    BorderStyle = BorderStyle.FixedSingle,
                    Padding = new Padding(12),
                    Margin = Padding.Empty
                };

                // Starts with no rows because the section and row helpers add them. The first
                // column is a fixed 145 pixels for labels and the second takes the rest of the
                // width for values.
                var content = new TableLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 2,
                    RowCount = 0,
                    Dock = DockStyle.Top,
                    Margin = Padding.Empty,
                    BackColor = ThemeInput
                };

                content.ColumnStyles.Add(
                    new ColumnStyle(SizeType.Absolute, 145));

                content.ColumnStyles.Add(
                    new ColumnStyle(SizeType.Percent, 100));

                contentScroll.Controls.Add(content);

                root.Controls.Add(contentScroll, 0, 1);

                // Passed by reference to every section and row call below, so each call starts
                // from the row position the previous call left behind.
                int propertyRow = 0;

                AddTrackPropertySection(
                    content,
                    ref propertyRow,
                    "General");

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Status",
                    row.Status);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Root Folder",
                    rootFolder);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Folder",
                    row.Folder);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Folder Location",
                    folderLocation);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Full Path",
                    physicalPath);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Last Modified",
                    lastModified);

                // Checked once while the dialog is built. With an empty path the answer is always
                // "Missing".
                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "track.ini",
                    File.Exists(trackIniPath) ? "Found" : "Missing");

                AddTrackPropertySection(
                    content,
                    ref propertyRow,
                    "Track Information");

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Venue",
                    row.Venue);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Track / Version",
                    row.TrackVersion);

                // The "Year" label displays the row's Season value.
                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Year",
                    row.Season);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Length",
                    row.TrackLengthDisplay);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Type",
                    row.TrackType);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Surface",
                    row.Surface);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "INI Chassis Type",
                    row.ChassisType);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Track Location",
                    row.Location);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Tag",
                    row.TrackTags);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Creator",
                    row.Creator);

                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Notes",
                    row.Notes);

                // A rating of zero or below shows "Unrated". A rating of 4, for example, shows "4
                // / 5", formatted with the invariant culture.
                AddTrackPropertyRow(
                    content,
                    ref propertyRow,
                    "Rating",
                    row.Rating <= 0
                        ? "Unrated"
                        : row.Rating.ToString(CultureInfo.InvariantCulture) + " / 5");

                // The Attention section appears only for a copy mismatch or a non-blank warning.
                // When only the mismatch flag is set, the fixed fallback sentence is offered as
                // the warning text.
                if (row.CopyMismatch ||
                    !string.IsNullOrWhiteSpace(row.CopyWarning))
                {
                    AddTrackPropertySection(
                        content,
                        ref propertyRow,
                        "Attention");

                    AddTrackPropertyRow(
                        content,
                        ref propertyRow,
                        "File Warning",
                        FirstUseful(new[]
                        {
                            row.CopyWarning,
                            "Another same-named folder contains different or unverified track files. NRSG keeps them separate and blocks unsafe overwrite operations."
                        }));
                }

                // With RightToLeft flow, controls added earlier sit further right, so buttons
                // created in the order Close, Copy Path, Open Folder read right to left.
                var actions = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    Padding = new Padding(0, 6, 0, 0),
                    Margin = Padding.Empty,
                    BackColor = ThemeBackground
                };

                var close =
                    MakeButton(
                        actions,
                        "Close",
                        0,
                        0,
                        84);

                // In a modal form, a button with a DialogResult closes the form when clicked, so
                // Close needs no click handler.
                close.DialogResult = DialogResult.OK;

                var copyPath =
                    MakeButton(
                        actions,
                        "Copy Path",
                        0,
                        0,
                        96);

                // Disabled when there is no path. The handler checks again because
                // Clipboard.SetText throws on a null or empty string.
                copyPath.Enabled =
                    !string.IsNullOrWhiteSpace(physicalPath);

                copyPath.Click += (a, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(physicalPath))
                        Clipboard.SetText(physicalPath);
                };

                var openFolder =
                    MakeButton(
                        actions,
                        "Open Folder",
                        0,
                        0,
                        104);

                // Unlike Copy Path, this button also requires the folder to exist at the moment
                // the dialog is built.
                openFolder.Enabled =
                    !string.IsNullOrWhiteSpace(physicalPath) &&
                    Directory.Exists(physicalPath);

                openFolder.Click += (a, e) =>
                {
                    OpenManagerPath(physicalPath);
                };

                root.Controls.Add(actions, 0, 2);

                // Close serves as both the accept and cancel button, so Enter and Escape both
                // close the dialog.
                form.AcceptButton = close;
                form.CancelButton = close;

                // Blocks until the window closes. The using blocks then dispose the form and both
                // fonts.
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Ignores a null row. Otherwise it opens the same path the properties dialog reports as
        /// Full Path.
        /// </summary>
        private void OpenTrackRowFolder(TrackLibraryRow row)
        {
            if (row == null)
                return;

            OpenManagerPath(PreferredExistingTrackPath(row));
        }

        /// <summary>
        /// Lists only the folder's top-level files and matches the name case-insensitively, so a
        /// file stored as "TRACK.INI" is found and returned with the path exactly as it appears on
        /// disk. A null row, a blank or missing folder, no match, or any listing error all yield an
        /// empty string, which callers treat as "not found".
        /// </summary>
        private string FindTrackIniPath(TrackLibraryRow row)
        {
            if (row == null)
                return string.Empty;

            string folderPath = PreferredExistingTrackPath(row);

            if (string.IsNullOrWhiteSpace(folderPath) ||
                !Directory.Exists(folderPath))
                return string.Empty;

            try
            {
                var file = Directory
                    .GetFiles(folderPath, "*", SearchOption.TopDirectoryOnly)
                    .FirstOrDefault(path =>
                        string.Equals(
                            Path.GetFileName(path),
                            "track.ini",
                            StringComparison.OrdinalIgnoreCase));

                return file ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Works in a fixed order: find track.ini, ask the user, make the optional backup, then
        /// launch Notepad. The backup must finish before Notepad opens so that it holds the
        /// pre-edit contents.
        /// </summary>
        private void EditTrackIni(TrackLibraryRow row)
        {
            string iniPath = FindTrackIniPath(row);

            if (string.IsNullOrWhiteSpace(iniPath) ||
                !File.Exists(iniPath))
            {
                MessageBox.Show(
                    this,
                    "The selected track does not contain a readable track.ini file.",
                    "Edit track.ini",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            // The backup always sits beside the located track.ini with the fixed name
            // track(O).ini. The restore method uses the same name.
            string backupPath =
                Path.Combine(Path.GetDirectoryName(iniPath), "track(O).ini");

            // This flag sets the dialog's default: when a backup already exists, the checkbox
            // starts unchecked so the existing original is preserved unless the user opts in.
            bool backupAlreadyExists = File.Exists(backupPath);

            bool createBackup;

            if (!ShowEditTrackIniDialog(backupAlreadyExists, out createBackup))
                return;

            if (createBackup)
            {
                try
                {
                    // Reaching this branch means the user asked to replace an existing backup, so
                    // a second Yes/No/Cancel prompt confirms it. Button2 (No) is the default, so
                    // pressing Enter keeps the old backup.
                    if (File.Exists(backupPath))
                    {
                        var overwrite =
                            MessageBox.Show(
                                this,
                                "A backup named track(O).ini already exists for this track.\r\n\r\n" +
                                "Choose Yes to overwrite it with the current track.ini.\r\n" +
                                "Choose No to keep the existing backup and continue editing.\r\n" +
                                "Choose Cancel to stop and leave both files unchanged.",
                                "Backup Already Exists",
                                MessageBoxButtons.YesNoCancel,
                                MessageBoxIcon.Warning,
                                MessageBoxDefaultButton.Button2);

                        if (overwrite == DialogResult.Cancel)
                            return;

                        // No falls through without copying, keeping the existing backup and going
                        // on to open Notepad.
                        if (overwrite == DialogResult.Yes)
                            File.Copy(iniPath, backupPath, overwrite: true);
                    }
                    else
                    {
                        // overwrite:false makes the copy throw if a backup file appears between
                        // the check and the copy. The catch below then stops the edit.
                        File.Copy(iniPath, backupPath, overwrite: false);
                    }
                }
                catch (Exception ex)
                {
                    // Any backup failure returns before Notepad opens, so the file is never opened
                    // for editing without the backup the user asked for.
                    MessageBox.Show(
                        this,
                        "NRSG could not create the track.ini backup.\r\n\r\n" + ex.Message,
                        "Backup Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    return;
                }
            }

            try
            {
                // The path is wrapped in quotes so folders with spaces reach Notepad as one
                // argument. The process is not waited on, so this method returns at once and does
                // not re-read the edited file.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "notepad.exe",
                    Arguments = "\"" + iniPath + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "NRSG could not open track.ini in Notepad.\r\n\r\n" + ex.Message,
                    "Edit track.ini",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Needs both the current track.ini and the track(O).ini backup, and asks for confirmation
        /// before copying the backup over the live file. The backup itself is never deleted.
        /// </summary>
        private void RestoreOriginalTrackIni(TrackLibraryRow row)
        {
            string iniPath = FindTrackIniPath(row);

            if (string.IsNullOrWhiteSpace(iniPath) ||
                !File.Exists(iniPath))
            {
                MessageBox.Show(
                    this,
                    "The selected track does not contain a readable track.ini file.",
                    "Restore Original track.ini",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            string backupPath =
                Path.Combine(Path.GetDirectoryName(iniPath), "track(O).ini");

            // Only the fixed backup name is checked, in the same folder as the located track.ini.
            if (!File.Exists(backupPath))
            {
                MessageBox.Show(
                    this,
                    "No original backup named track(O).ini exists for this track.",
                    "Restore Original track.ini",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            var confirm =
                MessageBox.Show(
                    this,
                    "This will replace the current track.ini with the contents of track(O).ini.\r\n\r\n" +
                    "Any changes currently stored in track.ini will be lost. The track(O).ini backup will remain in place.\r\n\r\n" +
                    "Do you want to restore the original track.ini?",
                    "Restore Original track.ini",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

            // The default button is No, so anything other than an explicit Yes, including closing
            // the box, leaves the files untouched.
            if (confirm != DialogResult.Yes)
                return;

            try
            {
                // The copy comes first because the reads below take their values from the restored
                // file on disk. If the copy throws, the row is left unchanged.
                File.Copy(backupPath, iniPath, overwrite: true);

                // Re-reads the location, length and stock detection so the in-memory row matches
                // the restored file instead of the edited one.
                row.Location = ReadTrackLocationDirectly(row);

                row.TrackLength = ReadTrackLengthDirectly(row);

                string stockId;
                row.IsPapyrusStock = TryDetectPapyrusStockTrack(
                    PreferredExistingTrackPath(row),
                    out stockId);

                // Clears the id to an empty string when the track is no longer detected as stock,
                // so no stale id remains from before the restore.
                row.PapyrusStockId = row.IsPapyrusStock ? stockId : "";

                // Redraws the row's venue first and the venue browser after it, so both show the
                // refreshed row fields.
                RefreshExpandedVenue(row.Venue);
                RefreshVenueBrowser();

                // Falls back to the folder name only when TrackVersion is null. An empty version
                // is used as it stands.
                statusLabel.Text = "Restored the original track.ini for " + (row.TrackVersion ?? row.Folder) + ".";

                MessageBox.Show(
                    this,
                    "The original track.ini has been restored successfully.\r\n\r\nThe track(O).ini backup was kept in place.",
                    "Restore Complete",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from the copy, the re-reads or the refreshes ends up here and is
                // shown with its message.
                MessageBox.Show(
                    this,
                    "NRSG could not restore the original track.ini.\r\n\r\n" + ex.Message,
                    "Restore Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true only when the user clicks Open. The out value is assigned up front because
        /// an out parameter must be set on every path, including cancel. Its default is the
        /// opposite of backupAlreadyExists.
        /// </summary>
        private bool ShowEditTrackIniDialog(
            bool backupAlreadyExists,
            out bool createBackup)
        {
            createBackup = !backupAlreadyExists;

            // The title font is not freed with the dialog, so it is disposed here.
            using (var titleFont = new Font(Font, FontStyle.Bold))
            using (var dialog = new Form())
            {
                dialog.Text = "Track Manager - Edit track.ini";

                dialog.StartPosition = FormStartPosition.CenterParent;

                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;

                dialog.MaximizeBox = false;

                dialog.MinimizeBox = false;

                dialog.ShowInTaskbar = false;

                // Declares the layout below in 96-DPI units, so Dpi scaling enlarges the fixed
                // coordinates on higher-DPI displays.
                dialog.AutoScaleDimensions =
                    new SizeF(96F, 96F);

                dialog.AutoScaleMode =
                    AutoScaleMode.Dpi;

                dialog.ClientSize =
                    new Size(560, 235);

                dialog.Icon = LoadAppIcon();

                var title = new Label
                {
                    Text = "You are about to edit this track's track.ini file.",
                    AutoSize = false,
                    Location = new Point(20, 18),
                    Size = new Size(520, 28),
                    Font = titleFont
                };

                // The wording depends on whether a backup exists: one text explains that the
                // existing backup is kept by default, the other recommends creating one.
                var message = new Label
                {
                    Text =
                        backupAlreadyExists
                            ? "An original backup named track(O).ini already exists. It will be preserved by default. Leave the option below unchecked unless you intentionally want to replace that backup with the current track.ini.\r\n\r\nChanges you make in Notepad are written directly to track.ini."
                            : "Changes are made directly to the actual file and cannot be undone by NRSG. It is recommended that you create a backup before proceeding.\r\n\r\nNRSG can create the original backup in the track folder as track(O).ini.",

                    AutoSize = false,
                    Location = new Point(20, 54),
                    Size = new Size(520, 88)
                };

                // Starts checked only when there is no backup yet. For example, with no
                // track(O).ini it reads "Create backup" and is ticked; with one present it reads
                // "Replace existing..." and is unticked.
                var backupCheckBox = new CheckBox
                {
                    Text =
                        backupAlreadyExists
                            ? "Replace existing track(O).ini with current track.ini"
                            : "Create backup as track(O).ini",

                    Checked = !backupAlreadyExists,
                    AutoSize = true,
                    Location = new Point(22, 146)
                };

                var openButton = new Button
                {
                    Text = "Open track.ini",
                    DialogResult = DialogResult.OK,
                    Location = new Point(330, 188),
                    Size = new Size(110, 32)
                };

                var cancelButton = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(450, 188),
                    Size = new Size(88, 32)
                };

                dialog.Controls.AddRange(new Control[]
                {
                    title,
                    message,
                    backupCheckBox,
                    openButton,
                    cancelButton
                });

                dialog.AcceptButton = openButton;
                dialog.CancelButton = cancelButton;

                // Applied once all controls are in place on the dialog.
                ApplyDarkTheme(dialog);

                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return false;

                // The checkbox is read only after OK. Cancel returns false and keeps the default
                // set at the top.
                createBackup = backupCheckBox.Checked;
                return true;
            }
        }

        /// <summary>
        /// Creates a state for a mode the first time it is asked for. A null mode is stored and
        /// found under "Library". On every call it also adds a non-blank ExpandedVenue to
        /// ExpandedVenues and normalizes BrowserMode, so the Contains checks in Save and Restore
        /// see the expanded venue.
        /// </summary>
        private TrackManagerViewState GetTrackManagerViewState(string mode)
        {
            if (!trackManagerViewStates.TryGetValue(
                    mode ?? "Library",
                    out TrackManagerViewState state))
            {
                state = new TrackManagerViewState();

                trackManagerViewStates[mode ?? "Library"] = state;
            }

            if (!string.IsNullOrWhiteSpace(state.ExpandedVenue))
                state.ExpandedVenues.Add(state.ExpandedVenue);

            state.BrowserMode =
                NormalizeTrackManagerBrowserMode(state.BrowserMode);

            return state;
        }

        /// <summary>
        /// Returns content height minus visible height, never below zero. For example, 1200 pixels
        /// of content in a 500-pixel viewport gives 700, while 300 pixels of content gives 0. A
        /// missing or disposed panel gives 0.
        /// </summary>
        private int GetTrackManagerMaximumScrollY()
        {
            if (trackVenuePanel == null ||
                trackVenuePanel.IsDisposed)
            {
                return 0;
            }

            return Math.Max(
                0,
                trackManagerVenueContentHeight -
                    trackVenuePanel.ClientSize.Height);
        }

        /// <summary>
        /// Rebuilds the venue panel's vertical scrollbar for the current content height, then moves
        /// to the requested offset clamped to the valid range. Viewport height is floored at 1 so a
        /// collapsed panel still produces sane values.
        /// </summary>
        private void SynchronizeTrackManagerScrollBarMetrics(
            int requestedScrollY)
        {
            if (trackVenuePanel == null ||
                trackVenuePanel.IsDisposed)
            {
                return;
            }

            int contentHeight =
                Math.Max(0, trackManagerVenueContentHeight);

            int viewportHeight =
                Math.Max(1, trackVenuePanel.ClientSize.Height);

            // Example: content 1200 and viewport 500 give a maximum of 700, so a request of 900
            // becomes 700 and a request of -20 becomes 0.
            int maximumScrollY =
                Math.Max(0, contentHeight - viewportHeight);

            int targetScrollY =
                Math.Max(
                    0,
                    Math.Min(requestedScrollY, maximumScrollY));

            try
            {
                // Reset first so Windows Forms recalculates its internal
                // vertical-scrollbar metrics from a clean state.
                trackVenuePanel.AutoScrollMinSize = Size.Empty;
                trackVenuePanel.PerformLayout();

                // This property is how Windows Forms auto-scroll creates
                // and sizes the standard vertical scrollbar.
                trackVenuePanel.AutoScrollMinSize =
                    new Size(0, contentHeight);

                trackVenuePanel.PerformLayout();

                ScrollProperties scrollBar =
                    trackVenuePanel.VerticalScroll;

                scrollBar.Minimum = 0;
                // Maximum is the content height minus one, which keeps it a 0-based range: 1200
                // pixels of content gives 0..1199.
                scrollBar.Maximum =
                    Math.Max(0, contentHeight - 1);

                // One page is the viewport height, capped at the content height and never below 1.
                // Example: 500 for a 500-pixel viewport over 1200 pixels of content.
                scrollBar.LargeChange =
                    Math.Max(
                        1,
                        Math.Min(
                            viewportHeight,
                            Math.Max(1, contentHeight)));

                // One arrow step is 58 pixels, unless a page is smaller than that.
                scrollBar.SmallChange =
                    Math.Max(
                        1,
                        Math.Min(58, scrollBar.LargeChange));

                // AutoScrollPosition is set with a positive Y but reported back as negative, which
                // is why the readers elsewhere negate it.
                trackVenuePanel.AutoScrollPosition =
                    new Point(0, targetScrollY);

                // Invalidate repaints the panel at its new offset.
                trackVenuePanel.Invalidate();
            }
            catch
            {
                // If tuning the scrollbar throws, this falls back to only setting the minimum
                // content size and the clamped position.
                trackVenuePanel.AutoScrollMinSize =
                    new Size(0, contentHeight);

                trackVenuePanel.AutoScrollPosition =
                    new Point(0, targetScrollY);
            }
        }

        /// <summary>
        /// Pulls the venue panel back inside its valid range, for example after content shrinks.
        /// The running flag stops a nested call made while the position is being set from
        /// re-entering. The method also does nothing while venue layout runs or when the panel is
        /// gone.
        /// </summary>
        private void ClampTrackManagerVenueScroll()
        {
            if (trackManagerScrollClampRunning)
            {
                return;
            }

            if (trackManagerVenueLayoutRunning ||
                trackVenuePanel == null ||
                trackVenuePanel.IsDisposed)
            {
                return;
            }

            int maximumScrollY =
                GetTrackManagerMaximumScrollY();

            // Negates the reported position to get the offset from the top, floored at zero.
            int currentScrollY =
                Math.Max(
                    0,
                    -trackVenuePanel.AutoScrollPosition.Y);

            // When the position is already in range, only the pending target is trimmed into
            // 0..maximum. For example, a target of 900 with a maximum of 700 becomes 700.
            if (currentScrollY <= maximumScrollY)
            {
                trackManagerScrollTarget =
                    Math.Max(
                        0,
                        Math.Min(
                            maximumScrollY,
                            trackManagerScrollTarget));

                return;
            }

            trackManagerScrollClampRunning = true;

            try
            {
                // The timer is stopped and the target set to the clamped maximum, so both agree
                // with the position the panel is moved to.
                trackManagerScrollTimer.Stop();

                trackVenuePanel.AutoScrollPosition =
                    new Point(0, maximumScrollY);

                trackManagerScrollTarget = maximumScrollY;
            }
            finally
            {
                trackManagerScrollClampRunning = false;
            }
        }

        /// <summary>
        /// Returns every mode's state to its empty defaults, removes all venue detail states, and
        /// resets the rendered-mode markers, content height and scroll target. A first displayed
        /// row of -1 means there is nothing to restore, which Restore skips because it checks for a
        /// value of 0 or more.
        /// </summary>
        private void ResetTrackManagerViewStates()
        {
            foreach (TrackManagerViewState state in
                trackManagerViewStates.Values)
            {
                state.ExpandedVenue = null;
                state.ExpandedVenues.Clear();
                state.PendingJumpVenue = null;
                state.VenueScrollY = 0;
                state.VenueListFirstDisplayedRow = -1;
                state.VenueListHorizontalOffset = 0;
                state.VenueListSelectedFolder = null;
                state.VenueListSelectedPhysicalSource = null;
                state.VenueListSelectedPhysicalPath = null;
                state.VenueListSelectedColumnIndex = 0;
                state.VersionFirstDisplayedRow = -1;
                state.VersionHorizontalOffset = 0;
                state.SelectedFolder = null;
                state.SelectedPhysicalSource = null;
                state.SelectedPhysicalPath = null;
                state.SelectedColumnIndex = 0;
            }

            // The keys are copied into a list first, so the loop keeps working even if the removal
            // call changes the dictionary it is iterating.
            foreach (
                string key in
                trackManagerVenueDetails.Keys.ToList())
            {
                TrackManagerVenueDetailState detail =
                    trackManagerVenueDetails[key];

                if (detail != null)
                {
                    RemoveTrackManagerVenueDetailState(
                        detail.Venue,
                        detail.ViewMode);
                }
            }

            selectedManagerVenue = null;

            // Records the current view mode as the rendered one. Reading its BrowserMode through
            // GetTrackManagerViewState creates that mode's state if it was missing.
            trackManagerRenderedViewMode =
                trackManagerViewMode;

            trackManagerRenderedBrowserMode =
                NormalizeTrackManagerBrowserMode(
                    GetTrackManagerViewState(trackManagerViewMode)
                        .BrowserMode);

            trackManagerVenueContentHeight = 0;
            trackManagerScrollTarget = 0;

            trackManagerScrollTimer.Stop();
        }

        /// <summary>
        /// Captures the current view into the state for the given mode. List mode records the list
        /// grid's scroll position and selection. Other modes record the venue panel's offset and,
        /// when a venue is expanded, its version grid's scroll position and selection. A blank mode
        /// saves nothing.
        /// </summary>
        private void SaveCurrentTrackManagerViewState(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
                return;

            TrackManagerViewState state =
                GetTrackManagerViewState(mode);

            if (string.Equals(
                    NormalizeTrackManagerBrowserMode(
                        state.BrowserMode),
                    "List",
                    StringComparison.OrdinalIgnoreCase))
            {
                if (trackVenueListGrid != null &&
                    !trackVenueListGrid.IsDisposed &&
                    trackVenueListGrid.Visible)
                {
                    try
                    {
                        // Reading the grid's scroll position can throw, so failures fall back to
                        // -1 (nothing to restore) and 0.
                        state.VenueListFirstDisplayedRow =
                            trackVenueListGrid
                                .FirstDisplayedScrollingRowIndex;
                    }
                    catch
                    {
                        state.VenueListFirstDisplayedRow = -1;
                    }

                    try
                    {
                        state.VenueListHorizontalOffset =
                            Math.Max(
                                0,
                                trackVenueListGrid
                                    .HorizontalScrollingOffset);
                    }
                    catch
                    {
                        state.VenueListHorizontalOffset = 0;
                    }

                    // A row counts as selected only when the current row is also marked selected.
                    // Otherwise the identity fields are set to null so nothing is reselected.
                    TrackLibraryRow selected =
                        trackVenueListGrid.CurrentRow != null &&
                        trackVenueListGrid.CurrentRow.Selected
                            ? trackVenueListGrid.CurrentRow
                                .DataBoundItem as TrackLibraryRow
                            : null;

                    // The selection is stored as folder, source and path together, because the
                    // same folder name can appear under more than one source or path.
                    state.VenueListSelectedFolder =
                        selected == null
                            ? null
                            : selected.Folder;

                    state.VenueListSelectedPhysicalSource =
                        selected == null
                            ? null
                            : selected.PhysicalSource;

                    state.VenueListSelectedPhysicalPath =
                        selected == null
                            ? null
                            : selected.PhysicalPath;

                    state.VenueListSelectedColumnIndex =
                        trackVenueListGrid.CurrentCell == null
                            ? 0
                            : Math.Max(
                                0,
                                trackVenueListGrid
                                    .CurrentCell
                                    .ColumnIndex);
                }

                // List mode stops here. Restore also returns early for List, so these list fields
                // are not reapplied by it.
                return;
            }

            if (trackVenuePanel == null ||
                trackVenuePanel.IsDisposed)
            {
                return;
            }

            // Skip capturing the scroll position while a render has the
            // venue panel hidden.
            if (trackManagerRenderRunning &&
                !trackVenuePanel.Visible)
            {
                return;
            }

            // Stores the offset clamped to the current maximum. For example, a position of 800
            // with a maximum of 700 is saved as 700.
            state.VenueScrollY =
                Math.Max(
                    0,
                    Math.Min(
                        GetTrackManagerMaximumScrollY(),
                        -trackVenuePanel.AutoScrollPosition.Y));

            // Version-grid state is saved only when an expanded venue is recorded and is also in
            // the expanded set.
            if (string.IsNullOrWhiteSpace(state.ExpandedVenue) ||
                !state.ExpandedVenues.Contains(state.ExpandedVenue))
            {
                return;
            }

            // The detail state is looked up by venue together with mode, so each mode keeps its
            // own grid for the same venue.
            TrackManagerVenueDetailState detail =
                GetTrackManagerVenueDetailState(
                    state.ExpandedVenue,
                    mode);

            if (detail == null ||
                detail.Grid == null ||
                detail.Grid.IsDisposed)
            {
                return;
            }

            DataGridView grid = detail.Grid;

            try
            {
                state.VersionFirstDisplayedRow =
                    grid.FirstDisplayedScrollingRowIndex;
            }
            catch
            {
                state.VersionFirstDisplayedRow = -1;
            }

            try
            {
                state.VersionHorizontalOffset =
                    Math.Max(
                        0,
                        grid.HorizontalScrollingOffset);
            }
            catch
            {
                state.VersionHorizontalOffset = 0;
            }

            TrackLibraryRow selectedRow =
                grid.CurrentRow != null && grid.CurrentRow.Selected
                    ? grid.CurrentRow.DataBoundItem as TrackLibraryRow
                    : null;

            state.SelectedFolder =
                selectedRow == null
                    ? null
                    : selectedRow.Folder;

            state.SelectedPhysicalSource =
                selectedRow == null
                    ? null
                    : selectedRow.PhysicalSource;

            state.SelectedPhysicalPath =
                selectedRow == null
                    ? null
                    : selectedRow.PhysicalPath;

            state.SelectedColumnIndex =
                grid.CurrentCell == null
                    ? 0
                    : Math.Max(
                        0,
                        grid.CurrentCell.ColumnIndex);
        }

        /// <summary>
        /// Reapplies a saved state in order: venue panel offset first, then, if the saved venue is
        /// still expanded with a live grid, that grid's scroll position and its selected row. List
        /// mode and a missing panel restore nothing.
        /// </summary>
        private void RestoreTrackManagerViewState(string mode)
        {
            TrackManagerViewState state =
                GetTrackManagerViewState(mode);

            if (string.Equals(
                    NormalizeTrackManagerBrowserMode(
                        state.BrowserMode),
                    "List",
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (trackVenuePanel == null ||
                trackVenuePanel.IsDisposed)
            {
                return;
            }

            int maximumScrollY =
                GetTrackManagerMaximumScrollY();

            // The saved offset is clamped again against the current content, which may be shorter
            // than when the state was saved.
            int scrollY =
                Math.Max(
                    0,
                    Math.Min(
                        state.VenueScrollY,
                        maximumScrollY));

            trackVenuePanel.AutoScrollPosition =
                new Point(0, scrollY);

            // Keeps the pending scroll target equal to the restored position, so a later clamp or
            // timer-driven scroll starts from there.
            trackManagerScrollTarget = scrollY;

            if (string.IsNullOrWhiteSpace(state.ExpandedVenue) ||
                !state.ExpandedVenues.Contains(state.ExpandedVenue))
            {
                return;
            }

            TrackManagerVenueDetailState detail =
                GetTrackManagerVenueDetailState(
                    state.ExpandedVenue,
                    mode);

            // The venue must still be expanded on screen as well as recorded in the state,
            // otherwise its grid is left alone.
            if (detail == null ||
                detail.Grid == null ||
                detail.Grid.IsDisposed ||
                !IsTrackVenueExpanded(state.ExpandedVenue))
            {
                return;
            }

            ActivateTrackManagerGrid(detail.Grid);

            DataGridView grid = detail.Grid;

            // The saved row index is used only if it still lies within the grid, since rows may
            // have changed. Any exception from these scroll setters is swallowed so the selection
            // can still be restored.
            try
            {
                if (state.VersionFirstDisplayedRow >= 0 &&
                    state.VersionFirstDisplayedRow < grid.Rows.Count)
                {
                    grid.FirstDisplayedScrollingRowIndex =
                        state.VersionFirstDisplayedRow;
                }

                grid.HorizontalScrollingOffset =
                    Math.Max(0, state.VersionHorizontalOffset);
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(state.SelectedFolder))
                return;

            // Looks for the first row whose folder matches case-insensitively. Source and path are
            // compared only when they were saved non-blank, and paths are normalized on both sides
            // before comparing.
            foreach (DataGridViewRow row in grid.Rows)
            {
                TrackLibraryRow item =
                    row.DataBoundItem as TrackLibraryRow;

                if (item == null)
                    continue;

                if (!string.Equals(
                        item.Folder,
                        state.SelectedFolder,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(
                        state.SelectedPhysicalSource) &&
                    !string.Equals(
                        item.PhysicalSource,
                        state.SelectedPhysicalSource,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(
                        state.SelectedPhysicalPath) &&
                    !string.Equals(
                        NormalizeTrackPath(item.PhysicalPath),
                        NormalizeTrackPath(state.SelectedPhysicalPath),
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                row.Selected = true;

                // Clamps the saved column to the last existing column. For example, a saved index
                // of 7 on a grid with 5 columns becomes 4.
                int columnIndex =
                    Math.Min(
                        state.SelectedColumnIndex,
                        Math.Max(0, grid.Columns.Count - 1));

                // The clamped index is mapped to a visible column. A negative result leaves the
                // row selected without moving the current cell.
                int visibleColumnIndex =
                    VisibleTrackManagerColumnIndex(columnIndex);

                if (visibleColumnIndex < 0)
                    return;

                grid.CurrentCell =
                    row.Cells[visibleColumnIndex];

                return;
            }
        }
    }
}
