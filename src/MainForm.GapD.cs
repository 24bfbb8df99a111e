using System;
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
        // Group D: Physical File Index (gaps.md sections 2(c) and 6)

        /// <summary>
        /// Returns one row per track folder found on disk under the Archive Library, Active and
        /// Deactivated roots, each carrying that folder's own identity signature. A folder the Track
        /// Manager index knows copies its metadata; any other folder is read from disk like a new
        /// scan row, so it still shows up (as "Not in Track Manager index").
        /// </summary>
        private IEnumerable<TrackLibraryRow> BuildFileInventoryPhysicalRows()
        {
            foreach (KeyValuePair<string, string> root in new[]
            {
                new KeyValuePair<string, string>("Library", savedTrackLibraryFolder),
                new KeyValuePair<string, string>("Active", savedActiveTracksFolder),
                new KeyValuePair<string, string>("Deactivated", savedDeactivatedTracksFolder)
            })
            {
                if (string.IsNullOrWhiteSpace(root.Value) || !Directory.Exists(root.Value)) continue;
                foreach (PhysicalTrackCandidate candidate in BuildPhysicalTrackCandidates(DistinctTrackPaths(FindTrackFolders(root.Value, null, root.Key)), root.Key))
                {
                    // Each row stands for exactly this folder, so only its own location path is kept.
                    string libraryPath = string.Equals(root.Key, "Library", StringComparison.OrdinalIgnoreCase) ? candidate.Path : null;
                    string activePath = string.Equals(root.Key, "Active", StringComparison.OrdinalIgnoreCase) ? candidate.Path : null;
                    string deactivatedPath = string.Equals(root.Key, "Deactivated", StringComparison.OrdinalIgnoreCase) ? candidate.Path : null;
                    TrackLibraryRow indexed;
                    // The indexed row is cloned so the Track Manager's own row is never changed here.
                    TrackLibraryRow row = TryGetTrackManagerRowByPath(candidate.Path, out indexed)
                        ? CloneTrackLibraryRow(indexed)
                        : CreateTrackLibraryRow(candidate.Folder, libraryPath, activePath, deactivatedPath, libraryPath == null ? "Unknown" : CreatorFromLibraryPath(root.Value, libraryPath), null, candidate.IdentitySignature);
                    row.Folder = candidate.Folder;
                    row.LibraryPath = libraryPath;
                    row.ActivePath = activePath;
                    row.DeactivatedPath = deactivatedPath;
                    row.PhysicalSource = root.Key;
                    row.PhysicalPath = candidate.Path;
                    row.IdentitySignature = candidate.IdentitySignature;
                    row.PhysicalCopyCount = 1;
                    row.IsPhysicalCopyProjection = true;
                    UpdateTrackRowAvailability(row);
                    yield return row;
                }
            }
        }

        /// <summary>
        /// Equal for every physical copy of one track wherever it sits: the folder key plus the
        /// identity token, or the folder key alone when the folder has no identity signature.
        /// </summary>
        private string FileInventoryIdentityKey(TrackLibraryRow row)
        {
            return TrackMetadataKey(row);
        }

        /// <summary>
        /// Returns a short INI/type problem for one physical folder, or "" when its track.ini reads
        /// and the row has a known type and a track length. Any problem sets hasIniFormatIssue,
        /// which drives the "INI / Type Problems" view.
        /// </summary>
        private string FileInventoryIniIssue(TrackLibraryRow row, string path, out bool hasIniFormatIssue)
        {
            string iniPath = Path.Combine(path, "track.ini");
            string issue = "";
            if (!File.Exists(iniPath))
            {
                issue = "Missing track.ini";
            }
            else
            {
                try { IniData.Load(iniPath); }
                catch { issue = "Unreadable track.ini"; }
            }
            if (issue.Length == 0 && string.Equals(NormalizeManagerTrackType(row.TrackType), UnknownManagerTrackType, StringComparison.OrdinalIgnoreCase))
            {
                issue = "Unknown track type";
            }
            // The Length column shows "INI ERROR" for the same rows.
            if (issue.Length == 0 && !(row.TrackLength > 0.0))
            {
                issue = "INI error: no track length";
            }
            hasIniFormatIssue = issue.Length > 0;
            return issue;
        }

        /// <summary>
        /// Shows the selected copy beside its preferred same-named peer and offers the content
        /// mismatch actions: acknowledge or withdraw the exact pair as Intentional variants, open
        /// both folders, or preserve the working version as a separate Archive version. Both
        /// folders stay untouched. Returns true when anything changed, so the caller rebuilds the
        /// index.
        /// </summary>
        private bool ShowContentMismatchResolver(IWin32Window owner, TrackFileInventoryItem item, List<TrackFileInventoryItem> allItems)
        {
            bool intentional = string.Equals(item.CopyCheck, "Intentional variants", StringComparison.OrdinalIgnoreCase);
            string caption = intentional ? "Review Intentional Variants" : "Resolve Content Mismatch";
            TrackFileInventoryItem peer = PreferredContentMismatchPeer(item, allItems);
            if (peer == null)
            {
                MessageBox.Show(owner, "No other folder named '" + item.Folder + "' was found. Close the File Index, click Refresh Tracks and try again.", caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Empty when the pair cannot be acknowledged, for example when either copy has no
            // identity signature or both have the same one.
            string pairKey = IntentionalVariantPairKey(item, peer);
            bool acknowledged = pairKey.Length > 0 && trackManagerIntentionalVariantPairs.Contains(pairKey);
            // The working version is whichever copy sits in Active or Deactivated Tracks.
            TrackFileInventoryItem working = new[] { item, peer }.FirstOrDefault(copy => !string.Equals(copy.Source, "Archive Library", StringComparison.OrdinalIgnoreCase));
            bool changed = false;
            bool busy = false;

            using (Form resolver = new Form())
            {
                resolver.Text = "NR Season Generator v1.5 - " + caption;
                resolver.StartPosition = FormStartPosition.CenterParent;
                resolver.FormBorderStyle = FormBorderStyle.FixedDialog;
                resolver.MaximizeBox = false;
                resolver.MinimizeBox = false;
                resolver.ShowInTaskbar = false;
                resolver.AutoScaleMode = AutoScaleMode.Dpi;
                resolver.ClientSize = new Size(980, 620);
                resolver.BackColor = ThemeBackground;
                resolver.ForeColor = ThemeText;
                resolver.Font = Font;
                resolver.Icon = LoadAppIcon();
                resolver.ShowIcon = true;

                Panel accent = new Panel { Location = new Point(0, 0), Size = new Size(resolver.ClientSize.Width, 5), BackColor = ThemeBrandRed };
                Label title = new Label { Text = caption.ToUpperInvariant(), AutoSize = true, Location = new Point(24, 20), Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold), ForeColor = ThemeHeaderText };
                Label intro = new Label
                {
                    Text = "Two folders named '" + item.Folder + "' hold different track contents. NRSG keeps them separate and never overwrites or links them. "
                        + (acknowledged
                            ? "This exact pair is acknowledged as Intentional variants; Treat as Mismatch Again restores the unresolved warning."
                            : "Mark as Intentional Variants clears the warning for this exact pair only, or preserve the working version as a separate Archive version."),
                    AutoSize = false,
                    Location = new Point(25, 55),
                    Size = new Size(930, 44),
                    ForeColor = ThemeMutedText
                };

                // The buttons flow right to left, so Close, added first, sits at the far right.
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(12, 14, 12, 0), BackColor = ThemeSurface };
                Button close = MakeButton(actions, "Close", 0, 0, 84);
                close.DialogResult = DialogResult.OK;
                Button preserve = MakeButton(actions, "Preserve Working Version in Archive", 0, 0, 236);
                Button openBoth = MakeButton(actions, "Open Both Folders", 0, 0, 132);
                Button treatAgain = MakeButton(actions, "Treat as Mismatch Again", 0, 0, 172);
                Button markIntentional = MakeButton(actions, "Mark as Intentional Variants", 0, 0, 196);
                markIntentional.Enabled = pairKey.Length > 0 && !acknowledged;
                treatAgain.Enabled = acknowledged;
                preserve.Enabled = working != null;

                // One scrolling property pane per copy, filled by the Track Properties row helpers.
                Func<TrackFileInventoryItem, string, int, Panel> buildCopyPane = (copy, heading, x) =>
                {
                    Panel pane = new Panel { Location = new Point(x, 108), Size = new Size(456, resolver.ClientSize.Height - actions.Height - 120), AutoScroll = true, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(12) };
                    TableLayoutPanel table = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 0, Dock = DockStyle.Top, Margin = Padding.Empty };
                    table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
                    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    pane.Controls.Add(table);
                    int propertyRow = 0;
                    AddTrackPropertySection(table, ref propertyRow, heading);
                    string identity = copy.Row == null ? "" : StableIdentityToken(copy.Row.IdentitySignature);
                    foreach (string[] field in new[]
                    {
                        new[] { "Location", copy.Source },
                        new[] { "Status", copy.Status },
                        new[] { "File Relationship", copy.CopyCheck },
                        new[] { "Folder Location", copy.RelativeFolder },
                        new[] { "Full Path", copy.PhysicalPath },
                        new[] { "Identity", identity.Length == 0 ? "No stable track-content signature" : identity },
                        new[] { "Track / Version", copy.Track },
                        new[] { "Venue", copy.Venue },
                        new[] { "Length", copy.Length },
                        new[] { "Type", copy.Type },
                        new[] { "Surface", copy.Surface },
                        new[] { "Creator", copy.Creator },
                        new[] { "Rating", copy.Rating },
                        new[] { "Issues", copy.Issue }
                    })
                    {
                        AddTrackPropertyRow(table, ref propertyRow, field[0], field[1]);
                    }
                    return pane;
                };

                markIntentional.Click += (sender, args) =>
                {
                    trackManagerIntentionalVariantPairs.Add(pairKey);
                    SavePreferences();
                    changed = true;
                    resolver.Close();
                };
                treatAgain.Click += (sender, args) =>
                {
                    trackManagerIntentionalVariantPairs.Remove(pairKey);
                    SavePreferences();
                    changed = true;
                    resolver.Close();
                };
                openBoth.Click += (sender, args) =>
                {
                    OpenManagerPath(item.PhysicalPath);
                    OpenManagerPath(peer.PhysicalPath);
                };
                preserve.Click += async (sender, args) =>
                {
                    // The buttons stay disabled and the window stays open until the copy ends.
                    busy = true;
                    actions.Enabled = false;
                    ArchiveBackupResult result = await BackUpPhysicalTrackToArchiveCoreAsync(working.Row, working.PhysicalPath, separateContentMismatchCopy: true);
                    busy = false;
                    actions.Enabled = true;
                    changed |= result.Success;
                    MessageBox.Show(resolver, result.Message, "Preserve Working Version in Archive", MessageBoxButtons.OK, result.Success || result.AlreadyArchived ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                };
                resolver.FormClosing += (sender, args) => args.Cancel = busy;

                resolver.Controls.AddRange(new Control[] { accent, title, intro, buildCopyPane(item, "Selected Copy", 24), buildCopyPane(peer, "Same-Named Copy", 500), actions });
                resolver.AcceptButton = close;
                resolver.CancelButton = close;
                ApplyDarkTheme(resolver);
                // The theme pass paints every panel with the surface colour, so the accent strip is
                // restored afterwards.
                accent.BackColor = ThemeBrandRed;
                resolver.ShowDialog(owner);
            }
            return changed;
        }

        /// <summary>
        /// Shows the Physical File Index help over the File Index dialog, which is the active form
        /// when its Help button is clicked.
        /// </summary>
        private void ShowTrackManagerHelp()
        {
            ShowTrackInventoryIssuesKey(ActiveForm ?? this);
        }
    }
}
