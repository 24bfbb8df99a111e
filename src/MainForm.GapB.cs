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
        // Group B: Track Manager browser and theme helpers (gaps.md section 6)
        private IEnumerable<TrackLibraryRow> FilteredManagerRows() { throw new NotImplementedException(); }
        private Control GetOrCreateVenueCard(string venueKey, List<TrackLibraryRow> rows) { throw new NotImplementedException(); }
        private string TrackManagerVenueCardCacheKey(string venueKey, string viewMode) { throw new NotImplementedException(); }
        private string BuildVenueCardSignature(IEnumerable<TrackLibraryRow> rows) { throw new NotImplementedException(); }
        private IEnumerable<KeyValuePair<string, VenueCardCacheEntry>> TrackManagerCachedCardsForVenue(string venueKey) { throw new NotImplementedException(); }
        private void RefreshVenueCardInPlace(string venue) { throw new NotImplementedException(); }
        private void RefreshTrackAvailabilityInPlace(TrackLibraryRow row, string venue) { throw new NotImplementedException(); }
        private void UpdateTrackManagerStatsInPlace() { throw new NotImplementedException(); }
        private void SetTrackManagerStatsForView(int venues, int tracks, int activeCopies) { throw new NotImplementedException(); }
        private void UpdateTrackTypeLegendButtonAppearance() { throw new NotImplementedException(); }
        private void ApplyNrsgDropDownStyle(ToolStripDropDown dropDown) { throw new NotImplementedException(); }
        private void DrawNrsgSelectionOutline(Graphics graphics, Rectangle bounds) { throw new NotImplementedException(); }
        private static void ApplyPelbetecComboBoxSelectionStyle(ComboBox combo) { throw new NotImplementedException(); }
        private static void ApplyPelbetecListSelectionStyle(ListBox listBox) { throw new NotImplementedException(); }
    }
}
