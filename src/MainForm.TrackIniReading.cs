/*
 * Builds the list of installed tracks for the season generator and the help and schedule-source
 * actions around it. LoadSeasonGeneratorCandidates walks each track folder under a root, reuses a
 * cached entry when the folder's signature is unchanged, and otherwise calls ReadTrack. ReadTrack
 * parses track.ini, looks for a Track Manager row, classifies the surface and fantasy status, and
 * detects stock tracks from .dat fingerprints. The results and their signatures live in
 * installedTracks and seasonGeneratorTrackSignatures, and are saved to a tab-separated cache file.
 * LoadSeasonGeneratorTrackCache restores that state on a later run, but only when the cache was
 * written for the current tracks folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Media;
using System.Globalization;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms.VisualStyles;
using System.Security.Cryptography;
using System.IO.Compression;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Reports a stock track only when a top-level .dat file matches a fingerprint on size,
        /// file name (case-insensitive) and SHA-256. The size lookup runs first, so only files
        /// whose length is in the table are hashed. The first matching file wins. Any I/O error, a
        /// missing folder or a blank folder gives false with an empty id.
        /// </summary>
        private static bool TryDetectPapyrusStockTrack(string folder, out string stockId)
        {
            stockId = "";
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
            try
            {
                foreach (var dat in Directory.EnumerateFiles(folder, "*.dat", SearchOption.TopDirectoryOnly))
                {
                    var info = new FileInfo(dat);
                    PapyrusStockFingerprint fingerprint;
                    if (!PapyrusStockDatFingerprints.TryGetValue(info.Length, out fingerprint)) continue;
                    if (!string.Equals(Path.GetFileName(dat), fingerprint.DatFile, StringComparison.OrdinalIgnoreCase)) continue;
                    string digest;
                    // The hash is turned into lowercase hex with no dashes. The share flags let
                    // the file be opened while another process holds it open for writing or
                    // deletion.
                    using (var sha = SHA256.Create())
                    using (var stream = new FileStream(dat, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (string.Equals(digest, fingerprint.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        stockId = fingerprint.Id;
                        return true;
                    }
                }
            }
            catch { }
            stockId = "";
            return false;
        }

        private string SeasonGeneratorTrackCachePath
        {
            get
            {
                // Store under the program's own data folder via PortableDataStore, not a
                // hardcoded OS roaming path.
                return PortableDataStore.CachePath("season_generator_tracks.tsv");
            }
        }

        private void LoadSeasonGeneratorTrackCache()
        {
            seasonGeneratorCachedRoot = "";
            seasonGeneratorTrackSignatures.Clear();
            try
            {
                if (string.IsNullOrWhiteSpace(lastTracksFolder) || !Directory.Exists(lastTracksFolder)) return;
                if (!File.Exists(SeasonGeneratorTrackCachePath)) return;
                var lines = File.ReadAllLines(SeasonGeneratorTrackCachePath, Encoding.UTF8);
                if (lines.Length < 2) return;
                if (!string.Equals(lines[0].Trim(), SeasonGeneratorTrackCacheHeader, StringComparison.Ordinal)) return;
                var rootFields = lines[1].Split('\t');
                if (rootFields.Length < 2 || !string.Equals(rootFields[0], "#ROOT", StringComparison.Ordinal)) return;
                string cachedRoot = NormalizeTrackPath(CacheUnescape(rootFields[1]));
                if (!string.Equals(cachedRoot, NormalizeTrackPath(lastTracksFolder), StringComparison.OrdinalIgnoreCase)) return;

                var cached = new List<TrackEntry>();
                for (int i = 2; i < lines.Length; i++)
                {
                    // Blank lines and lines starting with '#' are skipped, and rows with fewer
                    // than 15 fields are dropped rather than failing the whole load.
                    if (string.IsNullOrWhiteSpace(lines[i]) || lines[i].StartsWith("#")) continue;
                    var f = lines[i].Split('\t');
                    if (f.Length < 15) continue;
                    string folder = CacheUnescape(f[0]);
                    string key = NormalizeTrackPath(folder);
                    if (key.Length == 0) continue;
                    // Numbers that do not parse fall back to defaults instead of rejecting the
                    // row: 100 laps, grid 1 and length 0, which FormatTrackLength shows as "INI
                    // ERROR".
                    int laps; if (!int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out laps)) laps = 100;
                    int grid; if (!int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out grid)) grid = 1;
                    double length; if (!double.TryParse(f[8], NumberStyles.Float, CultureInfo.InvariantCulture, out length)) length = 0;
                    var entry = new TrackEntry
                    {
                        FolderPath = folder,
                        TrackFolder = CacheUnescape(f[2]),
                        TrackName = CacheUnescape(f[3]),
                        EventName = CacheUnescape(f[4]),
                        Location = CacheUnescape(f[5]),
                        Laps = laps,
                        StartingGrid = grid,
                        TrackLength = length,
                        TrackTypeHint = CacheUnescape(f[9]),
                        ChassisTypeHint = CacheUnescape(f[10]),
                        SurfaceHint = CacheUnescape(f[11]),
                        IsPapyrusStock = f[12] == "1",
                        PapyrusStockId = CacheUnescape(f[13]),
                        IsFantasy = f[14] == "1"
                    };
                    string signature = CacheUnescape(f[1]);
                    cached.Add(entry);
                    // Each row also seeds installedTrackEntryCache with a clone, so a later
                    // ReadTrack of an unchanged folder returns this entry without parsing
                    // track.ini again.
                    seasonGeneratorTrackSignatures[key] = signature;
                    installedTrackEntryCache[key] = new CachedTrackEntry { Signature = signature, Track = CloneTrack(entry) };
                }
                // An empty cache leaves installedTracks untouched and the root unset, so the next
                // candidate load rescans every folder.
                if (cached.Count == 0) return;
                seasonGeneratorCachedRoot = cachedRoot;
                installedTracks.Clear();
                installedTracks.AddRange(cached.OrderBy(track => track.TrackFolder, StringComparer.OrdinalIgnoreCase));
            }
            catch
            {
                seasonGeneratorCachedRoot = "";
                seasonGeneratorTrackSignatures.Clear();
            }
        }

        /// <summary>
        /// Writes the cache in the layout LoadSeasonGeneratorTrackCache expects: the header, the
        /// #ROOT line, then one row per track sorted by folder name. Each row carries the signature
        /// recorded in seasonGeneratorTrackSignatures for its path. Entries that are null or have a
        /// blank FolderPath are left out. Any failure is swallowed, so a cache that cannot be
        /// written only costs a rescan next time.
        /// </summary>
        private void SaveSeasonGeneratorTrackCache(string root, IEnumerable<TrackEntry> tracks)
        {
            try
            {
                var lines = new List<string>();
                lines.Add(SeasonGeneratorTrackCacheHeader);
                lines.Add("#ROOT\t" + CacheEscape(NormalizeTrackPath(root)));
                foreach (var track in (tracks ?? Enumerable.Empty<TrackEntry>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.FolderPath)).OrderBy(item => item.TrackFolder, StringComparer.OrdinalIgnoreCase))
                {
                    string key = NormalizeTrackPath(track.FolderPath);
                    string sig;
                    seasonGeneratorTrackSignatures.TryGetValue(key, out sig);
                    // Length uses the "R" format so the double reads back unchanged. The flags are
                    // written as "1" or "0" to match the == "1" checks on load.
                    lines.Add(string.Join("\t", new string[] { CacheEscape(track.FolderPath), CacheEscape(sig), CacheEscape(track.TrackFolder), CacheEscape(track.TrackName), CacheEscape(track.EventName), CacheEscape(track.Location), track.Laps.ToString(CultureInfo.InvariantCulture), track.StartingGrid.ToString(CultureInfo.InvariantCulture), track.TrackLength.ToString("R", CultureInfo.InvariantCulture), CacheEscape(track.TrackTypeHint), CacheEscape(track.ChassisTypeHint), CacheEscape(track.SurfaceHint), track.IsPapyrusStock ? "1" : "0", CacheEscape(track.PapyrusStockId), track.IsFantasy ? "1" : "0" }));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(SeasonGeneratorTrackCachePath));
                File.WriteAllLines(SeasonGeneratorTrackCachePath, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns clones of the tracks found under root and counts how many were reused from the
        /// cache and how many were read again. A folder is reused only when three things hold: the
        /// cache belongs to this same root, the track is already in installedTracks, and its stored
        /// signature equals the newly built one. Directory.GetDirectories is outside any try, so a
        /// missing root throws to the caller.
        /// </summary>
        private List<TrackEntry> LoadSeasonGeneratorCandidates(string root, bool reportProgress, out int reused, out int rescanned)
        {
            reused = 0;
            rescanned = 0;
            string normalizedRoot = NormalizeTrackPath(root);
            // The "shared" folder is excluded because it is not a track of its own.
            var folders = Directory.GetDirectories(root)
                .Where(folder => !string.Equals(Path.GetFileName(folder), "shared", StringComparison.OrdinalIgnoreCase))
                .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Maps normalized folder paths to the current installed tracks, case-insensitively.
            // When a path appears twice, the first track wins.
            var oldByPath = installedTracks.Where(track => track != null && !string.IsNullOrWhiteSpace(track.FolderPath)).GroupBy(track => NormalizeTrackPath(track.FolderPath), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            bool sameTreeCache = string.Equals(seasonGeneratorCachedRoot, normalizedRoot, StringComparison.OrdinalIgnoreCase);
            var newSignatures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var selected = new List<TrackEntry>();

            for (int i = 0; i < folders.Count; i++)
            {
                string folder = folders[i];
                string key = NormalizeTrackPath(folder);
                string signature = Nr2003SurfaceScanner.BuildTrackSignature(folder);
                // A signature is recorded for every folder, including ones that later turn out to
                // have no track.ini. Those still count as rescanned but add no track.
                newSignatures[key] = signature;

                string oldSignature;
                TrackEntry oldTrack;
                if (sameTreeCache && oldByPath.TryGetValue(key, out oldTrack) && seasonGeneratorTrackSignatures.TryGetValue(key, out oldSignature) && string.Equals(oldSignature, signature, StringComparison.Ordinal))
                {
                    selected.Add(CloneTrack(oldTrack));
                    reused++;
                    continue;
                }

                if (reportProgress)
                {
                    // Progress runs up to 95 on the last folder. For example, folder 5 of 10 gives
                    // 5 * 95 / 10 = 47.
                    int percent = folders.Count == 0 ? 95 : (i + 1) * 95 / folders.Count;
                    UpdateStatusProgress("Reading changed track " + (i + 1) + " of " + folders.Count + ": " + Path.GetFileName(folder), percent);
                    // Application.DoEvents lets the status bar repaint during a long scan on the
                    // UI thread.
                    Application.DoEvents();
                }

                var track = ReadTrack(folder, signature);
                if (track != null) selected.Add(track);
                rescanned++;
            }

            // The signature table is replaced wholesale, so folders that have been removed drop
            // out of both the table and the saved cache.
            seasonGeneratorCachedRoot = normalizedRoot;
            seasonGeneratorTrackSignatures.Clear();
            foreach (var kvp in newSignatures) seasonGeneratorTrackSignatures[kvp.Key] = kvp.Value;
            installedTracks.Clear();
            installedTracks.AddRange(selected.OrderBy(track => track.TrackFolder, StringComparer.OrdinalIgnoreCase));
            SaveSeasonGeneratorTrackCache(root, installedTracks);
            // The scanner's persistent cache is flushed only when at least one folder was actually
            // read.
            if (rescanned > 0) Nr2003SurfaceScanner.FlushPersistentCache();
            return installedTracks.Select(CloneTrack).ToList();
        }

        private TrackEntry ReadTrack(string folder)
        {
            return ReadTrack(folder, null);
        }

        /// <summary>
        /// Returns null when track.ini is missing or reading fails. A signature is built here only
        /// when the caller did not pass one. A cache hit needs an exact (ordinal) signature match
        /// and returns a clone, so callers can change the result without touching the cache.
        /// </summary>
        private TrackEntry ReadTrack(string folder, string knownSignature)
        {
            string ini = Path.Combine(folder, "track.ini");
            if (!File.Exists(ini)) return null;
            string normalizedPath = NormalizeTrackPath(folder);
            string signature = string.IsNullOrWhiteSpace(knownSignature)
                ? Nr2003SurfaceScanner.BuildTrackSignature(folder)
                : knownSignature;
            CachedTrackEntry cached;
            if (normalizedPath.Length > 0 &&
                installedTrackEntryCache.TryGetValue(normalizedPath, out cached) &&
                cached != null && cached.Track != null &&
                string.Equals(cached.Signature, signature, StringComparison.Ordinal))
            {
                return CloneTrack(cached.Track);
            }
            try
            {
                var data = IniData.Load(ini);
                string folderName = Path.GetFileName(folder);
                // The name is the first useful value among track_name, track_name_short and a
                // cleaned-up folder name.
                string trackName = FirstUseful(data.Get("track_name"), data.Get("track_name_short"), CleanName(folderName));
                TrackLibraryRow cachedRow;
                // A Track Manager row matched by signature is tried first, then one matched by
                // path only. When a row is found, it supplies both the surface and the fantasy
                // flag.
                bool hasTrackManagerRow = TryGetFreshTrackManagerRow(folder, signature, out cachedRow);
                if (!hasTrackManagerRow)
                    hasTrackManagerRow = TryGetTrackManagerRowByPath(folder, out cachedRow);
                string surface = hasTrackManagerRow
                    ? NormalizeTrackSurface(cachedRow.Surface)
                    : ReadTrackSurfaceHint(data, folder);
                var track = new TrackEntry
                {
                    TrackFolder = folderName,
                    TrackName = trackName,
                    EventName = trackName,
                    Location = JoinLocation(data.Get("track_city"), data.Get("track_state")),
                    Laps = ParsePositiveInt(data.Get("default_event_laps"), 100),
                    FolderPath = folder,
                    StartingGrid = 1,
                    TrackLength = ParseTrackLength(data.Get("track_length")),
                    TrackTypeHint = ReadTrackTypeHint(data),
                    ChassisTypeHint = ReadTrackChassisHint(data),
                    SurfaceHint = surface
                };
                // Papyrus stock tracks are detected by exact stock .dat size/name/SHA evidence only.
                // Do not infer by track name: many modified or repathed tracks share Daytona-like names.
                string detectedStockId;
                track.IsPapyrusStock = TryDetectPapyrusStockTrack(folder, out detectedStockId);
                track.PapyrusStockId = track.IsPapyrusStock ? detectedStockId : "";

                // Use the Track Manager row when one was found; otherwise local detection,
                // then any per-track override.
                track.IsFantasy = hasTrackManagerRow ? cachedRow.IsFantasy : IsFantasyTrack(track, folder);
                bool manualFantasy;
                // A per-folder fantasy override applies only when no Track Manager row was found;
                // the row's value is never overridden.
                if (!hasTrackManagerRow && fantasyOverrides.TryGetValue(TrackTypeOverrideKey(folderName), out manualFantasy))
                    track.IsFantasy = manualFantasy;
                if (normalizedPath.Length > 0)
                {
                    // A clone is cached so that later edits to the returned track do not leak into
                    // the cache.
                    installedTrackEntryCache[normalizedPath] = new CachedTrackEntry { Signature = signature, Track = CloneTrack(track) };
                }
                return track;
            }
            catch { return null; }
        }

        internal static string FormatTrackLength(double length)
        {
            // Track Length is authored in NR2003 as miles. Shorter layouts are fractions of a mile,
            // such as 0.526, 1.017, or 1.366. Do not reinterpret any non-zero value as kilometres.
            if (!(length > 0.0)) return "INI ERROR";
            return length.ToString("0.000", CultureInfo.InvariantCulture) + " mi";
        }

        private static string ReadTrackTypeHint(IniData data)
        {
            if (data == null) return "";
            return (data.Get("track", "track_type") ?? "").Trim();
        }

        private static string ReadTrackChassisHint(IniData data)
        {
            if (data == null) return "";
            return (data.Get("track", "chassis_type") ?? "").Trim();
        }

        private static string ReadTrackSurfaceHint(IniData data, string sourcePath = null)
        {
            // Compatibility/classification-only path. Real track geometry scanning below
            // can refine this into Asphalt / Dirt or Concrete / Dirt.
            return ReadTrackSurfaceClassification(data, sourcePath).Surface;
        }

        private static TrackSurfaceClassification ReadTrackSurfaceClassification(IniData data, string sourcePath = null)
        {
            return ReadTrackSurfaceClassification(data, sourcePath, null);
        }

        /// <summary>
        /// Resolves the surface in a fixed order: an explicit creator value, then the geometry
        /// scan, then grip-value fallbacks. A null IniData returns "Unknown".
        /// </summary>
        private static TrackSurfaceClassification ReadTrackSurfaceClassification(IniData data, string sourcePath, string sourceSignature)
        {
            if (data == null) return new TrackSurfaceClassification("Unknown", "track.ini unavailable");
            // The first useful value among five surface keys in the [track] section is taken as
            // the creator's explicit surface.
            string explicitSurface = FirstUseful(
                data.Get("track", "track_surface"),
                data.Get("track", "surface_type"),
                data.Get("track", "track_surface_type"),
                data.Get("track", "racing_surface"),
                data.Get("track", "track_surface_material"));
            string normalizedExplicit = (explicitSurface ?? "").Trim().ToLowerInvariant();
            bool explicitAsphalt = HasAny(normalizedExplicit, new[] { "asphalt", "tarmac" });
            bool explicitConcrete = HasAny(normalizedExplicit, new[] { "concrete" });
            // Values naming both asphalt (or tarmac) and concrete are handled first. After that,
            // dirt terms take priority over a single paving term. For example, "asphalt over dirt"
            // gives "Dirt", while "paved" alone gives "Asphalt / Concrete".
            if (explicitAsphalt && explicitConcrete) return new TrackSurfaceClassification("Asphalt / Concrete", "Explicit creator surface value in track.ini: " + explicitSurface);
            if (HasAny(normalizedExplicit, new[] { "dirt", "clay", "mud", "soil" })) return new TrackSurfaceClassification("Dirt", "Explicit creator surface value in track.ini: " + explicitSurface);
            if (explicitConcrete) return new TrackSurfaceClassification("Concrete", "Explicit creator surface value in track.ini: " + explicitSurface);
            if (explicitAsphalt) return new TrackSurfaceClassification("Asphalt", "Explicit creator surface value in track.ini: " + explicitSurface);
            if (HasAny(normalizedExplicit, new[] { "paved" })) return new TrackSurfaceClassification("Asphalt / Concrete", "Explicit creator surface value in track.ini: " + explicitSurface);
            if (HasAny(normalizedExplicit, new[] { "mixed", "combination", "dual surface" })) return new TrackSurfaceClassification("Mixed", "Explicit creator surface value in track.ini: " + explicitSurface);

            double dirtGrip;
            double grassGrip;
            bool hasDirtGrip = double.TryParse(data.Get("track", "track_dirt_grip"), NumberStyles.Float, CultureInfo.InvariantCulture, out dirtGrip);
            bool hasGrassGrip = double.TryParse(data.Get("track", "track_grass_grip"), NumberStyles.Float, CultureInfo.InvariantCulture, out grassGrip);
            string identity = FirstUseful(data.Get("track", "track_name"), data.Get("track", "track_name_short"));
            // Dirt evidence comes from "dirt" or "clay" as a whole word in the track name, or from
            // a readme-style document. It is passed to the scanner and also gates the grip
            // fallbacks below.
            bool hasDirtIdentityEvidence = Regex.IsMatch(identity ?? "", @"\b(dirt|clay)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            bool hasExplicitDocumentDirtEvidence = TrackDocumentsExplicitlyDescribeDirt(sourcePath);
            bool hasDirtEvidence = hasDirtIdentityEvidence || hasExplicitDocumentDirtEvidence;

            // The geometry scan is the primary classifier; track.ini grip values are the fallback.
            var scan = Nr2003SurfaceScanner.Scan(sourcePath, hasDirtEvidence, sourceSignature);
            if (!string.Equals(scan.Surface, "Unknown", StringComparison.OrdinalIgnoreCase)) return scan;

            // The dirt fallback needs both dirt and grass grip values plus dirt evidence; grip
            // values alone are not enough.
            if (hasDirtGrip && hasGrassGrip && hasDirtEvidence)
                return new TrackSurfaceClassification("Dirt", "Creator identifies a dirt track and track.ini defines dirt/grass racing physics; geometry scan unavailable");
            double asphaltGrip; double concreteGrip;
            bool hasAsphaltGrip = double.TryParse(data.Get("track", "track_asphalt_grip"), NumberStyles.Float, CultureInfo.InvariantCulture, out asphaltGrip);
            bool hasConcreteGrip = double.TryParse(data.Get("track", "track_concrete_grip"), NumberStyles.Float, CultureInfo.InvariantCulture, out concreteGrip);
            // The asphalt and concrete fallbacks apply only when exactly one paving grip is
            // defined, there is no dirt or grass grip, and there is no dirt evidence.
            if (hasAsphaltGrip && !hasConcreteGrip && !hasDirtGrip && !hasGrassGrip && !hasDirtEvidence)
                return new TrackSurfaceClassification("Asphalt", "Geometry unavailable; track.ini defines only asphalt racing grip");
            if (hasConcreteGrip && !hasAsphaltGrip && !hasDirtGrip && !hasGrassGrip && !hasDirtEvidence)
                return new TrackSurfaceClassification("Concrete", "Geometry unavailable; track.ini defines only concrete racing grip");

            return new TrackSurfaceClassification("Unknown", "No reliable whole-track racing-surface evidence");
        }

        private static bool TrackDocumentsExplicitlyDescribeDirt(string sourcePath)
        {
            // This is deliberately stricter than a folder-name or mention-only search.
            // It requires readme/info/note/about text to describe the track/oval/surface itself.
            // "Dirt racing style" or a file name with Dirt is not enough.
            if (string.IsNullOrWhiteSpace(sourcePath) || !Directory.Exists(sourcePath)) return false;
            try
            {
                // Only top-level .txt, .md, .rtf and .nts files whose name contains readme, info,
                // note or about are read. Files over 1 MiB are skipped, and the text is cut to
                // 256K characters before matching.
                foreach (var file in Directory.EnumerateFiles(sourcePath, "*", SearchOption.TopDirectoryOnly))
                {
                    string lower = (Path.GetFileNameWithoutExtension(file) ?? "").ToLowerInvariant();
                    string ext = (Path.GetExtension(file) ?? "").ToLowerInvariant();
                    if (ext != ".txt" && ext != ".md" && ext != ".rtf" && ext != ".nts") continue;
                    if (!(lower.Contains("readme") || lower.Contains("info") || lower.Contains("note") || lower.Contains("about"))) continue;
                    var info = new FileInfo(file);
                    if (!info.Exists || info.Length > 1024 * 1024L) continue;
                    string text = File.ReadAllText(file, Encoding.Default);
                    if (text.Length > 256 * 1024) text = text.Substring(0, 256 * 1024);
                    // Matches phrasing such as "dirt oval", "clay surface", "surface: dirt" or
                    // "track is a clay". Any exception ends the search with false.
                    if (Regex.IsMatch(text, @"\b(dirt|clay)\s+(track|oval|speedway|racing|surface)\b|\b(track|oval|speedway|surface)\s*(?::|=|is|was|on)\s*(?:a\s+)?(dirt|clay)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        return true;
                }
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Joins the city, the first non-blank of state, region or province, and the first
        /// non-blank of track_country or country. Case-insensitive duplicates are dropped, so city
        /// "Bristol", state "TN" and country "tn" give "Bristol, TN".
        /// </summary>
        private static string ReadTrackLocation(IniData data)
        {
            if (data == null) return "";
            string city = (data.Get("track_city") ?? "").Trim();
            string state = new[] { data.Get("track_state"), data.Get("track_region"), data.Get("track_province") }
                .Select(value => (value ?? "").Trim()).FirstOrDefault(value => value.Length > 0) ?? "";
            string country = new[] { data.Get("track_country"), data.Get("country") }
                .Select(value => (value ?? "").Trim()).FirstOrDefault(value => value.Length > 0) ?? "";
            var parts = new List<string>();
            foreach (string part in new[] { city, state, country })
            {
                string clean = (part ?? "").Trim();
                if (clean.Length > 0 && !parts.Any(existing => string.Equals(existing, clean, StringComparison.OrdinalIgnoreCase)))
                    parts.Add(clean);
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Tries the active, deactivated and library paths in that order. The first folder with a
        /// track.ini decides the result, even if its location is empty. A folder whose read throws
        /// is skipped.
        /// </summary>
        private static string ReadTrackLocationDirectly(TrackLibraryRow row)
        {
            if (row == null) return "";
            foreach (string folder in new[] { row.ActivePath, row.DeactivatedPath, row.LibraryPath })
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                try
                {
                    string ini = Path.Combine(folder, "track.ini");
                    if (!File.Exists(ini)) continue;
                    return ReadTrackLocation(IniData.Load(ini));
                }
                catch { continue; }
            }
            return "";
        }

        /// <summary>
        /// Uses the same path order and first-found rule as ReadTrackLocationDirectly. The result
        /// is 0.0 when no track.ini can be read.
        /// </summary>
        private static double ReadTrackLengthDirectly(TrackLibraryRow row)
        {
            if (row == null) return 0.0;
            foreach (string folder in new[] { row.ActivePath, row.DeactivatedPath, row.LibraryPath })
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                try
                {
                    string ini = Path.Combine(folder, "track.ini");
                    if (!File.Exists(ini)) continue;
                    return ParseTrackLength(IniData.Load(ini).Get("track_length"));
                }
                catch { continue; }
            }
            return 0.0;
        }

        /// <summary>
        /// Takes the first number in the text, so "1.366 miles" gives 1.366 and ".526" gives 0.526.
        /// Text with no number, a negative value or zero all give 0.0.
        /// </summary>
        private static double ParseTrackLength(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0.0;
            var m = Regex.Match(value, @"[-+]?[0-9]*\.?[0-9]+");
            if (!m.Success) return 0.0;
            if (!double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return 0.0;
            return d > 0 ? d : 0.0;
        }

        /// <summary>
        /// Index 0, and any index not listed (including -1 when nothing is selected), maps to "W".
        /// SelectedSeriesSlug uses the same index mapping.
        /// </summary>
        private string SelectedSeriesCode()
        {
            switch (seriesCombo.SelectedIndex)
            {
                case 1: return "B";
                case 2: return "C";
                case 3: return "A";
                default: return "W";
            }
        }

        private string SelectedSeriesSlug()
        {
            switch (seriesCombo.SelectedIndex)
            {
                case 1: return "xfinity";
                case 2: return "trucks";
                case 3: return "arca";
                default: return "cup";
            }
        }

        /// <summary>
        /// The URL is built from the selected year and the series code, ending with a trailing
        /// slash.
        /// </summary>
        private string RacingReferenceUrl()
        {
            return "https://www.racing-reference.info/season-stats/" + yearCombo.SelectedItem + "/" + SelectedSeriesCode() + "/";
        }

        private void OpenDonationPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://donate.example/trackfan") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "NRSG could not open the donation page in your default browser.\r\n\r\n" +
                    "https://donate.example/trackfan\r\n\r\n" + ex.Message,
                    "Donate",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private void ShowReadme()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.txt");
            if (!File.Exists(path))
            {
                MessageBox.Show("README.txt was not found beside the program.", "Help", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The font is created outside the dialog so the using block disposes it after the
            // modal dialog closes. The README is shown read-only.
            using (var font = new Font("Segoe UI", 10F))
            using (var dlg = new Form
            {
                Text = "NR Season Generator v1.5 - Help",
                Icon = LoadAppIcon(),
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(820, 680),
                MinimumSize = new Size(620, 480),
                AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                var box = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = SystemColors.Window, BorderStyle = BorderStyle.None, Font = font, Text = File.ReadAllText(path) };
                dlg.Controls.Add(box);
                dlg.ShowDialog(this);
            }
        }

        private void ShowScheduleSources()
        {
            using (var dialog = new Form
            {
                Text = "Schedule Sources",
                Icon = LoadAppIcon(),
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(355, 175),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            })
            {
                Button openButton = MakeButton(dialog, "Open Racing-Reference in Browser", 18, 18, 300);
                openButton.Click += (_, __) => OpenRacingReference();

                Button importButton = MakeButton(dialog, "Import Schedule CSV", 18, 58, 300);
                // The import and load buttons close this dialog before running their action, so
                // the file picker or cache load is not stacked on top of it. The open button
                // leaves the dialog up.
                importButton.Click += (_, __) =>
                {
                    dialog.Close();
                    ImportScheduleCsv();
                };

                Button loadButton = MakeButton(dialog, "Load Cached Schedule", 18, 98, 300);
                loadButton.Click += (_, __) =>
                {
                    dialog.Close();
                    LoadCachedScheduleFromButton();
                };

                Label note = new Label { Text = "No website scraping is included in this version.", AutoSize = true, Location = new Point(18, 140) };
                dialog.Controls.Add(note);
                dialog.ShowDialog(this);
            }
        }

        private void OpenRacingReference()
        {
            // Nothing happens when no year is selected, since the URL needs one.
            if (yearCombo.SelectedItem == null) return;
            string url = RacingReferenceUrl();
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                statusLabel.Text = "Opened Racing-Reference for " + yearCombo.SelectedItem + " " + seriesCombo.SelectedItem + ".";
            }
            catch (Exception ex)
            {
                // When the browser cannot be started, the URL is copied to the clipboard so the
                // user can paste it.
                Clipboard.SetText(url);
                MessageBox.Show("Could not open your browser. The address was copied to the clipboard.\r\n\r\n" + ex.Message, "Browser error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ImportScheduleCsv()
        {
            using (var dialog = new OpenFileDialog { Filter = "Schedule CSV (*.csv)|*.csv|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The schedule is parsed, shown, and then cached. Any exception on the way is
                    // reported in a message box, and a schedule that fails to parse or load is
                    // never cached.
                    var imported = ParseScheduleCsv(File.ReadAllLines(dialog.FileName));
                    LoadHistoricalSchedule(imported, "Imported " + Path.GetFileName(dialog.FileName));
                    SaveScheduleCache(imported);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Could not import schedule", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
