/*
 * Copies working track folders (Active or Deactivated) into the configured archive library under
 * an "NRSG Tracks" folder, and decides when a folder already has a matching archive copy. Folder
 * equality is checked cheaply first by file count and total byte size, and only then by a SHA-256
 * digest built from each file's lowercase relative path and content hash. The core backup routine
 * checks the row and source, looks for an indexed compatible archive path, picks a destination,
 * copies into a temporary folder and moves it into place, then points the linked rows in
 * trackManagerAllRows at the new archive path. The batch routine calls the core routine with index
 * refresh deferred and runs FinalizeArchiveBackupIndexUpdates once at the end, while a single call
 * with deferIndexRefresh false finalizes on its own.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Indexed track rows. Archive lookups read this list and AttachArchiveBackupToTrackRows
        /// changes LibraryPath on its items, so FinalizeArchiveBackupIndexUpdates has to follow
        /// such changes.
        /// </summary>
        private readonly List<TrackLibraryRow> trackManagerAllRows = new List<TrackLibraryRow>();

		private readonly TextBox trackLibraryFolderBox;
		/// <summary>
		/// Preferred archive library folder; the core backup falls back to the trimmed text of
		/// trackLibraryFolderBox only when this is blank.
		/// </summary>
		private string savedTrackLibraryFolder;
		// Returns all paths that are exact content duplicates of at least one other path.
		// File count and total size are compared first; only matching groups are hashed.
		private HashSet<string> FindExactDuplicatePaths(IEnumerable<string> paths)
		{
			// The key joins file count and summed size. For example, three files of 10, 20 and 30
			// bytes give "3:60". Groups with one member cannot hold a duplicate and are dropped
			// before any file is hashed.
			var fileList = paths.Select(path => new { Path = path, Files = SafeTrackFiles(path) })
				.Select(item => new { item.Path, item.Files, Key = item.Files.Count.ToString(CultureInfo.InvariantCulture) + ":" + item.Files.Sum(file => SafeFileLength(file)).ToString(CultureInfo.InvariantCulture) })
				.GroupBy(item => item.Key)
				.Where(group => group.Count() > 1);

			// Case-insensitive, so paths that differ only in letter case are reported once.
			var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var group in fileList)
			{
				// Within one size group the full digest separates folders that only match by size.
				// Every member of a digest group of two or more is added, so all copies are
				// reported, not just the later ones.
				foreach (var hashGroup in group.GroupBy(item => ComputeTrackFolderHash(item.Path, item.Files), StringComparer.OrdinalIgnoreCase)
					.Where(g => g.Count() > 1))
				{
					foreach (var item in hashGroup)
						result.Add(item.Path);
				}
			}
			return result;
		}

		/// <summary>
		/// Lists every file below root, sorted by its path relative to root, ignoring case. Two
		/// folders with the same layout therefore list their files in the same order whatever their
		/// root names. Any exception, such as a missing folder or denied access, gives an empty
		/// list.
		/// </summary>
		private List<string> SafeTrackFiles(string root)
		{
			try
			{
				return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
					.OrderBy(path => path.Substring(root.Length), StringComparer.OrdinalIgnoreCase)
					.ToList();
			}
			catch
			{
				return new List<string>();
			}
		}

		/// <summary>
		/// Returns 0 when the file cannot be read, so a vanished file lowers the folder total
		/// instead of throwing.
		/// </summary>
		private long SafeFileLength(string path)
		{
			try { return new FileInfo(path).Length; }
			catch { return 0; }
		}

		/// <summary>
		/// For each file in the given order, appends its lowercase relative path plus a newline and
		/// then that file's SHA-256. It then hashes the whole buffer and returns the result as 64
		/// uppercase hex characters. Root names and letter case do not affect the result, but file
		/// order does, which is why callers pass SafeTrackFiles output.
		/// </summary>
		private string ComputeTrackFolderHash(string root, List<string> files)
		{
			using (var sha = SHA256.Create())
			using (var combined = new MemoryStream())
			{
				foreach (string file in files)
				{
					// Relies on each file path starting with root, as GetFiles on that root
					// guarantees. For example, root\Sub\Track.INI becomes "sub\track.ini".
					string relative = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
					byte[] nameBytes = Encoding.UTF8.GetBytes(relative + "\n");
					combined.Write(nameBytes, 0, nameBytes.Length);
					// A file that cannot be opened contributes only its name, so the digest still
					// reflects that it exists.
					try
					{
						using (FileStream fileStream = File.OpenRead(file))
						{
							byte[] hash = sha.ComputeHash(fileStream);
							combined.Write(hash, 0, hash.Length);
						}
					}
					catch { }
				}
				// Rewinds the buffer, because ComputeHash reads from the current position and
				// would otherwise hash nothing.
				combined.Position = 0;
				// BitConverter produces dash-separated pairs such as "AB-CD"; removing the dashes
				// leaves plain hex.
				return BitConverter.ToString(sha.ComputeHash(combined)).Replace("-", "");
			}
		}

		/// <summary>
		/// Returns the first existing archive folder whose content is compatible with sourcePath,
		/// or an empty string for a null row, a missing source or no match. Candidates are tried in
		/// order: the display row's LibraryPath, then the resolved row's LibraryPath, then the
		/// LibraryPath of every indexed row with the same folder key.
		/// </summary>
		private string FindIndexedCompatibleArchivePath(TrackLibraryRow displayRow, string sourcePath, bool includeLegacyQuarantine)
		{
			TrackLibraryRow row = ResolveTrackManagerActionRow(displayRow) ?? displayRow;
			if (row == null || string.IsNullOrWhiteSpace(sourcePath) || !Directory.Exists(sourcePath))
				return string.Empty;

			// The key is taken from FirstUseful over the row's Folder and the source folder name.
			// It is compared case-insensitively with each indexed row's key.
			string folderKey = TrackMetadataKey(FirstUseful(row.Folder, Path.GetFileName(sourcePath)));
			string sourceSignature = BuildTrackIdentitySignature(sourcePath);
			var candidates = new List<string>();
			if (displayRow != null && !string.IsNullOrWhiteSpace(displayRow.LibraryPath)) candidates.Add(displayRow.LibraryPath);
			if (!string.IsNullOrWhiteSpace(row.LibraryPath)) candidates.Add(row.LibraryPath);

			foreach (var candidateRow in trackManagerAllRows)
			{
				if (candidateRow == null || string.IsNullOrWhiteSpace(candidateRow.LibraryPath)) continue;
				if (!string.Equals(TrackMetadataKey(candidateRow.Folder), folderKey, StringComparison.OrdinalIgnoreCase)) continue;
				candidates.Add(candidateRow.LibraryPath);
			}

			// Distinct keeps the first occurrence, so a path named by both a row and the index is
			// checked only once and the rows' own paths are still tried first.
			foreach (string candidatePath in candidates.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
			{
				if (!Directory.Exists(candidatePath)) continue;
				// When includeLegacyQuarantine is false, paths that
				// IsTrackManagerContentMismatchBackupPath flags are not accepted as existing
				// copies.
				if (!includeLegacyQuarantine && IsTrackManagerContentMismatchBackupPath(candidatePath)) continue;
				// A candidate that throws is skipped, and the search moves on to the next one.
				try
				{
					string candidateSignature = BuildTrackIdentitySignature(candidatePath);
					// Signatures are compared only when both are non-blank. Otherwise the slower
					// exact content comparison decides.
					bool ok = !string.IsNullOrWhiteSpace(sourceSignature) && !string.IsNullOrWhiteSpace(candidateSignature)
						? IdentitySignaturesCompatible(sourceSignature, candidateSignature)
						: TrackFoldersExactlyMatch(sourcePath, candidatePath);
					if (ok) return candidatePath;
				}
				catch { }
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns false for blank or missing paths and on any exception. Count and total size are
		/// compared before hashing, so folders that clearly differ never have their files read.
		/// </summary>
		private bool TrackFoldersExactlyMatch(string firstPath, string secondPath)
		{
			if (string.IsNullOrWhiteSpace(firstPath) || string.IsNullOrWhiteSpace(secondPath) || !Directory.Exists(firstPath) || !Directory.Exists(secondPath))
				return false;

			try
			{
				List<string> firstFiles = SafeTrackFiles(firstPath);
				List<string> secondFiles = SafeTrackFiles(secondPath);
				if (firstFiles.Count != secondFiles.Count)
					return false;

				long firstSize = firstFiles.Sum(file => SafeFileLength(file));
				long secondSize = secondFiles.Sum(file => SafeFileLength(file));
				if (firstSize != secondSize)
					return false;

				string firstHash = ComputeTrackFolderHash(firstPath, firstFiles);
				string secondHash = ComputeTrackFolderHash(secondPath, secondFiles);
				return string.Equals(firstHash, secondHash, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// With an identity signature, links rows that share the folder key and have a compatible
		/// signature. Without one, links rows whose active, deactivated or physical path normalizes
		/// to the source. Pass finalizeIndexUpdates false when many calls will be followed by one
		/// FinalizeArchiveBackupIndexUpdates.
		/// </summary>
		private void AttachArchiveBackupToTrackRows(TrackLibraryRow row, string sourcePath, string archivePath, bool finalizeIndexUpdates)
		{
			if (row == null || string.IsNullOrWhiteSpace(archivePath))
				return;

			// A null signature becomes empty, which selects path matching below.
			string identity = row.IdentitySignature ?? "";
			string normalizedSource = NormalizeTrackPath(sourcePath);
			string folderKey = TrackMetadataKey(row.Folder);

			var archiveLinks = trackManagerAllRows.Where(candidate =>
				candidate != null &&
				(identity.Length > 0
					? string.Equals(TrackMetadataKey(candidate.Folder), folderKey, StringComparison.OrdinalIgnoreCase) && IdentitySignaturesCompatible(identity, candidate.IdentitySignature)
					: string.Equals(NormalizeTrackPath(candidate.ActivePath), normalizedSource, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(NormalizeTrackPath(candidate.DeactivatedPath), normalizedSource, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(NormalizeTrackPath(candidate.PhysicalPath), normalizedSource, StringComparison.OrdinalIgnoreCase)))
				.ToList();

			// If nothing matched, the given row itself is still updated, so the caller's row
			// always receives archivePath.
			if (archiveLinks.Count == 0)
				archiveLinks.Add(row);

			foreach (TrackLibraryRow linkedRow in archiveLinks)
			{
				linkedRow.LibraryPath = archivePath;
				UpdateTrackRowAvailability(linkedRow);
			}

			if (finalizeIndexUpdates)
				FinalizeArchiveBackupIndexUpdates();
		}

		/// <summary>
		/// Recomputes identity conflicts and the path index from trackManagerAllRows, drops the
		/// cached projections and the duplicate check results, saves the cache, refreshes the
		/// filters, and finally queues a new duplicate verification.
		/// </summary>
		private void FinalizeArchiveBackupIndexUpdates()
		{
			MarkFolderIdentityConflicts(trackManagerAllRows);
			RebuildTrackManagerPathIndex();
			InvalidateTrackManagerProjectionCaches();
			InvalidateTrackManagerExactDuplicateVerification();
			SaveTrackManagerCache();
			RefreshTrackManagerFilterChoices();
			QueueTrackManagerExactDuplicateVerification();
		}

		/// <summary>
		/// Eligible only outside external mode, for Active or Deactivated items whose CopyCheck is
		/// "Not archived" and whose physical folder exists. Items marked "Different content" always
		/// fail here and are counted separately by the batch routine.
		/// </summary>
		private bool CanBackUpFileIndexItem(TrackFileInventoryItem item)
		{
			if (item == null || IsTrackManagerExternalMode())
				return false;
			return (string.Equals(item.Source, "Active Tracks", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(item.Source, "Deactivated Tracks", StringComparison.OrdinalIgnoreCase))
				&& string.Equals(item.CopyCheck, "Not archived", StringComparison.OrdinalIgnoreCase)
				&& !string.IsNullOrWhiteSpace(item.PhysicalPath)
				&& Directory.Exists(item.PhysicalPath);
		}

		/// <summary>
		/// Reports every outcome through the result instead of throwing, and sets Message on every
		/// return. When separateContentMismatchCopy is true, the copy goes under Variants in a new
		/// uniquely named parent, so it cannot collide with an existing folder. deferIndexRefresh
		/// is passed on as the inverse of finalizeIndexUpdates.
		/// </summary>
		private async Task<ArchiveBackupResult> BackUpPhysicalTrackToArchiveCoreAsync(TrackLibraryRow displayRow, string sourcePath, bool separateContentMismatchCopy, bool deferIndexRefresh = false, IProgress<int> copyProgress = null)
		{
			ArchiveBackupResult result = new ArchiveBackupResult();
			if (displayRow == null)
			{
				result.Message = "NRSG could not resolve the selected physical track row.";
				return result;
			}
			if (IsTrackManagerExternalMode())
			{
				result.Message = "File operations are disabled while Track Manager is in External Management mode.";
				return result;
			}

			TrackLibraryRow row = ResolveTrackManagerActionRow(displayRow) ?? displayRow;
			string source = sourcePath;
			if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
			{
				result.Message = "The selected physical folder is no longer available. Refresh Tracks and try again.";
				return result;
			}
			// The identity check applies only when the row already has a signature.
			if (!string.IsNullOrWhiteSpace(row.IdentitySignature) && !TrackPathMatchesIdentity(row, source))
			{
				result.Message = "The selected folder no longer matches its indexed track identity. Refresh Tracks before creating an Archive backup.";
				return result;
			}

			// Legacy quarantine paths count as existing copies for a normal backup, but not for a
			// separate variant copy.
			string alreadyArchivedPath = FindIndexedCompatibleArchivePath(row, source, includeLegacyQuarantine: !separateContentMismatchCopy);
			if (!string.IsNullOrWhiteSpace(alreadyArchivedPath))
			{
				result.AlreadyArchived = true;
				result.Destination = alreadyArchivedPath;
				result.Message = "This working version is already preserved in Archive:\r\n" + alreadyArchivedPath;
				return result;
			}

			string configuredFolder = savedTrackLibraryFolder;
			if (string.IsNullOrWhiteSpace(configuredFolder) && trackLibraryFolderBox != null)
				configuredFolder = trackLibraryFolderBox.Text.Trim();
			if (string.IsNullOrWhiteSpace(configuredFolder) || !Directory.Exists(configuredFolder))
			{
				result.Message = "Choose a valid Track Archive Library folder in Preferences first.";
				return result;
			}

			string folderName = FirstUseful(row.Folder, Path.GetFileName(source));
			string backupRoot;
			string destination;
			// Path.Combine throws on invalid path characters, which are reported here as an unsafe
			// path.
			try
			{
				backupRoot = Path.Combine(configuredFolder, "NRSG Tracks");
				if (separateContentMismatchCopy)
				{
					// The variant id is the local time as "yyyyMMdd-HHmmss" followed by the first
					// 6 hex characters of a new GUID. The destination becomes
					// backupRoot\Variants\<name> - <id>\<name>, so the inner folder keeps the
					// track's own name.
					string variantId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
						+ "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
					string variantParent = Path.Combine(backupRoot, "Variants", folderName + " - " + variantId);
					destination = Path.Combine(variantParent, folderName);
				}
				else
				{
					destination = Path.Combine(backupRoot, folderName);
				}
			}
			catch
			{
				result.Message = "NRSG could not create a safe Archive backup path for this track.";
				return result;
			}

			// A normal backup never overwrites. An identical existing folder is attached and
			// reported as already archived, while a different one is reported as a Conflict with
			// nothing copied.
			if (!separateContentMismatchCopy && Directory.Exists(destination))
			{
				// The hashing runs on the thread pool. ConfigureAwait(true) resumes on the UI
				// thread before the rows are changed.
				bool sameFolder = await Task.Run(() => TrackFoldersExactlyMatch(source, destination)).ConfigureAwait(true);
				if (sameFolder)
				{
					AttachArchiveBackupToTrackRows(row, source, destination, !deferIndexRefresh);
					result.AlreadyArchived = true;
					result.Destination = destination;
					result.Message = "A compatible copy already exists in Archive Library\\NRSG Tracks.";
					return result;
				}
				result.Conflict = true;
				result.Destination = destination;
				result.Message = "Archive Library\\NRSG Tracks already contains a different folder named '" + folderName + "'. NRSG will not overwrite it.";
				return result;
			}

			string tempDestination = null;
			// Remembered so that a variant parent left empty by a failed copy can be removed.
			string separateParentToClean = separateContentMismatchCopy ? Path.GetDirectoryName(destination) : null;
			try
			{
				if (copyProgress != null)
					copyProgress.Report(0);
				// The temporary folder sits inside backupRoot, so the final Directory.Move stays
				// on the same volume. A partial copy therefore never appears under the track's
				// name.
				tempDestination = Path.Combine(backupRoot, ".nrsg-backup-" + Guid.NewGuid().ToString("N"));
				await Task.Run(() =>
				{
					CopyDirectorySaferWithProgress(source, tempDestination, copyProgress);
					// Directory.Move throws if the destination already exists, so a folder created
					// there after the existence check is not overwritten; the catch below then
					// removes the temporary copy. A variant's own parent folder does not exist yet.
					Directory.CreateDirectory(Path.GetDirectoryName(destination));
					Directory.Move(tempDestination, destination);
				}).ConfigureAwait(true);
				// Cleared after the move, so a later exception does not try to delete a folder
				// that is no longer there.
				tempDestination = null;

				// Fills a missing signature from the source, so the rows can be linked by
				// identity.
				if (string.IsNullOrWhiteSpace(row.IdentitySignature))
					row.IdentitySignature = BuildTrackIdentitySignature(source);

				AttachArchiveBackupToTrackRows(row, source, destination, !deferIndexRefresh);
				result.Success = true;
				result.Destination = destination;
				result.Message = separateContentMismatchCopy
					? "The working version was preserved as a separate Archive version without changing the original."
					: "The physical folder was backed up to Archive Library\\NRSG Tracks.";
				return result;
			}
			catch (Exception exception)
			{
				// The source is only ever read, so cleanup only removes the temporary copy. The
				// variant parent is deleted non-recursively, and only when it is empty.
				if (!string.IsNullOrWhiteSpace(tempDestination))
				{
					try { if (Directory.Exists(tempDestination)) Directory.Delete(tempDestination, true); }
					catch { }
				}
				if (!string.IsNullOrWhiteSpace(separateParentToClean))
				{
					try
					{
						if (Directory.Exists(separateParentToClean) && !Directory.EnumerateFileSystemEntries(separateParentToClean).Any())
							Directory.Delete(separateParentToClean, false);
					}
					catch { }
				}
				result.Message = "The source folder was not changed. NRSG could not complete the Archive backup.\r\n\r\n" + exception.Message;
				return result;
			}
		}

		/// <summary>
		/// Backs up the selected items one at a time after a confirmation dialog, then reports the
		/// counts. Duplicate selections are merged by normalized physical path, keeping the first.
		/// </summary>
		private async Task BackUpFileIndexSelectionAsync(IWin32Window owner, IList<TrackFileInventoryItem> selectedItems, Action<string> updateStatus, Action<int> updateTrackProgress)
		{
			List<TrackFileInventoryItem> selected = (selectedItems ?? new List<TrackFileInventoryItem>())
				.Where(item => item != null)
				.GroupBy(item => NormalizeTrackPath(item.PhysicalPath), StringComparer.OrdinalIgnoreCase)
				.Select(group => group.First())
				.ToList();
			List<TrackFileInventoryItem> eligible = selected.Where(CanBackUpFileIndexItem).ToList();
			int contentMismatchCount = selected.Count(item => string.Equals(item.CopyCheck, "Different content", StringComparison.OrdinalIgnoreCase));
			// Mismatch items can never be eligible because their CopyCheck is not "Not archived",
			// so nothing is subtracted twice. For example, 5 selected with 2 eligible and 1
			// mismatch gives 2 skipped.
			int skipped = selected.Count - eligible.Count - contentMismatchCount;

			if (eligible.Count == 0)
			{
				MessageBox.Show(owner, contentMismatchCount > 0
					? "None of the selected folders can use the normal Archive backup. Different-content folders must be handled with Resolve Content Mismatch..."
					: "None of the selected folders need an Archive backup.", "Back Up to Archive", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			StringBuilder summary = new StringBuilder();
			summary.AppendLine(selected.Count.ToString(CultureInfo.InvariantCulture) + (selected.Count == 1 ? " folder selected." : " folders selected."));
			summary.AppendLine();
			summary.AppendLine(eligible.Count.ToString(CultureInfo.InvariantCulture) + " can be backed up to Archive Library\\NRSG Tracks.");
			if (skipped > 0)
				summary.AppendLine(skipped.ToString(CultureInfo.InvariantCulture) + " already have an Archive relationship or are not working-state folders and will be skipped.");
			if (contentMismatchCount > 0)
				summary.AppendLine(contentMismatchCount.ToString(CultureInfo.InvariantCulture) + " content mismatch" + (contentMismatchCount == 1 ? " requires" : "es require") + " Resolve Content Mismatch... and will be skipped.");
			summary.AppendLine();
			summary.AppendLine("NRSG copies folders only. Active and Deactivated sources stay exactly where they are, and existing Archive folders are never overwritten.");

			// No is the default button, and any answer other than Yes cancels without copying.
			if (MessageBox.Show(owner, summary.ToString(), eligible.Count == 1 ? "Back Up to Archive" : "Back Up Selected to Archive", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
				return;

			int backedUp = 0;
			int alreadyArchived = 0;
			List<string> failureMessages = new List<string>();
			// Each backup is awaited in turn, and a failure is recorded without stopping the rest.
			for (int index = 0; index < eligible.Count; index++)
			{
				TrackFileInventoryItem item = eligible[index];
				if (updateStatus != null)
					updateStatus("Backing up " + (index + 1).ToString(CultureInfo.InvariantCulture) + " of " + eligible.Count.ToString(CultureInfo.InvariantCulture) + ": " + item.Folder);
				if (updateTrackProgress != null)
					updateTrackProgress(0);
				// Created on the UI thread, so the callbacks run there, with percentages clamped
				// to 0 through 100.
				var selectedCopyProgress = updateTrackProgress == null ? null : new Progress<int>(percent => updateTrackProgress(Math.Max(0, Math.Min(100, percent))));
				// Index updates are deferred here and done once after the loop.
				ArchiveBackupResult result = await BackUpPhysicalTrackToArchiveCoreAsync(item.Row, item.PhysicalPath, false, deferIndexRefresh: true, copyProgress: selectedCopyProgress);
				if (updateTrackProgress != null)
					updateTrackProgress(100);
				if (result.Success) backedUp++;
				else if (result.AlreadyArchived) alreadyArchived++;
				else failureMessages.Add(item.Folder + ": " + result.Message);
			}

			// Finalizes only when some row got a new LibraryPath; failures and conflicts attach
			// nothing.
			if (backedUp > 0 || alreadyArchived > 0)
				FinalizeArchiveBackupIndexUpdates();

			StringBuilder report = new StringBuilder();
			report.AppendLine(backedUp.ToString(CultureInfo.InvariantCulture) + (backedUp == 1 ? " folder backed up." : " folders backed up."));
			if (alreadyArchived > 0) report.AppendLine(alreadyArchived.ToString(CultureInfo.InvariantCulture) + " already had a compatible Archive copy.");
			if (failureMessages.Count > 0)
			{
				report.AppendLine(failureMessages.Count.ToString(CultureInfo.InvariantCulture) + " could not be backed up:");
				// Lists at most five failures. For example, 8 failures give five lines plus
				// "...and 3 more".
				foreach (string failureMessage in failureMessages.Take(5))
					report.AppendLine("- " + failureMessage);
				if (failureMessages.Count > 5) report.AppendLine("- ...and " + (failureMessages.Count - 5).ToString(CultureInfo.InvariantCulture) + " more");
			}
			MessageBox.Show(owner, report.ToString().Trim(), "Archive Backup Complete", MessageBoxButtons.OK, failureMessages.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
		}

		/// <summary>
		/// Picks the item to compare with a content mismatch: another item with the same folder key
		/// but a different physical path, or null when there is none. If the selected row has a
		/// signature, peers with incompatible signatures are preferred when any exist.
		/// </summary>
		private static TrackFileInventoryItem PreferredContentMismatchPeer(TrackFileInventoryItem selected, IEnumerable<TrackFileInventoryItem> allItems)
		{
			if (selected == null) return null;
			string folderKey = TrackMetadataKey(selected.Folder);
			List<TrackFileInventoryItem> peers = (allItems ?? Enumerable.Empty<TrackFileInventoryItem>())
				.Where(item => item != null && string.Equals(TrackMetadataKey(item.Folder), folderKey, StringComparison.OrdinalIgnoreCase) && !string.Equals(NormalizeTrackPath(item.PhysicalPath), NormalizeTrackPath(selected.PhysicalPath), StringComparison.OrdinalIgnoreCase))
				.ToList();
			if (peers.Count == 0) return null;
			if (selected.Row != null && !string.IsNullOrWhiteSpace(selected.Row.IdentitySignature))
			{
				List<TrackFileInventoryItem> conflictingPeers = peers.Where(item => item.Row != null && !string.IsNullOrWhiteSpace(item.Row.IdentitySignature) && !IdentitySignaturesCompatible(selected.Row.IdentitySignature, item.Row.IdentitySignature)).ToList();
				if (conflictingPeers.Count > 0)
					peers = conflictingPeers;
			}
			// A working-state item prefers an Archive Library peer, and an archive item prefers
			// Active and then Deactivated peers. Otherwise the first remaining peer in allItems
			// order is returned.
			if (string.Equals(selected.Source, "Active Tracks", StringComparison.OrdinalIgnoreCase) || string.Equals(selected.Source, "Deactivated Tracks", StringComparison.OrdinalIgnoreCase))
			{
				TrackFileInventoryItem archivePeer = peers.FirstOrDefault(item => string.Equals(item.Source, "Archive Library", StringComparison.OrdinalIgnoreCase));
				if (archivePeer != null) return archivePeer;
			}
			else if (string.Equals(selected.Source, "Archive Library", StringComparison.OrdinalIgnoreCase))
			{
				TrackFileInventoryItem activePeer = peers.FirstOrDefault(item => string.Equals(item.Source, "Active Tracks", StringComparison.OrdinalIgnoreCase));
				if (activePeer != null) return activePeer;
				TrackFileInventoryItem deactivatedPeer = peers.FirstOrDefault(item => string.Equals(item.Source, "Deactivated Tracks", StringComparison.OrdinalIgnoreCase));
				if (deactivatedPeer != null) return deactivatedPeer;
			}
			return peers[0];
		}
    }
}
