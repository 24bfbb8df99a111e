/*
 * Keeps the Track Manager's in-memory list of track rows in step with three folder roots: library,
 * active and deactivated. On first open, a quick check builds a keyed inventory of the folders on
 * disk and compares it with one built from the cached rows. A full scan starts only when the two
 * differ or an identity or creator refresh is pending. The full scan does discovery, copy pairing
 * and per-folder reuse-or-rescan on a background thread and reports progress back to the UI. It
 * then compares the result with a snapshot of the previous rows and rebuilds caches and the
 * browser only when they differ. Shared flags such as trackManagerScanInProgress and
 * trackManagerInventoryVerificationRunning stop the two entry points from overlapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing.Drawing2D;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Fire-and-forget async void: all exceptions are caught below so none escape to the
        /// caller, and the verified flag limits the work to one successful check per session.
        /// </summary>
        private async void VerifyTrackManagerInventoryOnFirstOpen()
        {
            // Does nothing once this session is verified, while another verification is awaiting
            // its background task, or while a full scan is running.
            if (trackManagerInventoryVerifiedThisSession || trackManagerInventoryVerificationRunning || trackManagerScanInProgress)
            {
                return;
            }

            if (!IsTrackManagerConfigurationReady())
            {
                return;
            }

            // Set before the first await, so a second call made while the disk walk is in flight
            // returns at the guard above.
            trackManagerInventoryVerificationRunning = true;

            try
            {
                // The folder boxes are read here on the UI thread, and only the plain strings are
                // captured by the background delegate.
                string libraryRoot = trackLibraryFolderBox.Text.Trim();
                string activeRoot = activeTracksFolderBox.Text.Trim();
                string deactivatedRoot = deactivatedTracksFolderBox.Text.Trim();

                // The comparison below uses SetEquals, so this set matches only if it yields the
                // same prefix-plus-normalized-path strings that the disk walk produces.
                HashSet<string> cachedInventory = BuildTrackInventorySet(trackManagerAllRows);

                HashSet<string> currentInventory = await Task.Run(delegate
                {
                    // Case-insensitive keys mean a folder whose path differs only in letter case
                    // does not count as an inventory change.
                    HashSet<string> inventory = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (Directory.Exists(libraryRoot))
                    {
                        // A root that does not exist adds nothing; if a root was removed, its
                        // cached entries then make the sets differ.
                        foreach (string folder in DistinctTrackPaths(FindTrackFolders(libraryRoot, null, "library")))
                        {
                            // The root prefix makes a move between roots visible: a folder that
                            // moved from active to deactivated changes "A|path" into "D|path", so
                            // the sets no longer match even though the folder count is the same.
                            inventory.Add("L|" + NormalizeTrackPath(folder));
                        }
                    }

                    if (Directory.Exists(activeRoot))
                    {
                        foreach (string folder in DistinctTrackPaths(FindTrackFolders(activeRoot, null, "active")))
                        {
                            inventory.Add("A|" + NormalizeTrackPath(folder));
                        }
                    }

                    if (Directory.Exists(deactivatedRoot))
                    {
                        foreach (string folder in DistinctTrackPaths(FindTrackFolders(deactivatedRoot, null, "deactivated")))
                        {
                            inventory.Add("D|" + NormalizeTrackPath(folder));
                        }
                    }

                    return inventory;
                });

                // A pending identity or creator refresh forces a full scan even when the physical
                // inventory matches exactly.
                if (!cachedInventory.SetEquals(currentInventory)
                    || trackManagerIdentityUpgradeRequired
                    || trackManagerCreatorUpgradeRequired)
                {
                    LogTrackManagerBreadcrumb(
                        "inventory-change-detected",
                        "Cached="
                        + cachedInventory.Count.ToString(CultureInfo.InvariantCulture)
                        + "; Disk="
                        + currentInventory.Count.ToString(CultureInfo.InvariantCulture)
                        + "; IdentityRefresh="
                        + DiagnosticYesNo(trackManagerIdentityUpgradeRequired)
                        + "; CreatorRefresh="
                        + DiagnosticYesNo(trackManagerCreatorUpgradeRequired));

                    // When several reasons apply, the message shows the creator refresh first,
                    // then the identity refresh, then a plain folder change.
                    statusLabel.Text = trackManagerCreatorUpgradeRequired
                        ? "Updating Creator classifications from track-local evidence..."
                        : trackManagerIdentityUpgradeRequired
                            ? "Verifying track identities and physical locations..."
                            : "Track folders changed outside NRSG — refreshing Track Manager automatically...";

                    // Marked as verified before the scan starts, so later calls to this method do
                    // not trigger a second automatic refresh this session.
                    trackManagerInventoryVerifiedThisSession = true;
                    ScanTrackManagerFolders();
                }
                else
                {
                    LogTrackManagerBreadcrumb(
                        "inventory-verified",
                        "Physical folder inventory and identity cache are current");
                    trackManagerInventoryVerifiedThisSession = true;
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged. If the failure happens before the
                // verified flag is set, a later call can try the check again.
                LogTrackManagerBreadcrumb(
                    "inventory-verify-error",
                    ex.GetType().Name);
            }
            finally
            {
                // Always cleared, so a failed or finished check never blocks later verification
                // attempts.
                trackManagerInventoryVerificationRunning = false;
            }
        }

        /// <summary>
        /// Async void entry point for a full refresh; the progress flag makes a second request
        /// while one is running a no-op with a status message.
        /// </summary>
        private async void ScanTrackManagerFolders()
        {
            if (trackManagerScanInProgress)
            {
                statusLabel.Text = "Track Manager is already scanning folders...";
                return;
            }

            string libraryRoot = trackLibraryFolderBox.Text.Trim();
            string activeRoot = activeTracksFolderBox.Text.Trim();
            string deactivatedRoot = deactivatedTracksFolderBox.Text.Trim();
            // Each root is checked on its own, and the scan goes ahead as long as at least one of
            // the three exists.
            bool hasLibrary = Directory.Exists(libraryRoot);
            bool hasActive = Directory.Exists(activeRoot);
            bool hasDeactivated = Directory.Exists(deactivatedRoot);

            if (!hasLibrary && !hasActive && !hasDeactivated)
            {
                MessageBox.Show(this, "Open Preferences and choose valid Track Archive and Active Tracks folders first.", "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Set before any await, so the guard above and the verification method both see the
            // scan as running from this point on.
            trackManagerScanInProgress = true;
            Stopwatch refreshWatch = Stopwatch.StartNew();
            // Captured by the progress handler and touched only from the UI thread, because the
            // Progress instance is created on the UI thread and posts its callbacks there.
            int lastReportedPercent = -1;
            // The venue panel is disabled for the whole scan and re-enabled in the finally block,
            // so rows cannot be edited while the list is replaced.
            trackVenuePanel.Enabled = false;
            this.UseWaitCursor = false;
            trackManagerProgressText.Text = "Refreshing track library...";
            trackManagerProgressText.Visible = true;
            trackManagerProgress.Style = ProgressBarStyle.Marquee;
            trackManagerProgress.MarqueeAnimationSpeed = 22;
            trackManagerProgress.Visible = true;
            statusLabel.Text = "Refreshing Track Manager in the background...";
            BeginStatusProgress("Refreshing Track Manager...", true);

            try
            {
                Progress<TrackScanProgress> progress = new Progress<TrackScanProgress>(delegate(TrackScanProgress info)
                {
                    // Reports from parallel workers can be posted out of order, so an older
                    // percentage is dropped. For example, a late 30 after 40 is ignored, while
                    // negative percentages (indeterminate phases) always pass.
                    if (info.Percent >= 0 && info.Percent < lastReportedPercent)
                    {
                        return;
                    }

                    if (info.Percent >= 0)
                    {
                        lastReportedPercent = info.Percent;
                    }

                    statusLabel.Text = info.Message;
                    trackManagerProgressText.Text = info.Message;
                    UpdateStatusProgress(info.Message, info.Percent);

                    if (info.Percent >= 0)
                    {
                        trackManagerProgress.Style = ProgressBarStyle.Continuous;
                        // Clamps the value into 0..100 before assigning it to the progress bar.
                        trackManagerProgress.Value = Math.Max(0, Math.Min(100, info.Percent));
                    }
                    else
                    {
                        trackManagerProgress.Style = ProgressBarStyle.Marquee;
                    }
                });

                // Captured now because the flag is cleared later, after the scan, while the choice
                // about saving the cache still depends on its earlier value.
                bool creatorUpgradeWasRequired = trackManagerCreatorUpgradeRequired;

                // Cloned so the background scan and the later equivalence test work on copies,
                // never on the live list the UI is showing.
                List<TrackLibraryRow> reuseSnapshot = trackManagerAllRows
                    .Select(CloneTrackLibraryRow)
                    .ToList();

                // Blanking SourceSignature keeps these rows out of the reuse index, so every
                // non-manual row is rescanned. Rows whose creator was set by hand stay reusable.
                // The blanked values also stay in the snapshot that the comparison below uses.
                if (creatorUpgradeWasRequired)
                {
                    foreach (TrackLibraryRow row in reuseSnapshot.Where(delegate(TrackLibraryRow currentRow)
                    {
                        return currentRow != null && !currentRow.CreatorManual;
                    }))
                    {
                        row.SourceSignature = "";
                    }
                }

                // Only captured strings, flags, the progress sink and the cloned snapshot go to
                // the worker thread, so no controls are touched off the UI thread.
                TrackManagerScanResult scanResult = await Task.Run(delegate
                {
                    return BuildTrackManagerRows(
                        libraryRoot,
                        activeRoot,
                        deactivatedRoot,
                        hasLibrary,
                        hasActive,
                        hasDeactivated,
                        progress,
                        reuseSnapshot);
                });

                // Compares with the snapshot taken before the scan, not with trackManagerAllRows,
                // so the creator-refresh blanking above is part of the baseline.
                bool changed = !TrackManagerRowsEquivalent(
                    reuseSnapshot,
                    scanResult.Rows);

                // The folders just scanned are saved as preferences whether or not anything
                // changed.
                savedTrackLibraryFolder = libraryRoot;
                savedActiveTracksFolder = activeRoot;
                savedDeactivatedTracksFolder = deactivatedRoot;
                SavePreferences();

                if (!changed)
                {
                    // Normal everyday case: the physical folders and track identity
                    // signatures are unchanged, so the browser is not rebuilt.

                    refreshWatch.Stop();
                    // Even with no change, the session is marked loaded and verified and both
                    // refresh flags are cleared, so the first-open check will not request another
                    // scan.
                    trackManagerLoadedOnce = true;
                    trackManagerInventoryVerifiedThisSession = true;
                    trackManagerIdentityUpgradeRequired = false;
                    trackManagerCreatorUpgradeRequired = false;

                    if (creatorUpgradeWasRequired)
                    {
                        // In the unchanged case the cache is written only when a creator refresh
                        // had been pending.
                        SaveTrackManagerCache();
                    }

                    string noChanges = string.Format(
                        "No track changes found — checked {0} versions in {1:0.0}s ({2} reused).",
                        scanResult.Rows.Count,
                        refreshWatch.Elapsed.TotalSeconds,
                        scanResult.Reused);

                    statusLabel.Text = noChanges;
                    trackManagerProgressText.Text = noChanges;
                    // Filter choices are refreshed even though the row list was left as it was.
                    RefreshTrackManagerFilterChoices();
                    // A render time of 0 and changed=false are logged because the browser was not
                    // redrawn.
                    WriteTrackManagerPerformanceLog(
                        scanResult,
                        0,
                        refreshWatch.ElapsedMilliseconds,
                        false);
                    // Returning from inside try still runs the finally block, which hides the
                    // progress UI, re-enables the panel and clears the scan flag.
                    return;
                }

                // The existing list instance is refilled rather than replaced, so anything that
                // holds a reference to trackManagerAllRows sees the new rows.
                trackManagerAllRows.Clear();
                trackManagerAllRows.AddRange(scanResult.Rows);
                // The projection and duplicate-verification caches are cleared after the rows
                // change and before the path index and render caches are rebuilt from the new
                // list.
                InvalidateTrackManagerProjectionCaches();
                InvalidateTrackManagerExactDuplicateVerification();
                trackManagerInventoryVerifiedThisSession = true;
                trackManagerIdentityUpgradeRequired = false;
                trackManagerCreatorUpgradeRequired = false;
                RebuildTrackManagerPathIndex();
                PruneInstalledTrackEntryCache();
                PrepareTrackManagerRenderCachesForRefresh();
                trackManagerLoadedOnce = true;

                // Only new/rescanned tracks update the metadata file.
                if (scanResult.ChangedRows.Count > 0)
                {
                    foreach (TrackLibraryRow changedTrack in scanResult.ChangedRows)
                    {
                        UpdateTrackMetadataRecord(changedTrack);
                    }
                    SaveTrackMetadataJson();
                }

                // The row cache and the surface scanner's cache are both persisted before the
                // browser is redrawn.
                SaveTrackManagerCache();
                Nr2003SurfaceScanner.FlushPersistentCache();
                RefreshTrackManagerFilterChoices();

                // Marked as rendered before the await, and the panel stays disabled until the
                // finally block runs after rendering completes.
                trackManagerBrowserRendered = true;
                Stopwatch renderWatch = Stopwatch.StartNew();
                await ShowVenueBrowserAsync();
                renderWatch.Stop();
                refreshWatch.Stop();
                string refreshed = string.Format(
                    "Track Manager loaded {0} versions in {1:0.0}s — {2} reused, {3} rescanned.",
                    trackManagerAllRows.Count,
                    refreshWatch.Elapsed.TotalSeconds,
                    scanResult.Reused,
                    scanResult.Rescanned);
                statusLabel.Text = refreshed;
                WriteTrackManagerPerformanceLog(scanResult, renderWatch.ElapsedMilliseconds, refreshWatch.ElapsedMilliseconds, true);
            }
            catch (Exception ex)
            {
                // The failure is reported, and the status text set here is what EndStatusProgress
                // shows in the finally block.
                MessageBox.Show(this, "The Track Manager could not finish scanning.\r\n\r\n" + ex.Message, "Track Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                statusLabel.Text = "Track Manager scan failed.";
            }
            finally
            {
                // Runs on success, on the unchanged early return and on failure, always restoring
                // the progress UI, the panel and the scan flags.
                trackManagerProgress.Visible = false;
                trackManagerProgressText.Visible = false;
                trackManagerProgress.Value = 0;
                EndStatusProgress(statusLabel.Text);
                trackVenuePanel.Enabled = true;
                trackManagerScanInProgress = false;
                trackManagerSourceChangeRenderPending = false;

                // Duplicate verification is queued only once a scan has loaded rows at least once,
                // including after a failed scan that followed an earlier successful one.
                if (trackManagerLoadedOnce)
                {
                    QueueTrackManagerExactDuplicateVerification();
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread. It finds folders under each existing root, pairs copies of one
        /// track across the roots into work items, and reuses or rescans each item in parallel. The
        /// resulting rows are then deduplicated, checked for conflicts, given creators and venues,
        /// and sorted.
        /// </summary>
        private TrackManagerScanResult BuildTrackManagerRows(string libraryRoot, string activeRoot, string deactivatedRoot, bool hasLibrary, bool hasActive, bool hasDeactivated, IProgress<TrackScanProgress> progress, List<TrackLibraryRow> reuseSnapshot)
        {
            TrackManagerScanResult result = new TrackManagerScanResult();
            // Cached rows are indexed under each of their non-empty normalized paths, so a work
            // item can find its old row through whichever copy it uses as its key.
            Dictionary<string, TrackLibraryRow> reusableRows = BuildReusableTrackRowIndex(reuseSnapshot);
            Stopwatch discoveryWatch = Stopwatch.StartNew();
            // A percentage of -1 tells the UI handler to show an indeterminate marquee during
            // discovery.
            progress.Report(new TrackScanProgress(-1, "Discovering active track folders..."));
            // A missing root gives an empty list, so the pairing steps below need no null checks.
            List<string> activeFolders = hasActive ? FindTrackFolders(activeRoot, progress, "active") : new List<string>();
            progress.Report(new TrackScanProgress(-1, "Discovering deactivated track folders..."));
            List<string> deactivatedFolders = hasDeactivated ? FindTrackFolders(deactivatedRoot, progress, "deactivated") : new List<string>();
            progress.Report(new TrackScanProgress(-1, "Discovering library track folders..."));
            List<string> libraryFolders = hasLibrary ? FindTrackFolders(libraryRoot, progress, "library") : new List<string>();
            result.DiscoveryMilliseconds = discoveryWatch.ElapsedMilliseconds;

            List<string> libraryFoldersDistinct = DistinctTrackPaths(libraryFolders);
            activeFolders = DistinctTrackPaths(activeFolders);
            deactivatedFolders = DistinctTrackPaths(deactivatedFolders);

            progress.Report(new TrackScanProgress(-1, "Matching physical copies by folder and core track identity..."));
            List<PhysicalTrackCandidate> libraryCandidates = BuildPhysicalTrackCandidates(libraryFoldersDistinct, "Library");
            List<PhysicalTrackCandidate> activeCandidates = BuildPhysicalTrackCandidates(activeFolders, "Active");
            List<PhysicalTrackCandidate> deactivatedCandidates = BuildPhysicalTrackCandidates(deactivatedFolders, "Deactivated");

            // Grouping by folder name, case-insensitively, means pairing looks only at copies with
            // the same folder name under the other roots.
            Dictionary<string, List<PhysicalTrackCandidate>> activeByFolder = activeCandidates
                .GroupBy(delegate(PhysicalTrackCandidate candidate) { return candidate.Folder; }, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(delegate(IGrouping<string, PhysicalTrackCandidate> group) { return group.Key; }, delegate(IGrouping<string, PhysicalTrackCandidate> group) { return group.ToList(); }, StringComparer.OrdinalIgnoreCase);

            Dictionary<string, List<PhysicalTrackCandidate>> deactivatedByFolder = deactivatedCandidates
                .GroupBy(delegate(PhysicalTrackCandidate candidate) { return candidate.Folder; }, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(delegate(IGrouping<string, PhysicalTrackCandidate> group) { return group.Key; }, delegate(IGrouping<string, PhysicalTrackCandidate> group) { return group.ToList(); }, StringComparer.OrdinalIgnoreCase);

            // These sets record which active and deactivated copies a work item has already
            // claimed, so the later loops do not emit the same copy twice.
            HashSet<string> consumedActivePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> consumedDeactivatedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<TrackScanWorkItem> workItems = new List<TrackScanWorkItem>();

            // Library copies are handled first: each becomes exactly one work item, together with
            // any same-folder active or deactivated copy it can claim. For example, folder X
            // present in the library and in active yields one item that carries both paths.
            foreach (PhysicalTrackCandidate libraryCandidate in libraryCandidates)
            {
                List<PhysicalTrackCandidate> sameFolderActive;
                // TryGetValue leaves the list null when no copy has this folder name, and that
                // null goes straight to ClaimCompatibleCandidate.
                activeByFolder.TryGetValue(libraryCandidate.Folder, out sameFolderActive);
                PhysicalTrackCandidate activeCandidate = ClaimCompatibleCandidate(sameFolderActive, libraryCandidate.IdentitySignature, consumedActivePaths);

                List<PhysicalTrackCandidate> sameFolderDeactivated;
                deactivatedByFolder.TryGetValue(libraryCandidate.Folder, out sameFolderDeactivated);
                PhysicalTrackCandidate deactivatedCandidate = ClaimCompatibleCandidate(sameFolderDeactivated, libraryCandidate.IdentitySignature, consumedDeactivatedPaths);

                workItems.Add(new TrackScanWorkItem {
                    Folder = libraryCandidate.Folder,
                    LibraryPath = libraryCandidate.Path,
                    ActivePath = activeCandidate == null ? null : activeCandidate.Path,
                    DeactivatedPath = deactivatedCandidate == null ? null : deactivatedCandidate.Path,
                    LibraryRoot = libraryRoot,
                    DeactivatedRoot = deactivatedRoot,
                    IdentitySignature = libraryCandidate.IdentitySignature });
            }

            // Active copies that no library item claimed become their own items, with LibraryPath
            // null, and may still pick up a matching deactivated copy.
            foreach (PhysicalTrackCandidate activeCandidate in activeCandidates)
            {
                string normalizedActive = NormalizeTrackPath(activeCandidate.Path);
                if (consumedActivePaths.Contains(normalizedActive)) continue;

                // Marked as consumed here, so a repeated path later in this list is skipped.
                consumedActivePaths.Add(normalizedActive);

                List<PhysicalTrackCandidate> sameFolderDeactivated;
                deactivatedByFolder.TryGetValue(activeCandidate.Folder, out sameFolderDeactivated);
                PhysicalTrackCandidate deactivatedCandidate = ClaimCompatibleCandidate(sameFolderDeactivated, activeCandidate.IdentitySignature, consumedDeactivatedPaths);

                workItems.Add(new TrackScanWorkItem {
                    Folder = activeCandidate.Folder,
                    LibraryPath = null,
                    ActivePath = activeCandidate.Path,
                    DeactivatedPath = deactivatedCandidate == null ? null : deactivatedCandidate.Path,
                    LibraryRoot = libraryRoot,
                    DeactivatedRoot = deactivatedRoot,
                    IdentitySignature = activeCandidate.IdentitySignature });
            }

            // Whatever deactivated copies remain unclaimed become items with only a deactivated
            // path.
            foreach (PhysicalTrackCandidate deactivatedCandidate in deactivatedCandidates)
            {
                string normalizedDeactivated = NormalizeTrackPath(deactivatedCandidate.Path);
                if (consumedDeactivatedPaths.Contains(normalizedDeactivated)) continue;

                consumedDeactivatedPaths.Add(normalizedDeactivated);

                workItems.Add(new TrackScanWorkItem {
                    Folder = deactivatedCandidate.Folder,
                    LibraryPath = null,
                    ActivePath = null,
                    DeactivatedPath = deactivatedCandidate.Path,
                    LibraryRoot = libraryRoot,
                    DeactivatedRoot = deactivatedRoot,
                    IdentitySignature = deactivatedCandidate.IdentitySignature });
            }

            // The stopwatch is restarted so MetadataMilliseconds measures only reuse, scanning and
            // post-processing, separately from discovery.
            discoveryWatch.Restart();
            // Bags are used because workers add rows at the same time; they keep no order, which
            // is why the rows are sorted at the end.
            ConcurrentBag<TrackLibraryRow> scannedRows = new ConcurrentBag<TrackLibraryRow>();
            ConcurrentBag<TrackLibraryRow> changedRows = new ConcurrentBag<TrackLibraryRow>();
            int completed = 0;
            int reusedCount = 0;
            int rescannedCount = 0;
            // Caps parallelism at 4 threads on machines with 8 or more processors, 3 on those with
            // 4 to 7, and the processor count otherwise. For example, 16 processors give 4, 6 give
            // 3 and 2 give 2.
            int concurrency = Environment.ProcessorCount;
            concurrency = concurrency >= 8 ? 4 : (concurrency >= 4 ? 3 : Math.Max(1, concurrency));
            ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = concurrency };

            Parallel.ForEach(workItems, parallelOptions, delegate(TrackScanWorkItem item)
            {
                TrackLibraryRow row;
                // A true result means the cached row was cloned and updated; a false result means
                // a new row was built, and it is counted as rescanned and recorded as changed.
                if (TryReuseTrackLibraryRow(item.Folder, item.LibraryPath, item.ActivePath, item.DeactivatedPath, item.IdentitySignature, item.LibraryRoot, reusableRows, out row))
                {
                    Interlocked.Increment(ref reusedCount);
                }
                else
                {
                    Interlocked.Increment(ref rescannedCount);
                    changedRows.Add(row);
                }

                scannedRows.Add(row);
                // Interlocked.Increment returns the new total, so each item gets a distinct value
                // even when threads finish together.
                int current = Interlocked.Increment(ref completed);

                // Progress is reported on every tenth item and on the last. With 25 items, reports
                // go out at 10, 20 and 25, showing 40, 80 and 100 percent.
                if ((current % 10) == 0 || current == workItems.Count)
                {
                    int reusedSnapshot = Volatile.Read(ref reusedCount);
                    int rescannedSnapshot = Volatile.Read(ref rescannedCount);
                    progress.Report(new TrackScanProgress(
                        workItems.Count == 0 ? 100 : ((current * 100) / workItems.Count),
                        "Checking track metadata " + current + " / " + workItems.Count + " — " + reusedSnapshot + " unchanged, " + rescannedSnapshot + " rescanned..."));
                }
            });

            // The counters are read after Parallel.ForEach has returned, when every worker has
            // finished.
            result.Reused = reusedCount;
            result.Rescanned = rescannedCount;
            result.ChangedRows = changedRows.ToList();
            // Rows are deduplicated before folder-identity conflicts are marked, so conflicts are
            // judged on the final set.
            result.Rows = DeduplicateTrackManagerRows(scannedRows).ToList();
            MarkFolderIdentityConflicts(result.Rows);

            // Creator names are consolidated only when something was rescanned, so a fully reused
            // scan keeps its cached creators.
            if (result.Rescanned > 0)
            {
                ConsolidateCreatorNames(result.Rows);
            }

            ResolveTrackManagerFacilityVenues(result.Rows);
            // Sorting by venue and then folder gives a stable order, whatever order the parallel
            // bag held the rows in.
            result.Rows = result.Rows
                .OrderBy(delegate(TrackLibraryRow row) { return row.Venue; }, StringComparer.OrdinalIgnoreCase)
                .ThenBy(delegate(TrackLibraryRow row) { return row.Folder; }, StringComparer.OrdinalIgnoreCase)
                .ToList();
            result.MetadataMilliseconds = discoveryWatch.ElapsedMilliseconds;
            // The last report is always 100, even when there were no work items and the loop
            // reported nothing.
            progress.Report(new TrackScanProgress(100, "Track index ready — " + result.Reused + " unchanged, " + result.Rescanned + " rescanned."));
            return result;
        }

        /// <summary>
        /// Builds the reuse index: rows with no SourceSignature are left out and so can never be
        /// reused. Each other row is entered under each of its non-empty paths, and a later row
        /// with the same path replaces an earlier one.
        /// </summary>
        private Dictionary<string, TrackLibraryRow> BuildReusableTrackRowIndex(IEnumerable<TrackLibraryRow> rows)
        {
            Dictionary<string, TrackLibraryRow> reusableRows = new Dictionary<string, TrackLibraryRow>(StringComparer.OrdinalIgnoreCase);
            // A null sequence gives an empty index, so every item is then rescanned.
            if (rows == null) return reusableRows;

            foreach (TrackLibraryRow row in rows)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.SourceSignature)) continue;

                string libraryKey = NormalizeTrackPath(row.LibraryPath);
                string activeKey = NormalizeTrackPath(row.ActivePath);
                string deactivatedKey = NormalizeTrackPath(row.DeactivatedPath);

                if (libraryKey.Length > 0) { reusableRows[libraryKey] = row; }
                if (activeKey.Length > 0) { reusableRows[activeKey] = row; }
                if (deactivatedKey.Length > 0) { reusableRows[deactivatedKey] = row; }
            }

            return reusableRows;
        }

        private bool TryReuseTrackLibraryRow(string folder, string libraryPath, string activePath, string deactivatedPath, string identitySignature, string libraryRoot, Dictionary<string, TrackLibraryRow> reusableRows, out TrackLibraryRow row)
        {
            // The key copy is chosen as active first, then deactivated, then library. A track in
            // both the library and active is therefore looked up and signed through its active
            // path.
            string representativePath = activePath ?? deactivatedPath ?? libraryPath;
            string normalizedRepresentative = NormalizeTrackPath(representativePath);
            string signature = Nr2003SurfaceScanner.BuildTrackSignature(representativePath);
            TrackLibraryRow existing;

            // A row is reused only when the key path and the fresh signature are both non-empty,
            // the path is in the index, and the stored signature matches exactly, case included.
            if (normalizedRepresentative.Length > 0 && signature.Length > 0 && reusableRows != null && reusableRows.TryGetValue(normalizedRepresentative, out existing) && string.Equals(existing.SourceSignature, signature, StringComparison.Ordinal))
            {
                // The cached row is cloned rather than edited, and its paths and identity are
                // replaced with the current pairing, because copies may have moved between roots
                // since the cache was written.
                row = CloneTrackLibraryRow(existing);
                row.Folder = folder;
                row.LibraryPath = libraryPath;
                row.ActivePath = activePath;
                row.DeactivatedPath = deactivatedPath;
                row.IdentitySignature = identitySignature;
                // Availability is recalculated after the new paths are set, since it depends on
                // which copies now exist.
                UpdateTrackRowAvailability(row);
                row.SourceSignature = signature;
                ApplyMetadataOverrides(row);

                // Stock-track detection runs again only for rows not already flagged, so a row
                // once detected as stock keeps that flag and ID.
                if (!row.IsPapyrusStock)
                {
                    string detectedPapyrusId;
                    row.IsPapyrusStock = TryDetectPapyrusStockTrack(representativePath, out detectedPapyrusId);
                    row.PapyrusStockId = row.IsPapyrusStock ? detectedPapyrusId : "";
                }

                NormalizeKnownCreatorAffixesForManager(row);
                row.Venue = RepairKnownManagerVenueAlias(row);

                // Differences are recalculated from the row's current fields, since other rows for
                // the same folder may have changed.
                row.Differences = DescribeTrackDifferences(folder, row.TrackVersion, row.TrackType, row.Season, row.Surface);
                return true;
            }

            // Without a library copy the creator cannot come from the library path, so it is
            // "Unknown". The new row keeps the fresh signature, even when it is empty.
            string creator = string.IsNullOrWhiteSpace(libraryPath) ? "Unknown" : CreatorFromLibraryPath(libraryRoot, libraryPath);
            row = CreateTrackLibraryRow(folder, libraryPath, activePath, deactivatedPath, creator, signature, identitySignature);
            return false;
        }

        /// <summary>
        /// Copies each listed field into a new row, and a null input gives null. Any field not
        /// listed here is left at its default in the copy.
        /// </summary>
        private static TrackLibraryRow CloneTrackLibraryRow(TrackLibraryRow row)
        {
            return row == null ? null : new TrackLibraryRow
            {
                Active = row.Active,
                Venue = row.Venue,
                VenueName = row.VenueName,
                TrackVersion = row.TrackVersion,
                Differences = row.Differences,
                Season = row.Season,
                Creator = row.Creator,
                CreatorSource = row.CreatorSource,
                CreatorConfidence = row.CreatorConfidence,
                CreatorManual = row.CreatorManual,
                TrackType = row.TrackType,
                Surface = row.Surface,
                SurfaceSource = row.SurfaceSource,
                SurfaceManual = row.SurfaceManual,
                ChassisTypeCode = row.ChassisTypeCode,
                ChassisType = row.ChassisType,
                IsFantasy = row.IsFantasy,
                IsPapyrusStock = row.IsPapyrusStock,
                PapyrusStockId = row.PapyrusStockId,
                Folder = row.Folder,
                Status = row.Status,
                Rating = row.Rating,
                Notes = row.Notes,
                LibraryPath = row.LibraryPath,
                ActivePath = row.ActivePath,
                DeactivatedPath = row.DeactivatedPath,
                IdentitySignature = row.IdentitySignature,
                PhysicalSource = row.PhysicalSource,
                PhysicalPath = row.PhysicalPath,
                PhysicalRelativePath = row.PhysicalRelativePath,
                IsPhysicalCopyProjection = row.IsPhysicalCopyProjection,
                IsMainPhysicalFolderRow = row.IsMainPhysicalFolderRow,
                CopyMismatch = row.CopyMismatch,
                CopyWarning = row.CopyWarning,
                CopyLocationsSummary = row.CopyLocationsSummary,
                PhysicalCopyCount = row.PhysicalCopyCount,
                SurfaceHint = row.SurfaceHint,
                SourceSignature = row.SourceSignature,
                Location = row.Location,
                TrackLength = row.TrackLength,
                VenueResolutionConfidence = row.VenueResolutionConfidence,
                VenueResolutionReason = row.VenueResolutionReason
            };
        }

        /// <summary>
        /// The result does not depend on order, because both sides are turned into sorted state
        /// lines before SequenceEqual compares them.
        /// </summary>
        private static bool TrackManagerRowsEquivalent(IEnumerable<TrackLibraryRow> left, IEnumerable<TrackLibraryRow> right)
        {
            List<string> leftState = BuildTrackManagerStateLines(left);
            List<string> rightState = BuildTrackManagerStateLines(right);
            return leftState.SequenceEqual(rightState, StringComparer.Ordinal);
        }

        /// <summary>
        /// Each non-null row becomes one line of fields joined by the U+001F unit separator, with
        /// null strings as empty and paths normalized. TrackLength uses the "R" round-trip format
        /// so that even a small length change alters the line. Fields not listed, such as
        /// PhysicalPath, SurfaceHint or the venue-resolution fields, do not affect equivalence.
        /// </summary>
        private static List<string> BuildTrackManagerStateLines(IEnumerable<TrackLibraryRow> rows)
        {
            if (rows == null) return new List<string>();
            return rows
                .Where(delegate(TrackLibraryRow row) { return row != null; })
                .Select(delegate(TrackLibraryRow row)
                {
                    return string.Join("\u001F", new string[] {
                        row.Active ? "1" : "0",
                        row.Venue ?? "",
                        row.VenueName ?? "",
                        row.TrackVersion ?? "",
                        row.Differences ?? "",
                        row.Season ?? "",
                        row.Creator ?? "",
                        row.CreatorSource ?? "",
                        row.CreatorConfidence ?? "",
                        row.CreatorManual ? "1" : "0",
                        row.TrackType ?? "",
                        row.Surface ?? "",
                        row.SurfaceSource ?? "",
                        row.SurfaceManual ? "1" : "0",
                        row.ChassisTypeCode.ToString(CultureInfo.InvariantCulture),
                        row.ChassisType ?? "",
                        row.IsFantasy ? "1" : "0",
                        row.IsPapyrusStock ? "1" : "0",
                        row.PapyrusStockId ?? "",
                        row.Folder ?? "",
                        row.Status ?? "",
                        row.Rating.ToString(CultureInfo.InvariantCulture),
                        row.Notes ?? "",
                        NormalizeTrackPath(row.LibraryPath),
                        NormalizeTrackPath(row.ActivePath),
                        NormalizeTrackPath(row.DeactivatedPath),
                        row.IdentitySignature ?? "",
                        row.CopyMismatch ? "1" : "0",
                        row.CopyWarning ?? "",
                        row.SourceSignature ?? "",
                        row.Location ?? "",
                        row.TrackLength.ToString("R", CultureInfo.InvariantCulture)
                    });
                })
                .OrderBy(delegate(string value) { return value; }, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Appends one tab-separated line per refresh: timestamp, changed/unchanged, row count,
        /// reused, rescanned, discovery ms, metadata ms, render ms and total ms. A null result logs
        /// zeros for its columns.
        /// </summary>
        private static void WriteTrackManagerPerformanceLog(TrackManagerScanResult result, long renderMilliseconds, long totalMilliseconds, bool changed)
        {
            try
            {
                string logPath = Path.Combine(PortableDataStore.LogsDirectory, "track_manager_performance.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                // When the log is larger than 1 MiB (1048576 bytes), it is emptied before the new
                // line is appended.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 1048576L) File.WriteAllText(logPath, "", new UTF8Encoding(false));
                string line = string.Join("\t", new string[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), changed ? "changed" : "unchanged", (result == null ? 0 : result.Rows.Count).ToString(CultureInfo.InvariantCulture), (result == null ? 0 : result.Reused).ToString(CultureInfo.InvariantCulture), (result == null ? 0 : result.Rescanned).ToString(CultureInfo.InvariantCulture), (result == null ? 0L : result.DiscoveryMilliseconds).ToString(CultureInfo.InvariantCulture), (result == null ? 0L : result.MetadataMilliseconds).ToString(CultureInfo.InvariantCulture), renderMilliseconds.ToString(CultureInfo.InvariantCulture), totalMilliseconds.ToString(CultureInfo.InvariantCulture) });
                // Any error while logging is swallowed, so a log problem can never fail or
                // interrupt a scan.
                File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
