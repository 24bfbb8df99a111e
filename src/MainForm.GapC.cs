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
        // Group C: Season Generator and Season Library (gaps.md sections 5 and 6)
        private static readonly List<UsStateGeography> UsStateGeographies = new List<UsStateGeography>();
        private static readonly Dictionary<string, string> UsStateLocationAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private DataGridViewColumn AddColumn(DataGridView grid, string header, string dataProperty, int width, bool readOnly) { throw new NotImplementedException(); }
        private void FinalizeScrollableSchedulePage(TabPage page, DataGridView grid) { throw new NotImplementedException(); }
        private void UpdateCustomScrollBars() { throw new NotImplementedException(); }
        private void UpdateHistoricalScrollBars() { throw new NotImplementedException(); }
        private void ScrollCustomGridHorizontally() { throw new NotImplementedException(); }
        private void ScrollHistoricalGridHorizontally() { throw new NotImplementedException(); }
        private void AutoFitCustomGridColumns() { throw new NotImplementedException(); }
        private void ShowColumnChooser(DataGridView grid, Button button) { throw new NotImplementedException(); }
        private void RefreshCustomTrackFolderChoices() { throw new NotImplementedException(); }
        private void CustomGridCellValueChanged(object sender, DataGridViewCellEventArgs e) { throw new NotImplementedException(); }
        private void CustomGridCellClick(object sender, DataGridViewCellEventArgs e) { throw new NotImplementedException(); }
        private void CustomGrid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e) { throw new NotImplementedException(); }
        private void TrackComboEditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e) { throw new NotImplementedException(); }
        private void RefreshSeasonGeneratorTrackList() { throw new NotImplementedException(); }
        private void ChooseSeasonGeneratorTracksFolder() { throw new NotImplementedException(); }
        private bool EraTrackAllowed(TrackEntry track, int year) { throw new NotImplementedException(); }
        private void ScanInstalledTracks() { throw new NotImplementedException(); }
        private void ShowHistoricalInspector() { throw new NotImplementedException(); }
        private bool TrackSearchMatches(string folderName, string text) { throw new NotImplementedException(); }
    }
}
