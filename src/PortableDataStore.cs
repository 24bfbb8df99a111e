using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace NR2003SeasonBuilder
{
    internal static class PortableDataStore
    {
        public static string ApplicationDirectory { get { return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory); } }
        public static string DataDirectory { get { return Path.Combine(ApplicationDirectory, "Data"); } }
        public static string CacheDirectory { get { return Path.Combine(DataDirectory, "Cache"); } }
        public static string BackupsDirectory { get { return Path.Combine(DataDirectory, "Backups"); } }
        public static string LogsDirectory { get { return Path.Combine(DataDirectory, "Logs"); } }

        public static string PathFor(string fileName) { return Path.Combine(DataDirectory, fileName); }
        public static string CachePath(params string[] parts)
        {
            string path = CacheDirectory;
            foreach (string part in parts) path = Path.Combine(path, part);
            return path;
        }

        /// <summary>
        /// The order matters: folders are made first, then a write probe fails fast on a read-only
        /// location, and only then is older data migrated.
        /// </summary>
        public static void EnsureInitialized()
        {
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(CacheDirectory);
            Directory.CreateDirectory(BackupsDirectory);
            Directory.CreateDirectory(LogsDirectory);
            string probe = Path.Combine(DataDirectory, ".write_test");
            File.WriteAllText(probe, "NRSG", new UTF8Encoding(false));
            File.Delete(probe);
            MigrateLegacyData();
        }

        /// <summary>
        /// Copies settings from the older per-user AppData folders into the portable Data folder
        /// once. Existing portable files are never overwritten.
        /// </summary>
        private static void MigrateLegacyData()
        {
            string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NR2003SeasonBuilder");
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NR Season Generator");
            foreach (string fileName in new string[] { "track_metadata.json", "track_year_metadata.tsv", "track_type_overrides.tsv",
                                                       "fantasy_overrides.tsv", "track_ratings.tsv", "preferences.txt" })
                CopyIfDestinationMissing(Path.Combine(roaming, fileName), PathFor(fileName));
            CopyIfDestinationMissing(Path.Combine(roaming, "track_manager_cache.tsv"), CachePath("track_manager_cache.tsv"));
            CopyDirectoryIfDestinationMissing(Path.Combine(local, "Schedules"), CachePath("Schedules"));
            CopyIfDestinationMissing(Path.Combine(local, "cup_series.csv"), CachePath("cup_series.csv"));
        }

        private static void CopyIfDestinationMissing(string source, string destination)
        {
            if (!File.Exists(source) || File.Exists(destination)) return;
            string directory = Path.GetDirectoryName(destination);
            if (!String.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            File.Copy(source, destination, false);
        }

        /// <summary>
        /// Skips the copy entirely if the destination folder already exists, so a partial earlier
        /// copy is not topped up.
        /// </summary>
        private static void CopyDirectoryIfDestinationMissing(string source, string destination)
        {
            if (!Directory.Exists(source) || Directory.Exists(destination)) return;
            foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                // Paths are made relative by cutting the source prefix, which depends on every
                // enumerated path starting with source exactly.
                string relativeDir = dir.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(destination, relativeDir));
            }
            Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string relativeFile = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string target = Path.Combine(destination, relativeFile);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, false);
            }
        }

        /// <summary>
        /// Copies the file to a timestamped backup, then prunes to the newest keepCount. At least
        /// one is always kept, so 0 behaves as 1.
        /// </summary>
        public static void BackupFile(string sourcePath, string backupPrefix, int keepCount)
        {
            try
            {
                if (!File.Exists(sourcePath)) return;
                Directory.CreateDirectory(BackupsDirectory);
                // Millisecond stamps keep quick successive backups distinct; the non-overwriting
                // Copy throws on a clash, and that is swallowed.
                string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss_fff", CultureInfo.InvariantCulture);
                string extension = Path.GetExtension(sourcePath);
                string target = Path.Combine(BackupsDirectory, backupPrefix + "_" + stamp + extension);
                File.Copy(sourcePath, target, false);

                DirectoryInfo dir = new DirectoryInfo(BackupsDirectory);
                // The pattern prefix_*ext can also match other prefixes that begin with this one
                // followed by an underscore.
                foreach (FileInfo oldBackup in dir.GetFiles(backupPrefix + "_*" + extension)
                                                  .OrderByDescending(file => file.CreationTimeUtc)
                                                  .Skip(Math.Max(1, keepCount)).ToArray())
                {
                    try { oldBackup.Delete(); } catch { }
                }
            }
            catch { }
        }
    }
}
