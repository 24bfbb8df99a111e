/*
 * Keeps the Track Manager venue browser in step with track metadata and draws it as venue cards or
 * as a list. A metadata edit clears per-row caches, saves the track cache and marks cached card
 * signatures stale. It then either refreshes one venue in place or queues a full render. Each
 * render request bumps a shared version counter, and one queue loop keeps running the core pass
 * while requests keep arriving. A card pass stops as soon as its version is superseded; a finished
 * pass restores expansion, grid focus, scroll and any pending jump to a venue.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.IO.Compression;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Applies a metadata edit to every row that shares the edited row's metadata key, or to
        /// the edited row alone when none are found. A null row is ignored.
        /// </summary>
        private void MetadataChangedInPlace(TrackLibraryRow row)
        {
            if (row == null) return;
            LogTrackManagerBreadcrumb("metadata-refresh", "Folder=" + row.Folder);
            List<TrackLibraryRow> sameFolderRows = TrackRowsSharingMetadataKey(row);
            if (sameFolderRows.Count == 0) sameFolderRows.Add(row);

            // Case-insensitive, so a venue named by several duplicate rows is handled once.
            HashSet<string> touchedVenues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrackLibraryRow sameFolderRow in sameFolderRows)
            {
                InvalidateInstalledTrackCache(sameFolderRow);
                InvalidateSeasonGeneratorCachedTrack(sameFolderRow);
                // Removing the entry makes the row's search text rebuild from the new metadata.
                trackManagerSearchTextCache.Remove(sameFolderRow);
                if (!String.IsNullOrWhiteSpace(sameFolderRow.Venue)) touchedVenues.Add(sameFolderRow.Venue);
            }

            // Keep the persisted metadata row in lock-step with the live row for every
            // duplicate folder path. Without this, some duplicate TrackList entries could
            // retain stale Venue/Renamed/Displacement values and appear inconsistent after
            // another refresh. Do this before the full card rebuild below.
            if (!String.IsNullOrWhiteSpace(lastTracksFolder) && Directory.Exists(lastTracksFolder))
                SaveSeasonGeneratorTrackCache(lastTracksFolder, installedTracks);

            // The manager shows an all-racing portable database projection, not the settled
            // library. A metadata edit can change its venue, car class, duplicate key, or
            // availability badges without changing the active/deactivated folder mutation.
            InvalidateTrackManagerProjectionCaches();
            // Venue names go through EffectiveTrackManagerVenueKey so merged venues reach their
            // target card. Nulling the signature marks each cached card for that venue as stale
            // for the next render's signature check.
            foreach (string sameFolderVenue in touchedVenues)
            {
                List<KeyValuePair<string, VenueCardCacheEntry>> cachedCards = TrackManagerCachedCardsForVenue(EffectiveTrackManagerVenueKey(sameFolderVenue)).ToList();
                foreach (KeyValuePair<string, VenueCardCacheEntry> cachedCard in cachedCards)
                    if (cachedCard.Value != null) cachedCard.Value.Signature = null;
            }
            RefreshTrackManagerFilterChoices();

            // An edit that touches exactly one venue is refreshed in place, unless a render pass
            // is already running. Zero venues (every row blank) or two or more fall through to a
            // queued full refresh. For example, rows at venues "A" and "B" give a count of 2, so a
            // full refresh runs.
            if (touchedVenues.Count == 1 && !trackManagerRenderRunning)
            {
                string venue = touchedVenues.First();
                // Prefers a duplicate row whose Venue matches the touched venue; otherwise the
                // edited row is used.
                TrackLibraryRow sameFolderRow = sameFolderRows.FirstOrDefault(item => String.Equals(item.Venue, venue, StringComparison.OrdinalIgnoreCase)) ?? row;
                RefreshTrackAvailabilityInPlace(sameFolderRow, venue);
                return;
            }

            // The returned task is not awaited; the queue loop runs on its own.
            RequestVenueBrowserRefreshAsync();
        }


        /// <summary>
        /// Bumping the version makes any render pass in flight return at its next version check.
        /// Detail panels are then detached, cached cards disposed and the card cache emptied, so
        /// the next pass builds every card anew. The detail states are walked over a ToList copy,
        /// so the dictionary can change during the loop.
        /// </summary>
        private void InvalidateTrackManagerRenderCaches()
        {
            trackManagerRenderVersion++;
            trackManagerSearchTextCache.Clear();
            foreach (TrackManagerVenueDetailState state in trackManagerVenueDetails.Values.ToList())
            {
                if (state != null) DetachTrackVenueDetailPanel(state.Venue, state.ViewMode);
            }
            foreach (VenueCardCacheEntry entry in trackManagerVenueCardCache.Values)
            {
                if (entry.Card != null && !entry.Card.IsDisposed)
                    entry.Card.Dispose();
            }
            trackManagerVenueCardCache.Clear();
        }

        /// <summary>
        /// Fire-and-forget entry point for callers that cannot await; it awaits the shared render
        /// task.
        /// </summary>
        private async void RefreshVenueBrowser()
        {
            await RequestVenueBrowserRefreshAsync();
        }

        /// <summary>
        /// View state is saved only when the rendered view matches the current one and no view
        /// switch is under way, so scroll and expansion from one view are never stored under
        /// another. If a loop is already running, it sees the pending flag and runs again. The
        /// queue task is returned, so an awaiting caller resumes only after every queued pass ends.
        /// </summary>
        private Task RequestVenueBrowserRefreshAsync()
        {
            if (!trackManagerViewSwitchInProgress && String.Equals(trackManagerRenderedViewMode, trackManagerViewMode, StringComparison.OrdinalIgnoreCase))
                SaveCurrentTrackManagerViewState(trackManagerViewMode);

            trackManagerRenderPending = true;
            trackManagerRenderVersion++;
            LogTrackManagerBreadcrumb("render-request", "Version=" + trackManagerRenderVersion.ToString(CultureInfo.InvariantCulture));
            if (!trackManagerRenderRunning) trackManagerRenderTask = RunVenueBrowserRefreshQueueAsync();
            return trackManagerRenderTask;
        }

        /// <summary>
        /// Pending is cleared before each pass, so a request made during the pass sets it again and
        /// forces one more pass. For example, a request during pass 1 raises the version to 2: pass
        /// 1 returns at its next check, and the loop then runs a pass for version 2. The finally
        /// block clears the running flag even if a pass throws, so later requests can start a new
        /// loop.
        /// </summary>
        private async Task RunVenueBrowserRefreshQueueAsync()
        {
            trackManagerRenderRunning = true;
            LogTrackManagerBreadcrumb("render-queue-start", "Version=" + trackManagerRenderVersion.ToString(CultureInfo.InvariantCulture));
            try
            {
                do
                {
                    trackManagerRenderPending = false;
                    await RefreshVenueBrowserCoreAsync(trackManagerRenderVersion);
                }
                while (trackManagerRenderPending);
            }
            finally
            {
                trackManagerRenderRunning = false;
                LogTrackManagerBreadcrumb("render-queue-end", "Pending=" + DiagnosticYesNo(trackManagerRenderPending));
            }
        }

        private async Task RefreshVenueBrowserCoreAsync(int renderVersion)
        {
            // The panel has no parent when the browser is not shown, so nothing is rendered.
            if (trackVenuePanel.Parent == null) return;

            // The view mode is read once, so a view switch during the awaits below cannot mix
            // modes within one pass.
            string renderMode = trackManagerViewMode;
            TrackManagerViewState renderState = GetTrackManagerViewState(renderMode);
            List<TrackLibraryRow> managerRows = FilteredManagerRows().ToList();
            foreach (TrackLibraryRow managerRow in managerRows)
                NormalizeKnownCreatorAffixesForManager(managerRow);

            // Grouping by the effective key folds merged venues into their target card. Cards are
            // ordered by display title, then by key, both case-insensitive.
            List<IGrouping<string, TrackLibraryRow>> venues = managerRows
                .GroupBy(row => EffectiveTrackManagerVenueKey(row.Venue), StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => VenueCardDisplayTitle(group.Key), StringComparer.OrdinalIgnoreCase)
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            string browserMode = NormalizeTrackManagerBrowserMode(renderState.BrowserMode);
            trackManagerRenderedBrowserMode = browserMode;
            UpdateTrackManagerBrowserModeButtons();
            // List mode draws the grid in a single step, with no progress display and no version
            // checks.
            if (String.Equals(browserMode, "List", StringComparison.OrdinalIgnoreCase))
            {
                selectedManagerVenue = renderState.ExpandedVenue;
                trackManagerProgress.Visible = false;
                trackManagerProgressText.Visible = false;
                RenderTrackManagerVenueList(managerRows, renderState);
                trackManagerRenderedViewMode = renderMode;
                UpdateTrackManagerStatsInPlace();
                QueueTrackManagerExactDuplicateVerification();
                return;
            }

            trackVenueListGrid.Visible = false;
            // The expanded venue stays selected only while it still has a card in this pass;
            // otherwise the selection is cleared.
            selectedManagerVenue = !String.IsNullOrWhiteSpace(renderState.ExpandedVenue) && venues.Any(group => String.Equals(group.Key, renderState.ExpandedVenue, StringComparison.OrdinalIgnoreCase))
                ? renderState.ExpandedVenue
                : null;
            string focusedExpandedVenue = renderState.ExpandedVenue;
            bool sourceChangeRender = trackManagerSourceChangeRenderPending;

            // True only when there is at least one venue and every venue has a live, undisposed
            // cached card whose signature matches. It affects only whether progress is shown.
            bool allCardsCached = venues.Count > 0;
            if (allCardsCached)
            {
                foreach (IGrouping<string, TrackLibraryRow> cachedGroup in venues)
                {
                    VenueCardCacheEntry cachedEntry;
                    string cacheKey = TrackManagerVenueCardCacheKey(cachedGroup.Key, renderMode);
                    if (!trackManagerVenueCardCache.TryGetValue(cacheKey, out cachedEntry) || cachedEntry == null || cachedEntry.Card == null || cachedEntry.Card.IsDisposed || !String.Equals(cachedEntry.Signature, BuildVenueCardSignature(cachedGroup), StringComparison.Ordinal))
                    {
                        allCardsCached = false;
                        break;
                    }
                }
            }

            // Progress appears for a source-folder change, or for more than 90 venues when at
            // least one card must be rebuilt. For example, 120 fully cached venues show none,
            // while 91 venues with one stale card show it. The short delay lets the progress text
            // paint before the work starts.
            bool showProgress = sourceChangeRender || (venues.Count > 90 && !allCardsCached);
            if (showProgress)
            {
                string startMessage = sourceChangeRender ? "Updating Library view for the new Active Tracks folder..." : "Preparing " + venues.Count.ToString() + " venues...";
                trackManagerProgressText.Text = startMessage;
                trackManagerProgressText.Visible = true;
                trackManagerProgress.Visible = true;
                BeginStatusProgress(startMessage, false);
                await Task.Delay(1);
            }

            // The panel is cleared and hidden while cards are gathered, so every card appears at
            // once with the AddRange below.
            trackVenuePanel.SuspendLayout();
            trackVenuePanel.Controls.Clear();
            trackManagerVenueContentHeight = 0;
            trackVenuePanel.AutoScrollMinSize = Size.Empty;
            trackVenuePanel.ResumeLayout(false);
            trackVenuePanel.Visible = false;

            List<Control> venueCards = new List<Control>(venues.Count);
            // Source changes report every 6 venues and use Delay so the UI repaints more often;
            // other renders report every 40. With 100 venues and a batch of 40, progress shows at
            // 40, 80 and 100, which is 40%, 80% and 100%.
            int progressBatchSize = sourceChangeRender ? 6 : 40;
            for (int i = 0; i < venues.Count; i++)
            {
                // A newer request has superseded this pass. The panel is made visible again before
                // returning, because the next pass does its own clear. Status progress this pass
                // began is ended, because the next pass may not show any.
                if (renderVersion != trackManagerRenderVersion)
                {
                    trackVenuePanel.Visible = true;
                    if (showProgress) EndStatusProgress("Ready");
                    return;
                }

                IGrouping<string, TrackLibraryRow> venueGroup = venues[i];
                List<TrackLibraryRow> venueRows = venueGroup.ToList();
                Control venueCard = GetOrCreateVenueCard(venueGroup.Key, venueRows);
                venueCards.Add(venueCard);
                // Every venue in the expanded set gets its detail panel, but focus goes only to
                // the venue stored as ExpandedVenue.
                if (renderState.ExpandedVenues.Contains(venueGroup.Key))
                {
                    BindExpandedVenue(venueGroup.Key, venueRows, String.Equals(focusedExpandedVenue, venueGroup.Key, StringComparison.OrdinalIgnoreCase));
                    AttachTrackVenueDetailPanel(venueCard);
                    UpdateVenueCardExpansionState(venueCard, true);
                }

                if (showProgress && ((i + 1) % progressBatchSize == 0 || i == venues.Count - 1))
                {
                    int prepared = i + 1;
                    string progressMessage = "Preparing venues... " + prepared.ToString() + " / " + venues.Count.ToString();
                    int percent = venues.Count == 0 ? 100 : prepared * 100 / venues.Count;
                    trackManagerProgressText.Text = progressMessage;
                    UpdateStatusProgress(progressMessage, percent);
                    if (sourceChangeRender) await Task.Delay(1);
                    else await Task.Yield();
                }
            }

            // Checked again after the loop, because the last await may have let a newer request
            // raise the version.
            if (renderVersion != trackManagerRenderVersion)
            {
                trackVenuePanel.Visible = true;
                if (showProgress) EndStatusProgress("Ready");
                return;
            }

            // The finally block shows the panel even if adding the cards throws.
            trackVenuePanel.SuspendLayout();
            try
            {
                if (venueCards.Count > 0) trackVenuePanel.Controls.AddRange(venueCards.ToArray());
            }
            finally
            {
                trackVenuePanel.ResumeLayout(false);
                trackVenuePanel.Visible = true;
            }

            trackManagerProgress.Visible = false;
            trackManagerProgressText.Visible = false;
            if (showProgress) EndStatusProgress("Loaded " + venues.Count.ToString() + " venues.");
            ResizeVenueCards();
            trackManagerRenderedViewMode = renderMode;

            // Gives focus back to the expanded venue's grid only when its detail state holds a
            // grid that is not disposed.
            if (!String.IsNullOrWhiteSpace(renderState.ExpandedVenue))
            {
                TrackManagerVenueDetailState detail = GetTrackManagerVenueDetailState(renderState.ExpandedVenue, renderMode);
                if (detail != null && detail.Grid != null && !detail.Grid.IsDisposed) ActivateTrackManagerGrid(detail.Grid);
            }
            RestoreTrackManagerViewState(renderMode);

            // The jump is cleared before it is used, so it applies only once. The scroll puts the
            // card 4 pixels below the top, clamped at zero: a card at Top 250 scrolls to 246. If
            // scrolling throws, the jump is dropped and the render still completes.
            if (!String.IsNullOrWhiteSpace(renderState.PendingJumpVenue))
            {
                string jumpVenue = renderState.PendingJumpVenue;
                renderState.PendingJumpVenue = null;
                Control jumpCard = FindVenueCard(jumpVenue);
                if (jumpCard != null)
                {
                    try
                    {
                        int scrollY = Math.Max(0, jumpCard.Top - 4);
                        trackVenuePanel.AutoScrollPosition = new Point(0, scrollY);
                        trackManagerScrollTarget = scrollY;
                        renderState.VenueScrollY = scrollY;
                    }
                    catch
                    {
                    }
                }
            }

            UpdateTrackManagerStatsInPlace();
            QueueTrackManagerExactDuplicateVerification();
        }

        /// <summary>
        /// Physical-copy and main-folder rows count when their PhysicalSource equals source. Other
        /// rows count when the path for the named source is set. For example, with "Active", a
        /// physical row from "Library" is skipped and a plain row with an ActivePath counts. Null
        /// rows are skipped, a null sequence gives 0, and any other source name counts only
        /// physical rows.
        /// </summary>
        private static int CountPhysicalCopies(IEnumerable<TrackLibraryRow> rows, string source)
        {
            int count = 0;
            foreach (TrackLibraryRow row in rows ?? Enumerable.Empty<TrackLibraryRow>())
            {
                if (row == null) continue;
                if (row.IsPhysicalCopyProjection || row.IsMainPhysicalFolderRow)
                {
                    if (String.Equals(row.PhysicalSource, source, StringComparison.OrdinalIgnoreCase)) count++;
                }
                else if (String.Equals(source, "Library", StringComparison.OrdinalIgnoreCase) && !String.IsNullOrWhiteSpace(row.LibraryPath))
                {
                    count++;
                }
                else if (String.Equals(source, "Active", StringComparison.OrdinalIgnoreCase) && !String.IsNullOrWhiteSpace(row.ActivePath))
                {
                    count++;
                }
                else if (String.Equals(source, "Deactivated", StringComparison.OrdinalIgnoreCase) && !String.IsNullOrWhiteSpace(row.DeactivatedPath))
                {
                    count++;
                }
            }
            return count;
        }
    }
}
