/*
 * Reads the tab-separated track manager cache back into TrackLibraryRow objects, mapping the V8,
 * V9 and V10-through-V16 column layouts onto the same fields. After parsing, each row takes one of
 * two paths. The restore path (refreshFromDisk false) reapplies saved ratings, overrides and name
 * clean-ups. The refresh path re-reads location, length, creator, surface, chassis and year from
 * the track folders. LoadTrackManagerCache uses the restore path to fill the manager's row list
 * and views, while LoadPreferences and SavePreferences round-trip a tab-separated key/value file
 * that shares the same sanitising rules on both sides.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Returns null when the cache file is missing, has no lines, or starts with an
        /// unrecognised header; otherwise returns a list that may be empty. As a side effect it
        /// sets trackManagerIdentityUpgradeRequired and trackManagerCreatorUpgradeRequired, so
        /// callers must read those flags only after this runs.
        /// </summary>
        private List<TrackLibraryRow> ReadTrackManagerCacheRows(bool refreshFromDisk = true)
        {
            if (!File.Exists(TrackManagerCachePath))
                return null;

            string[] lines = File.ReadAllLines(TrackManagerCachePath, System.Text.Encoding.UTF8);
            if (lines.Length == 0)
                return null;

            string header = lines[0].Trim();
            // The header is trimmed and compared case-insensitively, so "#nrsg_track_cache_v16 "
            // is accepted as V16.
            bool isCacheV16 = string.Equals(header, "#NRSG_TRACK_CACHE_V16", StringComparison.OrdinalIgnoreCase);
            bool isCacheV15 = string.Equals(header, "#NRSG_TRACK_CACHE_V15", StringComparison.OrdinalIgnoreCase);
            bool isCacheV14 = string.Equals(header, "#NRSG_TRACK_CACHE_V14", StringComparison.OrdinalIgnoreCase);
            bool isCacheV13 = string.Equals(header, "#NRSG_TRACK_CACHE_V13", StringComparison.OrdinalIgnoreCase);
            bool isCacheV12 = string.Equals(header, "#NRSG_TRACK_CACHE_V12", StringComparison.OrdinalIgnoreCase);
            bool isCacheV11 = string.Equals(header, "#NRSG_TRACK_CACHE_V11", StringComparison.OrdinalIgnoreCase);
            bool isCacheV10 = string.Equals(header, "#NRSG_TRACK_CACHE_V10", StringComparison.OrdinalIgnoreCase);
            bool isCacheV9 = string.Equals(header, "#NRSG_TRACK_CACHE_V9", StringComparison.OrdinalIgnoreCase);
            bool isCacheV8 = string.Equals(header, "#NRSG_TRACK_CACHE_V8", StringComparison.OrdinalIgnoreCase);
            if (!isCacheV16 && !isCacheV15 && !isCacheV14 && !isCacheV13 && !isCacheV12 && !isCacheV11 && !isCacheV10 && !isCacheV9 && !isCacheV8)
                return null;

            // Feature flags cascade downward: V14+ carry creator source, V13+ identity signature,
            // V11+ Papyrus stock, V10+ source signature. For example, a V12 header gives
            // hasSourceSignature and hasPapyrusStock true but hasIdentitySignature and
            // hasCreatorSource false.
            bool hasCreatorSource = isCacheV16 || isCacheV15 || isCacheV14;
            bool hasIdentitySignature = hasCreatorSource || isCacheV13;
            bool hasPapyrusStock = hasIdentitySignature || isCacheV12 || isCacheV11;
            bool hasSourceSignature = hasPapyrusStock || isCacheV10;

            // Older caches lack the stable Papyrus identity or creator-source
            // metadata; flag them so they are rebuilt once.
            if (!hasIdentitySignature)
                trackManagerIdentityUpgradeRequired = true;
            // Every header other than V16 requests a creator upgrade, including V14 and V15 files
            // that already hold creator-source columns.
            if (!isCacheV16)
                trackManagerCreatorUpgradeRequired = true;

            List<TrackLibraryRow> rows = new List<TrackLibraryRow>();
            foreach (string line in lines)
            {
                // The header and any other line beginning with '#' are skipped here, as are blank
                // lines.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                    continue;

                // Text columns go through CacheUnescape, while flag columns are compared raw
                // against "1"; numeric columns that fail TryParse leave 0.
                string[] p = line.Split('\t');
                if (hasSourceSignature)
                {
                    // The V10+ layout needs columns 0 to 21, and shorter lines are dropped
                    // silently. Columns 22 to 28 are optional and read only when present; columns
                    // 24 to 28 are additionally gated by the version flags, so a V12 line with 27
                    // columns still gets an empty IdentitySignature.
                    if (p.Length < 22)
                        continue;

                    int parsedRating;
                    int.TryParse(p[10], out parsedRating);
                    int parsedChassisCode;
                    int.TryParse(p[18], out parsedChassisCode);
                    rows.Add(new TrackLibraryRow
                    {
                        Active = (p[0] == "1"),
                        Venue = CacheUnescape(p[1]),
                        VenueName = CacheUnescape(p[2]),
                        TrackVersion = CacheUnescape(p[3]),
                        Differences = CacheUnescape(p[4]),
                        Season = CacheUnescape(p[5]),
                        Creator = CacheUnescape(p[6]),
                        TrackType = NormalizeManagerTrackType(CacheUnescape(p[7])),
                        Folder = CacheUnescape(p[8]),
                        Status = CacheUnescape(p[9]),
                        Rating = parsedRating,
                        Notes = CacheUnescape(p[11]),
                        LibraryPath = CacheUnescape(p[12]),
                        ActivePath = CacheUnescape(p[13]),
                        DeactivatedPath = CacheUnescape(p[14]),
                        Surface = NormalizeTrackSurface(CacheUnescape(p[15])),
                        SurfaceHint = NormalizeTrackSurface(CacheUnescape(p[15])),
                        TrackLength = ParseTrackLength(p[16]),
                        IsFantasy = (p[17] == "1"),
                        ChassisTypeCode = parsedChassisCode,
                        ChassisType = CacheUnescape(p[19]),
                        SurfaceSource = CacheUnescape(p[20]),
                        SurfaceManual = (p[21] == "1"),
                        SourceSignature = p.Length > 22 ? CacheUnescape(p[22]) : string.Empty,
                        Location = p.Length > 23 ? CacheUnescape(p[23]) : string.Empty,
                        IsPapyrusStock = hasPapyrusStock && p.Length > 24 && p[24] == "1",
                        PapyrusStockId = hasPapyrusStock && p.Length > 25 ? CacheUnescape(p[25]) : string.Empty,
                        IdentitySignature = hasIdentitySignature && p.Length > 26 ? CacheUnescape(p[26]) : string.Empty,
                        CreatorSource = hasCreatorSource && p.Length > 27 ? CacheUnescape(p[27]) : string.Empty,
                        CreatorConfidence = hasCreatorSource && p.Length > 28 ? CacheUnescape(p[28]) : string.Empty
                    });
                    // Skips the V9 and V8 branches below, which also assume their own column
                    // layouts.
                    continue;
                }

                // V9 has no DeactivatedPath column, so every field after ActivePath sits one index
                // lower than in V10: surface at 14, length at 15, chassis code at 17. The minimum
                // is therefore 21 columns.
                if (isCacheV9)
                {
                    if (p.Length < 21)
                        continue;

                    int parsedRating;
                    int.TryParse(p[10], out parsedRating);
                    int parsedChassisCode;
                    int.TryParse(p[17], out parsedChassisCode);
                    rows.Add(new TrackLibraryRow
                    {
                        Active = (p[0] == "1"),
                        Venue = CacheUnescape(p[1]),
                        VenueName = CacheUnescape(p[2]),
                        TrackVersion = CacheUnescape(p[3]),
                        Differences = CacheUnescape(p[4]),
                        Season = CacheUnescape(p[5]),
                        Creator = CacheUnescape(p[6]),
                        TrackType = NormalizeManagerTrackType(CacheUnescape(p[7])),
                        Folder = CacheUnescape(p[8]),
                        Status = CacheUnescape(p[9]),
                        Rating = parsedRating,
                        Notes = CacheUnescape(p[11]),
                        LibraryPath = CacheUnescape(p[12]),
                        ActivePath = CacheUnescape(p[13]),
                        Surface = NormalizeTrackSurface(CacheUnescape(p[14])),
                        SurfaceHint = NormalizeTrackSurface(CacheUnescape(p[14])),
                        TrackLength = ParseTrackLength(p[15]),
                        IsFantasy = (p[16] == "1"),
                        ChassisTypeCode = parsedChassisCode,
                        ChassisType = CacheUnescape(p[18]),
                        SurfaceSource = CacheUnescape(p[19]),
                        SurfaceManual = (p[20] == "1"),
                        SourceSignature = p.Length > 21 ? CacheUnescape(p[21]) : string.Empty,
                        Location = p.Length > 22 ? CacheUnescape(p[22]) : string.Empty
                    });
                    continue;
                }

                // Only V8 reaches here. Its layout has an extra column at index 6 that is not
                // read, so creator through ActivePath sit one index higher than in V10 (creator at
                // 7, rating at 11). It has no DeactivatedPath, which puts surface back at 15, the
                // same as V10.
                if (p.Length < 22)
                    continue;

                int parsedLegacyRating;
                int.TryParse(p[11], out parsedLegacyRating);
                int parsedLegacyChassisCode;
                int.TryParse(p[18], out parsedLegacyChassisCode);
                rows.Add(new TrackLibraryRow
                {
                    Active = (p[0] == "1"),
                    Venue = CacheUnescape(p[1]),
                    VenueName = CacheUnescape(p[2]),
                    TrackVersion = CacheUnescape(p[3]),
                    Differences = CacheUnescape(p[4]),
                    Season = CacheUnescape(p[5]),
                    Creator = CacheUnescape(p[7]),
                    TrackType = NormalizeManagerTrackType(CacheUnescape(p[8])),
                    Folder = CacheUnescape(p[9]),
                    Status = CacheUnescape(p[10]),
                    Rating = parsedLegacyRating,
                    Notes = CacheUnescape(p[12]),
                    LibraryPath = CacheUnescape(p[13]),
                    ActivePath = CacheUnescape(p[14]),
                    Surface = NormalizeTrackSurface(CacheUnescape(p[15])),
                    SurfaceHint = NormalizeTrackSurface(CacheUnescape(p[15])),
                    TrackLength = ParseTrackLength(p[16]),
                    IsFantasy = (p[17] == "1"),
                    ChassisTypeCode = parsedLegacyChassisCode,
                    ChassisType = CacheUnescape(p[19]),
                    SurfaceSource = CacheUnescape(p[20]),
                    SurfaceManual = (p[21] == "1"),
                    SourceSignature = p.Length > 22 ? CacheUnescape(p[22]) : string.Empty,
                    Location = p.Length > 23 ? CacheUnescape(p[23]) : string.Empty
                });
            }

            // This covers V8 through V11; V11 rows keep their Papyrus columns but still lose the
            // signature.
            if (!hasIdentitySignature && !isCacheV12)
            {
                // Caches older than V12 do not carry a trustworthy directory
                // signature; drop it so it is recomputed.
                foreach (TrackLibraryRow row in rows)
                    row.SourceSignature = string.Empty;
            }

            // Availability is updated first on both paths; each path then rebuilds the remaining
            // derived fields in its own order.
            foreach (TrackLibraryRow row in rows)
            {
                UpdateTrackRowAvailability(row);
                if (!refreshFromDisk)
                {
                    int cachedRating;
                    // A saved rating is looked up by the row key first, then by the folder key; on
                    // a miss the rating read from the cache column stays.
                    if (trackRatings.TryGetValue(TrackRatingKey(row), out cachedRating) || trackRatings.TryGetValue(TrackRatingKey(row.Folder), out cachedRating))
                        row.Rating = cachedRating;

                    // Overrides are applied before Papyrus detection and the affix splitting
                    // below, so those steps work on the overridden names.
                    ApplyMetadataOverrides(row);

                    // A row already flagged as stock in the cache keeps its cached flag and id
                    // without a new detection.
                    if (!row.IsPapyrusStock)
                    {
                        string restoreIdentity;
                        string restoreResolvedPath = PreferredExistingTrackPath(row);
                        row.IsPapyrusStock = TryDetectPapyrusStockTrack(restoreResolvedPath, out restoreIdentity);
                        row.PapyrusStockId = row.IsPapyrusStock ? restoreIdentity : string.Empty;
                    }

                    // Split known creator prefixes/suffixes off the cached venue
                    // and version names.
                    string restoreSplitFolderVenue;
                    string restoreSplitFolderCreator;
                    // Only the success flag of the folder split is used here: it permits the BAR
                    // fallback for the venue and the version.
                    bool restoreSplitFolder = TryStripKnownCreatorAffixFromVenue(row.Folder, out restoreSplitFolderVenue, out restoreSplitFolderCreator);
                    string restoreSplitNameVenue;
                    string restoreSplitNameCreator;
                    bool restoreSplitName = TryStripKnownCreatorAffixFromVenue(row.Venue, out restoreSplitNameVenue, out restoreSplitNameCreator);
                    if (!restoreSplitName && restoreSplitFolder)
                    {
                        // Example: with a folder that has a known affix and Venue
                        // "BAR_Martinsville", group 1 is "Martinsville" and the creator is "BAR".
                        // "BARDover" does not match because at least one '_', '-' or whitespace
                        // separator is required. "BAR_ " can match with a blank remainder, which
                        // trims to empty and leaves restoreSplitName false.
                        Match restoreSplitBarName = Regex.Match(row.Venue ?? "", @"^BAR(?:[_\-\s]+)(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        if (restoreSplitBarName.Success)
                        {
                            restoreSplitNameVenue = restoreSplitBarName.Groups[1].Value.Trim();
                            restoreSplitNameCreator = "BAR";
                            restoreSplitName = restoreSplitNameVenue.Length > 0;
                        }
                    }
                    if (restoreSplitName)
                        row.Venue = restoreSplitNameVenue;

                    string restoreSplitVersionVenue;
                    string restoreSplitVersionCreator;
                    // The version gets the same known-affix split and BAR fallback as the venue.
                    bool restoreSplitVersion = TryStripKnownCreatorAffixFromVenue(row.TrackVersion, out restoreSplitVersionVenue, out restoreSplitVersionCreator);
                    if (!restoreSplitVersion && restoreSplitFolder)
                    {
                        Match restoreSplitBarVersion = Regex.Match(row.TrackVersion ?? "", @"^BAR(?:[_\-\s]+)(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        if (restoreSplitBarVersion.Success)
                        {
                            restoreSplitVersionVenue = restoreSplitBarVersion.Groups[1].Value.Trim();
                            restoreSplitVersionCreator = "BAR";
                            restoreSplitVersion = restoreSplitVersionVenue.Length > 0;
                        }
                    }
                    // A successful version split overwrites both TrackVersion and VenueName with
                    // the stripped text.
                    if (restoreSplitVersion)
                    {
                        row.TrackVersion = restoreSplitVersionVenue;
                        row.VenueName = restoreSplitVersionVenue;
                    }

                    // The type is normalised again because ApplyMetadataOverrides above may have
                    // replaced it.
                    row.TrackType = NormalizeManagerTrackType(row.TrackType);

                    NormalizeKnownCreatorAffixesForManager(row);
                    row.Venue = RepairKnownManagerVenueAlias(row);

                    bool restoreFantasy;
                    // The fantasy override is checked last, by row key and then by folder key, so
                    // it beats both the cached column and any earlier step.
                    if (fantasyOverrides.TryGetValue(TrackTypeOverrideKey(row), out restoreFantasy) || fantasyOverrides.TryGetValue(TrackTypeOverrideKey(row.Folder), out restoreFantasy))
                        row.IsFantasy = restoreFantasy;
                    // The restore path ends here and never touches disk-derived location, length,
                    // surface, chassis or season.
                    continue;
                }

                string trackTypeHint = "";
                string chassisTypeHint = "";
                // The ?? operator only skips null, so an empty cached Surface is kept rather than
                // falling back to SurfaceHint or "Unknown".
                string surfaceHint = row.Surface ?? row.SurfaceHint ?? "Unknown";
                row.Location = ReadTrackLocationDirectly(row);
                row.TrackLength = ReadTrackLengthDirectly(row);
                // Unlike the restore path, stock detection reruns for every row, so a cached stock
                // flag can be cleared here.
                row.IsPapyrusStock = TryDetectPapyrusStockTrack(PreferredExistingTrackPath(row), out string refreshedIdentity);
                row.PapyrusStockId = row.IsPapyrusStock ? refreshedIdentity : string.Empty;
                int parsedRating;
                // When no saved rating exists but the cache holds one, it is written back into
                // trackRatings. For example, a cached rating of 4 with no entry stores
                // trackRatings[TrackRatingKey(row)] = 4.
                if (trackRatings.TryGetValue(TrackRatingKey(row), out parsedRating) || trackRatings.TryGetValue(TrackRatingKey(row.Folder), out parsedRating))
                    row.Rating = parsedRating;
                else if (row.Rating > 0)
                    trackRatings[TrackRatingKey(row)] = row.Rating;

                ApplyMetadataOverrides(row);

                // VenueName, TrackVersion and Folder are joined with spaces so InferCanonicalVenue
                // sees all three naming sources in one string.
                string venueForAcronym = string.Join(" ", new string[] { row.VenueName, row.TrackVersion, row.Folder });
                row.Venue = InferCanonicalVenue(venueForAcronym, row.Folder);

                // A saved manual creator always wins over automatic detection.
                if (!row.CreatorManual)
                {
                    try
                    {
                        // LibraryPath is preferred when it exists on disk; otherwise the preferred
                        // existing track path is used. Any exception leaves the cached creator
                        // fields as they were.
                        string creatorPath = Directory.Exists(row.LibraryPath) ? row.LibraryPath : PreferredExistingTrackPath(row);
                        if (Directory.Exists(creatorPath))
                        {
                            string tokenCreator = CreatorFromLibraryPath(savedTrackLibraryFolder, creatorPath);
                            CreatorDetectionResult creator = DetectTrackCreator(creatorPath, tokenCreator);
                            row.Creator = creator.Creator;
                            row.CreatorSource = creator.Source;
                            row.CreatorConfidence = creator.Confidence;
                        }
                    }
                    catch { }
                }

                // If anything in this block throws, the row keeps its cached surface, chassis and
                // season. The local hints stay at their defaults, and surfaceHint stays at the
                // cached value.
                try
                {
                    string preferredPath = PreferredExistingTrackPath(row);
                    if (Directory.Exists(preferredPath))
                    {
                        // Only the top level of the folder is searched. When track.ini is absent,
                        // a null IniData is passed to the hint readers.
                        string trackIni = Directory.GetFiles(preferredPath, "track.ini", SearchOption.TopDirectoryOnly).FirstOrDefault();
                        IniData data = trackIni == null ? null : IniData.Load(trackIni);
                        trackTypeHint = ReadTrackTypeHint(data);
                        chassisTypeHint = ReadTrackChassisHint(data);
                        TrackSurfaceClassification surfaceClass = ReadTrackSurfaceClassification(data, preferredPath);
                        surfaceHint = surfaceClass.Surface;
                        row.Surface = surfaceHint;
                        row.SurfaceHint = surfaceHint;
                        row.SurfaceSource = surfaceClass.Source;
                        int parsedChassisCode;
                        // An unparseable chassis hint becomes code 0, and ChassisType is then
                        // ChassisTypeName(0).
                        if (!TryParseChassisTypeCode(chassisTypeHint, out parsedChassisCode)) parsedChassisCode = 0;
                        row.ChassisTypeCode = parsedChassisCode;
                        row.ChassisType = ChassisTypeName(parsedChassisCode);
                        // The season is detected from the folder name and the INI, then replaced
                        // by a saved season override when one exists for the row's year key.
                        row.Season = DetectTrackYear(row.Folder, data);
                        string trackYearKey = TrackYearMetadataKey(row);
                        string trackYearOverride;
                        if (trackSeasonOverrides.TryGetValue(trackYearKey, out trackYearOverride))
                            row.Season = trackYearOverride;
                    }
                }
                catch { }

                string trackPath = PreferredExistingTrackPath(row);
                // The row is wrapped in a TrackEntry carrying the hints gathered above, so that
                // the shared classification can decide TrackType and IsFantasy.
                TrackEntry hintEntry = new TrackEntry { TrackName = row.TrackVersion, TrackFolder = row.Folder, EventName = row.VenueName, Location = row.Location, TrackTypeHint = trackTypeHint, ChassisTypeHint = chassisTypeHint, SurfaceHint = surfaceHint, TrackLength = row.TrackLength, FolderPath = trackPath };
                MainForm.EffectiveTrackClassification cls = GetEffectiveTrackClassification(hintEntry, trackPath);
                row.TrackType = cls.TrackType;
                row.IsFantasy = cls.IsFantasy;

                // Overrides run again after classification so that whatever ApplyMetadataOverrides
                // sets is not replaced by the detected type and fantasy values.
                ApplyMetadataOverrides(row);
                NormalizeKnownCreatorAffixesForManager(row);
                row.Venue = RepairKnownManagerVenueAlias(row);
            }

            // Both paths converge here. The order matters: rows are de-duplicated first, then
            // folder identity conflicts are marked and facility venues resolved on the remaining
            // rows.
            rows = DeduplicateTrackManagerRows(rows).ToList();
            MarkFolderIdentityConflicts(rows);
            ResolveTrackManagerFacilityVenues(rows);

            return rows;
        }

        /// <summary>
        /// Uses the restore path only, so no track folders are re-scanned. It returns false when
        /// the cache is unusable or empty, or when any step throws; in that case the current rows
        /// are left alone unless the failure came after the clear.
        /// </summary>
        private bool LoadTrackManagerCache()
        {
            try
            {
                List<TrackLibraryRow> rows = ReadTrackManagerCacheRows(false);
                if (rows == null || rows.Count == 0)
                    return false;

                // The list instance is cleared and refilled rather than replaced; the path index
                // is rebuilt and render caches dropped only after the new rows are in place.
                trackManagerAllRows.Clear();
                trackManagerAllRows.AddRange(rows);
                RebuildTrackManagerPathIndex();
                InvalidateTrackManagerRenderCaches();
                trackManagerLoadedOnce = true;
                RefreshTrackManagerFilterChoices();
                ResetTrackManagerViewStates();
                trackManagerBrowserRendered = true;
                ShowVenueBrowser();
                statusLabel.Text = "Track Manager ready — " + rows.Count.ToString() + " cached track versions. Use Refresh only when folders change.";
                return true;
            }
            catch
            {
                return false;
            }
        }

        private string PreferencesPath { get { return PortableDataStore.PathFor("preferences.txt"); } }

        /// <summary>
        /// Each line is split at its first tab, so a value may itself contain tabs. Lines without a
        /// tab and unknown keys are ignored. Dictionary keys repeated later in the file overwrite
        /// earlier ones. Because the whole loop sits in one try, an exception stops reading and
        /// keeps only the settings applied so far.
        /// </summary>
        private void LoadPreferences()
        {
            try
            {
                if (!File.Exists(PreferencesPath))
                    return;
                foreach (string line in File.ReadAllLines(PreferencesPath))
                {
                    int tab = line.IndexOf('\t');
                    if (tab < 0) continue;
                    string key = line.Substring(0, tab);
                    string value = line.Substring(tab + 1);
                    // Plain keys are matched exactly and case-sensitively, while the venue card
                    // and variant prefixes are matched case-insensitively.
                    if (key == "TRACKSFOLDER")
                        lastTracksFolder = value;
                    else if (key == "TRACKLIBRARYFOLDER")
                        savedTrackLibraryFolder = value;
                    else if (key == "ACTIVETRACKSFOLDER")
                        savedActiveTracksFolder = value;
                    else if (key == "DEACTIVATEDTRACKSFOLDER")
                        savedDeactivatedTracksFolder = value;
                    else if (key == "TRACKMANAGERMODE")
                        trackManagerManagementMode = NormalizeTrackManagerMode(value);
                    else if (key.StartsWith("PREF:"))
                        preferredTracks[key.Substring(5)] = value;
                    else if (key == "FAVORITE")
                        favoriteVenueKeys.Add(value);
                    else if (key.StartsWith("VENUECARDMERGE:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Both sides are percent-unescaped. A merge whose source equals the title
                        // key of its own target would point a venue at itself and is skipped, as
                        // are empty sources or targets.
                        string from = NormalizeVenueTextStatic(Uri.UnescapeDataString(key.Substring("VENUECARDMERGE:".Length)));
                        string to = CollapseRepeatedVenueName(Uri.UnescapeDataString(value ?? ""));
                        if (from.Length > 0 && !string.IsNullOrWhiteSpace(to) && !string.Equals(from, VenueCardTitleOverrideKey(to), StringComparison.OrdinalIgnoreCase))
                            trackManagerVenueMergeOverrides[from] = to;
                    }
                    else if (key.StartsWith("VENUECARDTITLE:", StringComparison.OrdinalIgnoreCase))
                    {
                        string sourceVenue = Uri.UnescapeDataString(key.Substring("VENUECARDTITLE:".Length));
                        string displayTitle = Uri.UnescapeDataString(value ?? "");
                        sourceVenue = NormalizeVenueTextStatic(sourceVenue);
                        // The title is sanitised the same way SavePreferences does it: tabs and
                        // newlines become spaces, whitespace runs collapse, and anything longer
                        // than 120 characters is cut and re-trimmed.
                        displayTitle = Regex.Replace(displayTitle, @"[\t\r\n]+", " ");
                        displayTitle = Regex.Replace(displayTitle, @"\s+", " ").Trim();
                        if (displayTitle.Length > 120) displayTitle = displayTitle.Substring(0, 120).Trim();
                        if (sourceVenue.Length > 0 && displayTitle.Length > 0)
                            trackManagerVenueTitleOverrides[sourceVenue] = displayTitle;
                    }
                    else if (key.StartsWith("VENUECARDLOCATION:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Locations get the same unescape, normalise, collapse and 120-character
                        // cap as titles.
                        string sourceVenue = Uri.UnescapeDataString(key.Substring("VENUECARDLOCATION:".Length));
                        string displayLocation = Uri.UnescapeDataString(value ?? "");
                        sourceVenue = NormalizeVenueTextStatic(sourceVenue);
                        displayLocation = Regex.Replace(displayLocation, @"[\t\r\n]+", " ");
                        displayLocation = Regex.Replace(displayLocation, @"\s+", " ").Trim();
                        if (displayLocation.Length > 120) displayLocation = displayLocation.Substring(0, 120).Trim();
                        if (sourceVenue.Length > 0 && displayLocation.Length > 0)
                            trackManagerVenueLocationOverrides[sourceVenue] = displayLocation;
                    }
                    else if (key.StartsWith("INTENTIONALVARIANT:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the key matters; the saved value, written as "1", is not read.
                        string variantKey = Uri.UnescapeDataString(key.Substring("INTENTIONALVARIANT:".Length) ?? "").Trim();
                        if (variantKey.Length > 0)
                            trackManagerIntentionalVariantPairs.Add(variantKey);
                    }
                    else if (key == "GENERATOR")
                        lastGeneratorSettings = DeserializeGeneratorSettings(value);
                    else if (key == "SKIPDELETECONFIRM")
                        skipDeleteRaceConfirmation = string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file from current state, so anything not held in these fields is
        /// dropped. Entries are sorted so the output is stable, and any failure is silently
        /// ignored.
        /// </summary>
        private void SavePreferences()
        {
            try
            {
                // The directory is created first so that a first save into a missing data folder
                // can succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath));
                List<string> lines = new List<string>();
                // Empty folder settings are omitted rather than written as blank values.
                if (!string.IsNullOrWhiteSpace(lastTracksFolder))
                    lines.Add("TRACKSFOLDER\t" + lastTracksFolder);
                if (!string.IsNullOrWhiteSpace(savedTrackLibraryFolder))
                    lines.Add("TRACKLIBRARYFOLDER\t" + savedTrackLibraryFolder);
                if (!string.IsNullOrWhiteSpace(savedActiveTracksFolder))
                    lines.Add("ACTIVETRACKSFOLDER\t" + savedActiveTracksFolder);
                if (!string.IsNullOrWhiteSpace(savedDeactivatedTracksFolder))
                    lines.Add("DEACTIVATEDTRACKSFOLDER\t" + savedDeactivatedTracksFolder);
                // The mode line is always written, normalised.
                lines.Add("TRACKMANAGERMODE\t" + NormalizeTrackManagerMode(trackManagerManagementMode));
                // PREF and FAVORITE keys and values are written unescaped, unlike the venue card
                // entries below.
                foreach (var item in preferredTracks.OrderBy(k => k.Key))
                    lines.Add("PREF:" + item.Key + "\t" + item.Value);
                foreach (string key in favoriteVenueKeys.OrderBy(x => x))
                    lines.Add("FAVORITE\t" + key);

                // Local venue card merges, titles and locations are stored under
                // their own keys.
                foreach (var item in trackManagerVenueMergeOverrides.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // The same normalisation and self-merge test used by LoadPreferences is
                    // applied here, so an entry the loader would reject is never written.
                    string from = NormalizeVenueTextStatic(item.Key);
                    string to = CollapseRepeatedVenueName(item.Value);
                    if (from.Length == 0 || string.IsNullOrWhiteSpace(to) || string.Equals(from, VenueCardTitleOverrideKey(to), StringComparison.OrdinalIgnoreCase)) continue;
                    lines.Add("VENUECARDMERGE:" + Uri.EscapeDataString(from) + "\t" + Uri.EscapeDataString(to));
                }
                foreach (var item in trackManagerVenueTitleOverrides.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string sourceVenue = NormalizeVenueTextStatic(item.Key);
                    // Titles are sanitised and capped at 120 characters before escaping, matching
                    // what LoadPreferences accepts.
                    string displayTitle = Regex.Replace(item.Value ?? "", @"[\t\r\n]+", " ");
                    displayTitle = Regex.Replace(displayTitle, @"\s+", " ").Trim();
                    if (displayTitle.Length > 120) displayTitle = displayTitle.Substring(0, 120).Trim();
                    if (sourceVenue.Length == 0 || displayTitle.Length == 0) continue;
                    lines.Add("VENUECARDTITLE:" + Uri.EscapeDataString(sourceVenue) + "\t" + Uri.EscapeDataString(displayTitle));
                }
                foreach (var item in trackManagerVenueLocationOverrides.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string sourceVenue = NormalizeVenueTextStatic(item.Key);
                    string displayLocation = Regex.Replace(item.Value ?? "", @"[\t\r\n]+", " ");
                    displayLocation = Regex.Replace(displayLocation, @"\s+", " ").Trim();
                    if (displayLocation.Length > 120) displayLocation = displayLocation.Substring(0, 120).Trim();
                    if (sourceVenue.Length == 0 || displayLocation.Length == 0) continue;
                    lines.Add("VENUECARDLOCATION:" + Uri.EscapeDataString(sourceVenue) + "\t" + Uri.EscapeDataString(displayLocation));
                }
                // Each variant key is written with a constant value of "1", and blank keys are
                // skipped.
                foreach (string key in trackManagerIntentionalVariantPairs.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(key))
                        lines.Add("INTENTIONALVARIANT:" + Uri.EscapeDataString(key) + "\t1");
                }

                // The generator line is omitted when no settings exist, while SKIPDELETECONFIRM is
                // always written as 1 or 0.
                if (lastGeneratorSettings != null)
                    lines.Add("GENERATOR\t" + SerializeGeneratorSettings(lastGeneratorSettings));
                lines.Add("SKIPDELETECONFIRM\t" + (skipDeleteRaceConfirmation ? "1" : "0"));
                File.WriteAllLines(PreferencesPath, lines.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string for null. Otherwise the output is 25 fields joined by ';'. Names
        /// inside the list fields are passed through Uri.EscapeDataString so ';', ',', '|' and ':'
        /// inside them cannot break the splitting.
        /// </summary>
        private static string SerializeGeneratorSettings(GeneratorSettings g)
        {
            if (g == null) return "";
            // Each entry becomes escapedKey:count, and entries are joined by ','.
            string typePairs = string.Join(",", g.MinimumTypeCounts.Select(kv => Uri.EscapeDataString(kv.Key) + ":" + kv.Value.ToString()));
            string repeatVenues = string.Join("|", g.PreferredRepeatVenues.Select(Uri.EscapeDataString));
            string repeatTypes = string.Join("|", g.PreferredRepeatTypes.Select(Uri.EscapeDataString));
            // The Mile/Medium/Long flags are appended at the end; the older
            // combined distance flag keeps its original position.
            bool anyLocalDistance = g.UseMile || g.UseMedium || g.UseLong;
            // Fields 0 to 20 keep their established positions, and field 10 holds the combined
            // distance flag. For example, UseMile false, UseMedium true, UseLong false gives "1"
            // at field 10, then "0", "1", "0" at fields 21 to 23, followed by the constant "5" as
            // field 24.
            return string.Join(";", new string[] {
                g.CategoryIndex.ToString(), g.StyleIndex.ToString(), g.SeriesIndex.ToString(), g.EraYear.ToString(), g.OrderIndex.ToString(),
                g.LightingIndex.ToString(), g.RaceCount.ToString(), g.MatchReferenceCount ? "1" : "0", g.VaryTrackTypes ? "1" : "0",
                g.UseSuper ? "1" : "0", anyLocalDistance ? "1" : "0", g.UseShort ? "1" : "0", g.UseRoad ? "1" : "0", g.UseDirt ? "1" : "0",
                g.AllowRepeats ? "1" : "0", g.MaximumVisits.ToString(), g.SpreadRepeats ? "1" : "0", g.ReplaceCurrent ? "1" : "0",
                typePairs, repeatVenues, repeatTypes, g.UseMile ? "1" : "0", g.UseMedium ? "1" : "0", g.UseLong ? "1" : "0", "5"
            });
        }
    }
}
