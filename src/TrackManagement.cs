/*
 * These are the data types for the track manager, which stores, scans and displays tracks.
 * TrackMetadataRecord is the per-track record that is persisted through DataContract
 * serialization. TrackLibraryRow is the wider row model that the grids bind to. The smaller
 * classes carry scan progress, scan work items and results, file inventory lines, saved view
 * state, creator evidence, venue merge choices, archive backup outcomes and stock fingerprints.
 * The only behavior here is in a few computed TrackLibraryRow properties and in constructors that
 * set defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    /// <summary>
    /// The DataMember Order values set the element order when a record is serialized, and no Order
    /// 5 member is declared. Each Manual flag sits beside the value it goes with: Creator,
    /// IsFantasy, TrackType and Surface.
    /// </summary>
    [DataContract]
    sealed class TrackMetadataRecord
    {
        [DataMember(Order = 0)] public string Key { get; set; }
        [DataMember(Order = 1)] public string Folder { get; set; }
        [DataMember(Order = 2)] public string Venue { get; set; }
        [DataMember(Order = 3)] public string TrackVersion { get; set; }
        [DataMember(Order = 4)] public string Season { get; set; }
        [DataMember(Order = 6)] public string Creator { get; set; }
        [DataMember(Order = 7)] public string TrackType { get; set; }
        [DataMember(Order = 8)] public bool IsFantasy { get; set; }
        [DataMember(Order = 9)] public int Rating { get; set; }
        [DataMember(Order = 10)] public string Notes { get; set; }
        [DataMember(Order = 11)] public string CreatorSource { get; set; }
        [DataMember(Order = 12)] public string CreatorConfidence { get; set; }
        [DataMember(Order = 13)] public bool CreatorManual { get; set; }
        [DataMember(Order = 14)] public bool FantasyManual { get; set; }
        [DataMember(Order = 15)] public bool TrackTypeManual { get; set; }
        [DataMember(Order = 16)] public string Surface { get; set; }
        [DataMember(Order = 17)] public bool SurfaceManual { get; set; }
    }

    sealed class CreatorDetectionResult
    {
        public string Creator { get; set; }
        public string Source { get; set; }
        public string Confidence { get; set; }

        /// <summary>
        /// The constructor gives each result a non-null starting state: an empty creator plus fixed
        /// placeholder Source and Confidence text. A result with no detected creator still reads
        /// cleanly.
        /// </summary>
        public CreatorDetectionResult()
        {
            Creator = "";
            Source = "No reliable creator evidence";
            Confidence = "Unknown";
        }
    }

    /// <summary>
    /// This holds one candidate creator together with where it was found and an integer Score, so
    /// that candidates can be compared.
    /// </summary>
    sealed class CreatorEvidence
    {
        public string Creator { get; set; }
        public string Source { get; set; }
        public int Score { get; set; }
    }

    public sealed class TrackLibraryRow
    {
        public bool Active { get; set; }
        public string Venue { get; set; }
        public string VenueName { get; set; }
        public string TrackVersion { get; set; }
        public string Differences { get; set; }
        public string Season { get; set; }
        public string Creator { get; set; }
        public string CreatorSource { get; set; }
        public string CreatorConfidence { get; set; }
        public bool CreatorManual { get; set; }
        public string TrackType { get; set; }
        public string Surface { get; set; }
        public string SurfaceSource { get; set; }
        public bool SurfaceManual { get; set; }
        public int ChassisTypeCode { get; set; }
        public string ChassisType { get; set; }
        public bool IsFantasy { get; set; }
        public bool IsPapyrusStock { get; set; }
        public string PapyrusStockId { get; set; }
        // Compact Track Manager tag column derived from already-staged
        // metadata only.
        public string TrackTags
        {
            // The tags are built in a fixed order (P, F, D) and joined with single spaces. For
            // example, a stock dirt track that is not fantasy gives "P D", and a row with no flags
            // gives an empty string. The Surface match ignores case, so "dirt" also adds D.
            get
            {
                List<string> tags = new List<string>();
                if (IsPapyrusStock) tags.Add("P");
                if (IsFantasy) tags.Add("F");
                if (string.Equals(Surface, "Dirt", StringComparison.OrdinalIgnoreCase)) tags.Add("D");
                return string.Join(" ", tags);
            }
            // The setter discards the value, so data binding can treat the column as writable
            // while the tags still come only from the row's other fields.
            set { }
        }
        public string LibraryPath { get; set; }
        public string ActivePath { get; set; }
        public string DeactivatedPath { get; set; }
        public string IdentitySignature { get; set; }
        public string PhysicalSource { get; set; }
        public string PhysicalPath { get; set; }
        public string PhysicalRelativePath { get; set; }
        public bool IsPhysicalCopyProjection { get; set; }
        public bool IsMainPhysicalFolderRow { get; set; }
        public bool CopyMismatch { get; set; }
        public string CopyWarning { get; set; }
        public string CopyLocationsSummary { get; set; }
        public int PhysicalCopyCount { get; set; }
        public string CopyLocationsDisplay
        {
            // The label uses CopyLocationsSummary when it has text. Otherwise it names each
            // non-blank path in the order Archive, Active, Deactivated. For example, LibraryPath
            // and ActivePath set with no summary gives "Archive + Active" and no warning. If all
            // three paths are blank, the label is "Not found".
            get
            {
                string label;
                if (!string.IsNullOrWhiteSpace(CopyLocationsSummary))
                    label = CopyLocationsSummary;
                else
                {
                    var parts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(LibraryPath))
                        parts.Add("Archive");
                    if (!string.IsNullOrWhiteSpace(ActivePath))
                        parts.Add("Active");
                    if (!string.IsNullOrWhiteSpace(DeactivatedPath))
                        parts.Add("Deactivated");
                    label = parts.Count == 0 ? "Not found" : String.Join(" + ", parts);
                }

                // This flags copies that exist only outside the archive, meaning an active or
                // deactivated path with a blank LibraryPath.
                bool notInArchive = string.IsNullOrWhiteSpace(LibraryPath)
                    && (!string.IsNullOrWhiteSpace(ActivePath)
                        || !string.IsNullOrWhiteSpace(DeactivatedPath));
                // This flags a track that has an active copy and a deactivated copy at the same
                // time.
                bool physicalMismatch = !string.IsNullOrWhiteSpace(ActivePath)
                    && !string.IsNullOrWhiteSpace(DeactivatedPath);
                // The warning mark is added with two leading spaces, and only if the label does
                // not already end with it. A summary that was written back through the setter
                // therefore never collects a second mark.
                return (CopyMismatch || notInArchive || physicalMismatch)
                    && !label.EndsWith("⚠", StringComparison.Ordinal)
                    ? label + "  ⚠"
                    : label;
            }
            // Assigning this property stores the text in CopyLocationsSummary. Reading it
            // afterwards returns that text, with the warning mark appended when one of the
            // mismatch checks holds.
            set { CopyLocationsSummary = value; }
        }
        public string SurfaceHint { get; set; }
        public string SourceSignature { get; set; }
        public string Folder { get; set; }
        public string Status { get; set; }
        public int Rating { get; set; }
        public string Notes { get; set; }
        public string Location { get; set; }
        public double TrackLength { get; set; }
        public string TrackLengthDisplay
        {
            // The display text comes from TrackLength through MainForm.FormatTrackLength. The
            // setter is a no-op, so edits made through binding are ignored.
            get { return MainForm.FormatTrackLength(TrackLength); }
            set { }
        }
        public string VenueResolutionConfidence { get; set; }
        public string VenueResolutionReason { get; set; }
    }

    sealed class TrackScanProgress
    {
        public int Percent { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// Both values are set once in the constructor and have private setters, so each progress
        /// report is a fixed snapshot.
        /// </summary>
        public TrackScanProgress(int percent, string message)
        {
            Percent = percent;
            Message = message;
        }
    }

    /// <summary>
    /// This bundles one track folder with its library, active and deactivated paths, the roots, and
    /// an identity signature, so it can be processed as a single unit.
    /// </summary>
    sealed class TrackScanWorkItem
    {
        public string Folder { get; set; }
        public string LibraryPath { get; set; }
        public string ActivePath { get; set; }
        public string DeactivatedPath { get; set; }
        public string LibraryRoot { get; set; }
        public string DeactivatedRoot { get; set; }
        public string IdentitySignature { get; set; }
    }

    /// <summary>
    /// This describes one physical copy of a track folder, giving its source label, path, folder
    /// name and identity signature.
    /// </summary>
    sealed class PhysicalTrackCandidate
    {
        public string Source { get; set; }
        public string Path { get; set; }
        public string Folder { get; set; }
        public string IdentitySignature { get; set; }
    }

    internal sealed class TrackManagerScanResult
    {
        public List<TrackLibraryRow> Rows { get; set; }
        public List<TrackLibraryRow> ChangedRows { get; set; }
        public int Reused { get; set; }
        public int Rescanned { get; set; }
        public long DiscoveryMilliseconds { get; set; }
        public long MetadataMilliseconds { get; set; }

        /// <summary>
        /// Both lists start out empty and non-null, so rows can be added without null checks.
        /// </summary>
        public TrackManagerScanResult()
        {
            Rows = new List<TrackLibraryRow>();
            ChangedRows = new List<TrackLibraryRow>();
        }
    }

    /// <summary>
    /// Most fields are preformatted strings for an inventory view. HasIssue and HasIniIssue hold
    /// flags, and Row points back to the TrackLibraryRow the line came from.
    /// </summary>
    sealed class TrackFileInventoryItem
    {
        public string Source { get; set; }
        public string RelativeFolder { get; set; }
        public string Venue { get; set; }
        public string Track { get; set; }
        public string Folder { get; set; }
        public string Status { get; set; }
        public string CopyCheck { get; set; }
        public string Issue { get; set; }
        public string Length { get; set; }
        public string Type { get; set; }
        public string Surface { get; set; }
        public string Tags { get; set; }
        public string Creator { get; set; }
        public string Rating { get; set; }
        public string FilePath { get; set; }
        public string PhysicalPath { get; set; }
        public bool HasIssue { get; set; }
        public bool HasIniIssue { get; set; }
        public TrackLibraryRow Row { get; set; }
    }

    sealed class TrackManagerViewState
    {
        public string BrowserMode { get; set; }
        public string ExpandedVenue { get; set; }
        public HashSet<string> ExpandedVenues { get; private set; }
        public string PendingJumpVenue { get; set; }
        public int VenueScrollY { get; set; }
        public int VenueListFirstDisplayedRow { get; set; }
        public int VenueListHorizontalOffset { get; set; }
        public int VenueListSelectedColumnIndex { get; set; }
        public string VenueListSelectedFolder { get; set; }
        public string VenueListSelectedPhysicalSource { get; set; }
        public string VenueListSelectedPhysicalPath { get; set; }
        public int VersionFirstDisplayedRow { get; set; }
        public int VersionHorizontalOffset { get; set; }
        public int SelectedColumnIndex { get; set; }
        public string SelectedFolder { get; set; }
        public string SelectedPhysicalSource { get; set; }
        public string SelectedPhysicalPath { get; set; }

        public TrackManagerViewState()
        {
            // The view starts in "Cards" mode. Both first-displayed-row fields start at -1 instead
            // of 0, so a stored 0 can be told apart from a value that was never recorded.
            BrowserMode = "Cards";
            // The comparer ignores case, so venue names that differ only in letter case count as
            // one expanded venue.
            ExpandedVenues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            VenueListFirstDisplayedRow = -1;
            VersionFirstDisplayedRow = -1;
        }
    }

    sealed class TrackManagerVenueDetailState
    {
        public string ViewMode { get; set; }
        public string Venue { get; set; }
        public Panel Panel { get; set; }
        public DataGridView Grid { get; set; }
    }

    /// <summary>
    /// This groups the rows, locations, lengths and token sets gathered for one venue.
    /// </summary>
    sealed class VenueFacilitySignature
    {
        public string Venue { get; set; }
        public List<TrackLibraryRow> Rows { get; set; }
        public HashSet<string> Locations { get; set; }
        public List<double> Lengths { get; set; }
        public List<HashSet<string>> EvidenceTokenSets { get; set; }
    }

    /// <summary>
    /// This pairs a built card control with the signature string stored alongside it.
    /// </summary>
    sealed class VenueCardCacheEntry
    {
        public Control Card { get; set; }
        public string Signature { get; set; }
    }

    sealed class VenueMergeChoice
    {
        public string VenueKey { get; set; }
        public string DisplayText { get; set; }

        /// <summary>
        /// A null DisplayText shows as an empty string, so any list or combo box that displays the
        /// choice through ToString never receives null.
        /// </summary>
        public override string ToString()
        {
            return DisplayText ?? "";
        }
    }

    /// <summary>
    /// Success, AlreadyArchived and Conflict are separate flags. Destination and Message carry the
    /// details of the attempt.
    /// </summary>
    sealed class ArchiveBackupResult
    {
        public bool Success { get; set; }
        public bool AlreadyArchived { get; set; }
        public bool Conflict { get; set; }
        public string Destination { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Each entry links a DAT file name and its SHA-256 hash to an Id.
    /// </summary>
    sealed class PapyrusStockFingerprint
    {
        public string DatFile { get; set; }
        public string Sha256 { get; set; }
        public string Id { get; set; }
    }
}
