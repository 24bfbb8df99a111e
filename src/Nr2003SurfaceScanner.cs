// Nr2003SurfaceScanner: the change fingerprint of a track folder is real; the racing-surface scan
// of the sim's binary track geometry is a plain stand-in (the geometry format is described nowhere
// in this program), so Scan always answers "Unknown" and the track.ini rules classify the surface.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NR2003SeasonBuilder
{
    internal static class Nr2003SurfaceScanner
    {
        /// <summary>
        /// Builds a text that changes whenever a top-level file of the folder is added, removed,
        /// resized or rewritten. Returns "" when the folder cannot be read.
        /// </summary>
        public static string BuildTrackSignature(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return "";
                StringBuilder text = new StringBuilder();
                foreach (FileInfo file in new DirectoryInfo(folder).GetFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                {
                    text.Append(file.Name.ToLowerInvariant()).Append(':').Append(file.Length).Append(':').Append(file.LastWriteTimeUtc.Ticks).Append('|');
                }
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "").ToLowerInvariant();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Stand-in for the geometry scan: no surface can be read from the track files here.
        /// </summary>
        public static TrackSurfaceClassification Scan(string path, bool hasDirtIdentityEvidence, string sourceSignature)
        {
            return new TrackSurfaceClassification("Unknown", "Geometry scan unavailable");
        }

        /// <summary>
        /// The stand-in keeps no scan cache, so there is nothing to write.
        /// </summary>
        public static void FlushPersistentCache()
        {
        }
    }
}
