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
        // Group A: paths, modes, tabs, Track Manager lifecycle (gaps.md section 6)
        private string NormalizeDirectoryPath(string path) { throw new NotImplementedException(); }
        private string SafeNormalizeDirectoryPath(string path) { throw new NotImplementedException(); }
        private bool IsPathInsideRoot(string path, string root) { throw new NotImplementedException(); }
        private bool ArePathsOnSameVolume(string left, string right) { throw new NotImplementedException(); }
        private string SuggestedManagedDeactivatedFolder(string activePath) { throw new NotImplementedException(); }
        private string NormalizeTrackManagerMode(string mode) { throw new NotImplementedException(); }
        private bool IsTrackManagerExternalMode() { throw new NotImplementedException(); }
        private bool IsTrackManagerConfigurationReady() { throw new NotImplementedException(); }
        private void SelectPrimaryTab(int index) { throw new NotImplementedException(); }
        private string GetExpectedActiveTrackPath(TrackLibraryRow row) { throw new NotImplementedException(); }
        private string BuildConflictBackupPath(string deactivatedRoot, string folder) { throw new NotImplementedException(); }
        private void MoveDirectoryPreservingData(string source, string destination) { throw new NotImplementedException(); }
        private void CopyDirectorySaferWithProgress(string source, string destination, IProgress<int> progress) { throw new NotImplementedException(); }
        private bool SyncTrackActiveStateFromFileSystem(TrackLibraryRow row) { throw new NotImplementedException(); }
        private bool ValidateDeactivationMove(TrackLibraryRow row, out string activePath, out string destination, out string rejection) { throw new NotImplementedException(); }
        private void AddSelectedTrackToActive() { throw new NotImplementedException(); }
        private void RemoveSelectedTrackFromActive() { throw new NotImplementedException(); }
        private void OpenSelectedTrackManagerFolder() { throw new NotImplementedException(); }
        private int SourcePreference(TrackLibraryRow row) { throw new NotImplementedException(); }
        private void InvalidateSeasonGeneratorCachedTrack(TrackLibraryRow row) { throw new NotImplementedException(); }
    }
}
