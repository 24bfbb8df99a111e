/*
 * Holds a track surface label and its source text, filling in defaults at construction so neither
 * starts out null.
 */
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Security.Cryptography;
using IOPath = System.IO.Path;

namespace NR2003SeasonBuilder
{
    internal sealed class TrackSurfaceClassification
    {
        public string Surface { get; set; }
        public string Source { get; set; }

        public TrackSurfaceClassification(string surface, string source)
        {
            // Whitespace-only input counts as blank, so "  " becomes "Unknown"; the public setters
            // skip this check.
            Surface = string.IsNullOrWhiteSpace(surface) ? "Unknown" : surface;
            Source = source ?? "";
        }
    }
}
