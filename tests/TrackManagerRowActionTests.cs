/*
 * Runs the Track Manager tab of MainForm against throwaway track folders and checks what its grid
 * clicks, menus and cell edits do on disk, on the clipboard, in dialogs and in the data store.
 * Each test builds an Archive, Active and Deactivated tree and hands it to Run, which writes the
 * preferences before the form starts and then waits for the first scan. The test body then acts
 * through the private handlers and fields that UiTest reaches. Idle and WaitForAction are the sync
 * points between steps. Grids are rebound after queued updates, so rows are selected again after
 * each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NR2003SeasonBuilder.Tests
{
    /// <summary>
    /// The Track Manager version grid and List view: status actions, batch menu, row menu,
    /// metadata edits, double-click and Exact Duplicates, on track folders each test makes.
    /// </summary>
    public class TrackManagerRowActionTests
    {
        /// <summary>
        /// Paths of one test's track tree; Pack is the archive subfolder where most tests create
        /// their tracks.
        /// </summary>
        private sealed class Library
        {
            public string Archive, Active, Deactivated;
            public string Pack { get { return Path.Combine(Archive, "Pack"); } }
        }

        /// <summary>
        /// The Archive folder is not created here; it appears when a track is first made under it.
        /// The activeName parameter lets a test give Active a very long name.
        /// </summary>
        private static Library NewLibrary(string activeName = "Active")
        {
            // Each call gets a fresh root, so tests share no folders.
            string root = TestTracks.NewRoot();
            Library library = new Library { Archive = Path.Combine(root, "Archive"), Active = Path.Combine(root, activeName), Deactivated = Path.Combine(root, "Deactivated") };
            Directory.CreateDirectory(library.Active);
            Directory.CreateDirectory(library.Deactivated);
            return library;
        }

        /// <summary>
        /// Starts the form with the library in the preferences (with the Data files of an earlier
        /// run, but not its cache, when given), opens the Track Manager tab and waits for its scan.
        /// </summary>
        private static void Run(Library library, Action<MainForm> body, string mode = "Managed", string savedData = null)
        {
            // The second delegate prepares the data directory before the form loads; the first
            // drives the loaded form.
            UiTest.Run(form =>
            {
                // Index 1 is the Track Manager tab; selecting it is what starts the scan waited
                // for below.
                form.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
                // trackManagerLoadedOnce alone is not enough, because queued UI work may still be
                // rebuilding rows after the scan.
                UiTest.WaitFor(() => UiTest.Field<bool>(form, "trackManagerLoadedOnce") && Idle(form));
                body(form);
            }, delegate
            {
                // Earlier data files are copied first, so the preferences written next always
                // replace any saved ones and point at this library.
                if (savedData != null)
                    foreach (string file in Directory.GetFiles(savedData)) File.Copy(file, PortableDataStore.PathFor(Path.GetFileName(file)), true);
                // TRACKSFOLDER and ACTIVETRACKSFOLDER both name the Active folder, so activated
                // tracks land where the scan reads them.
                File.WriteAllText(PortableDataStore.PathFor("preferences.txt"),
                    "TRACKSFOLDER\t" + library.Active + "\nTRACKLIBRARYFOLDER\t" + library.Archive + "\nACTIVETRACKSFOLDER\t" + library.Active +
                    "\nDEACTIVATEDTRACKSFOLDER\t" + library.Deactivated + "\nTRACKMANAGERMODE\t" + mode + "\n");
            });
        }

        /// <summary>
        /// Idle only when no scan or render is running and no UI mutation is queued or pending;
        /// checking only some of these could let a test read rows that are about to be replaced.
        /// </summary>
        private static bool Idle(MainForm form)
        {
            return !UiTest.Field<bool>(form, "trackManagerScanInProgress") && !UiTest.Field<bool>(form, "trackManagerRenderRunning")
                && !UiTest.Field<bool>(form, "trackManagerUiMutationQueued") && UiTest.Field<Dictionary<string, Action>>(form, "trackManagerPendingUiMutations").Count == 0;
        }

        /// <summary>
        /// Waits for a lifecycle action to finish: the batch code keeps the List grid disabled
        /// until its result (and any failure report) is shown.
        /// </summary>
        private static void WaitForAction(MainForm form)
        {
            // Idle alone can be true while the lifecycle action is still running, so the List
            // grid's Enabled flag is the other half of the condition.
            UiTest.WaitFor(() => UiTest.Field<DataGridView>(form, "trackVenueListGrid").Enabled && Idle(form));
        }

        private static List<TrackLibraryRow> ShownRows(MainForm form)
        {
            // These are the rows after the current filters, such as Exact Duplicates, not every
            // indexed row.
            return ((IEnumerable<TrackLibraryRow>)UiTest.Call(form, "FilteredManagerRows")).ToList();
        }

        private static TrackLibraryRow IndexedRow(MainForm form, string folder)
        {
            // Unlike ShownRows, this reads the full index, so filters do not hide the row; Single
            // throws if the folder appears twice.
            return UiTest.Field<List<TrackLibraryRow>>(form, "trackManagerAllRows").Single(row => row.Folder == folder);
        }

        /// <summary>
        /// Expands (or rebinds) the folder's venue card and selects its row in the version grid.
        /// </summary>
        private static DataGridView SelectRow(MainForm form, string folder)
        {
            // Single throws unless exactly one shown row has this folder name, so tests keep
            // folder names unique among the visible rows.
            string venue = (string)UiTest.Call(form, "EffectiveTrackManagerVenueKey", ShownRows(form).Single(row => row.Folder == folder).Venue);
            // An already expanded venue is refreshed rather than opened again, so the version grid
            // is rebound with current rows in either case.
            UiTest.Call(form, (bool)UiTest.Call(form, "TrackManagerViewHasExpandedVenue", venue, null) ? "RefreshExpandedVenue" : "OpenTrackVenue", venue);
            // The grid field is read after the venue call, because that call may rebind or replace
            // what the grid shows.
            return SelectRow(UiTest.Field<DataGridView>(form, "trackVersionGrid"), folder);
        }

        /// <summary>
        /// Rows are matched by the folder of their bound TrackLibraryRow and selected in grid
        /// order, not in argument order; rows[0] throws if nothing matches.
        /// </summary>
        private static DataGridView SelectRow(DataGridView grid, params string[] folders)
        {
            List<DataGridViewRow> rows = grid.Rows.Cast<DataGridViewRow>().Where(row => folders.Contains(((TrackLibraryRow)row.DataBoundItem).Folder)).ToList();
            // Setting the current cell can itself change the selection, so the selection is
            // cleared after it and then rebuilt from the matched rows.
            grid.CurrentCell = rows[0].Cells["Folder"];
            grid.ClearSelection();
            foreach (DataGridViewRow row in rows) row.Selected = true;
            return grid;
        }

        private static int SelectedIndex(DataGridView grid)
        {
            // Only the first selected row is used; callers select a single row before they rely on
            // this.
            return grid.SelectedRows[0].Index;
        }

        /// <summary>
        /// A left click on the gray half of the Status cell, or on the given star of the Rating cell.
        /// </summary>
        private static void ClickCell(MainForm form, DataGridView grid, string column, int star = 0)
        {
            // The click targets the row chosen by SelectRow, so that call must come first.
            int rowIndex = SelectedIndex(grid);
            int columnIndex = grid.Columns[column].Index;
            int width = grid.Rows[rowIndex].Cells[columnIndex].Size.Width;
            // The status text decides which half counts as the other state's half: an Active row
            // is clicked on its left half, any other row on its right.
            bool active = (string)UiTest.Call(form, "TrackManagerStatusText", grid.Rows[rowIndex].DataBoundItem) == "Active";
            // For a star, x is the centre of that fifth of the cell: width 100 and star 4 give
            // 100*7/10 = 70, inside 60..80. Without a star, width 80 gives 20 for an Active row
            // and 60 for the rest.
            int x = star > 0 ? width * (2 * star - 1) / 10 : active ? width / 4 : width * 3 / 4;
            // The handler is called directly with an event whose location matches the computed x,
            // so no real mouse input is needed.
            UiTest.Call(form, "TrackVersionGrid_CellMouseClick", grid, new DataGridViewCellMouseEventArgs(columnIndex, rowIndex, x, 10, new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0)));
        }

        /// <summary>
        /// Opens the grid's context menu as a right click does and clicks the item at the path.
        /// </summary>
        private static void ClickMenu(DataGridView grid, params string[] path)
        {
            // The menu is the grid's own ContextMenuStrip, so the same path must exist on both the
            // version grid and the List grid.
            ContextMenuStrip menu = grid.ContextMenuStrip;
            // Showing the menu raises its Opening event, so items whose text or enabled state the
            // form sets then, such as a selection count, are current before the search.
            menu.Show(grid, new Point(40, 40));
            try
            {
                ToolStripItemCollection items = menu.Items;
                ToolStripItem item = null;
                foreach (string text in path)
                {
                    // Single fails the test when an item text is missing or appears twice at that
                    // level.
                    item = items.Cast<ToolStripItem>().Single(candidate => candidate.Text == text);
                    // Only a ToolStripMenuItem has sub-items; the search descends into them for
                    // the next path entry.
                    if (item is ToolStripMenuItem) items = ((ToolStripMenuItem)item).DropDownItems;
                }
                // A disabled item would do nothing when clicked, so the test fails here with its
                // name instead.
                Assert.True(item.Enabled, path.Last() + " is disabled");
                item.PerformClick();
            }
            finally
            {
                // The menu is closed even when the search or click throws, so it does not stay
                // open into the next step.
                menu.Close();
            }
        }

        private static void EditCell(DataGridView grid, string column, string text)
        {
            // The edited cell is in the first selected row, so SelectRow must pick the row first.
            grid.CurrentCell = grid.SelectedRows[0].Cells[column];
            // With true, the existing text is selected, and setting Text below replaces it all.
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            // EndEdit commits the value, which is what sets off the form's save of the edit.
            grid.EndEdit();
        }

        private static bool Launched(string path)
        {
            // True once the path is among the calls that UiTest.StubCalls reports; tests poll it
            // because a launch may be recorded after the click returns.
            return UiTest.StubCalls().Contains(path);
        }

        /// <summary>
        /// Answers every dialog that opens meanwhile with Yes, OK, Close or Open track.ini, and
        /// keeps each dialog's caption and text.
        /// </summary>
        private sealed class Dialogs : IDisposable
        {
            /// <summary>
            /// This is the Windows Forms timer, whose Tick runs on the UI thread's message loop; a
            /// modal dialog pumps that loop, so dialogs are answered while the code that opened
            /// them waits.
            /// </summary>
            private readonly Timer timer = new Timer { Interval = 50 };
            /// <summary>
            /// One entry per answered dialog in the form "caption: text"; tests split on the first
            /// colon to get the caption.
            /// </summary>
            public readonly List<string> Seen = new List<string>();

            public Dialogs()
            {
                timer.Tick += delegate
                {
                    // The list is copied with ToList before any click, because closing a dialog
                    // changes Application.OpenForms during the loop.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(open => !(open is MainForm) && open.Visible).ToList())
                    {
                        // Ampersands are removed, so mnemonic captions such as "&Yes" still match;
                        // a dialog without a known button is skipped and tried again on the next
                        // tick.
                        Button button = Controls(dialog).OfType<Button>().FirstOrDefault(candidate => new[] { "Yes", "OK", "Close", "Open track.ini" }.Contains(candidate.Text.Replace("&", "")));
                        if (button == null) continue;
                        // When the dialog type has a private instance field msgbox_text, its value
                        // is kept as the text; otherwise the text of every nested control is
                        // joined with spaces.
                        FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        Seen.Add(dialog.Text + ": " + (message != null ? message.GetValue(dialog) : string.Join(" ", Controls(dialog).Select(control => control.Text))));
                        button.PerformClick();
                    }
                };
                timer.Start();
            }

            private static IEnumerable<Control> Controls(Control parent)
            {
                // Depth-first, each control comes before its children, so buttons inside panels
                // are found too.
                return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child)));
            }

            public void Dispose()
            {
                // Stopping the timer ends the answering; dialogs that open after Dispose wait for
                // a response.
                timer.Dispose();
            }
        }

        [Fact]
        public void StatusCellActivatesDeactivatesAndReactivates()
        {
            Library library = NewLibrary();
            string archived = TestTracks.Make(library.Pack, "alpha");
            string active = Path.Combine(library.Active, "alpha");
            string deactivated = Path.Combine(library.Deactivated, "alpha");
            Run(library, form =>
            {
                using (Dialogs dialogs = new Dialogs())
                {
                    // First click on an archived track: its folder is copied into Active, and the
                    // archive copy remains.
                    ClickCell(form, SelectRow(form, "alpha"), "TrackAction");
                    WaitForAction(form);
                    Assert.Equal(File.ReadAllText(Path.Combine(archived, "track.ini")), File.ReadAllText(Path.Combine(active, "track.ini")));
                    Assert.True(Directory.Exists(archived));

                    // Second click deactivates; the confirmation dialog is the only dialog of all
                    // three steps, and its caption is checked.
                    ClickCell(form, SelectRow(form, "alpha"), "TrackAction");
                    WaitForAction(form);
                    // Only captions are compared, so the dialog's text can change without failing
                    // the test.
                    Assert.Equal(new[] { "Deactivate Selected Tracks" }, dialogs.Seen.Select(seen => seen.Split(':')[0]));
                    Assert.True(Directory.Exists(deactivated) && !Directory.Exists(active));

                    // Third click reactivates from Deactivated, moving the folder back rather than
                    // copying from the archive again.
                    ClickCell(form, SelectRow(form, "alpha"), "TrackAction");
                    WaitForAction(form);
                    Assert.True(Directory.Exists(active) && !Directory.Exists(deactivated));
                }
            });
        }

        [Fact]
        public void StatusCellInExternalModeOnlyShowsInstructions()
        {
            Library library = NewLibrary();
            string archived = TestTracks.Make(library.Pack, "alpha");
            Run(library, form =>
            {
                using (Dialogs dialogs = new Dialogs())
                {
                    ClickCell(form, SelectRow(form, "alpha"), "TrackAction");
                    // In External mode the click shows only an instructions dialog: no files move,
                    // and only the archived folder and the Active folder are opened.
                    Assert.StartsWith("External Track Management: External Management Mode is enabled.", dialogs.Seen.Single());
                    UiTest.WaitFor(() => Launched(archived) && Launched(library.Active));
                    // Nothing was copied, so Active still has no subfolders.
                    Assert.Empty(Directory.GetDirectories(library.Active));
                }
            }, "External");
        }

        [Fact]
        public void ListMenuActivatesSelectedRowsAndCopiesTheirNames()
        {
            Library library = NewLibrary();
            // Distinct cities keep the three tracks apart in the list.
            TestTracks.Make(library.Pack, "alpha", city: "Aurora");
            TestTracks.Make(library.Pack, "bravo", city: "Boston");
            TestTracks.Make(library.Pack, "charlie", city: "Chicago");
            // charlie is already active, so of the three selected rows only two can be activated,
            // which is what the menu text counts.
            TestTracks.Make(library.Active, "charlie", city: "Chicago");
            Run(library, form =>
            {
                UiTest.Field<Button>(form, "trackManagerVenueListButton").PerformClick();
                DataGridView list = UiTest.Field<DataGridView>(form, "trackVenueListGrid");
                // The List view is filled in the background; the count of three rows shows the
                // rebuild is done.
                UiTest.WaitFor(() => list.Visible && list.Rows.Count == 3 && Idle(form));

                ClickMenu(SelectRow(list, "alpha", "bravo", "charlie"), "Activate Selected (2)");
                WaitForAction(form);
                Assert.True(Directory.Exists(Path.Combine(library.Active, "alpha")) && Directory.Exists(Path.Combine(library.Active, "bravo")));

                ClickMenu(SelectRow(list, "alpha", "bravo"), "Copy Selected Folder Names");
                // The names are joined with Environment.NewLine in grid order, with no trailing
                // newline.
                Assert.Equal("alpha" + Environment.NewLine + "bravo", Clipboard.GetText());

                // A metadata edit shows in the list, whose rows are rebuilt for it.
                ClickMenu(SelectRow(list, "alpha"), "Set surface", "Dirt");
                UiTest.WaitFor(() => Idle(form));
                // The row is found again through the grid's bound items, because the rebuild
                // replaces the objects that were shown before.
                Assert.Equal("Dirt", list.Rows.Cast<DataGridViewRow>().Select(row => (TrackLibraryRow)row.DataBoundItem).Single(row => row.Folder == "alpha").Surface);
            });
        }

        [Fact]
        public void RowMenuCopiesOpensAndEditsThenRestoresTrackIni()
        {
            Library library = NewLibrary();
            string folder = TestTracks.Make(library.Pack, "alpha");
            string ini = Path.Combine(folder, "track.ini");
            string original = File.ReadAllText(ini);
            Run(library, form =>
            {
                using (Dialogs dialogs = new Dialogs())
                {
                    // The version grid is selected once and reused for every menu action below,
                    // none of which rebinds it until the restore.
                    DataGridView grid = SelectRow(form, "alpha");
                    ClickMenu(grid, "Copy Full Path");
                    Assert.Equal(folder, Clipboard.GetText());
                    ClickMenu(grid, "Copy Folder Name");
                    Assert.Equal("alpha", Clipboard.GetText());
                    ClickMenu(grid, "Open Folder");
                    UiTest.WaitFor(() => Launched(folder));
                    ClickMenu(grid, "Properties...");
                    // Properties shows the folder path in a dialog, which Dialogs answers and
                    // keeps.
                    Assert.Contains(folder, dialogs.Seen.Last());

                    ClickMenu(grid, "Edit track.ini");
                    // Before the editor opens, the original track.ini is copied to track(O).ini
                    // next to it.
                    Assert.Equal(original, File.ReadAllText(Path.Combine(folder, "track(O).ini")));
                    UiTest.WaitFor(() => Launched(ini));
                    // The change to the file stands in for an edit made in the editor; Restore
                    // then puts the backup's content back.
                    File.WriteAllText(ini, original.Replace("1 miles", "2 miles"));
                    ClickMenu(grid, "Restore Original track.ini");
                    Assert.Equal(original, File.ReadAllText(ini));
                    Assert.StartsWith("Restore Complete", dialogs.Seen.Last());

                    UiTest.WaitFor(() => Idle(form));
                    // Restore rebinds the grid, so the row is selected again before the next menu
                    // action.
                    grid = SelectRow(form, "alpha");
                    ((TrackLibraryRow)grid.SelectedRows[0].DataBoundItem).Folder = "";
                    // With the bound row's Folder blanked, the copied name is still "alpha", so it
                    // does not come from that property.
                    ClickMenu(grid, "Copy Folder Name");
                    Assert.Equal("alpha", Clipboard.GetText());
                }
            });
        }

        [Fact]
        public void MetadataEditsAreSavedAndSurviveARestart()
        {
            Library library = NewLibrary();
            // trackType 1 is a starting value, so the later Long Oval edit is a real change.
            TestTracks.Make(library.Pack, "alpha", trackType: 1);
            string saved = TestTracks.NewRoot();
            Run(library, form =>
            {
                DataGridView grid = SelectRow(form, "alpha");
                // Each edit queues an update that rebinds the grid, so the test waits for Idle and
                // selects the row again before the next edit.
                ClickMenu(grid, "Set track type", "Long Oval");
                UiTest.WaitFor(() => Idle(form));
                grid = SelectRow(form, "alpha");
                // A click on the Surface cell opens the cell modifier menu, whose Mixed item is
                // then clicked directly.
                UiTest.Call(form, "TrackVersionGrid_CellClick", grid, new DataGridViewCellEventArgs(grid.Columns["ManagerSurface"].Index, SelectedIndex(grid)));
                UiTest.Field<ContextMenuStrip>(form, "trackManagerCellModifierMenu").Items.Cast<ToolStripItem>().Single(item => item.Text == "Mixed").PerformClick();
                UiTest.WaitFor(() => Idle(form));
                ClickMenu(SelectRow(form, "alpha"), "Mark as Fantasy");
                UiTest.WaitFor(() => Idle(form));
                // Star 4 clicks inside the fourth fifth of the Rating cell.
                ClickCell(form, SelectRow(form, "alpha"), "RatingStars", 4);
                // The keys are grid column names; each text edit is committed and waited for in
                // turn.
                foreach (KeyValuePair<string, string> edit in new Dictionary<string, string> { { "Notes", "Fast" }, { "Season", "2005" }, { "Creator", "Test Maker" }, { "TrackVersion", "Alpha 2005" } })
                {
                    EditCell(SelectRow(form, "alpha"), edit.Key, edit.Value);
                    UiTest.WaitFor(() => Idle(form));
                }
                // The data directory is copied while the first form is still open, after every
                // edit has been saved.
                foreach (string file in Directory.GetFiles(PortableDataStore.DataDirectory)) File.Copy(file, Path.Combine(saved, Path.GetFileName(file)));
            });
            // The second run starts a new form with the copied files but without the first run's
            // cache, so the values can come only from what was saved.
            Run(library, form =>
            {
                // The index is read directly, so filters cannot hide the row.
                TrackLibraryRow row = IndexedRow(form, "alpha");
                Assert.Equal(new object[] { "Long Oval", "Mixed", true, 4, "Fast", "2005", "Test Maker", "Alpha 2005" },
                    new object[] { row.TrackType, row.Surface, row.IsFantasy, row.Rating, row.Notes, row.Season, row.Creator, row.TrackVersion });
            }, savedData: saved);
        }

        [Fact]
        public void AnUnreadableMetadataFileIsKeptAndAFailedSaveIsNotReportedAsSaved()
        {
            string json = PortableDataStore.PathFor("track_metadata.json");
            // The first form starts on a truncated JSON file, and the assertion after load checks
            // that the file is left unchanged rather than rewritten as empty.
            UiTest.Run(form => Assert.Equal("{\"Tracks\":[{\"Key\":", File.ReadAllText(json)), () => File.WriteAllText(json, "{\"Tracks\":[{\"Key\":"));

            Library library = NewLibrary();
            TestTracks.Make(library.Pack, "alpha");
            Run(library, form =>
            {
                // A folder where the save writes its temporary file makes the save fail.
                Directory.CreateDirectory(json + ".tmp");
                try
                {
                    // The edit still runs through the normal save path; only the status text shows
                    // whether the save was counted as a success.
                    EditCell(SelectRow(form, "alpha"), "Notes", "Fast");
                    UiTest.WaitFor(() => Idle(form));
                    Assert.Equal("alpha note could not be saved to track_metadata.json.", UiTest.Field<ToolStripStatusLabel>(form, "statusLabel").Text);
                }
                finally { Directory.Delete(json + ".tmp"); }
            });
        }

        [Fact]
        public void DoubleClickOpensTheRowFolder()
        {
            Library library = NewLibrary();
            string folder = TestTracks.Make(library.Pack, "alpha");
            Run(library, form =>
            {
                DataGridView grid = SelectRow(form, "alpha");
                // OnCellDoubleClick is protected, so it is called through reflection to raise
                // CellDoubleClick as a real double-click would.
                typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns["Folder"].Index, SelectedIndex(grid)) });
                UiTest.WaitFor(() => Launched(folder));
            });
        }

        [Fact]
        public void ExactDuplicatesShowsIdenticalFoldersUntilFiltersAreCleared()
        {
            Library library = NewLibrary();
            // alpha gets an identical copy alpha_b and a copy alpha_c that differs by one byte,
            // both under Archive\Copies.
            string alpha = MakeWithCopies(library, "alpha", Path.Combine(library.Archive, "Copies", "alpha_b"), Path.Combine(library.Archive, "Copies", "alpha_c"));
            TestTracks.Make(library.Pack, "zulu", city: "Zion");
            // The Active copy holds alpha's top-level files, extra.bin included.
            CopyFolder(alpha, Path.Combine(library.Active, "alpha"));
            Run(library, form =>
            {
                form.Controls.OfType<TabControl>().Single().TabPages[1].Controls.OfType<Button>().Single(button => button.Text == "Exact Duplicates").PerformClick();
                // The wait covers both the filter flag and the rebuild of rows that follows it.
                UiTest.WaitFor(() => UiTest.Field<bool>(form, "trackManagerDuplicateOnly") && Idle(form));
                // Only alpha and alpha_b are listed; alpha_c and zulu are left out by the filter.
                Assert.Equal(new[] { "alpha", "alpha_b" }, ShownRows(form).Select(row => row.Folder).OrderBy(name => name));
                form.Controls.OfType<TabControl>().Single().TabPages[1].Controls.OfType<Button>().Single(button => button.Text == "Clear Filters").PerformClick();
                UiTest.WaitFor(() => Idle(form));
                // Clear Filters brings back rows the duplicate filter had hidden, so four rows are
                // shown again.
                Assert.Equal(4, ShownRows(form).Count);
            });
        }

        [Fact]
        public void DeactivationIsBlockedWithoutADeactivatedFolder()
        {
            Library library = NewLibrary();
            TestTracks.Make(library.Pack, "alpha");
            string active = TestTracks.Make(library.Active, "alpha");
            Run(library, form =>
            {
                // The folder is deleted after the scan, so the preferences still name it while it
                // no longer exists.
                Directory.Delete(library.Deactivated);
                using (Dialogs dialogs = new Dialogs())
                {
                    ClickCell(form, SelectRow(form, "alpha"), "TrackAction");
                    WaitForAction(form);
                    // The report gives the counts, then a blank line, then each failed folder with
                    // its reason.
                    Assert.Contains("0 tracks deactivated. 1 could not be processed." + Environment.NewLine + Environment.NewLine + "alpha: Choose a valid Deactivated Tracks folder in Preferences first.", dialogs.Seen.Last());
                }
                // The failed deactivation leaves the active track's files in place.
                Assert.True(File.Exists(Path.Combine(active, "alpha.dat")));
            });
        }

        [Fact]
        public void OlderDeactivatedCopyIsSetAsideAndRestoredWhenTheMoveFails()
        {
            Library library = NewLibrary();
            TestTracks.Make(library.Pack, "alpha");
            string active = TestTracks.Make(library.Active, "alpha");
            // An older copy already sits in Deactivated, so deactivating must first move it aside
            // into the conflicts folder.
            string older = TestTracks.Make(library.Deactivated, "alpha");
            File.WriteAllText(Path.Combine(older, "older.txt"), "older copy");
            string conflicts = Path.Combine(library.Deactivated, "_NRSG Conflicts");
            Run(library, form =>
            {
                bool setAside = false;
                ToolStripStatusLabel status = UiTest.Field<ToolStripStatusLabel>(form, "statusLabel");
                status.TextChanged += delegate
                {
                    // Between the two moves: the older copy is parked, then the active folder goes
                    // missing so the second move fails.
                    if (!status.Text.Contains("preserving previous deactivated copy")) return;
                    // At this point the older copy must be gone from Deactivated and present in
                    // the only subfolder of _NRSG Conflicts.
                    setAside = !Directory.Exists(older) && File.Exists(Path.Combine(Directory.GetDirectories(conflicts).Single(), "older.txt"));
                    // Renaming the active folder makes the move that follows fail after the older
                    // copy has been parked.
                    Directory.Move(active, active + "_gone");
                };
                using (Dialogs dialogs = new Dialogs())
                {
                    ClickCell(form, SelectRow(form, "alpha"), "TrackAction");
                    WaitForAction(form);
                    Assert.Contains("0 tracks deactivated. 1 could not be processed.", dialogs.Seen.Last());
                }
                // The test passes only if the set-aside step was seen and checked, not just
                // skipped.
                Assert.True(setAside);
                Assert.True(File.Exists(Path.Combine(older, "older.txt")));
                // After the failure the older copy is back in Deactivated and the conflicts folder
                // has no subfolders left.
                Assert.Empty(Directory.GetDirectories(conflicts));
            });
        }

        [Fact]
        public void ActivationCopyThatFailsHalfWayLeavesNoPartialFolder()
        {
            // The Active folder's long name makes the deepest file's copy path too long, so the
            // copy fails after it has begun.
            Library library = NewLibrary(new string('a', 200));
            // The deep file lives inside the archived track, so activation must copy it.
            string archived = TestTracks.Make(library.Pack, "alpha");
            string deep = Path.Combine(archived, "extra");
            while (deep.Length < 3800) deep = Path.Combine(deep, new string('d', 200));
            // Padding with 'e' brings the directory path to exactly 4050 characters.
            deep = Path.Combine(deep, new string('e', 4050 - deep.Length));
            Directory.CreateDirectory(deep);
            File.WriteAllText(Path.Combine(deep, "f"), "deep file");
            Run(library, form =>
            {
                using (Dialogs dialogs = new Dialogs())
                {
                    ClickCell(form, SelectRow(form, "alpha"), "TrackAction");
                    WaitForAction(form);
                    // The report counts the track as failed.
                    Assert.Contains("0 tracks activated. 1 could not be processed.", dialogs.Seen.Last());
                }
                // The partial copy is removed, so no alpha folder is left in Active.
                Assert.False(Directory.Exists(Path.Combine(library.Active, "alpha")));
                // The source is untouched by the failed copy.
                Assert.True(File.Exists(Path.Combine(deep, "f")));
            });
        }

        [Fact]
        public void CopiesDifferingByOneByteAreNotHidden()
        {
            Library library = NewLibrary();
            string bravo = MakeWithCopies(library, "bravo", Path.Combine(library.Archive, "Same", "bravo"), Path.Combine(library.Archive, "Changed", "bravo"));
            Run(library, form =>
            {
                // The two generation counters are equal once the latest byte-level duplicate check
                // has finished; rows read before that could still include an unverified copy.
                UiTest.WaitFor(() => UiTest.Field<int>(form, "trackManagerExactDuplicateVerificationCompletedGeneration") == UiTest.Field<int>(form, "trackManagerExactDuplicateVerificationGeneration") && Idle(form));
                // The identical copy under Same is hidden, while Changed/bravo stays because one
                // byte differs. Paths are ordered, so Changed comes before Pack.
                Assert.Equal(new[] { Path.Combine(library.Archive, "Changed", "bravo"), bravo }, ShownRows(form).Select(row => row.PhysicalPath).OrderBy(path => path));
            });
        }

        /// <summary>
        /// A track with an extra file, an identical copy and a copy whose extra file differs by one
        /// byte.
        /// </summary>
        private static string MakeWithCopies(Library library, string folder, string identical, string changed)
        {
            string track = TestTracks.Make(library.Pack, folder);
            // extra.bin gives the copies one file that can be made to differ.
            File.WriteAllText(Path.Combine(track, "extra.bin"), "x");
            CopyFolder(track, identical);
            CopyFolder(track, changed);
            // Changing "x" to "y" gives the changed copy the same size but one different byte.
            File.WriteAllText(Path.Combine(changed, "extra.bin"), "y");
            return track;
        }

        /// <summary>
        /// Only top-level files are copied; subfolders of the source are not.
        /// </summary>
        private static void CopyFolder(string source, string destination)
        {
            // CreateDirectory also creates missing parents, such as Archive\Copies.
            Directory.CreateDirectory(destination);
            // File.Copy without overwrite throws if the destination already has a file of that
            // name.
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        }
    }
}
