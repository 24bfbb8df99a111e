/*
 * Runs xUnit tests against the Track Manager tab of MainForm, with real track folders built on
 * disk for each test. The tests drive the UI through its buttons, combo boxes, menus and dialogs.
 * Private fields and methods are read or called by name through UiTest and reflection. Each test
 * writes its folder preferences before the form is shown, then calls Open to select the tab. After
 * any step that starts background work or a deferred redraw, it calls WaitIdle before asserting.
 * Modal dialogs are answered by Answer, which must be armed before the click that opens the
 * dialog, because ShowDialog blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace NR2003SeasonBuilder.Tests
{
    /// <summary>
    /// The Track Manager tab: setup, scan, start-up from the cached index, views, Cards/List,
    /// filters, venue cards and the mouse wheel, each started from its control on track folders
    /// made here; then the rules they rest on.
    /// </summary>
    public class TrackManagerTabTests
    {
        /// <summary>
        /// Archive/<pack>/<track> with four tracks, Active holding a copy of bristol, and an empty
        /// Deactivated folder.
        /// </summary>
        private sealed class Library
        {
            /// <summary>
            /// A fresh root per instance keeps each test's folders apart from every other test's.
            /// </summary>
            public readonly string Root = TestTracks.NewRoot();
            public string Archive { get { return Path.Combine(Root, "Archive"); } }
            public string Active { get { return Path.Combine(Root, "Active"); } }
            public string Deactivated { get { return Path.Combine(Root, "Deactivated"); } }

            public Library()
            {
                // Daytona and bristol share a pack, so one archive folder holds two tracks that
                // later become separate venues.
                TestTracks.Make(Path.Combine(Archive, "Speedway Pack"), "daytona", "Daytona International Speedway", "Daytona Beach", "FL", 2.5, 4);
                TestTracks.Make(Path.Combine(Archive, "Speedway Pack"), "bristol", "Bristol Motor Speedway", "Bristol", "TN", 0.533, 0);
                foreach (string folder in new[] { "daytona", "bristol" })
                    File.WriteAllText(Path.Combine(Archive, "Speedway Pack", folder, "readme.txt"), "Track created by Oval Works\r\n");
                TestTracks.Make(Path.Combine(Archive, "Dirt Pack"), "eldora", "Eldora Dirt Speedway", "Rossburg", "OH", 0.5, 0, dirt: true);
                TestTracks.Make(Path.Combine(Archive, "Fantasy Pack"), "fantasy_ring", "Fantasy Ring Speedway", "Nowhere", "CA", 1.2, 2);
                // The Active bristol is made with the same values as the archive one. The tests
                // still count four rows, not five, so this copy does not add a row of its own.
                TestTracks.Make(Active, "bristol", "Bristol Motor Speedway", "Bristol", "TN", 0.533, 0);
                Directory.CreateDirectory(Deactivated);
            }

            public void WritePreferences()
            {
                // Preferences are tab-separated key and value lines. Because a mode is saved here,
                // the tab opens straight into the browser instead of the setup dialog that the
                // first test expects.
                File.WriteAllLines(PortableDataStore.PathFor("preferences.txt"), new[]
                {
                    "TRACKLIBRARYFOLDER\t" + Archive, "ACTIVETRACKSFOLDER\t" + Active,
                    "DEACTIVATEDTRACKSFOLDER\t" + Deactivated, "TRACKMANAGERMODE\tCustom"
                });
            }
        }

        [Fact]
        public void TrackManagerTabOpensSetupUntilAModeIsSavedAndSeasonOnlyReturnsToTheGenerator()
        {
            Library library = new Library();
            // No preferences are written in this test, so the first visit to the tab must show the
            // setup dialog.
            UiTest.Run(form =>
            {
                TabControl tabs = form.Controls.OfType<TabControl>().Single();
                bool setupShown = false;
                // The handler is armed before the tab is selected, because the setup dialog is
                // modal and blocks the selection call until it closes.
                Answer("Set Up Track Manager", dialog =>
                {
                    setupShown = true;
                    // The boxes are taken in control order: archive, active, then deactivated. The
                    // deactivated box is filled only after Custom Destination is chosen.
                    TextBox[] boxes = All<TextBox>(dialog).ToArray();
                    boxes[0].Text = library.Archive;
                    boxes[1].Text = library.Active;
                    All<RadioButton>(dialog).Single(radio => radio.Text == "Custom Destination").Checked = true;
                    boxes[2].Text = library.Deactivated;
                    ButtonNamed(dialog, "Save Preferences").PerformClick();
                });
                tabs.SelectedIndex = 1;
                WaitIdle(form);

                Assert.True(setupShown);
                Assert.Equal(1, tabs.SelectedIndex);
                string[] preferences = File.ReadAllLines(PortableDataStore.PathFor("preferences.txt"));
                Assert.Contains("TRACKLIBRARYFOLDER\t" + library.Archive, preferences);
                Assert.Contains("TRACKMANAGERMODE\tCustom", preferences);
                // Four rows for five track folders: the Active copy of bristol does not add a row.
                Assert.Equal(4, Rows(form).Count);

                Answer("Track Manager Preferences", dialog =>
                {
                    All<RadioButton>(dialog).Single(radio => radio.Text == "Use Season Generator Only").Checked = true;
                    ButtonNamed(dialog, "Save Preferences").PerformClick();
                });
                ButtonNamed(form, "Preferences").PerformClick();
                // Choosing Season Generator Only sends the user back to the first tab at once, and
                // the mode is saved as SeasonOnly.
                Assert.Equal(0, tabs.SelectedIndex);
                Assert.Contains("TRACKMANAGERMODE\tSeasonOnly", File.ReadAllLines(PortableDataStore.PathFor("preferences.txt")));
            });
        }

        [Fact]
        public void NewFoldersSavedInPreferencesDropTheOldIndexBeforeTheRescan()
        {
            Library library = new Library();
            // The same bristol, now in another archive without its readme: the Active copy is
            // unchanged, so only a dropped index stops its old creator from being reused.
            string other = TestTracks.NewRoot();
            TestTracks.Make(Path.Combine(other, "Other Pack"), "bristol", "Bristol Motor Speedway", "Bristol", "TN", 0.533, 0);
            UiTest.Run(form =>
            {
                Open(form);
                // The creator comes from bristol's readme in the first archive. That readme is
                // absent from the other archive.
                Assert.Equal("Oval Works", Rows(form).Single(row => row.Folder == "bristol").Creator);
                Answer("Track Manager Preferences", dialog =>
                {
                    // The first text box in the preferences dialog is the Track Archive Library
                    // folder.
                    All<TextBox>(dialog).First().Text = other;
                    ButtonNamed(dialog, "Save Preferences").PerformClick();
                });
                ButtonNamed(form, "Preferences").PerformClick();
                WaitIdle(form);

                // Only the other archive's bristol is left, and its library path now points there.
                TrackLibraryRow bristol = Rows(form).Single();
                Assert.Equal(Path.Combine(other, "Other Pack", "bristol"), bristol.LibraryPath);
                Assert.NotEqual("Oval Works", bristol.Creator);
                // Field 3 of the last performance log line is the reused-row count, as the column
                // comment further down lists. Zero shows that no row from the old index was
                // carried over.
                Assert.Equal("0", File.ReadAllLines(Path.Combine(PortableDataStore.LogsDirectory, "track_manager_performance.log")).Last().Split('\t')[3]);
            }, library.WritePreferences);
        }

        [Fact]
        public void RefreshTracksScansWithProgressAndWritesTheIndexFiles()
        {
            Library library = new Library();
            UiTest.Run(form =>
            {
                Open(form);
                // The new track is added after the first load, so only the Refresh Tracks scan can
                // find it.
                TestTracks.Make(library.Active, "texas", "Texas Motor Speedway", "Fort Worth", "TX", 1.5, 2);
                ProgressBar progress = UiTest.Field<ProgressBar>(form, "trackManagerProgress");
                ToolStripProgressBar statusProgress = UiTest.Field<ToolStripProgressBar>(form, "statusProgress");
                // Waiting for the status bar progress to hide after the first load means any later
                // appearance comes from the refresh.
                UiTest.WaitFor(() => !statusProgress.Visible);
                bool progressShown = false, statusProgressShown = false;
                // The handlers record whether either bar was ever shown, since both are hidden
                // again by the time the scan has ended.
                progress.VisibleChanged += delegate { progressShown |= progress.Visible; };
                statusProgress.VisibleChanged += delegate { statusProgressShown |= statusProgress.Visible; };
                ButtonNamed(form, "Refresh Tracks").PerformClick();
                WaitIdle(form);
                Assert.True(progressShown && statusProgressShown);

                Assert.Contains(Rows(form), row => row.Folder == "texas");
                Assert.False(progress.Visible);
                // Five versions: the four archive tracks plus the new Active texas.
                Assert.StartsWith("Track Manager loaded 5 versions", UiTest.Field<ToolStripStatusLabel>(form, "statusLabel").Text);
                UiTest.WaitFor(() => !statusProgress.Visible);
                Assert.Contains("texas", File.ReadAllText(PortableDataStore.PathFor("track_metadata.json")));
                Assert.Contains(Path.Combine(library.Active, "texas"), File.ReadAllText(Path.Combine(PortableDataStore.CacheDirectory, "track_manager_cache.tsv")));
                // One log line for the scan on the first visit and one for the refresh.
                Assert.Equal(2, File.ReadAllLines(Path.Combine(PortableDataStore.LogsDirectory, "track_manager_performance.log")).Length);
            }, library.WritePreferences);
        }

        [Fact]
        public void StartUpLoadsTheCachedIndexWithSplashProgressAndTheFirstVisitFindsFolderChanges()
        {
            Library library = new Library();
            string saved = TestTracks.NewRoot();
            // The first run only builds and caches an index. Its data files are then copied aside,
            // so the second run can start from that cache.
            UiTest.Run(form =>
            {
                Open(form);
                foreach (string file in Directory.GetFiles(PortableDataStore.DataDirectory, "*", SearchOption.AllDirectories))
                    CopyInto(file, PortableDataStore.DataDirectory, saved);
            }, library.WritePreferences);
            // Texas is added after the cache was written, so the cached index cannot know about
            // it.
            TestTracks.Make(library.Active, "texas", "Texas Motor Speedway", "Fort Worth", "TX", 1.5, 2);

            List<KeyValuePair<int, string>> splash = new List<KeyValuePair<int, string>>();
            UiTest.Run(form =>
            {
                // The reporter is cleared once the form is running, so later progress reports do
                // not add to the splash list being checked.
                Program.StartupProgressReporter = null;
                // A report between 80 and 94 percent with this message shows that the cached index
                // was loaded during start-up, before the form appeared.
                Assert.Contains(splash, report => report.Key >= 80 && report.Key <= 94 && report.Value.StartsWith("Preloading Track Manager..."));
                // Four rows and rendered cards exist before the tab is ever selected, so they came
                // from the cache, not from a scan.
                Assert.Equal(4, Rows(form).Count);
                Assert.NotEmpty(UiTest.Field<Panel>(form, "trackVenuePanel").Controls.Cast<Control>());

                TabControl tabs = form.Controls.OfType<TabControl>().Single();
                tabs.SelectedIndex = 1;
                // The preloaded page must sit inside the tab control, not beside it.
                TabPage page = tabs.TabPages[1];
                // The page's origin on screen must match its Location measured from the tab
                // control, which holds only when the page is the tab control's child.
                Assert.Equal(tabs.PointToScreen(page.Location), page.PointToScreen(Point.Empty));
                // The first visit checks the folders against the cached index and picks up texas
                // without a Refresh Tracks click.
                UiTest.WaitFor(() => Rows(form).Any(row => row.Folder == "texas"));
                WaitIdle(form);
                Assert.True(UiTest.Field<bool>(form, "trackManagerInventoryVerifiedThisSession"));
            }, () =>
            {
                foreach (string file in Directory.GetFiles(saved, "*", SearchOption.AllDirectories))
                    CopyInto(file, saved, PortableDataStore.DataDirectory);
                // This setup puts the saved files back into the data directory and installs a
                // reporter that records every splash step for the check above.
                Program.StartupProgressReporter = (percent, message) => splash.Add(new KeyValuePair<int, string>(percent, message));
            });
        }

        [Fact]
        public void ViewSelectorSwitchesFoldersAndEachViewKeepsItsExpandedVenue()
        {
            Library library = new Library();
            UiTest.Run(form =>
            {
                Open(form);
                string daytona = VenueOf(form, "daytona");
                // Daytona's venue is expanded in the Library view before any switch, to test that
                // the state comes back later.
                UiTest.Call(form, "OpenTrackVenue", daytona);
                ComboBox selector = All<ComboBox>(form).Single(combo => combo.Name == "TrackManagerViewSelector");
                TextBox stats = All<TextBox>(form).Single(box => box.Name == "TrackManagerInfoStrip");

                selector.SelectedIndex = 1;
                WaitIdle(form);
                Assert.Equal("Active", UiTest.Field<string>(form, "trackManagerViewMode"));
                // Only the Active copy of bristol is in the Active folder, so that view has one
                // venue and one track.
                Assert.StartsWith("Active view  •  Venues: 1  •  Tracks: 1", stats.Text);
                selector.SelectedIndex = 2;
                WaitIdle(form);
                Assert.StartsWith("Deactivated view  •  Venues: 0  •  Tracks: 0", stats.Text);

                selector.SelectedIndex = 0;
                WaitIdle(form);
                Assert.StartsWith("Library view  •  Venues: 4  •  Tracks: 4", stats.Text);
                // After visiting Active and Deactivated, the Library view still has daytona's
                // venue expanded.
                Assert.True((bool)UiTest.Call(form, "IsTrackVenueExpanded", daytona));
            }, library.WritePreferences);
        }

        [Fact]
        public void CardsAndListButtonsSwitchBetweenVenueCardsAndTheListGrid()
        {
            Library library = new Library();
            UiTest.Run(form =>
            {
                Open(form);
                Panel cards = UiTest.Field<Panel>(form, "trackVenuePanel");
                DataGridView list = UiTest.Field<DataGridView>(form, "trackVenueListGrid");

                ButtonNamed(form, "List").PerformClick();
                WaitIdle(form);
                Assert.True(list.Visible);
                Assert.False(cards.Visible);
                // The list grid has one row per venue, and each of the four tracks is its own
                // venue here.
                Assert.Equal(4, list.Rows.Count);

                ButtonNamed(form, "Cards").PerformClick();
                WaitIdle(form);
                Assert.True(cards.Visible);
                Assert.False(list.Visible);
                Assert.Equal(4, cards.Controls.Count);
            }, library.WritePreferences);
        }

        [Fact]
        public void SearchAndDirtFilterNarrowTheBrowserAndClearFiltersRestoresIt()
        {
            Library library = new Library();
            UiTest.Run(form =>
            {
                Open(form);
                TextBox stats = All<TextBox>(form).Single(box => box.Name == "TrackManagerInfoStrip");
                UiTest.Field<TextBox>(form, "trackManagerSearch").Text = "speedway";
                WaitIdle(form);
                // Every track name contains "Speedway", so the search alone keeps all four.
                Assert.Contains("Tracks: 4", stats.Text);
                ButtonNamed(form, "Dirt").PerformClick();
                WaitIdle(form);
                // The dirt filter then narrows the result to eldora alone, the only track made
                // with dirt set.
                Assert.Contains("Venues: 1  •  Tracks: 1", stats.Text);

                ButtonNamed(form, "Clear Filters").PerformClick();
                WaitIdle(form);
                Assert.Equal("", UiTest.Field<TextBox>(form, "trackManagerSearch").Text);
                Assert.False(UiTest.Field<bool>(form, "trackManagerDirtSurfaceOnly"));
                Assert.Contains("Venues: 4  •  Tracks: 4", stats.Text);
            }, library.WritePreferences);
        }

        [Fact]
        public void VenueCardOpensItsVersionGridAndItsMenuRenamesMergesAndRestores()
        {
            Library library = new Library();
            UiTest.Run(form =>
            {
                Open(form);
                string daytona = VenueOf(form, "daytona");
                Panel panel = UiTest.Field<Panel>(form, "trackVenuePanel");
                // Cards are found by their Tag, which holds the effective venue key.
                Func<string, Control> card = venue => panel.Controls.Cast<Control>().Single(control => (string)control.Tag == venue);
                // Control.OnClick is protected, so reflection raises the card's click the way a
                // mouse click would.
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(card(daytona), new object[] { EventArgs.Empty });
                DataGridView versions = UiTest.Field<DataGridView>(form, "trackVersionGrid");
                Assert.True(versions.Visible);
                Assert.Equal(new[] { "daytona" }, versions.Rows.Cast<DataGridViewRow>().Select(row => ((TrackLibraryRow)row.DataBoundItem).Folder).ToArray());

                Answer("Rename Venue Card", dialog =>
                {
                    All<TextBox>(dialog).First().Text = "Beach Oval";
                    ButtonNamed(dialog, "Save").PerformClick();
                });
                MenuItem(card(daytona), "Rename Venue Card...").PerformClick();
                WaitIdle(form);
                Assert.Contains(All<Label>(card(daytona)), label => label.Text == "Beach Oval");
                // The custom title is stored under a per-venue key, with the space written as %20.
                Assert.Contains("VENUECARDTITLE:daytona\tBeach%20Oval", File.ReadAllLines(PortableDataStore.PathFor("preferences.txt")));
                MenuItem(card(daytona), "Copy Venue Title").PerformClick();
                Assert.Equal("Beach Oval", Clipboard.GetText());
                MenuItem(card(daytona), "Restore Default Venue Title").PerformClick();
                WaitIdle(form);
                // Restoring the default title removes every venue title line from the preferences.
                Assert.DoesNotContain(File.ReadAllLines(PortableDataStore.PathFor("preferences.txt")), line => line.StartsWith("VENUECARDTITLE:"));

                string eldora = VenueOf(form, "eldora");
                string bristol = VenueOf(form, "bristol");
                Answer("Merge Venue Card", dialog =>
                {
                    ComboBox target = All<ComboBox>(dialog).Single();
                    // The merge target is picked by matching each combo item's text to bristol's
                    // venue key.
                    target.SelectedItem = target.Items.Cast<object>().Single(item => item.ToString() == bristol);
                    ButtonNamed(dialog, "Merge").PerformClick();
                });
                MenuItem(card(eldora), "Merge Venue Card...").PerformClick();
                WaitIdle(form);
                // Merging eldora into bristol leaves three cards, and the merge is stored in the
                // preferences.
                Assert.Equal(3, panel.Controls.Count);
                Assert.Contains(File.ReadAllLines(PortableDataStore.PathFor("preferences.txt")), line => line.StartsWith("VENUECARDMERGE:"));

                Answer("Restore Automatic Venue Grouping", dialog => ButtonNamed(dialog, "Restore").PerformClick());
                MenuItem(card(bristol), "Restore Automatic Venue Grouping").PerformClick();
                WaitIdle(form);
                // Restoring automatic grouping brings back all four cards and removes every stored
                // merge.
                Assert.Equal(4, panel.Controls.Count);
                Assert.DoesNotContain(File.ReadAllLines(PortableDataStore.PathFor("preferences.txt")), line => line.StartsWith("VENUECARDMERGE:"));
            }, library.WritePreferences);
        }

        [Fact]
        public void MouseWheelOverTheVenuePanelScrollsItSmoothly()
        {
            string root = TestTracks.NewRoot();
            string[] names = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliet", "Kilo", "Lima" };
            for (int i = 0; i < names.Length; i++)
                TestTracks.Make(Path.Combine(root, "Archive", "Pack"), names[i].ToLowerInvariant(), names[i] + " Motor Speedway", names[i] + "ville", "OH", 1.0 + i / 10.0, 1);
            Directory.CreateDirectory(Path.Combine(root, "Active"));
            Directory.CreateDirectory(Path.Combine(root, "Deactivated"));
            UiTest.Run(form =>
            {
                Open(form);
                Panel panel = UiTest.Field<Panel>(form, "trackVenuePanel");
                // AutoScrollPosition is negative while the panel is scrolled, so it is negated to
                // read the offset. It starts at zero.
                Assert.Equal(0, -panel.AutoScrollPosition.Y);
                // The form's wheel handling acts only while the form is the active window.
                MakeActive(form);
                // The cursor is put over the panel's centre so the wheel is taken as aimed at the
                // panel.
                Cursor.Position = panel.PointToScreen(new Point(panel.Width / 2, panel.Height / 2));
                // Message 522 is the Win32 mouse wheel message. The high word of wParam carries
                // the wheel delta, here -120, one notch toward the user.
                Message wheel = Message.Create(panel.Handle, 522, new IntPtr(-120 << 16), IntPtr.Zero);

                // The form acts as a message filter; returning true means it took the wheel
                // message itself.
                Assert.True(form.PreFilterMessage(ref wheel));
                // The scroll is animated by a timer, so the position is read only after the timer
                // has stopped.
                UiTest.WaitFor(() => !UiTest.Field<Timer>(form, "trackManagerScrollTimer").Enabled);
                Assert.Equal(58, -panel.AutoScrollPosition.Y);
            }, () => File.WriteAllLines(PortableDataStore.PathFor("preferences.txt"), new[]
            {
                "TRACKLIBRARYFOLDER\t" + Path.Combine(root, "Archive"), "ACTIVETRACKSFOLDER\t" + Path.Combine(root, "Active"),
                "DEACTIVATEDTRACKSFOLDER\t" + Path.Combine(root, "Deactivated"), "TRACKMANAGERMODE\tCustom"
            }));
        }

        [Fact]
        public void PreferencePathsMustExistAndNotOverlap()
        {
            Library library = new Library();
            Directory.CreateDirectory(Path.Combine(library.Root, "Active2"));
            UiTest.Run(form =>
            {
                // The validator returns bool and gives its error message through its last
                // parameter. Reflection writes that value back into args[4], so the message is
                // read from there.
                Func<string, string, string, bool, string> check = (archive, active, deactivated, needsDeactivated) =>
                {
                    object[] args = { archive, active, deactivated, needsDeactivated, null };
                    bool valid = (bool)typeof(MainForm).GetMethod("ValidateTrackManagerPreferencePaths", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
                    // Each call also checks that the method reports valid exactly when the message
                    // is empty.
                    Assert.Equal(valid, (string)args[4] == "");
                    return (string)args[4];
                };
                Assert.Equal("Choose an existing Track Archive Library folder.", check("", library.Active, library.Deactivated, true));
                Assert.Equal("Choose an existing NR2003 Active Tracks folder.", check(library.Archive, Path.Combine(library.Root, "missing"), library.Deactivated, true));
                // Active nested inside the archive counts as an overlap.
                Assert.Equal("The Track Archive Library and Active Tracks folders must be separate, non-overlapping locations.", check(library.Archive, Path.Combine(library.Archive, "Speedway Pack"), library.Deactivated, true));
                // A Deactivated path of only a space is treated as no path.
                Assert.Equal("Choose a Deactivated Tracks folder.", check(library.Archive, library.Active, " ", true));
                // Deactivated nested inside Active is rejected.
                Assert.Equal("Active Tracks and Deactivated Tracks must be separate, non-overlapping folders.", check(library.Archive, library.Active, Path.Combine(library.Active, "off"), true));
                // Deactivated nested inside the archive is rejected.
                Assert.Equal("The Deactivated Tracks folder must not overlap the Track Archive Library.", check(library.Archive, library.Active, Path.Combine(library.Archive, "off"), true));
                // A shared name prefix is not nesting, and External mode needs no Deactivated folder.
                Assert.Equal("", check(library.Archive, library.Active, Path.Combine(library.Root, "Active2"), true));
                // A trailing separator on the Active path is still accepted. An empty Deactivated
                // path passes when needsDeactivated is false.
                Assert.Equal("", check(library.Archive, library.Active + Path.DirectorySeparatorChar, "", false));
            });
        }

        [Fact]
        public void RescanReusesUnchangedRowsAndRereadsOnlyChangedFolders()
        {
            Library library = new Library();
            UiTest.Run(form =>
            {
                Open(form);
                // The first refresh runs with no change on disk; the later one runs after eldora
                // is rewritten with a new length.
                ButtonNamed(form, "Refresh Tracks").PerformClick();
                WaitIdle(form);
                TestTracks.Make(Path.Combine(library.Archive, "Dirt Pack"), "eldora", "Eldora Dirt Speedway", "Rossburg", "OH", 0.625, 0, dirt: true);
                ButtonNamed(form, "Refresh Tracks").PerformClick();
                WaitIdle(form);

                // date, changed, rows, reused, rescanned, ...
                string[][] log = File.ReadAllLines(Path.Combine(PortableDataStore.LogsDirectory, "track_manager_performance.log")).Select(line => line.Split('\t')).ToArray();
                // The first refresh finds nothing changed and reuses all four rows, rescanning
                // none.
                Assert.Equal(new[] { "unchanged", "4", "4", "0" }, log[1].Skip(1).Take(4).ToArray());
                // After eldora is rewritten, the refresh sees a change, reuses three rows and
                // rescans only eldora.
                Assert.Equal(new[] { "changed", "4", "3", "1" }, log[2].Skip(1).Take(4).ToArray());
                // The rescanned row carries eldora's new length, so its folder was read again
                // rather than reused.
                Assert.Equal(0.625, Rows(form).Single(row => row.Folder == "eldora").TrackLength);
            }, library.WritePreferences);
        }

        [Fact]
        public void FiltersCombineAndEmptyChoicesMeanAll()
        {
            Library library = new Library();
            UiTest.Run(form =>
            {
                Open(form);
                // Each call reads the current filter result, sorted by folder name so the checks
                // do not depend on display order.
                Func<string[]> shown = () => ((IEnumerable<TrackLibraryRow>)UiTest.Call(form, "FilteredManagerRows")).Select(row => row.Folder).OrderBy(folder => folder).ToArray();
                // The track type set is changed directly, and each filter then combines with every
                // other one.
                HashSet<string> types = UiTest.Field<HashSet<string>>(form, "selectedManagerTrackTypes");
                ComboBox creator = UiTest.Field<ComboBox>(form, "trackManagerCreatorFilter");
                ComboBox rating = UiTest.Field<ComboBox>(form, "trackManagerRatingFilter");
                Assert.Equal(new[] { "bristol", "daytona", "eldora", "fantasy_ring" }, shown());

                // Bristol (0.533) and eldora (0.5) are the only two placed in Short Track.
                types.Add("Short Track");
                Assert.Equal(new[] { "bristol", "eldora" }, shown());
                UiTest.Field<Button>(form, "trackManagerDirtFilter").PerformClick();
                Assert.Equal(new[] { "eldora" }, shown());
                // A second click turns the dirt filter off again.
                UiTest.Field<Button>(form, "trackManagerDirtFilter").PerformClick();
                // Bristol's creator is Oval Works, the same as daytona's. While Short Track is
                // still selected, only bristol passes.
                creator.SelectedItem = Rows(form).Single(row => row.Folder == "bristol").Creator;
                Assert.Equal(new[] { "bristol" }, shown());
                types.Clear();
                // Clearing the type set means all types, so daytona comes back under the creator
                // filter.
                Assert.Equal(new[] { "bristol", "daytona" }, shown());

                // The browser shows per-folder projections of the index rows; the rating is set on
                // the one shown, as a star click in its grid does.
                ((IEnumerable<TrackLibraryRow>)UiTest.Call(form, "FilteredManagerRows")).Single(row => row.Folder == "daytona").Rating = 4;
                // The filter choices are rebuilt after the rating change before 4+ Stars is
                // picked.
                UiTest.Call(form, "RefreshTrackManagerFilterChoices");
                rating.SelectedItem = "4+ Stars";
                Assert.Equal(new[] { "daytona" }, shown());
                UiTest.Field<TextBox>(form, "trackManagerSearch").Text = "bristol";
                // The search and the rating filter must both match; bristol has no rating, so
                // nothing is left.
                Assert.Empty(shown());

                // Clear Filters resets all filters, so only the Fantasy filter applies after it.
                ButtonNamed(form, "Clear Filters").PerformClick();
                UiTest.Field<Button>(form, "trackManagerFantasyFilter").PerformClick();
                Assert.Equal(new[] { "fantasy_ring" }, shown());
            }, library.WritePreferences);
        }

        [Fact]
        public void CacheRoundTripKeepsEveryRowAndEscapedText()
        {
            Library library = new Library();
            UiTest.Run(form =>
            {
                Open(form);
                List<TrackLibraryRow> rows = Rows(form);
                // The location has a tab, a backslash and a newline. These would split or corrupt
                // a tab-separated cache line unless it escapes them.
                rows.Single(row => row.Folder == "daytona").Location = "tab\there\\back\nline";
                UiTest.Call(form, "SaveTrackManagerCache");
                // The row objects are kept in a separate list before the shared list is emptied
                // for the reload.
                List<TrackLibraryRow> before = rows.ToList();
                rows.Clear();

                // Loading must refill the same list object that rows points to, since the checks
                // below read it.
                Assert.True((bool)UiTest.Call(form, "LoadTrackManagerCache"));
                MethodInfo stateLines = typeof(MainForm).GetMethod("BuildTrackManagerStateLines", BindingFlags.Static | BindingFlags.NonPublic);
                // The rows before and after give the same state lines, so no row or field was lost
                // on the round trip.
                Assert.Equal((List<string>)stateLines.Invoke(null, new object[] { before }), (List<string>)stateLines.Invoke(null, new object[] { rows }));
                Assert.Equal("tab\there\\back\nline", rows.Single(row => row.Folder == "daytona").Location);
            }, library.WritePreferences);
        }

        [Fact]
        public void VenueMergesChainToOneTargetIgnoreSelfMergesAndSurviveAReload()
        {
            Library library = new Library();
            UiTest.Run(form =>
            {
                Open(form);
                string daytona = VenueOf(form, "daytona"), bristol = VenueOf(form, "bristol"), eldora = VenueOf(form, "eldora");
                Func<string, string> effective = venue => (string)UiTest.Call(form, "EffectiveTrackManagerVenueKey", venue);
                Dictionary<string, string> merges = UiTest.Field<Dictionary<string, string>>(form, "trackManagerVenueMergeOverrides");

                // Daytona is merged into bristol, then bristol into eldora. The second merge also
                // moves daytona's target to eldora, so no chain is left to follow.
                UiTest.Call(form, "ApplyVenueMergeOverride", daytona, bristol);
                UiTest.Call(form, "ApplyVenueMergeOverride", bristol, eldora);
                Assert.Equal(eldora, effective(daytona));
                Assert.All(merges.Values, target => Assert.Equal(eldora, target));
                // Eldora into daytona would merge eldora into itself, since daytona now resolves
                // to eldora, so it is ignored and two overrides remain.
                UiTest.Call(form, "ApplyVenueMergeOverride", eldora, daytona);
                Assert.Equal(2, merges.Count);
                WaitIdle(form);
                // Daytona, bristol and eldora share one card; fantasy_ring has the other.
                Assert.Equal(2, UiTest.Field<Panel>(form, "trackVenuePanel").Controls.Count);

                // The overrides are cleared in memory and then reread from the preferences, to
                // prove they were saved.
                merges.Clear();
                UiTest.Call(form, "LoadPreferences");
                Assert.Equal(eldora, effective(daytona));
                Assert.Equal(eldora, effective(bristol));
            }, library.WritePreferences);
        }

        private static List<TrackLibraryRow> Rows(MainForm form)
        {
            return UiTest.Field<List<TrackLibraryRow>>(form, "trackManagerAllRows");
        }

        private static string VenueOf(MainForm form, string folder)
        {
            // Maps a folder to the venue key after any merge override, which is the key the cards
            // use as their Tag.
            return (string)UiTest.Call(form, "EffectiveTrackManagerVenueKey", Rows(form).Single(row => row.Folder == folder).Venue);
        }

        /// <summary>
        /// Selects the Track Manager tab, whose first visit loads or scans the index, and waits
        /// until the browser has rendered.
        /// </summary>
        private static void Open(MainForm form)
        {
            form.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
            // The first visit loads the cached index or scans the folders, and this flag turns on
            // only after that load.
            UiTest.WaitFor(() => UiTest.Field<bool>(form, "trackManagerLoadedOnce"));
            WaitIdle(form);
        }

        private static void WaitIdle(MainForm form)
        {
            // Waits until no scan, render, inventory check or queued UI change is still running or
            // pending. Assertions made earlier could see a half-updated browser.
            UiTest.WaitFor(() => !UiTest.Field<bool>(form, "trackManagerScanInProgress") && !UiTest.Field<bool>(form, "trackManagerRenderRunning")
                && !UiTest.Field<bool>(form, "trackManagerRenderPending") && !UiTest.Field<bool>(form, "trackManagerInventoryVerificationRunning")
                && !UiTest.Field<bool>(form, "trackManagerUiMutationQueued") && UiTest.Field<Dictionary<string, Action>>(form, "trackManagerPendingUiMutations").Count == 0);
        }

        /// <summary>
        /// A depth-first walk that yields each match before its own children. The parent itself is
        /// never yielded.
        /// </summary>
        private static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T match) yield return match;
                foreach (T nested in All<T>(child)) yield return nested;
            }
        }

        private static Button ButtonNamed(Control parent, string text)
        {
            // Single throws when no button, or more than one, has this text.
            return All<Button>(parent).Single(button => button.Text == text);
        }

        private static ToolStripItem MenuItem(Control card, string text)
        {
            // Only the card's top-level menu items are searched; submenus are not entered.
            return card.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
        }

        /// <summary>
        /// Answers the next modal window with this title from a timer, since ShowDialog blocks the
        /// caller until it closes.
        /// </summary>
        private static void Answer(string title, Action<Form> act)
        {
            // A Windows Forms timer ticks on the UI thread and keeps ticking while a modal dialog
            // runs its own message loop. It checks every 50 ms for the dialog.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == title && open.Visible);
                if (dialog == null) return;
                // The timer is stopped before the answer runs, so a slow answer cannot be entered
                // twice. If no such dialog ever appears, it keeps polling.
                timer.Stop();
                timer.Dispose();
                act(dialog);
            };
            timer.Start();
        }

        private static void CopyInto(string file, string fromRoot, string toRoot)
        {
            // The path below fromRoot is kept and placed under toRoot, so the file must lie inside
            // fromRoot.
            string target = Path.Combine(toRoot, file.Substring(fromRoot.Length).TrimStart(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Existing files are overwritten, so the copied data replaces what is already in the
            // target folder.
            File.Copy(file, target, true);
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// The wheel filter acts only for the active window. Without a window manager (xvfb-run)
        /// Mono takes the X input focus as the active window, so the focus is given to the form.
        /// </summary>
        private static void MakeActive(MainForm form)
        {
            // Nothing is done when the form is already active.
            if (Form.ActiveForm == form) return;
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XSetInputFocus(display, form.Handle, 1, IntPtr.Zero);
            XCloseDisplay(display);
            // The focus change arrives later through the X event queue, so the test waits for the
            // form to report itself active.
            UiTest.WaitFor(() => Form.ActiveForm == form, 5);
        }
    }
}
