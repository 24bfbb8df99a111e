/*
 * Turns the loaded track rows into one card per physical folder for the Library, Active or
 * Deactivated view, caches each source's list, and hides copies that have been proven
 * byte-identical to another copy of the same track. BuildMainTrackManagerPhysicalRows groups rows
 * by relationship key and clones one row per distinct source path. It fills that clone's other
 * locations from sibling rows. QueueTrackManagerExactDuplicateVerification snapshots all three
 * sources on the UI thread and fingerprints folders on a worker. It publishes the resulting
 * hidden-path set only if the verification generation has not moved meanwhile. Invalidation raises
 * that generation and clears the fingerprints and hidden set, which makes the next queue call
 * verify again.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        // A relationship groups leftover copies of the same track across Library, Active,
        // and Deactivated; each projected card then represents exactly one physical path.
        private static string TrackManagerRelationshipKey(TrackLibraryRow row)
        {
            // A null row gets the empty key. Rows that carry a stable identity share one key
            // across all locations, whatever their paths are, for example "<folder
            // key>|identity=<token>".
            if (row == null) return "";
            string folderKey = TrackMetadataKey(row.Folder);
            string identity = StableIdentityToken(row.IdentitySignature);
            if (identity.Length > 0) return folderKey + "|identity=" + identity;
            // Without an identity, rows only group when the path FirstUseful picks from Library,
            // Active and Deactivated (offered in that order) is the same after normalization.
            string path = NormalizeTrackPath(FirstUseful(row.LibraryPath, row.ActivePath, row.DeactivatedPath));
            return folderKey + "|physical=" + path;
        }

        private void InvalidateTrackManagerPhysicalRowsCache()
        {
            // The next CachedMainTrackManagerPhysicalRows call rebuilds the list and reapplies the
            // current hidden-path set, so this must run whenever that set changes.
            trackManagerPhysicalRowsCache.Clear();
        }

        private void InvalidateTrackManagerPhysicalStateCaches()
        {
            // Physical rows and search text are cleared together, so a search never runs against
            // text cached for rows that no longer exist.
            InvalidateTrackManagerPhysicalRowsCache();
            trackManagerSearchTextCache.Clear();
        }

        private void InvalidateTrackManagerExactDuplicateVerification()
        {
            // The generation is raised before the cache is cleared, so a fingerprint still being
            // hashed from before the clear is not stored afterwards.
            trackManagerExactDuplicateVerificationGeneration++;
            lock (trackManagerExactFolderFingerprintLock)
                trackManagerExactFolderFingerprintCache.Clear();
            // Clearing the hidden set makes every copy visible again until a new verification run
            // publishes its result.
            trackManagerVerifiedExactDuplicateHiddenPaths.Clear();
            // Resetting the completed marker lets QueueTrackManagerExactDuplicateVerification pass
            // its already-done check and run for the new generation.
            trackManagerExactDuplicateVerificationCompletedGeneration = -1;
        }

        private void InvalidateTrackManagerProjectionCaches()
        {
            InvalidateTrackManagerPhysicalStateCaches();
            // Filter metadata is also marked unprepared, so a projection reset forces it to be
            // rebuilt as well.
            trackManagerFilterMetadataPrepared = false;
        }

        private List<TrackLibraryRow> CachedMainTrackManagerPhysicalRows(string source)
        {
            // A blank source is cached and built as "Library". Any other text is passed through
            // unchanged as both cache key and source.
            string cacheKey = string.IsNullOrWhiteSpace(source) ? "Library" : source;
            List<TrackLibraryRow> cached;
            // A stored null entry counts as a miss and is rebuilt.
            if (trackManagerPhysicalRowsCache.TryGetValue(cacheKey, out cached) && cached != null) return cached;
            cached = BuildMainTrackManagerPhysicalRows(trackManagerAllRows, cacheKey).ToList();
            // Hidden paths are filtered once, at build time, so a cached list keeps the hidden set
            // it was built with until the cache is invalidated.
            cached = ApplyVerifiedExactDuplicateTrackManagerBrowserRows(cached);
            trackManagerPhysicalRowsCache[cacheKey] = cached;
            return cached;
        }

        private bool IsTrackManagerNrsgTracksPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string baseFolder = savedTrackLibraryFolder;
            // The saved setting wins, and the folder text box is only a fallback when nothing is
            // saved. With no base folder at all, no path counts as inside.
            if (string.IsNullOrWhiteSpace(baseFolder) && trackLibraryFolderBox != null) baseFolder = trackLibraryFolderBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(baseFolder)) return false;
            try
            {
                string nrsgFolder = NormalizeTrackPath(Path.Combine(baseFolder, "NRSG Tracks"));
                string candidate = NormalizeTrackPath(path);
                return nrsgFolder.Length > 0 && candidate.Length > 0 &&
                    (string.Equals(candidate, nrsgFolder, StringComparison.OrdinalIgnoreCase) ||
                     candidate.StartsWith(nrsgFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        private bool IsTrackManagerContentMismatchBackupPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string baseFolder = savedTrackLibraryFolder;
            if (string.IsNullOrWhiteSpace(baseFolder) && trackLibraryFolderBox != null) baseFolder = trackLibraryFolderBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(baseFolder)) return false;
            try
            {
                // Example: with base "C:\Lib", the folder "C:\Lib\NRSG Tracks\Content Mismatch
                // Backups\Daytona" is inside. The same separator check as the NRSG test applies.
                string toolBackupFolder = NormalizeTrackPath(Path.Combine(baseFolder, "NRSG Tracks", "Content Mismatch Backups"));
                string candidate = NormalizeTrackPath(path);
                return toolBackupFolder.Length > 0 && candidate.Length > 0 &&
                    (string.Equals(candidate, toolBackupFolder, StringComparison.OrdinalIgnoreCase) ||
                     candidate.StartsWith(toolBackupFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a content fingerprint "dirs:files:bytes:sha256" for a folder tree, so two folders
        /// match only when every relative name and every file's bytes agree. Results, including the
        /// empty string for failures, are cached per normalized root until exact-duplicate
        /// verification is invalidated; a missing folder, or a result whose hashing overlapped an
        /// invalidation, is returned without caching.
        /// </summary>
        private string TrackManagerExactFolderFingerprint(string path)
        {
            string root = NormalizeTrackPath(path);
            // Existence is checked on the path as given, while the normalized root serves only as
            // the cache key.
            if (root.Length == 0 || !Directory.Exists(path)) return "";
            string cached;
            // The generation is read before the cache lookup and the hashing, so a later
            // invalidation can be detected when the result is stored.
            int generation = trackManagerExactDuplicateVerificationGeneration;
            lock (trackManagerExactFolderFingerprintLock)
                if (trackManagerExactFolderFingerprintCache.TryGetValue(root, out cached)) return cached ?? "";
            try
            {
                // Entries are sorted by their name relative to the root, ignoring case, so the
                // order the file system returns them in cannot change the digest.
                List<string> directories = Directory.GetDirectories(path, "*", SearchOption.AllDirectories)
                    .OrderBy(directory => directory.Substring(path.Length), StringComparer.OrdinalIgnoreCase).ToList();
                List<string> files = Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                    .OrderBy(file => file.Substring(path.Length), StringComparer.OrdinalIgnoreCase).ToList();
                long totalBytes = 0L;
                using (SHA256 sha = SHA256.Create())
                using (MemoryStream material = new MemoryStream())
                {
                    foreach (string directory in directories)
                    {
                        // Relative names are lowercased, so trees that differ only in letter case
                        // fingerprint alike.
                        string relative = directory.Substring(path.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
                        // Directory lines carry a "d:" prefix, so empty folders still count and
                        // cannot collide with a file of the same name.
                        byte[] line = Encoding.UTF8.GetBytes("d:" + relative + "\n");
                        material.Write(line, 0, line.Length);
                    }
                    foreach (string file in files)
                    {
                        FileInfo info = new FileInfo(file);
                        // The byte total is recomputed from FileInfo lengths and ends up in the
                        // readable prefix of the fingerprint.
                        totalBytes += info.Length;
                        string relative = file.Substring(path.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
                        byte[] header = Encoding.UTF8.GetBytes(relative + "\n");
                        material.Write(header, 0, header.Length);
                        using (FileStream stream = File.OpenRead(file))
                        {
                            // Each file adds its name line followed by its own 32-byte SHA-256.
                            // The same SHA256 instance is reused, since ComputeHash starts fresh
                            // on every call.
                            byte[] contentHash = sha.ComputeHash(stream);
                            material.Write(contentHash, 0, contentHash.Length);
                        }
                    }
                    // The stream is rewound so the final hash covers all accumulated material from
                    // the start.
                    material.Position = 0L;
                    string digest = BitConverter.ToString(sha.ComputeHash(material)).Replace("-", "");
                    // Example: 2 folders, 5 files and 1048576 bytes give "2:5:1048576:" followed
                    // by 64 uppercase hex digits.
                    cached = directories.Count.ToString(CultureInfo.InvariantCulture) + ":" + files.Count.ToString(CultureInfo.InvariantCulture) + ":" + totalBytes.ToString(CultureInfo.InvariantCulture) + ":" + digest;
                }
                lock (trackManagerExactFolderFingerprintLock)
                    if (generation == trackManagerExactDuplicateVerificationGeneration) trackManagerExactFolderFingerprintCache[root] = cached;
                return cached;
            }
            catch
            {
                lock (trackManagerExactFolderFingerprintLock)
                    if (generation == trackManagerExactDuplicateVerificationGeneration) trackManagerExactFolderFingerprintCache[root] = "";
                return "";
            }
        }

        private bool TrackManagerBrowserRowsExactlyMatch(TrackLibraryRow first, TrackLibraryRow second)
        {
            // Rows must share the folder metadata key. When both rows carry identity signatures,
            // those must also be compatible. An empty signature on either side skips the identity
            // check.
            if (first == null || second == null || !string.Equals(TrackMetadataKey(first.Folder), TrackMetadataKey(second.Folder), StringComparison.OrdinalIgnoreCase)) return false;
            string firstIdentity = first.IdentitySignature ?? "";
            string secondIdentity = second.IdentitySignature ?? "";
            if (firstIdentity.Length > 0 && secondIdentity.Length > 0 && !IdentitySignaturesCompatible(firstIdentity, secondIdentity)) return false;
            string firstFolder = FirstUseful(first.PhysicalPath, first.LibraryPath, first.ActivePath, first.DeactivatedPath);
            string secondFolder = FirstUseful(second.PhysicalPath, second.LibraryPath, second.ActivePath, second.DeactivatedPath);
            // A row with no usable path never matches anything, not even another pathless row.
            if (string.IsNullOrWhiteSpace(firstFolder) || string.IsNullOrWhiteSpace(secondFolder)) return false;
            // Two rows naming the same folder match without any hashing.
            if (string.Equals(NormalizeTrackPath(firstFolder), NormalizeTrackPath(secondFolder), StringComparison.OrdinalIgnoreCase)) return true;
            string firstHash = TrackManagerExactFolderFingerprint(firstFolder);
            string secondHash = TrackManagerExactFolderFingerprint(secondFolder);
            // An empty fingerprint means failure or a missing folder, so it never counts as a
            // match, even against another empty one.
            return firstHash.Length > 0 && string.Equals(firstHash, secondHash, StringComparison.OrdinalIgnoreCase);
        }

        private List<TrackLibraryRow> CollapseExactDuplicateTrackManagerBrowserRows(IEnumerable<TrackLibraryRow> rows, string source)
        {
            List<TrackLibraryRow> sourceScopedRows = (rows ?? Enumerable.Empty<TrackLibraryRow>()).Where(row => row != null).ToList();
            List<TrackLibraryRow> retained = new List<TrackLibraryRow>();
            // Collapsing happens only inside a relationship group, so folders of different tracks
            // are never compared with each other.
            foreach (IGrouping<string, TrackLibraryRow> relationship in sourceScopedRows.GroupBy(TrackManagerRelationshipKey, StringComparer.OrdinalIgnoreCase))
            {
                List<TrackLibraryRow> selected = new List<TrackLibraryRow>();
                // Candidates are ordered by SourcePreference, then folder name, then path. Among
                // identical copies, the first in this order is the one kept.
                foreach (TrackLibraryRow candidate in relationship.OrderBy(SourcePreference).ThenBy(row => row.Folder, StringComparer.OrdinalIgnoreCase).ThenBy(row => NormalizeTrackPath(FirstUseful(row.PhysicalPath, row.LibraryPath, row.ActivePath, row.DeactivatedPath)), StringComparer.OrdinalIgnoreCase))
                {
                    // A candidate is compared only with copies already kept. Example: with A, B
                    // and C in order, where B has the same bytes as A, the result keeps A and C.
                    if (!selected.Any(row => TrackManagerBrowserRowsExactlyMatch(row, candidate)))
                    {
                        selected.Add(candidate);
                        retained.Add(candidate);
                    }
                }
            }
            return retained;
        }

        private List<TrackLibraryRow> ApplyVerifiedExactDuplicateTrackManagerBrowserRows(IEnumerable<TrackLibraryRow> rows)
        {
            return (rows ?? Enumerable.Empty<TrackLibraryRow>())
                .Where(row =>
                {
                    if (row == null) return false;
                    // The path is chosen with PhysicalPath first, the same choice
                    // FindExactDuplicateTrackManagerBrowserHiddenPaths used when it recorded
                    // hidden paths.
                    string path = NormalizeTrackPath(FirstUseful(row.PhysicalPath, row.LibraryPath, row.ActivePath, row.DeactivatedPath));
                    return !trackManagerVerifiedExactDuplicateHiddenPaths.Contains(path);
                })
                .ToList();
        }

        private async void QueueTrackManagerExactDuplicateVerification()
        {
            // The method is async void and is started from UI events or BeginInvoke, so it returns
            // quietly while the form is not usable.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            // It runs at most once at a time and never during a scan. The finally block queues it
            // again when needed.
            if (trackManagerScanInProgress || trackManagerExactDuplicateVerificationRunning) return;
            int generation = trackManagerExactDuplicateVerificationGeneration;
            // Nothing is redone when this generation already has a result, including a failed one.
            if (trackManagerExactDuplicateVerificationCompletedGeneration == generation) return;
            if (trackManagerAllRows.Count == 0)
            {
                // With no rows there is nothing to compare, so the generation is marked done
                // without starting a worker.
                trackManagerExactDuplicateVerificationCompletedGeneration = generation;
                return;
            }
            // The three source lists are built on the UI thread without the hidden filter. The
            // worker thus sees every copy and never reads trackManagerAllRows itself.
            Dictionary<string, List<TrackLibraryRow>> snapshot = new Dictionary<string, List<TrackLibraryRow>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Library", BuildMainTrackManagerPhysicalRows(trackManagerAllRows, "Library").ToList() },
                { "Active", BuildMainTrackManagerPhysicalRows(trackManagerAllRows, "Active").ToList() },
                { "Deactivated", BuildMainTrackManagerPhysicalRows(trackManagerAllRows, "Deactivated").ToList() }
            };
            trackManagerExactDuplicateVerificationRunning = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the shared sets and markers
                // below are only changed there.
                HashSet<string> verified = await Task.Run(() => FindExactDuplicateTrackManagerBrowserHiddenPaths(snapshot)).ConfigureAwait(true);
                // A result computed before an invalidation is dropped. The completed marker stays
                // behind, so the finally block queues a fresh run.
                if (generation != trackManagerExactDuplicateVerificationGeneration) return;
                // The change check avoids clearing caches and refreshing the browser when the
                // hidden set is the same as before.
                bool changed = !trackManagerVerifiedExactDuplicateHiddenPaths.SetEquals(verified);
                trackManagerVerifiedExactDuplicateHiddenPaths.Clear();
                foreach (string path in verified) trackManagerVerifiedExactDuplicateHiddenPaths.Add(path);
                trackManagerExactDuplicateVerificationCompletedGeneration = generation;
                if (changed)
                {
                    // Cached lists were filtered with the old hidden set, so they must be rebuilt
                    // before the refresh.
                    InvalidateTrackManagerPhysicalRowsCache();
                    if (trackManagerBrowserRendered && !trackManagerScanInProgress) await RequestVenueBrowserRefreshAsync().ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                LogTrackManagerBreadcrumb("exact-duplicate-verify-error", ex.GetType().Name);
                // A failure still marks this generation done, so the finally block does not
                // restart the same failing run in a loop.
                if (generation == trackManagerExactDuplicateVerificationGeneration) trackManagerExactDuplicateVerificationCompletedGeneration = generation;
            }
            finally
            {
                trackManagerExactDuplicateVerificationRunning = false;
                // If an invalidation arrived while the worker ran, the next run is posted through
                // BeginInvoke. It then starts after the current message instead of inside this
                // call.
                if (!trackManagerScanInProgress && !IsDisposed && IsHandleCreated &&
                    trackManagerExactDuplicateVerificationCompletedGeneration != trackManagerExactDuplicateVerificationGeneration)
                    BeginInvoke(new Action(QueueTrackManagerExactDuplicateVerification));
            }
        }

        private HashSet<string> FindExactDuplicateTrackManagerBrowserHiddenPaths(Dictionary<string, List<TrackLibraryRow>> rowsBySource)
        {
            // One set serves all three sources. A path is hidden if it lost to an identical copy
            // in any source group.
            HashSet<string> hiddenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<TrackLibraryRow>> sourceGroup in rowsBySource)
            {
                List<TrackLibraryRow> sourceRows = sourceGroup.Value ?? new List<TrackLibraryRow>();
                // A source with fewer than two rows cannot contain a duplicate, so it is skipped
                // without any hashing.
                if (sourceRows.Count < 2) continue;
                HashSet<string> retainedPaths = new HashSet<string>(CollapseExactDuplicateTrackManagerBrowserRows(sourceRows, sourceGroup.Key)
                    .Select(row => NormalizeTrackPath(FirstUseful(row.PhysicalPath, row.LibraryPath, row.ActivePath, row.DeactivatedPath)))
                    .Where(path => path.Length > 0), StringComparer.OrdinalIgnoreCase);
                foreach (TrackLibraryRow row in sourceRows)
                {
                    string path = NormalizeTrackPath(FirstUseful(row.PhysicalPath, row.LibraryPath, row.ActivePath, row.DeactivatedPath));
                    // Rows with an empty path are never hidden. Every other row whose path was not
                    // kept by the collapse becomes hidden.
                    if (path.Length > 0 && !retainedPaths.Contains(path)) hiddenPaths.Add(path);
                }
            }
            return hiddenPaths;
        }

        private IEnumerable<TrackLibraryRow> BuildMainTrackManagerPhysicalRows(IEnumerable<TrackLibraryRow> rows, string source)
        {
            // Fast physical-copy projection. Each real folder gets its own clone,
            // and CachedMainTrackManagerPhysicalRows caches the resulting list per source.
            List<TrackLibraryRow> relationshipRows = (rows ?? Enumerable.Empty<TrackLibraryRow>()).Where(row => row != null).ToList();
            Dictionary<string, List<TrackLibraryRow>> relationships = relationshipRows
                .GroupBy(TrackManagerRelationshipKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> seenPhysicalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrackLibraryRow sourceRow in relationshipRows)
            {
                // Any source other than "Library" or "Active" reads DeactivatedPath.
                string sourcePath = string.Equals(source, "Library", StringComparison.OrdinalIgnoreCase)
                    ? sourceRow.LibraryPath
                    : string.Equals(source, "Active", StringComparison.OrdinalIgnoreCase)
                        ? sourceRow.ActivePath
                        : sourceRow.DeactivatedPath;
                if (string.IsNullOrWhiteSpace(sourcePath)) continue;
                // Content-addressable restore verification backups can be valuable evidence,
                // but they must not appear as selectable Library tracks in Track Manager.
                if (string.Equals(source, "Library", StringComparison.OrdinalIgnoreCase) && IsTrackManagerContentMismatchBackupPath(sourcePath)) continue;
                string physicalKey = source + "|" + NormalizeTrackPath(sourcePath);
                // Several rows pointing at the same folder yield a single card, built from the
                // first such row in input order.
                if (!seenPhysicalPaths.Add(physicalKey)) continue;
                List<TrackLibraryRow> relationship;
                if (!relationships.TryGetValue(TrackManagerRelationshipKey(sourceRow), out relationship)) relationship = new List<TrackLibraryRow> { sourceRow };
                TrackLibraryRow row = CloneTrackLibraryRow(sourceRow);
                // For the locations other than the viewed one, the clone borrows the first
                // non-blank path of each kind found among the relationship's rows.
                string repairedLibraryPath = relationship.Select(item => item.LibraryPath).FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
                string repairedActivePath = relationship.Select(item => item.ActivePath).FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
                string repairedDeactivatedPath = relationship.Select(item => item.DeactivatedPath).FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
                // The viewed source always keeps this row's own path, even when a sibling lists a
                // different path for that location.
                row.LibraryPath = string.Equals(source, "Library", StringComparison.OrdinalIgnoreCase) ? sourcePath : repairedLibraryPath;
                row.ActivePath = string.Equals(source, "Active", StringComparison.OrdinalIgnoreCase) ? sourcePath : repairedActivePath;
                row.DeactivatedPath = string.Equals(source, "Deactivated", StringComparison.OrdinalIgnoreCase) ? sourcePath : repairedDeactivatedPath;
                row.PhysicalSource = source;
                row.PhysicalPath = sourcePath;
                string baseForRelative = string.Equals(source, "Library", StringComparison.OrdinalIgnoreCase) ? savedTrackLibraryFolder : string.Equals(source, "Active", StringComparison.OrdinalIgnoreCase) ? savedActiveTracksFolder : savedDeactivatedTracksFolder;
                // The relative path is taken against the configured folder of the viewed source.
                row.PhysicalRelativePath = SafeRelativeTrackPath(baseForRelative, sourcePath);
                row.IsPhysicalCopyProjection = false;
                row.IsMainPhysicalFolderRow = true;
                // A mismatch on any copy flags every card of the relationship. The warning shown
                // is the first non-blank one.
                row.CopyMismatch = relationship.Any(item => item.CopyMismatch);
                row.CopyWarning = relationship.Select(item => item.CopyWarning).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
                // The count and the summary describe the whole relationship, not just this folder.
                row.PhysicalCopyCount = CountDistinctPhysicalPaths(relationship);
                row.CopyLocationsSummary = BuildCopyLocationsSummary(relationship);
                UpdateTrackRowAvailability(row);
                yield return row;
            }
        }

        private IEnumerable<TrackLibraryRow> ManagerRowsForCurrentView()
        {
            // Any view mode other than Active or Deactivated shows the Library.
            string source = string.Equals(trackManagerViewMode, "Active", StringComparison.OrdinalIgnoreCase) ? "Active" :
                string.Equals(trackManagerViewMode, "Deactivated", StringComparison.OrdinalIgnoreCase) ? "Deactivated" : "Library";
            IEnumerable<TrackLibraryRow> rows = CachedMainTrackManagerPhysicalRows(source);
            if (trackManagerDuplicateOnly)
                rows = rows.Where(row => !string.IsNullOrWhiteSpace(row.PhysicalPath) && exactDuplicatePaths.Contains(NormalizeTrackPath(row.PhysicalPath)));
            return rows;
        }

        /// <summary>
        /// Unlike the main projection, this splits every row into up to three single-location
        /// cards. Each card keeps only its own path, has a copy count of 1 and is marked as a copy
        /// projection.
        /// </summary>
        private IEnumerable<TrackLibraryRow> BuildPhysicalTrackManagerRows(IEnumerable<TrackLibraryRow> rows) // Library/Active/Deactivated folder copy projection
        {
            HashSet<string> seenPhysicalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrackLibraryRow sourceRow in rows ?? Enumerable.Empty<TrackLibraryRow>())
            {
                if (sourceRow == null) continue;
                foreach (KeyValuePair<string, string> physical in new[]
                {
                    new KeyValuePair<string, string>("Library", sourceRow.LibraryPath),
                    new KeyValuePair<string, string>("Active", sourceRow.ActivePath),
                    new KeyValuePair<string, string>("Deactivated", sourceRow.DeactivatedPath)
                })
                {
                    // Only folders that exist on disk at enumeration time produce a card.
                    if (string.IsNullOrWhiteSpace(physical.Value) || !Directory.Exists(physical.Value)) continue;
                    string uniqueKey = physical.Key + "|" + NormalizeTrackPath(physical.Value);
                    // The duplicate check spans all input rows, so two rows sharing a folder in
                    // the same source produce one card.
                    if (!seenPhysicalPaths.Add(uniqueKey)) continue;
                    TrackLibraryRow row = CloneTrackLibraryRow(sourceRow);
                    row.LibraryPath = string.Equals(physical.Key, "Library", StringComparison.OrdinalIgnoreCase) ? physical.Value : null;
                    row.ActivePath = string.Equals(physical.Key, "Active", StringComparison.OrdinalIgnoreCase) ? physical.Value : null;
                    row.DeactivatedPath = string.Equals(physical.Key, "Deactivated", StringComparison.OrdinalIgnoreCase) ? physical.Value : null;
                    row.PhysicalSource = physical.Key;
                    row.PhysicalPath = physical.Value;
                    string baseForRelative = string.Equals(physical.Key, "Library", StringComparison.OrdinalIgnoreCase) ? savedTrackLibraryFolder : string.Equals(physical.Key, "Active", StringComparison.OrdinalIgnoreCase) ? savedActiveTracksFolder : savedDeactivatedTracksFolder;
                    row.PhysicalRelativePath = SafeRelativeTrackPath(baseForRelative, physical.Value);
                    // The summary names only this card's own source, because the other locations
                    // were cleared to null above.
                    row.CopyLocationsSummary = PhysicalSourceDisplay(physical.Key);
                    row.PhysicalCopyCount = 1;
                    row.IsPhysicalCopyProjection = true;
                    UpdateTrackRowAvailability(row);
                    yield return row;
                }
            }
        }

    }
}
