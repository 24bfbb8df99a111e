/*
 * Builds the track manager's venue cards and the modal dialogs reached from each card's context
 * menu, plus the colour lookups and property-table helpers used next to them. CreateVenueCard
 * builds a panel whose right-click menu opens the rename and restore dialogs. Those dialogs check
 * the user's input and hand it to ApplyVenueCardTitleOverride or ApplyVenueCardLocationOverride.
 * Each Apply method cleans the text, stores or removes an entry in its override dictionary, saves
 * preferences and queues a refresh of only that card. Both dictionaries use the same key from
 * VenueCardTitleOverrideKey, so a venue's title and location overrides are looked up and restored
 * together.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization.Json;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Asks for confirmation before undoing user merges for a venue. It returns without showing
        /// anything when the venue has no user merges, which is the same check that enables the
        /// matching menu item. Only an OK result calls RestoreAutomaticVenueGrouping; Cancel, Esc
        /// or the close box leave everything unchanged.
        /// </summary>
        void ShowRestoreAutomaticVenueGroupingDialog(string venue)
        {
            if (!VenueGroupHasUserMerges(venue)) return;
            // The message names the display title of the venue's effective key rather than the raw
            // venue string that was passed in.
            string venueTitle = VenueCardDisplayTitle(EffectiveTrackManagerVenueKey(venue));
            using (Form dialog = new Form())
            {
                dialog.Text = "Restore Automatic Venue Grouping";
                dialog.StartPosition = FormStartPosition.CenterParent;
                // Layout coordinates in this dialog are written for 96 DPI, and Dpi scaling
                // enlarges them on higher-DPI screens.
                dialog.AutoScaleDimensions = new SizeF(96, 96);
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.ClientSize = new Size(540, 168);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.BackColor = ThemeBackground;
                dialog.ForeColor = ThemeText;
                dialog.Font = Font;
                dialog.Icon = LoadAppIcon();
                dialog.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 5, BackColor = ThemeBrandRed });
                Label message = new Label { Text = "Remove user-created venue merges from '" + venueTitle + "' and return those tracks to the app's automatic venue grouping. No files or metadata will be changed.", AutoSize = false, Location = new Point(16, 22), Size = new Size(508, 62), ForeColor = ThemeMutedText };
                dialog.Controls.Add(message);
                Button cancel = MakeButton(dialog, "Cancel", 356, 110, 78);
                Button ok = MakeButton(dialog, "Restore", 446, 110, 78);
                // A button's DialogResult closes the modal dialog by itself, and AcceptButton and
                // CancelButton map Enter and Esc onto Restore and Cancel.
                cancel.DialogResult = DialogResult.Cancel;
                ok.DialogResult = DialogResult.OK;
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) == DialogResult.OK) RestoreAutomaticVenueGrouping(venue);
            }
        }

        /// <summary>
        /// Stores, replaces or removes the display-title override for a venue. The requested text
        /// is cleaned first: tabs and line breaks become spaces, whitespace runs collapse, and the
        /// result is trimmed and capped at 120 characters. For example, "  Daytona\t\nInternational
        /// " becomes "Daytona International". An empty key stops everything with no save and no
        /// refresh.
        /// </summary>
        void ApplyVenueCardTitleOverride(string venue, string requestedTitle, bool restoreDefault)
        {
            string key = VenueCardTitleOverrideKey(venue);
            if (key.Length == 0) return;
            if (restoreDefault) trackManagerVenueTitleOverrides.Remove(key);
            else
            {
                string title = Regex.Replace(requestedTitle ?? "", @"[\t\r\n]+", " ");
                title = Regex.Replace(title, @"\s+", " ").Trim();
                // Trim again after cutting, because the 120-character cut can end on a space.
                if (title.Length > 120) title = title.Substring(0, 120).Trim();
                // Text that is empty after cleaning is ignored rather than treated as a request to
                // clear the override, so nothing is saved or refreshed.
                if (title.Length == 0) return;
                // A title identical to the default, compared case-sensitively, removes the
                // override instead of storing a copy. "daytona" would still be stored when the
                // default is "Daytona".
                if (string.Equals(title, DefaultVenueCardTitle(venue), StringComparison.Ordinal)) trackManagerVenueTitleOverrides.Remove(key);
                else trackManagerVenueTitleOverrides[key] = title;
            }

            // This remains a display-title override; it does not literally rename
            // the track folder or change venue-to-track grouping. Save it with the
            // other local browser preferences and update only this card immediately.
            SavePreferences();
            // Saving happens right away, while the card refresh is queued under a token built from
            // the key. The restore path also reaches here even when no override existed.
            QueueTrackManagerUiMutation("venue-card-title|" + key, delegate
            {
                // The search text cache is emptied before the card is refreshed so it is rebuilt
                // from the current values.
                trackManagerSearchTextCache.Clear();
                RefreshVenueCardInPlace(venue);
                UpdateTrackManagerStatsInPlace();
            });
        }

        /// <summary>
        /// Location counterpart of ApplyVenueCardTitleOverride, with the same cleaning, the same
        /// 120-character cap and the same handling of empty text. It reuses the title override key,
        /// so both dictionaries share one key per venue.
        /// </summary>
        void ApplyVenueCardLocationOverride(string venue, string requestedLocation, bool restoreDefault)
        {
            string key = VenueCardTitleOverrideKey(venue);
            if (key.Length == 0) return;
            if (restoreDefault) trackManagerVenueLocationOverrides.Remove(key);
            else
            {
                string location = Regex.Replace(requestedLocation ?? "", @"[\t\r\n]+", " ");
                location = Regex.Replace(location, @"\s+", " ").Trim();
                if (location.Length > 120) location = location.Substring(0, 120).Trim();
                if (location.Length == 0) return;
                // The default is recomputed from the venue's current rows, so a typed location
                // that matches it removes the override instead of storing it.
                string defaultLocation = DefaultVenueCardLocation(venue, RowsForVenue(venue));
                if (string.Equals(location, defaultLocation, StringComparison.Ordinal)) trackManagerVenueLocationOverrides.Remove(key);
                else trackManagerVenueLocationOverrides[key] = location;
            }

            // Location is display-only and deliberately is not written into
            // track.ini, so the true game metadata remains the source of truth.
            SavePreferences();
            QueueTrackManagerUiMutation("venue-card-location|" + key, delegate
            {
                trackManagerSearchTextCache.Clear();
                RefreshVenueCardInPlace(venue);
                UpdateTrackManagerStatsInPlace();
            });
        }

        /// <summary>
        /// Shows the location rename dialog and applies the outcome. Restore Default is enabled
        /// only when a location override already exists. The flag captured by the Restore click
        /// tells the code after ShowDialog which path to take, because both Save and Restore end
        /// with an OK result.
        /// </summary>
        void ShowRenameVenueCardLocationDialog(string venue)
        {
            if (string.IsNullOrWhiteSpace(venue)) return;
            string key = VenueCardTitleOverrideKey(venue);
            bool hasCustom = key.Length > 0 && trackManagerVenueLocationOverrides.ContainsKey(key);
            bool restoreDefault = false;
            List<TrackLibraryRow> rows = RowsForVenue(venue);
            // The default is computed once here for the helper label; the Apply method computes
            // its own when it compares.
            string defaultLocation = DefaultVenueCardLocation(venue, rows);

            using (Form dialog = new Form())
            {
                dialog.Text = "Rename Venue Location";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.AutoScaleDimensions = new SizeF(96, 96);
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.ClientSize = new Size(520, 190);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.BackColor = ThemeBackground;
                dialog.ForeColor = ThemeText;
                dialog.Font = Font;
                dialog.Icon = LoadAppIcon();

                dialog.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 5, BackColor = ThemeBrandRed });
                dialog.Controls.Add(new Label
                {
                    Text = "Rename the location shown on this venue card. This is display-only; it does not edit track.ini or change East/West Organization.",
                    AutoSize = false, Location = new Point(16, 18), Size = new Size(488, 46), ForeColor = ThemeMutedText
                });
                // Prefilled with the location currently shown on the card. MaxLength 120 matches
                // the cap applied when saving.
                TextBox locationBox = new TextBox
                {
                    Location = new Point(16, 70), Size = new Size(488, 25), Text = VenueCardDisplayLocation(venue, rows),
                    BackColor = ThemeInput, ForeColor = ThemeText, BorderStyle = BorderStyle.FixedSingle, MaxLength = 120
                };
                dialog.Controls.Add(locationBox);
                dialog.Controls.Add(new Label
                {
                    Text = "Default from track.ini: " + defaultLocation, AutoSize = true, Location = new Point(16, 102),
                    ForeColor = ThemeMutedText, Font = new Font("Segoe UI", 8)
                });
                Button restore = MakeButton(dialog, "Restore Default", 16, 138, 118);
                restore.Enabled = hasCustom;
                Button cancel = MakeButton(dialog, "Cancel", 336, 138, 78);
                Button save = MakeButton(dialog, "Save", 426, 138, 78);
                cancel.DialogResult = DialogResult.Cancel;
                save.DialogResult = DialogResult.OK;
                // Restore has no DialogResult of its own, so the handler sets the flag, sets OK
                // and closes the dialog by hand.
                restore.Click += delegate
                {
                    restoreDefault = true;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                dialog.AcceptButton = save;
                dialog.CancelButton = cancel;
                // Focus and select-all run on Shown, after the dialog is visible, so typing
                // replaces the whole current value.
                dialog.Shown += delegate
                {
                    locationBox.Focus();
                    locationBox.SelectAll();
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string requested = locationBox.Text;
                // Saving blank text shows a hint and changes nothing. The Restore path ignores the
                // text box entirely.
                if (!restoreDefault && string.IsNullOrWhiteSpace(requested))
                {
                    MessageBox.Show(this, "Enter a venue card location, or use Restore Default.", "Rename Venue Location", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ApplyVenueCardLocationOverride(venue, requested, restoreDefault);
            }
        }

        /// <summary>
        /// Title counterpart of the location dialog. It prefills the current display title, shows
        /// the default title, and enables Restore only when a title override exists. Save with
        /// blank text shows a hint; Restore or Save then go through ApplyVenueCardTitleOverride.
        /// </summary>
        void ShowRenameVenueCardDialog(string venue)
        {
            if (string.IsNullOrWhiteSpace(venue)) return;
            string key = VenueCardTitleOverrideKey(venue);
            bool hasCustom = key.Length > 0 && trackManagerVenueTitleOverrides.ContainsKey(key);
            bool restoreDefault = false;
            using (Form dialog = new Form())
            {
                dialog.Text = "Rename Venue Card";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.AutoScaleDimensions = new SizeF(96, 96);
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.ClientSize = new Size(520, 178);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.BackColor = ThemeBackground;
                dialog.ForeColor = ThemeText;
                dialog.Font = Font;
                dialog.Icon = LoadAppIcon();

                Panel accent = new Panel { Dock = DockStyle.Top, Height = 5, BackColor = ThemeBrandRed };
                dialog.Controls.Add(accent);
                Label info = new Label { Text = "Rename this venue card title. This does not rename track folders or change venue grouping.", AutoSize = false, Location = new Point(16, 18), Size = new Size(488, 36), ForeColor = ThemeMutedText };
                dialog.Controls.Add(info);
                TextBox titleBox = new TextBox { Location = new Point(16, 60), Size = new Size(488, 25), Text = VenueCardDisplayTitle(venue), BackColor = ThemeInput, ForeColor = ThemeText, BorderStyle = BorderStyle.FixedSingle, MaxLength = 120 };
                dialog.Controls.Add(titleBox);
                Label helper = new Label { Text = "Default: " + DefaultVenueCardTitle(venue), AutoSize = true, Location = new Point(16, 92), ForeColor = ThemeMutedText, Font = new Font("Segoe UI", 8) };
                dialog.Controls.Add(helper);

                Button restore = MakeButton(dialog, "Restore Default", 16, 126, 118);
                restore.Enabled = hasCustom;
                Button cancel = MakeButton(dialog, "Cancel", 336, 126, 78);
                Button ok = MakeButton(dialog, "Save", 426, 126, 78);
                cancel.DialogResult = DialogResult.Cancel;
                ok.DialogResult = DialogResult.OK;
                restore.Click += delegate { restoreDefault = true; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.Shown += delegate { titleBox.Focus(); titleBox.SelectAll(); };

                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string requested = titleBox.Text;
                if (!restoreDefault && string.IsNullOrWhiteSpace(requested))
                {
                    MessageBox.Show(this, "Enter a venue card title, or use Restore Default.", "Rename Venue Card", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ApplyVenueCardTitleOverride(venue, requested, restoreDefault);
            }
        }
        /// <summary>
        /// Builds one clickable venue card from the venue's rows. It holds the title, location and
        /// a details line, a strip of track-type swatches and tag badges, a right-pinned expand
        /// label, and a context menu shared by all of these. The venue name is collapsed first, and
        /// that collapsed value is what every Tag, closure and override lookup below uses.
        /// </summary>
        Control CreateVenueCard(string venue, List<TrackLibraryRow> rows)
        {
            venue = CollapseRepeatedVenueName(venue);
            string displayTitle = VenueCardDisplayTitle(venue);
            Panel card = new Panel
            {
                Name = "venueCard", Height = TrackVenueCardCollapsedHeight, Margin = new Padding(0, 0, 0, 5),
                Padding = new Padding(14, 7, 14, 7), BackColor = ThemeSurface, ForeColor = ThemeText,
                Cursor = Cursors.Hand, Tag = venue,
                BorderStyle = BorderStyle.FixedSingle
            };

            // The expanded state is read once here. The accent bar, background, menu text and
            // expand label show the state at the time the card was built.
            bool expanded = TrackManagerViewHasExpandedVenue(venue, null);
            // The accent starts at the card's height and is anchored top and bottom, so it
            // stretches with the card. BringToFront keeps it above the labels in z-order.
            Panel selectionAccent = new Panel
            {
                Name = "venueSelectionAccent", Location = new Point(0, 0), Size = new Size(5, card.Height),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
                BackColor = ThemeBrandRed, Visible = expanded, Margin = Padding.Empty, TabStop = false
            };
            card.Controls.Add(selectionAccent);
            selectionAccent.BringToFront();
            if (expanded) card.BackColor = ThemeButton;
            Label title = new Label
            {
                Text = displayTitle, AutoSize = true, Location = new Point(22, 6),
                Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                ForeColor = ThemeHeaderText, Cursor = Cursors.Hand, Tag = venue
            };
            card.Controls.Add(title);

            string locationText = VenueCardDisplayLocation(venue, rows);
            Label location = new Label
            {
                Text = locationText,
                AutoSize = true, Location = new Point(22, 32), ForeColor = ThemeMutedText,
                Font = new Font("Segoe UI", 8.5f), Cursor = Cursors.Hand, Tag = venue
            };
            card.Controls.Add(location);

            // Only ratings above zero count toward the average. Ratings 0, 4 and 5 give "Rating
            // 4.5/5", and all zeros give "Unrated". The invariant culture keeps the decimal point
            // as '.'.
            List<int> ratedForAverage = rows.Where(row => row.Rating > 0).Select(row => row.Rating).ToList();
            string ratingText = ratedForAverage.Count == 0 ? "Unrated" : "Rating " + ratedForAverage.Average().ToString("0.0", CultureInfo.InvariantCulture) + "/5";
            // Singular only for exactly one row, so an empty list reads "0 tracks".
            string trackNoun = rows.Count == 1 ? "track" : "tracks";
            string countText = rows.Count.ToString(CultureInfo.InvariantCulture) + " " + trackNoun;
            string detailText;
            // Library mode breaks the total down by status, compared case-insensitively. A row
            // whose status is none of the three counts only in the total: 5 tracks with 3 Active
            // and 1 Deactivated leaves one row unlisted.
            if (string.Equals(trackManagerViewMode, "Library", StringComparison.OrdinalIgnoreCase))
            {
                int activeCount = rows.Count(row => string.Equals(row.Status, "Active", StringComparison.OrdinalIgnoreCase));
                int deactivatedCount = rows.Count(row => string.Equals(row.Status, "Deactivated", StringComparison.OrdinalIgnoreCase));
                int archiveOnlyCount = rows.Count(row => string.Equals(row.Status, "Archive Only", StringComparison.OrdinalIgnoreCase));
                detailText = string.Format("{0} • {1} Active • {2} Deactivated • {3} Archive Only • {4}", countText, activeCount, deactivatedCount, archiveOnlyCount, ratingText);
            }
            else
            {
                detailText = countText + " • " + ratingText;
            }
            Label details = new Label
            {
                Text = detailText,
                AutoSize = true, Location = new Point(22, 57), ForeColor = ThemeMutedText,
                Font = new Font("Segoe UI", 8), Cursor = Cursors.Hand, Tag = venue
            };
            card.Controls.Add(details);

            // The strip's starting location is overwritten once the details label's right edge is
            // known, and again on every resize.
            FlowLayoutPanel typeStrip = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight,
                Location = new Point(22, 55), BackColor = Color.Transparent
            };
            // One swatch and label per track type. Duplicates are removed case-insensitively,
            // keeping the first spelling seen, and ordered by TrackTypeOrder.
            foreach (string trackType in rows.Select(r => r.TrackType).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(TrackTypeOrder))
            {
                Panel swatch = new Panel { Width = 10, Height = 10, BackColor = TrackTypeLegendColor(trackType), Margin = new Padding(0, 3, 4, 0), BorderStyle = BorderStyle.FixedSingle };
                Label label = new Label { Text = trackType, AutoSize = true, ForeColor = ThemeMutedText, Margin = new Padding(0, 0, 12, 0), Font = new Font("Segoe UI", 8) };
                typeStrip.Controls.Add(swatch); typeStrip.Controls.Add(label);
            }
            // A badge is added when at least one row qualifies, in a fixed order: Papyrus,
            // Fantasy, then Dirt.
            if (rows.Any(r => r.IsPapyrusStock)) typeStrip.Controls.Add(MakeCompactTagBadge("P", PapyrusBadgeColor, "Papyrus", venue));
            if (rows.Any(r => r.IsFantasy)) typeStrip.Controls.Add(MakeCompactTagBadge("F", FantasyBadgeColor, "Fantasy", venue));
            if (rows.Any(r => string.Equals(r.Surface, "Dirt", StringComparison.OrdinalIgnoreCase))) typeStrip.Controls.Add(MakeCompactTagBadge("D", SurfaceLegendColor("Dirt"), "Dirt", venue));
            card.Controls.Add(typeStrip);

            typeStrip.Left = details.Right + 14;
            typeStrip.Top = 54;
            // One menu instance serves the card and every child. Item texts and enabled states are
            // fixed when the card is built.
            ContextMenuStrip menu = new ContextMenuStrip();
            ApplyNrsgDropDownStyle(menu);
            // Whichever text is shown, the item calls OpenTrackVenue, the same call a click on the
            // card makes.
            menu.Items.Add(TrackManagerViewHasExpandedVenue(venue, null) ? "Collapse tracks" : "Expand tracks", null, delegate { OpenTrackVenue(venue); });
            menu.Items.Add("Rename Venue Card...", null, delegate { ShowRenameVenueCardDialog(venue); });
            menu.Items.Add("Rename Venue Location...", null, delegate { ShowRenameVenueCardLocationDialog(venue); });
            menu.Items.Add("Merge Venue Card...", null, delegate { ShowMergeVenueCardDialog(venue); });
            ToolStripMenuItem restoreGrouping = new ToolStripMenuItem("Restore Automatic Venue Grouping") { Enabled = VenueGroupHasUserMerges(venue) };
            restoreGrouping.Click += delegate { ShowRestoreAutomaticVenueGroupingDialog(venue); };
            menu.Items.Add(restoreGrouping);
            // One key drives both restore items, the same key the Apply methods use. An empty key
            // disables both items.
            string overrideKey = VenueCardTitleOverrideKey(venue);
            ToolStripMenuItem restoreTitle = new ToolStripMenuItem("Restore Default Venue Title") { Enabled = overrideKey.Length > 0 && trackManagerVenueTitleOverrides.ContainsKey(overrideKey) };
            // The text argument is ignored when restoreDefault is true.
            restoreTitle.Click += delegate { ApplyVenueCardTitleOverride(venue, "", true); };
            menu.Items.Add(restoreTitle);
            ToolStripMenuItem restoreLocation = new ToolStripMenuItem("Restore Default Venue Location") { Enabled = overrideKey.Length > 0 && trackManagerVenueLocationOverrides.ContainsKey(overrideKey) };
            restoreLocation.Click += delegate { ApplyVenueCardLocationOverride(venue, "", true); };
            menu.Items.Add(restoreLocation);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Copy Venue Title", null, delegate { Clipboard.SetText(VenueCardDisplayTitle(venue)); });
            card.ContextMenuStrip = menu;

            Label open = new Label
            {
                Name = "venueExpandLabel", Text = TrackManagerViewHasExpandedVenue(venue, null) ? "Hide tracks  ⌃" : "View tracks  ›", AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                ForeColor = ThemeText, Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand, Tag = venue
            };
            card.Controls.Add(open);
            title.ContextMenuStrip = menu;
            location.ContextMenuStrip = menu;
            details.ContextMenuStrip = menu;
            typeStrip.ContextMenuStrip = menu;
            // This loop also reaches the badges, since they were added to typeStrip.Controls.
            foreach (Control swatchOrLabel in typeStrip.Controls) swatchOrLabel.ContextMenuStrip = menu;
            open.ContextMenuStrip = menu;

            // Keep the Open affordance pinned to the right edge after the
            // card grows or shrinks. Do not rely on initial X.
            card.Resize += delegate
            {
                open.Left = card.ClientSize.Width - open.Width - 14;
                open.Top = 27;
                typeStrip.Left = details.Right + 14;
                typeStrip.Top = 54;
            };

            // Reads the venue from the sender's Tag and falls back to the captured venue when the
            // sender is not a Control or its Tag is not a string. Only the card, title, location,
            // details and expand label are wired to it; the type strip and its badges are not.
            EventHandler opener = delegate(object sender, EventArgs e)
            {
                Control clicked = sender as Control;
                string clickedVenue = clicked != null ? clicked.Tag as string ?? venue : venue;
                OpenTrackVenue(clickedVenue);
            };
            card.Click += opener;
            title.Click += opener; location.Click += opener; details.Click += opener; open.Click += opener;
            // Hover feedback intentionally does not move Surface controls. Moving
            // a child control from inside one of its own MouseLeave events can
            // clear Windows capture state and trigger STATUS_BREAKPOINT (0x80000003)
            // while the Track Browser is still being painted/disposed.
            card.MouseEnter += delegate
            {
                card.BackColor = ThemeButton;
            };
            // Unlike the build-time snapshot, leaving the card queries the expanded state live, so
            // the highlight reflects the current state.
            card.MouseLeave += delegate
            {
                bool active = TrackManagerViewHasExpandedVenue(venue, null);
                card.BackColor = active ? ThemeButton : ThemeSurface;
            };
            return card;
        }
        /// <summary>
        /// Maps a trimmed track type, matched exactly and case-sensitively, to a pale fill colour.
        /// A null or unknown type gets light gray.
        /// </summary>
        static Color TrackTypeColor(string type)
        {
            switch ((type ?? "").Trim())
            {
                case "Short Track": return Color.FromArgb(216, 201, 235);
                case "Mile Oval": return Color.FromArgb(246, 236, 165);
                case "Medium Oval": return Color.FromArgb(190, 222, 235);
                case "Long Oval": return Color.FromArgb(150, 174, 225);
                case "Superspeedway": return Color.FromArgb(194, 232, 201);
                case "Road Course": return Color.FromArgb(239, 196, 196);
                default: return Color.FromArgb(220, 220, 220);
            }
        }
        /// <summary>
        /// Uses the same type keys as TrackTypeColor but returns stronger colours for the legend
        /// swatches. The unknown-type gray is the same value SurfaceLegendColor returns for paved
        /// surfaces.
        /// </summary>
        static Color TrackTypeLegendColor(string type)
        {
            switch ((type ?? "").Trim())
            {
                case "Short Track": return Color.FromArgb(0xA6, 0x4A, 0xFF);
                case "Mile Oval": return Color.FromArgb(0xF2, 0xD2, 0x2E);
                case "Medium Oval": return Color.FromArgb(0x00, 0xAE, 0xEF);
                case "Long Oval": return Color.FromArgb(0x39, 0x5B, 0xCD);
                case "Superspeedway": return Color.FromArgb(0x20, 0xCD, 0x48);
                case "Road Course": return Color.FromArgb(0xFF, 0x44, 0x58);
                default: return Color.FromArgb(0x96, 0x96, 0x96);
            }
        }


        // Paved surfaces stay gray, while dirt gets the darker brown accent.
        static Color SurfaceLegendColor(string surface) { return string.Equals(NormalizeTrackSurface(surface), "Dirt", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(0x8B, 0x5A, 0x2B) : Color.FromArgb(0x96, 0x96, 0x96); }
        /// <summary>
        /// Appends a bold section header that spans both columns at rowIndex, then advances the
        /// shared counter. The table grows to rowIndex + 1 rows with an AutoSize style, so callers
        /// chain section and row calls through the same counter. Only the header in the very first
        /// row gets no top gap.
        /// </summary>
        void AddTrackPropertySection(TableLayoutPanel table, ref int rowIndex, string heading)
        {
            table.RowCount = rowIndex + 1; table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label header = new Label { Text = heading, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, rowIndex == 0 ? 0 : 10, 0, 5), Padding = new Padding(0, 2, 0, 3), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = ThemeHeaderText, BorderStyle = BorderStyle.FixedSingle };
            table.Controls.Add(header, 0, rowIndex); table.SetColumnSpan(header, 2); rowIndex++;
        }
        /// <summary>
        /// Appends a name-and-value row, with the name in column 0 and the value in column 1, then
        /// advances the shared counter. A null or whitespace value shows an em dash. MaximumSize of
        /// 445 by 0 makes long values wrap at 445 pixels and grow in height.
        /// </summary>
        void AddTrackPropertyRow(TableLayoutPanel table, ref int rowIndex, string name, string value)
        {
            table.RowCount = rowIndex + 1; table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label nameLabel = new Label { Text = name, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 3, 12, 3), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = ThemeMutedText };
            Label valueLabel = new Label { Text = string.IsNullOrWhiteSpace(value) ? "—" : value, AutoSize = true, MaximumSize = new Size(445, 0), Dock = DockStyle.Top, Margin = new Padding(0, 3, 0, 3), Font = new Font("Segoe UI", 8.5f), ForeColor = ThemeText };
            table.Controls.Add(nameLabel, 0, rowIndex); table.Controls.Add(valueLabel, 1, rowIndex); rowIndex++;
        }

    }
}
