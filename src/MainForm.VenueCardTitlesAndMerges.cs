/*
 * Works out the title and location shown on venue cards and follows user-defined venue merges. A
 * venue name is collapsed and normalized into one key that indexes the title, location and merge
 * override maps. A merge override maps a source key to a target venue, and
 * EffectiveTrackManagerVenueKey follows those links to find the card a venue falls under. Applying
 * or undoing a merge rewrites the merge map and view states, saves preferences, drops the rendered
 * cards and requests a new render. The code here changes only grouping state and preferences. A
 * modal dialog offers every other effective venue as a merge target.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Every override lookup uses this key, so venue spellings that normalize to the same text
        /// share the same overrides.
        /// </summary>
        private static string VenueCardTitleOverrideKey(string venue)
        {
            return NormalizeVenueTextStatic(CollapseRepeatedVenueName(venue));
        }

        /// <summary>
        /// For names of the form "X BAR Y", the pattern splits lazily at the first "BAR" that has
        /// whitespace on both sides. The halves count as repeated when both space-free keys are
        /// longer than 3 characters and either match, or differ in length by at most 2 with one a
        /// prefix of the other. Keys of 12 and 10 characters, where the shorter one starts the
        /// longer, pass this test. The longer original half is returned, or the first half on a
        /// tie. Any other name is returned as collapsed.
        /// </summary>
        private static string DefaultVenueCardTitle(string venue)
        {
            string value = CollapseRepeatedVenueName(venue);
            if (String.IsNullOrWhiteSpace(value)) return "Unknown Venue";

            Match split = Regex.Match(value, @"^(.+?)\s+BAR\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (split.Success)
            {
                string before = CollapseRepeatedVenueName(split.Groups[1].Value);
                string after = CollapseRepeatedVenueName(split.Groups[2].Value);
                string beforeKey = NormalizeVenueTextStatic(before).Replace(" ", "");
                string afterKey = NormalizeVenueTextStatic(after).Replace(" ", "");
                bool repeated = beforeKey.Length > 3 && afterKey.Length > 3 && (string.Equals(beforeKey, afterKey, StringComparison.OrdinalIgnoreCase) || (Math.Abs(beforeKey.Length - afterKey.Length) <= 2 && (beforeKey.StartsWith(afterKey, StringComparison.OrdinalIgnoreCase) || afterKey.StartsWith(beforeKey, StringComparison.OrdinalIgnoreCase))));
                if (repeated) return before.Length >= after.Length ? before : after;
            }
            return value;
        }

        /// <summary>
        /// A non-blank override title wins and is trimmed. An empty key skips the lookup and falls
        /// back to the default title.
        /// </summary>
        private string VenueCardDisplayTitle(string venue)
        {
            string key = VenueCardTitleOverrideKey(venue);
            string overrideTitle;
            if (key.Length > 0 && trackManagerVenueTitleOverrides.TryGetValue(key, out overrideTitle) && !String.IsNullOrWhiteSpace(overrideTitle)) return overrideTitle.Trim();
            return DefaultVenueCardTitle(venue);
        }

        private string VenueCardLocationOverrideValue(string venue)
        {
            string key = VenueCardTitleOverrideKey(venue);
            string overrideLocation;
            if (key.Length > 0 && trackManagerVenueLocationOverrides.TryGetValue(key, out overrideLocation) && !String.IsNullOrWhiteSpace(overrideLocation)) return overrideLocation.Trim();
            return "";
        }

        /// <summary>
        /// Falls back to RowsForVenue when no rows are given, and prefers the first active row. A
        /// blank Location is read straight from the track and written back onto that row, so later
        /// calls reuse it. Tabs and line breaks become spaces and runs of whitespace collapse; an
        /// empty result gives the placeholder text.
        /// </summary>
        private string DefaultVenueCardLocation(string venue, List<TrackLibraryRow> rows)
        {
            if (rows == null || rows.Count == 0) rows = RowsForVenue(venue);
            TrackLibraryRow representative = rows.FirstOrDefault(r => r.Active) ?? rows.FirstOrDefault();
            if (representative == null) return "LOCATION NOT FOUND IN INI";
            if (String.IsNullOrWhiteSpace(representative.Location)) representative.Location = ReadTrackLocationDirectly(representative);
            string value = Regex.Replace(representative.Location ?? "", @"[\t\r\n]+", " ");
            value = Regex.Replace(value, @"\s+", " ").Trim();
            return value.Length == 0 ? "LOCATION NOT FOUND IN INI" : value;
        }

        /// <summary>
        /// A non-blank location override takes the place of the location read from the track.
        /// </summary>
        private string VenueCardDisplayLocation(string venue, List<TrackLibraryRow> rows)
        {
            string overrideLocation = VenueCardLocationOverrideValue(venue);
            return overrideLocation.Length > 0 ? overrideLocation : DefaultVenueCardLocation(venue, rows);
        }

        /// <summary>
        /// Follows merge links for up to 32 hops. It stops at an empty key, at a key it has already
        /// seen, or where there is no target or a blank one. With the cycle A→B and B→A, hop 0
        /// records A and moves to B, hop 1 records B and moves to A, and hop 2 finds A already
        /// seen, so A is returned. The result is the collapsed venue name, not the normalized key.
        /// </summary>
        private string EffectiveTrackManagerVenueKey(string venue)
        {
            string source = CollapseRepeatedVenueName(venue);
            if (String.IsNullOrWhiteSpace(source)) return "Unknown Venue";

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int hop = 0; hop < 32; hop++)
            {
                string key = VenueCardTitleOverrideKey(source);
                if (key.Length == 0 || !seen.Add(key)) break;
                string target;
                if (!trackManagerVenueMergeOverrides.TryGetValue(key, out target) || String.IsNullOrWhiteSpace(target)) break;
                source = CollapseRepeatedVenueName(target);
            }
            return String.IsNullOrWhiteSpace(source) ? "Unknown Venue" : source;
        }

        /// <summary>
        /// True when any merge override resolves to the same card as this venue.
        /// </summary>
        private bool VenueGroupHasUserMerges(string venue)
        {
            string effectiveKey = VenueCardTitleOverrideKey(EffectiveTrackManagerVenueKey(venue));
            if (effectiveKey.Length == 0) return false;
            foreach (KeyValuePair<string, string> kv in trackManagerVenueMergeOverrides)
                if (string.Equals(VenueCardTitleOverrideKey(EffectiveTrackManagerVenueKey(kv.Value)), effectiveKey, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Offers each distinct effective venue from all rows, leaving out the source's own card.
        /// When an override title differs from the default title, the default is added in
        /// parentheses.
        /// </summary>
        private List<VenueMergeChoice> VenueMergeChoices(string sourceVenue)
        {
            string effectiveSource = EffectiveTrackManagerVenueKey(sourceVenue);
            string sourceKey = VenueCardTitleOverrideKey(effectiveSource);
            return trackManagerAllRows
                .Where(row => row != null && !String.IsNullOrWhiteSpace(row.Venue))
                .Select(row => EffectiveTrackManagerVenueKey(row.Venue))
                .Where(venue => !String.IsNullOrWhiteSpace(venue) && !string.Equals(VenueCardTitleOverrideKey(venue), sourceKey, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(venue => VenueCardDisplayTitle(venue), StringComparer.OrdinalIgnoreCase)
                .ThenBy(venue => venue, StringComparer.OrdinalIgnoreCase)
                .Select(venue => new VenueMergeChoice { VenueKey = venue, DisplayText = VenueCardDisplayTitle(venue) + (string.Equals(VenueCardDisplayTitle(venue), DefaultVenueCardTitle(venue), StringComparison.OrdinalIgnoreCase) ? "" : "  (" + DefaultVenueCardTitle(venue) + ")") })
                .ToList();
        }

        /// <summary>
        /// Does nothing when either key is empty or both venues already resolve to the same card.
        /// Overrides that resolve to the source are pointed at the target, so venues merged into
        /// the source earlier follow it. For example, with C→A, merging A into B leaves C→B and
        /// A→B. The stored target is the effective name, not the key.
        /// </summary>
        private void ApplyVenueMergeOverride(string sourceVenue, string targetVenue)
        {
            string sourceEffective = EffectiveTrackManagerVenueKey(sourceVenue);
            string targetEffective = EffectiveTrackManagerVenueKey(targetVenue);
            string sourceKey = VenueCardTitleOverrideKey(sourceEffective);
            string targetKey = VenueCardTitleOverrideKey(targetEffective);
            if (sourceKey.Length == 0 || targetKey.Length == 0 || string.Equals(sourceKey, targetKey, StringComparison.OrdinalIgnoreCase)) return;

            // The matching keys are listed before any value is rewritten.
            foreach (string rowVenueKey in trackManagerVenueMergeOverrides.Keys.Where(key => string.Equals(VenueCardTitleOverrideKey(EffectiveTrackManagerVenueKey(trackManagerVenueMergeOverrides[key])), sourceKey, StringComparison.OrdinalIgnoreCase)).ToList())
                trackManagerVenueMergeOverrides[rowVenueKey] = targetEffective;
            trackManagerVenueMergeOverrides[sourceKey] = targetEffective;

            // In every view, expansion of the source moves to the target, and the source's detail
            // state for that view is removed.
            foreach (KeyValuePair<string, TrackManagerViewState> state in trackManagerViewStates)
            {
                TrackManagerViewState viewState = state.Value;
                if (viewState == null) continue;
                List<string> expandedVenueKeys = viewState.ExpandedVenues.Where(venue => string.Equals(VenueCardTitleOverrideKey(venue), sourceKey, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (string expandedVenue in expandedVenueKeys) viewState.ExpandedVenues.Remove(expandedVenue);
                if (expandedVenueKeys.Count > 0) viewState.ExpandedVenues.Add(targetEffective);
                if (!String.IsNullOrWhiteSpace(viewState.ExpandedVenue) && string.Equals(VenueCardTitleOverrideKey(viewState.ExpandedVenue), sourceKey, StringComparison.OrdinalIgnoreCase)) viewState.ExpandedVenue = targetEffective;
                RemoveTrackManagerVenueDetailState(sourceEffective, state.Key);
            }

            if (!String.IsNullOrWhiteSpace(selectedManagerVenue) && string.Equals(VenueCardTitleOverrideKey(selectedManagerVenue), sourceKey, StringComparison.OrdinalIgnoreCase)) selectedManagerVenue = targetEffective;
            // Preferences are saved first. The caches are then invalidated, which bumps the render
            // version and disposes the cards, before a new render is requested.
            SavePreferences();
            InvalidateTrackManagerRenderCaches();
            RefreshVenueBrowser();
            statusLabel.Text = "Merged venue card '" + VenueCardDisplayTitle(sourceEffective) + "' into '" + VenueCardDisplayTitle(targetEffective) + "'. Files were not moved.";
        }

        /// <summary>
        /// Removes every merge override that resolves to this venue's card and returns early if
        /// there are none. Expansion and detail states are then cleared for all venues in every
        /// view, not only this card.
        /// </summary>
        private void RestoreAutomaticVenueGrouping(string venue)
        {
            string effective = EffectiveTrackManagerVenueKey(venue);
            string effectiveKey = VenueCardTitleOverrideKey(effective);
            if (effectiveKey.Length == 0) return;

            List<string> sourceKeys = trackManagerVenueMergeOverrides
                .Where(kv => string.Equals(VenueCardTitleOverrideKey(EffectiveTrackManagerVenueKey(kv.Value)), effectiveKey, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .ToList();
            if (sourceKeys.Count == 0) return;

            foreach (string sourceKey in sourceKeys) trackManagerVenueMergeOverrides.Remove(sourceKey);
            foreach (TrackManagerViewState viewState in trackManagerViewStates.Values)
            {
                if (viewState == null) continue;
                viewState.ExpandedVenue = null;
                viewState.ExpandedVenues.Clear();
            }

            // Walks a copy of the keys, so the dictionary can change during the loop.
            foreach (string key in trackManagerVenueDetails.Keys.ToList())
            {
                TrackManagerVenueDetailState detail = trackManagerVenueDetails[key];
                if (detail != null) RemoveTrackManagerVenueDetailState(detail.Venue, detail.ViewMode);
            }
            selectedManagerVenue = null;
            SavePreferences();
            InvalidateTrackManagerRenderCaches();
            RefreshVenueBrowser();
            statusLabel.Text = "Restored automatic venue grouping. Files and track metadata were not changed.";
        }

        /// <summary>
        /// A blank venue is ignored. The source is resolved to its effective card first, so a venue
        /// that is already merged is shown under its card's title.
        /// </summary>
        private void ShowMergeVenueCardDialog(string venue)
        {
            if (String.IsNullOrWhiteSpace(venue)) return;
            string sourceEffective = EffectiveTrackManagerVenueKey(venue);
            List<VenueMergeChoice> choices = VenueMergeChoices(sourceEffective);
            if (choices.Count == 0)
            {
                MessageBox.Show(this, "There are no other venue cards available to merge with.", "Merge Venue Card", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (Form dlg = new Form())
            {
                dlg.Text = "Merge Venue Card";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.AutoScaleDimensions = new SizeF(96f, 96f);
                dlg.AutoScaleMode = AutoScaleMode.Dpi;
                dlg.ClientSize = new Size(560, 206);
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.BackColor = ThemeBackground;
                dlg.ForeColor = ThemeText;
                dlg.Font = this.Font;
                dlg.Icon = LoadAppIcon();

                Panel header = new Panel { Dock = DockStyle.Top, Height = 5, BackColor = ThemeBrandRed };
                dlg.Controls.Add(header);
                Label intro = new Label { Text = "Group this venue card with another venue. This changes Track Manager grouping only; no folders, files, or track metadata are moved or merged.", AutoSize = false, Location = new Point(16, 18), Size = new Size(528, 42), ForeColor = ThemeMutedText };
                dlg.Controls.Add(intro);
                Label source = new Label { Text = "Merge:  " + VenueCardDisplayTitle(sourceEffective), AutoSize = true, Location = new Point(16, 70), ForeColor = ThemeText, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
                dlg.Controls.Add(source);
                Label targetLabel = new Label { Text = "Into:", AutoSize = true, Location = new Point(16, 105), ForeColor = ThemeMutedText };
                dlg.Controls.Add(targetLabel);
                ComboBox targetCombo = new ComboBox { Location = new Point(62, 101), Size = new Size(482, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = ThemeInput, ForeColor = ThemeText };
                foreach (VenueMergeChoice choice in choices) targetCombo.Items.Add(choice);
                // The first choice is preselected and the list accepts no typed text, so Merge
                // always has a target.
                targetCombo.SelectedIndex = 0;
                dlg.Controls.Add(targetCombo);
                Button cancel = MakeButton(dlg, "Cancel", 376, 154, 78);
                Button ok = MakeButton(dlg, "Merge", 466, 154, 78);
                cancel.DialogResult = DialogResult.Cancel;
                ok.DialogResult = DialogResult.OK;
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;

                // Cancel or closing the dialog leaves the overrides as they were. The using block
                // disposes the dialog along with its controls.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                VenueMergeChoice selected = targetCombo.SelectedItem as VenueMergeChoice;
                if (selected == null || String.IsNullOrWhiteSpace(selected.VenueKey)) return;
                ApplyVenueMergeOverride(sourceEffective, selected.VenueKey);
            }
        }
    }
}
