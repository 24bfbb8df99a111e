/*
 * Turns the physical track-folder rows from BuildFileInventoryPhysicalRows into labelled File
 * Index items, and provides the sorting and help dialog that go with them. Rows are grouped by
 * identity key to find which roots (Library, Active, Deactivated) hold the same content, and by
 * folder name to find same-named folders with different content. Each item gets a location, a
 * lifecycle status, one copy-relationship label and a joined issue list. The sort helpers rank
 * status, pick per-column text and break ties by folder, source and file path. The parameterless
 * ShowTrackFileInventory forwards an empty string to its overload.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        // Complete active + deactivated exact-folder inventory, read from the
        // physical folders so labels describe the real filesystem state.
        private List<TrackFileInventoryItem> BuildTrackFileInventoryItems()
        {
            // Materialised once so the two groupings and the main loop all work from the same set
            // of rows.
            List<TrackLibraryRow> physicalRows = BuildFileInventoryPhysicalRows().ToList();
            // Normalised, case-insensitive paths of every folder the Track Manager knows about;
            // null rows and blank paths are left out. A row whose normalised path is absent here
            // gets the "Not in Track Manager index" issue.
            HashSet<string> trackManagerPathLookup = new HashSet<string>(
                BuildPhysicalTrackManagerRows(trackManagerAllRows)
                    .Where(row => row != null && !string.IsNullOrWhiteSpace(row.PhysicalPath))
                    .Select(row => NormalizeTrackPath(row.PhysicalPath)),
                StringComparer.OrdinalIgnoreCase);
            // Copies that share one identity key, across all roots. The Library, Active and
            // Deactivated flags below are computed from this group, not from the current row
            // alone.
            Dictionary<string, List<TrackLibraryRow>> copiesByIdentity = physicalRows
                .GroupBy(row => FileInventoryIdentityKey(row), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
            // For each folder-name key, the distinct stable identity tokens found under that name.
            // Rows with a blank signature add no token. More than one token means the same name is
            // used by different content.
            Dictionary<string, HashSet<string>> identitiesByName = physicalRows
                .GroupBy(row => TrackMetadataKey(row == null ? "" : row.Folder), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => new HashSet<string>(
                    group.Where(row => row != null && !string.IsNullOrWhiteSpace(row.IdentitySignature))
                        .Select(row => StableIdentityToken(row.IdentitySignature)),
                    StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            List<TrackFileInventoryItem> result = new List<TrackFileInventoryItem>();
            foreach (TrackLibraryRow row in physicalRows)
            {
                // Null rows produce no item.
                if (row == null)
                {
                    continue;
                }
                string location = PhysicalSourceDisplay(row.PhysicalSource);
                // Root used only to build the relative path; any source other than Library or
                // Active is treated as the deactivated root.
                string root = string.Equals(row.PhysicalSource, "Library", StringComparison.OrdinalIgnoreCase)
                    ? savedTrackLibraryFolder
                    : (string.Equals(row.PhysicalSource, "Active", StringComparison.OrdinalIgnoreCase)
                        ? savedActiveTracksFolder
                        : savedDeactivatedTracksFolder);
                string identity = FileInventoryIdentityKey(row);
                List<TrackLibraryRow> sameIdentityCopies;
                // When the identity has no group, the row counts as its own only copy, so the
                // relationship falls through to "Single copy" unless a flag applies.
                if (!copiesByIdentity.TryGetValue(identity, out sameIdentityCopies))
                {
                    sameIdentityCopies = new List<TrackLibraryRow>(new[] { row });
                }
                // These flags describe where copies of this identity exist. A Library row whose
                // identity also sits in Active therefore still reports an Active copy.
                bool hasLibraryCopy = sameIdentityCopies.Any(item => string.Equals(item.PhysicalSource, "Library", StringComparison.OrdinalIgnoreCase));
                bool hasActiveCopy = sameIdentityCopies.Any(item => string.Equals(item.PhysicalSource, "Active", StringComparison.OrdinalIgnoreCase));
                bool hasDeactivatedCopy = sameIdentityCopies.Any(item => string.Equals(item.PhysicalSource, "Deactivated", StringComparison.OrdinalIgnoreCase));
                string sameName = TrackMetadataKey(row.Folder);
                HashSet<string> identitiesForName;
                string thisToken = StableIdentityToken(row.IdentitySignature);
                bool hasIntentionalVariant = false;
                // Starts from the row's own mismatch flag. It is replaced below only when its
                // folder name maps to more than one identity.
                bool itemHasContentMismatch = row.CopyMismatch;
                if (identitiesByName.TryGetValue(sameName, out identitiesForName) && identitiesForName.Count > 1)
                {
                    // A row with no token under a contested name cannot be matched to any
                    // identity, so it is always a mismatch.
                    if (thisToken.Length == 0)
                    {
                        itemHasContentMismatch = true;
                    }
                    else
                    {
                        // Every other identity under this name must form an acknowledged pair with
                        // this one. Example: tokens {A, B, C}, this row A, pair A–B acknowledged,
                        // A–C not; then mismatch is true and intentional is false.
                        bool allNamedIdentitiesAcknowledged = true;
                        foreach (string token in identitiesForName)
                        {
                            if (string.Equals(token, thisToken, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            if (IsIntentionalVariantPair(sameName, thisToken, token))
                            {
                                hasIntentionalVariant = true;
                            }
                            else
                            {
                                allNamedIdentitiesAcknowledged = false;
                            }
                        }
                        itemHasContentMismatch = !allNamedIdentitiesAcknowledged;
                        // Intentional variants are reported only when no unacknowledged pair
                        // remains, so a mismatch always outranks it.
                        hasIntentionalVariant = hasIntentionalVariant && allNamedIdentitiesAcknowledged;
                    }
                }
                // Label precedence: Different content, Intentional variants, Not archived, Active
                // + deactivated, Matched copy, Single copy. Example: one identity in Active and
                // Deactivated but not in Library gets "Not archived", not "Active + deactivated".
                string copyCheck = itemHasContentMismatch
                    ? "Different content"
                    : (hasIntentionalVariant
                        ? "Intentional variants"
                    : ((!hasLibraryCopy && (hasActiveCopy || hasDeactivatedCopy))
                            ? "Not archived"
                            : ((hasActiveCopy && hasDeactivatedCopy)
                                ? "Active + deactivated"
                                : (sameIdentityCopies.Count > 1 ? "Matched copy" : "Single copy"))));
                // Compared with the same normalisation used to build the lookup set, so
                // differences in case or path form do not cause false misses.
                bool physicalPathMissingFromTrackManagerIndex = !trackManagerPathLookup.Contains(NormalizeTrackPath(row.PhysicalPath));
                // File Index Status describes the physical folder's current
                // working-state location.
                string status = hasActiveCopy
                    ? "Active"
                    : (hasDeactivatedCopy ? "Deactivated" : "Archive Only");
                // Returns the INI problem text ("" when none) and separately says whether it was a
                // format issue.
                bool hasIniFormatIssue;
                string physicalIssue = FileInventoryIniIssue(row, row.PhysicalPath, out hasIniFormatIssue);
                List<string> issues = new List<string>();
                if (physicalIssue.Length > 0)
                {
                    issues.Add(physicalIssue);
                }
                if (itemHasContentMismatch)
                {
                    issues.Add("Content mismatch");
                }
                // Issues are derived from the chosen label, so only the winning relationship label
                // can add an issue.
                if (string.Equals(copyCheck, "Not archived", StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add("Not archived");
                }
                if (string.Equals(copyCheck, "Active + deactivated", StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add("Active + deactivated");
                }
                // The index-missing issue is not added when an INI format issue has been flagged
                // for this row.
                if (physicalPathMissingFromTrackManagerIndex && !hasIniFormatIssue)
                {
                    issues.Add("Not in Track Manager index");
                }
                // Written back onto the shared row object, so later users of the row see this
                // relative path.
                row.PhysicalRelativePath = SafeRelativeTrackPath(root, row.PhysicalPath);
                // Duplicate issue texts are removed case-insensitively when joined. Ratings of
                // zero or less show "Unrated"; a rating of 4 shows "4/5".
                result.Add(new TrackFileInventoryItem
                {
                    Source = location,
                    RelativeFolder = row.PhysicalRelativePath,
                    Venue = row.Venue ?? "",
                    Track = row.TrackVersion ?? "",
                    Folder = row.Folder ?? "",
                    Status = status,
                    CopyCheck = copyCheck,
                    Issue = string.Join("; ", issues.Distinct(StringComparer.OrdinalIgnoreCase)),
                    Length = row.TrackLengthDisplay,
                    Type = row.TrackType ?? "",
                    Surface = row.Surface ?? "",
                    Tags = row.TrackTags,
                    Creator = row.Creator ?? "",
                    Rating = row.Rating <= 0 ? "Unrated" : row.Rating.ToString(CultureInfo.InvariantCulture) + "/5",
                    FilePath = row.PhysicalPath ?? "",
                    HasIssue = issues.Count > 0,
                    HasIniIssue = hasIniFormatIssue,
                    PhysicalPath = row.PhysicalPath,
                    Row = row
                });
            }
            // Default File Explorer-like view: physical folder order,
            // regardless of whether a copy is Active, Deactivated, or Archive Only.
            return result.OrderBy(item => item.Folder, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Source, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.RelativeFolder, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Track, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Sorts status in lifecycle order rather than alphabetically: Active 0, Deactivated 1,
        /// Archive Only 2, any other value 3.
        /// </summary>
        private static int PhysicalFileIndexStatusRank(string status)
        {
            if (string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(status, "Deactivated", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(status, "Archive Only", StringComparison.OrdinalIgnoreCase)) return 2;
            return 3;
        }

        /// <summary>
        /// Text used for plain column sorting. A null item or an unknown property name gives "", so
        /// such items compare equal and are ordered by the tie-breaks. FilePath falls back to
        /// PhysicalPath when it is null.
        /// </summary>
        private static string PhysicalFileIndexSortText(TrackFileInventoryItem item, string propertyName)
        {
            if (item == null) return "";
            switch (propertyName ?? "")
            {
                case "Folder": return item.Folder ?? "";
                case "Source": return item.Source ?? "";
                case "Status": return item.Status ?? "";
                case "Issue": return item.Issue ?? "";
                case "RelativeFolder": return item.RelativeFolder ?? "";
                case "FilePath": return item.FilePath ?? item.PhysicalPath ?? "";
                case "Track": return item.Track ?? "";
                case "CopyCheck": return item.CopyCheck ?? "";
                case "Type": return item.Type ?? "";
                case "Surface": return item.Surface ?? "";
                case "Tags": return item.Tags ?? "";
                case "Creator": return item.Creator ?? "";
                case "Rating": return item.Rating ?? "";
                case "Length": return item.Length ?? "";
                default: return "";
            }
        }

        /// <summary>
        /// Status sorts by rank, and Length and Rating by the numeric values on Row (0 when the
        /// item or Row is missing) instead of their display text. All other columns compare
        /// culture-aware text, ignoring case.
        /// </summary>
        private static int ComparePhysicalFileIndexItems(TrackFileInventoryItem left, TrackFileInventoryItem right, string propertyName, ListSortDirection direction)
        {
            int result;
            if (string.Equals(propertyName, "Status", StringComparison.Ordinal))
            {
                result = PhysicalFileIndexStatusRank(left == null ? "" : left.Status).CompareTo(PhysicalFileIndexStatusRank(right == null ? "" : right.Status));
            }
            else if (string.Equals(propertyName, "Length", StringComparison.Ordinal))
            {
                double leftLength = left == null || left.Row == null ? 0.0 : left.Row.TrackLength;
                double rightLength = right == null || right.Row == null ? 0.0 : right.Row.TrackLength;
                result = leftLength.CompareTo(rightLength);
            }
            else if (string.Equals(propertyName, "Rating", StringComparison.Ordinal))
            {
                int leftRating = left == null || left.Row == null ? 0 : left.Row.Rating;
                int rightRating = right == null || right.Row == null ? 0 : right.Row.Rating;
                result = leftRating.CompareTo(rightRating);
            }
            else
            {
                result = StringComparer.CurrentCultureIgnoreCase.Compare(PhysicalFileIndexSortText(left, propertyName), PhysicalFileIndexSortText(right, propertyName));
            }

            // Tie-breaks run in the order folder, source, file path, and each one is skipped when
            // it is already the sorted column.
            if (result == 0 && !string.Equals(propertyName, "Folder", StringComparison.Ordinal))
            {
                result = StringComparer.CurrentCultureIgnoreCase.Compare(left == null ? "" : left.Folder, right == null ? "" : right.Folder);
            }
            if (result == 0 && !string.Equals(propertyName, "Source", StringComparison.Ordinal))
            {
                result = StringComparer.CurrentCultureIgnoreCase.Compare(left == null ? "" : left.Source, right == null ? "" : right.Source);
            }
            if (result == 0 && !string.Equals(propertyName, "FilePath", StringComparison.Ordinal))
            {
                result = StringComparer.CurrentCultureIgnoreCase.Compare(left == null ? "" : left.FilePath, right == null ? "" : right.FilePath);
            }
            // The sign is flipped after the tie-breaks, so descending order also reverses their
            // order.
            return direction == ListSortDirection.Descending ? -result : result;
        }

        /// <summary>
        /// Modal help window; the using block disposes it after ShowDialog returns.
        /// </summary>
        private void ShowTrackInventoryIssuesKey(Form owner)
        {
            using (Form key = new Form())
            {
                key.Text = "NR Season Generator v1.5 - Physical File Index Help";
                key.StartPosition = FormStartPosition.CenterParent;
                key.FormBorderStyle = FormBorderStyle.FixedDialog;
                key.MaximizeBox = false;
                key.MinimizeBox = false;
                key.ShowInTaskbar = false;
                key.AutoScaleMode = AutoScaleMode.Dpi;
                // Set before the child panels are created, because their sizes and positions are
                // computed from ClientSize.
                key.ClientSize = new Size(650, 600);
                key.BackColor = ThemeBackground;
                key.ForeColor = ThemeText;
                key.Font = Font;
                key.Icon = LoadAppIcon();
                key.ShowIcon = true;

                Panel accent = new Panel { Location = new Point(0, 0), Size = new Size(key.ClientSize.Width, 5), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = ThemeBrandRed };
                // Fixed 56-pixel footer anchored to the bottom. The scroll panel fills the space
                // between the 5-pixel accent strip and this footer.
                Panel buttonPanel = new Panel { Location = new Point(0, key.ClientSize.Height - 56), Size = new Size(key.ClientSize.Width, 56), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = ThemeSurface };
                // Placed 114 pixels from the footer's right edge and anchored right, so it stays
                // in the corner when the form is resized.
                Button ok = new Button { Text = "Close", Size = new Size(96, 32), Location = new Point(buttonPanel.Width - 114, 12), Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.OK };
                buttonPanel.Controls.Add(ok);
                Panel scroll = new Panel { Location = new Point(0, 5), Size = new Size(key.ClientSize.Width, buttonPanel.Top - 5), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AutoScroll = true, BackColor = ThemeBackground };
                Label title = new Label { Text = "PHYSICAL FILE INDEX HELP", AutoSize = true, Location = new Point(24, 20), Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold), ForeColor = ThemeHeaderText };
                scroll.Controls.Add(title);
                Label intro = new Label { Text = "Physical File Index is NRSG's File Explorer-style view of the actual track folders on disk. Use it to inspect physical copies, back up missing Archive copies, and safely review content mismatches.", AutoSize = false, Location = new Point(25, 55), Size = new Size(600, 48), ForeColor = ThemeMutedText };
                scroll.Controls.Add(intro);

                // Running vertical offset. Each help section or row helper places its control at y
                // and advances it through the ref parameter.
                int y = 116;
                AddGeneratorHelpSection(scroll, ref y, "CORE CONCEPTS", "What each row and column means");
                AddGeneratorHelpRow(scroll, ref y, "One row = one folder", "Every row is one exact physical track folder. Separate copies remain visible as separate rows.");
                AddGeneratorHelpRow(scroll, ref y, "Location", "Shows which managed root contains the exact folder: Archive Library, Active Tracks, or Deactivated Tracks.");
                AddGeneratorHelpRow(scroll, ref y, "Status", "Uses the normal NRSG lifecycle language: Active, Deactivated, or Archive Only.");
                AddGeneratorHelpRow(scroll, ref y, "File Relationship", "Describes how this exact folder relates to other physical copies. Color highlights states that deserve attention.");
                AddGeneratorHelpRow(scroll, ref y, "File Path", "Shows the complete physical folder path on disk. Right-click can also copy the full path.");

                AddGeneratorHelpSection(scroll, ref y, "SELECTION & RIGHT-CLICK", "File Explorer-style physical-file actions");
                AddGeneratorHelpRow(scroll, ref y, "Select multiple folders", "Click one row normally. Ctrl+click adds or removes individual rows. Shift+click selects the full range between two rows.");
                AddGeneratorHelpRow(scroll, ref y, "Clear selection", "Click empty space in the file table or the surrounding File Index surface to deselect all rows. Sorting keeps selected physical folders when they remain visible.");
                AddGeneratorHelpRow(scroll, ref y, "Open / Copy", "Right-click the selection to open exact folders, copy full paths, copy folder names, or inspect Properties.");
                AddGeneratorHelpRow(scroll, ref y, "Back Up to Archive", "For selected Active or Deactivated folders marked Not archived, NRSG can safely copy them to Archive Library\\NRSG Tracks. Sources are never moved or overwritten.");
                AddGeneratorHelpRow(scroll, ref y, "Resolve Content Mismatch", "For Different content, right-click one row to compare the same-named copies. You can acknowledge the exact pair as Intentional variants, open both folders, or preserve the working version as a separate normal Archive version without changing the original.");
                AddGeneratorHelpRow(scroll, ref y, "Review Intentional Variants", "Right-click an Intentional variants row to reopen the comparison, preserve the working version in Archive, or choose Treat as Mismatch Again to restore the unresolved warning.");

                AddGeneratorHelpSection(scroll, ref y, "FILE RELATIONSHIPS", "The one authoritative copy/relationship column");
                AddGeneratorHelpRow(scroll, ref y, "Single copy", "Only one physical copy of this track identity was found.");
                AddGeneratorHelpRow(scroll, ref y, "Matched copy", "Matching physical copies exist in more than one managed location.");
                AddGeneratorHelpRow(scroll, ref y, "Not archived", "An Active or Deactivated physical folder has no compatible Archive Library copy. It can be backed up from the right-click menu.");
                AddGeneratorHelpRow(scroll, ref y, "Active + deactivated", "Matching copies exist in both working-state folders at the same time.");
                AddGeneratorHelpRow(scroll, ref y, "Different content", "The same folder name is used by different track contents and the difference has not been acknowledged. NRSG keeps them separate and never overwrites or links them automatically.");
                AddGeneratorHelpRow(scroll, ref y, "Intentional variants", "The user confirmed that an exact same-named identity pair is intentionally different. The folders remain separate; this only clears the unresolved mismatch warning for that pair.");

                AddGeneratorHelpSection(scroll, ref y, "OTHER REVIEW STATES", "Useful filters that do not need another permanent column");
                AddGeneratorHelpRow(scroll, ref y, "INI / Type Problems", "Use the View filter to find missing or unreadable track.ini files and Unknown / INI Error tracks. Properties shows the exact folder details.");
                // One-pixel-wide spacer that leaves bottom margin below the last help row.
                Panel bottomSpacer = new Panel { Location = new Point(24, y), Size = new Size(1, 18), BackColor = ThemeBackground };
                scroll.Controls.Add(bottomSpacer);
                // Scroll height is taken from the final y, so every added row can be reached.
                scroll.AutoScrollMinSize = new Size(0, y + 20);

                key.Controls.Add(scroll);
                key.Controls.Add(buttonPanel);
                key.Controls.Add(accent);
                // Both accept and cancel point to Close, so either Enter or Esc dismisses the
                // dialog.
                key.AcceptButton = ok;
                key.CancelButton = ok;
                ApplyDarkTheme(key);
                // Set again after ApplyDarkTheme so these three panels end up with these colours,
                // whatever the theme pass assigned.
                accent.BackColor = ThemeBrandRed; buttonPanel.BackColor = ThemeSurface; scroll.BackColor = ThemeBackground;
                // Help rows and section stripes are recognised by the Tag strings checked below.
                // Only direct children of the scroll panel are visited.
                foreach (Control control in scroll.Controls)
                {
                    Panel panel = control as Panel;
                    if (panel != null)
                    {
                        string tag = Convert.ToString(panel.Tag, CultureInfo.InvariantCulture) ?? "";
                        if (string.Equals(tag, "GeneratorHelpRow", StringComparison.Ordinal)) panel.BackColor = ThemeInput;
                        else if (string.Equals(tag, "GeneratorHelpSectionStripe", StringComparison.Ordinal)) panel.BackColor = ThemeBrandRed;
                    }
                }
                // Shown modally over owner, which blocks the caller until the dialog closes.
                key.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Convenience overload that passes an empty string to the main overload.
        /// </summary>
        private void ShowTrackFileInventory() { ShowTrackFileInventory(""); }
    }
}
