/*
 * Drives the Season Library tab of MainForm through its buttons, grid and private members, which
 * UiTest.Field and UiTest.Call reach by name. Each test checks the rows, files and dialogs that an
 * action produces. Most tests go through OnTab, which selects the tab and, when given a tracks
 * folder, stores it in preferences.txt. Build then scans that folder and auto-builds the selected
 * season into the historicalRows binding list. Modal windows opened along the way are answered by
 * Answering, which polls with a timer and posts each answer so the blocked action can return.
 * MakeTracks installs only three tracks, so most scheduled venues end up Review or Missing, and
 * many assertions rely on that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace NR2003SeasonBuilder.Tests
{
    /// <summary>
    /// Season Library tab: each job from its control on a small tracks folder, then the rules the
    /// jobs rest on (CSV headers, score thresholds, validation, NRSB1, season.ini text).
    /// </summary>
    public class SeasonLibraryTests
    {
        [Fact]
        public void SeriesAndYearFillTheYearListAndTheSeasonName()
        {
            // No tracks folder is needed, because only the combo boxes and the name box are read.
            OnTab(null, (form, page) =>
            {
                ComboBox series = UiTest.Field<ComboBox>(form, "seriesCombo");
                ComboBox year = UiTest.Field<ComboBox>(form, "yearCombo");
                TextBox name = UiTest.Field<TextBox>(form, "historicalSeasonName");
                // Joins the first and last year items, so "1998-1949" also shows that the list
                // runs from newest to oldest.
                Func<string> range = () => year.Items[0] + "-" + year.Items[year.Items.Count - 1];
                Assert.Equal(("1998-1949", "1998 NASCAR Winston Cup Series"), (range(), name.Text));

                // Switching series replaces the year range, but the name keeps 1998, the year
                // still in effect. Picking 2022 then shows the series under another name, so the
                // name depends on both series and year.
                series.SelectedIndex = 1;
                Assert.Equal(("2022-1982", "1998 NASCAR Busch Series"), (range(), name.Text));
                year.SelectedItem = "2022";
                Assert.Equal("2022 NASCAR Xfinity Series", name.Text);
                series.SelectedIndex = 2;
                Assert.Equal(("2022-1995", "2022 NASCAR Camping World Truck Series"), (range(), name.Text));
            });
        }

        [Fact]
        public void ScanTracksAsksForTheFolderThenReadsItAndRescoresTheSchedule()
        {
            // The folder is made up front but deliberately not passed to OnTab, so the first scan
            // has no known folder.
            string tracks = MakeTracks();
            OnTab(null, (form, page) =>
            {
                // With no known folder, Scan Tracks opens exactly one modal window to ask for one.
                // Closing it cancels the scan and leaves installedTracks empty.
                Assert.Single(Answering(() => Click(page, "Scan Tracks"), Close));
                Assert.Empty(UiTest.Field<List<TrackEntry>>(form, "installedTracks"));

                // Sets the private lastTracksFolder directly, so the next scan reads this folder
                // without asking for it.
                typeof(MainForm).GetField("lastTracksFolder", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, tracks);
                Build(page);
                Assert.Equal(3, UiTest.Field<List<TrackEntry>>(form, "installedTracks").Count);
                // The 1998 schedule has a race at California Speedway, but MakeTracks installs no
                // track for it.
                HistoricalRow california = Rows(form).Single(row => row.Venue == "California Speedway");
                Assert.Equal("Missing", california.MatchStatus);

                // After fontana is added, a rescan must rescore the existing rows. The same
                // california object is checked again, so rows are updated in place, not rebuilt.
                TestTracks.Make(tracks, "fontana", "California Speedway", "Fontana", "CA", 2.0, 3, laps: 250);
                Click(page, "Scan Tracks");
                Assert.Equal(("fontana", "Matched"), (california.MatchedFolder, california.MatchStatus));
            });
        }

        [Fact]
        public void AutoBuildMatchesEachRaceOfTheSelectedSeason()
        {
            OnTab(MakeTracks(), (form, page) =>
            {
                Build(page);
                BindingList<HistoricalRow> rows = Rows(form);
                // The 1998 Winston Cup schedule gives 33 rows. Only Daytona, Bristol and
                // Martinsville can match strongly.
                Assert.Equal(33, rows.Count);
                Assert.Equal(("Daytona 500", "daytona", "Matched"), (rows[0].RaceName, rows[0].MatchedFolder, rows[0].MatchStatus));
                // 85 is the lowest score that counts as Matched, as the threshold test below
                // shows.
                Assert.True(rows[0].MatchScore >= 85);
                Assert.Contains("canonical venue", rows[0].MatchReason);
                HistoricalRow talladega = rows.First(row => row.Venue == "Talladega Superspeedway");
                // Talladega has no installed track yet still scores 44. That falls in the Review
                // band, at least 35 and below 85.
                Assert.Equal((44, "Review"), (talladega.MatchScore, talladega.MatchStatus));
                HistoricalRow searsPoint = rows.Single(row => row.Venue == "Sears Point Raceway");
                // An unmatched venue gets an empty folder, a score of 0 and a fixed reason. The
                // source event still carries its own starting grid of 2.
                Assert.Equal(("", 0, "Missing", "No confident venue match"), (searsPoint.MatchedFolder, searsPoint.MatchScore, searsPoint.MatchStatus, searsPoint.MatchReason));
                Assert.Equal(2, searsPoint.Source.StartingGrid);
                Assert.StartsWith("33 races | ", UiTest.Field<Label>(form, "historicalStats").Text);
            });
        }

        [Fact]
        public void AutoBuildReportsASeasonTheDatabaseLacks()
        {
            OnTab(MakeTracks(), (form, page) =>
            {
                // Tracks are scanned before the year changes, so the only dialog that can appear
                // is the one about the season.
                Click(page, "Scan Tracks");
                UiTest.Field<ComboBox>(form, "yearCombo").SelectedItem = "1997";
                // 1997 is in the year list but has no schedule, so Auto Build shows one window
                // with this caption and loads nothing.
                Assert.Equal(new[] { "Schedule unavailable" }, Answering(() => Click(page, "Auto Build"), Close));
                Assert.Empty(Rows(form));
            });
        }

        [Fact]
        public void ChangeRescoresTheRowWithTheChosenTrackOrMarksItMissing()
        {
            OnTab(MakeTracks(), (form, page) =>
            {
                Build(page);
                DataGridView grid = Grid(form);
                // Grid cell clicks have no PerformClick, so the form's private handler is called
                // with the HistoricalChangeTrack column of row 0.
                Action change = () => UiTest.Call(form, "HistoricalGridCellContentClick", grid, new DataGridViewCellEventArgs(grid.Columns["HistoricalChangeTrack"].Index, 0));
                HistoricalRow daytona = Rows(form)[0];

                Answering(change, dialog =>
                {
                    // Typing "brist" narrows the chooser to bristol, the only one of the three
                    // installed folders containing that text.
                    dialog.Controls.OfType<TextBox>().Single().Text = "brist";
                    Assert.Equal(new[] { "bristol" }, dialog.Controls.OfType<ListBox>().Single().Items.Cast<string>());
                    ButtonOf(dialog, "Use Selected Track").PerformClick();
                });
                // A manual pick whose track is not the row's venue lands on Review, not Matched.
                // Its reason keeps the scored reason after the "manual choice; " prefix.
                Assert.Equal(("bristol", "Review"), (daytona.MatchedFolder, daytona.MatchStatus));
                Assert.StartsWith("manual choice; ", daytona.MatchReason);

                // The same handler runs on the same row again. Mark Missing clears the folder and
                // zeroes the score.
                Answering(change, dialog => ButtonOf(dialog, "Mark Missing").PerformClick());
                Assert.Equal(("", 0, "Missing"), (daytona.MatchedFolder, daytona.MatchScore, daytona.MatchStatus));
            });
        }

        [Fact]
        public void ScheduleSourcesImportACsvIntoTheGridAndTheCacheAndLoadItBack()
        {
            string csv = WriteFile("schedule.csv", "Date,Venue,Race Name,Laps", "1998-03-29,Bristol Motor Speedway,Food City 500,500", "1998-04-19,Martinsville Speedway,Goody's 500,500");
            OnTab(MakeTracks(), (form, page) =>
            {
                Click(page, "Scan Tracks");
                // The first answer clicks Import in the Schedule Sources window, and the file
                // dialog it opens is the second window. Posting each answer is what lets that
                // nested dialog be answered.
                Answering(() => UiTest.Call(form, "ShowScheduleSources"), dialog => ButtonOf(dialog, "Import Schedule CSV").PerformClick(), FileName(csv));
                // Imported races are matched at once against the scanned tracks, in the CSV's
                // order.
                Assert.Equal(new[] { "bristol", "martinsville" }, Rows(form).Select(row => row.MatchedFolder));
                // Importing also caches the CSV under the series and year, here cup and 1998.
                Assert.True(File.Exists(Path.Combine(PortableDataStore.CachePath("Schedules", "cup"), "1998.csv")));

                // Auto Build replaces the two imported races with the full schedule. Loading the
                // cache must then bring back exactly the two CSV races.
                Click(page, "Auto Build");
                Answering(() => UiTest.Call(form, "ShowScheduleSources"), dialog => ButtonOf(dialog, "Load Cached Schedule").PerformClick());
                Assert.Equal(new[] { "Food City 500", "Goody's 500" }, Rows(form).Select(row => row.RaceName));
            });
        }

        [Fact]
        public void OpenRacingReferenceCopiesTheAddressWhenNoBrowserOpens()
        {
            OnTab(null, (form, page) =>
            {
                // The test process cannot start a browser here, so the click raises a Browser
                // error window. That window is closed before the Schedule Sources window closes
                // itself.
                Assert.Equal(new[] { "Schedule Sources", "Browser error" }, Answering(() => UiTest.Call(form, "ShowScheduleSources"),
                    dialog => { ButtonOf(dialog, "Open Racing-Reference in Browser").PerformClick(); dialog.Close(); }, Close));
                // When the browser fails, the season page address for the selected year is left on
                // the clipboard instead.
                Assert.Equal("https://www.racing-reference.info/season-stats/1998/W/", Clipboard.GetText());
            });
        }

        [Fact]
        public void MissingTrackReportListsMissingAndReviewRaces()
        {
            string file = Path.Combine(TestTracks.NewRoot(), "missing.txt");
            OnTab(MakeTracks(), (form, page) =>
            {
                Build(page);
                Answering(() => UiTest.Call(form, "ExportMissingReport"), FileName(file));
                string[] lines = File.ReadAllLines(file);
                // The report opens with the season name, a blank line and a heading, then one line
                // per race numbered by its order.
                Assert.Equal(new[] { "1998 NASCAR Winston Cup Series", "", "Missing or review-needed tracks:" }, lines.Take(3));
                // Review rows carry the matched folder and end with " (review)". Missing rows end
                // with MISSING.
                Assert.Contains(lines, line => line.StartsWith("9. Talladega Superspeedway - ") && line.EndsWith(" (review)"));
                Assert.Contains("16. Sears Point Raceway - MISSING", lines);
                // Every line after the three header lines is a race, so the race lines equal the
                // rows that are not Matched.
                Assert.Equal(Rows(form).Count(row => row.MatchStatus != "Matched"), lines.Length - 3);
            });
        }

        [Fact]
        public void RememberSelectedTrackIsPreferredOnTheNextBuild()
        {
            OnTab(MakeTracks(), (form, page) =>
            {
                Build(page);
                int talladega = Rows(form).IndexOf(Rows(form).First(row => row.Venue == "Talladega Superspeedway"));
                // Talladega is chosen because it sits at Review. The remembered folder must lift
                // it to Matched on the next build.
                Grid(form).CurrentCell = Grid(form).Rows[talladega].Cells[0];
                // Remembering shows a confirmation window, which is closed.
                Answering(() => UiTest.Call(form, "RememberSelectedTrack"), Close);
                // The preference line has the form "PREF:" plus venue id, a tab, then the folder.
                Assert.Contains("PREF:talladega\t" + Rows(form)[talladega].MatchedFolder, File.ReadAllLines(PortableDataStore.PathFor("preferences.txt")));

                // Auto Build rebuilds the schedule from scratch, yet this row now comes out
                // Matched because the remembered folder is preferred.
                Click(page, "Auto Build");
                Assert.Equal("Matched", Rows(form)[talladega].MatchStatus);
                Assert.Contains("remembered favorite", Rows(form)[talladega].MatchReason);
            });
        }

        [Fact]
        public void SaveProjectAndLoadProjectRoundTripTheScheduleInNrsb1()
        {
            string file = Path.Combine(TestTracks.NewRoot(), "season.nrsb");
            // This file starts with NRSB2, not NRSB1, so it must not be taken as a project.
            string notProject = WriteFile("other.nrsb", "NRSB2", "NAME\tOther");
            OnTab(MakeTracks(), (form, page) =>
            {
                Build(page);
                TextBox name = UiTest.Field<TextBox>(form, "historicalSeasonName");
                name.Text = "My\tSeason";
                // The folder is absent from the scan, which exercises the load path for tracks
                // that are no longer installed.
                Rows(form)[1].MatchedFolder = "gone_track";
                string[] saved = Rows(form).Select(Describe).ToArray();
                Answering(() => UiTest.Call(form, "SaveHistoricalProject"), FileName(file));
                // EVENT fields, separated by tabs, are order, date, race, venue, laps, matched
                // folder, venue id and starting grid.
                Assert.Equal(new[] { "NRSB1", "NAME\tMy Season", "YEAR\t1998", "EVENT\t1\t1998-02-15\tDaytona 500\tDaytona International Speedway\t200\tdaytona\tdaytona\t1" },
                    File.ReadLines(file).Take(4));

                // Clearing the rows and switching to 1997 means the load itself must restore both
                // the rows and the year.
                Rows(form).Clear();
                ComboBox year = UiTest.Field<ComboBox>(form, "yearCombo");
                year.SelectedItem = "1997";
                Answering(() => UiTest.Call(form, "LoadHistoricalProject"), FileName(file));
                Assert.Equal(saved, Rows(form).Select(Describe));
                Assert.Equal(("My Season", "1998"), (name.Text, year.SelectedItem));
                // Loaded rows keep a reason, prefixed with "loaded project; ".
                Assert.StartsWith("loaded project; ", Rows(form)[0].MatchReason);
                // The unknown folder is kept but marked Review, so loading does not fall back to
                // rescoring for it.
                Assert.Equal(("Review", "Track not found in current scan"), (Rows(form)[1].MatchStatus, Rows(form)[1].MatchReason));

                // A file without the NRSB1 signature leaves the schedule as it is.
                Assert.Equal(2, Answering(() => UiTest.Call(form, "LoadHistoricalProject"), FileName(notProject), Close).Count);
                // Two windows open here, the file dialog and a message that gets closed. The rows
                // still match what was saved before.
                Assert.Equal(saved, Rows(form).Select(Describe));
            });
        }

        [Fact]
        public void ExportScheduleAsCsvWritesEveryRace()
        {
            string file = Path.Combine(TestTracks.NewRoot(), "schedule.csv");
            OnTab(MakeTracks(), (form, page) =>
            {
                Build(page);
                Answering(() => UiTest.Call(form, "ExportHistoricalCsv"), FileName(file));
                string[] lines = File.ReadAllLines(file);
                // One header line plus one line for each of the 33 races.
                Assert.Equal(34, lines.Length);
                Assert.Equal("Order,Date,Race,Venue,Laps,Matched Track,Status,Score", lines[0]);
                // Text fields are quoted and numeric fields are not, and the score comes last.
                Assert.Equal("1,1998-02-15,\"Daytona 500\",\"Daytona International Speedway\",200,\"daytona\",\"Matched\"," + Rows(form)[0].MatchScore, lines[1]);
            });
        }

        [Fact]
        public void OpenSelectedTrackFolderStartsExplorerOnTheMatchedFolder()
        {
            string tracks = MakeTracks();
            OnTab(tracks, (form, page) =>
            {
                Build(page);
                Grid(form).CurrentCell = Grid(form).Rows[0].Cells[0];
                UiTest.Call(form, "OpenSelectedTrackFolder");
                // The call can return before the launch is recorded in UiTest.StubCalls, so the
                // test waits for the first entry.
                UiTest.WaitFor(() => UiTest.StubCalls().Length > 0);
                // Only the matched folder's full path is recorded, with no other arguments.
                Assert.Equal(new[] { Path.Combine(tracks, "daytona") }, UiTest.StubCalls());
            });
        }

        [Fact]
        public void SearchShowsOnlyTheMatchingRaces()
        {
            OnTab(MakeTracks(), (form, page) =>
            {
                Build(page);
                DataGridView grid = Grid(form);
                TextBox search = UiTest.Field<TextBox>(form, "historicalSearch");
                // Lists the race names of rows the grid still shows, reading each row's bound
                // HistoricalRow.
                Func<IEnumerable<string>> shown = () => grid.Rows.Cast<DataGridViewRow>().Where(row => row.Visible).Select(row => ((HistoricalRow)row.DataBoundItem).RaceName);
                // The current row (Daytona) is one the search hides.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                // The match ignores case: "headache" finds both 1998 races with that name.
                search.Text = "headache";
                Assert.Equal(new[] { "Goody's Headache Powder 500", "Goody's Headache Powder 500" }, shown());
                // An empty search shows all 33 races again.
                search.Text = "";
                Assert.Equal(33, shown().Count());
            });
        }

        [Fact]
        public void MoveUpAndMoveDownReorderAndRenumberTheRaces()
        {
            OnTab(MakeTracks(), (form, page) =>
            {
                Build(page);
                // Row index 2 is the third race, Las Vegas 400.
                Grid(form).CurrentCell = Grid(form).Rows[2].Cells[0];
                Click(page, "Move Up");
                // After moving up, the race sits at index 1 with Order 2, and every Order is
                // renumbered to follow list position.
                Assert.Equal(("Las Vegas 400", 2), (Rows(form)[1].RaceName, Rows(form)[1].Order));
                Assert.Equal(Enumerable.Range(1, 33), Rows(form).Select(row => row.Order));
                // The second Move Down moves the same race again, so the selection follows the
                // moved row: index 1 becomes 3 and Order becomes 4.
                Click(page, "Move Down");
                Click(page, "Move Down");
                Assert.Equal(("Las Vegas 400", 4), (Rows(form)[3].RaceName, Rows(form)[3].Order));
            });
        }

        [Fact]
        public void ColumnsHidesAndShowsAGridColumn()
        {
            OnTab(null, (form, page) =>
            {
                // The column is found by its header text, the same text its menu entry shows.
                DataGridViewColumn surface = Grid(form).Columns.Cast<DataGridViewColumn>().Single(column => column.HeaderText == "Surface");
                // The Columns button opens a drop-down with one entry per column plus the
                // Change... column. Clicking an entry toggles that column's visibility.
                Click(page, "Columns");
                ToolStripMenuItem item = OpenMenuItems().Single(entry => entry.Text == "Surface");
                Assert.Contains(OpenMenuItems(), entry => entry.Text == "Change...");
                item.PerformClick();
                Assert.False(surface.Visible);
                item.PerformClick();
                Assert.True(surface.Visible);
            });
        }

        [Fact]
        public void InspectorShowsThePreviewOfTheSelectedRace()
        {
            OnTab(MakeTracks(), (form, page) =>
            {
                Build(page);
                DataGridView grid = Grid(form);
                TextBox preview = UiTest.Field<TextBox>(form, "trackPreview");
                // Inspector shows trackPreview in its own window, found through the text box's
                // form.
                Click(page, "Inspector");
                Form inspector = preview.FindForm();
                Assert.Equal(("Inspector", true), (inspector.Text, inspector.Visible));

                // Row index 5 is race 6. The preview starts with order, race name and venue, each
                // on its own line.
                grid.CurrentCell = grid.Rows[5].Cells[0];
                Assert.StartsWith("6. Food City 500" + Environment.NewLine + "Bristol Motor Speedway", preview.Text);
                Assert.Contains("STATUS: Matched", preview.Text);
                // Row index 15 is race 16 at Sears Point, which has no match, so the preview says
                // how to choose a track.
                grid.CurrentCell = grid.Rows[15].Cells[0];
                Assert.Contains("Choose an installed track with Change... on this row.", preview.Text);

                // After the window is closed, clicking Inspector again shows the preview's form
                // once more.
                inspector.Close();
                Click(page, "Inspector");
                Assert.True(preview.FindForm().Visible);
            });
        }

        [Fact]
        public void ExportWritesTheSeasonIniTextInWindows1252WithCrlfAndBacksUpTheOldFile()
        {
            // The é in the race name checks that the file is written in code page 1252, not UTF-8.
            string csv = WriteFile("two.csv", "Order,Date,Race Name,Venue,Laps", "1,1998-03-29,Food City Caf\u00e9 500,Bristol Motor Speedway,500", "2,1998-04-19,Goody's 500,Martinsville Speedway,500");
            string folder = TestTracks.NewRoot();
            string ini = Path.Combine(folder, "season.ini");
            // An existing season.ini must be kept as a backup before it is overwritten.
            File.WriteAllText(ini, "old season");
            OnTab(MakeTracks(), (form, page) =>
            {
                Click(page, "Scan Tracks");
                Answering(() => UiTest.Call(form, "ImportScheduleCsv"), FileName(csv));
                // Export opens a save dialog and then a window confirmed with OK. The file is
                // checked after the form has gone.
                Answering(() => Click(page, "Export"), FileName(ini), dialog => ButtonOf(dialog, "OK").PerformClick());
            });
            // Events come first in order, then the Season section. The day, month, laps and season
            // lines pad their value with spaces before the tab and comment, while name and
            // trackDirectory use tabs only. The grid value of 1 is the CSV default.
            string expected =
                "[ Event1 ]\r\n" +
                "day = 29                                \t; Day of the event [1-31]\r\n" +
                "month = 3                               \t; Month of the event [1-12]\r\n" +
                "name = Food City Caf\u00e9 500\t\t\t; Name of the event\r\n" +
                "numberOfLaps = 500                       \t; Number of laps for the race session\r\n" +
                "trackDirectory = bristol\t\t; Directory for the track data\r\n" +
                "startingGrid = 1\t\t\t\t; Starting grid: grid_2x2_InLinePoleOnLeft\r\n" +
                "\r\n" +
                "[ Event2 ]\r\n" +
                "day = 19                                \t; Day of the event [1-31]\r\n" +
                "month = 4                               \t; Month of the event [1-12]\r\n" +
                "name = Goody's 500\t\t\t; Name of the event\r\n" +
                "numberOfLaps = 500                       \t; Number of laps for the race session\r\n" +
                "trackDirectory = martinsville\t\t; Directory for the track data\r\n" +
                "startingGrid = 1\t\t\t\t; Starting grid: grid_2x2_InLinePoleOnLeft\r\n" +
                "\r\n" +
                "[ Season ]\r\n" +
                "name = 1998 NASCAR Winston Cup Series                  \t; Name of the season\r\n" +
                "numEvents = 2                           \t; Number of events in the season\r\n" +
                "year = 1998                              \t; Year for the season\r\n";
            // Comparing bytes checks the code page, the CRLF endings and every space and tab at
            // once.
            Assert.Equal(Encoding.GetEncoding(1252).GetBytes(expected), File.ReadAllBytes(ini));
            // The backup's name adds a suffix after "season.ini.backup_", and the backup holds the
            // old content unchanged.
            Assert.Equal("old season", File.ReadAllText(Directory.GetFiles(folder, "season.ini.backup_*").Single()));
        }

        [Fact]
        public void ValidationBlocksExportAndNamesEachProblem()
        {
            OnTab(MakeTracks(), (form, page) =>
            {
                Click(page, "Scan Tracks");
                // With tracks scanned but nothing built, validation reports only that one issue.
                Assert.Equal(new[] { "No schedule has been built." }, Validate(form));

                Click(page, "Auto Build");
                // A name that is only whitespace counts as blank.
                UiTest.Field<TextBox>(form, "historicalSeasonName").Text = " ";
                Rows(form)[0].MatchedFolder = "gone_track";
                Rows(form)[1].Laps = 0;
                Rows(form)[2].RaceName = "";
                List<string> issues = Validate(form);
                // The season name is checked first, then races in order. Each race is checked for
                // its folder, laps and name, and every race number is its Order.
                Assert.Equal(new[] { "Season name is blank.", "Race 1 points to a track folder that was not found: gone_track", "Race 2 has an invalid lap count.", "Race 3 has no event name." }, issues.Take(4));
                // Race 16 is still unmatched after the build, so it gets a no-match issue on top
                // of the forced ones.
                Assert.Contains("Race 16 (Sears Point Raceway) has no matched track.", issues);
                // Export stops at one window whose caption gives the issue count. No save dialog
                // opens.
                Assert.Equal(new[] { "Validation found " + issues.Count + " issue(s)" }, Answering(() => Click(page, "Export"), Close));
            });
        }

        [Fact]
        public void ParseScheduleCsvReadsItsHeaderVariants()
        {
            OnTab(null, (form, page) =>
            {
                // The array is cast to object so reflection passes it as one argument rather than
                // spreading it. Fallback dates step a week per order from 1 February: order 5
                // gives 1998-03-01 and order 3 gives 1998-02-15.
                Func<string[], IEnumerable<string>> parse = lines => ((List<ScheduleEvent>)UiTest.Call(form, "ParseScheduleCsv", (object)lines))
                    .Select(race => string.Join("|", race.Order, race.Date.ToString("yyyy-MM-dd"), race.RaceName, race.VenueName, race.VenueId, race.Laps, race.StartingGrid));

                // Names in any case and order; quoted commas; sorted by order.
                Assert.Equal(new[] { "1|1998-02-15|Daytona 500|Daytona International Speedway|daytona|200|1", "2|1998-03-29|Food City 500, Spring|Bristol Motor Speedway|bristol|500|1" },
                    parse(new[] { "laps,VENUE,race name,date,order", "500,Bristol Motor Speedway,\"Food City 500, Spring\",1998-03-29,2", "200,Daytona International Speedway,Daytona 500,1998-02-15,1" }));
                // "#", "Race Date", "Event", "Site", "NumberOfLaps": blanks fall back to the running order,
                // a weekly date from 1 February of the selected year, the venue as name and 100 laps;
                // a row without a venue is skipped.
                Assert.Equal(new[] { "1|1998-02-01|Watkins Glen International|Watkins Glen International|watkins_glen|100|2", "5|1998-03-01|Brickyard 400|Indianapolis Motor Speedway|indianapolis|100|1", "6|1998-08-16|Michigan Speedway|Michigan Speedway|michigan|200|1" },
                    parse(new[] { "#,Race Date,Event,Site,NumberOfLaps", ",,,Watkins Glen International,", "5,not a date,Brickyard 400,Indianapolis Motor Speedway,0", ",1998-08-16,,Michigan Speedway,200", "7,1998-09-01,No Venue,," }));
                // "Race" holding only the number is the order, and the venue becomes the name; "Track" is the venue.
                Assert.Equal(new[] { "3|1998-02-15|Martinsville Speedway|Martinsville Speedway|martinsville|100|1" }, parse(new[] { "Race,Track", "3,Martinsville Speedway" }));

                // A call through reflection wraps the thrown exception, so the inner message is
                // checked. A header with no data rows yields no races.
                Assert.Equal("The CSV does not contain any races.", Assert.Throws<TargetInvocationException>(() => parse(new[] { "Venue" }).ToList()).InnerException.Message);
                // Rows are read, but with no venue column none becomes a race, and that gives a
                // different message.
                Assert.StartsWith("No races could be read.", Assert.Throws<TargetInvocationException>(() => parse(new[] { "Date,Name", "1998-02-15,Daytona 500" }).ToList()).InnerException.Message);
            });
        }

        [Fact]
        public void MatchStatusFollowsTheScoreThresholds()
        {
            string tracks = TestTracks.NewRoot();
            // Two tracks with made-up names, so each score band can be reached with its own venue.
            TestTracks.Make(tracks, "nowhere_east", "Nowhere Motor Speedway East");
            TestTracks.Make(tracks, "springfield", "Springfield Motor Speedway");
            OnTab(tracks, (form, page) =>
            {
                Click(page, "Scan Tracks");
                // Events are built directly. The venue id is the venue lowercased with spaces
                // turned into underscores, and the date's day is the order.
                Func<int, string, ScheduleEvent> race = (order, venue) => new ScheduleEvent { Order = order, Date = new DateTime(2000, 3, order), RaceName = "Race " + order, VenueId = venue.ToLowerInvariant().Replace(' ', '_'), VenueName = venue, Laps = 500, StartingGrid = 1 };
                // Contained venue name 85 (Matched), two shared words 44 (Review), one shared word 22 (below 35: Missing).
                UiTest.Call(form, "LoadHistoricalSchedule", new List<ScheduleEvent> { race(1, "Nowhere Motor Speedway"), race(2, "Elsewhere Motor Speedway"), race(3, "Elsewhere Speedway") }, "test");
                // A score of 22 is below 35, so it is reported as Missing with the score set to 0,
                // not 22.
                Assert.Equal(new[] { (85, "Matched"), (44, "Review"), (0, "Missing") }, Rows(form).Select(row => (row.MatchScore, row.MatchStatus)));
                // The first race matches nowhere_east, whose name contains the whole venue name.
                // The Missing row keeps no folder.
                Assert.Equal(("nowhere_east", ""), (Rows(form)[0].MatchedFolder, Rows(form)[2].MatchedFolder));
            });
        }

        // ---- helpers ----

        /// <summary>
        /// Daytona, Bristol and Martinsville as installed tracks, named like the 1998 schedule's venues.
        /// </summary>
        private static string MakeTracks()
        {
            string root = TestTracks.NewRoot();
            TestTracks.Make(root, "daytona", "Daytona International Speedway", "Daytona Beach", "FL", 2.5, 4);
            TestTracks.Make(root, "bristol", "Bristol Motor Speedway", "Bristol", "TN", 0.533, 0, laps: 500);
            TestTracks.Make(root, "martinsville", "Martinsville Speedway", "Ridgeway", "VA", 0.526, 0, laps: 500);
            return root;
        }

        /// <summary>
        /// Runs the body on the Season Library tab, with the tracks folder known when one is given.
        /// </summary>
        private static void OnTab(string tracks, Action<MainForm, TabPage> body)
        {
            UiTest.Run(form =>
            {
                TabControl tabs = form.Controls.OfType<TabControl>().Single();
                // The Season Library is the third tab. DoEvents lets the messages from switching
                // tabs run before the body touches its controls.
                tabs.SelectedIndex = 2;
                Application.DoEvents();
                body(form, tabs.TabPages[2]);
            }, () =>
            {
                // The second delegate writes preferences.txt with a TRACKSFOLDER line, and only
                // when a folder is given. With null, Scan Tracks has to ask for a folder.
                if (tracks != null) File.WriteAllText(PortableDataStore.PathFor("preferences.txt"), "TRACKSFOLDER\t" + tracks + "\n");
            });
        }

        private static void Build(TabPage page)
        {
            // Scan Tracks runs first so that Auto Build has installed tracks to match against.
            Click(page, "Scan Tracks");
            Click(page, "Auto Build");
        }

        private static void Click(Control parent, string text)
        {
            ButtonOf(parent, text).PerformClick();
        }

        private static Button ButtonOf(Control parent, string text)
        {
            // Ampersands are removed so mnemonic captions match plain text. The first match in
            // depth-first order wins.
            return Descendants(parent).OfType<Button>().First(button => button.Text.Replace("&", "") == text);
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            // Walks depth-first, each child before its own children. The parent itself is not
            // included.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }

        private static DataGridView Grid(MainForm form)
        {
            return UiTest.Field<DataGridView>(form, "historicalGrid");
        }

        private static BindingList<HistoricalRow> Rows(MainForm form)
        {
            return UiTest.Field<BindingList<HistoricalRow>>(form, "historicalRows");
        }

        private static List<string> Validate(MainForm form)
        {
            // Returns the list of issue texts without showing a window, so the messages can be
            // checked directly.
            return (List<string>)UiTest.Call(form, "ValidateHistorical");
        }

        private static string Describe(HistoricalRow row)
        {
            // Includes the source's venue id and grid, so a save and load round trip must keep the
            // underlying event too.
            return string.Join("|", row.Order, row.Date.ToString("yyyy-MM-dd"), row.RaceName, row.Venue, row.Laps, row.MatchedFolder, row.Source.VenueId, row.Source.StartingGrid);
        }

        private static string WriteFile(string name, params string[] lines)
        {
            // Each file gets a new root, so names like schedule.csv used by several tests never
            // clash.
            string path = Path.Combine(TestTracks.NewRoot(), name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Runs the action while a timer answers, in turn, each modal window it opens, and returns
        /// their captions. Answers are posted so a window opened by an answer is answered too; a
        /// window beyond the answers given is closed and still counted.
        /// </summary>
        private static List<string> Answering(Action action, params Action<Form>[] answers)
        {
            List<string> captions = new List<string>();
            HashSet<Form> seen = new HashSet<Form>();
            // A Windows Forms timer ticks on this thread. Its ticks still arrive while the action
            // is blocked, because the modal window's message loop dispatches them.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    // Only modal, visible windows not yet seen are taken. Without seen, a window
                    // still waiting for its posted answer would be answered again.
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Modal && open.Visible && !seen.Contains(open));
                    if (dialog == null) return;
                    seen.Add(dialog);
                    captions.Add(dialog.Text);
                    // With two answers, the first and second windows get them in order, and a
                    // third gets Close.
                    Action<Form> answer = captions.Count <= answers.Length ? answers[captions.Count - 1] : Close;
                    // Posting lets the tick return first. An answer that opens its own modal
                    // window then blocks only inside that posted call, and the timer keeps
                    // answering.
                    dialog.BeginInvoke(new Action(() => answer(dialog)));
                };
                timer.Start();
                // Runs on this thread and returns only after every window it opened has closed.
                action();
            }
            // Fails when fewer windows opened than answers were given, because an unused answer
            // means an expected window never appeared.
            Assert.True(captions.Count >= answers.Length, "Only " + captions.Count + " of " + answers.Length + " windows opened.");
            return captions;
        }

        private static void Close(Form dialog)
        {
            dialog.Close();
        }

        /// <summary>
        /// Answers a file dialog by typing the full path into its file name box and pressing its
        /// Open or Save button.
        /// </summary>
        private static Action<Form> FileName(string path)
        {
            return dialog =>
            {
                // The file name box is the editable drop-down combo box, and the first such box
                // found is used.
                Descendants(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                // The button is matched on "Open" or "Save" with mnemonics stripped, so one helper
                // serves both open and save dialogs.
                Descendants(dialog).OfType<Button>().First(button => button.Text.Replace("&", "") == "Open" || button.Text.Replace("&", "") == "Save").PerformClick();
            };
        }

        /// <summary>
        /// Items of the drop-down menus now open (Mono keeps every tool strip in ToolStripManager).
        /// </summary>
        private static List<ToolStripMenuItem> OpenMenuItems()
        {
            // Reads ToolStripManager's private static toolstrips field. Its entries are weak
            // references, so collected strips give a null Target and are skipped.
            IList strips = (IList)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return strips.Cast<WeakReference>().Select(reference => reference.Target as ToolStripDropDown)
                .Where(strip => strip != null && strip.Visible)
                .SelectMany(strip => strip.Items.OfType<ToolStripMenuItem>()).ToList();
        }
    }
}
