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
        private IEnumerable<TrackLibraryRow> BuildFileInventoryPhysicalRows() { throw new NotImplementedException(); }
        private string FileInventoryIdentityKey(TrackLibraryRow row) { throw new NotImplementedException(); }
        private string FileInventoryIniIssue(TrackLibraryRow row, string path, out bool hasIniFormatIssue) { throw new NotImplementedException(); }
        private bool ShowContentMismatchResolver(IWin32Window owner, TrackFileInventoryItem item, List<TrackFileInventoryItem> allItems) { throw new NotImplementedException(); }
        private void ShowTrackManagerHelp() { throw new NotImplementedException(); }
    }
}
