using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        // Group B: Track Manager browser and theme helpers (gaps.md section 6)

        /// <summary>
        /// The current view's rows that pass every Track Manager filter: search text, the checked
        /// types (none checked = all), the chassis, creator, season and rating combos, and the
        /// Fantasy, Dirt and Papyrus toggles. Rating tiers overlap as in the rating combo.
        /// </summary>
        private IEnumerable<TrackLibraryRow> FilteredManagerRows()
        {
            string search = trackManagerSearch.Text;
            string chassis = SelectedFilter(trackManagerChassisFilter, "All Chassis Types");
            string creator = SelectedFilter(trackManagerCreatorFilter, "All Creators");
            string season = SelectedFilter(trackManagerSeasonFilter, "All Seasons");
            string rating = SelectedFilter(trackManagerRatingFilter, "Any Rating");
            bool fantasyOnly = trackManagerFantasyOnly.Checked;
            return ManagerRowsForCurrentView().Where(row =>
                (selectedManagerTrackTypes.Count == 0 || selectedManagerTrackTypes.Contains(row.TrackType))
                && (chassis == null || string.Equals(row.ChassisType, chassis, StringComparison.OrdinalIgnoreCase))
                && (creator == null || string.Equals(row.Creator, creator, StringComparison.OrdinalIgnoreCase))
                && (season == null || string.Equals(row.Season, season, StringComparison.OrdinalIgnoreCase))
                && (rating == null || (rating == "5 Stars" ? row.Rating >= 5 : rating == "4+ Stars" ? row.Rating >= 4 : rating == "3+ Stars" ? row.Rating >= 3 : row.Rating <= 0))
                && (!fantasyOnly || row.IsFantasy)
                && (!trackManagerDirtSurfaceOnly || string.Equals(row.Surface, "Dirt", StringComparison.OrdinalIgnoreCase))
                && (!trackManagerPapyrusOnly || row.IsPapyrusStock)
                && TrackManagerSearchMatches(row, search));
        }

        /// <summary>
        /// Reuses the venue's cached card for the current view while it is live and its signature
        /// still matches the rows. Otherwise a new card is built and cached; the card it replaces is
        /// disposed after the venue's detail panel is detached from it, so the panel survives.
        /// </summary>
        private Control GetOrCreateVenueCard(string venueKey, List<TrackLibraryRow> rows)
        {
            string cacheKey = TrackManagerVenueCardCacheKey(venueKey, trackManagerViewMode);
            string signature = BuildVenueCardSignature(rows);
            VenueCardCacheEntry entry;
            if (trackManagerVenueCardCache.TryGetValue(cacheKey, out entry) && entry != null && entry.Card != null && !entry.Card.IsDisposed)
            {
                if (string.Equals(entry.Signature, signature, StringComparison.Ordinal)) return entry.Card;
                DetachTrackVenueDetailPanel(venueKey);
                entry.Card.Dispose();
            }
            Control card = CreateVenueCard(venueKey, rows);
            // Signed again after building: the card may have filled in a row's location from disk.
            trackManagerVenueCardCache[cacheKey] = new VenueCardCacheEntry { Card = card, Signature = BuildVenueCardSignature(rows) };
            return card;
        }

        /// <summary>
        /// "mode|venue", the form PrepareTrackManagerRenderCachesForRefresh splits at the first "|".
        /// </summary>
        private string TrackManagerVenueCardCacheKey(string venueKey, string viewMode)
        {
            return viewMode + "|" + venueKey;
        }

        /// <summary>
        /// Text of everything a venue card shows: title and location overrides, the menu's
        /// restore and merge states, and per row the status, rating, type, tags and location.
        /// Row texts are sorted ordinally so the same rows in another order give the same text.
        /// </summary>
        private string BuildVenueCardSignature(IEnumerable<TrackLibraryRow> rows)
        {
            List<TrackLibraryRow> list = rows.ToList();
            string venue = list.Count == 0 ? "" : EffectiveTrackManagerVenueKey(list[0].Venue);
            string overrideKey = VenueCardTitleOverrideKey(venue);
            IEnumerable<string> rowTexts = list
                .Select(row => string.Join("|", row.Status, row.Rating, row.TrackType, row.TrackTags, row.Location))
                .OrderBy(text => text, StringComparer.Ordinal);
            return string.Join("\n", new[]
            {
                VenueCardDisplayTitle(venue),
                VenueCardLocationOverrideValue(venue),
                trackManagerVenueTitleOverrides.ContainsKey(overrideKey) + "|" + trackManagerVenueLocationOverrides.ContainsKey(overrideKey) + "|" + VenueGroupHasUserMerges(venue)
            }.Concat(rowTexts));
        }

        private IEnumerable<KeyValuePair<string, VenueCardCacheEntry>> TrackManagerCachedCardsForVenue(string venueKey)
        {
            return trackManagerVenueCardCache.Where(entry => entry.Value != null && entry.Value.Card != null
                && string.Equals(entry.Value.Card.Tag as string, venueKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rebuilds one shown venue card when its signature changed and re-lays out the cards,
        /// which sorts it back into its title order. An expanded venue gets its detail panel
        /// rebound and attached to the new card. A venue the filters now hide needs a full render.
        /// </summary>
        private void RefreshVenueCardInPlace(string venue)
        {
            if (FindVenueCard(venue) == null) return;
            List<TrackLibraryRow> rows = RowsForVenue(venue);
            if (rows.Count == 0)
            {
                RefreshVenueBrowser();
                return;
            }
            Control card = GetOrCreateVenueCard(venue, rows);
            if (card.Parent == null) trackVenuePanel.Controls.Add(card);
            if (TrackManagerViewHasExpandedVenue(venue)) RefreshExpandedVenue(venue);
            else ResizeVenueCards();
        }

        /// <summary>
        /// After an edit that touched one venue: re-derives the row's status from its paths, then
        /// refreshes that venue's card (and open track list) and the stats strip.
        /// </summary>
        private void RefreshTrackAvailabilityInPlace(TrackLibraryRow row, string venue)
        {
            UpdateTrackRowAvailability(row);
            RefreshVenueCardInPlace(EffectiveTrackManagerVenueKey(venue));
            UpdateTrackManagerStatsInPlace();
        }

        /// <summary>
        /// Counts as the venue list does: venues and tracks after the filters; active copies are
        /// all Active rows, whatever the filters.
        /// </summary>
        private void UpdateTrackManagerStatsInPlace()
        {
            List<TrackLibraryRow> rows = FilteredManagerRows().ToList();
            int venueCount = rows.Select(row => EffectiveTrackManagerVenueKey(row.Venue)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            SetTrackManagerStatsForView(venueCount, rows.Count, CachedMainTrackManagerPhysicalRows("Active").Count);
        }

        private void SetTrackManagerStatsForView(int venues, int tracks, int activeCopies)
        {
            trackManagerInfoStrip.Text = trackManagerViewMode + " view  •  Venues: " + venues + "  •  Tracks: " + tracks + "  •  Active copies: " + activeCopies;
        }

        /// <summary>
        /// Marks the Dirt and Papyrus toggles the way UpdateFantasyFilterAppearance marks Fantasy:
        /// an active toggle gets its badge colour as border and a bold caption; the fill stays.
        /// </summary>
        private void UpdateTrackTypeLegendButtonAppearance()
        {
            Button[] buttons = { trackManagerDirtFilter, trackManagerPapyrusFilter };
            bool[] active = { trackManagerDirtSurfaceOnly, trackManagerPapyrusOnly };
            Color[] activeBorders = { SurfaceLegendColor("Dirt"), PapyrusBadgeColor };
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].FlatAppearance.BorderColor = active[i] ? activeBorders[i] : ThemeBorder;
                buttons[i].Font = new Font(Font, active[i] ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        /// <summary>
        /// Gives a menu or popup the dark renderer. Sub-menus added later (menus rebuilt on
        /// Opening) get it too, since not every runtime hands the owner's renderer down.
        /// </summary>
        private void ApplyNrsgDropDownStyle(ToolStripDropDown dropDown)
        {
            dropDown.Renderer = new NrsgDropDownRenderer();
            dropDown.ItemAdded += delegate(object sender, ToolStripItemEventArgs e)
            {
                ToolStripDropDownItem parentItem = e.Item as ToolStripDropDownItem;
                if (parentItem != null && parentItem.HasDropDownItems) ApplyNrsgDropDownStyle(parentItem.DropDown);
            };
        }

        private void DrawNrsgSelectionOutline(Graphics graphics, Rectangle bounds)
        {
            using (Pen pen = new Pen(ThemeBrandRed, 1f))
                graphics.DrawRectangle(pen, bounds.Left, bounds.Top, Math.Max(0, bounds.Width - 1), Math.Max(0, bounds.Height - 1));
        }

        /// <summary>
        /// Owner-draws the items so the selected one shows in the theme's selection colour with
        /// white text. A combo already drawn by its owner (or styled by an earlier theme pass) is
        /// left alone; the item height is kept.
        /// </summary>
        private static void ApplyPelbetecComboBoxSelectionStyle(ComboBox combo)
        {
            if (combo.DrawMode != DrawMode.Normal) return;
            int itemHeight = combo.ItemHeight;
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.ItemHeight = itemHeight;
            combo.DrawItem += (sender, e) => DrawPelbetecItem(combo, combo.Items, e);
        }

        /// <summary>
        /// The list-box form of ApplyPelbetecComboBoxSelectionStyle.
        /// </summary>
        private static void ApplyPelbetecListSelectionStyle(ListBox listBox)
        {
            if (listBox.DrawMode != DrawMode.Normal) return;
            int itemHeight = listBox.ItemHeight;
            listBox.DrawMode = DrawMode.OwnerDrawFixed;
            listBox.ItemHeight = itemHeight;
            listBox.DrawItem += (sender, e) => DrawPelbetecItem(listBox, listBox.Items, e);
        }

        private static void DrawPelbetecItem(ListControl list, IList items, DrawItemEventArgs e)
        {
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (Brush backBrush = new SolidBrush(selected ? ThemeSelectionBack : list.BackColor)) e.Graphics.FillRectangle(backBrush, e.Bounds);
            // Index is -1 for an empty combo box; only the background is drawn then.
            if (e.Index < 0 || e.Index >= items.Count) return;
            TextRenderer.DrawText(e.Graphics, list.GetItemText(items[e.Index]), list.Font, e.Bounds, selected ? Color.White : list.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Dark menu renderer: surface background and image margin, selection colour for hovered
        /// and checked items, border colour for edges and separators, theme text everywhere.
        /// </summary>
        private sealed class NrsgDropDownRenderer : ToolStripProfessionalRenderer
        {
            internal NrsgDropDownRenderer() : base(new NrsgDropDownColors())
            {
                RoundedEdges = false;
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = e.Item.Enabled ? ThemeText : ThemeMutedText;
                base.OnRenderItemText(e);
            }

            // Painted here rather than through the colour table, which not every runtime reads
            // for the image margin.
            protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
            {
                using (Brush marginBrush = new SolidBrush(ThemeSurface)) e.Graphics.FillRectangle(marginBrush, e.AffectedBounds);
            }

            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
            {
                e.ArrowColor = ThemeText;
                base.OnRenderArrow(e);
            }
        }

        private sealed class NrsgDropDownColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return ThemeSurface; } }
            public override Color MenuBorder { get { return ThemeBorder; } }
            public override Color MenuItemBorder { get { return ThemeSelectionBack; } }
            public override Color MenuItemSelected { get { return ThemeSelectionBack; } }
            public override Color MenuItemSelectedGradientBegin { get { return ThemeSelectionBack; } }
            public override Color MenuItemSelectedGradientEnd { get { return ThemeSelectionBack; } }
            public override Color MenuItemPressedGradientBegin { get { return ThemeSelectionBack; } }
            public override Color MenuItemPressedGradientMiddle { get { return ThemeSelectionBack; } }
            public override Color MenuItemPressedGradientEnd { get { return ThemeSelectionBack; } }
            public override Color CheckBackground { get { return ThemeSelectionBack; } }
            public override Color CheckSelectedBackground { get { return ThemeSelectionBack; } }
            public override Color CheckPressedBackground { get { return ThemeSelectionBack; } }
            public override Color SeparatorDark { get { return ThemeBorder; } }
            public override Color SeparatorLight { get { return ThemeSurface; } }
        }
    }
}
