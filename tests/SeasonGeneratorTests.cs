/*
 * Drives the Season Generator tab of MainForm through its real buttons, menus and dialogs, then
 * checks the generator's rules by calling its private builders and serializers through reflection.
 * Each test builds a throwaway tracks folder with TestTracks, writes preferences that point at it,
 * and runs its body on the main window inside UiTest.Run. Modal windows opened by a click are
 * answered by Answer, which polls the open forms on a timer and applies scripted steps in order
 * while the click is still blocked in its modal loop. Helpers find controls by visible caption,
 * listed item or value range, so a renamed caption or a second matching control makes the lookup
 * throw instead of quietly picking another control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace NR2003SeasonBuilder.Tests
{
    /// <summary>
    /// The Season Generator tab: each job from its control on a small tracks folder, then the
    /// rules the generator and its files rest on.
    /// </summary>
    public class SeasonGeneratorTests
    {
        /// <summary>
        /// Title shared by every step that answers the generator dialog; Answer matches by
        /// substring, so a window whose title or message contains this text is taken as the
        /// generator.
        /// </summary>
        private const string GeneratorDialog = "Season Generator";

        // ---- Jobs ----

        [Fact]
        public void SelectTracksFolderAndRefreshListReadThroughTheCache()
        {
            // The test starts on a different folder, written into preferences by the setup action
            // passed to UiTest.Run, so selecting the pool visibly changes the source label.
            string pool = MakePool();
            string other = TestTracks.NewRoot();
            // The starting folder holds a single track, which makes its scan easy to tell apart
            // from the 13-track pool.
            TestTracks.Make(other, "bristol", "Bristol Motor Speedway", "Bristol", "TN", 0.533, 0);
            UiTest.Run(form =>
            {
                Label source = UiTest.Field<Label>(form, "seasonGeneratorSourceLabel");
                Assert.Contains(Path.GetFileName(other), source.Text);

                // Select Tracks Folder opens the folder picker, and AnswerFolder sets the pool
                // path on it and closes it with OK.
                Answer(() => Click(form, "Select Tracks Folder"), ("Browse For Folder", dialog => AnswerFolder(dialog, pool)));
                Assert.Contains(Path.GetFileName(pool), source.Text);
                Assert.Equal(pool, UiTest.Field<ToolTip>(form, "mainToolTip").GetToolTip(source));
                // A first scan of a fresh pool has no cached rows to reuse, so all 13 tracks are
                // counted as refreshed.
                Assert.Equal("Loaded 13 installed tracks — 0 reused, 13 refreshed.", Status(form));
                // The scan writes its cache to a TSV in the portable data store, and the #ROOT
                // line records which folder the cached rows came from.
                Assert.Contains("#ROOT\t" + pool, File.ReadAllText(PortableDataStore.CachePath("season_generator_tracks.tsv")));

                // Rewriting only bristol, now with 99 laps, changes one track on disk, so the next
                // refresh should reread that one and reuse the cached rows for the other twelve.
                TestTracks.Make(pool, "bristol", "Bristol Motor Speedway", "Bristol", "TN", 0.533, 0, laps: 99);
                Click(form, "Refresh List");
                Assert.Equal("Loaded 13 installed tracks — 12 reused, 1 refreshed.", Status(form));
                // The reread row carries the new lap count, which shows bristol was scanned again
                // and not served from the cache.
                Assert.Equal(99, Installed(form).Single(track => track.TrackFolder == "bristol").Laps);
            }, () => UseFolder(other));
        }

        /// <summary>
        /// Walks every button on the generator dialog in one run, then checks that the three-track
        /// season it generates lands in the grid with reasons, weekly dates and readable columns.
        /// </summary>
        [Fact]
        public void GenerateSeasonPreviewsShowsHelpChangesFolderAndFillsTheGrid()
        {
            string pool = MakePool();
            string other = TestTracks.NewRoot();
            // Moving three tracks out leaves ten in the pool and exactly three in the other
            // folder, so the preview lists ten rows while the season generated after switching
            // folders has three.
            foreach (string folder in new[] { "dover", "texas", "pocono" }) Directory.Move(Path.Combine(pool, folder), Path.Combine(other, folder));
            int previewRows = 0;
            string reopenedSource = "";
            UiTest.Run(form =>
            {
                // The first step clicks Preview, Help and Change Track Directory in turn; each
                // opens its own modal window, answered by the next step. The handled set keeps the
                // first generator window from matching again, so the last step must match a new
                // generator window that opens after the folder change, whose source text it reads
                // before generating.
                List<string> seen = Answer(() => Click(form, "Generate Season"),
                    (GeneratorDialog, dialog => { Click(dialog, "Preview Season"); Click(dialog, "Help"); Click(dialog, "Change Track Directory..."); }),
                    ("Preview Generated Season", preview => { previewRows = All(preview).OfType<ListView>().Single().Items.Count; Click(preview, "Close"); }),
                    ("NR Season Generator v1.5 - Help", help => help.DialogResult = DialogResult.OK),
                    ("Browse For Folder", dialog => AnswerFolder(dialog, other)),
                    (GeneratorDialog, dialog => { reopenedSource = All(dialog).OfType<GroupBox>().First().Controls[0].Text; Generate(dialog); }));

                // Preview ran while the pool was still the source, so it shows one row per pool
                // track.
                Assert.Equal(10, previewRows);
                Assert.Equal("3 installed tracks found", reopenedSource);
                // Changing the directory from inside the generator also updates the form's
                // remembered tracks folder.
                Assert.Equal(other, UiTest.Field<string>(form, "lastTracksFolder"));
                List<TrackEntry> races = Races(form);
                // The venues are compared after sorting because the generated order is not fixed
                // here, only which three tracks were chosen.
                Assert.Equal(new[] { "dover", "pocono", "texas" }, races.Select(race => race.TrackFolder).OrderBy(folder => folder).ToArray());
                // Every generated race must explain why it was chosen.
                Assert.All(races, race => Assert.False(string.IsNullOrWhiteSpace(race.GenerationReason)));
                DateTime start = UiTest.Field<DateTimePicker>(form, "customFirstDate").Value.Date;
                // Races are dated one week apart starting from the First Date picker: start, start
                // plus 7 days and start plus 14 days.
                Assert.Equal(new[] { start, start.AddDays(7), start.AddDays(14) }, races.Select(race => race.RaceDate).ToArray());
                Assert.StartsWith("3 races | 3 venues", UiTest.Field<Label>(form, "customStats").Text);
                DataGridView grid = UiTest.Field<DataGridView>(form, "customGrid");
                Assert.Equal(3, grid.Rows.Count);
                // Each grid column must be at least as wide as its header text needs, so no header
                // is cut off.
                Assert.All(grid.Columns.Cast<DataGridViewColumn>(), column => Assert.True(column.Width >= column.HeaderCell.PreferredSize.Width, column.HeaderText));
                // Generator, preview, help, folder picker and the reopened generator: five
                // windows, and no others.
                Assert.Equal(5, seen.Count);
            }, () => UseFolder(pool));
        }

        [Fact]
        public void GenerateSeasonGivesTheCodesMessageWhenThePoolCannotFillIt()
        {
            // Two generations on the same pool: one the pool can only partly fill, and one it
            // cannot fill at all.
            RunOnPool((form, pool) =>
            {
                // With only road courses allowed and five races asked for, the pool's single road
                // course can fill one race, so the app warns twice. seen[0] is the generator
                // itself, so the two warnings are seen[1] and seen[2].
                List<string> seen = Answer(() => Click(form, "Generate Season"),
                    (GeneratorDialog, dialog => { Choose(dialog, "All Tracks", "Road Courses"); Count(dialog).Value = 5; Generate(dialog); }),
                    ("Track balance adjusted", box => box.DialogResult = DialogResult.OK),
                    ("Schedule shortened", box => box.DialogResult = DialogResult.OK));
                Assert.Contains("Only 1 of 5 races can be created with the current settings.", seen[1]);
                Assert.Contains("The app could only create 1 of 5 races", seen[2]);
                // The shortened season holds just the pool's only road course.
                Assert.Equal(new[] { "sonoma" }, Races(form).Select(race => race.TrackFolder).ToArray());

                // None of the pool's tracks match Fantasy Tracks, so generation fails with a
                // message box.
                seen = Answer(() => Click(form, "Generate Season"),
                    (GeneratorDialog, dialog => { Choose(dialog, "All Tracks", "Fantasy Tracks"); Generate(dialog); }),
                    ("Unable to generate season", box => box.DialogResult = DialogResult.OK));
                Assert.Contains("None of the installed tracks matched the selected track types.", seen[1]);
                // The failed run leaves the earlier one-race season in place instead of clearing
                // it.
                Assert.Single(Races(form));
            });
        }

        [Fact]
        public void EditSeasonReopensTheSavedSettingsAfterARestart()
        {
            // A saved generator line with 25 semicolon-separated fields, the same count
            // SerializeGeneratorSettings writes; it is put into preferences under GENERATOR, and
            // the assertions below show which dialog values it restores.
            string generator = "0;1;0;1998;1;2;20;0;1;1;1;1;0;1;1;3;1;1;;Bristol;Short%20Track;1;1;0;5";
            RunOnPool((form, pool) =>
            {
                Answer(() => Click(form, "Edit Season"), ("Edit Season", dialog =>
                {
                    // Combo finds each drop-down by an item it lists, so the drop-down that offers
                    // Balanced holds the saved style pick, Random.
                    Assert.Equal("Random", Combo(dialog, "Balanced").SelectedItem);
                    Assert.Equal("East to West", Combo(dialog, "NASCAR Style").SelectedItem);
                    Assert.Equal("Mostly night", Combo(dialog, "Preserve track default").SelectedItem);
                    Assert.Equal(20, Count(dialog).Value);
                    Assert.False(Box(dialog, "Road Course").Checked);
                    Assert.False(Box(dialog, "Long Oval").Checked);
                    Assert.True(Box(dialog, "Allow repeat venues").Checked);
                    // The one numeric field on the dialog with a minimum of 2 must show the saved
                    // value 3.
                    Assert.Equal(3, All(dialog).OfType<NumericUpDown>().Single(field => field.Minimum == 2).Value);
                    // The first checked list holds track types and the second holds venues, each
                    // with one saved entry checked.
                    CheckedListBox[] lists = All(dialog).OfType<CheckedListBox>().ToArray();
                    Assert.Equal(new object[] { "Short Track" }, lists[0].CheckedItems.Cast<object>().ToArray());
                    Assert.Equal(new object[] { "Bristol" }, lists[1].CheckedItems.Cast<object>().ToArray());
                    // Opened through Edit Season, the dialog's OK button reads Regenerate;
                    // cancelling leaves the current season untouched.
                    Assert.Equal("Regenerate", All(dialog).OfType<Button>().Single(button => button.DialogResult == DialogResult.OK).Text);
                    dialog.DialogResult = DialogResult.Cancel;
                }));
            }, "GENERATOR\t" + generator);
        }

        /// <summary>
        /// Generates a historical season, then works through its missing-track tools: listing,
        /// jumping to a row, auto-filling, resetting, and the lock on shuffling.
        /// </summary>
        [Fact]
        public void HistoricalSeasonListsMissingTracksAutoFillsAndResets()
        {
            RunOnPool((form, pool) =>
            {
                Answer(() => Click(form, "Generate Season"),
                    (GeneratorDialog, dialog => { Choose(dialog, "Balanced", "Historical Season"); Generate(dialog); }),
                    ("Historical tracks missing", box => box.DialogResult = DialogResult.OK));
                List<TrackEntry> races = Races(form);
                int missing = races.Count(race => race.HistoricalMissing);
                Assert.Equal(33, races.Count);
                // The pool can neither supply every reference venue nor miss them all, so between
                // 1 and 32 of the 33 races are flagged; the exact number depends on the reference
                // season.
                Assert.InRange(missing, 1, 32);
                // In historical mode the grid's horizontal scroll bar is shown.
                Assert.True(UiTest.Field<HScrollBar>(form, "customHScroll").Visible);
                Assert.StartsWith("Historical | 33 races", UiTest.Field<Label>(form, "customStats").Text);

                // Kept to check that double-clicking the last list entry moves the grid to this
                // race.
                TrackEntry lastMissing = races.Last(race => race.HistoricalMissing);
                // The Missing Tracks window title carries the missing count. OnDoubleClick is
                // protected on Control, so it is raised through reflection to imitate a
                // double-click on the selected entry.
                Answer(() => Click(form, "Missing Tracks"), ("Missing Tracks (" + missing + ")", dialog =>
                {
                    ListView list = All(dialog).OfType<ListView>().Single();
                    list.Items[list.Items.Count - 1].Selected = true;
                    typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
                }));
                // The last list entry is the last missing race, so the grid's current row becomes
                // that race's index in the season.
                Assert.Equal(races.IndexOf(lastMissing), UiTest.Field<DataGridView>(form, "customGrid").CurrentCell.RowIndex);

                // Auto-fill asks for confirmation and then reports that best matches were applied.
                Answer(() => Click(form, "Auto-fill Best Match"),
                    ("Auto-fill missing historical tracks?", box => box.DialogResult = DialogResult.Yes),
                    ("Best matches applied", box => box.DialogResult = DialogResult.OK));
                // Every missing race receives a substitute and is flagged as a substitution
                // instead, and the stats label then reads Modified Historical.
                Assert.DoesNotContain(Races(form), race => race.HistoricalMissing);
                Assert.Equal(missing, Races(form).Count(race => race.HistoricalSubstitution));
                Assert.StartsWith("Modified Historical", UiTest.Field<Label>(form, "customStats").Text);

                // Reset asks first, then restores the reference lineup, which brings back the
                // missing-tracks notice.
                Answer(() => Click(form, "Reset Historical"),
                    ("Reset Historical Season?", box => box.DialogResult = DialogResult.Yes),
                    ("Historical tracks missing", box => box.DialogResult = DialogResult.OK));
                // The reset season is missing exactly the tracks it was missing before auto-fill.
                Assert.Equal(missing, Races(form).Count(race => race.HistoricalMissing));
                Assert.StartsWith("Historical | 33 races", UiTest.Field<Label>(form, "customStats").Text);

                // The lineup is locked, so Shuffle List refuses and says nothing of a shuffle.
                Answer(() => Click(form, "Shuffle List"), ("Historical season is locked", box => box.DialogResult = DialogResult.OK));
                // The refusal must leave the status bar without the shuffle message.
                Assert.NotEqual("Race list shuffled.", Status(form));

                // A Balanced season generated after a modified historical one is a plain custom season.
                Answer(() => Click(form, "Auto-fill Best Match"),
                    ("Auto-fill missing historical tracks?", box => box.DialogResult = DialogResult.Yes),
                    ("Best matches applied", box => box.DialogResult = DialogResult.OK));
                // The drop-down that lists Balanced is set to Balanced, replacing the modified
                // historical season with a freshly generated one.
                GenerateWith(form, dialog => Choose(dialog, "Balanced", "Balanced"));
                Assert.DoesNotContain("Historical", UiTest.Field<Label>(form, "customStats").Text);
                // Saving that season must record MODIFIED as False, so the historical modification
                // flag is not carried into the new season.
                string file = Path.Combine(TestTracks.NewRoot(), "balanced.nrsb");
                Answer(() => MenuItem(form, "seasonGeneratorSeasonMenu", "Save Season").PerformClick(), ("Save As", dialog => AnswerFile(dialog, file)));
                Assert.Contains("MODIFIED\tFalse", File.ReadAllLines(file));
            });
        }

        [Fact]
        public void SingleTrackAndAddTrackTypeAppendRaces()
        {
            // Single Track first asks for a folder, then lists that folder's track subfolders with
            // check boxes.
            string pool = MakePool();
            UiTest.Run(form =>
            {
                Answer(() => Click(form, "Single Track"), ("Browse For Folder", dialog => AnswerFolder(dialog, pool)), ("Select Track Folders", dialog =>
                {
                    CheckedListBox folders = All(dialog).OfType<CheckedListBox>().Single();
                    // Items are matched by their text, so each folder is checked at whatever
                    // position the dialog listed it.
                    foreach (string folder in new[] { "bristol", "sonoma" }) folders.SetItemChecked(folders.Items.Cast<object>().Select(item => item.ToString()).ToList().IndexOf(folder), true);
                    Click(dialog, "Add Selected");
                }));
                DateTime first = UiTest.Field<DateTimePicker>(form, "customFirstDate").Value.Date;
                // Added races keep the order they were listed in and are dated a week apart from
                // First Date.
                Assert.Equal(new[] { "bristol", "sonoma" }, Races(form).Select(race => race.TrackFolder).ToArray());
                Assert.Equal(new[] { first, first.AddDays(7) }, Races(form).Select(race => race.RaceDate).ToArray());
                // Picking a folder through Single Track also makes it the generator's source
                // folder.
                Assert.Contains(Path.GetFileName(pool), UiTest.Field<Label>(form, "seasonGeneratorSourceLabel").Text);

                // Long Oval is picked in the drop-down that lists Short Track; three races are
                // asked for with repeats turned off.
                List<string> seen = Answer(() => Click(form, "Add Track Type"),
                    ("Add Track Type", dialog =>
                    {
                        Choose(dialog, "Short Track", "Long Oval");
                        All(dialog).OfType<NumericUpDown>().Single().Value = 3;
                        Box(dialog, "Allow repeat venues when unused venues run out").Checked = false;
                        Click(dialog, "Add Races");
                    }),
                    ("Only 2 eligible races could be added with those settings.", box => box.DialogResult = DialogResult.OK));
                // Added races go after the existing ones; their own order is not fixed, so they
                // are compared sorted.
                Assert.Equal(new[] { "bristol", "sonoma" }, Folders(form).Take(2).ToArray());
                Assert.Equal(new[] { "michigan", "pocono" }, Folders(form).Skip(2).OrderBy(folder => folder).ToArray());
                // The race count field follows the list: two single-track races plus two added.
                Assert.Equal(4, UiTest.Field<NumericUpDown>(form, "customRaceCount").Value);
                // Only the Add Track Type dialog and its notice appear.
                Assert.Equal(2, seen.Count);
            });
        }

        /// <summary>
        /// Deletes the current row three times: cancelled, confirmed with the don't-ask box
        /// checked, and then with no confirmation at all.
        /// </summary>
        [Fact]
        public void DeleteRaceConfirmsUntilToldNotToAskAgain()
        {
            RunOnPool((form, pool) =>
            {
                AddRaces(form, pool, "bristol", "sonoma", "texas");
                DataGridView grid = UiTest.Field<DataGridView>(form, "customGrid");
                // Delete Race acts on the grid's current row, so the first row is made current.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                // Cancelling keeps all three races.
                Answer(() => Click(form, "Delete Race"), ("Delete Race?", dialog => Click(dialog, "Cancel")));
                Assert.Equal(3, Races(form).Count);

                // Checking Don't show this again and deleting removes bristol and stores
                // SKIPDELETECONFIRM in preferences.txt.
                Answer(() => Click(form, "Delete Race"), ("Delete Race?", dialog => { Box(dialog, "Don't show this again").Checked = true; Click(dialog, "Delete"); }));
                Assert.Equal(new[] { "sonoma", "texas" }, Races(form).Select(race => race.TrackFolder).ToArray());
                Assert.Contains("SKIPDELETECONFIRM\t1", File.ReadAllText(PortableDataStore.PathFor("preferences.txt")));

                // With the preference saved, Delete Race removes the current row without any
                // window; Answer with no steps still fails the test if a window appears and stays
                // three seconds.
                Answer(() => Click(form, "Delete Race"));
                Assert.Equal(new[] { "texas" }, Races(form).Select(race => race.TrackFolder).ToArray());
                // Order is renumbered from 1 after each deletion.
                Assert.Equal(1, Races(form)[0].Order);
            });
        }

        [Fact]
        public void MoveDragShuffleAndNukeRearrangeTheList()
        {
            RunOnPool((form, pool) =>
            {
                AddRaces(form, pool, "bristol", "sonoma", "texas", "dover");
                DataGridView grid = UiTest.Field<DataGridView>(form, "customGrid");
                // The third row, texas, is made current; Move Up swaps it with sonoma, and two
                // Move Downs then carry it to the end.
                grid.CurrentCell = grid.Rows[2].Cells[0];
                Click(form, "Move Up");
                Assert.Equal(new[] { "bristol", "texas", "sonoma", "dover" }, Folders(form));
                Click(form, "Move Down");
                Click(form, "Move Down");
                Assert.Equal(new[] { "bristol", "sonoma", "dover", "texas" }, Folders(form));

                // Dropped below the last row, the dragged race goes to the end.
                DataObject data = new DataObject(typeof(TrackEntry).FullName, Races(form)[0]);
                // DragEventArgs carries screen coordinates, so the point five pixels above the
                // grid's bottom edge, below its last row, is converted to screen space.
                // CustomGridDragDrop is called directly, with the race stored under the TrackEntry
                // type's full name as its data format.
                Point below = grid.PointToScreen(new Point(10, grid.Height - 5));
                UiTest.Call(form, "CustomGridDragDrop", grid, new DragEventArgs(data, 0, below.X, below.Y, DragDropEffects.Move, DragDropEffects.Move));
                Assert.Equal(new[] { "sonoma", "dover", "texas", "bristol" }, Folders(form));
                // The move renumbers Order so it again runs 1 to 4.
                Assert.Equal(new[] { 1, 2, 3, 4 }, Races(form).Select(race => race.Order).ToArray());

                Click(form, "Shuffle List");
                // Shuffling keeps the same four races; only the set is checked because the new
                // order is random.
                Assert.Equal(new[] { "bristol", "dover", "sonoma", "texas" }, Folders(form).OrderBy(folder => folder).ToArray());
                Assert.Equal("Race list shuffled.", Status(form));

                // Nuke List asks first, and Yes empties the list.
                Answer(() => Click(form, "Nuke List"), ("Nuke List?", box => box.DialogResult = DialogResult.Yes));
                Assert.Empty(Races(form));
                Assert.Equal("No races", UiTest.Field<Label>(form, "customStats").Text);
            });
        }

        /// <summary>
        /// Checks that the grid's track folder column offers every installed folder and that
        /// picking one copies that track's data into the race.
        /// </summary>
        [Fact]
        public void TrackFolderColumnOffersInstalledFoldersAndCopiesTheChosenTrack()
        {
            RunOnPool((form, pool) =>
            {
                // Refresh fills the installed track list, which supplies the folder column's 13
                // choices.
                Click(form, "Refresh List");
                AddRaces(form, pool, "bristol");
                DataGridView grid = UiTest.Field<DataGridView>(form, "customGrid");
                DataGridViewComboBoxColumn column = (DataGridViewComboBoxColumn)grid.Columns["CustomTrackFolder"];
                Assert.Equal(13, column.Items.Count);

                // Setting the cell to texas copies that installed track's name, location and
                // folder path into the race.
                grid.Rows[0].Cells["CustomTrackFolder"].Value = "texas";
                TrackEntry race = Races(form)[0];
                Assert.Equal("Texas Motor Speedway", race.TrackName);
                Assert.Equal("Fort Worth, TX", race.Location);
                Assert.Equal(Path.Combine(pool, "texas"), race.FolderPath);
                // The set of custom paths then holds only texas, so bristol's path was replaced
                // rather than kept beside it.
                Assert.Equal(new[] { Path.Combine(pool, "texas") }, UiTest.Field<HashSet<string>>(form, "customPaths").ToArray());
            });
        }

        [Fact]
        public void OrganizeMenuDatesAndRaceCountControlsReshapeTheSeason()
        {
            RunOnPool((form, pool) =>
            {
                AddRaces(form, pool, "bristol", "sonoma", "pocono", "texas");
                // West to East orders the races by the longitude of their states, which puts the
                // California track first and the Pennsylvania one last.
                MenuItem(form, "seasonGeneratorOrganizeMenu", "West to East").PerformClick();
                Assert.Equal(new[] { "sonoma", "texas", "bristol", "pocono" }, Folders(form));

                // Changing the year re-dates the whole season; the first race is expected on 11
                // February 2001.
                UiTest.Field<NumericUpDown>(form, "customYear").Value = 2001;
                Assert.Equal(new DateTime(2001, 2, 11), Races(form)[0].RaceDate);
                // A hand-edited date on the second race is undone by Reset Race Dates, which puts
                // it back one week after the first, on 18 February.
                Races(form)[1].RaceDate = new DateTime(2001, 7, 4);
                MenuItem(form, "seasonGeneratorSeasonMenu", "Reset Race Dates").PerformClick();
                Assert.Equal(new DateTime(2001, 2, 18), Races(form)[1].RaceDate);

                NumericUpDown raceCount = UiTest.Field<NumericUpDown>(form, "customRaceCount");
                // Raising the count to 6 and pressing Apply fills the extra races by repeating the
                // list from its start.
                raceCount.Value = 6;
                Click(form, "Apply");
                Assert.Equal(new[] { "sonoma", "texas", "bristol", "pocono", "sonoma", "texas" }, Folders(form));
                // The sixth race is five weeks after 11 February 2001: 17 days reach 28 February
                // and 18 more reach 18 March.
                Assert.Equal(new DateTime(2001, 3, 18), Races(form)[5].RaceDate);
                // Lowering the count to 2 drops races from the end.
                raceCount.Value = 2;
                Click(form, "Apply");
                Assert.Equal(new[] { "sonoma", "texas" }, Folders(form));
            });
        }

        [Fact]
        public void SaveSeasonAndLoadSeasonRestoreTheSeason()
        {
            // The file name has a space in it, so the whole path must be passed through the file
            // dialog intact.
            string file = Path.Combine(TestTracks.NewRoot(), "My Season.nrsb");
            RunOnPool((form, pool) =>
            {
                AddRaces(form, pool, "bristol", "sonoma", "texas");
                UiTest.Field<NumericUpDown>(form, "customYear").Value = 2002;
                UiTest.Field<TextBox>(form, "customSeasonName").Text = "Short Cup";
                // A hand edit to one race's laps must survive the round trip.
                Races(form)[1].Laps = 77;
                // Describe joins the race fields a save should preserve, so the whole season
                // compares as one list of strings.
                List<string> saved = Races(form).Select(Describe).ToList();

                Answer(() => MenuItem(form, "seasonGeneratorSeasonMenu", "Save Season").PerformClick(), ("Save As", dialog => AnswerFile(dialog, file)));
                // The first line is the NRSB2 header; a UTF-8 byte-order mark in front of it is
                // trimmed before comparing.
                Assert.Equal("NRSB2", File.ReadAllLines(file)[0].TrimStart('\uFEFF'));
                // Clearing the list and changing the year and name means the load has to restore
                // all three.
                Answer(() => Click(form, "Nuke List"), ("Nuke List?", box => box.DialogResult = DialogResult.Yes));
                UiTest.Field<NumericUpDown>(form, "customYear").Value = 2010;
                UiTest.Field<TextBox>(form, "customSeasonName").Text = "Other";

                Answer(() => MenuItem(form, "seasonGeneratorSeasonMenu", "Load Season").PerformClick(), ("Open", dialog => AnswerFile(dialog, file)));
                Assert.Equal(saved, Races(form).Select(Describe).ToList());
                Assert.Equal("Short Cup", UiTest.Field<TextBox>(form, "customSeasonName").Text);
                Assert.Equal(2002, UiTest.Field<NumericUpDown>(form, "customYear").Value);
                // The race count field follows the loaded list.
                Assert.Equal(3, UiTest.Field<NumericUpDown>(form, "customRaceCount").Value);
            });
        }

        [Fact]
        public void ExportWritesSeasonIniInWindows1252WithCrlfAndBacksUpTheOldFile()
        {
            // Exports twice to the same file to check its encoding and line endings, and that the
            // second export backs up the first.
            string file = Path.Combine(TestTracks.NewRoot(), "season.ini");
            RunOnPool((form, pool) =>
            {
                AddRaces(form, pool, "bristol", "sonoma");
                // The season name holds é, which has a single-byte form in Windows-1252.
                UiTest.Field<TextBox>(form, "customSeasonName").Text = "Caf\u00e9 Cup";
                Answer(() => Click(form, "...Boogity, lets go racing!"), ("Save NR2003 season.ini", dialog => AnswerFile(dialog, file)));
                byte[] bytes = File.ReadAllBytes(file);
                string text = Encoding.GetEncoding(1252).GetString(bytes);
                Assert.Contains("name = Caf\u00e9 Cup", text);
                // The raw byte 0xE9 shows é was written as one Windows-1252 byte and not as a
                // two-byte UTF-8 sequence.
                Assert.Contains((byte)0xE9, bytes);
                // Each split yields one more piece than it has separators, so equal counts mean
                // every line feed in the file is preceded by a carriage return.
                Assert.Equal(text.Split('\n').Length - 1, text.Split(new[] { "\r\n" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("trackDirectory = sonoma", text);

                UiTest.Field<TextBox>(form, "customSeasonName").Text = "Second";
                // Exporting over the existing file shows an already-exists message and keeps the
                // old bytes in a season.ini.backup_ file beside it.
                Answer(() => Click(form, "...Boogity, lets go racing!"),
                    ("Save NR2003 season.ini", dialog => AnswerFile(dialog, file)),
                    ("already exists", box => box.DialogResult = DialogResult.OK));
                // Single means exactly one backup file was made, and its bytes must equal the
                // first export.
                string backup = Directory.GetFiles(Path.GetDirectoryName(file), "season.ini.backup_*").Single();
                Assert.Equal(bytes, File.ReadAllBytes(backup));
                Assert.Contains("name = Second", File.ReadAllText(file));
            });
        }

        [Fact]
        public void ColumnsHelpAndDonateOpenTheirWindows()
        {
            UiTest.Run(form =>
            {
                // Columns opens a drop-down of column names; it is found among the visible tool
                // strips because it is not a field of the form.
                Click(form, "Columns");
                ToolStripDropDown chooser = OpenDropDowns().Single(menu => menu.Items.Cast<ToolStripItem>().Any(item => item.Text == "Why Chosen"));
                // Clicking Why Chosen hides that column; closing the drop-down leaves no menu open
                // afterwards.
                chooser.Items.Cast<ToolStripItem>().Single(item => item.Text == "Why Chosen").PerformClick();
                chooser.Close();
                Assert.False(UiTest.Field<DataGridView>(form, "customGrid").Columns.Cast<DataGridViewColumn>().Single(column => column.HeaderText == "Why Chosen").Visible);

                string readme = "";
                Answer(() => Click(form, "Help"), ("NR Season Generator v1.5 - Help", help => { readme = All(help).OfType<RichTextBox>().Single().Text; help.DialogResult = DialogResult.OK; }));
                // The help window shows README.txt from the test output directory; line endings
                // are normalized on both sides so only the text is compared.
                Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.txt")).Replace("\r\n", "\n"), readme.Replace("\r\n", "\n"));

                // The donation page cannot be opened here, so a message box says so and gives the
                // address.
                List<string> seen = Answer(() => Click(form, "Donate"), ("Donate", box => box.DialogResult = DialogResult.OK));
                Assert.Contains("could not open the donation page", seen[0]);
                Assert.Contains("https://donate.example/trackfan", seen[0]);
            });
        }

        /// <summary>
        /// Opens each of four Season menu entries once and checks what each window shows for a
        /// two-race season.
        /// </summary>
        [Fact]
        public void SeasonMenuOpensFavoritesStatisticsCalendarAndPreviewOnceEach()
        {
            RunOnPool((form, pool) =>
            {
                string[] entries = { "Favorite Tracks", "Season Statistics", "Calendar Preview", "season.ini Preview" };
                ContextMenuStrip menu = UiTest.Field<ContextMenuStrip>(form, "seasonGeneratorSeasonMenu");
                // Each of the four entries must appear exactly once in the Season menu.
                Assert.All(entries, entry => Assert.Single(menu.Items.Cast<ToolStripItem>(), item => item.Text == entry));
                AddRaces(form, pool, "bristol", "sonoma");

                Answer(() => MenuItem(form, "seasonGeneratorSeasonMenu", "Favorite Tracks").PerformClick(), ("Favorite Tracks", dialog =>
                {
                    CheckedListBox venues = All(dialog).OfType<CheckedListBox>().Single();
                    // Favorite Tracks lists the installed venues as TrackEntry items; checking
                    // pocono and saving stores its folder name in favoriteVenueKeys.
                    venues.SetItemChecked(venues.Items.Cast<TrackEntry>().ToList().FindIndex(track => track.TrackFolder == "pocono"), true);
                    Click(dialog, "Save");
                }));
                Assert.Equal(new[] { "pocono" }, UiTest.Field<HashSet<string>>(form, "favoriteVenueKeys").ToArray());

                List<string> seen = Answer(() => MenuItem(form, "seasonGeneratorSeasonMenu", "Season Statistics").PerformClick(), ("Season Statistics", box => box.DialogResult = DialogResult.OK));
                // With bristol and sonoma in the season, the statistics report two races and one
                // road course.
                Assert.Contains("2 races", seen[0]);
                Assert.Contains("1 Road Courses", seen[0]);

                int calendarRows = 0;
                Answer(() => MenuItem(form, "seasonGeneratorSeasonMenu", "Calendar Preview").PerformClick(), ("Season Calendar", calendar => { calendarRows = All(calendar).OfType<ListView>().Single().Items.Count; calendar.DialogResult = DialogResult.OK; }));
                // The calendar shows one row per race.
                Assert.Equal(2, calendarRows);

                string preview = "";
                Answer(() => MenuItem(form, "seasonGeneratorSeasonMenu", "season.ini Preview").PerformClick(), ("season.ini Preview", dialog => { preview = All(dialog).OfType<TextBox>().Single().Text; dialog.DialogResult = DialogResult.OK; }));
                // The preview text carries the season.ini keys for the two races.
                Assert.Contains("trackDirectory = sonoma", preview);
                Assert.Contains("numEvents = 2", preview);
            });
        }

        [Fact]
        public void EveryControlAboveTheGridIsReachable()
        {
            UiTest.Run(form =>
            {
                DataGridView grid = UiTest.Field<DataGridView>(form, "customGrid");
                // The grid's parent page must also host the year, first date, race count and stats
                // controls.
                Control page = grid.Parent;
                foreach (string name in new[] { "customYear", "customFirstDate", "customRaceCount", "customStats" })
                    Assert.Same(page, UiTest.Field<Control>(form, name).Parent);
                // Hidden controls, scroll bars and the export button are left out of the layout
                // check.
                List<Control> controls = page.Controls.Cast<Control>().Where(control => control != grid && control.Visible && !(control is ScrollBar) && control.Name != "CustomExportButton").ToList();
                foreach (Control control in controls)
                {
                    // Every remaining control must end above the grid's top edge and overlap no
                    // other control.
                    Assert.True(control.Bottom <= grid.Top, control.Text + " reaches into the grid");
                    Assert.DoesNotContain(controls, other => other != control && other.Bounds.IntersectsWith(control.Bounds));
                }
            });
        }

        // ---- Rules ----

        [Fact]
        public void EachStyleAndOrganizationKeepsItsRulesOnAFixedPool()
        {
            // Generates four seasons on the same pool, each checked against the rule its style or
            // organization promises.
            RunOnPool((form, pool) =>
            {
                // Balanced honours the type minimums and, East to West, orders by falling longitude.
                GenerateWith(form, dialog =>
                {
                    // The second drop-down, found by its NASCAR Style item, sets the organization
                    // to East to West.
                    Choose(dialog, "NASCAR Style", "East to West");
                    Count(dialog).Value = 10;
                    // Minimum finds the numeric field laid out beside each type's label.
                    Minimum(dialog, "Short Track").Value = 4;
                    Minimum(dialog, "Road Course").Value = 1;
                });
                List<TrackEntry> races = Races(form);
                Assert.Equal(10, races.Count);
                Assert.True(races.Count(race => race.TrackTypeDisplay == "Short Track") >= 4);
                Assert.Contains(races, race => race.TrackTypeDisplay == "Road Course");
                // Ten distinct venues: without repeats, no track is used twice.
                Assert.Equal(10, races.Select(race => race.TrackFolder).Distinct().Count());
                // Longitude looks up each race's state in MainForm's state table, and the season's
                // sequence must already be in descending order.
                Assert.Equal(races.Select(Longitude).OrderByDescending(value => value), races.Select(Longitude));

                // Random with repeats keeps every venue within the visit limit, West to East.
                GenerateWith(form, dialog =>
                {
                    Choose(dialog, "Balanced", "Random");
                    Count(dialog).Value = 20;
                    // Thirteen venues cannot fill twenty races on their own, so repeats are needed
                    // here.
                    Box(dialog, "Allow repeat venues").Checked = true;
                    Choose(dialog, "NASCAR Style", "West to East");
                });
                races = Races(form);
                Assert.Equal(20, races.Count);
                // No venue is visited more than twice.
                Assert.True(races.GroupBy(race => race.TrackFolder).All(venue => venue.Count() <= 2));
                Assert.All(races, race => Assert.Equal("Random selection", race.GenerationReason));
                // West to East gives an ascending longitude order.
                Assert.Equal(races.Select(Longitude).OrderBy(value => value), races.Select(Longitude));

                // Real Season Mix follows the reference season; Random organization only reorders.
                GenerateWith(form, dialog =>
                {
                    Choose(dialog, "Balanced", "Real Season Mix");
                    Count(dialog).Value = 12;
                    Choose(dialog, "NASCAR Style", "Random");
                });
                races = Races(form);
                Assert.Equal(12, races.Count);
                Assert.Equal(12, races.Select(race => race.TrackFolder).Distinct().Count());
                // Each reason either names the reference mix or reads Automatic Fallback; the
                // reason is also the assertion message, so a failing race shows its own text.
                Assert.All(races, race => Assert.True(race.GenerationReason.StartsWith("Real Season Mix (") || race.GenerationReason == "Automatic Fallback", race.GenerationReason));

                // NASCAR Style opens at Daytona and, after 2020, closes at Phoenix.
                UiTest.Field<NumericUpDown>(form, "customYear").Value = 2024;
                // With the year set to 2024, 13 races from the 13-track pool use every venue once,
                // so both daytona and phoenix are present and their positions can be checked.
                GenerateWith(form, dialog => Count(dialog).Value = 13);
                races = Races(form);
                Assert.Equal(13, races.Select(race => race.TrackFolder).Distinct().Count());
                Assert.Equal("daytona", races.First().TrackFolder);
                Assert.Equal("phoenix", races.Last().TrackFolder);
            });
        }

        [Fact]
        public void ScheduleBuildersKeepTypeQuotasVenueLimitsEraFitAndTheFinale()
        {
            UiTest.Run(form =>
            {
                // track builds a TrackEntry whose folder is its name with spaces turned into
                // underscores and whose type hint is the given code; count tallies races with one
                // type hint.
                Func<string, string, TrackEntry> track = (name, type) => new TrackEntry { TrackName = name, TrackFolder = name.Replace(' ', '_'), TrackTypeHint = type };
                Func<IEnumerable<TrackEntry>, string, int> count = (races, type) => races.Count(race => race.TrackTypeHint == type);

                // Balanced, 10 races: two road courses and one superspeedway.
                List<TrackEntry> candidates = Enumerable.Range(0, 18).Select(i => track("Track " + i, (i % 6).ToString())).ToList();
                List<TrackEntry> balanced = (List<TrackEntry>)UiTest.Call(form, "BuildBalancedSelection", candidates, 10, 1);
                Assert.Equal((2, 1), (count(balanced, "5"), count(balanced, "4")));

                // Real season template: venues within the repeat settings; a substitute goes by era fit.
                List<TrackEntry> pool = new[] { "Bristol Motor Speedway|0", "Alpha Oval 1998|2", "Beta Oval 1960|2", "Gamma Oval 2020|2", "Delta Oval|2" }
                    .Select(entry => track(entry.Split('|')[0], entry.Split('|')[1])).ToList();
                Func<bool, int, List<TrackEntry>> template = (repeats, maximum) => (List<TrackEntry>)UiTest.Call(form, "BuildRealSeasonTemplateSelection", pool, 33, "cup", 1998, false, repeats, maximum);
                // Without repeats, each of the five pool venues appears exactly once.
                List<TrackEntry> once = template(false, 3);
                Assert.Equal(pool.Count, once.Select(race => race.TrackName).Distinct().Count());
                // The expected lineup opens with Bristol, then Alpha Oval 1998, and closes with
                // Gamma Oval 2020.
                Assert.Equal(new[] { "Bristol Motor Speedway", "Alpha Oval 1998", "Gamma Oval 2020" }, new[] { once[0], once[1], once.Last() }.Select(race => race.TrackName));
                // With repeats allowed and a limit of 2, the most-used venue appears exactly
                // twice.
                Assert.Equal(2, template(true, 2).GroupBy(race => race.TrackName).Max(venue => venue.Count()));

                // Anchors taken from the pool keep the schedule's length and its 1998 finale.
                List<TrackEntry> schedule = Enumerable.Range(0, 10).Select(i => track("Oval " + i, "2")).ToList();
                // The pool passed to ApplyAuthenticAnchors is the schedule plus three anchor
                // tracks.
                List<TrackEntry> anchors = new[] { "Daytona", "Bristol", "Atlanta" }.Select(name => track(name, "2")).ToList();
                List<TrackEntry> anchored = (List<TrackEntry>)UiTest.Call(form, "ApplyAuthenticAnchors", schedule, schedule.Concat(anchors).ToList(), 1998, false, 1);
                // The anchored schedule still has 10 races, opens at Daytona and ends at Atlanta,
                // so anchors replace scheduled races instead of being added.
                Assert.Equal((10, "Daytona", "Atlanta"), (anchored.Count, anchored[0].TrackName, anchored.Last().TrackName));
                // Bristol is placed somewhere inside the schedule as well.
                Assert.Contains(anchored, race => race.TrackName == "Bristol");
            });
        }

        [Fact]
        public void GeneratorSettingsRoundTripAndOlderLayoutsMigrate()
        {
            // Every field is given a non-default value so a field lost in serialization changes
            // the comparison below.
            GeneratorSettings settings = new GeneratorSettings
            {
                CategoryIndex = 8, StyleIndex = 2, SeriesIndex = 1, EraYear = 2001, OrderIndex = 2, LightingIndex = 5, RaceCount = 30, MaximumVisits = 4,
                MatchReferenceCount = true, UseShort = true, UseLong = true, UseRoad = true, AllowRepeats = true, ReplaceCurrent = true
            };
            settings.MinimumTypeCounts["Short Track"] = 3;
            settings.PreferredRepeatVenues.Add("Bristol; Night");
            settings.PreferredRepeatTypes.Add("Long Oval");
            // Static invokes MainForm's private static methods by name.
            string text = (string)Static("SerializeGeneratorSettings", settings);
            // The current layout has 25 semicolon-separated fields.
            Assert.Equal(25, text.Split(';').Length);
            GeneratorSettings back = Deserialize(text);
            // Describe lists every public field, so the round trip must restore all of them.
            Assert.Equal(Describe(settings), Describe(back));

            // Unversioned layout: one intermediate flag, old category, style and order numbers,
            // short type names.
            GeneratorSettings old = Deserialize("2;4;0;1998;3;0;20;0;1;1;1;1;1;0;1;3;1;1;Short:2,Intermediate:3,Road:1;Bristol;Intermediate|Dirt|Road");
            Assert.Equal(new[] { 0, 0, 3, 3, 20 }, new[] { old.CategoryIndex, old.StyleIndex, old.OrderIndex, old.MaximumVisits, old.RaceCount });
            Assert.True(old.UseMile && old.UseMedium && old.UseLong && !old.UseDirt);
            Assert.Equal("Road Course:1,Short Track:2", string.Join(",", old.MinimumTypeCounts.OrderBy(pair => pair.Key).Select(pair => pair.Key + ":" + pair.Value)));
            Assert.Equal(new[] { "Mile Oval", "Medium Oval", "Long Oval", "Road Course" }, old.PreferredRepeatTypes);

            // Version 4: old style 4 was the fantasy pool.
            GeneratorSettings fourth = Deserialize("3;4;0;1998;1;0;20;0;1;1;1;1;1;1;0;2;1;1;;;;1;1;1;4");
            Assert.Equal(new[] { 1, 0, 1 }, new[] { fourth.CategoryIndex, fourth.StyleIndex, fourth.OrderIndex });
            // A three-field string is too short for any layout, so it gives null.
            Assert.Null(Deserialize("1;2;3"));
        }

        [Fact]
        public void SeasonStateKeepsHistoricalFlagsAndMarksVanishedFolders()
        {
            string file = Path.Combine(TestTracks.NewRoot(), "historical.nrsb");
            RunOnPool((form, pool) =>
            {
                AddRaces(form, pool, "bristol", "sonoma", "texas");
                List<TrackEntry> races = Races(form);
                // Historical flags, a chassis hint and the source series and year are set
                // directly, and historical mode is switched on before saving.
                races[1].HistoricalSubstitution = true;
                races[2].ChassisTypeHint = "3";
                typeof(MainForm).GetField("historicalSourceSeries", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, "cup");
                typeof(MainForm).GetField("historicalSourceYear", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, 1998);
                UiTest.Call(form, "SetHistoricalSeasonMode", true);
                Answer(() => MenuItem(form, "seasonGeneratorSeasonMenu", "Save Season").PerformClick(), ("Save As", dialog => AnswerFile(dialog, file)));

                // Deleting two track folders and refreshing means the next scan no longer lists
                // them.
                Directory.Delete(Path.Combine(pool, "bristol"), true);
                Directory.Delete(Path.Combine(pool, "sonoma"), true);
                Click(form, "Refresh List");
                // Historical mode is turned off, so the load itself must switch it back on.
                UiTest.Call(form, "SetHistoricalSeasonMode", false);
                Answer(() => MenuItem(form, "seasonGeneratorSeasonMenu", "Load Season").PerformClick(), ("Open", dialog => AnswerFile(dialog, file)));

                races = Races(form);
                Assert.True(UiTest.Field<bool>(form, "historicalSeasonMode"));
                Assert.Equal(1998, UiTest.Field<int>(form, "historicalSourceYear"));
                // Bristol is marked missing; sonoma keeps its substitution flag instead of being
                // marked missing, but loses its folder path; texas still resolves to the pool.
                Assert.Equal(new[] { true, false, false }, races.Select(race => race.HistoricalMissing).ToArray());
                Assert.Equal(new[] { false, true, false }, races.Select(race => race.HistoricalSubstitution).ToArray());
                Assert.Equal("Saved track folder is not present in the current scan", races[0].GenerationReason);
                Assert.Equal("", races[1].FolderPath);
                Assert.Equal(Path.Combine(pool, "texas"), races[2].FolderPath);
                Assert.Equal("3", races[2].ChassisTypeHint);
                // The race count field is disabled while historical mode is on.
                Assert.False(UiTest.Field<NumericUpDown>(form, "customRaceCount").Enabled);
            });
        }

        [Fact]
        public void SeasonIniTextForATwoRaceSeason()
        {
            // The tab inside the first event name must come out as a space in the ini text.
            List<TrackEntry> races = new List<TrackEntry>
            {
                new TrackEntry { EventName = "Daytona\t500", TrackFolder = "daytona", Laps = 200, StartingGrid = 1, RaceDate = new DateTime(2003, 2, 16) },
                new TrackEntry { EventName = "Food City 500", TrackFolder = "bristol", Laps = 500, StartingGrid = 1, RaceDate = new DateTime(2003, 3, 23) }
            };
            // Each key is written as key = value, padded out to a column, then a tab and a
            // semicolon comment; events are numbered from 1, and the file ends with a Season
            // section.
            string expected =
                "[ Event1 ]\n" +
                "day = 16                                \t; Day of the event [1-31]\n" +
                "month = 2                               \t; Month of the event [1-12]\n" +
                "name = Daytona 500\t\t\t; Name of the event\n" +
                "numberOfLaps = 200                       \t; Number of laps for the race session\n" +
                "trackDirectory = daytona\t\t; Directory for the track data\n" +
                "startingGrid = 1\t\t\t\t; Starting grid: grid_2x2_InLinePoleOnLeft\n" +
                "\n" +
                "[ Event2 ]\n" +
                "day = 23                                \t; Day of the event [1-31]\n" +
                "month = 3                               \t; Month of the event [1-12]\n" +
                "name = Food City 500\t\t\t; Name of the event\n" +
                "numberOfLaps = 500                       \t; Number of laps for the race session\n" +
                "trackDirectory = bristol\t\t; Directory for the track data\n" +
                "startingGrid = 1\t\t\t\t; Starting grid: grid_2x2_InLinePoleOnLeft\n" +
                "\n" +
                "[ Season ]\n" +
                "name = Winston Cup                  \t; Name of the season\n" +
                "numEvents = 2                           \t; Number of events in the season\n" +
                "year = 2003                              \t; Year for the season\n";
            // BuildSeason returns the text with plain line feeds; the CRLF endings checked in the
            // export test are not part of this string.
            Assert.Equal(expected, Static("BuildSeason", races, "Winston Cup", 2003));
        }

        // ---- Helpers ----

        /// <summary>
        /// Thirteen tracks of every type in eleven states, one of them dirt.
        /// </summary>
        private static string MakePool()
        {
            // States are spread out so the geographic orders can be checked, and sonoma is the
            // pool's only track with type code 5.
            string root = TestTracks.NewRoot();
            TestTracks.Make(root, "daytona", "Daytona International Speedway", "Daytona Beach", "FL", 2.5, 4);
            TestTracks.Make(root, "talladega", "Talladega Superspeedway", "Talladega", "AL", 2.66, 4);
            TestTracks.Make(root, "martinsville", "Martinsville Speedway", "Ridgeway", "VA", 0.526, 0);
            TestTracks.Make(root, "bristol", "Bristol Motor Speedway", "Bristol", "TN", 0.533, 0);
            TestTracks.Make(root, "richmond", "Richmond International Raceway", "Richmond", "VA", 0.75, 0);
            TestTracks.Make(root, "eldora", "Eldora Dirt Speedway", "Rossburg", "OH", 0.5, 0, dirt: true);
            TestTracks.Make(root, "dover", "Dover International Speedway", "Dover", "DE", 1.0, 1);
            TestTracks.Make(root, "phoenix", "Phoenix International Raceway", "Avondale", "AZ", 1.0, 1);
            TestTracks.Make(root, "texas", "Texas Motor Speedway", "Fort Worth", "TX", 1.5, 2);
            TestTracks.Make(root, "charlotte", "Lowe's Motor Speedway", "Concord", "NC", 1.5, 2);
            TestTracks.Make(root, "michigan", "Michigan International Speedway", "Brooklyn", "MI", 2.0, 3);
            TestTracks.Make(root, "pocono", "Pocono Raceway", "Long Pond", "PA", 2.5, 3);
            TestTracks.Make(root, "sonoma", "Sears Point Raceway", "Sonoma", "CA", 1.95, 5);
            return root;
        }

        /// <summary>
        /// Runs the body on the main window with a fresh pool as the Season Generator folder.
        /// </summary>
        private static void RunOnPool(Action<MainForm, string> body, string extraPreference = null)
        {
            // A new pool is made for each call, so tests never share track folders.
            string pool = MakePool();
            // UseFolder is passed as UiTest.Run's setup action, so preferences name the pool and
            // any extra line.
            UiTest.Run(form => body(form, pool), () => UseFolder(pool, extraPreference));
        }

        private static void UseFolder(string root, string extraPreference = null)
        {
            // Overwrites preferences.txt entirely with a TRACKSFOLDER line and the optional extra
            // line, each ending in CRLF; any earlier preferences are dropped.
            File.WriteAllText(PortableDataStore.PathFor("preferences.txt"), "TRACKSFOLDER\t" + root + "\r\n" + (extraPreference == null ? "" : extraPreference + "\r\n"));
        }

        /// <summary>
        /// Adds races through the code behind Single Track's Add Selected.
        /// </summary>
        private static void AddRaces(MainForm form, string root, params string[] folders)
        {
            // AddCustomTrack takes a track's full folder path, one race per call, in the given
            // order.
            foreach (string folder in folders) UiTest.Call(form, "AddCustomTrack", Path.Combine(root, folder));
        }

        /// <summary>
        /// Opens Generate Season, applies the settings and generates.
        /// </summary>
        private static void GenerateWith(MainForm form, Action<Form> settings)
        {
            // Only the generator window is expected, so any notice the settings trigger fails the
            // test after three seconds.
            Answer(() => Click(form, "Generate Season"), (GeneratorDialog, dialog => { settings(dialog); Generate(dialog); }));
        }

        private static void Generate(Form dialog)
        {
            // Presses the dialog's one OK button whatever its caption, so it also works when the
            // button reads Regenerate.
            All(dialog).OfType<Button>().Single(button => button.DialogResult == DialogResult.OK).PerformClick();
        }

        private static List<TrackEntry> Races(MainForm form)
        {
            // ToList copies the list but not its entries, so setting a field on a returned race
            // changes the form's race.
            return UiTest.Field<BindingList<TrackEntry>>(form, "customTracks").ToList();
        }

        private static string[] Folders(MainForm form)
        {
            return Races(form).Select(race => race.TrackFolder).ToArray();
        }

        private static List<TrackEntry> Installed(MainForm form)
        {
            return UiTest.Field<List<TrackEntry>>(form, "installedTracks");
        }

        private static string Status(MainForm form)
        {
            return UiTest.Field<ToolStripStatusLabel>(form, "statusLabel").Text;
        }

        private static string Describe(TrackEntry race)
        {
            // Joins the race fields a season save should keep, with the date as yyyy-MM-dd so the
            // time of day is ignored.
            return string.Join("|", race.Order, race.RaceDate.ToString("yyyy-MM-dd"), race.EventName, race.TrackFolder, race.TrackName, race.Location, race.Laps, race.TrackLength, race.TrackTypeHint, race.SurfaceHint, race.FolderPath);
        }

        private static string Describe(GeneratorSettings settings)
        {
            // Only public fields are listed; each one is shown as name=value.
            return string.Join("|", typeof(GeneratorSettings).GetFields().Select(field =>
            {
                object value = field.GetValue(settings);
                System.Collections.IEnumerable list = value as System.Collections.IEnumerable;
                // A string field is also IEnumerable, so it is written character by character with
                // commas; equal strings still give equal text.
                return field.Name + "=" + (list == null ? value.ToString() : string.Join(",", list.Cast<object>()));
            }));
        }

        private static double Longitude(TrackEntry race)
        {
            // The state code is the text after the last comma in Location, so "Fort Worth, TX"
            // gives TX.
            string state = race.Location.Split(',').Last().Trim();
            // Reads MainForm's private static state table.
            List<UsStateGeography> states = (List<UsStateGeography>)typeof(MainForm).GetField("UsStateGeographies", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            return states.Single(geography => geography.Code == state).Longitude;
        }

        private static object Static(string name, params object[] args)
        {
            // Errors thrown inside the invoked method arrive wrapped in a
            // TargetInvocationException.
            return typeof(MainForm).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        }

        private static GeneratorSettings Deserialize(string text)
        {
            return (GeneratorSettings)Static("DeserializeGeneratorSettings", text);
        }

        private static IEnumerable<Control> All(Control root)
        {
            // Walks the tree depth-first, each control before its children, so First picks the
            // earliest match in that order.
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        private static void Click(Control root, string text)
        {
            // First, unlike the other finders, lets a caption repeat; the earliest button in tree
            // order wins.
            All(root).OfType<Button>().First(button => button.Text == text).PerformClick();
        }

        private static ComboBox Combo(Control root, string anyItem)
        {
            // Single makes the lookup fail if two drop-downs list the same item.
            return All(root).OfType<ComboBox>().Single(combo => combo.Items.Contains(anyItem));
        }

        /// <summary>
        /// Picks an entry in the drop-down that lists anyItem.
        /// </summary>
        private static void Choose(Control root, string anyItem, string pick)
        {
            // The pick must be one of the drop-down's items.
            Combo(root, anyItem).SelectedItem = pick;
        }

        private static CheckBox Box(Control root, string text)
        {
            return All(root).OfType<CheckBox>().Single(box => box.Text == text);
        }

        /// <summary>
        /// The generator's race count, the only 1 to 200 field.
        /// </summary>
        private static NumericUpDown Count(Form dialog)
        {
            // Single fails if the dialog ever has a second field with this range.
            return All(dialog).OfType<NumericUpDown>().Single(field => field.Minimum == 1 && field.Maximum == 200);
        }

        /// <summary>
        /// The minimum-races field laid out beside a track type's label.
        /// </summary>
        private static NumericUpDown Minimum(Form dialog, string type)
        {
            Label label = All(dialog).OfType<Label>().Single(item => item.Text == type);
            // The field must sit 105 pixels to the right of the label, with tops within 10 pixels,
            // in the same parent.
            return label.Parent.Controls.OfType<NumericUpDown>().Single(field => field.Left == label.Left + 105 && Math.Abs(field.Top - label.Top) < 10);
        }

        private static ToolStripItem MenuItem(MainForm form, string menu, string text)
        {
            return UiTest.Field<ContextMenuStrip>(form, menu).Items.Cast<ToolStripItem>().Single(item => item.Text == text);
        }

        /// <summary>
        /// The drop-down menus now on screen (Mono keeps every tool strip in ToolStripManager).
        /// </summary>
        private static IEnumerable<ToolStripDropDown> OpenDropDowns()
        {
            // ToolStripManager keeps its tool strips in a private static list of weak references.
            System.Collections.IList strips = (System.Collections.IList)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // A collected strip has a null Target and drops out at OfType; only visible drop-downs
            // are kept.
            return strips.Cast<WeakReference>().Select(reference => reference.Target).OfType<ToolStripDropDown>().Where(menu => menu.Visible).ToList();
        }

        /// <summary>
        /// Answers Mono's folder picker with a path.
        /// </summary>
        private static void AnswerFolder(Form dialog, string path)
        {
            // The folder picker form holds its FolderBrowserDialog in a private owner field; the
            // path is set there before closing with OK.
            FolderBrowserDialog owner = (FolderBrowserDialog)dialog.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
            owner.SelectedPath = path;
            dialog.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Types a path into Mono's file dialog and presses its Save or Open button.
        /// </summary>
        private static void AnswerFile(Form dialog, string path)
        {
            // The exact ComboBox type, excluding subclasses, in DropDown style is taken as the
            // file name box.
            dialog.Controls.OfType<ComboBox>().First(combo => combo.GetType() == typeof(ComboBox) && combo.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            // Whichever of Save or Open the dialog shows is pressed.
            dialog.Controls.OfType<Button>().First(button => button.Text == "Save" || button.Text == "Open").PerformClick();
        }

        /// <summary>
        /// Runs a click that opens modal windows and answers them in order: each step waits for a
        /// window whose title or message contains its text. Returns each answered window as
        /// "title: message". A window no step expects is closed after three seconds and fails
        /// the test.
        /// </summary>
        private static List<string> Answer(Action click, params (string match, Action<Form> act)[] steps)
        {
            // Steps are consumed from the head of this queue, so windows must appear in the listed
            // order.
            Queue<(string match, Action<Form> act)> pending = new Queue<(string, Action<Form>)>(steps);
            List<string> seen = new List<string>();
            List<string> unexpected = new List<string>();
            List<Exception> failures = new List<Exception>();
            // A form, once matched or timed out, is never looked at again, so a window that opens
            // again must be a new form.
            HashSet<Form> handled = new HashSet<Form>();
            // Records when each unmatched window was first seen, for the three-second limit.
            Dictionary<Form, DateTime> strangers = new Dictionary<Form, DateTime>();
            // A WinForms timer ticks on the UI thread, so it keeps firing while click is blocked
            // in a modal window's loop.
            using (Timer timer = new Timer { Interval = 40 })
            {
                timer.Tick += delegate
                {
                    // The open forms are copied first because a step or a cancel may close windows
                    // during the loop.
                    foreach (Form window in Application.OpenForms.Cast<Form>().Where(open => !(open is MainForm) && open.Visible && !handled.Contains(open)).ToList())
                    {
                        string text = window.Text + ": " + MessageOf(window);
                        // Only the head step is tried, against the title and message together.
                        if (pending.Count > 0 && text.Contains(pending.Peek().match))
                        {
                            Action<Form> act = pending.Dequeue().act;
                            handled.Add(window);
                            seen.Add(text);
                            // The step runs later through BeginInvoke instead of inside the tick,
                            // so a step that opens its own modal window does not block the tick
                            // handler.
                            window.BeginInvoke(new Action(delegate
                            {
                                // A failing step is recorded and its window cancelled if still
                                // visible, so click can return and the failure is rethrown
                                // afterwards.
                                try { act(window); }
                                catch (Exception ex) { failures.Add(ex); if (window.Visible) window.DialogResult = DialogResult.Cancel; }
                            }));
                            // At most one window is matched per tick; the open forms are read
                            // again on the next tick.
                            return;
                        }
                        // A window the head step does not match gets a first-seen time; if it is
                        // still unmatched three seconds later it is cancelled and recorded.
                        if (!strangers.ContainsKey(window)) strangers[window] = DateTime.Now;
                        else if (DateTime.Now - strangers[window] > TimeSpan.FromSeconds(3))
                        {
                            handled.Add(window);
                            unexpected.Add(text);
                            window.DialogResult = DialogResult.Cancel;
                        }
                    }
                };
                timer.Start();
                // Blocks until any modal windows it opened have closed.
                click();
                // Waits until every step has matched a window.
                UiTest.WaitFor(() => pending.Count == 0, 10);
            }
            // Only the first failure is rethrown, as the inner exception.
            if (failures.Count > 0) throw new Exception("A dialog step failed", failures[0]);
            // Any window that timed out unmatched fails the test here.
            Assert.Empty(unexpected);
            return seen;
        }

        private static string MessageOf(Form window)
        {
            // The message box form keeps its text in a private msgbox_text field; other windows
            // have no such field, give an empty message, and are matched by title alone.
            FieldInfo field = window.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? "" : (string)field.GetValue(window);
        }
    }
}
