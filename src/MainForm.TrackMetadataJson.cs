/*
 * Builds Track Manager rows from a track folder's track.ini, folder name and detectors, then lays
 * saved per-track metadata over them, and loads, migrates, normalizes and saves that metadata as
 * an indented JSON database. Records are keyed by a normalized folder name, optionally followed by
 * "|identity=" and a short hash of the row's identity signature. Lookups try that identity key
 * first and fall back to the bare folder key, and a new identity record is seeded from the folder
 * record. LoadTrackMetadataJson fills trackMetadataRecords plus parallel dictionaries for season,
 * creator, version, notes, type, fantasy and rating, and UpdateTrackMetadataRecord keeps those
 * dictionaries in step with a record. ApplyTrackMetadata, ApplyTrackNotesOnly and
 * ApplyTrackYearMetadata update the record, copy fields onto rows sharing its key, then write the
 * JSON and the manager cache, while a path index maps each row's three paths back to the row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Builds one row in two passes: first from what is detected on disk, then with saved
        /// metadata laid over it by ApplyMetadataOverrides, after which Differences is recomputed
        /// from the final values.
        /// </summary>
        private TrackLibraryRow CreateTrackLibraryRow(string folder, string libraryPath, string activePath, string deactivatedPath, string creatorFolder, string sourceSignature = null, string identitySignature = null)
        {
            // The first non-null of active, deactivated and library path is the folder actually
            // read for track.ini, the signatures and stock detection; only activePath decides
            // whether the row counts as Active.
            string actualPath = activePath ?? deactivatedPath ?? libraryPath;
            // A caller may pass a precomputed signature; otherwise it is built here. The row
            // stores it as SourceSignature, which TryGetFreshTrackManagerRow later compares
            // exactly.
            if (string.IsNullOrWhiteSpace(sourceSignature))
                sourceSignature = Nr2003SurfaceScanner.BuildTrackSignature(actualPath);
            string venueName = HumanizeFolderName(folder);
            string year = "Unknown";
            // Creator detection reads the library copy when that folder exists on disk, and
            // otherwise the folder actually in use.
            string metadataFolder = !string.IsNullOrWhiteSpace(libraryPath) && Directory.Exists(libraryPath) ? libraryPath : actualPath;
            CreatorDetectionResult creator = DetectTrackCreator(metadataFolder, creatorFolder);
            string creatorName = creator.Creator;
            string trackTypeHint = "";
            string chassisTypeHint = "";
            string surfaceHint = "Unknown";
            // These defaults stand when there is no track.ini or when loading it throws.
            TrackSurfaceClassification surfaceClassification = new TrackSurfaceClassification(surfaceHint, "No reliable surface evidence");
            string location = "";
            double trackLength = 0.0;
            string iniPath = Directory.GetFiles(actualPath, "track.ini", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (iniPath != null)
            {
                // Any exception while reading the ini is swallowed. Values already assigned before
                // the throw are kept, so a usable ini name survives a later failure in year or
                // surface detection.
                try
                {
                    IniData ini = IniData.Load(iniPath);
                    string trackNameFromIni = FirstUseful(ini.Get("track_name"), ini.Get("track_name_short"));
                    if (!string.IsNullOrWhiteSpace(trackNameFromIni))
                        venueName = trackNameFromIni;
                    year = DetectTrackYear(folder, ini);
                    trackTypeHint = ReadTrackTypeHint(ini);
                    chassisTypeHint = ReadTrackChassisHint(ini);
                    surfaceClassification = ReadTrackSurfaceClassification(ini, actualPath, sourceSignature);
                    surfaceHint = surfaceClassification.Surface;
                    location = ReadTrackLocation(ini);
                    trackLength = ParseTrackLength(ini.Get("track_length"));
                }
                catch { }
            }
            // Creator affixes may appear on the front or back of a track/venue folder name.
            // Preserve the visible venue identity by splitting the affix off here, before anything else in the manager uses VenueName.
            string creatorFreeVenue;
            string trimmedCreatorName;
            // The venue name, which may come from the ini, is tried first. Only when it carries no
            // known affix is the humanized folder name tried, and the out values then describe the
            // folder name instead.
            bool trimmedFromVenue = TryStripKnownCreatorAffixFromVenue(venueName, out creatorFreeVenue, out trimmedCreatorName);
            bool folderTrimmedFromVenue = trimmedFromVenue;
            if (!trimmedFromVenue)
                folderTrimmedFromVenue = TryStripKnownCreatorAffixFromVenue(HumanizeFolderName(folder), out creatorFreeVenue, out trimmedCreatorName);
            if (folderTrimmedFromVenue)
            {
                // Text stripped from the venue itself always replaces it. When only the folder
                // name had an affix, the venue is replaced by the affix-free folder name just for
                // the "BAR" affix; any other folder affix leaves the venue as it was.
                if (trimmedFromVenue || string.Equals(trimmedCreatorName, "BAR", StringComparison.OrdinalIgnoreCase))
                    venueName = creatorFreeVenue;
                // The detected creator is kept only when it matches the stripped affix. This
                // assignment leaves creatorName unchanged, so it never substitutes the affix
                // name itself.
                if (!string.IsNullOrWhiteSpace(creator.Creator) && CreatorNamesAreEquivalent(creator.Creator, trimmedCreatorName))
                    creatorName = creator.Creator;
            }
            // Reached when there was no ini, the ini gave no year, or the ini read threw before
            // setting one; the year is then taken from the folder name alone.
            if (string.Equals(year, "Unknown", StringComparison.OrdinalIgnoreCase))
                year = DetectTrackYear(folder, null);
            string yearMetadataKey = TrackYearMetadataKey(folder);
            string savedYear;
            // A saved season replaces the detected year here, looked up under the folder-only key.
            // ApplyMetadataOverrides sets Season again from the matching record later.
            if (trackSeasonOverrides.TryGetValue(yearMetadataKey, out savedYear))
                year = savedYear;
            string importedStockId;
            bool isPapyrusStock = TryDetectPapyrusStockTrack(actualPath, out importedStockId);
            // This entry carries the detected hints only so classification and venue-key
            // normalization can run; it is not stored in the row.
            TrackEntry chassisEntry = new TrackEntry
            {
                TrackFolder = folder,
                TrackName = venueName,
                TrackTypeHint = trackTypeHint,
                ChassisTypeHint = chassisTypeHint,
                SurfaceHint = surfaceHint,
                Location = location,
                TrackLength = trackLength,
                FolderPath = actualPath,
                IsPapyrusStock = isPapyrusStock,
                PapyrusStockId = isPapyrusStock ? importedStockId : ""
            };
            EffectiveTrackClassification classification = GetEffectiveTrackClassification(chassisEntry, actualPath);
            string trackType = classification.TrackType;
            int chassisTypeCode;
            // An empty or unparseable chassis hint falls back to code 0 before it is turned into a
            // name.
            if (!TryParseChassisTypeCode(chassisTypeHint, out chassisTypeCode)) chassisTypeCode = 0;
            string chassisName = ChassisTypeName(chassisTypeCode);
            string venueKey = DisplayVenueName(NormalizeVenueKey(chassisEntry));
            bool fantasy = classification.IsFantasy;
            string metadataKey = TrackMetadataKey(folder);
            // With a caller-supplied identity signature the rating key takes the same form as
            // TrackMetadataKey(row), for example folder key + "|identity=" + 16 hex characters.
            if (!string.IsNullOrWhiteSpace(identitySignature)) metadataKey += "|identity=" + StableIdentityToken(identitySignature);
            int rating;
            // Ratings are looked up under the key just built, then under TrackRatingKey(folder); a
            // miss on both leaves 0.
            if (!trackRatings.TryGetValue(metadataKey, out rating) && !trackRatings.TryGetValue(TrackRatingKey(folder), out rating)) rating = 0;
            // TrackVersion starts equal to the venue name. When no identity signature was
            // supplied, one is built from the folder actually read.
            TrackLibraryRow row = new TrackLibraryRow
            {
                Active = activePath != null,
                Venue = venueKey,
                VenueName = venueName,
                TrackVersion = venueName,
                Differences = DescribeTrackDifferences(folder, venueName, trackType, year, null),
                Season = year,
                Creator = creatorName,
                CreatorSource = creator.Source,
                CreatorConfidence = creator.Confidence,
                CreatorManual = false,
                TrackType = trackType,
                Surface = surfaceHint,
                SurfaceSource = surfaceClassification.Source,
                SurfaceManual = false,
                ChassisTypeCode = chassisTypeCode,
                ChassisType = chassisName,
                IsFantasy = fantasy,
                IsPapyrusStock = isPapyrusStock,
                PapyrusStockId = isPapyrusStock ? importedStockId : "",
                Folder = folder,
                Status = "Unknown",
                Rating = rating,
                Notes = "",
                LibraryPath = libraryPath,
                ActivePath = activePath,
                DeactivatedPath = deactivatedPath,
                SurfaceHint = surfaceHint,
                SourceSignature = sourceSignature,
                IdentitySignature = string.IsNullOrWhiteSpace(identitySignature) ? BuildTrackIdentitySignature(actualPath) : identitySignature,
                Location = location,
                TrackLength = trackLength
            };
            // The order matters. Saved overrides replace detected fields, and the alias repair
            // then sees the overridden venue and version. Differences is rebuilt last with the
            // final surface, since the first pass above used a null surface.
            UpdateTrackRowAvailability(row);
            ApplyMetadataOverrides(row);
            row.Venue = RepairKnownManagerVenueAlias(row);
            row.Differences = DescribeTrackDifferences(folder, row.TrackVersion, row.TrackType, row.Season, row.Surface);
            return row;
        }

        // Metadata is persisted to an operator-inspectable JSON file. Legacy TSV files are imported once
        // and kept only as a migration fallback; ordinary saves operate entirely on JSON.
        private string TrackMetadataJsonPath { get { return PortableDataStore.PathFor("track_metadata.json"); } }
        /// <summary>
        /// A null folder gives an empty key, which the callers in this class treat as having no
        /// metadata.
        /// </summary>
        private static string TrackMetadataKey(string folder)
        {
            return NormalizeVenueTextStatic(folder ?? "");
        }
        /// <summary>
        /// Returns the folder key alone when the folder key is empty, the row is null, or the row
        /// has no identity signature. Otherwise it appends the hashed token, so two copies of one
        /// folder with different contents get separate records.
        /// </summary>
        private static string TrackMetadataKey(TrackLibraryRow row)
        {
            string folderKey = TrackMetadataKey(row == null ? "" : row.Folder);
            if (folderKey.Length == 0 || row == null || string.IsNullOrWhiteSpace(row.IdentitySignature)) return folderKey;
            return folderKey + "|identity=" + StableIdentityToken(row.IdentitySignature);
        }
        /// <summary>
        /// Takes the first 8 bytes of SHA-256 over the UTF-8 text. BitConverter writes them as
        /// "AB-CD-…", and removing the dashes and lowercasing leaves 16 hex characters. Blank input
        /// gives "". If hashing throws, the normalized text is used instead, so that token can be
        /// longer than 16 characters.
        /// </summary>
        private static string StableIdentityToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            try
            {
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value)), 0, 8).Replace("-", "").ToLowerInvariant();
            }
            catch { return NormalizeVenueTextStatic(value); }
        }
        /// <summary>
        /// Builds an order-independent key for two identity tokens in one folder. The tokens are
        /// trimmed, lowercased and sorted, so (b2, a1) and (a1, b2) both give folder + "|a1|b2". It
        /// returns "" when any part is empty or the two tokens are equal.
        /// </summary>
        private static string IntentionalVariantPairKey(string folderKey, string firstIdentityToken, string secondIdentityToken)
        {
            string folder = NormalizeVenueTextStatic(folderKey ?? "");
            string first = (firstIdentityToken ?? "").Trim().ToLowerInvariant();
            string second = (secondIdentityToken ?? "").Trim().ToLowerInvariant();
            if (folder.Length == 0 || first.Length == 0 || second.Length == 0 || string.Equals(first, second, StringComparison.OrdinalIgnoreCase)) return "";
            if (StringComparer.OrdinalIgnoreCase.Compare(first, second) > 0)
            {
                string previous = first;
                first = second;
                second = previous;
            }
            return folder + "|" + first + "|" + second;
        }

        /// <summary>
        /// An empty key never counts as a marked pair, so equal or missing tokens always answer
        /// false.
        /// </summary>
        private bool IsIntentionalVariantPair(string folderKey, string firstIdentityToken, string secondIdentityToken)
        {
            string key = IntentionalVariantPairKey(folderKey, firstIdentityToken, secondIdentityToken);
            return key.Length > 0 && trackManagerIntentionalVariantPairs.Contains(key);
        }

        /// <summary>
        /// Only two items whose folders normalize to the same non-empty key form a pair. Their
        /// tokens are the hashed identity signatures of their rows, and a null item or row gives
        /// "".
        /// </summary>
        private string IntentionalVariantPairKey(TrackFileInventoryItem first, TrackFileInventoryItem second)
        {
            if (first == null || second == null || first.Row == null || second.Row == null) return "";
            string firstFolder = TrackMetadataKey(first.Folder);
            string secondFolder = TrackMetadataKey(second.Folder);
            if (firstFolder.Length == 0 || !string.Equals(firstFolder, secondFolder, StringComparison.OrdinalIgnoreCase)) return "";
            return IntentionalVariantPairKey(firstFolder, StableIdentityToken(first.Row.IdentitySignature), StableIdentityToken(second.Row.IdentitySignature));
        }
        /// <summary>
        /// Copies every field under a new key; a non-null folder argument replaces the record's own
        /// folder. With no source record it returns a blank record that has only the key and
        /// folder, leaving every other field at its default.
        /// </summary>
        private static TrackMetadataRecord CloneTrackMetadataRecord(TrackMetadataRecord record, string key, string folder)
        {
            if (record == null) return new TrackMetadataRecord { Key = key, Folder = folder ?? "" };
            return new TrackMetadataRecord
            {
                Key = key,
                Folder = folder ?? record.Folder ?? "",
                Venue = record.Venue,
                TrackVersion = record.TrackVersion,
                Season = record.Season,
                Creator = record.Creator,
                TrackType = record.TrackType,
                IsFantasy = record.IsFantasy,
                Rating = record.Rating,
                Notes = record.Notes,
                CreatorSource = record.CreatorSource,
                CreatorConfidence = record.CreatorConfidence,
                CreatorManual = record.CreatorManual,
                FantasyManual = record.FantasyManual,
                TrackTypeManual = record.TrackTypeManual,
                Surface = record.Surface,
                SurfaceManual = record.SurfaceManual
            };
        }
        /// <summary>
        /// The identity key is tried first and then the bare folder key. A row whose identity has
        /// no record yet therefore still picks up folder-wide metadata, and a stored null record
        /// counts as missing.
        /// </summary>
        private bool TryGetTrackMetadataRecord(TrackLibraryRow row, out TrackMetadataRecord record)
        {
            record = null;
            if (row == null) return false;
            string key = TrackMetadataKey(row);
            if (key.Length > 0 && trackMetadataRecords.TryGetValue(key, out record) && record != null) return true;
            string folderKey = TrackMetadataKey(row.Folder);
            return folderKey.Length > 0 && trackMetadataRecords.TryGetValue(folderKey, out record) && record != null;
        }
        /// <summary>
        /// Clears every dictionary first, so a reload replaces the in-memory state rather than
        /// merging into it. It then reads the JSON, normalizes each record, and rewrites the file
        /// only when normalization or the one-time repair changed something.
        /// </summary>
        private void LoadTrackMetadataJson()
        {
            trackMetadataRecords.Clear();
            trackTypeOverrides.Clear();
            fantasyOverrides.Clear();
            trackRatings.Clear();
            trackSeasonOverrides.Clear();
            trackCreatorOverrides.Clear();
            trackVersionOverrides.Clear();
            trackNotesOverrides.Clear();
            bool loaded = false;
            string fantasyRepairMarker = PortableDataStore.PathFor("fantasy_detection_v2_repair.done");
            // The marker file makes the repair of manual positive fantasy flags run once. It is
            // written after a successful load, or at once when no metadata file exists yet.
            bool repairLegacyManualFantasyFlags = !File.Exists(fantasyRepairMarker);
            // These two flags decide whether the normalized records must be written back after the
            // load.
            bool repairedManualFantasyFlags = false;
            bool metadataChanged = false;
            try
            {
                if (File.Exists(TrackMetadataJsonPath))
                {
                    using (FileStream stream = File.OpenRead(TrackMetadataJsonPath))
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TrackMetadataDatabase));
                        TrackMetadataDatabase database = serializer.ReadObject(stream) as TrackMetadataDatabase;
                        if (database != null && database.Tracks != null)
                        {
                            foreach (TrackMetadataRecord record in database.Tracks)
                            {
                                if (record == null) continue;
                                // A record without a Key takes one derived from its Folder. Keys
                                // are trimmed, and a later record with the same key replaces an
                                // earlier one in the dictionaries.
                                string key = string.IsNullOrWhiteSpace(record.Key) ? TrackMetadataKey(record.Folder) : record.Key.Trim();
                                if (key.Length == 0) continue;
                                record.Key = key;
                                record.Season = NormalizeTrackYearValue(record.Season);
                                string enteredTrackType = (record.TrackType ?? "").Trim();
                                // Legacy track types are converted here. A manual "Dirt" type
                                // becomes a manual Dirt surface; for example TrackType "dirt" with
                                // TrackTypeManual true ends as Surface "Dirt", SurfaceManual true,
                                // type unknown and not manual. A non-manual "Dirt" and any
                                // "Intermediate" just reset to the unknown type, and each case
                                // marks the file for rewriting.
                                if (string.Equals(enteredTrackType, "Dirt", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (record.TrackTypeManual)
                                    {
                                        record.Surface = "Dirt";
                                        record.SurfaceManual = true;
                                    }
                                    record.TrackTypeManual = false;
                                    record.TrackType = UnknownManagerTrackType;
                                    metadataChanged = true;
                                }
                                else if (string.Equals(enteredTrackType, "Intermediate", StringComparison.OrdinalIgnoreCase))
                                {
                                    record.TrackTypeManual = false;
                                    record.TrackType = UnknownManagerTrackType;
                                    metadataChanged = true;
                                }
                                else
                                {
                                    record.TrackType = NormalizeManagerTrackType(record.TrackType);
                                }
                                record.Surface = NormalizeTrackSurface(record.Surface);
                                // Ratings are clamped to 0–5, so 7 becomes 5 and -1 becomes 0.
                                record.Rating = Math.Max(0, Math.Min(5, record.Rating));
                                record.CreatorSource = record.CreatorSource ?? "";
                                record.CreatorConfidence = record.CreatorConfidence ?? "";
                                trackMetadataRecords[key] = record;
                                // Season, creator, version, notes and rating entries are always
                                // filled, while type and fantasy overrides exist only for manual
                                // flags.
                                trackSeasonOverrides[key] = record.Season;
                                trackCreatorOverrides[key] = record.Creator ?? "";
                                trackVersionOverrides[key] = record.TrackVersion ?? "";
                                trackNotesOverrides[key] = record.Notes ?? "";
                                if (record.TrackTypeManual) trackTypeOverrides[key] = record.TrackType;
                                // The repair runs before the fantasy dictionary is filled, so a
                                // cleared positive flag leaves no override. IsFantasy stays true
                                // in the record but is no longer enforced, and manual negative
                                // flags (IsFantasy false) are kept.
                                if (repairLegacyManualFantasyFlags && record.FantasyManual && record.IsFantasy)
                                {
                                    record.FantasyManual = false;
                                    repairedManualFantasyFlags = true;
                                }
                                if (record.FantasyManual) fantasyOverrides[key] = record.IsFantasy;
                                trackRatings[key] = record.Rating;
                            }
                            // Set only when the file deserialized into a database with a non-null
                            // track list; a file without one falls through to the legacy
                            // migration.
                            loaded = true;
                        }
                    }
                }
            }
            // A file that exists but cannot be read (locked or malformed) is left as it is; the
            // legacy migration below would overwrite it.
            catch { return; }
            // On the first run after a good load, the file is rewritten only if the repair or
            // normalization changed a record, and then the marker is written.
            if (loaded && repairLegacyManualFantasyFlags)
            {
                try
                {
                    if (repairedManualFantasyFlags || metadataChanged) SaveTrackMetadataJson();
                    File.WriteAllText(fantasyRepairMarker, "Fantasy detection v2 positive-override repair completed.", Encoding.UTF8);
                }
                catch { }
            }
            else if (loaded && metadataChanged)
            {
                try { SaveTrackMetadataJson(); }
                catch { }
            }
            // Runs when the JSON file is absent or holds no track list.
            if (!loaded)
            {
                // Without a metadata file there is nothing to repair, so a Fantasy mark saved from
                // now on is never cleared by the repair on the next start.
                if (repairLegacyManualFantasyFlags && !File.Exists(TrackMetadataJsonPath))
                {
                    try { File.WriteAllText(fantasyRepairMarker, "Fantasy detection v2 positive-override repair completed.", Encoding.UTF8); }
                    catch { }
                }
                // Migration from the legacy TSV sidecars.
                LoadTrackTypeOverrides();
                LoadFantasyOverrides();
                LoadTrackRatings();
                LoadTrackYearMetadata();
                foreach (string key in trackTypeOverrides.Keys.Union(fantasyOverrides.Keys, StringComparer.OrdinalIgnoreCase)
                    .Union(trackRatings.Keys, StringComparer.OrdinalIgnoreCase).Union(trackSeasonOverrides.Keys, StringComparer.OrdinalIgnoreCase))
                {
                    string season;
                    // A key missing from a legacy dictionary defaults to season "Unknown" and the
                    // unknown type; TryGetValue leaves fantasy false and rating 0.
                    if (!trackSeasonOverrides.TryGetValue(key, out season)) season = "Unknown";
                    string type;
                    if (!trackTypeOverrides.TryGetValue(key, out type)) type = UnknownManagerTrackType;
                    bool fantasy;
                    fantasyOverrides.TryGetValue(key, out fantasy);
                    int rating;
                    trackRatings.TryGetValue(key, out rating);
                    string normalizedTrackType = NormalizeManagerTrackType(type);
                    bool legacyDirtManual = string.Equals(type, "Dirt", StringComparison.OrdinalIgnoreCase);
                    bool legacyUnknownManual = string.Equals(type, UnknownManagerTrackType, StringComparison.OrdinalIgnoreCase);
                    // A legacy "Dirt" never becomes a manual type and turns into a manual Dirt
                    // surface instead. Any type that normalizes to something other than unknown is
                    // kept as manual, and so is a stored literal unknown value.
                    bool typeManual = !legacyDirtManual && (!string.Equals(normalizedTrackType, UnknownManagerTrackType, StringComparison.OrdinalIgnoreCase) || legacyUnknownManual);
                    trackMetadataRecords[key] = new TrackMetadataRecord
                    {
                        Key = key,
                        Folder = key,
                        Season = season,
                        TrackType = normalizedTrackType,
                        TrackTypeManual = typeManual,
                        IsFantasy = fantasy,
                        Surface = legacyDirtManual ? "Dirt" : "Unknown",
                        SurfaceManual = legacyDirtManual,
                        Rating = Math.Max(0, Math.Min(5, rating)),
                        Creator = "",
                        TrackVersion = "",
                        Notes = "",
                        CreatorSource = "Legacy metadata",
                        CreatorConfidence = "Unknown",
                        CreatorManual = false
                    };
                }
                // The type overrides are rebuilt from the records so they hold only normalized
                // manual types. The save below writes the migrated JSON, so later starts read it
                // instead of migrating again, provided the write succeeds.
                trackTypeOverrides.Clear();
                foreach (TrackMetadataRecord record in trackMetadataRecords.Values)
                    if (record != null && record.TrackTypeManual) trackTypeOverrides[record.Key] = NormalizeManagerTrackType(record.TrackType);
                SaveTrackMetadataJson();
            }
        }
        /// <summary>
        /// Records are sorted case-insensitively by Folder, or by Key when Folder is null, then
        /// serialized in memory and pretty-printed. The text is written to a .tmp file without a
        /// byte-order mark. The old file is backed up and swapped out with File.Replace; on the
        /// first save the temp file is simply moved into place. Because writing goes to the temp
        /// file first, a failure leaves the existing file whole, and any exception returns false.
        /// </summary>
        private bool SaveTrackMetadataJson()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TrackMetadataJsonPath));
                TrackMetadataDatabase database = new TrackMetadataDatabase();
                database.Tracks = trackMetadataRecords.Values.OrderBy(record => record.Folder ?? record.Key, StringComparer.OrdinalIgnoreCase).ToList();
                string finalPath = TrackMetadataJsonPath;
                string temporaryPath = TrackMetadataJsonPath + ".tmp";
                string json;
                using (MemoryStream stream = new MemoryStream())
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TrackMetadataDatabase));
                    serializer.WriteObject(stream, database);
                    json = Encoding.UTF8.GetString(stream.ToArray());
                }
                File.WriteAllText(temporaryPath, FormatJson(json), new System.Text.UTF8Encoding(false));
                if (File.Exists(finalPath))
                {
                    PortableDataStore.BackupFile(finalPath, "track_metadata", 10);
                    File.Replace(temporaryPath, finalPath, null);
                }
                else File.Move(temporaryPath, finalPath);
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Works in a single pass and tracks whether it is inside a string literal. Characters
        /// inside strings are copied as they are, and a backslash makes the next character count as
        /// escaped, so \" does not close the string.
        /// </summary>
        private static string FormatJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return json ?? "";
            StringBuilder result = new StringBuilder(json.Length + 256);
            int indent = 0;
            bool quoted = false;
            bool escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (quoted)
                {
                    result.Append(c);
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') quoted = false;
                    continue;
                }

                // Outside strings, braces and brackets open or close a level of two spaces, and
                // the level never drops below zero. Each comma starts a new indented line, a colon
                // becomes ": ", and whitespace is dropped. For example {"a":[1,2]} becomes six
                // lines: {, then "a": [ at two spaces, then 1, and 2 at four spaces, then ] at two
                // spaces and } at none. An empty {} gives a blank indented line between its
                // braces.
                if (c == '"')
                {
                    quoted = true;
                    result.Append(c);
                }
                else if (c == '{' || c == '[')
                {
                    result.Append(c).AppendLine();
                    indent++;
                    result.Append(new string(' ', indent * 2));
                }
                else if (c == '}' || c == ']')
                {
                    result.AppendLine();
                    indent = Math.Max(0, indent - 1);
                    result.Append(new string(' ', indent * 2)).Append(c);
                }
                else if (c == ',')
                {
                    result.Append(c).AppendLine().Append(new string(' ', indent * 2));
                }
                else if (c == ':')
                {
                    result.Append(": ");
                }
                else if (!char.IsWhiteSpace(c))
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Returns the record under the row's key, or creates one seeded from the folder-level
        /// record, so a new identity variant starts with the folder's saved values. An empty key
        /// returns null, and every caller checks for it.
        /// </summary>
        private TrackMetadataRecord GetOrCreateTrackMetadata(TrackLibraryRow row)
        {
            string key = TrackMetadataKey(row);
            if (key.Length == 0) return null;
            TrackMetadataRecord record;
            if (!trackMetadataRecords.TryGetValue(key, out record))
            {
                TrackMetadataRecord inherited;
                string folderKey = TrackMetadataKey(row == null ? "" : row.Folder);
                trackMetadataRecords.TryGetValue(folderKey, out inherited);
                record = CloneTrackMetadataRecord(inherited, key, row == null ? "" : row.Folder);
                trackMetadataRecords[key] = record;
            }
            return record;
        }
        /// <summary>
        /// Copies the row's visible fields into its record. Creator fields are copied only while
        /// the record is not manually set, so detection cannot overwrite a manual creator. The
        /// manual flags themselves are not changed here; they only decide which override
        /// dictionaries keep an entry.
        /// </summary>
        private void UpdateTrackMetadataRecord(TrackLibraryRow row)
        {
            if (row == null) return;
            TrackMetadataRecord record = GetOrCreateTrackMetadata(row);
            if (record == null) return;
            record.Folder = row.Folder ?? "";
            record.Venue = row.Venue ?? "";
            record.TrackVersion = row.TrackVersion ?? "";
            record.Season = NormalizeTrackYearValue(row.Season);
            if (!record.CreatorManual)
            {
                record.Creator = (row.Creator ?? "").Trim();
                record.CreatorSource = row.CreatorSource ?? "";
                record.CreatorConfidence = row.CreatorConfidence ?? "";
            }
            record.TrackType = NormalizeManagerTrackType(row.TrackType);
            record.Surface = NormalizeTrackSurface(row.Surface);
            record.IsFantasy = row.IsFantasy;
            record.Rating = Math.Max(0, Math.Min(5, row.Rating));
            record.Notes = row.Notes ?? "";
            string key = record.Key;
            trackSeasonOverrides[key] = record.Season;
            trackCreatorOverrides[key] = record.Creator;
            trackVersionOverrides[key] = record.TrackVersion;
            trackNotesOverrides[key] = record.Notes;
            // Type and fantasy overrides are removed when their manual flag is off, so a cleared
            // flag stops forcing its value.
            if (record.TrackTypeManual) trackTypeOverrides[key] = record.TrackType; else trackTypeOverrides.Remove(key);
            if (record.FantasyManual) fantasyOverrides[key] = record.IsFantasy; else fantasyOverrides.Remove(key);
            trackRatings[key] = record.Rating;
        }
        /// <summary>
        /// A found record always sets the row's season, rating and notes, and a blank season
        /// becomes "Unknown" even if a year was detected. Version and venue change only when
        /// non-blank, and creator only when manual and non-blank. Type, surface and fantasy change
        /// only under their manual flags.
        /// </summary>
        private void ApplyMetadataOverrides(TrackLibraryRow row)
        {
            if (row == null) return;
            TrackMetadataRecord record;
            if (!TryGetTrackMetadataRecord(row, out record)) return;
            if (!string.IsNullOrWhiteSpace(record.TrackVersion)) row.TrackVersion = record.TrackVersion;
            if (!string.IsNullOrWhiteSpace(record.Venue)) row.Venue = record.Venue;
            row.Season = NormalizeTrackYearValue(record.Season);
            if (record.CreatorManual && !string.IsNullOrWhiteSpace(record.Creator))
            {
                row.Creator = record.Creator.Trim();
                row.CreatorSource = string.IsNullOrWhiteSpace(record.CreatorSource) ? "Manual JSON" : record.CreatorSource;
                row.CreatorConfidence = "Manual";
                row.CreatorManual = true;
            }
            if (record.TrackTypeManual) row.TrackType = NormalizeManagerTrackType(record.TrackType);
            if (record.SurfaceManual)
            {
                row.Surface = NormalizeTrackSurface(record.Surface);
                row.SurfaceHint = row.Surface;
                row.SurfaceSource = "Manual override";
                row.SurfaceManual = true;
            }
            if (record.FantasyManual) row.IsFantasy = record.IsFantasy;
            row.Rating = Math.Max(0, Math.Min(5, record.Rating));
            row.Notes = record.Notes ?? "";
        }

        /// <summary>
        /// Maps each non-empty normalized path of each row to that row. When two rows share a path,
        /// the row later in trackManagerAllRows wins.
        /// </summary>
        private void RebuildTrackManagerPathIndex()
        {
            trackManagerRowsByPath.Clear();
            foreach (TrackLibraryRow row in trackManagerAllRows)
            {
                if (row == null) continue;
                string libraryPath = NormalizeTrackPath(row.LibraryPath);
                string activePath = NormalizeTrackPath(row.ActivePath);
                string deactivatedPath = NormalizeTrackPath(row.DeactivatedPath);
                if (libraryPath.Length > 0) trackManagerRowsByPath[libraryPath] = row;
                if (activePath.Length > 0) trackManagerRowsByPath[activePath] = row;
                if (deactivatedPath.Length > 0) trackManagerRowsByPath[deactivatedPath] = row;
            }
        }
        /// <summary>
        /// A row counts as fresh only when it is indexed under the folder and its stored
        /// SourceSignature equals the given one, compared ordinally. On a signature mismatch it
        /// returns false but still hands back the indexed row.
        /// </summary>
        private bool TryGetFreshTrackManagerRow(string folder, string signature, out TrackLibraryRow row)
        {
            row = null;
            string normalizedFolder = NormalizeTrackPath(folder);
            if (normalizedFolder.Length == 0 || string.IsNullOrWhiteSpace(signature)) return false;
            if (!trackManagerRowsByPath.TryGetValue(normalizedFolder, out row) || row == null) return false;
            return string.Equals(row.SourceSignature, signature, StringComparison.Ordinal);
        }
        /// <summary>
        /// The same path lookup as above, without the signature check.
        /// </summary>
        private bool TryGetTrackManagerRowByPath(string folder, out TrackLibraryRow row)
        {
            row = null;
            string normalizedFolder = NormalizeTrackPath(folder);
            return normalizedFolder.Length > 0 && trackManagerRowsByPath.TryGetValue(normalizedFolder, out row) && row != null;
        }
        /// <summary>
        /// Drops the cache entries under all three of the row's paths, so whichever copy is read
        /// next is rebuilt.
        /// </summary>
        private void InvalidateInstalledTrackCache(TrackLibraryRow row)
        {
            if (row == null) return;
            foreach (string path in new[] { row.LibraryPath, row.ActivePath, row.DeactivatedPath })
            {
                string normalized = NormalizeTrackPath(path);
                if (normalized.Length > 0) installedTrackEntryCache.Remove(normalized);
            }
        }
        /// <summary>
        /// Rows are grouped by the full metadata key, identity token included, so copies of a
        /// folder with different identity signatures are not grouped. It returns a new list, which
        /// is empty for a null row or an empty key.
        /// </summary>
        private List<TrackLibraryRow> TrackRowsSharingMetadataKey(TrackLibraryRow sourceRow)
        {
            if (sourceRow == null) return new List<TrackLibraryRow>();
            string key = TrackMetadataKey(sourceRow);
            if (key.Length == 0) return new List<TrackLibraryRow>();
            return trackManagerAllRows.Where(row => row != null && string.Equals(TrackMetadataKey(row), key, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        /// <summary>
        /// Each row's Differences is rebuilt from that row's own current fields.
        /// </summary>
        private void RecalculateSharedTrackDifferences(IEnumerable<TrackLibraryRow> rows)
        {
            if (rows == null) return;
            foreach (TrackLibraryRow row in rows)
                if (row != null) row.Differences = DescribeTrackDifferences(row.Folder, row.TrackVersion, row.TrackType, row.Season, row.Surface);
        }
        /// <summary>
        /// Only the notes change in the record, the notes dictionary and every row sharing the key.
        /// The status text reports the JSON result only; the cache save result is not shown.
        /// </summary>
        private void ApplyTrackNotesOnly(TrackLibraryRow sourceRow)
        {
            if (sourceRow == null) return;
            sourceRow.Notes = sourceRow.Notes ?? "";
            string key = TrackMetadataKey(sourceRow);
            if (key.Length == 0) return;
            TrackMetadataRecord record = GetOrCreateTrackMetadata(sourceRow);
            if (record == null) return;
            record.Notes = sourceRow.Notes;
            trackNotesOverrides[key] = sourceRow.Notes;
            foreach (TrackLibraryRow row in TrackRowsSharingMetadataKey(sourceRow))
                row.Notes = sourceRow.Notes;
            bool saved = SaveTrackMetadataJson();
            SaveTrackManagerCache();
            MetadataChangedInPlace(sourceRow);
            statusLabel.Text = sourceRow.Folder + (saved ? " note saved to track_metadata.json." : " note could not be saved to track_metadata.json.");
        }
        /// <summary>
        /// The creator is stamped as manual on the record before UpdateTrackMetadataRecord runs,
        /// because that method skips creator fields once CreatorManual is set. A record already
        /// marked manual keeps its creator even when the edited row is not manual.
        /// </summary>
        private void ApplyTrackMetadata(TrackLibraryRow sourceRow)
        {
            if (sourceRow == null) return;
            // Save and clear must touch every track with the same folder identity, not merely
            // every row currently visible with that banner text after filters/search are applied.
            sourceRow.Season = NormalizeTrackYearValue(sourceRow.Season);
            sourceRow.Creator = CleanCreatorName(sourceRow.Creator);
            sourceRow.TrackVersion = (sourceRow.TrackVersion ?? "").Trim();
            sourceRow.Notes = sourceRow.Notes ?? "";
            TrackMetadataRecord sourceRecord = GetOrCreateTrackMetadata(sourceRow);
            if (sourceRecord != null && sourceRow.CreatorManual)
            {
                sourceRecord.CreatorManual = true;
                sourceRecord.Creator = sourceRow.Creator;
                sourceRecord.CreatorSource = "Manual edit in Track Manager";
                sourceRecord.CreatorConfidence = "Manual";
            }
            UpdateTrackMetadataRecord(sourceRow);
            List<TrackLibraryRow> rows = TrackRowsSharingMetadataKey(sourceRow);
            // Sharing rows receive season, creator fields, version and notes. Type, surface,
            // fantasy and rating are not copied to them here.
            foreach (TrackLibraryRow row in rows)
            {
                row.Season = sourceRow.Season;
                row.Creator = sourceRow.Creator;
                row.CreatorSource = sourceRow.CreatorSource;
                row.CreatorConfidence = sourceRow.CreatorConfidence;
                row.CreatorManual = sourceRow.CreatorManual;
                row.TrackVersion = sourceRow.TrackVersion;
                row.Notes = sourceRow.Notes;
            }
            RecalculateSharedTrackDifferences(rows);
            bool saved = SaveTrackMetadataJson();
            SaveTrackManagerCache();
            MetadataChangedInPlace(sourceRow);
            statusLabel.Text = sourceRow.Folder + (saved ? " metadata saved to track_metadata.json." : " metadata could not be saved to track_metadata.json.");
        }

        /// <summary>
        /// This legacy season file is read by LoadTrackYearMetadata during migration from the TSV
        /// sidecars.
        /// </summary>
        private string TrackYearMetadataPath { get { return PortableDataStore.PathFor("track_year_metadata.tsv"); } }
        private static string TrackYearMetadataKey(string folder)
        {
            return NormalizeVenueTextStatic(folder ?? "");
        }
        /// <summary>
        /// The row form uses the identity-qualified key, while CreateTrackLibraryRow reads
        /// trackSeasonOverrides with the folder-only key.
        /// </summary>
        private static string TrackYearMetadataKey(TrackLibraryRow row)
        {
            return TrackMetadataKey(row);
        }
        /// <summary>
        /// Blank input or "Unknown" gives "Unknown". Otherwise it keeps the first standalone year
        /// from 1900 to 2099 and keeps a leading "~" as an uncertainty mark. For example "~ 1998
        /// season" gives "~1998" and "1998-2001" gives "1998". "2150" and "c1998" give "Unknown",
        /// the second because "c" and "1" are both word characters, so there is no word boundary
        /// before the digits.
        /// </summary>
        private static string NormalizeTrackYearValue(string value)
        {
            string text = (value ?? "").Trim();
            if (text.Length == 0 || string.Equals(text, "Unknown", StringComparison.OrdinalIgnoreCase)) return "Unknown";
            bool uncertain = text.StartsWith("~", StringComparison.Ordinal);
            Match match = Regex.Match(text, "\\b((?:19|20)\\d{2})\\b");
            if (!match.Success) return "Unknown";
            return uncertain ? ("~" + match.Groups[1].Value) : match.Groups[1].Value;
        }
        /// <summary>
        /// The dictionary is cleared before the read, so a missing or failing file leaves it empty
        /// or partly filled. Blank lines, '#' lines (the header included) and lines without a tab
        /// are skipped, extra columns are ignored, and the last line for a key wins.
        /// </summary>
        private void LoadTrackYearMetadata()
        {
            trackSeasonOverrides.Clear();
            try
            {
                if (!File.Exists(TrackYearMetadataPath)) return;
                foreach (string raw in File.ReadAllLines(TrackYearMetadataPath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("#")) continue;
                    string[] parts = raw.Split('\t');
                    if (parts.Length < 2) continue;
                    string key = parts[0].Trim();
                    if (key.Length == 0) continue;
                    trackSeasonOverrides[key] = NormalizeTrackYearValue(parts[1]);
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes the header and then one key-tab-season line per key, ordered with the default
        /// string comparer. Any IO error is swallowed.
        /// </summary>
        private void SaveTrackYearMetadata()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TrackYearMetadataPath));
                List<string> lines = new List<string> { "#NRSG_TRACK_YEAR_METADATA_V2\tSeason" };
                foreach (string key in trackSeasonOverrides.Keys.OrderBy(name => name))
                {
                    string value;
                    if (!trackSeasonOverrides.TryGetValue(key, out value)) value = "Unknown";
                    lines.Add(key + "\t" + value);
                }
                File.WriteAllLines(TrackYearMetadataPath, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }
        /// <summary>
        /// Stores the normalized season under the row's identity-qualified key and copies it to
        /// every row with that key. UpdateTrackMetadataRecord then copies the rest of the edited
        /// row into the record as well, before the JSON and cache are written. The status text does
        /// not depend on whether the save succeeded.
        /// </summary>
        private void ApplyTrackYearMetadata(TrackLibraryRow sourceRow)
        {
            if (sourceRow == null) return;
            string sourceKey = TrackYearMetadataKey(sourceRow);
            if (sourceKey.Length == 0) return;
            sourceRow.Season = NormalizeTrackYearValue(sourceRow.Season);
            trackSeasonOverrides[sourceKey] = sourceRow.Season;
            foreach (TrackLibraryRow row in trackManagerAllRows.Where(item => string.Equals(TrackYearMetadataKey(item), sourceKey, StringComparison.OrdinalIgnoreCase)))
                row.Season = sourceRow.Season;
            UpdateTrackMetadataRecord(sourceRow);
            SaveTrackMetadataJson();
            SaveTrackManagerCache();
            MetadataChangedInPlace(sourceRow);
            statusLabel.Text = sourceRow.Folder + " metadata updated: Season " + sourceRow.Season + ".";
        }
    }
}
