/*
 * Builds the text files of a diagnostic export from the form's current in-memory state: Track
 * Manager, season generator and app/system reports, copies of two log files, and a manifest. Each
 * report method opens its own writer on the path it is given, overwriting any existing file as
 * UTF-8 without a byte order mark. It writes the shared header from WriteDiagnosticMetadata first,
 * then "#"-prefixed key/value lines, then a tab-separated column row and data rows. Cell values
 * pass through VenueDiagnosticsTsvValue and folder paths through RedactDiagnosticPath before they
 * are written. The two table reports return their row counts to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Writes the Track Manager report and returns the number of logical rows written as data
        /// lines. Non-null rows are sorted case-insensitively by venue and then by folder, so a run
        /// over the same library lists rows in the same order. Filter and view settings come first,
        /// then saved view states, summary counts, creator coverage, and finally one line per row.
        /// </summary>
        private int WriteTrackManagerDiagnosticsReport(string path)
        {
            // A null row list gives a report with headers and zero data rows. A null Venue or
            // Folder sorts as an empty string, so such rows appear ahead of named ones.
            List<TrackLibraryRow> rows = (trackManagerAllRows ?? new List<TrackLibraryRow>())
                .Where(row => row != null)
                .OrderBy(row => row.Venue ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Folder ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Passing false overwrites rather than appends. Passing false to UTF8Encoding leaves
            // out the byte order mark, so the file starts directly with the metadata text.
            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                WriteDiagnosticMetadata(writer, "Track Manager");
                writer.WriteLine("# Management Mode\t" + VenueDiagnosticsTsvValue(NormalizeTrackManagerMode(trackManagerManagementMode)));
                writer.WriteLine("# View Mode\t" + VenueDiagnosticsTsvValue(trackManagerViewMode));
                writer.WriteLine("# Search\t" + VenueDiagnosticsTsvValue(trackManagerSearch.Text));
                // An empty type selection is written as "All". Otherwise the selected types are
                // sorted and comma-joined, so a selection of Road and Oval is written as "Oval,
                // Road".
                writer.WriteLine("# Track Type Filters\t" + VenueDiagnosticsTsvValue(selectedManagerTrackTypes.Count == 0 ? "All" : string.Join(", ", selectedManagerTrackTypes.OrderBy(value => value))));
                writer.WriteLine("# Chassis Filter\t" + VenueDiagnosticsTsvValue(trackManagerChassisFilter.Text));
                writer.WriteLine("# Creator Filter\t" + VenueDiagnosticsTsvValue(trackManagerCreatorFilter.Text));
                writer.WriteLine("# Season Filter\t" + VenueDiagnosticsTsvValue(trackManagerSeasonFilter.Text));
                writer.WriteLine("# Rating Filter\t" + VenueDiagnosticsTsvValue(trackManagerRatingFilter.Text));
                // The fantasy filter is read from the checkbox's Checked state, while the dirt,
                // Papyrus and duplicate filters are read from boolean fields.
                writer.WriteLine("# Fantasy Filter\t" + DiagnosticYesNo(trackManagerFantasyOnly.Checked));
                writer.WriteLine("# Dirt Filter\t" + DiagnosticYesNo(trackManagerDirtSurfaceOnly));
                writer.WriteLine("# Papyrus Filter\t" + DiagnosticYesNo(trackManagerPapyrusOnly));
                writer.WriteLine("# Duplicate Only\t" + DiagnosticYesNo(trackManagerDuplicateOnly));
                writer.WriteLine("# Rendered View Mode\t" + VenueDiagnosticsTsvValue(trackManagerRenderedViewMode));
                writer.WriteLine("# Render Version\t" + trackManagerRenderVersion.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Render Running\t" + DiagnosticYesNo(trackManagerRenderRunning));
                writer.WriteLine("# Render Pending\t" + DiagnosticYesNo(trackManagerRenderPending));
                writer.WriteLine("# Browser Content Height\t" + trackManagerVenueContentHeight.ToString(CultureInfo.InvariantCulture));
                // The "0.###" format keeps at most three decimals and drops trailing zeros. For
                // example, 3.14159 is written as "3.142", 12.5 as "12.5" and 7 as "7".
                writer.WriteLine("# Scroll Target\t" + trackManagerScrollTarget.ToString("0.###", CultureInfo.InvariantCulture));

                // Writes one line per saved view state, ordered by key, with all fields on one
                // line as "Name=value" pairs separated by semicolons. A null saved state is
                // replaced by a default one, so its key still gets a line. Expanded venues are
                // sorted case-insensitively and joined with " | ".
                foreach (KeyValuePair<string, TrackManagerViewState> saved in trackManagerViewStates.OrderBy(item => item.Key))
                {
                    TrackManagerViewState state = saved.Value ?? new TrackManagerViewState();
                    writer.WriteLine(
                        "# View State " + VenueDiagnosticsTsvValue(saved.Key) +
                        "\tBrowserMode=" + VenueDiagnosticsTsvValue(NormalizeTrackManagerBrowserMode(state.BrowserMode)) +
                        "; ExpandedFocused=" + VenueDiagnosticsTsvValue(state.ExpandedVenue) +
                        "; ExpandedVenues=" + VenueDiagnosticsTsvValue(string.Join(" | ", state.ExpandedVenues.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray())) +
                        "; VenueScrollY=" + state.VenueScrollY.ToString(CultureInfo.InvariantCulture) +
                        "; VenueListFirstRow=" + state.VenueListFirstDisplayedRow.ToString(CultureInfo.InvariantCulture) +
                        "; VenueListHorizontalOffset=" + state.VenueListHorizontalOffset.ToString(CultureInfo.InvariantCulture) +
                        "; VenueListSelectedFolder=" + VenueDiagnosticsTsvValue(state.VenueListSelectedFolder) +
                        "; VersionFirstRow=" + state.VersionFirstDisplayedRow.ToString(CultureInfo.InvariantCulture) +
                        "; VersionHorizontalOffset=" + state.VersionHorizontalOffset.ToString(CultureInfo.InvariantCulture) +
                        "; SelectedFolder=" + VenueDiagnosticsTsvValue(state.SelectedFolder) +
                        "; SelectedColumn=" + state.SelectedColumnIndex.ToString(CultureInfo.InvariantCulture));
                }
                // Logical rows are the filtered, sorted list above. The next three counts are
                // worked out from that same list, so they describe only non-null rows.
                writer.WriteLine("# Logical Track Rows\t" + rows.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Physical Folders\t" + BuildPhysicalTrackManagerRows(rows).Count().ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Unarchived Physical Folders\t" + CountUnarchivedPhysicalFiles(rows).ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Folder-Name Content Conflicts\t" + CountFolderContentConflicts(rows).ToString(CultureInfo.InvariantCulture));
                // The creator coverage lines are written before the column row, so every "#"
                // summary line comes ahead of the table.
                WriteCreatorCoverageDiagnostics(writer, rows);
                // This header names 29 columns. The values array below must keep the same count
                // and order, or every later cell lands under the wrong heading.
                writer.WriteLine("Folder\tIdentity Token\tCanonical Venue\tStatus\tPhysical Locations\tFolder Content Conflict\tCopy Warning\tTags\tTrack Type\tSurface\tINI Chassis Type\tSeason\tCreator\tCreator Source\tCreator Confidence\tLocation\tLength\tRating\tActive\tArchive Copy\tActive Copy\tDeactivated Copy\tTrack Type Manual\tSurface Manual\tFantasy Manual\tCreator Manual\tPapyrus Stock ID\tVenue Resolution Confidence\tVenue Resolution Reason");
                foreach (TrackLibraryRow row in rows)
                {
                    TrackMetadataRecord metadata;
                    // The lookup's return value is ignored. Both metadata-based flags below check
                    // metadata for null, so a row whose metadata comes back null reports "No" for
                    // Track Type Manual and Fantasy Manual.
                    TryGetTrackMetadataRecord(row, out metadata);
                    // The manual flags for track type and fantasy come from the metadata record,
                    // while the surface and creator manual flags come from the row itself.
                    string[] values = new string[] {
                        row.Folder,
                        StableIdentityToken(row.IdentitySignature),
                        row.Venue,
                        row.Status,
                        row.CopyLocationsDisplay,
                        DiagnosticYesNo(row.CopyMismatch),
                        row.CopyWarning,
                        row.TrackTags,
                        row.TrackType,
                        row.Surface,
                        row.ChassisType,
                        row.Season,
                        row.Creator,
                        row.CreatorSource,
                        row.CreatorConfidence,
                        row.Location,
                        row.TrackLengthDisplay,
                        row.Rating.ToString(CultureInfo.InvariantCulture),
                        DiagnosticYesNo(row.Active),
                        DiagnosticYesNo(!string.IsNullOrWhiteSpace(row.LibraryPath)),
                        DiagnosticYesNo(!string.IsNullOrWhiteSpace(row.ActivePath)),
                        DiagnosticYesNo(!string.IsNullOrWhiteSpace(row.DeactivatedPath)),
                        DiagnosticYesNo(metadata != null && metadata.TrackTypeManual),
                        DiagnosticYesNo(row.SurfaceManual),
                        DiagnosticYesNo(metadata != null && metadata.FantasyManual),
                        DiagnosticYesNo(row.CreatorManual),
                        row.PapyrusStockId,
                        row.VenueResolutionConfidence,
                        row.VenueResolutionReason
                    };
                    // Every cell, including the Yes/No flags and numbers, goes through
                    // VenueDiagnosticsTsvValue before the cells are joined with tabs.
                    writer.WriteLine(string.Join("\t", values.Select(VenueDiagnosticsTsvValue).ToArray()));
                }
            }

            return rows.Count;
        }

        /// <summary>
        /// Writes nine creator coverage summary lines for the non-null rows. Identified counts rows
        /// with a non-blank Creator, and unidentified is the remainder, so the two always add up to
        /// the row count. For example, 10 rows with 7 named creators give 7 and 3.
        /// </summary>
        private static void WriteCreatorCoverageDiagnostics(StreamWriter writer, IEnumerable<TrackLibraryRow> sourceRows)
        {
            List<TrackLibraryRow> rows = (sourceRows ?? Enumerable.Empty<TrackLibraryRow>())
                .Where(row => row != null)
                .ToList();

            int identified = rows.Count(row => !string.IsNullOrWhiteSpace(row.Creator));
            int unidentified = rows.Count - identified;
            int manual = rows.Count(row => row.CreatorManual);
            // The confidence counts use case-insensitive whole-string matches. A row whose
            // confidence is blank or any other value falls into none of needs review, high or
            // medium.
            int needsReview = rows.Count(row => string.Equals(row.CreatorConfidence, "Needs review", StringComparison.OrdinalIgnoreCase));
            int high = rows.Count(row => string.Equals(row.CreatorConfidence, "High", StringComparison.OrdinalIgnoreCase));
            int medium = rows.Count(row => string.Equals(row.CreatorConfidence, "Medium", StringComparison.OrdinalIgnoreCase));
            // The source counts use substring matches, so a source text that mentions both the
            // archive creator collection and the DAT scan is counted in both. These totals can
            // overlap and need not add up to anything.
            int archiveCorroborated = rows.Count(row => (row.CreatorSource ?? "").IndexOf("Archive creator collection", StringComparison.OrdinalIgnoreCase) >= 0);
            int datCorroborated = rows.Count(row => (row.CreatorSource ?? "").IndexOf("DAT scan", StringComparison.OrdinalIgnoreCase) >= 0);
            // A row counts as explicit track.ini only if it both has a non-blank creator and has a
            // source beginning with "track.ini:". A blank creator with that source prefix is not
            // counted.
            int explicitTrackIni = rows.Count(row =>
                !string.IsNullOrWhiteSpace(row.Creator) &&
                (row.CreatorSource ?? "").StartsWith("track.ini:", StringComparison.OrdinalIgnoreCase));

            writer.WriteLine("# Creator Coverage Identified\t" + identified.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("# Creator Coverage Unidentified\t" + unidentified.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("# Creator Coverage Needs Review\t" + needsReview.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("# Creator Coverage Manual\t" + manual.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("# Creator Coverage High Confidence\t" + high.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("# Creator Coverage Medium Confidence\t" + medium.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("# Creator Coverage Explicit track.ini\t" + explicitTrackIni.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("# Creator Coverage Archive-Corroborated\t" + archiveCorroborated.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("# Creator Coverage DAT-Corroborated\t" + datCorroborated.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes the season generator report and returns the number of generated races written.
        /// The file holds a summary block, a table of the current generated schedule, and then a
        /// second table of historical matching results.
        /// </summary>
        private int WriteSeasonGeneratorDiagnosticsReport(string path)
        {
            List<TrackEntry> pool = (installedTracks ?? new List<TrackEntry>()).Where(track => track != null).ToList();
            List<TrackEntry> generated = customTracks.Where(track => track != null).ToList();
            List<HistoricalRow> historical = historicalRows.Where(row => row != null).ToList();

            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                WriteDiagnosticMetadata(writer, "Season Generator");
                // The active tracks folder is redacted before it is written, so the report shows
                // no absolute user path here.
                writer.WriteLine("# Active Tracks Folder\t" + VenueDiagnosticsTsvValue(RedactDiagnosticPath(lastTracksFolder)));
                writer.WriteLine("# Installed Track Pool\t" + pool.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Current Generated Races\t" + generated.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Historical Rows\t" + historical.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Historical Mode\t" + DiagnosticYesNo(historicalSeasonMode));
                writer.WriteLine("# Historical Modified\t" + DiagnosticYesNo(historicalSeasonModified));
                writer.WriteLine("# Historical Source Series\t" + VenueDiagnosticsTsvValue(historicalSourceSeries));
                writer.WriteLine("# Historical Source Year\t" + historicalSourceYear.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Custom Season Name\t" + VenueDiagnosticsTsvValue(customSeasonName.Text));
                writer.WriteLine("# Historical Season Name\t" + VenueDiagnosticsTsvValue(historicalSeasonName.Text));
                // The last-used generator settings block is written only when settings exist, so
                // the number of "#" lines in this header can vary between exports.
                if (lastGeneratorSettings != null)
                {
                    writer.WriteLine("# Last Generator Category Index\t" + lastGeneratorSettings.CategoryIndex.ToString(CultureInfo.InvariantCulture));
                    writer.WriteLine("# Last Generator Style Index\t" + lastGeneratorSettings.StyleIndex.ToString(CultureInfo.InvariantCulture));
                    writer.WriteLine("# Last Generator Series Index\t" + lastGeneratorSettings.SeriesIndex.ToString(CultureInfo.InvariantCulture));
                    writer.WriteLine("# Last Generator Era Year\t" + lastGeneratorSettings.EraYear.ToString(CultureInfo.InvariantCulture));
                    writer.WriteLine("# Last Generator Race Count\t" + lastGeneratorSettings.RaceCount.ToString(CultureInfo.InvariantCulture));
                    writer.WriteLine("# Last Generator Allow Repeats\t" + DiagnosticYesNo(lastGeneratorSettings.AllowRepeats));
                    writer.WriteLine("# Last Generator Maximum Visits\t" + lastGeneratorSettings.MaximumVisits.ToString(CultureInfo.InvariantCulture));
                }
                writer.WriteLine("# Installed Pool by Track Type");
                // Groups the installed pool by displayed track type, with a null display value
                // grouped as "Unknown", and orders the groups by name. Each group gives an
                // indented line such as "#   Oval" followed by a tab and its count.
                foreach (IGrouping<string, TrackEntry> group in pool.GroupBy(track => DisplayTrackType(track.TrackTypeHint) ?? "Unknown").OrderBy(group => group.Key))
                {
                    writer.WriteLine("#   " + VenueDiagnosticsTsvValue(group.Key) + "\t" + group.Count().ToString(CultureInfo.InvariantCulture));
                }
                // The Papyrus, fantasy and dirt counts are separate tests over the whole pool, so
                // one track can be counted in more than one of them.
                writer.WriteLine("# Installed Papyrus Stock\t" + pool.Count(track => track.IsPapyrusStock).ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Installed Fantasy\t" + pool.Count(IsSeasonFantasyTrack).ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("# Installed Dirt\t" + pool.Count(track => string.Equals(GetEffectiveTrackSurface(track), "Dirt", StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.InvariantCulture));

                writer.WriteLine("Order\tEvent Name\tTrack Folder\tTrack Name\tLocation\tTags\tTrack Type\tSurface\tLaps\tRace Date\tGeneration Reason\tHistorical Missing\tHistorical Substitution");
                foreach (TrackEntry track in generated)
                {
                    // Tags are written as their keys joined by single spaces within one cell.
                    string tags = string.Join(" ", GetSeasonTrackTags(track).Select(tag => tag.Key).ToArray());
                    // This array has the 13 values named in the column row above, in the same
                    // order.
                    string[] values = new string[] {
                        track.Order.ToString(CultureInfo.InvariantCulture),
                        track.EventName,
                        track.TrackFolder,
                        track.TrackName,
                        track.Location,
                        tags,
                        DisplayTrackType(track.TrackTypeHint),
                        DisplayTrackSurface(track.SurfaceHint),
                        track.Laps.ToString(CultureInfo.InvariantCulture),
                        track.RaceDate == DateTime.MinValue ? "" : track.RaceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        track.GenerationReason,
                        DiagnosticYesNo(track.HistoricalMissing),
                        DiagnosticYesNo(track.HistoricalSubstitution)
                    };
                    writer.WriteLine(string.Join("\t", values.Select(VenueDiagnosticsTsvValue).ToArray()));
                }
                // The historical table follows in the same file after a "#" marker line and has
                // its own nine-column header.
                writer.WriteLine("# Historical Matching");
                writer.WriteLine("Order\tDate\tRace Name\tVenue\tMatched Folder\tMatch Status\tMatch Score\tMatch Reason\tSurface");
                foreach (HistoricalRow row in historical)
                {
                    string[] values = new string[] {
                        row.Order.ToString(CultureInfo.InvariantCulture),
                        row.Date == DateTime.MinValue ? "" : row.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        row.RaceName,
                        row.Venue,
                        row.MatchedFolder,
                        row.MatchStatus,
                        row.MatchScore.ToString(CultureInfo.InvariantCulture),
                        row.MatchReason,
                        row.Surface
                    };
                    writer.WriteLine(string.Join("\t", values.Select(VenueDiagnosticsTsvValue).ToArray()));
                }
            }

            return generated.Count;
        }

        /// <summary>
        /// Writes the app and system report as Item/Value lines. The application and data
        /// directories are written as the literal placeholder %NRSG% rather than a real path.
        /// </summary>
        private void WriteAppSystemDiagnosticsReport(string path)
        {
            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                WriteDiagnosticMetadata(writer, "App and System");
                writer.WriteLine("Item\tValue");
                writer.WriteLine("Windows Version\t" + VenueDiagnosticsTsvValue(Environment.OSVersion.VersionString));
                writer.WriteLine(".NET Runtime\t" + VenueDiagnosticsTsvValue(Environment.Version.ToString()));
                writer.WriteLine("64-bit OS\t" + DiagnosticYesNo(Environment.Is64BitOperatingSystem));
                writer.WriteLine("64-bit Process\t" + DiagnosticYesNo(Environment.Is64BitProcess));
                writer.WriteLine("Processor Count\t" + Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("Current Culture\t" + VenueDiagnosticsTsvValue(CultureInfo.CurrentCulture.Name));
                writer.WriteLine("Application Directory\t%NRSG%");
                writer.WriteLine("Data Directory\t%NRSG%\\Data");
                writer.WriteLine("Track Archive Library\t" + VenueDiagnosticsTsvValue(RedactDiagnosticPath(savedTrackLibraryFolder)));
                // The existence check uses the real, unredacted folder path, while the line above
                // prints the redacted form. The report can therefore show Yes without showing
                // where the folder is.
                writer.WriteLine("Track Archive Exists\t" + DiagnosticYesNo(!string.IsNullOrWhiteSpace(savedTrackLibraryFolder) && Directory.Exists(savedTrackLibraryFolder)));
                writer.WriteLine("Active Tracks Folder\t" + VenueDiagnosticsTsvValue(RedactDiagnosticPath(savedActiveTracksFolder)));
                writer.WriteLine("Active Tracks Exists\t" + DiagnosticYesNo(!string.IsNullOrWhiteSpace(savedActiveTracksFolder) && Directory.Exists(savedActiveTracksFolder)));
                writer.WriteLine("Deactivated Tracks Folder\t" + VenueDiagnosticsTsvValue(RedactDiagnosticPath(savedDeactivatedTracksFolder)));
                writer.WriteLine("Deactivated Tracks Exists\t" + DiagnosticYesNo(!string.IsNullOrWhiteSpace(savedDeactivatedTracksFolder) && Directory.Exists(savedDeactivatedTracksFolder)));
                writer.WriteLine("Track Manager Mode\t" + VenueDiagnosticsTsvValue(NormalizeTrackManagerMode(trackManagerManagementMode)));
                writer.WriteLine("Track Manager Loaded\t" + DiagnosticYesNo(trackManagerLoadedOnce));
                writer.WriteLine("Track Manager Scan In Progress\t" + DiagnosticYesNo(trackManagerScanInProgress));
                writer.WriteLine("Track Manager Render Running\t" + DiagnosticYesNo(trackManagerRenderRunning));
                // These counts read trackManagerAllRows directly rather than the null-filtered
                // list that the Track Manager report builds.
                writer.WriteLine("Track Manager Logical Rows\t" + trackManagerAllRows.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("Track Manager Physical Folders\t" + BuildPhysicalTrackManagerRows(trackManagerAllRows).Count().ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("Track Manager Unarchived Physical Folders\t" + CountUnarchivedPhysicalFiles(trackManagerAllRows).ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("Track Manager Folder-Name Content Conflicts\t" + CountFolderContentConflicts(trackManagerAllRows).ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("Installed Season Tracks\t" + installedTracks.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("Current Schedule Rows\t" + customTracks.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("Historical Rows\t" + historicalRows.Count.ToString(CultureInfo.InvariantCulture));
                // -1 is written when the tab control has not been created.
                writer.WriteLine("Primary Tab Index\t" + (primaryTabs == null ? "-1" : primaryTabs.SelectedIndex.ToString(CultureInfo.InvariantCulture)));
                // Any exception while reading process information is swallowed, so the memory and
                // thread lines are left out and the rest of the report is kept. The using block
                // releases the Process object.
                try
                {
                    using (Process current = Process.GetCurrentProcess())
                    {
                        // Bytes are divided by 1048576 (1024 × 1024) and written with one decimal.
                        // For example, 157286400 bytes is written as "150.0".
                        writer.WriteLine("Working Set MB\t" + (current.WorkingSet64 / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture));
                        writer.WriteLine("Private Memory MB\t" + (current.PrivateMemorySize64 / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture));
                        writer.WriteLine("Process Threads\t" + current.Threads.Count.ToString(CultureInfo.InvariantCulture));
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies the Track Manager performance log into the report after the shared metadata
        /// header. The source line shows a placeholder path, not the real logs directory.
        /// </summary>
        private void WritePerformanceDiagnosticsReport(string path)
        {
            string performancePath = Path.Combine(PortableDataStore.LogsDirectory, "track_manager_performance.log");
            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                WriteDiagnosticMetadata(writer, "Performance");
                writer.WriteLine("# Source\t%NRSG%\\Data\\Logs\\track_manager_performance.log");
                // With no log file, the report holds only the header and a one-line note.
                // Returning inside the using block still disposes the writer, so the file is
                // complete.
                if (!File.Exists(performancePath))
                {
                    writer.WriteLine("No performance log exists yet.");
                    return;
                }
                // The whole log is read into memory, and each line is copied as-is, without
                // passing through the TSV value handling used in the other reports.
                foreach (string line in File.ReadAllLines(performancePath))
                {
                    writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Copies the UI breadcrumb log in the same way as the performance report. It adds a Fields
        /// line that names, in order, the pipe-separated parts of each copied breadcrumb line.
        /// </summary>
        private void WriteUiBreadcrumbDiagnosticsReport(string path)
        {
            string breadcrumbPath = TrackManagerBreadcrumbPath;
            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                WriteDiagnosticMetadata(writer, "Track Manager UI Breadcrumbs");
                writer.WriteLine("# Source\t%NRSG%\\Data\\Logs\\track_manager_ui_breadcrumbs.log");
                writer.WriteLine("# Fields\tTimestamp | Process ID | Action | View | Venue | Folder | Cell | Render state | Mutation state | Capture state | Detail");
                // A missing breadcrumb log gives a header-only report with a note, and the writer
                // is still disposed on return.
                if (!File.Exists(breadcrumbPath))
                {
                    writer.WriteLine("No Track Manager UI breadcrumb log exists yet.");
                    return;
                }
                foreach (string line in File.ReadAllLines(breadcrumbPath))
                {
                    writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Writes manifest.txt into the given directory, overwriting any existing copy. The version
        /// and schema lines are fixed text.
        /// </summary>
        private void WriteDiagnosticManifest(string directory)
        {
            using (StreamWriter writer = new StreamWriter(Path.Combine(directory, "manifest.txt"), false, new UTF8Encoding(false)))
            {
                writer.WriteLine("NR Season Generator Diagnostic Package");
                writer.WriteLine("NRSG Version: 1.5");
                writer.WriteLine("Diagnostic Schema: 5");
                // Local time is written with its UTC offset through "zzz", for example "+02:00",
                // so the timestamp can be read without knowing the machine's time zone.
                writer.WriteLine("Generated Local: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
                writer.WriteLine();
                writer.WriteLine("Privacy and safety:");
                writer.WriteLine("- Read-only export; no tracks or metadata are modified.");
                writer.WriteLine("- No DAT/PTF/textures/sounds/track assets are included.");
                writer.WriteLine("- Personal Notes and track_metadata.json are excluded.");
                writer.WriteLine("- Absolute user paths are redacted in generated reports.");
                writer.WriteLine("- Physical File Index diagnostics report folder counts and identity warnings, never absolute physical paths.");
                writer.WriteLine();
                // The file list is fixed text. It is not built from the files that were actually
                // written to the directory.
                writer.WriteLine("Files:");
                writer.WriteLine("- app_system.tsv");
                writer.WriteLine("- track_manager.tsv");
                writer.WriteLine("- venue_resolution.tsv");
                writer.WriteLine("- season_generator.tsv");
                writer.WriteLine("- performance.log");
                writer.WriteLine("- ui_breadcrumbs.log");
            }
        }
    }
}
