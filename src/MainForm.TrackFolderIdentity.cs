/*
 * Finds track folders on disk and gives each a content signature, so that folders with the same
 * name in the archive library, active and deactivated locations are linked only when their files
 * match. BuildTrackIdentitySignature reads the files and builds the signature.
 * BuildPhysicalTrackCandidates computes signatures for many folders in parallel.
 * ClaimCompatibleCandidate hands each matching folder to at most one caller through a shared
 * claimed-path set. MarkFolderIdentityConflicts flags rows whose names collide. Paths are compared
 * after NormalizeTrackPath and without regard to case. The archive folder layout also supplies
 * creator names, which the regex rules clean up and filter.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.IO.Compression;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Drops each installedTrackEntryCache entry whose key is not, ignoring case, the
        /// normalized library, active or deactivated path of a current row. Keys stored in another
        /// spelling, such as with a trailing separator, do not match and are removed.
        /// </summary>
        private void PruneInstalledTrackEntryCache()
        {
            HashSet<string> validPaths = new HashSet<string>(
                trackManagerAllRows
                    .SelectMany(row => new[] { row.LibraryPath, row.ActivePath, row.DeactivatedPath })
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(NormalizeTrackPath),
                StringComparer.OrdinalIgnoreCase);
            // The stale keys are copied with ToList first, so the cache is not changed while its
            // key collection is being enumerated.
            foreach (string key in installedTrackEntryCache.Keys.Where(key => !validPaths.Contains(key)).ToList())
            {
                installedTrackEntryCache.Remove(key);
            }
        }


        /// <summary>
        /// Run before the track manager redraws. It clears the search-text and projection caches,
        /// then evicts cached venue cards whose venue no longer appears in trackManagerAllRows.
        /// Evicted cards are disposed, and their detail and expansion state is removed, so a venue
        /// that comes back later starts collapsed.
        /// </summary>
        private void PrepareTrackManagerRenderCachesForRefresh()
        {
            trackManagerRenderVersion++;
            trackManagerSearchTextCache.Clear();
            InvalidateTrackManagerProjectionCaches();
            // Uses the same effective venue key that cards carry in Tag, compared ignoring case,
            // so a card survives only when some current row maps to its Tag.
            HashSet<string> currentVenueKeys = new HashSet<string>(
                trackManagerAllRows
                    .Where(row => !string.IsNullOrWhiteSpace(row.Venue))
                    .Select(row => EffectiveTrackManagerVenueKey(row.Venue)),
                StringComparer.OrdinalIgnoreCase);
            foreach (string cacheKey in trackManagerVenueCardCache.Keys.ToList())
            {
                VenueCardCacheEntry entry = trackManagerVenueCardCache[cacheKey];
                // A null entry, a null card or a Tag that is not a string gives an empty key, and
                // the card is evicted as stale without touching any view state.
                string venueKey = entry == null || entry.Card == null ? "" : entry.Card.Tag as string;
                if (string.IsNullOrWhiteSpace(venueKey) || !currentVenueKeys.Contains(venueKey))
                {
                    if (!string.IsNullOrWhiteSpace(venueKey))
                    {
                        // The view mode is the cache-key text before the first '|'. For example,
                        // key "A|x" gives "A". A key with no '|', or with '|' at index 0, falls
                        // back to the current trackManagerViewMode.
                        string viewMode = cacheKey.IndexOf('|') > 0
                            ? cacheKey.Substring(0, cacheKey.IndexOf('|'))
                            : trackManagerViewMode;
                        RemoveTrackManagerVenueDetailState(venueKey, viewMode);
                        TrackManagerViewState localState = GetTrackManagerViewState(viewMode);
                        localState.ExpandedVenues.Remove(venueKey);
                        // If the evicted venue was the expanded one, expansion moves to the last
                        // venue that ExpandedVenues still enumerates, or to its default value when
                        // none remain.
                        if (string.Equals(localState.ExpandedVenue, venueKey, StringComparison.OrdinalIgnoreCase))
                        {
                            localState.ExpandedVenue = localState.ExpandedVenues.LastOrDefault();
                        }
                    }
                    // A card that is already disposed is not disposed again. Either way the cache
                    // entry is removed.
                    if (entry != null && entry.Card != null && !entry.Card.IsDisposed)
                    {
                        entry.Card.Dispose();
                    }
                    trackManagerVenueCardCache.Remove(cacheKey);
                }
            }
        }

        /// <summary>
        /// Turns a path into its absolute form with trailing separators removed, so "C:\T\x\" and
        /// "C:\T\x" become the same key. A drive root such as "C:\" becomes "C:". Blank input gives
        /// "". If GetFullPath throws, for example on invalid characters, the trimmed input is
        /// returned as it is, without being made absolute.
        /// </summary>
        private static string NormalizeTrackPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }
            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Builds a cheap fingerprint of a file without reading all of it. It hashes the first 64
        /// KiB, plus the last 64 KiB when the file is longer than that, plus the 8-byte length.
        /// Only the first 12 bytes of the SHA-256 are kept, as 24 lowercase hex characters. Any I/O
        /// error gives "".
        /// </summary>
        private static string BuildTrackIdentityFileSampleHash(string path)
        {
            try
            {
                // The sharing flags let the file be sampled while another process has it open for
                // writing or deletion.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (MemoryStream sample = new MemoryStream())
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] buffer = new byte[65536];
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read > 0)
                    {
                        sample.Write(buffer, 0, read);
                    }

                    // Worked example: a 100,000-byte file contributes bytes 0–65535 and then bytes
                    // 34,464–99,999, so the two samples overlap. A file of 65,536 bytes or fewer
                    // contributes only its head.
                    if (stream.Length > 65536L)
                    {
                        stream.Position = Math.Max(0L, stream.Length - 65536L);
                        int last = stream.Read(buffer, 0, buffer.Length);
                        if (last > 0)
                        {
                            sample.Write(buffer, 0, last);
                        }
                    }

                    byte[] lengthBytes = BitConverter.GetBytes(stream.Length);
                    sample.Write(lengthBytes, 0, lengthBytes.Length);
                    sample.Position = 0L;
                    // BitConverter.ToString gives "AB-CD-..." for the 12 bytes. Removing the
                    // dashes and lowercasing leaves 24 hex characters.
                    return BitConverter.ToString(sha.ComputeHash(sample), 0, 12).Replace("-", "").ToLowerInvariant();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns "core|" followed by "name:length:hash" for each top-level .dat or .ptf file, for
        /// example "core|a.dat:1000:&lt;24 hex&gt;". With no such files it returns "fallback|"
        /// built from .lp/.cam names and sizes and track.ini length, city and state. It returns ""
        /// for a missing folder, when no usable entry is found, or on an enumeration error. An
        /// empty result means the folder cannot be verified.
        /// </summary>
        private static string BuildTrackIdentitySignature(string trackFolder)
        {
            if (string.IsNullOrWhiteSpace(trackFolder) || !Directory.Exists(trackFolder))
            {
                return "";
            }
            try
            {
                var filePaths = Directory.EnumerateFiles(trackFolder, "*", SearchOption.TopDirectoryOnly).ToList();

                // Sorting by file name and lowercasing it make the signature independent of
                // enumeration order and of file-name case.
                List<string> coreFiles = filePaths
                    .Where(path => string.Equals(Path.GetExtension(path), ".dat", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(Path.GetExtension(path), ".ptf", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                    .Select(path =>
                    {
                        var info = new FileInfo(path);
                        string sample = BuildTrackIdentityFileSampleHash(path);
                        return info.Name.ToLowerInvariant() + ":" +
                               info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                               (sample.Length == 0 ? "" : ":" + sample);
                    })
                    .ToList();

                // Once any .dat or .ptf file exists, the .lp, .cam and track.ini data are ignored
                // completely.
                if (coreFiles.Count > 0)
                {
                    return "core|" + string.Join("|", coreFiles.ToArray());
                }

                var fallback = filePaths
                    .Where(path => string.Equals(Path.GetExtension(path), ".lp", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(Path.GetExtension(path), ".cam", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                    .Select(path =>
                    {
                        var info = new FileInfo(path);
                        return info.Name.ToLowerInvariant() + ":" +
                               info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    })
                    .ToList();

                string trackIni = Path.Combine(trackFolder, "track.ini");
                if (File.Exists(trackIni))
                {
                    try
                    {
                        IniData ini = IniData.Load(trackIni);
                        // Each value is read from the "track" section first, and the
                        // single-argument lookup is used only when that returns null. A missing
                        // value yields a bare "length:" entry, which the filter below discards.
                        fallback.Add("length:" + (ini.Get("track", "track_length") ?? ini.Get("track_length") ?? "").Trim().ToLowerInvariant());
                        fallback.Add("city:" + (ini.Get("track", "track_city") ?? ini.Get("track_city") ?? "").Trim().ToLowerInvariant());
                        fallback.Add("state:" + (ini.Get("track", "track_state") ?? ini.Get("track_state") ?? "").Trim().ToLowerInvariant());
                    }
                    catch
                    {
                    }
                }

                // Drops entries that end in ':', which are ini fields with empty values. For
                // example, "city:" is removed while "length:2.5" stays.
                fallback = fallback.Where(value => !string.IsNullOrWhiteSpace(value) && !value.EndsWith(":", StringComparison.Ordinal)).ToList();
                return fallback.Count == 0 ? "" : "fallback|" + string.Join("|", fallback.ToArray());
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Two signatures are compatible only when both are non-blank and equal ignoring case. Two
        /// unverifiable folders therefore never count as the same track.
        /// </summary>
        private static bool IdentitySignaturesCompatible(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return false;
            }
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Computing signatures reads files, so the folders are processed in parallel and collected
        /// in a ConcurrentBag. The bag's order is not stable, so the result is sorted by path to
        /// make later claiming deterministic. A null path list gives an empty result. Blank or
        /// missing folders are skipped.
        /// </summary>
        private static List<PhysicalTrackCandidate> BuildPhysicalTrackCandidates(IEnumerable<string> paths, string source)
        {
            ConcurrentBag<PhysicalTrackCandidate> candidates = new ConcurrentBag<PhysicalTrackCandidate>();
            Parallel.ForEach(paths ?? Enumerable.Empty<string>(), path =>
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                {
                    return;
                }
                candidates.Add(new PhysicalTrackCandidate
                {
                    Source = source,
                    Path = path,
                    Folder = Path.GetFileName(path),
                    IdentitySignature = BuildTrackIdentitySignature(path)
                });
            });
            return candidates
                .OrderBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Picks a folder for a row. Candidates whose normalized path is already in claimedPaths
        /// are excluded, and the chosen one is added to it, so one physical folder is never given
        /// to two rows that share the same set. claimedPaths must not be null.
        /// </summary>
        private static PhysicalTrackCandidate ClaimCompatibleCandidate(IEnumerable<PhysicalTrackCandidate> candidates, string desiredIdentity, HashSet<string> claimedPaths)
        {
            List<PhysicalTrackCandidate> available = (candidates ?? Enumerable.Empty<PhysicalTrackCandidate>())
                .Where(candidate => candidate != null && !claimedPaths.Contains(NormalizeTrackPath(candidate.Path)))
                .OrderBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (available.Count == 0)
            {
                return null;
            }

            // With a desired signature, only the first candidate by path with an equal signature
            // is accepted. There is no fallback to name matching: a mismatch returns null.
            if (!string.IsNullOrWhiteSpace(desiredIdentity))
            {
                PhysicalTrackCandidate exact = available.FirstOrDefault(candidate => IdentitySignaturesCompatible(desiredIdentity, candidate.IdentitySignature));
                if (exact != null)
                {
                    claimedPaths.Add(NormalizeTrackPath(exact.Path));
                    return exact;
                }
                return null;
            }

            // Without a desired signature, a folder is claimed only when exactly one unclaimed
            // candidate is left and it is also unsigned. Two unsigned candidates are ambiguous and
            // give null.
            if (available.Count == 1 && string.IsNullOrWhiteSpace(available[0].IdentitySignature))
            {
                claimedPaths.Add(NormalizeTrackPath(available[0].Path));
                return available[0];
            }
            return null;
        }

        /// <summary>
        /// Recomputes copy-mismatch flags on the rows in place. The first pass clears warnings that
        /// this method wrote earlier, keeps any other mismatch warning, and flags unsigned rows
        /// that have several physical copies. The second pass groups rows by the metadata key of
        /// their folder name and flags every row in a group whose signatures differ or are partly
        /// missing.
        /// </summary>
        private static void MarkFolderIdentityConflicts(IEnumerable<TrackLibraryRow> rows)
        {
            List<TrackLibraryRow> all = (rows ?? Enumerable.Empty<TrackLibraryRow>()).Where(row => row != null).ToList();

            foreach (TrackLibraryRow stale in all)
            {
                // True only for a mismatch warning that does not start with either of this
                // method's own messages. Such warnings survive the reset, while this method's own
                // messages are cleared and may be set again below.
                bool staleCopyMessage =
                    stale.CopyMismatch &&
                    !string.IsNullOrWhiteSpace(stale.CopyWarning) &&
                    !stale.CopyWarning.StartsWith("The same folder name is used by different or unverified track contents.", StringComparison.Ordinal) &&
                    !stale.CopyWarning.StartsWith("Matching physical copies could not be verified by a stable track-content signature.", StringComparison.Ordinal);

                if (!staleCopyMessage)
                {
                    stale.CopyMismatch = false;
                    stale.CopyWarning = "";
                }

                // An unsigned row is flagged only when CountDistinctPhysicalPaths reports more
                // than one path for it. A single unsigned copy stays unflagged in this pass.
                if (string.IsNullOrWhiteSpace(stale.IdentitySignature) && CountDistinctPhysicalPaths(new[] { stale }) > 1)
                {
                    stale.CopyMismatch = true;
                    stale.CopyWarning = "Matching physical copies could not be verified by a stable track-content signature. NRSG shows the copies but will not assume they are the same release.";
                }
            }

            IEnumerable<IGrouping<string, TrackLibraryRow>> byName = all
                .GroupBy(row => TrackMetadataKey(row == null ? "" : row.Folder), StringComparer.OrdinalIgnoreCase);

            foreach (IGrouping<string, TrackLibraryRow> group in byName)
            {
                List<TrackLibraryRow> rowsInGroup = group.ToList();
                if (rowsInGroup.Count <= 1)
                {
                    continue;
                }

                List<string> distinctSignatures = rowsInGroup
                    .Select(row => row.IdentitySignature ?? "")
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The group is skipped only when every row has a signature and all signatures are
                // equal. For example, two rows with identical "core|..." values pass, but if one
                // row has a blank signature, every row in the group is flagged.
                if (distinctSignatures.Count <= 1 && !rowsInGroup.Any(row => string.IsNullOrWhiteSpace(row.IdentitySignature)))
                {
                    continue;
                }

                string warning = "The same folder name is used by different or unverified track contents. NRSG keeps these physical files separate and blocks automatic linking or overwriting.";
                // This warning overwrites anything set earlier, including warnings preserved by
                // the first pass.
                foreach (TrackLibraryRow row in rowsInGroup)
                {
                    row.CopyMismatch = true;
                    row.CopyWarning = warning;
                }
            }
        }

        /// <summary>
        /// Re-reads the folder's signature from disk and compares it with the row's stored one. A
        /// row with no stored signature matches only a folder that also yields none. A null row or
        /// a missing folder gives false.
        /// </summary>
        private static bool TrackPathMatchesIdentity(TrackLibraryRow row, string path)
        {
            if (row == null || string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return false;
            }

            string expectedIdentity = row.IdentitySignature ?? "";
            string actualIdentity = BuildTrackIdentitySignature(path);

            if (string.IsNullOrWhiteSpace(expectedIdentity))
            {
                return string.IsNullOrWhiteSpace(actualIdentity);
            }

            // Folder path and folder name are deliberately not sufficient. Different releases may share the same folder name.
            return IdentitySignaturesCompatible(expectedIdentity, actualIdentity);
        }
        /// <summary>
        /// Gives a display path for a path relative to root: "." when both are the same folder, and
        /// the remainder when the path is under root, for example "C:\Lib" with "C:\Lib\A\B" gives
        /// "A\B". A path outside root comes back as its full normalized form. If either path
        /// normalizes to empty, only the file name of the path is returned.
        /// </summary>
        private static string SafeRelativeTrackPath(string root, string path)
        {
            string rootPath = NormalizeTrackPath(root);
            string targetPath = NormalizeTrackPath(path);
            if (rootPath.Length == 0 || targetPath.Length == 0)
            {
                return Path.GetFileName(path ?? "") ?? "";
            }
            if (string.Equals(rootPath, targetPath, StringComparison.OrdinalIgnoreCase))
            {
                return ".";
            }
            // Adding the separator keeps a sibling folder such as "C:\Library" from counting as
            // inside "C:\Lib".
            string prefix = rootPath + Path.DirectorySeparatorChar;
            if (!targetPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return targetPath;
            }
            return targetPath.Substring(prefix.Length);
        }
        /// <summary>
        /// Maps the internal source names to labels, ignoring case. Any other value is returned
        /// unchanged, and null becomes "Unknown".
        /// </summary>
        private static string PhysicalSourceDisplay(string source)
        {
            if (string.Equals(source, "Library", StringComparison.OrdinalIgnoreCase))
            {
                return "Archive Library";
            }
            if (string.Equals(source, "Active", StringComparison.OrdinalIgnoreCase))
            {
                return "Active Tracks";
            }
            if (string.Equals(source, "Deactivated", StringComparison.OrdinalIgnoreCase))
            {
                return "Deactivated Tracks";
            }
            return source ?? "Unknown";
        }

        /// <summary>
        /// Returns the first of PhysicalPath, ActivePath, DeactivatedPath and LibraryPath that
        /// names an existing folder, checked in that order, or "" if none exists.
        /// </summary>
        private static string PreferredExistingTrackPath(TrackLibraryRow row)
        {
            if (row == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(row.PhysicalPath) && Directory.Exists(row.PhysicalPath))
            {
                return row.PhysicalPath;
            }
            string[] candidates = new[] { row.ActivePath, row.DeactivatedPath, row.LibraryPath };
            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sets Status only from which path fields are non-blank, not from whether the folders
        /// exist. The order of precedence is Active, then Deactivated, then Archive Only. Active
        /// mirrors whether ActivePath is set.
        /// </summary>
        private static void UpdateTrackRowAvailability(TrackLibraryRow row)
        {
            if (row == null)
            {
                return;
            }
            bool inArchive = !string.IsNullOrWhiteSpace(row.LibraryPath);
            bool inActive = !string.IsNullOrWhiteSpace(row.ActivePath);
            bool inDeactivated = !string.IsNullOrWhiteSpace(row.DeactivatedPath);
            row.Active = inActive;
            if (inActive)
            {
                row.Status = "Active";
            }
            else if (inDeactivated)
            {
                row.Status = "Deactivated";
            }
            else if (inArchive)
            {
                row.Status = "Archive Only";
            }
            else
            {
                row.Status = "Not Found";
            }
        }

        /// <summary>
        /// Keeps the first spelling given for each normalized path. For example, "C:\T\x\" and
        /// "c:\t\x" collapse to whichever comes first.
        /// </summary>
        private static List<string> DistinctTrackPaths(IEnumerable<string> paths)
        {
            return paths.Where(path => !string.IsNullOrWhiteSpace(path))
                         .GroupBy(path => NormalizeTrackPath(path), StringComparer.OrdinalIgnoreCase)
                         .Select(group => group.First())
                         .ToList();
        }

        /// <summary>
        /// Rows with Active set are processed first, and OrderByDescending keeps the input order
        /// among equal rows, so active rows win conflicts. A row whose library path was already
        /// taken is dropped entirely. A later row that repeats an active or deactivated path keeps
        /// its place but loses that path, and its status is recomputed. The rows are changed in
        /// place.
        /// </summary>
        private static List<TrackLibraryRow> DeduplicateTrackManagerRows(IEnumerable<TrackLibraryRow> sourceRows)
        {
            List<TrackLibraryRow> result = new List<TrackLibraryRow>();
            HashSet<string> libraryPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> activePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> deactivatedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrackLibraryRow row in sourceRows.OrderByDescending(item => item.Active))
            {
                string libraryPath = NormalizeTrackPath(row.LibraryPath);
                string activePath = NormalizeTrackPath(row.ActivePath);
                string deactivatedPath = NormalizeTrackPath(row.DeactivatedPath);

                // This check runs before the other two, so a dropped row never registers its
                // active or deactivated paths and cannot take them from a later row.
                if (libraryPath.Length > 0 && !libraryPaths.Add(libraryPath))
                {
                    continue;
                }
                if (activePath.Length > 0 && !activePaths.Add(activePath))
                {
                    row.ActivePath = null;
                }
                if (deactivatedPath.Length > 0 && !deactivatedPaths.Add(deactivatedPath))
                {
                    row.DeactivatedPath = null;
                }
                UpdateTrackRowAvailability(row);
                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Walks the folder tree from root with an explicit stack instead of recursion. A folder
        /// that contains track.ini is recorded as a track and is not searched further. Links and
        /// junctions (reparse points) are skipped, and the visited set stops a folder from being
        /// processed twice. Folders that cannot be read are skipped silently. Results come in stack
        /// order, not sorted.
        /// </summary>
        private List<string> FindTrackFolders(string root, IProgress<TrackScanProgress> progress, string sourceName)
        {
            List<string> found = new List<string>();
            var stack = new Stack<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            stack.Push(root);
            int checkedDirectories = 0;

            while (stack.Count > 0)
            {
                string current = stack.Pop();
                if (!visited.Add(current))
                {
                    continue;
                }
                checkedDirectories++;
                try
                {
                    if (File.Exists(Path.Combine(current, "track.ini")))
                    {
                        found.Add(current);
                    }
                    else
                    {
                        foreach (string child in Directory.EnumerateDirectories(current))
                        {
                            try
                            {
                                // In the deactivated location, the "_NRSG Conflicts" folder is
                                // left out, so folders inside it are never reported as deactivated
                                // tracks.
                                if (string.Equals(sourceName, "deactivated", StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(Path.GetFileName(child), "_NRSG Conflicts", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                var childInfo = new DirectoryInfo(child);
                                if ((childInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                                {
                                    continue;
                                }
                                stack.Push(child);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }

                // Progress is reported every 25 folders checked, which keeps UI updates infrequent
                // during large scans. A final summary follows the loop.
                if (progress != null && checkedDirectories % 25 == 0)
                {
                    progress.Report(new TrackScanProgress(-1, "Searching " + sourceName + ": " + checkedDirectories.ToString() + " folders checked, " + found.Count.ToString() + " tracks found..."));
                }
            }
            if (progress != null)
            {
                progress.Report(new TrackScanProgress(-1, "Found " + found.Count.ToString() + " tracks in the " + sourceName + "."));
            }
            return found;
        }

        /// <summary>
        /// Returns the creator parsed from the first folder below the library root. The track must
        /// be at least two levels deep: in "Root\Collection\Track", "Collection" is parsed. A track
        /// placed directly in the root, a path outside the root, or any exception gives "".
        /// </summary>
        private string CreatorFromLibraryPath(string libraryRoot, string trackPath)
        {
            if (string.IsNullOrWhiteSpace(libraryRoot) || string.IsNullOrWhiteSpace(trackPath))
            {
                return "";
            }
            try
            {
                string rootPath = Path.GetFullPath(libraryRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fullPath = Path.GetFullPath(trackPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    !fullPath.StartsWith(rootPath + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
                string relative = fullPath.Substring(rootPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string[] parts = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    return "";
                }
                return ParseArchiveCreatorCollectionName(parts[0]);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Turns a collection folder name into a creator label, or "". It collapses whitespace,
        /// rejects generic names, and applies known aliases. It then strips a decade suffix and a
        /// trailing "Track"/"Tracks", rewrites an uppercase abbreviation form into "Name (ABBR)",
        /// tries the aliases again, and finally checks plausibility. Example: "XYZ (Some Group)
        /// Tracks" becomes "XYZ (Some Group)" and then "Some Group (XYZ)".
        /// </summary>
        private static string ParseArchiveCreatorCollectionName(string folderName)
        {
            string clean = Regex.Replace(folderName ?? "", "\\s+", " ").Trim();
            if (clean.Length == 0)
            {
                return "";
            }

            // Never let generic collections or non-creator collections surface as Creator cards.
            if (IsExcludedArchiveCreatorCollection(clean))
            {
                return "";
            }

            // First honor the established per-collection overrides.
            string known = NormalizeKnownCreatorAlias(clean);
            if (!string.IsNullOrWhiteSpace(known))
            {
                return known;
            }

            // Strip decade suffixes such as (2010s) and trailing Tracks labels.
            string trimmed = Regex.Replace(clean, "\\s*\\((?:19|20)\\d0'?s\\)\\s*$", "", RegexOptions.IgnoreCase).Trim();
            trimmed = Regex.Replace(trimmed, "\\s+Tracks?\\s*$", "", RegexOptions.IgnoreCase).Trim();
            if (IsExcludedArchiveCreatorCollection(trimmed))
            {
                return "";
            }

            // Normalize separators commonly used as collection labels.
            Match abbrev = Regex.Match(trimmed, "^([A-Z0-9][A-Z0-9&\\-]{1,9})\\s*\\(([^)]+)\\)$", RegexOptions.CultureInvariant);
            if (abbrev.Success)
            {
                string abbreviation = abbrev.Groups[1].Value.Trim();
                string displayName = Regex.Replace(abbrev.Groups[2].Value, "\\s+", " ").Trim();
                if (!IsExcludedArchiveCreatorCollection(displayName) && displayName.Length >= 3)
                {
                    trimmed = displayName + " (" + abbreviation + ")";
                }
            }
            else
            {
                // Handles "ABC - Some Name" the same way, giving "Some Name (ABC)". The name must
                // contain three consecutive ASCII letters, so "ABC - 12" is left unchanged.
                Match abbreviationSeparator = Regex.Match(trimmed, "^([A-Z0-9][A-Z0-9&]{1,8})\\s+-\\s+(.+)$", RegexOptions.CultureInvariant);
                if (abbreviationSeparator.Success)
                {
                    string abbreviation = abbreviationSeparator.Groups[1].Value.Trim();
                    string displayName = Regex.Replace(abbreviationSeparator.Groups[2].Value, "\\s+", " ").Trim();
                    if (!IsExcludedArchiveCreatorCollection(displayName) && Regex.IsMatch(displayName, "[A-Za-z]{3}"))
                    {
                        trimmed = displayName + " (" + abbreviation + ")";
                    }
                }
            }

            string normalized = NormalizeKnownCreatorAlias(trimmed);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            if (!IsPlausibleArchiveCreatorCollection(trimmed))
            {
                return "";
            }

            return trimmed;
        }

        /// <summary>
        /// Lowercases the value and turns every run of characters other than a–z and 0–9 into a
        /// space before matching. A name made only of other characters therefore becomes empty and
        /// is excluded. Example: "Oval_Tracks-2005" becomes "oval tracks 2005", which matches the
        /// category pattern.
        /// </summary>
        private static bool IsExcludedArchiveCreatorCollection(string value)
        {
            string cleaned = Regex.Replace((value ?? "").Trim().ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
            if (cleaned.Length == 0)
            {
                return true;
            }
            // These generic names are excluded only as the whole cleaned value, so "archive" is
            // excluded but "archive works" is not.
            if (Regex.IsMatch(cleaned, "^(?:other|others|misc|miscellaneous|unknown|unsorted|downloads?|archive|tracks?|nrsg|nrsg tracks?)$"))
            {
                return true;
            }
            if (cleaned.Contains("various creator"))
            {
                return true;
            }
            if (cleaned.Contains("multiple creator"))
            {
                return true;
            }
            if (cleaned.Contains("default papyrus"))
            {
                return true;
            }
            // Category labels are excluded when they start the value, such as "dirt track" or
            // "road tracks 2005", but "old dirt tracks" is kept.
            if (Regex.IsMatch(cleaned, "^(?:dirt|fun|fantasy|road|short|oval|superspeedway) tracks?(?: |$)"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A creator label must be 2–64 characters after trimming, contain an ASCII letter, not be
        /// excluded, and not be a bare year or decade. For example, "1990s" passes the letter check
        /// but is rejected by the year pattern, while "2005" already fails the letter check.
        /// </summary>
        private static bool IsPlausibleArchiveCreatorCollection(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            string cleaned = value.Trim();
            if (cleaned.Length < 2 || cleaned.Length > 64)
            {
                return false;
            }
            // Must contain at least one letter - prevents pure numbers, dates, and binary junk.
            if (!Regex.IsMatch(cleaned, "[A-Za-z]"))
            {
                return false;
            }
            // Reject values that still look like generic/excluded collections.
            if (IsExcludedArchiveCreatorCollection(cleaned))
            {
                return false;
            }
            // Reject values that are pure decade labels.
            if (Regex.IsMatch(cleaned, "^(?:19|20)\\d{2}s?$", RegexOptions.IgnoreCase))
            {
                return false;
            }
            return true;
        }
    }
}
