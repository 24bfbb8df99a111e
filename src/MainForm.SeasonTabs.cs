/*
 * Builds two tab pages of the main form: the historical "Season Library" page and the "Season
 * Generator" page. Each builder sets up controls held in form fields (combo boxes, text boxes,
 * number boxes, grids, menus) with their positions, limits and starting values. It wires their
 * events to handlers elsewhere in the form, then hands the page and its grid to
 * FinalizeScrollableSchedulePage. Handlers are attached only after the starting values are set, so
 * those values raise no change events and the follow-up work is called directly instead.
 * UpdateSeasonGeneratorSourceLabel runs once when the generator page is built and again on every
 * resize, keeping the tracks-folder label near the page's top-right corner.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.IO; using System.IO.Compression; using System.Linq; using System.Collections; using System.Runtime.Serialization; using System.Threading; using System.Net; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Lays out the historical page as a top row (series, year, season name and action buttons)
        /// and a second row (search, reordering, stats, columns, inspector), with the schedule grid
        /// below; returns the page for the caller to add to a tab control.
        /// </summary>
        private TabPage BuildHistoricalTab()
        {
            TabPage page = new TabPage("Season Library");
            page.BackColor = ThemeBackground;
            Label lblS = new Label {Text = "Series", AutoSize = true, Location=new Point(16,18)};
            page.Controls.Add(lblS);
            seriesCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            seriesCombo.IntegralHeight = false;
            seriesCombo.DropDownHeight = 90;
            seriesCombo.MaxDropDownItems = 8;
            seriesCombo.Items.AddRange(new object[] {"NASCAR Cup Series", "NASCAR Busch / Xfinity Series", "NASCAR Craftsman Truck Series"});
            // Set before the SelectedIndexChanged handler is attached, so this starting selection
            // does not repopulate years or rename the season.
            seriesCombo.SelectedIndex = 0;
            // Years are repopulated before the name is refilled, so the name is built from the
            // year list of the newly chosen series.
            seriesCombo.SelectedIndexChanged += delegate { PopulateHistoricalYears(); AutoFillHistoricalSeasonName(); };
            seriesCombo.Location = new Point(16,39);
            seriesCombo.Width = 220;
            page.Controls.Add(seriesCombo);
            Label lblY = new Label {Text="Year", AutoSize=true, Location=new Point(250,18)};
            page.Controls.Add(lblY);
            yearCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            yearCombo.IntegralHeight = false;
            yearCombo.DropDownHeight = 300;
            yearCombo.MaxDropDownItems = 15;
            // Fills the year list for the series picked on the line above; this must come before
            // selecting a year.
            PopulateHistoricalYears();
            // NR2003's default season is the 1998 Cup schedule, so start there.
            yearCombo.SelectedItem = "1998";
            // If "1998" is not in the list, setting SelectedItem leaves SelectedIndex at -1; this
            // falls back to the first year so a year is always selected when any exist.
            if (yearCombo.SelectedIndex < 0 && yearCombo.Items.Count > 0) yearCombo.SelectedIndex = 0;
            yearCombo.Location = new Point(250,39); yearCombo.Width=82;
            // Attached after the starting year is chosen, so that choice fires nothing; the name
            // is filled explicitly a few lines below instead.
            yearCombo.SelectedIndexChanged += delegate { AutoFillHistoricalSeasonName(); };
            page.Controls.Add(yearCombo);
            Label lblN = new Label {Text="Season Name", AutoSize=true, Location=new Point(346,18)};
            page.Controls.Add(lblN);
            historicalSeasonName.Location=new Point(346,39); historicalSeasonName.Width=330;
            page.Controls.Add(historicalSeasonName);
            // Gives the name box a starting value from the chosen series and year, since no change
            // event has fired yet.
            AutoFillHistoricalSeasonName();
            MakeButton(page,"Scan Tracks", 692, 35,110).Click += delegate { ScanInstalledTracks(); };
            MakeButton(page,"Auto Build", 808, 35,105).Click += delegate { BuildHistoricalSchedule(); };
            MakeButton(page,"Export", 919, 35,88).Click += delegate { ExportHistorical(); };
            // Keep secondary source, missing-track, and project tools off the main row so the visible
            // schedule table remains the focus of the page.
            Button historicalSettings = MakeButton(page,"Settings", 1013, 35,96);
            ContextMenuStrip historicalSettingsMenu = new ContextMenuStrip();
            ApplyNrsgDropDownStyle(historicalSettingsMenu);
            historicalSettingsMenu.Items.Add("Schedule Sources", null, delegate { ShowScheduleSources(); });
            historicalSettingsMenu.Items.Add("Missing-track report", null, delegate { ExportMissingReport(); });
            historicalSettingsMenu.Items.Add("Remember selected track", null, delegate { RememberSelectedTrack(); });
            historicalSettingsMenu.Items.Add(new ToolStripSeparator());
            historicalSettingsMenu.Items.Add("Save project", null, delegate { SaveHistoricalProject(); });
            historicalSettingsMenu.Items.Add("Load project", null, delegate { LoadHistoricalProject(); });
            historicalSettingsMenu.Items.Add("Export schedule as CSV", null, delegate { ExportHistoricalCsv(); });
            historicalSettingsMenu.Items.Add("Open selected track folder", null, delegate { OpenSelectedTrackFolder(); });
            // Opens the menu just below the button, with its top-left corner at the button's
            // bottom-left corner.
            historicalSettings.Click += delegate { historicalSettingsMenu.Show(historicalSettings, new Point(0, historicalSettings.Height)); };
            Label lblH=new Label{Text="Search", AutoSize=true, Location=new Point(16,82)}; page.Controls.Add(lblH);
            // The filter is reapplied on every keystroke, so the grid narrows as the user types.
            historicalSearch.Location=new Point(70,78); historicalSearch.Width=210; historicalSearch.TextChanged += delegate { ApplyHistoricalFilter(); };
            page.Controls.Add(historicalSearch);
            // -1 moves the selected race one row up; the Move Down button passes +1.
            MakeButton(page,"Move Up", 292, 74,88).Click += delegate { MoveHistoricalSelected(-1); };
            MakeButton(page,"Move Down", 386, 74,96).Click += delegate { MoveHistoricalSelected(1); };
            historicalStats.Text="No schedule loaded.";
            historicalStats.AutoSize=true; historicalStats.Location=new Point(500,82);
            page.Controls.Add(historicalStats);
            // The button is kept in a local so the column chooser can be anchored to it when it
            // opens.
            Button historicalColumns = MakeButton(page,"Columns", 1005, 74,88); historicalColumns.Click += delegate { ShowColumnChooser(historicalGrid, historicalColumns); };
            MakeButton(page,"Inspector", 1099, 74,96).Click += delegate { ShowHistoricalInspector(); };
            // The grid is configured before it is added to the page, and the page is finalized
            // only after the grid and every other control are in place.
            ConfigureHistoricalGrid();
            page.Controls.Add(historicalGrid);
            FinalizeScrollableSchedulePage(page, historicalGrid);
            return page;
        }

        /// <summary>
        /// Shows which tracks folder the generator uses and pins the label near the top-right of
        /// its host. page is passed while the tab is being built or resized; when it is null the
        /// label's current parent is used, and if there is none only the text and tooltip change.
        /// </summary>
        private void UpdateSeasonGeneratorSourceLabel(Control page = null)
        {
            // Directory.Exists returns false for a null, empty or missing path, so each of those
            // cases shows the fallback message.
            if (Directory.Exists(lastTracksFolder))
            {
                // The path shown is shortened to 58 characters to fit the label; the tooltip on
                // the next line carries the full path.
                seasonGeneratorSourceLabel.Text = "Season Generator Tracks: " + ShortenPath(lastTracksFolder, 58);
                mainToolTip.SetToolTip(seasonGeneratorSourceLabel, lastTracksFolder);
            }
            else
            {
                seasonGeneratorSourceLabel.Text = "Season Generator will ask for an NR2003 tracks folder when needed.";
                mainToolTip.SetToolTip(seasonGeneratorSourceLabel, "Track Manager is optional and is not required to generate or edit seasons.");
            }
            Control host = page ?? seasonGeneratorSourceLabel.Parent;
            if (host != null)
            {
                // Overrides the 650-pixel width set when the tab is built, so every later
                // placement uses a 390-pixel label.
                seasonGeneratorSourceLabel.Size = new Size(390, 20);
                // Right-aligns the label with a 16-pixel margin but never places it left of x =
                // 310. Example: a 1200-pixel-wide host gives 1200 - 390 - 16 = 794; a 600-pixel
                // host gives 194, which is raised to 310.
                seasonGeneratorSourceLabel.Location = new Point(Math.Max(310, host.ClientSize.Width - 390 - 16), 8);
                // Keeps the label above any controls it overlaps at its new spot.
                seasonGeneratorSourceLabel.BringToFront();
            }
        }

        // Season Generator tab for generation, editing, track-list tools, randomization,
        // and organization.
        private TabPage BuildCustomTab()
        {
            TabPage page = new TabPage("Season Generator");
            page.BackColor = ThemeBackground;
            Label lblSeason = new Label {Text="Season Name", AutoSize=true, Location=new Point(112,18)};
            page.Controls.Add(lblSeason);
            customSeasonName.Text="My Season";
            customSeasonName.Location=new Point(112,39);customSeasonName.Width=184;page.Controls.Add(customSeasonName);
            seasonGeneratorSourceLabel.Name="SeasonGeneratorSourceFolderLabel";
            seasonGeneratorSourceLabel.AutoSize=false;
            seasonGeneratorSourceLabel.Size=new Size(650,20);
            seasonGeneratorSourceLabel.TextAlign=ContentAlignment.MiddleRight;
            seasonGeneratorSourceLabel.ForeColor=ThemeMutedText;
            seasonGeneratorSourceLabel.BackColor=Color.Transparent;
            seasonGeneratorSourceLabel.AutoEllipsis=true;
            page.Controls.Add(seasonGeneratorSourceLabel);
            // Repositions the label on every resize so it stays pinned relative to the page's
            // right edge.
            page.Resize += delegate { UpdateSeasonGeneratorSourceLabel(page); };
            UpdateSeasonGeneratorSourceLabel(page);
            // Minimum and Maximum are set before Value because a NumericUpDown's default Maximum
            // is 100 and a current year above it would throw; the year is set before its handler
            // is attached, so it raises no event.
            customYear.Minimum = 1900; customYear.Maximum=2200;customYear.Value=DateTime.Today.Year;
            // Changing the year moves the first race date to that year's generated start date,
            // then rebuilds the weekly dates from it.
            customYear.ValueChanged += delegate { customFirstDate.Value = GeneratedSeasonStartDate((int)customYear.Value); ApplyWeeklyDates(); };
            // Limits are set before Value for the same reason as the year box, so 36 lies inside 1
            // to 200 when it is assigned.
            customRaceCount.Minimum=1;customRaceCount.Maximum=200;customRaceCount.Value=36;
            // Sets the starting first-race date directly because the year handler was not attached
            // when the year was set.
            customFirstDate.Format=DateTimePickerFormat.Short;customFirstDate.Value=GeneratedSeasonStartDate((int)customYear.Value);
            MakeButton(page,"Generate Season",312,35,118).Click += delegate { ShowCustomImportDialog(false); };
            // Editing needs the settings from an earlier generation, so with none it only shows a
            // notice; otherwise the same dialog as Generate Season opens with true.
            MakeButton(page,"Edit Season",436,35,88).Click += delegate { if (lastGeneratorSettings==null){MessageBox.Show("Generate a season first so there are settings to edit.","Edit Season",MessageBoxButtons.OK,MessageBoxIcon.Information); return;} ShowCustomImportDialog(true); };
            Button refreshTracks = MakeButton(page,"Refresh List",532,35,94); refreshTracks.Name="RefreshTrackListButton";
            mainToolTip.SetToolTip(refreshTracks,"Rescan the current NR2003 tracks folder without changing the generated schedule.");
            refreshTracks.Click += delegate { RefreshSeasonGeneratorTrackList(); };
            Button chooseTracks = MakeButton(page,"Select Tracks Folder",634,35,126); chooseTracks.Name="SeasonGeneratorTracksFolderButton";
            mainToolTip.SetToolTip(chooseTracks,"Choose the active NR2003 tracks folder used by Season Generator. Track Manager is not required.");
            chooseTracks.Click += delegate { ChooseSeasonGeneratorTracksFolder(); };
            Button exportCustom = MakeButton(page,"...Boogity, lets go racing!",0,0,190); exportCustom.Name="CustomExportButton";
            // Bottom and Right anchoring keeps the button at a fixed distance from the page's
            // bottom-right corner as the page resizes.
            exportCustom.Anchor=AnchorStyles.Bottom | AnchorStyles.Right;
            // Restore green styling for primary export.
            exportCustom.UseVisualStyleBackColor=false;
            // BackColor takes effect only because UseVisualStyleBackColor was turned off on the
            // line above.
            exportCustom.BackColor=ThemeFlagGreen;
            exportCustom.ForeColor=Color.White;
            exportCustom.FlatAppearance.BorderColor=ThemeFlagGreenBorder;
            exportCustom.FlatAppearance.MouseOverBackColor=ThemeFlagGreenHover;
            exportCustom.FlatAppearance.MouseDownBackColor=ThemeFlagGreenPressed;
            mainToolTip.SetToolTip(exportCustom,"Export the current schedule as season.ini");
            exportCustom.Click += delegate { ExportCustom(); };
            Button seasonMenuButton = MakeButton(page,"Season",910,35,76); seasonMenuButton.Name="MainSeasonButton";
            mainToolTip.SetToolTip(seasonMenuButton,"Save or load the current season, reset its race dates, pick favorite tracks, or view its statistics, calendar and season.ini.");
            Button customColumns = MakeButton(page,"Columns",994,35,70); customColumns.Name="ColumnsButton"; customColumns.Click += delegate { ShowColumnChooser(customGrid, customColumns); };
            Button helpButton = MakeButton(page,"Help",1078,35,58); helpButton.Name="MainHelpButton"; helpButton.Click += delegate { ShowReadme(); };
            Button donateButton = MakeButton(page,"Donate",1144,35,72); donateButton.Name="MainDonateButton"; mainToolTip.SetToolTip(donateButton,"Open the NR Season Generator donation page in your default browser."); donateButton.Click += delegate { OpenDonationPage(); };
            PictureBox logo = new PictureBox {Location=new Point(16,14),Size=new Size(80,80),SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.Transparent,Image=LoadBrandImage()};
            page.Controls.Add(logo);
            ApplyNrsgDropDownStyle(seasonGeneratorSeasonMenu);
            // The menu is a form field, so it is cleared first to keep its items from being added
            // twice if the tab is built again.
            seasonGeneratorSeasonMenu.Items.Clear();
            seasonGeneratorSeasonMenu.Items.Add("Save Season", null, delegate { SaveSeasonState(); });
            seasonGeneratorSeasonMenu.Items.Add("Load Season", null, delegate { LoadSeasonState(); });
            seasonGeneratorSeasonMenu.Items.Add(new ToolStripSeparator());
            // Reset only reapplies the weekly date pattern and reports it in the status bar; the
            // race list itself is unchanged.
            seasonGeneratorSeasonMenu.Items.Add("Reset Race Dates", null, delegate { ApplyWeeklyDates(); statusLabel.Text="Race dates reset to the automatic weekly schedule."; });
            seasonGeneratorSeasonMenu.Items.Add(new ToolStripSeparator());
            seasonGeneratorSeasonMenu.Items.Add("Favorite Tracks", null, delegate { ManageFavoriteTracks(); });
            seasonGeneratorSeasonMenu.Items.Add("Season Statistics", null, delegate { ShowSeasonStatistics(); });
            seasonGeneratorSeasonMenu.Items.Add("Calendar Preview", null, delegate { ShowCalendarPreview(); });
            seasonGeneratorSeasonMenu.Items.Add("season.ini Preview", null, delegate { PreviewCustom(); });
            // Opens the menu with its top-left corner at the button's bottom-left corner.
            seasonMenuButton.Click += delegate { seasonGeneratorSeasonMenu.Show(seasonMenuButton, new Point(0, seasonMenuButton.Height)); };
            MakeButton(page,"Move Up",112,74,68).Click += delegate { MoveCustomSelected(-1); };
            MakeButton(page,"Move Down",186,74,82).Click += delegate { MoveCustomSelected(1); };
            // One organizer lets users switch styles without remembering several one-off buttons.
            Button organizeButton = MakeButton(page,"Organize",274,74,76); organizeButton.Name="OrganizeScheduleButton";
            mainToolTip.SetToolTip(organizeButton,"Reorder the current race list without changing which races are included.");
            ApplyNrsgDropDownStyle(seasonGeneratorOrganizeMenu);
            // Cleared for the same reason as the Season menu: the menu is a field and would
            // otherwise collect duplicate entries.
            seasonGeneratorOrganizeMenu.Items.Clear();
            // ReorganizeCustom receives 0 to 3 in menu order: NASCAR style, east to west, west to
            // east, random.
            seasonGeneratorOrganizeMenu.Items.Add("NASCAR Style", null, delegate { ReorganizeCustom(0); });
            seasonGeneratorOrganizeMenu.Items.Add("East to West", null, delegate { ReorganizeCustom(1); });
            seasonGeneratorOrganizeMenu.Items.Add("West to East", null, delegate { ReorganizeCustom(2); });
            seasonGeneratorOrganizeMenu.Items.Add("Random", null, delegate { ReorganizeCustom(3); });
            organizeButton.Click += delegate { seasonGeneratorOrganizeMenu.Show(organizeButton, new Point(0, organizeButton.Height)); };
            MakeButton(page,"Single Track",356,74,86).Click += delegate { AddOneCustomTrack(); };
            MakeButton(page,"Add Track Type",448,74,102).Click += delegate { AddCustomTrackType(); };
            MakeButton(page,"Delete Race",556,74,82).Click += delegate { DeleteSelectedCustomRace(); };
            // The shuffle message is posted only outside historical season mode.
            MakeButton(page,"Shuffle List",644,74,82).Click += delegate { RandomizeCustom(); if (!historicalSeasonMode) statusLabel.Text="Race list shuffled."; };
            Button nukeCustom = MakeButton(page,"Nuke List",732,74,72);
            // Turned off so the dark red BackColor below is drawn and sets this button apart from
            // the others.
            nukeCustom.UseVisualStyleBackColor=false;
            nukeCustom.BackColor=Color.FromArgb(150,42,42);
            nukeCustom.ForeColor=Color.White;
            nukeCustom.Click += delegate { NukeCustomList(); };
            customStats.Text="No races";customStats.AutoSize=true;customStats.Location=new Point(592,117);
            page.Controls.Add(customStats);
            // Reset is scoped to this page.
            Button resetHistorical = MakeButton(page,"Reset Historical",812,74,112); resetHistorical.Name="ResetHistoricalButton";
            // Each button here only calls its handler; all reset, missing-track and auto-fill work
            // happens in those handlers.
            resetHistorical.Click += delegate { ResetHistoricalSeason(); };
            Button missingTracksButton = MakeButton(page,"Missing Tracks",932,74,104); missingTracksButton.Name="MissingTracksButton";
            missingTracksButton.Click += delegate { ShowMissingTrackSummary(); };
            Button autoFillButton = MakeButton(page,"Auto-fill Best Match",1044,74,142); autoFillButton.Name="AutoFillButton";
            autoFillButton.Click += delegate { AutoFillHistoricalMissingTracks(); };
            // Third row: the season's year, first race date and race count, then the stats line.
            page.Controls.Add(new Label {Text="Year", AutoSize=true, Location=new Point(112,117)});
            // The year box is placed on the third row here, after its limits, value and handler
            // were set earlier in the method.
            customYear.Location=new Point(148,113); customYear.Width=64; page.Controls.Add(customYear);
            page.Controls.Add(new Label {Text="First Race", AutoSize=true, Location=new Point(224,117)});
            customFirstDate.Location=new Point(292,113); customFirstDate.Width=108; page.Controls.Add(customFirstDate);
            page.Controls.Add(new Label {Text="Races", AutoSize=true, Location=new Point(412,117)});
            customRaceCount.Location=new Point(456,113); customRaceCount.Width=56; page.Controls.Add(customRaceCount);
            // The count is also set by code after every edit, so it is applied only on this click.
            Button applyRaceCount = MakeButton(page,"Apply",518,112,60); applyRaceCount.Name="ApplyRaceCountButton";
            mainToolTip.SetToolTip(applyRaceCount,"Trim the race list to this count, or repeat its races until it is reached.");
            // The race count box has no change handler; its value reaches the list only through
            // this button.
            applyRaceCount.Click += delegate { ApplyCustomRaceCount(); };
            // Same order as the historical page: configure the grid, add it, then finalize the
            // page once every control is on it.
            ConfigureCustomGrid();
            page.Controls.Add(customGrid);
            FinalizeScrollableSchedulePage(page, customGrid);
            // Called last, after every control on the page has been added.
            WireSeasonGeneratorInactiveClickAway(page);
            return page;
        }

    }
}
