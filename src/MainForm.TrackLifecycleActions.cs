/*
 * Decides which lifecycle action (Activate, Reactivate, Deactivate) applies to a track row and
 * carries it out by moving or copying its folder between the Active Tracks, Deactivated Tracks and
 * Archive Library folders. TrackManagerPrimaryActionText is both the label shown for a row and the
 * key the batch path filters on, so its strings must match the action names exactly. The
 * single-row path re-reads disk state and then hands off to AddSelectedTrackToActive or
 * RemoveSelectedTrackFromActive. The batch path awaits ExecuteTrackManagerBatchActionAsync for one
 * row at a time, then runs the cache, index and save steps once at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Draws a one-pixel ThemeBrandRed outline around a selected row after its default
        /// painting.
        /// </summary>
        private void TrackVersionGrid_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null || grid.IsDisposed) return;
            // Header rows (index -1) are skipped, and nothing is drawn unless the row is selected
            // and the grid has a current cell.
            if (e.RowIndex < 0 || grid.CurrentCell == null || !grid.Rows[e.RowIndex].Selected) return;
            int left = 1;
            // Math.Max keeps the right edge from falling left of the left edge on a very narrow
            // grid: a client width of 2 gives 0, which becomes 1.
            int right = Math.Max(left, grid.ClientSize.Width - 2);
            int top = e.RowBounds.Top;
            // RowBounds.Bottom is exclusive, so one is subtracted to stay inside the row; Math.Max
            // guards against a zero-height row.
            int bottom = Math.Max(top, e.RowBounds.Bottom - 1);
            using (Pen pen = new Pen(ThemeBrandRed, 1f))
            {
                e.Graphics.DrawLine(pen, left, top, right, top);
                e.Graphics.DrawLine(pen, left, bottom, right, bottom);
                e.Graphics.DrawLine(pen, left, top, left, bottom);
                e.Graphics.DrawLine(pen, right, top, right, bottom);
            }
        }
        /// <summary>
        /// The order of checks decides the result: read-only and external-mode rows never reach the
        /// folder checks. A main physical folder row whose PhysicalSource is neither Active nor
        /// Deactivated falls through to the flag and path checks below.
        /// </summary>
        private string TrackManagerPrimaryActionText(TrackLibraryRow row)
        {
            if (row == null) return "Unavailable";
            if (row.IsPhysicalCopyProjection) return "Read Only";
            if (IsTrackManagerExternalMode()) return "Manage Externally";
            if (row.IsMainPhysicalFolderRow)
            {
                if (string.Equals(row.PhysicalSource, "Active", StringComparison.OrdinalIgnoreCase)) return "Deactivate";
                if (string.Equals(row.PhysicalSource, "Deactivated", StringComparison.OrdinalIgnoreCase)) return "Reactivate";
            }
            // The Active flag wins over any stored paths. A row that is not active but has both a
            // DeactivatedPath and a LibraryPath gets "Reactivate", not "Activate".
            if (row.Active) return "Deactivate";
            if (!string.IsNullOrWhiteSpace(row.DeactivatedPath)) return "Reactivate";
            if (!string.IsNullOrWhiteSpace(row.LibraryPath)) return "Activate";
            return "Unavailable";
        }

        /// <summary>
        /// Builds the status text in three tiers: physical source for main folder rows, then the
        /// stored Status mapped to canonical casing, then a guess from the paths.
        /// </summary>
        private static string TrackManagerStatusText(TrackLibraryRow row)
        {
            if (row == null) return "Unknown";
            if (row.IsMainPhysicalFolderRow)
            {
                if (string.Equals(row.PhysicalSource, "Active", StringComparison.OrdinalIgnoreCase)) return "Active";
                if (string.Equals(row.PhysicalSource, "Deactivated", StringComparison.OrdinalIgnoreCase)) return "Deactivated";
            }

            // A null Status becomes an empty string, so the three comparisons simply fail and the
            // path checks decide.
            string normalizedStatus = row.Status ?? "";
            if (string.Equals(normalizedStatus, "Active", StringComparison.OrdinalIgnoreCase)) return "Active";
            if (string.Equals(normalizedStatus, "Deactivated", StringComparison.OrdinalIgnoreCase)) return "Deactivated";
            if (string.Equals(normalizedStatus, "Archive Only", StringComparison.OrdinalIgnoreCase)) return "Archive Only";

            // Unlike the action text, a non-blank ActivePath alone is enough to count the row as
            // Active here.
            if (row.Active || !string.IsNullOrWhiteSpace(row.ActivePath)) return "Active";
            if (!string.IsNullOrWhiteSpace(row.DeactivatedPath)) return "Deactivated";
            if (!string.IsNullOrWhiteSpace(row.LibraryPath)) return "Archive Only";
            return "Unknown";
        }
        private void PerformSelectedTrackPrimaryAction()
        {
            TrackLibraryRow row = SelectedTrackManagerRow();
            // Copy projections are read-only, so no action runs for them.
            if (row == null || row.IsPhysicalCopyProjection) return;

            if (IsTrackManagerExternalMode())
            {
                // In external mode nothing is moved. The track counts as located when a main
                // folder row comes from Active, or comes from Library while flagged Active; any
                // other row uses its Active flag.
                bool located = row.IsMainPhysicalFolderRow
                    ? string.Equals(row.PhysicalSource, "Active", StringComparison.OrdinalIgnoreCase)
                        || (string.Equals(row.PhysicalSource, "Library", StringComparison.OrdinalIgnoreCase) && row.Active)
                    : row.Active;
                ShowExternalManagementInstructions(row, located);
                return;
            }

            // The row the action runs on can be a different object from the displayed row, and the
            // disk state is read from that resolved row.
            TrackLibraryRow actionRow = ResolveTrackManagerActionRow(row);
            if (actionRow == null) return;
            // The returned flag says whether an active folder was found on disk. The caches are
            // cleared and the grid repainted before acting, so it shows the refreshed state.
            bool hasActivePath = SyncTrackActiveStateFromFileSystem(actionRow);
            InvalidateTrackManagerPhysicalStateCaches();
            trackVersionGrid.Invalidate();

            // A main folder row from Active is deactivated only if its folder still exists;
            // otherwise the user is asked to refresh.
            if (row.IsMainPhysicalFolderRow && string.Equals(row.PhysicalSource, "Active", StringComparison.OrdinalIgnoreCase))
            {
                if (hasActivePath) RemoveSelectedTrackFromActive();
                else MessageBox.Show(this, "That Active Tracks folder is no longer available. Refresh Tracks before trying again.", "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A main folder row from Deactivated always goes to reactivation without further disk
            // checks here.
            if (row.IsMainPhysicalFolderRow && string.Equals(row.PhysicalSource, "Deactivated", StringComparison.OrdinalIgnoreCase))
            {
                AddSelectedTrackToActive();
                return;
            }

            // For other rows the disk decides: an existing active folder means deactivate,
            // whatever the row's Active flag said.
            if (hasActivePath)
            {
                RemoveSelectedTrackFromActive();
                return;
            }

            // Both candidate sources must exist as directories, not merely be set, before
            // activation is attempted.
            bool hasInactiveCopy = (!string.IsNullOrWhiteSpace(actionRow.DeactivatedPath) && Directory.Exists(actionRow.DeactivatedPath))
                || (!string.IsNullOrWhiteSpace(actionRow.LibraryPath) && Directory.Exists(actionRow.LibraryPath));
            if (hasInactiveCopy) AddSelectedTrackToActive();
            else MessageBox.Show(this, "No matching track folder is available in Deactivated Tracks or Archive Library.", "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs Activate, Reactivate or Deactivate on the List view's selected rows, or on the given
        /// rows when a single-row action passes its own.
        /// </summary>
        private async void PerformSelectedTrackBatchAction(string requestedAction, List<TrackLibraryRow> rows = null)
        {
            // A null action becomes an empty string, which fails the checks below and returns
            // quietly.
            requestedAction = requestedAction ?? "";
            if (!string.Equals(requestedAction, "Activate", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(requestedAction, "Reactivate", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(requestedAction, "Deactivate", StringComparison.OrdinalIgnoreCase))
                return;
            // Without explicit rows, the action needs the List view grid to be present and
            // visible.
            if (rows == null && (trackVenueListGrid == null || trackVenueListGrid.IsDisposed || !trackVenueListGrid.Visible)) return;
            if (IsTrackManagerExternalMode())
            {
                MessageBox.Show(this, "Batch Activate, Deactivate, and Reactivate are unavailable in External Management mode.", "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only rows whose current label equals the requested action are kept. For example,
            // with five selected rows of which three are active and two archive-only, "Deactivate"
            // processes just the three.
            List<TrackLibraryRow> selected = (rows ?? SelectedTrackManagerRows(trackVenueListGrid))
                .Where(row => row != null && !row.IsPhysicalCopyProjection && string.Equals(TrackManagerPrimaryActionText(row), requestedAction, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (selected.Count == 0)
            {
                // The past tense is made by appending "d" to the lowercased action, e.g.
                // "activate" becomes "activated".
                MessageBox.Show(this, "None of the selected tracks can currently be " + requestedAction.ToLowerInvariant() + "d.", "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (string.Equals(requestedAction, "Deactivate", StringComparison.OrdinalIgnoreCase))
            {
                string confirm = "Deactivate " + selected.Count.ToString(CultureInfo.InvariantCulture) + " selected tracks?" + Environment.NewLine + Environment.NewLine
                    + "Each active track folder will be moved to Deactivated Tracks. Any edits made to the active copies will be preserved." + Environment.NewLine + Environment.NewLine
                    + "If a previous deactivated copy already exists, NRSG will preserve that older copy before moving the current active folder.";
                // Button2 makes No the default, so pressing Enter does not start a deactivation.
                if (MessageBox.Show(this, confirm, "Deactivate Selected Tracks", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }

            string verb = string.Equals(requestedAction, "Deactivate", StringComparison.OrdinalIgnoreCase) ? "Deactivating"
                : string.Equals(requestedAction, "Reactivate", StringComparison.OrdinalIgnoreCase) ? "Reactivating" : "Activating";
            int succeeded = 0;
            List<string> failures = new List<string>();
            // The grid is disabled so the selection cannot change during the awaits; the finally
            // block restores its earlier Enabled state.
            bool previousEnabled = trackVenueListGrid.Enabled;
            trackVenueListGrid.Enabled = false;
            BeginStatusProgress(verb + " selected tracks...", false);
            try
            {
                // Items run one after another, each awaited before the next. A null or blank
                // return counts as success; anything else is a reason added to the failure list.
                for (int index = 0; index < selected.Count; index++)
                {
                    TrackLibraryRow item = selected[index];
                    // Shows progress at the start of each item: item index 2 of 4 shows 50
                    // percent.
                    int iPercent = index * 100 / Math.Max(1, selected.Count);
                    UpdateStatusProgress(verb + " " + (index + 1).ToString(CultureInfo.InvariantCulture) + " of " + selected.Count.ToString(CultureInfo.InvariantCulture) + ": " + (item.Folder ?? "track") + "...", iPercent);
                    string failure = await ExecuteTrackManagerBatchActionAsync(item, requestedAction, index, selected.Count);
                    if (string.IsNullOrWhiteSpace(failure)) succeeded++;
                    else failures.Add((item.Folder ?? "Track") + ": " + failure);
                }

                // The refresh and save steps run once after the loop, even if some items failed,
                // because successful moves already changed rows and disk.
                MarkFolderIdentityConflicts(trackManagerAllRows);
                RebuildTrackManagerPathIndex();
                InvalidateTrackManagerProjectionCaches();
                InvalidateTrackManagerExactDuplicateVerification();
                SaveTrackManagerCache();
                RefreshTrackManagerFilterChoices();
                await RequestVenueBrowserRefreshAsync();
                QueueTrackManagerExactDuplicateVerification();

                string action = string.Equals(requestedAction, "Deactivate", StringComparison.OrdinalIgnoreCase) ? "deactivated" : string.Equals(requestedAction, "Reactivate", StringComparison.OrdinalIgnoreCase) ? "reactivated" : "activated";
                string result = succeeded.ToString(CultureInfo.InvariantCulture) + " track" + (succeeded == 1 ? "" : "s") + " " + action + ".";
                if (failures.Count > 0) result += " " + failures.Count.ToString(CultureInfo.InvariantCulture) + " could not be processed.";
                EndStatusProgress(result);
                if (failures.Count > 0)
                {
                    // At most ten failures are listed, followed by a count of the rest.
                    List<string> shown = failures.Take(10).ToList();
                    string details = string.Join(Environment.NewLine, shown.ToArray());
                    if (failures.Count > shown.Count) details += Environment.NewLine + "...and " + (failures.Count - shown.Count).ToString(CultureInfo.InvariantCulture) + " more.";
                    MessageBox.Show(this, result + Environment.NewLine + Environment.NewLine + details, "Batch Track Manager Action", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Anything that throws out of the loop or the refresh steps ends up here, and the
                // progress display is closed.
                EndStatusProgress("Batch track action stopped.");
                MessageBox.Show(this, "The batch operation could not finish. No folder was intentionally deleted." + Environment.NewLine + Environment.NewLine + ex.Message, "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The grid may have been disposed while the awaits were pending, so it is checked
                // before being re-enabled.
                if (trackVenueListGrid != null && !trackVenueListGrid.IsDisposed) trackVenueListGrid.Enabled = previousEnabled;
            }
        }
        /// <summary>
        /// Returns null on success or a user-facing reason on failure. Move and copy errors are
        /// caught and returned as messages rather than thrown.
        /// </summary>
        private async Task<string> ExecuteTrackManagerBatchActionAsync(TrackLibraryRow displayRow, string requestedAction, int itemIndex, int totalItems)
        {
            if (displayRow == null) return "The selected row is no longer available.";
            TrackLibraryRow row = ResolveTrackManagerActionRow(displayRow);
            if (row == null) return "The track could not be resolved to a physical folder.";
            SyncTrackActiveStateFromFileSystem(row);
            // When the resolved row is a separate object, its refreshed paths are copied to the
            // displayed row, so the label check below sees the current disk state.
            if (!object.ReferenceEquals(displayRow, row))
            {
                displayRow.LibraryPath = row.LibraryPath;
                displayRow.ActivePath = row.ActivePath;
                displayRow.DeactivatedPath = row.DeactivatedPath;
                UpdateTrackRowAvailability(displayRow);
            }
            // Rejects an item whose state changed since the batch was built, e.g. a row that
            // became active because of an earlier item.
            if (!string.Equals(TrackManagerPrimaryActionText(displayRow), requestedAction, StringComparison.OrdinalIgnoreCase)) return "Its status changed before the batch reached it. Refresh Tracks and try again.";

            // Maps per-track progress into the whole batch: itemIndex 1 of 4 at 50 percent gives
            // (100 + 50) / 4 = 37.
            Func<int, int> overallPercent = delegate(int perTrackPercent)
            {
                int clamped = Math.Max(0, Math.Min(100, perTrackPercent));
                return Math.Max(0, Math.Min(100, ((itemIndex * 100) + clamped) / Math.Max(1, totalItems)));
            };
            Action<string, int> report = delegate(string detail, int perTrackPercent)
            {
                UpdateStatusProgress(
                    (string.Equals(requestedAction, "Deactivate", StringComparison.OrdinalIgnoreCase) ? "Deactivating "
                        : string.Equals(requestedAction, "Reactivate", StringComparison.OrdinalIgnoreCase) ? "Reactivating " : "Activating ")
                    + (itemIndex + 1).ToString(CultureInfo.InvariantCulture) + " of " + totalItems.ToString(CultureInfo.InvariantCulture) + ": " + (row.Folder ?? "track") + detail,
                    overallPercent(perTrackPercent));
            };

            if (string.Equals(requestedAction, "Deactivate", StringComparison.OrdinalIgnoreCase))
            {
                string activePath;
                string destination;
                string rejection;
                // The validation either supplies the active source and deactivated destination, or
                // returns the rejection text as this item's failure.
                if (!ValidateDeactivationMove(row, out activePath, out destination, out rejection)) return rejection;
                // An existing deactivated copy is first moved to a backup path so the destination
                // is free and the older copy is kept.
                bool archiveExistingDeactivatedCopy = Directory.Exists(destination);
                string previousBackup = null;
                try
                {
                    report("...", 10);
                    string deactivatedParent = NormalizeDirectoryPath(deactivatedTracksFolderBox.Text);
                    if (archiveExistingDeactivatedCopy)
                    {
                        previousBackup = BuildConflictBackupPath(deactivatedParent, row.Folder);
                        await Task.Run(delegate { MoveDirectoryPreservingData(destination, previousBackup); });
                        report("... preserving previous deactivated copy", 45);
                    }
                    await Task.Run(delegate { MoveDirectoryPreservingData(activePath, destination); });
                    // The row's paths are updated only after the move completes; on failure the
                    // catch re-reads them from disk instead.
                    row.ActivePath = null;
                    row.DeactivatedPath = destination;
                    UpdateTrackRowAvailability(row);
                    if (!object.ReferenceEquals(displayRow, row))
                    {
                        displayRow.ActivePath = null;
                        displayRow.DeactivatedPath = destination;
                        UpdateTrackRowAvailability(displayRow);
                    }
                    report("... complete", 100);
                    return null;
                }
                catch (Exception ex)
                {
                    // If the backup was made but the active folder never reached the destination,
                    // the backup is moved back. Errors from that step are swallowed so the
                    // original message is returned.
                    if (!string.IsNullOrWhiteSpace(previousBackup) && Directory.Exists(previousBackup) && !Directory.Exists(destination))
                    {
                        try { MoveDirectoryPreservingData(previousBackup, destination); } catch { }
                    }
                    // The row is re-read from disk so it reflects whatever state the failed move
                    // left behind.
                    SyncTrackActiveStateFromFileSystem(row);
                    return ex.Message;
                }
            }

            // Activation and reactivation both need a valid Active Tracks folder and a computed
            // destination path.
            if (!Directory.Exists(activeTracksFolderBox.Text.Trim())) return "Choose a valid Active Tracks folder first.";
            string destinationPath = GetExpectedActiveTrackPath(row);
            if (destinationPath.Length == 0) return "The Active Tracks destination path is invalid.";
            // An existing destination counts as already active when the row has no identity
            // signature or the folder matches it. Otherwise it is a name clash with a different
            // track.
            if (Directory.Exists(destinationPath))
            {
                if (string.IsNullOrWhiteSpace(row.IdentitySignature) || TrackPathMatchesIdentity(row, destinationPath))
                {
                    SyncTrackActiveStateFromFileSystem(row);
                    return "That exact track is already Active.";
                }
                return "A different physical track already uses this folder name in Active Tracks.";
            }

            bool reactivating = string.Equals(requestedAction, "Reactivate", StringComparison.OrdinalIgnoreCase);
            // Reactivation takes its source from Deactivated Tracks, activation from the Archive
            // Library.
            string source = reactivating ? row.DeactivatedPath : row.LibraryPath;
            if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source)) return reactivating ? "The matching Deactivated Tracks folder is no longer available." : "The matching Archive Library folder is no longer available.";
            if (!string.IsNullOrWhiteSpace(row.IdentitySignature) && !TrackPathMatchesIdentity(row, source)) return "The source folder no longer matches this track version. Refresh Tracks and inspect the conflict before continuing.";

            try
            {
                // Reactivation moves the folder, so the deactivated copy is gone. Activation
                // copies it, so the archive copy stays.
                if (reactivating)
                {
                    report("...", 15);
                    await Task.Run(delegate { MoveDirectoryPreservingData(source, destinationPath); });
                    row.DeactivatedPath = null;
                    report("... complete", 100);
                }
                else
                {
                    // Files are listed first so the total is known before copying starts.
                    string[] files = await Task.Run(delegate { return Directory.GetFiles(source, "*", SearchOption.AllDirectories); });
                    // Math.Max(1) prevents division by zero for an empty source folder, whose
                    // progress jumps straight to complete.
                    int totalFiles = Math.Max(1, files.Length);
                    int completedFiles = 0;
                    await Task.Run(delegate
                    {
                        // The destination is created up front, so an empty source still yields an
                        // active folder.
                        Directory.CreateDirectory(destinationPath);
                        foreach (string file in files)
                        {
                            // The relative path comes from stripping the source prefix and any
                            // leading separators, which rebuilds the same tree under the
                            // destination.
                            string relative = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            string target = Path.Combine(destinationPath, relative);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            File.Copy(file, target, true);
                            // completedFiles is changed only by this background loop; the copy in
                            // completed is what each progress callback captures.
                            int completed = ++completedFiles;
                            int perTrackPercent = completed * 100 / totalFiles;
                            try
                            {
                                // BeginInvoke sends progress to the UI thread without waiting. A
                                // failure to post is ignored so the copy continues.
                                BeginInvoke(new Action(delegate { report("... " + completed.ToString(CultureInfo.InvariantCulture) + " / " + totalFiles.ToString(CultureInfo.InvariantCulture), perTrackPercent); }));
                            }
                            catch { }
                        }
                    });
                    report("... complete", 100);
                }

                // ActivePath is set only after the move or copy has finished without an exception.
                row.ActivePath = destinationPath;
                UpdateTrackRowAvailability(row);
                if (!object.ReferenceEquals(displayRow, row))
                {
                    displayRow.ActivePath = destinationPath;
                    if (reactivating) displayRow.DeactivatedPath = null;
                    UpdateTrackRowAvailability(displayRow);
                }
                return null;
            }
            catch (Exception ex)
            {
                // Only a failed activation deletes the partial copy; its archive source was never
                // touched. A failed reactivation leaves the folders as the move left them.
                if (!reactivating) { try { if (Directory.Exists(destinationPath)) Directory.Delete(destinationPath, true); } catch { } }
                SyncTrackActiveStateFromFileSystem(row);
                return ex.Message;
            }
        }
    }
}
