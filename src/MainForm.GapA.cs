using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        // Group A: paths, modes, tabs, Track Manager lifecycle (gaps.md section 6)

        /// <summary>
        /// Full path without a trailing separator, or "" for a blank value. Unlike
        /// NormalizeTrackPath it lets a malformed path throw, so the preferences check can report it.
        /// </summary>
        private string NormalizeDirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Same as NormalizeDirectoryPath but never throws, for stored values that may be invalid.
        /// </summary>
        private string SafeNormalizeDirectoryPath(string path)
        {
            return NormalizeTrackPath(path);
        }

        /// <summary>
        /// True only when path lies strictly below root. Equal paths return false, which callers
        /// test separately. The trailing separator stops "Tracks2" from matching "Tracks".
        /// </summary>
        private bool IsPathInsideRoot(string path, string root)
        {
            string normalizedPath = SafeNormalizeDirectoryPath(path);
            string normalizedRoot = SafeNormalizeDirectoryPath(root);
            if (normalizedPath.Length == 0 || normalizedRoot.Length == 0)
                return false;
            return normalizedPath.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the path roots (drive letters on Windows), so folder moves between the two
        /// stay renames.
        /// </summary>
        private bool ArePathsOnSameVolume(string left, string right)
        {
            string leftRoot = Path.GetPathRoot(left);
            return !string.IsNullOrEmpty(leftRoot) && string.Equals(leftRoot, Path.GetPathRoot(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The "NRSG Deactivated Tracks" folder beside the Active folder used by Managed mode. It
        /// runs on every keystroke, so an unrooted or malformed path gives "" instead of throwing.
        /// </summary>
        private string SuggestedManagedDeactivatedFolder(string activePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(activePath) || !Path.IsPathRooted(activePath.Trim()))
                    return "";
                string parent = Path.GetDirectoryName(NormalizeDirectoryPath(activePath.Trim()));
                return string.IsNullOrEmpty(parent) ? "" : Path.Combine(parent, "NRSG Deactivated Tracks");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Maps a stored mode to its constant, ignoring case. Anything unknown falls back to
        /// Managed, the same default the preferences dialog shows.
        /// </summary>
        private string NormalizeTrackManagerMode(string mode)
        {
            string trimmed = (mode ?? "").Trim();
            foreach (string known in new[] { TrackManagerModeManaged, TrackManagerModeCustom, TrackManagerModeExternal, TrackManagerModeSeasonOnly })
            {
                if (string.Equals(trimmed, known, StringComparison.OrdinalIgnoreCase))
                    return known;
            }
            return TrackManagerModeManaged;
        }

        private bool IsTrackManagerExternalMode()
        {
            return NormalizeTrackManagerMode(trackManagerManagementMode) == TrackManagerModeExternal;
        }

        /// <summary>
        /// True when a Track Manager mode is chosen and its folders pass the same rules as the
        /// preferences dialog. Managed and Custom modes also need the Deactivated folder to exist.
        /// </summary>
        private bool IsTrackManagerConfigurationReady()
        {
            string mode = NormalizeTrackManagerMode(trackManagerManagementMode);
            if (mode == TrackManagerModeSeasonOnly)
                return false;
            bool needsDeactivatedPath = mode != TrackManagerModeExternal;
            string error;
            return ValidateTrackManagerPreferencePaths(trackLibraryFolderBox.Text, activeTracksFolderBox.Text, deactivatedTracksFolderBox.Text, needsDeactivatedPath, out error)
                && (!needsDeactivatedPath || Directory.Exists(deactivatedTracksFolderBox.Text.Trim()));
        }

        /// <summary>
        /// Switches the primary tab. The tab gate does not reopen the setup dialog while it is
        /// already open, because ShowTrackManagerPreferences holds trackManagerPreferencesOpen.
        /// </summary>
        private void SelectPrimaryTab(int index)
        {
            primaryTabs.SelectedIndex = index;
        }

        /// <summary>
        /// Where the row's folder sits, or would sit, in the Active Tracks folder. Returns "" when
        /// the Active folder or the track folder name cannot form a valid path.
        /// </summary>
        private string GetExpectedActiveTrackPath(TrackLibraryRow row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Folder))
                return "";
            try
            {
                string activeRoot = NormalizeDirectoryPath(activeTracksFolderBox.Text.Trim());
                return activeRoot.Length == 0 ? "" : Path.Combine(activeRoot, row.Folder);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A new path under "_NRSG Conflicts" in the Deactivated folder for a copy moved aside. The
        /// timestamp plus six GUID characters keeps each copy distinct; the scanner skips this
        /// folder, so parked copies are never listed as tracks.
        /// </summary>
        private string BuildConflictBackupPath(string deactivatedRoot, string folder)
        {
            string conflictsRoot = Path.Combine(deactivatedRoot, "_NRSG Conflicts");
            Directory.CreateDirectory(conflictsRoot);
            string conflictId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            return Path.Combine(conflictsRoot, folder + " - " + conflictId);
        }

        /// <summary>
        /// Moves a folder as one rename. Directory.Move throws when the destination already exists
        /// or is on another volume, so nothing is overwritten or half-copied. Callers run it on a
        /// worker with Task.Run.
        /// </summary>
        private void MoveDirectoryPreservingData(string source, string destination)
        {
            Directory.Move(source, destination);
        }

        /// <summary>
        /// Copies the whole folder tree, empty subfolders included, reporting 0-100 by file count.
        /// Existing files are never overwritten and any failure throws to the caller, which runs it
        /// on a worker and cleans up the partial copy.
        /// </summary>
        private void CopyDirectorySaferWithProgress(string source, string destination, IProgress<int> progress)
        {
            Func<string, string> targetFor = path => Path.Combine(destination, path.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            Directory.CreateDirectory(destination);
            foreach (string directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(targetFor(directory));
            string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            for (int index = 0; index < files.Length; index++)
            {
                File.Copy(files[index], targetFor(files[index]), false);
                if (progress != null)
                    progress.Report((index + 1) * 100 / files.Length);
            }
            if (progress != null)
                progress.Report(100);
        }

        /// <summary>
        /// One-row version of ReconcileKnownTrackManagerAvailabilityFromFileSystem. Each path is
        /// kept only while its folder exists and matches the row's identity, then availability is
        /// recomputed. Returns true when an Active folder exists.
        /// </summary>
        private bool SyncTrackActiveStateFromFileSystem(TrackLibraryRow row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Folder))
                return false;
            if (!string.IsNullOrWhiteSpace(row.LibraryPath) && Directory.Exists(row.LibraryPath))
            {
                string currentSignature = BuildTrackIdentitySignature(row.LibraryPath);
                if (string.IsNullOrWhiteSpace(row.IdentitySignature))
                {
                    row.IdentitySignature = currentSignature;
                    trackManagerIdentityUpgradeRequired = true;
                }
                else if (!string.IsNullOrWhiteSpace(currentSignature) && !IdentitySignaturesCompatible(row.IdentitySignature, currentSignature))
                {
                    trackManagerIdentityUpgradeRequired = true;
                    row.CopyMismatch = true;
                    row.CopyWarning = "The archived folder contents changed since the cached index was created. Refresh Tracks before moving this track.";
                }
            }
            else if (!string.IsNullOrWhiteSpace(row.LibraryPath)) row.LibraryPath = null;

            // A same-named folder in the root wins when its contents match the identity, or when
            // there is no identity yet. Otherwise the current path is kept only while it still
            // exists and matches.
            Func<string, string, string> recheck = delegate(string root, string currentPath)
            {
                try
                {
                    string expected = !string.IsNullOrWhiteSpace(root) && Directory.Exists(root) ? Path.Combine(root, row.Folder) : "";
                    if (expected.Length > 0 && Directory.Exists(expected))
                    {
                        bool matches = string.IsNullOrWhiteSpace(row.IdentitySignature) || TrackPathMatchesIdentity(row, expected);
                        if (!matches || string.IsNullOrWhiteSpace(row.IdentitySignature)) trackManagerIdentityUpgradeRequired = true;
                        return matches ? expected : null;
                    }
                    return !string.IsNullOrWhiteSpace(currentPath) && Directory.Exists(currentPath) && TrackPathMatchesIdentity(row, currentPath) ? currentPath : null;
                }
                catch { return null; }
            };
            row.ActivePath = recheck(savedActiveTracksFolder, row.ActivePath);
            row.DeactivatedPath = recheck(savedDeactivatedTracksFolder, row.DeactivatedPath);
            UpdateTrackRowAvailability(row);
            return !string.IsNullOrWhiteSpace(row.ActivePath);
        }

        /// <summary>
        /// Checks that the row has an Active folder that still matches its identity and that a
        /// Deactivated Tracks folder exists. On false, rejection holds the text to show.
        /// </summary>
        private bool ValidateDeactivationMove(TrackLibraryRow row, out string activePath, out string destination, out string rejection)
        {
            activePath = "";
            destination = "";
            rejection = "";
            if (row == null || string.IsNullOrWhiteSpace(row.Folder) || string.IsNullOrWhiteSpace(row.ActivePath) || !Directory.Exists(row.ActivePath))
            {
                rejection = "No matching folder is available in Active Tracks. Refresh Tracks and try again.";
                return false;
            }
            if (!string.IsNullOrWhiteSpace(row.IdentitySignature) && !TrackPathMatchesIdentity(row, row.ActivePath))
            {
                rejection = "The Active Tracks folder no longer matches this track version. Refresh Tracks and inspect the conflict before continuing.";
                return false;
            }
            string deactivatedRoot = SafeNormalizeDirectoryPath(deactivatedTracksFolderBox.Text);
            if (deactivatedRoot.Length == 0 || !Directory.Exists(deactivatedRoot))
            {
                rejection = "Choose a valid Deactivated Tracks folder in Preferences first.";
                return false;
            }
            activePath = row.ActivePath;
            destination = Path.Combine(deactivatedRoot, row.Folder);
            return true;
        }

        /// <summary>
        /// Reactivates the selected track when a Deactivated copy exists, otherwise copies it in
        /// from the Archive Library.
        /// </summary>
        private void AddSelectedTrackToActive()
        {
            TrackLibraryRow row = SelectedTrackManagerRow();
            TrackLibraryRow actionRow = ResolveTrackManagerActionRow(row);
            if (actionRow == null)
                return;
            bool hasDeactivatedCopy = !string.IsNullOrWhiteSpace(actionRow.DeactivatedPath) && Directory.Exists(actionRow.DeactivatedPath);
            RunSingleTrackManagerAction(row, hasDeactivatedCopy ? "Reactivate" : "Activate");
        }

        private void RemoveSelectedTrackFromActive()
        {
            RunSingleTrackManagerAction(SelectedTrackManagerRow(), "Deactivate");
        }

        /// <summary>
        /// Runs one Activate, Reactivate or Deactivate through the batch path as a batch of one,
        /// with the batch's confirmation, status progress and index refresh afterwards.
        /// </summary>
        private async void RunSingleTrackManagerAction(TrackLibraryRow row, string action)
        {
            if (row == null)
                return;
            bool deactivating = action == "Deactivate";
            if (deactivating)
            {
                string confirm = "Deactivate " + (row.Folder ?? "this track") + "?" + Environment.NewLine + Environment.NewLine
                    + "The active track folder will be moved to Deactivated Tracks. Any edits made to the active copy will be preserved." + Environment.NewLine + Environment.NewLine
                    + "If a previous deactivated copy already exists, NRSG will preserve that older copy before moving the current active folder.";
                if (MessageBox.Show(this, confirm, "Deactivate Track", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }

            string done = deactivating ? "deactivated" : action == "Reactivate" ? "reactivated" : "activated";
            BeginStatusProgress((deactivating ? "Deactivating " : action == "Reactivate" ? "Reactivating " : "Activating ") + (row.Folder ?? "track") + "...", false);
            try
            {
                string failure = await ExecuteTrackManagerBatchActionAsync(row, action, 0, 1);
                FinalizeArchiveBackupIndexUpdates();
                await RequestVenueBrowserRefreshAsync();
                if (string.IsNullOrWhiteSpace(failure))
                {
                    EndStatusProgress((row.Folder ?? "Track") + " " + done + ".");
                    return;
                }
                EndStatusProgress((row.Folder ?? "Track") + " could not be " + done + ".");
                MessageBox.Show(this, failure, "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                EndStatusProgress("Track action stopped.");
                MessageBox.Show(this, "The operation could not finish. No folder was intentionally deleted." + Environment.NewLine + Environment.NewLine + ex.Message, "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenSelectedTrackManagerFolder()
        {
            OpenTrackRowFolder(SelectedTrackManagerRow());
        }

        /// <summary>
        /// Sort rank by physical source: Library before Active before Deactivated, anything else last.
        /// </summary>
        private int SourcePreference(TrackLibraryRow row)
        {
            return string.Equals(row.PhysicalSource, "Library", StringComparison.OrdinalIgnoreCase) ? 0
                : string.Equals(row.PhysicalSource, "Active", StringComparison.OrdinalIgnoreCase) ? 1
                : string.Equals(row.PhysicalSource, "Deactivated", StringComparison.OrdinalIgnoreCase) ? 2 : 3;
        }

        /// <summary>
        /// Drops the row's paths from the Season Generator signature map, so the next load re-reads
        /// those folders instead of reusing the cached entry.
        /// </summary>
        private void InvalidateSeasonGeneratorCachedTrack(TrackLibraryRow row)
        {
            if (row == null) return;
            foreach (string path in new[] { row.LibraryPath, row.ActivePath, row.DeactivatedPath })
            {
                string normalized = NormalizeTrackPath(path);
                if (normalized.Length > 0) seasonGeneratorTrackSignatures.Remove(normalized);
            }
        }
    }
}
