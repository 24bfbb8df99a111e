using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NR2003SeasonBuilder.Tests
{
    /// <summary>
    /// Each test scans a small track library, opens the Diagnostics dialog from the Track Manager
    /// tab, clicks one of its buttons and reads what it wrote under Data/Logs.
    /// </summary>
    public class DiagnosticsTests
    {
        [Fact]
        public void TrackManagerReportListsTheScannedTracks()
        {
            string[] lines = ExportReport("Export Track Manager Report", "track_manager_diagnostics_*.tsv");
            Assert.Equal("# NRSG Diagnostic Report\tTrack Manager", lines[0]);
            Assert.Contains("# Logical Track Rows\t1", lines);
            Assert.StartsWith("Folder\tIdentity Token\tCanonical Venue\tStatus\t", lines.Single(line => line.StartsWith("Folder\t")));
            string[] row = lines.Single(line => line.StartsWith("bristol\t")).Split('\t');
            Assert.Equal(29, row.Length);
            Assert.Equal("Active", row[3]);
            Assert.Equal("Archive + Active", row[4]);
        }

        [Fact]
        public void VenueResolutionReportListsTheScannedTracks()
        {
            string[] lines = ExportReport("Export Venue Resolution Report", "venue_diagnostics_*.tsv");
            Assert.Equal("# NRSG Diagnostic Report\tVenue Resolution", lines[0]);
            Assert.StartsWith("Folder\tIdentity Token\tCanonical Venue\tVenue Resolution Confidence\t", lines.Single(line => line.StartsWith("Folder\t")));
            string[] row = lines.Single(line => line.StartsWith("bristol\t")).Split('\t');
            Assert.Equal(38, row.Length);
            Assert.Equal("Bristol Motor Speedway", row[5]);
            Assert.Equal("Bristol, TN", row[7]);
        }

        [Fact]
        public void SeasonGeneratorReportListsTheSeasonRaces()
        {
            string[] lines = ExportReport("Export Season Generator Report", "season_generator_diagnostics_*.tsv",
                (form, root) => UiTest.Call(form, "AddCustomTrack", Path.Combine(root, "Active", "bristol")));
            Assert.Equal("# NRSG Diagnostic Report\tSeason Generator", lines[0]);
            Assert.Contains("# Current Generated Races\t1", lines);
            Assert.Contains("Order\tEvent Name\tTrack Folder\tTrack Name\tLocation\tTags\tTrack Type\tSurface\tLaps\tRace Date\tGeneration Reason\tHistorical Missing\tHistorical Substitution", lines);
            string[] row = lines.Single(line => line.StartsWith("1\t")).Split('\t');
            Assert.Equal(13, row.Length);
            Assert.Equal("bristol", row[2]);
            Assert.Equal("500", row[8]);
        }

        [Fact]
        public void PerformanceReportCopiesTheScanLog()
        {
            string[] lines = ExportReport("Export Performance Report", "performance_diagnostics_*.log");
            Assert.Equal("# NRSG Diagnostic Report\tPerformance", lines[0]);
            Assert.Contains("# Source\t%NRSG%\\Data\\Logs\\track_manager_performance.log", lines);
            string[] row = lines.First(line => !line.StartsWith("#")).Split('\t');
            Assert.Equal(new[] { "changed", "1", "0", "1" }, row.Skip(1).Take(4).ToArray());
        }

        [Fact]
        public void AppSystemReportGivesTheTrackManagerState()
        {
            string[] lines = ExportReport("Export App && System Report", "app_system_diagnostics_*.tsv");
            Assert.Equal("# NRSG Diagnostic Report\tApp and System", lines[0]);
            Assert.Contains("Item\tValue", lines);
            Assert.Contains("Track Archive Library\t%TRACK_LIBRARY%", lines);
            Assert.Contains("Track Manager Logical Rows\t1", lines);
        }

        [Fact]
        public void FullPackageZipsTheManifestAndSixReports()
        {
            string zip = null;
            string trackManager = null;
            Diagnostics("Export Full Diagnostic Package", null, (form, logs) =>
            {
                zip = Directory.GetFiles(logs, "NRSG_Diagnostics_*.zip").Single();
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    Assert.Equal(new[] { "app_system.tsv", "manifest.txt", "performance.log", "season_generator.tsv", "track_manager.tsv", "ui_breadcrumbs.log", "venue_resolution.tsv" },
                        archive.Entries.Select(entry => entry.FullName).OrderBy(name => name, StringComparer.Ordinal).ToArray());
                    using (StreamReader reader = new StreamReader(archive.GetEntry("manifest.txt").Open()))
                        Assert.Equal("NR Season Generator Diagnostic Package", reader.ReadLine());
                    using (StreamReader reader = new StreamReader(archive.GetEntry("track_manager.tsv").Open()))
                        trackManager = reader.ReadToEnd();
                }
                Assert.Empty(Directory.GetDirectories(logs, "_nrsg_diagnostics_*"));
            });
            Assert.StartsWith("# NRSG Diagnostic Report\tTrack Manager", trackManager);
            Assert.Contains("\nbristol\t", trackManager);
        }

        [Fact]
        public void OpenDiagnosticsFolderReachesTheExplorerStandIn()
        {
            Diagnostics("Open Diagnostics Folder", null, (form, logs) =>
            {
                UiTest.WaitFor(() => UiTest.StubCalls().Length > 0);
                Assert.Equal(new[] { logs }, UiTest.StubCalls());
            });
        }

        private static string[] ExportReport(string button, string pattern, Action<MainForm, string> prepare = null)
        {
            string[] lines = null;
            Diagnostics(button, prepare, (form, logs) => lines = File.ReadAllLines(Directory.GetFiles(logs, pattern).Single()));
            return lines;
        }

        /// <summary>
        /// Scans a library with one track (Archive + Active), runs prepare, clicks Diagnostics and
        /// then the named button, answers its message box, closes the dialog and hands the logs
        /// folder to check.
        /// </summary>
        private static void Diagnostics(string button, Action<MainForm, string> prepare, Action<MainForm, string> check)
        {
            string root = TestTracks.NewRoot();
            TestTracks.Make(Path.Combine(root, "Archive", "BAR Tracks"), "bristol", "Bristol Motor Speedway", "Bristol", "TN", 0.533, 0, laps: 500);
            TestTracks.Make(Path.Combine(root, "Active"), "bristol", "Bristol Motor Speedway", "Bristol", "TN", 0.533, 0, laps: 500);
            Directory.CreateDirectory(Path.Combine(root, "Deactivated"));
            UiTest.Run(form =>
            {
                TabControl tabs = form.Controls.OfType<TabControl>().Single();
                tabs.SelectedIndex = 1;
                UiTest.WaitFor(() => UiTest.Field<bool>(form, "trackManagerLoadedOnce") && !UiTest.Field<bool>(form, "trackManagerScanInProgress") &&
                    File.Exists(Path.Combine(PortableDataStore.LogsDirectory, "track_manager_performance.log")));
                if (prepare != null) prepare(form, root);

                bool clicked = false;
                bool done = false;
                using (Timer timer = new Timer { Interval = 50 })
                {
                    timer.Tick += delegate
                    {
                        Form[] open = Application.OpenForms.Cast<Form>().Where(candidate => candidate != form && candidate.Visible).ToArray();
                        Form dialog = open.FirstOrDefault(candidate => Find(candidate, button) != null);
                        Form messageBox = open.FirstOrDefault(candidate => candidate != dialog);
                        if (messageBox != null) messageBox.Close();
                        else if (dialog != null && done) dialog.Close();
                        else if (dialog != null && !clicked)
                        {
                            clicked = true;
                            // The click runs from the message loop, so its message box can be
                            // answered by a later tick.
                            dialog.BeginInvoke((MethodInvoker)delegate { Find(dialog, button).PerformClick(); done = true; });
                        }
                    };
                    timer.Start();
                    Find(tabs.TabPages[1], "Diagnostics").PerformClick();
                }
                Assert.True(done);
                check(form, PortableDataStore.LogsDirectory);
            }, () => File.WriteAllText(Path.Combine(PortableDataStore.DataDirectory, "preferences.txt"),
                "TRACKMANAGERMODE\tCustom\nTRACKLIBRARYFOLDER\t" + Path.Combine(root, "Archive") + "\nACTIVETRACKSFOLDER\t" + Path.Combine(root, "Active") +
                "\nDEACTIVATEDTRACKSFOLDER\t" + Path.Combine(root, "Deactivated") + "\n"));
            Directory.Delete(root, true);
        }

        private static Button Find(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is Button found && found.Text == text) return found;
                Button inner = Find(control, text);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
