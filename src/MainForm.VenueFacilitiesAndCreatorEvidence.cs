/*
 * Groups track-library rows into physical facilities and picks a track's creator from the files in
 * its folder. On the facility side, fixed name rules map well-known venue families to one
 * canonical venue. Signatures gather each venue's normalized locations, lengths and distinctive
 * name tokens, and a merge test compares two signatures. A union-find over venue names
 * (FindVenueFacilityRoot, UnionVenueFacilityRoots) sits alongside, with
 * ChoosePreferredFacilityVenueLabel picking a display name from a group's members. Creator
 * detection reads track.ini, readme-like and small text files, the Archive collection name and the
 * folder name into scored evidence rows, then totals them per creator and returns either a winner
 * with a confidence or a needs-review result.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
    /// <summary>
    /// Maps a library row to a canonical venue when its combined text hits one of a fixed set of
    /// facility name families, returning the venue and a readable reason. It returns false with
    /// both outputs empty when the row is null or nothing matches.
    /// </summary>
    private bool TryResolveKnownPhysicalFacility(TrackLibraryRow row, out string venue, out string reason)
        {
            venue = ""; reason = "";
            if (row == null) return false;
            // The four fields are joined with spaces, so a phrase can match inside any one field
            // or across the space where two fields meet. The phrases below are lowercase with
            // apostrophes written as spaces ("lowe s", "o reilly"), so they only match text in
            // that normalized form.
            string joined = NormalizeVenueText(String.Join(" ", new string[]{ row.VenueName, row.TrackVersion, row.Folder, row.Venue }));
            string location = NormalizeFacilityLocation(row.Location);
            // Length is only consulted by the Nashville rule, where a zero length fails its
            // positive-length test.
            double length = row.TrackLength;

            // Rules run top to bottom and the first hit returns, so when the joined text names
            // more than one family, the earlier rule decides.
            if (joined.Contains("charlotte county"))
            {
                venue = "Charlotte County Speedway";
                reason = "Distinct facility safeguard: Charlotte County Speedway is not Charlotte Motor Speedway";
                return true;
            }
            if (joined.Contains("road atlanta"))
            {
                venue = "Road Atlanta";
                reason = "Distinct facility safeguard: Road Atlanta is separate from Atlanta Motor Speedway";
                return true;
            }
            if (ContainsAny(joined, new string[]{ "lowes dirt track", "lowe s dirt track", "lowes motor speedway", "lowe s motor speedway", "charlotte motor speedway", "charlotte roval" }))
            {
                venue = "Charlotte";
                // The reason text depends on whether "dirt track" appears anywhere in the joined
                // text, but the venue is "Charlotte" either way.
                reason = joined.Contains("dirt track") ? "Known Charlotte Motor Speedway facility family: Lowe's Dirt Track" : "Known Charlotte/Lowe's Motor Speedway facility family";
                return true;
            }
            // The regex form requires "mosport" to stand as a whole space-separated word: at the
            // start, at the end or between spaces. A longer word containing it does not count. The
            // irp, bathurst and mid ohio rules below use the same pattern.
            if (joined.Contains("canadian tire motorsport") || Regex.IsMatch(joined, @"(?:^| )mosport(?: |$)"))
            {
                venue = "Mosport";
                reason = "Known facility rename: Mosport / Canadian Tire Motorsport Park";
                return true;
            }
            // A name alone is not enough here: the normalized location must be exactly "clermont
            // in", which NormalizeFacilityLocation produces from a location that normalizes to
            // "clermont indiana".
            if (location == "clermont in" && (joined.Contains("indianapolis raceway park") || joined.Contains("o reilly raceway") || joined.Contains("lucas oil raceway") || Regex.IsMatch(joined, @"(?:^| )irp(?: |$)")))
            {
                venue = "Indianapolis Raceway Park";
                reason = "Known facility rename in Clermont: IRP / O'Reilly Raceway Park / Lucas Oil Raceway";
                return true;
            }
            // All three gates must hold: location exactly "nashville tn", a length strictly
            // between 0 and 0.80, and one of the listed names. A length of 0.596 passes, while
            // 1.33 with the same name returns nothing from this rule.
            if (location == "nashville tn" && length > 0 && length < 0.80 && ContainsAny(joined, new string[]{ "music city motorplex", "nashville fairgrounds", "nashville speedway" }))
            {
                venue = "Nashville Fairgrounds";
                reason = "Known Nashville Fairgrounds facility-name family";
                return true;
            }
            if (joined.Contains("bowman gray"))
            {
                venue = "Bowman Gray Stadium";
                reason = "Folder/title evidence identifies Bowman Gray Stadium even when a release title uses Madhouse branding";
                return true;
            }
            if (ContainsAny(joined, new string[]{ "circuit des 24 heures du mans", "le mans", "lemans" }))
            {
                venue = "Le Mans";
                reason = "Known Le Mans / Circuit des 24 Heures facility family";
                return true;
            }
            if (joined.Contains("mount panorama") || Regex.IsMatch(joined, @"(?:^| )bathurst(?: |$)"))
            {
                venue = "Bathurst";
                reason = "Known Bathurst / Mount Panorama facility family";
                return true;
            }
            if (joined.Contains("nurburgring"))
            {
                venue = "Nurburgring";
                reason = "Known Nurburgring facility family";
                return true;
            }
            if (joined.Contains("circuit gilles villeneuve"))
            {
                venue = "Circuit Gilles Villeneuve";
                reason = "Known Circuit Gilles Villeneuve layout family";
                return true;
            }
            if (Regex.IsMatch(joined, @"(?:^| )mid ohio(?: |$)") || joined.Contains("midohio"))
            {
                venue = "Mid-Ohio";
                reason = "Known Mid-Ohio facility-name family";
                return true;
            }
            if (ContainsAny(joined, new string[]{ "waterford speedbowl", "new london waterford" }))
            {
                venue = "Waterford Speedbowl";
                reason = "Known Waterford / New London-Waterford facility family";
                return true;
            }
            if (joined.Contains("speedway 660"))
            {
                venue = "Speedway 660";
                reason = "Normalized Speedway 660 release-name variants";
                return true;
            }
            // No rule matched, so venue and reason stay empty.
            return false;
        }

        /// <summary>
        /// Collects what CanAutoMergeFacilityGroups compares for one venue name: its rows' distinct
        /// normalized locations, their usable lengths and one token set per distinct piece of name
        /// text. A null rows list becomes an empty list, which leaves the venue name's own tokens
        /// as the only evidence.
        /// </summary>
        private VenueFacilitySignature BuildVenueFacilitySignature(string venue, List<TrackLibraryRow> rows)
        {
            VenueFacilitySignature signature = new VenueFacilitySignature
            {
                Venue = venue,
                Rows = rows ?? new List<TrackLibraryRow>(),
                Locations = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                Lengths = new List<double>(),
                EvidenceTokenSets = new List<HashSet<string>>()
            };

            // Adds one text's core tokens as a new evidence set unless the text yields no tokens
            // or an equal set is already stored. Sets are equal when their sorted, space-joined
            // tokens match case-insensitively, so "Alpha Bowl" and "bowl alpha" produce a single
            // set.
            Action<string> addEvidence = delegate(string text)
            {
                HashSet<string> tokens = VenueCoreTokens(text);
                if (tokens.Count == 0) return;
                string key = String.Join(" ", tokens.OrderBy(delegate(string token) { return token; }, StringComparer.OrdinalIgnoreCase));
                if (signature.EvidenceTokenSets.Any(delegate(HashSet<string> existing)
                    {
                        return String.Equals(String.Join(" ", existing.OrderBy(delegate(string token){ return token; }, StringComparer.OrdinalIgnoreCase)), key, StringComparison.OrdinalIgnoreCase);
                    }))
                {
                    return;
                }
                signature.EvidenceTokenSets.Add(tokens);
            };

            // The venue string is evidence in its own right, even when no row carries it verbatim.
            addEvidence.Invoke(venue);
            foreach (TrackLibraryRow row in signature.Rows)
            {
                // Row.Venue is not used as token evidence, and Location only feeds the Locations
                // set. Empty normalized locations are skipped, so they cannot make two groups look
                // co-located.
                string location = NormalizeFacilityLocation(row.Location);
                if (location.Length > 0) signature.Locations.Add(location);
                // Only lengths strictly between 0 and 100 are kept, so unset or zero lengths play
                // no part in the length test.
                if (row.TrackLength > 0 && row.TrackLength < 100) signature.Lengths.Add(row.TrackLength);
                addEvidence.Invoke(row.VenueName);
                addEvidence.Invoke(row.TrackVersion);
                addEvidence.Invoke(row.Folder);
            }
            return signature;
        }

        /// <summary>
        /// Decides whether two venue signatures describe one facility. Three tests must all pass,
        /// in this order: the location sets overlap, FacilityLengthsCompatible finds a close length
        /// pair, and some pair of evidence sets shares enough tokens. reason is filled only on
        /// success.
        /// </summary>
        private bool CanAutoMergeFacilityGroups(VenueFacilitySignature left, VenueFacilitySignature right, out string reason)
        {
            reason = "";
            if (left == null || right == null) return false;

            // Auto-merge is intentionally evidence-driven, not alias-group driven.
            // Same physical address + compatible length + one shared meaningful
            // version/facility token is strong enough for separate release-pack
            // venue strings to become one Match Racing Series venue. This handles
            // cases where one release names the facility first and another adds
            // the layout later, e.g. Devils Bowl vs Devil's Bowl Motor Speedway.
            if (left.Locations.Count == 0 || right.Locations.Count == 0 || !left.Locations.Overlaps(right.Locations)) return false;
            // A side with no usable lengths makes this false, so groups without any recorded
            // length never auto-merge.
            if (!FacilityLengthsCompatible(left.Lengths, right.Lengths)) return false;

            // Tracks the best-scoring pair of evidence sets; the tokens they share become the
            // reason text.
            double best = 0;
            int bestShared = 0;
            string bestToken = "";
            foreach (HashSet<string> leftEvidence in left.EvidenceTokenSets)
            {
                foreach (HashSet<string> rightEvidence in right.EvidenceTokenSets)
                {
                    if (leftEvidence.Count == 0 || rightEvidence.Count == 0) continue;
                    string[] shared = leftEvidence.Intersect(rightEvidence, StringComparer.OrdinalIgnoreCase).ToArray();
                    if (shared.Length == 0) continue;
                    // Overlap is the number of shared tokens divided by the size of the smaller
                    // set, so a short name fully contained in a longer one scores 1. Example:
                    // {alpha, bowl} against {alpha, bowl, west} gives 2 / 2 = 1.0, while {alpha,
                    // west} against {alpha, east} gives 1 / 2 = 0.5.
                    double overlap = (double)shared.Length / Math.Max(1, Math.Min(leftEvidence.Count, rightEvidence.Count));
                    // When overlaps are equal within 0.0001, the pair sharing more tokens wins, so
                    // 2-of-2 beats 1-of-1 for the reason text.
                    if (overlap > best || (Math.Abs(overlap - best) < 0.0001 && shared.Length > bestShared))
                    {
                        best = overlap;
                        bestShared = shared.Length;
                        bestToken = String.Join(" ", shared.OrderBy(delegate(string token){ return token; }, StringComparer.OrdinalIgnoreCase));
                    }
                }
            }

            // The bar is 0.75: 3 shared tokens out of a smaller set of 4 passes exactly, while 2
            // of 3 (about 0.67) fails.
            if (best < 0.75 || bestShared == 0) return false;
            reason = "location + length + name evidence: " + bestToken;
            return true;
        }

        /// <summary>
        /// True when any length on one side is close to any length on the other. Either side being
        /// empty or null yields false.
        /// </summary>
        private static bool FacilityLengthsCompatible(IEnumerable<double> left, IEnumerable<double> right)
        {
            foreach (double a in left ?? Enumerable.Empty<double>())
            {
                foreach (double b in right ?? Enumerable.Empty<double>())
                {
                    // Tolerance is the larger of 0.03 and 1.5% of the bigger length. Example:
                    // 0.500 and 0.526 differ by 0.026, which is under 0.03, so they match. 2.50
                    // and 2.54 differ by 0.04, which is over max(0.03, 0.0375), so they do not.
                    double tolerance = Math.Max(0.03, Math.Max(a, b) * 0.015);
                    if (Math.Abs(a - b) <= tolerance) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Normalizes a location and shortens eighteen spelled-out state names to two-letter codes,
        /// so spelled and abbreviated forms of those states can compare equal. Other names pass
        /// through unchanged.
        /// </summary>
        private string NormalizeFacilityLocation(string value)
        {
            string t = NormalizeVenueText(value);
            if (t.Length == 0) return "";
            // These patterns are lowercase and case-sensitive, so they depend on
            // NormalizeVenueText having lowercased the text. The \b anchors restrict each match to
            // whole words.
            t = Regex.Replace(t, @"\bnorth carolina\b", "nc");
            t = Regex.Replace(t, @"\bsouth carolina\b", "sc");
            t = Regex.Replace(t, @"\bnew york\b", "ny");
            t = Regex.Replace(t, @"\bnew hampshire\b", "nh");
            t = Regex.Replace(t, @"\bnew jersey\b", "nj");
            // This must run before the plain virginia rule. In the other order, "west virginia"
            // would become "west va" and never reach "wv".
            t = Regex.Replace(t, @"\bwest virginia\b", "wv");
            t = Regex.Replace(t, @"\bvirginia\b", "va");
            t = Regex.Replace(t, @"\bkentucky\b", "ky");
            t = Regex.Replace(t, @"\bwisconsin\b", "wi");
            t = Regex.Replace(t, @"\bohio\b", "oh");
            t = Regex.Replace(t, @"\bflorida\b", "fl");
            t = Regex.Replace(t, @"\bgeorgia\b", "ga");
            t = Regex.Replace(t, @"\btennessee\b", "tn");
            t = Regex.Replace(t, @"\bcalifornia\b", "ca");
            t = Regex.Replace(t, @"\bindiana\b", "in");
            t = Regex.Replace(t, @"\billinois\b", "il");
            t = Regex.Replace(t, @"\bmichigan\b", "mi");
            t = Regex.Replace(t, @"\bpennsylvania\b", "pa");
            // Collapses the whitespace left by the replacements and trims the ends.
            t = Regex.Replace(t, @"\s+", " ").Trim();
            return t;
        }

        /// <summary>
        /// Splits a name into distinctive words for evidence matching. It drops single characters,
        /// generic facility words, years from 1900 to 2099 and numbers shorter than three digits;
        /// numbers such as 660 are kept.
        /// </summary>
        private HashSet<string> VenueCoreTokens(string value)
        {
            // Inserts a space at each letter-digit boundary before normalizing, so "Speedway660"
            // becomes "Speedway 660" and "v2" becomes "v 2".
            string prepared = Regex.Replace(value ?? "", @"(?<=[A-Za-z])(?=\d)|(?<=\d)(?=[A-Za-z])", " ");
            string normalized = NormalizeVenueText(prepared);
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string word in normalized.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Example for "Alpha Speedway 2004 v2": "speedway" is noise, "2004" is a year, and
                // "v" and "2" are single characters, leaving only "alpha".
                if (word.Length <= 1 || IsVenueEvidenceNoiseToken(word)) continue;
                int year;
                bool numeric = int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out year);
                if (numeric && year >= 1900 && year <= 2099) continue;
                // Numbers outside the year range survive only with three or more characters, so
                // "42" is dropped while "660" and "3000" stay.
                if (numeric && word.Length < 3) continue;
                result.Add(word);
            }
            return result;
        }

        /// <summary>
        /// Lists generic words found in many facility names that say nothing about which facility
        /// is meant. Matching ignores case through ToLowerInvariant, and a null token becomes the
        /// empty string, which is not listed.
        /// </summary>
        private static bool IsVenueEvidenceNoiseToken(string token)
        {
            switch ((token ?? "").ToLowerInvariant())
            {
                case "motor": case "track": case "spdwy": case "super": case "night": case "field": case "final":
                case "hours": case "motorsport": case "motorsports": case "fairgrounds": case "international":
                case "superspeedway": case "speedway": case "revamped": case "raceway": case "circuit": case "stadium":
                case "complex": case "updated": case "version": case "race": case "road": case "park": case "fair":
                case "oval": case "dirt": case "nite": case "bbmc": case "beta": case "hour": case "course": case "center":
                case "centre": case "county": case "update": case "speedbowl": case "sportscar": case "day": case "the":
                case "and": case "apt": case "pst": case "wkc": case "fse": case "gtp": case "vte": case "hrs": case "at":
                case "of": case "on": case "in": case "hr": case "ss":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Union-find lookup over venue names: a name absent from parent, or mapped to itself
        /// ignoring case, is its own root. After finding the root, a second walk repoints every
        /// name on the path directly at the root, which keeps later lookups short.
        /// </summary>
        private static string FindVenueFacilityRoot(Dictionary<string, string> parent, string value)
        {
            string root = value;
            string next;
            while (parent.TryGetValue(root, out next) && !String.Equals(root, next, StringComparison.OrdinalIgnoreCase))
                root = next;

            string cursor = value;
            while (parent.TryGetValue(cursor, out next) && !String.Equals(cursor, next, StringComparison.OrdinalIgnoreCase))
            {
                // Example: with a -> b -> c and c -> c, looking up a returns c and leaves both a
                // and b mapped straight to c.
                parent[cursor] = root;
                cursor = next;
            }
            return root;
        }

        /// <summary>
        /// Joins the groups of two names, making the root that sorts first under OrdinalIgnoreCase
        /// the parent. When groups are built only through this method, each group's root is
        /// therefore its alphabetically first name, whatever order the unions happen in.
        /// </summary>
        private static void UnionVenueFacilityRoots(Dictionary<string, string> parent, string left, string right)
        {
            string leftRoot = FindVenueFacilityRoot(parent, left);
            string rightRoot = FindVenueFacilityRoot(parent, right);
            // Two names already in one group, including the same name in different case, change
            // nothing.
            if (String.Equals(leftRoot, rightRoot, StringComparison.OrdinalIgnoreCase)) return;
            if (String.Compare(leftRoot, rightRoot, StringComparison.OrdinalIgnoreCase) <= 0) parent[rightRoot] = leftRoot; else parent[leftRoot] = rightRoot;
        }

        /// <summary>
        /// Picks the display name for a set of merged venue names. members must not be empty,
        /// because First throws on an empty sequence.
        /// </summary>
        private string ChoosePreferredFacilityVenueLabel(IEnumerable<string> members, Dictionary<string, VenueFacilitySignature> groups)
        {
            // Display name is not identity. A long release title is often useful
            // internally but a poor visible venue name. Prefer a strong catalog/
            // folder count first, then an evidence-like facility name; length is
            // only a final tie-break noise cleaner.
            return members.OrderByDescending(delegate(string name)
            {
                // A name with no signature in groups counts as zero rows, so it sorts after any
                // name that has rows.
                return groups.ContainsKey(name) ? groups[name].Rows.Count : 0;
            })
            .ThenBy(delegate(string name)
            {
                // Among equal row counts the lower penalty wins, then the shorter name, then
                // case-insensitive alphabetical order, which makes the choice deterministic.
                // Example: "Alpha Bowl" and "Alpha Bowl 2004 Final", each with 5 rows, score 0 and
                // 35, so "Alpha Bowl" is chosen.
                return VenueLabelPenalty(name);
            })
            .ThenBy(delegate(string name)
            {
                return (name ?? "").Length;
            })
            .ThenBy(delegate(string name) { return name; }, StringComparer.OrdinalIgnoreCase)
            .First();
        }

        /// <summary>
        /// Scores how release-like a label looks. Each rule adds its points at most once, however
        /// many times it matches.
        /// </summary>
        private static int VenueLabelPenalty(string value)
        {
            string text = (value ?? "").ToLowerInvariant();
            int penalty = 0;
            // Adds 20 for a whole-word 19xx or 20xx year.
            if (Regex.IsMatch(text, @"\b(?:19|20)\d{2}\b")) penalty += 20;
            // Adds 15 for any of these release or session tags as whole words, so "final" alone
            // adds 15.
            if (Regex.IsMatch(text, @"\b(?:night|nite|wkc|pst|apt|gtp|vte|beta|update|final)\b")) penalty += 15;
            // Adds 10 for a duration such as "24 hours" or "12h".
            if (Regex.IsMatch(text, @"\d+\s*(?:h|hr|hrs|hour|hours)\b")) penalty += 10;
            string[] words = Regex.Split(text, @"\s+").Where(delegate(string word){ return word.Length > 0; }).ToArray();
            // Adds 10 when any word repeats, ignoring case, as in "Alpha Bowl Alpha".
            if (words.Length != words.Distinct(StringComparer.OrdinalIgnoreCase).Count()) penalty += 10;
            return penalty;
        }
        /// <summary>
        /// Scans one track folder for creator credits and returns a creator only when the evidence
        /// is strong and uncontested. Evidence rows are gathered in a fixed order with fixed
        /// scores, then grouped by creator key, boosted for corroboration and ranked. The leader is
        /// then checked for conflict and sufficiency; on failure the result holds only a review
        /// source and confidence.
        /// </summary>
        private CreatorDetectionResult DetectTrackCreator(string folderPath, string creatorFolder)
        {
            CreatorDetectionResult result = new CreatorDetectionResult();
            // A blank or missing folder returns the default result without any scan.
            if (String.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return result;
            // The cleaned creatorFolder is the Archive candidate used by every Archive rule below;
            // when it is blank, all those rules are skipped.
            string archiveCandidate = CleanCreatorName(creatorFolder);
            List<CreatorEvidence> evidence = new List<CreatorEvidence>();
            // Adds one evidence row unless the cleaned name is unknown or has an empty comparison
            // key. Rows are unique per creator key and source, so one creator found in three files
            // yields three rows, which later raises that creator's corroboration bonus.
            Action<string, string, int> AddCandidate = delegate(string candidate, string source, int score)
            {
                string cleaned = CleanCreatorName(candidate);
                if (IsUnknownCreator(cleaned)) return;
                string key = CreatorComparisonKey(cleaned);
                if (key.Length == 0) return;

                // Preserve every distinct evidence row. Do not replace an earlier source
                // and do not cap the number of retained sources: battles, confidence, and
                // validation need to know how much corroboration actually exists.
                if (evidence.Any(delegate(CreatorEvidence item)
                    {
                        return String.Equals(CreatorComparisonKey(item.Creator), key, StringComparison.OrdinalIgnoreCase)
                            && String.Equals(item.Source, source, StringComparison.OrdinalIgnoreCase);
                    })) return;

                evidence.Add(new CreatorEvidence
                {
                    Creator = cleaned,
                    Source = source,
                    Score = score
                });
            };

            try
            {
                // track.ini is read first. Labelled credits score 120, or 98 when the label
                // mentions conversion or updating (see CreatorLabelScore).
                string trackIni = Path.Combine(folderPath, "track.ini");
                if (File.Exists(trackIni))
                {
                    string text = ReadCreatorTextFile(trackIni);
                    List<KeyValuePair<string, string>> labels = DetectLabelledCreators(text).ToList();
                    foreach (KeyValuePair<string, string> pair in labels)
                        AddCandidate(pair.Value, "track.ini: " + pair.Key, CreatorLabelScore(pair.Key, true));

                    // An exact Archive-name match in track.ini scores 98, below a plain labelled
                    // track.ini credit.
                    string exactTrackIniMatch = "";
                    bool exactTrackIniArchiveMatch = !String.IsNullOrWhiteSpace(archiveCandidate)
                        && TryMatchCreatorCandidateInText(text, archiveCandidate, out exactTrackIniMatch);
                    if (exactTrackIniArchiveMatch)
                        AddCandidate(archiveCandidate, "track.ini: matches Archive creator collection (" + exactTrackIniMatch + ")", 98);

                    // Known-creator signatures count only when track.ini has no labelled credits,
                    // and they score 96. The Archive candidate is skipped here once it has already
                    // matched exactly, so one mention does not produce two rows from the same
                    // file.
                    if (labels.Count == 0)
                    {
                        foreach (string alias in FindKnownCreatorAliases(text).Distinct(StringComparer.OrdinalIgnoreCase))
                        {
                            if (exactTrackIniArchiveMatch && String.Equals(CreatorComparisonKey(alias), CreatorComparisonKey(archiveCandidate), StringComparison.OrdinalIgnoreCase))
                                continue;
                            AddCandidate(alias, "track.ini: known creator signature", 96);
                        }
                    }
                }

                // Text files are gathered into one case-insensitive set in two passes. The first
                // takes up to 16 files per credit-like name pattern, of any extension or size. The
                // second adds every top-level file with a listed text extension of at most 2 MiB
                // (2,097,152 bytes), excluding track.ini.
                string[] focusedPatterns = new string[] { "readme*", "credit*", "author*", "creator*", "info*", "version*", "release*", "notes*", "history*" };
                HashSet<string> focusedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pattern in focusedPatterns)
                {
                    try
                    {
                        // A pattern whose listing fails is skipped, and the remaining patterns
                        // still run.
                        foreach (string file in Directory.GetFiles(folderPath, pattern, SearchOption.TopDirectoryOnly).Take(16))
                            focusedFiles.Add(file);
                    }
                    catch { }
                }
                try
                {
                    string[] textExts = new string[] { ".txt", ".ini", ".cfg", ".nfo", ".md", ".htm", ".html", ".rtf", ".log" };
                    foreach (string file in Directory.GetFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        if (String.Equals(Path.GetFileName(file), "track.ini", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!textExts.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                        try
                        {
                            if (new FileInfo(file).Length <= 2L * 1024L * 1024L) focusedFiles.Add(file);
                        }
                        catch { }
                    }
                }
                catch { }

                // At most 48 of the gathered files are read. Their scores sit below track.ini:
                // labelled credits 106 or 90, an exact Archive-name match 88, and a known creator
                // mention 84.
                foreach (string file in focusedFiles.Take(48))
                {
                    string text = ReadCreatorTextFile(file);
                    foreach (KeyValuePair<string, string> pair in DetectLabelledCreators(text))
                        AddCandidate(pair.Value, Path.GetFileName(file) + ": " + pair.Key, CreatorLabelScore(pair.Key, false));
                    string exactTextMatch = "";
                    bool exactTextArchiveMatch = !String.IsNullOrWhiteSpace(archiveCandidate)
                        && TryMatchCreatorCandidateInText(text, archiveCandidate, out exactTextMatch);
                    if (exactTextArchiveMatch)
                        AddCandidate(archiveCandidate, Path.GetFileName(file) + ": matches Archive creator collection (" + exactTextMatch + ")", 88);
                    foreach (string alias in FindKnownCreatorAliases(text).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        if (exactTextArchiveMatch && String.Equals(CreatorComparisonKey(alias), CreatorComparisonKey(archiveCandidate), StringComparison.OrdinalIgnoreCase))
                            continue;
                        AddCandidate(alias, Path.GetFileName(file) + ": known creator mention", 84);
                    }
                }

                // A recognized NASCAR Archive collection is corroboration, not the
                // whole provenance system. Weight it visibly below explicit
                // track.ini/readme credits, but above unrelated folder keywords.
                // This makes clear, bounded Archive agreement actionable without
                // letting an archive-only guess quietly rewrite a track-authored
                // credit.
                if (!String.IsNullOrWhiteSpace(archiveCandidate))
                {
                    // The Archive name always adds a 54-point row. Its source contains "supporting
                    // only", so on its own it never counts as file evidence.
                    AddCandidate(archiveCandidate, "Archive creator collection (supporting only)", 54);

                    // Some creator packs document their release credits in
                    // NASCAR DAT/SMA payloads or generated support files rather
                    // than in a root readme. Search exactly one known compact
                    // creator string in a strict printable-like ASCII context,
                    // with no whitespace, path separators, tune-like tokens, or
                    // Unicode control noise. This gives high-quality evidence to
                    // the same under-two-credits protection used for readmes
                    // without accepting arbitrary track data.
                    if (!evidence.Any(delegate(CreatorEvidence item) {
                            return String.Equals(CreatorComparisonKey(item.Creator), CreatorComparisonKey(archiveCandidate), StringComparison.OrdinalIgnoreCase)
                                && item.Source.IndexOf("matches Archive creator collection", StringComparison.OrdinalIgnoreCase) >= 0;
                        }))
                    {
                        string exactDatName;
                        string exactDatMatch;
                        // Reached only when no row yet records an exact text match for the Archive
                        // candidate. A DAT hit scores 84 and is marked as a DAT scan, which later
                        // blocks High confidence through the Archive route.
                        if (TryMatchCreatorCandidateInDat(folderPath, archiveCandidate, out exactDatName, out exactDatMatch))
                            AddCandidate(archiveCandidate, exactDatName + ": exact Archive creator signature (bounded DAT scan)", 84);
                    }
                }

                // The folder name gives the weakest evidence: known aliases score 50 and an exact
                // Archive-name match scores 52, both marked supporting only.
                string folderName = Path.GetFileName(folderPath) ?? "";
                foreach (string alias in FindKnownCreatorAliases(folderName))
                    AddCandidate(alias, "Track folder name (supporting only)", 50);
                if (!String.IsNullOrWhiteSpace(archiveCandidate))
                {
                    string exactFolderMatch;
                    if (TryMatchCreatorCandidateInText(folderName, archiveCandidate, out exactFolderMatch))
                        AddCandidate(archiveCandidate, "Track folder name matches Archive collection (supporting only)", 52);

                    string releaseFolderMatch;
                    // A release signature in the folder name scores 88. Its source lacks
                    // "supporting only", so unlike the two folder rules above it counts as file
                    // evidence.
                    if (TryMatchArchiveCreatorCandidateInFolderName(folderName, archiveCandidate, out releaseFolderMatch))
                        AddCandidate(archiveCandidate, "Track folder release signature matches Archive creator collection (" + releaseFolderMatch + ")", 88);
                }
            }
            catch { }

            // Any exception in the scan above ends it silently while keeping the rows already
            // gathered. With no rows at all, the default result is returned.
            if (evidence.Count == 0) return result;

            var grouped = evidence.GroupBy(delegate(CreatorEvidence item)
            {
                return CreatorComparisonKey(item.Creator);
            }, StringComparer.OrdinalIgnoreCase)
            .Where(delegate(IGrouping<string, CreatorEvidence> group) { return !String.IsNullOrWhiteSpace(group.Key); })
            .Select(delegate(IGrouping<string, CreatorEvidence> group)
            {
                // The shown name comes from the group's highest-scoring row, with ties going to
                // the shorter spelling.
                CreatorEvidence top = group.OrderByDescending(delegate(CreatorEvidence item) { return item.Score; }).ThenBy(delegate(CreatorEvidence item) { return item.Creator.Length; }).First();
                // Each row beyond the first adds 6 points, capped at 18: one row adds 0, two add
                // 6, three add 12, and four or more add 18. The group score is its best row plus
                // this bonus.
                int corroboration = Math.Min(18, (group.Count() - 1) * 6);
                return new
                {
                    Creator = top.Creator,
                    Score = group.Max(delegate(CreatorEvidence item) { return item.Score; }) + corroboration,
                    Count = group.Count(),
                    HasExplicitTrackIniCreator = group.Any(delegate(CreatorEvidence item)
                    {
                        // Only a plain labelled track.ini credit (120) reaches 115. Conversion
                        // labels (98), Archive matches (98) and signatures (96) fall short.
                        return item.Score >= 115 && item.Source.StartsWith("track.ini: ", StringComparison.OrdinalIgnoreCase);
                    }),
                    HasFileEvidence = group.Any(delegate(CreatorEvidence item)
                    {
                        // True when any row lacks "supporting only", which rules out only the
                        // 54-point Archive row and the folder rows at 50 and 52.
                        return item.Source.IndexOf("supporting only", StringComparison.OrdinalIgnoreCase) < 0;
                    }),
                    HasArchiveCorroboration = group.Any(delegate(CreatorEvidence item)
                    {
                        // Matches the Archive-name rows from track.ini, text files and the folder
                        // release signature, plus the 54-point row and the DAT row. The 52-point
                        // folder match says "Archive collection" and does not count.
                        return item.Source.IndexOf("Archive creator collection", StringComparison.OrdinalIgnoreCase) >= 0
                            || item.Source.IndexOf("Archive creator signature", StringComparison.OrdinalIgnoreCase) >= 0;
                    }),
                    HasDatEvidence = group.Any(delegate(CreatorEvidence item)
                    {
                        return item.Source.IndexOf("DAT scan", StringComparison.OrdinalIgnoreCase) >= 0;
                    }),
                    Sources = group.OrderByDescending(delegate(CreatorEvidence item) { return item.Score; }).Select(delegate(CreatorEvidence item) { return item.Source; }).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                };
            })
            .OrderByDescending(group => group.HasExplicitTrackIniCreator ? 1 : 0)
            .ThenByDescending(group => group.Score)
            .ThenByDescending(group => group.Count)
            .ToList();

            // Groups are ranked with any explicit track.ini credit first, then by score, then by
            // row count. Groups with blank keys were dropped before ranking.
            if (grouped.Count == 0) return result;
            var best = grouped[0];
            var second = grouped.Count > 1 ? grouped[1] : null;
            // The result is a conflict when the runner-up also has an explicit track.ini credit,
            // or when the leader is not explicit and the runner-up is within 12 points. Example: a
            // readme label at 106 against a track.ini signature at 96 conflicts, since 96 >= 94.
            // An explicit leader at 120 is never challenged by a non-explicit runner-up.
            bool conflicted = second != null && (second.HasExplicitTrackIniCreator || (!best.HasExplicitTrackIniCreator && second.Score >= best.Score - 12));

            // track.ini issue receives weight after the full folder scan. Only
            // explicit track.ini creator labels, or corroborated visible file
            // signatures, can be promoted automatically. An Archive collection,
            // a surrounding release folder, or a conversion-only version field
            // are treated as supporting context rather than blessed as the
            // author of the converted track.
            bool insufficient = !conflicted && !(best.HasFileEvidence && (best.HasExplicitTrackIniCreator || best.Score >= 96 || (best.Score >= 88 && best.Count >= 2)));
            // Sufficiency needs at least one non-supporting row plus one of: an explicit track.ini
            // credit, a score of 96 or more, or 88 or more from at least two rows. Example:
            // Archive 54 plus a folder release signature at 88 gives 88 + 6 = 94 from two rows and
            // passes. The Archive row alone fails for lack of file evidence.
            if (conflicted || insufficient)
            {
                result.Source = conflicted ? "Conflicting creator evidence" : "Insufficient creator evidence";
                result.Confidence = "Needs review";
                return result;
            }

            result.Creator = best.Creator;
            // Up to four distinct sources, highest scores first, are joined into the reported
            // source.
            result.Source = String.Join("; ", best.Sources.Take(4).ToArray());
            // Confidence is High when the group is explicit, scores 100 or more, or has Archive
            // backing without DAT evidence; otherwise it is Medium. Example: the 94 Archive plus
            // release-signature group is High, while Archive 54 plus a DAT hit at 84 gives 90 and
            // stays Medium.
            result.Confidence = best.HasExplicitTrackIniCreator || best.Score >= 100 || (best.HasArchiveCorroboration && !best.HasDatEvidence) ? "High" : "Medium";
            return result;
        }

        /// <summary>
        /// Scores a labelled credit: 120 in track.ini and 106 elsewhere, dropping to 98 and 90 when
        /// the label contains conversion, converted, updated, modified or adapted. A track.ini
        /// label of that kind therefore stays under the 115 mark for an explicit credit.
        /// </summary>
        private static int CreatorLabelScore(string label, bool trackIni)
        {
            string l = (label ?? "").ToLowerInvariant();
            bool attributionContext = l.Contains("conversion") || l.Contains("converted") || l.Contains("updated") || l.Contains("modified") || l.Contains("adapted");
            if (trackIni) return attributionContext ? 98 : 120;
            return attributionContext ? 90 : 106;
        }

    }
}
