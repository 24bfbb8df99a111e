/*
 * Finds and normalizes track creator names from text files, DAT files and archive or folder names.
 * DetectLabelledCreators pulls raw values from labelled credit lines, and CleanCreatorName with
 * IsPlausibleCreatorName tidies and filters them. NormalizeKnownCreatorAlias maps recognised
 * makers to one canonical display name. For a given creator, CreatorSearchAliases expands that
 * name into spellings, longest first, and the TryMatch methods search text, one DAT file or a
 * folder name for them through CreatorTextContainsAlias and its stricter short-code rules. No
 * method keeps state, and the ones that read files or scan lines catch exceptions and return an
 * empty string or false.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        #region Creator detection and cleanup

        /// <summary>
        /// Reads the start of a text file as a string, at most 393,216 characters; the rest of a
        /// longer file is ignored.
        /// </summary>
        private static string ReadCreatorTextFile(string path)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing; the reader uses Encoding.Default unless a byte order mark names another
                // encoding.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream, Encoding.Default, true))
                {
                    char[] buffer = new char[196608 * 2];
                    // ReadBlock keeps reading until the buffer is full or the stream ends, so
                    // count is the whole text up to the cap.
                    int count = reader.ReadBlock(buffer, 0, buffer.Length);
                    return new string(buffer, 0, count);
                }
            }
            catch
            {
                // Any failure, such as a missing file or denied access, yields an empty string,
                // which the whitespace checks elsewhere treat as no text.
                return "";
            }
        }

        /// <summary>
        /// Lazily yields (label, value) pairs from credit lines. Each pattern runs over the whole
        /// text in turn, so all matches of the first pattern come before any of the second. A line
        /// may start with a comment marker (;, #, * or //), the label matches in any case, and the
        /// value holds 2 to 120 characters with no semicolon or line break. Values are not
        /// validated here.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> DetectLabelledCreators(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;

            string[] patterns = new string[]
            {
                // Universal track-file/header lines.
                @"(?im)^\s*(?:(?:[;#*]|//)\s*)?(track_creator|track_author|creator|author|original creator|original author|track maker|track_maker|track builder|track_builder|track designer|track_designer)\s*[:=\-]\s*([^\r\n;]{2,120})\s*$",
                // Creator lines such as "track by" or "created by".
                @"(?im)^\s*(?:(?:[;#*]|//)\s*)?(track by|created by|track created by|made by|built by|designed by|design by|original track by|originally by)\s*[:=\-]?\s*([^\r\n;]{2,120})\s*$",
                // Conversion lines.
                @"(?im)^\s*(?:(?:[;#*]|//)\s*)?(conversion by|converted by|updated by|modified by|adapted by)\s*[:=\-]?\s*([^\r\n;]{2,120})\s*$"
            };

            foreach (string pattern in patterns)
            {
                foreach (Match labelled in Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline))
                {
                    if (!labelled.Success) continue;
                    string label = labelled.Groups[1].Value.Trim();
                    string value = labelled.Groups[2].Value.Trim();
                    // Keeps only the part before the first run of two or more spaces or a
                    // thanks/help phrase: "Created by: XYZ Team  special thanks to ABC" gives "XYZ
                    // Team".
                    value = Regex.Split(value, @"\s{2,}|\s+(?:and\s+)?(?:special thanks|thanks to|with help|for nr2003|additional credits?)\b", RegexOptions.IgnoreCase)[0];
                    yield return new KeyValuePair<string, string>(label, value);
                }
            }
        }

        /// <summary>
        /// Maps a name to the canonical display name of a recognised maker, or returns "" when no
        /// rule applies. Two forms are tested: normalized keeps only lowercase letters and digits,
        /// while compactKey also drops filler words such as "the" or "tracks". Rules run top to
        /// bottom and the first match wins, so a broad Contains rule placed early takes precedence
        /// over later ones.
        /// </summary>
        private static string NormalizeKnownCreatorAlias(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";

            // For example "BAR Tracks" becomes "bartracks", which the StartsWith("bartracks") rule
            // below maps to "BAR".
            string normalized = Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9]+", "");
            string compactKey = CreatorComparisonKey(value);
            // Input made only of punctuation, such as "---", gives two empty forms and stops here.
            if (compactKey.Length == 0 && normalized.Length == 0) return "";

            // These rules normalize the creator names of known independent
            // track makers.
            if (normalized == "apt" || normalized.Contains("actionpackedtracks") || compactKey == "actionpackedapt")
                return "Action Packed Tracks (APT)";

            if (normalized.Contains("area23") || compactKey.Contains("area23"))
                return "Area 23";

            if (normalized.Contains("armourydigital") || normalized.Contains("armorydigital") || compactKey.Contains("armourydigital") || compactKey.Contains("armorydigital"))
                return "Armoury Digital";

            // The compactKey test omits the word "track" because CreatorComparisonKey removes it
            // from the name before comparing.
            if (normalized == "astg" || normalized.Contains("americanshorttrackgroup") || compactKey.Contains("americanshortgroup"))
                return "American Short Track Group (ASTG)";

            // Short codes are accepted only as the whole normalized value or at its start followed
            // by "tracks", so longer words that merely begin with the same letters do not match.
            if (normalized == "bar" || normalized.StartsWith("bartracks"))
                return "BAR";

            if (normalized == "bbmc" || normalized.StartsWith("bbmctracks") || normalized.Contains("bigblockmodifiedclub"))
                return "BB-MC";

            if (normalized == "bp" || normalized.StartsWith("bptracks"))
                return "BP";

            if (normalized == "br" || normalized.StartsWith("brtracks"))
                return "BR";

            if (normalized == "btr" || normalized.StartsWith("btrtracks"))
                return "BTR";

            if (normalized == "dmr" || normalized.StartsWith("dmrtracks"))
                return "DMR";

            if (normalized == "pst" || normalized.Contains("projectshorttrack") || compactKey == "projectshort" || compactKey == "projectshortpst")
                return "Project Short Track (PST)";

            if (normalized == "fse" || normalized.Contains("freddyandseanenterprises"))
                return "Freddy and Sean Enterprises (FSE)";

            if (normalized == "gtp" || normalized.StartsWith("gtptracks"))
                return "GTP";

            if (normalized.Contains("jackstrackshoppe"))
                return "Jacks Track Shoppe";

            if (normalized == "hollister" || normalized.StartsWith("hollistertracks"))
                return "Hollister";

            if (normalized == "nrtd" || normalized.Contains("nrtrackdesign"))
                return "NR Track Design (NRTD)";

            if (normalized == "gravelrunner")
                return "Gravelrunner";

            if (normalized == "pwf" || normalized == "pwfiroc" || normalized.StartsWith("pwfiroctracks"))
                return "PWF IROC";

            if (normalized.Contains("revampedreloaded"))
                return "Revamped Reloaded";

            if (normalized == "sbp" || normalized.Contains("saferbarrierproject"))
                return "Safer Barrier Project (SBP)";

            if (normalized.Contains("pitlanehub"))
                return "Pitlanehub";

            if (normalized == "rumble77" || normalized.StartsWith("rumble77tracks"))
                return "Rumble77";

            if (normalized == "tmb" || normalized.StartsWith("tmbtracks"))
                return "TMB";

            if (normalized == "wcr" || normalized.Contains("windycityracing"))
                return "Windy City Racing (WCR)";

            if (normalized.Contains("wildkustoms") || normalized.Contains("wildkustomscars") || normalized == "wkc" || normalized == "alexmorrowwildkustomscars")
                return "Wild Kustoms";

            if (normalized == "fsb" || normalized.Contains("fsbtracksmaster") || normalized.Contains("fsbtracks"))
                return "FSB";

            if (normalized.Contains("samporter") || normalized.Contains("samsprocketporter") || normalized.Contains("samsprockeporter"))
                return "Sam Porter";

            // Unrecognised names return "", which CleanCreatorName reads as no canonical form,
            // keeping its own cleaned text.
            return "";
        }

        /// <summary>
        /// Builds the spellings to search for a creator, returned longest first so a full name is
        /// tried before its short code. The start point is the canonical name when the creator is
        /// recognised, otherwise the input with whitespace collapsed.
        /// </summary>
        private static IEnumerable<string> CreatorSearchAliases(string creator)
        {
            string primary = NormalizeKnownCreatorAlias(creator);
            if (string.IsNullOrWhiteSpace(primary))
                primary = Regex.Replace((creator ?? ""), @"\s+", " ").Trim();
            if (primary.Length == 0) yield break;

            List<string> aliases = new List<string>();
            // add collapses whitespace and skips empty values and case-insensitive duplicates, so
            // each spelling appears once in its first-added form.
            Action<string> add = delegate(string value)
            {
                string cleaned = Regex.Replace((value ?? ""), @"\s+", " ").Trim();
                if (cleaned.Length > 0 && !aliases.Contains(cleaned, StringComparer.OrdinalIgnoreCase))
                    aliases.Add(cleaned);
            };

            add(primary);
            // A name ending in a bracketed 2 to 10 character uppercase code is split so both parts
            // are searched: "Some Group (SG)" adds "Some Group" and "SG".
            Match bracketedShortName = Regex.Match(primary, @"^(.+?)\s*\(([A-Z0-9&\-]{2,10})\)\s*$", RegexOptions.CultureInvariant);
            if (bracketedShortName.Success)
            {
                add(bracketedShortName.Groups[1].Value);
                add(bracketedShortName.Groups[2].Value);
            }

            // The branch tests use the key without filler words or punctuation; a spelling already
            // added by the bracket split is skipped by add, so only new variants grow the list.
            string compactKey = CreatorComparisonKey(primary);
            if (compactKey.Contains("actionpackedtracks"))
            {
                add("Action Packed Tracks");
                add("APT");
            }
            else if (compactKey.Contains("area23"))
            {
                add("Area 23");
                add("Area-23");
                add("Area23");
            }
            else if (compactKey.Contains("armourydigital") || compactKey.Contains("armorydigital"))
            {
                add("Armoury Digital");
                add("Armory Digital");
            }
            else if (compactKey.Contains("americanshorttrackgroup"))
            {
                add("American Short Track Group");
                add("ASTG");
            }
            else if (compactKey == "bar")
            {
                add("BAR Tracks");
                add("BAR");
            }
            else if (compactKey == "bbmc")
            {
                add("BB-MC");
                add("BBMC");
                add("BB MC");
            }
            else if (compactKey == "bp")
            {
                add("BP Tracks");
                add("BP");
            }
            else if (compactKey == "br")
            {
                add("BR Tracks");
                add("BR");
            }
            else if (compactKey.Contains("projectshort"))
            {
                add("Project Short Track");
                add("Project Short Tracks");
                add("PST");
            }
            else if (compactKey.Contains("freddyandseanenterprises"))
            {
                add("Freddy and Sean Enterprises");
                add("Freddy & Sean Enterprises");
                add("FSE");
            }
            else if (compactKey.Contains("jacksshoppe"))
            {
                add("Jacks Track Shoppe");
                add("Jack's Track Shoppe");
            }
            else if (compactKey.Contains("nrtrackdesign"))
            {
                add("NR Track Design");
                add("NRTD");
            }
            else if (compactKey.Contains("pwfiroc"))
            {
                add("PWF IROC");
                add("PWF");
            }
            else if (compactKey.Contains("saferbarrierproject"))
            {
                add("Safer Barrier Project");
                add("SBP");
            }
            else if (compactKey.Contains("pitlanehub"))
            {
                add("Pitlanehub");
                add("Pitlanehub.example");
            }
            else if (compactKey.Contains("windycityracing"))
            {
                add("Windy City Racing");
                add("windycityracing");
                add("WCR");
            }
            else if (compactKey.Contains("wildkustoms"))
            {
                add("Wild Kustoms");
                add("Wild Kustoms Cars");
                add("WKC");
            }
            else if (compactKey == "fsb")
            {
                add("FSB Tracks");
                add("FSB");
            }

            // OrderByDescending is a stable sort, so equal-length spellings keep their insertion
            // order; "Some Group (SG)", "Some Group", "SG" comes out in that order.
            foreach (string alias in aliases.OrderByDescending(value => value.Length)) yield return alias;
        }

        /// <summary>
        /// Returns the canonical name of every recognised maker mentioned anywhere in the text, in
        /// the fixed order of the checks below, so one text can yield several names. Long names are
        /// matched as whole words in a lowercased copy; uppercase codes are matched
        /// case-sensitively in the raw text as standalone tokens.
        /// </summary>
        private static IEnumerable<string> FindKnownCreatorAliases(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;

            // Each run of non-alphanumeric characters becomes one space, so "BAR-Tracks" and
            // "bar_tracks" both read "bar tracks" and the \b anchors fall on word edges.
            string normalized = Regex.Replace(text.ToLowerInvariant(), @"[^a-z0-9]+", " ");

            // Codes are checked against the original text so that the same letters in lowercase
            // prose do not count.
            if (Regex.IsMatch(normalized, @"\baction packed tracks?\b") || Regex.IsMatch(text, @"(?<![A-Za-z0-9])APT(?![A-Za-z0-9])"))
                yield return "Action Packed Tracks (APT)";

            if (Regex.IsMatch(normalized, @"\barea 23\b|\barea23\b"))
                yield return "Area 23";

            if (Regex.IsMatch(normalized, @"\barmou?ry digital\b"))
                yield return "Armoury Digital";

            if (Regex.IsMatch(normalized, @"\bamerican short track group\b") || Regex.IsMatch(text, @"(?<![A-Za-z0-9])ASTG(?![A-Za-z0-9])"))
                yield return "American Short Track Group (ASTG)";

            if (Regex.IsMatch(normalized, @"\bbar tracks?\b"))
                yield return "BAR";

            if (Regex.IsMatch(normalized, @"\bbbmc\b|\bbb mc\b|\bbig block modified(?: club)?\b"))
                yield return "BB-MC";

            if (Regex.IsMatch(normalized, @"\bbp tracks?\b"))
                yield return "BP";

            if (Regex.IsMatch(normalized, @"\bbr tracks?\b"))
                yield return "BR";

            if (Regex.IsMatch(normalized, @"\bbtr tracks?\b"))
                yield return "BTR";

            if (Regex.IsMatch(normalized, @"\bdmr tracks?\b"))
                yield return "DMR";

            if (Regex.IsMatch(normalized, @"\bgtp tracks?\b"))
                yield return "GTP";

            if (Regex.IsMatch(normalized, @"\bproject short tracks?\b") || Regex.IsMatch(text, @"(?<![A-Za-z0-9])PST(?![A-Za-z0-9])"))
                yield return "Project Short Track (PST)";

            // The ampersand is a space in normalized, so "freddy & sean" reads "freddy sean".
            if (Regex.IsMatch(normalized, @"\bfreddy (?:and )?sean enterprises\b") || Regex.IsMatch(text, @"(?<![A-Za-z0-9])FSE(?![A-Za-z0-9])"))
                yield return "Freddy and Sean Enterprises (FSE)";

            if (Regex.IsMatch(normalized, @"\bjacks? track shoppe\b"))
                yield return "Jacks Track Shoppe";

            if (Regex.IsMatch(normalized, @"\bnr track design\b") || Regex.IsMatch(text, @"(?<![A-Za-z0-9])NRTD(?![A-Za-z0-9])"))
                yield return "NR Track Design (NRTD)";

            if (Regex.IsMatch(normalized, @"\bhollister(?: tracks?)?\b"))
                yield return "Hollister";

            if (Regex.IsMatch(normalized, @"\bgravelrunner\b"))
                yield return "Gravelrunner";

            if (Regex.IsMatch(normalized, @"\bpwf iroc\b"))
                yield return "PWF IROC";

            if (Regex.IsMatch(normalized, @"\brevamped reloaded\b"))
                yield return "Revamped Reloaded";

            if (Regex.IsMatch(normalized, @"\bsafer barrier project\b") || Regex.IsMatch(text, @"(?<![A-Za-z0-9])SBP(?![A-Za-z0-9])"))
                yield return "Safer Barrier Project (SBP)";

            if (Regex.IsMatch(normalized, @"\bwindy city racing\b|\bwindycityracing\b") || Regex.IsMatch(text, @"(?<![A-Za-z0-9])WCR(?![A-Za-z0-9])"))
                yield return "Windy City Racing (WCR)";

            if (Regex.IsMatch(normalized, @"\bwild kustoms(?: cars)?\b") || Regex.IsMatch(text, @"(?<![A-Za-z0-9])WKC(?![A-Za-z0-9])"))
                yield return "Wild Kustoms";

            if (Regex.IsMatch(normalized, @"\bpitlanehub\b"))
                yield return "Pitlanehub";

            if (Regex.IsMatch(normalized, @"\brumble77\b"))
                yield return "Rumble77";

            if (Regex.IsMatch(normalized, @"\btmb tracks?\b"))
                yield return "TMB";

            if (Regex.IsMatch(normalized, @"\bfsb tracks?(?: master)?\b"))
                yield return "FSB";

            if (Regex.IsMatch(normalized, @"\bsam(?: sprocket)? porter\b"))
                yield return "Sam Porter";
        }

        /// <summary>
        /// Tries the creator's spellings longest first and reports the first one found, so
        /// matchedAlias tells which spelling matched; it stays "" when the result is false.
        /// </summary>
        private static bool TryMatchCreatorCandidateInText(string text, string creator, out string matchedAlias)
        {
            matchedAlias = "";
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(creator)) return false;

            // Match both preferred independent-maker names (APT) and raw studio
            // names (FSB Tracks).
            foreach (string alias in CreatorSearchAliases(creator))
            {
                if (CreatorTextContainsAlias(text, alias))
                {
                    matchedAlias = alias;
                    return true;
                }
            }

            return false;
        }


        private static bool TryMatchArchiveCreatorCandidateInFolderName(string folderName, string creator, out string matchedSignature)
        {
            // Deliberately much stricter than the generic text/DAT matcher.  This
            // path exists only for archive/folder conventions such as
            // "Revamped 02 Track.zip" or "01.1_AS.zip".  Letter codes are only
            // accepted as whole tokens or as the exact end of the name, since
            // they are too easy to find inside unrelated words.
            matchedSignature = "";
            if (string.IsNullOrWhiteSpace(folderName) || string.IsNullOrWhiteSpace(creator)) return false;

            // Only recognised makers are considered: a creator with no canonical form never
            // matches a folder name.
            string primary = NormalizeKnownCreatorAlias(creator);
            if (string.IsNullOrWhiteSpace(primary)) return false;

            // Path.GetFileName keeps any extension, so the end-of-name test below sees the
            // extension too.
            string baseName = Path.GetFileName(folderName) ?? "";
            if (baseName.Length == 0) return false;

            // One maker is identified by the word "revamped" standing alone in the name, in any
            // case.
            if (CreatorComparisonKey(primary).Contains("revampedreloaded") &&
                Regex.IsMatch(baseName, @"(?:^|[^A-Za-z0-9])revamped(?:$|[^A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                matchedSignature = "revamped";
                return true;
            }

            // For example "Speedway_FSB" splits into "Speedway" and "FSB"; for creator "FSB" the
            // alias "FSB Tracks" is skipped below as too long and "FSB" then matches the second
            // token, giving signature "FSB".
            string[] tokens = Regex.Split(baseName, @"[^A-Za-z0-9]+")
                .Where(token => !string.IsNullOrWhiteSpace(token))
                .ToArray();

            foreach (string alias in CreatorSearchAliases(primary))
            {
                string compact = Regex.Replace(alias ?? "", @"[^A-Za-z0-9]", "");
                // Compact spellings are punctuation-free, so "BB-MC" is compared as "BBMC";
                // anything outside 2 to 6 characters is skipped.
                if (compact.Length < 2 || compact.Length > 6) continue;
                if (!compact.All(char.IsLetterOrDigit)) continue;

                if (tokens.Any(token => string.Equals(token, compact, StringComparison.OrdinalIgnoreCase)))
                {
                    matchedSignature = compact;
                    return true;
                }

                // Two-character track-maker folders commonly use the compact alias as
                // the final two characters of the file, e.g. APT00.18~rev, 02-AR-L,
                // FSE_PLD... _AS.  Deliberately require the exact two-letter code at
                // the end of the file base; do not scan the middle of arbitrary words.
                if (compact.Length == 2 && compact.All(char.IsUpper) &&
                    Regex.IsMatch(baseName, Regex.Escape(compact) + "$", RegexOptions.CultureInvariant))
                {
                    matchedSignature = compact;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether text mentions an alias, with rules that tighten as the alias gets
        /// shorter. Compact length counts letters and digits only: 0 or 1 never matches, 2 goes to
        /// the line-by-line context check, up to 4 uppercase characters must be a standalone token,
        /// and anything else is matched as a whole-word phrase ignoring case and punctuation.
        /// </summary>
        private static bool CreatorTextContainsAlias(string text, string alias)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(alias)) return false;
            string compactAlias = Regex.Replace(alias, @"[^A-Za-z0-9]", "");
            if (compactAlias.Length < 3)
            {
                return compactAlias.Length == 2 && IsContextualShortCreatorAliasMatch(text, compactAlias);
            }

            // Codes containing any lowercase letter, such as "Bar", fall through to the phrase
            // check below instead.
            if (compactAlias.Length <= 4 && compactAlias.All(char.IsLetterOrDigit) && compactAlias.Any(char.IsLetter) && compactAlias.Where(char.IsLetter).All(char.IsUpper))
            {
                // Short uppercase aliases cannot be matched through a general
                // substring search: real DATs contain phrases such as TXTrack,
                // VTXTracks, SITRACKS, conversion, textures, and SUITEs.  Match
                // them only as a complete token.
                return Regex.IsMatch(text, @"(?<![A-Za-z0-9])" + Regex.Escape(compactAlias) + @"(?![A-Za-z0-9])", RegexOptions.CultureInvariant);
            }

            // Both sides become lowercase words joined by single spaces, and the text is padded so
            // its first and last words can match: alias "Area-23" gives "area 23", found in " made
            // by area 23 " for the text "Made by AREA 23.".
            string normalizedText = " " + Regex.Replace(text.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim() + " ";
            string normalizedAlias = Regex.Replace(alias.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
            // An alias with no letters or digits cannot match.
            if (normalizedAlias.Length == 0) return false;
            return normalizedText.Contains(" " + normalizedAlias + " ");
        }

        private static bool IsContextualShortCreatorAliasMatch(string text, string alias)
        {
            // A global search for a two-letter code would also match ordinary
            // words such as "...Tracks" or "satellite".  Accept a short alias
            // only when it is alone on a small line or appears beside a
            // credit/author/creator label.
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(alias) || alias.Length != 2) return false;

            // The alias must first appear as a standalone token with the same case. The line is
            // then accepted if it is just the code, the code plus "tracks", "team" plus the code,
            // if it has a credit label anywhere, or if "by" or "from" directly precedes the code.
            // "Track by: BR" passes the token test, and its normalized form "track by br" holds
            // the label "track by".
            string wordPattern = @"(?<![A-Za-z0-9])" + Regex.Escape(alias) + @"(?![A-Za-z0-9])";
            try
            {
                using (StringReader reader = new StringReader(text))
                {
                    string line;
                    int lines = 0;
                    // Only the first 6000 lines are examined, and blank lines or lines over 512
                    // characters are skipped, which bounds the work on large inputs.
                    while ((line = reader.ReadLine()) != null && lines++ < 6000)
                    {
                        if (line.Length == 0 || line.Length > 512) continue;
                        if (!Regex.IsMatch(line, wordPattern, RegexOptions.CultureInvariant)) continue;

                        string normalizedLine = Regex.Replace(line.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
                        string expected = alias.ToLowerInvariant();
                        if (normalizedLine == expected || normalizedLine == expected + " tracks" || normalizedLine == "team " + expected)
                            return true;

                        if (Regex.IsMatch(normalizedLine,
                            @"\b(?:creator|author|credits?|team|group|track maker|track builder|track designer|created by|made by|built by|designed by|design by|track by|original track by|converted by|conversion by|updated by|modified by|copyright)\b",
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                            return true;

                        // This test uses the raw line so a ':', '=' or '-' between "by" and the
                        // code is allowed.
                        if (Regex.IsMatch(line, @"(?i)\b(?:by|from)\s*[:=\-]?\s*" + wordPattern, RegexOptions.CultureInvariant))
                            return true;
                    }
                }
            }
            catch
            {
            }

            // Any exception from the reader or the regex ends the scan with no match.
            return false;
        }


        /// <summary>
        /// Looks for the creator in exactly one DAT file directly inside the folder: the one whose
        /// name without extension equals the folder name, otherwise the first by name ignoring
        /// case. Spellings are tried longest first, and those with fewer than three letters or
        /// digits are skipped, so two-letter codes never match through a DAT.
        /// </summary>
        private static bool TryMatchCreatorCandidateInDat(string folderPath, string creator, out string datFileName, out string matchedAlias)
        {
            datFileName = "";
            matchedAlias = "";
            try
            {
                // For a folder named Oval, Oval.dat sorts ahead of any other DAT file there.
                if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return false;

                string folder = Path.GetFileName(folderPath) ?? "";

                // Prefer the DAT that identifies the folder itself so unrelated
                // support DATs are less likely to control the credit.
                string[] dats = Directory.GetFiles(folderPath, "*.dat", SearchOption.TopDirectoryOnly)
                    .OrderBy(path => string.Equals(Path.GetFileNameWithoutExtension(path), folder, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                    .Take(1)
                    .ToArray();

                foreach (string datPath in dats)
                {
                    foreach (string alias in CreatorSearchAliases(creator))
                    {
                        string compactAlias = System.Text.RegularExpressions.Regex.Replace(alias ?? "", @"[^A-Za-z0-9]", "");
                        if (compactAlias.Length < 3) continue;
                        if (!BoundedDatContainsCreatorAlias(datPath, alias)) continue;

                        // Only the file name, not its full path, is reported.
                        datFileName = Path.GetFileName(datPath);
                        matchedAlias = alias;
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Errors while listing or reading files are swallowed and reported as no match.
            return false;
        }

        /// <summary>
        /// Scans at most two 262,144-byte windows of the file: the start and, for larger files, the
        /// end. A 1,000,000-byte file is read at offsets 0 and 737,856, each for 262,144 bytes; a
        /// file of 262,144 bytes or less is read once in full. The middle of a large file is not
        /// searched.
        /// </summary>
        private static bool BoundedDatContainsCreatorAlias(string path, string alias)
        {
            try
            {
                string compactAlias = System.Text.RegularExpressions.Regex.Replace(alias ?? "", @"[^A-Za-z0-9]", "");
                if (compactAlias.Length < 3) return false;

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long length = stream.Length;
                    if (length <= 0) return false;

                    List<long> offsets = new List<long>();
                    offsets.Add(0);
                    if (length > 262144L) offsets.Add(Math.Max(0L, length - 262144L));

                    foreach (long offset in offsets.Distinct())
                    {
                        stream.Position = offset;
                        int count = (int)Math.Min(262144L, length - offset);
                        byte[] buffer = new byte[count];
                        // Read may return fewer bytes than requested, so only the bytes actually
                        // read are decoded.
                        int read = stream.Read(buffer, 0, count);
                        if (read <= 0) continue;

                        // ASCII decoding turns bytes above 127 into '?', which the alias matchers
                        // treat as a separator.
                        string ansi = Encoding.ASCII.GetString(buffer, 0, read);
                        if (CreatorTextContainsAlias(ansi, alias)) return true;

                        if (read >= 4)
                        {
                            // The same bytes are also decoded as UTF-16 little-endian, cut to an
                            // even count, to find text stored as two-byte characters; windows
                            // under 4 bytes skip this.
                            string wide = Encoding.Unicode.GetString(buffer, 0, read - (read % 2));
                            if (CreatorTextContainsAlias(wide, alias)) return true;
                        }
                    }
                }
            }
            catch
            {
            }
            // Open or read errors count as no match.
            return false;
        }

        /// <summary>
        /// True for blank input or a value that is exactly one of the placeholder words in the
        /// pattern, such as "unknown", "unknown / needs review", "n/a" or "none", ignoring case;
        /// "Unknown author" is not matched because the whole value must equal a placeholder.
        /// </summary>
        private bool IsUnknownCreator(string value)
        {
            return string.IsNullOrWhiteSpace(value) || Regex.IsMatch(value, @"^(unknown(?: / needs review)?|other|n/?a|none|papyrus|nr2003)$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Turns a raw credit value into a display name, or "" when it does not look like one.
        /// Steps run in order: trim edge punctuation and quotes, turn underscores into spaces,
        /// collapse whitespace, check plausibility, strip trailing words and decade tags, drop
        /// quoted nicknames and "aka" clauses, then prefer a canonical maker name. " bar_tracks "
        /// becomes "bar tracks", then "bar", which maps to "BAR".
        /// </summary>
        private string CleanCreatorName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";

            string cleaned = value.Trim(' ', '-', ':', '.', '_', '\t', '\r', '\n', '"', '\'');
            cleaned = Regex.Replace(cleaned, @"[_]+", " ");
            cleaned = Regex.Replace(cleaned, @"\s+", " ");
            // Plausibility is checked before the removals too, so text such as a URL is rejected
            // rather than rewritten.
            if (!IsPlausibleCreatorName(cleaned)) return "";

            cleaned = Regex.Replace(cleaned, @"\s*(?:tracks?|track maker|trackmaster|archive|collection|downloads?)$", "", RegexOptions.IgnoreCase).Trim();
            // Removes a trailing decade such as "(1990s)", "(2000's)" or an unbracketed "1990s":
            // "Some Group (1990s)" becomes "Some Group".
            cleaned = Regex.Replace(cleaned, @"\s*\((?:19|20)\d0'?s?\)\s*$", "", RegexOptions.IgnoreCase).Trim();
            cleaned = Regex.Replace(cleaned, @"\s*(?:19|20)\d0'?s\s*$", "", RegexOptions.IgnoreCase).Trim();
            // A quoted nickname between two words is removed: 'Big "X" Team' becomes "Big Team"; a
            // quoted part at either end stays, since spaces are needed on both sides.
            cleaned = Regex.Replace(cleaned, @"\s+[""'](?:[^""']{1,24})[""']\s+", " ");
            // Everything from " aka " up to a comma, semicolon or vertical bar is dropped.
            cleaned = Regex.Replace(cleaned, @"\s+aka\s+[^,;|]+", "", RegexOptions.IgnoreCase).Trim();
            cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();

            string known = NormalizeKnownCreatorAlias(cleaned);
            if (!string.IsNullOrWhiteSpace(known)) return known;

            if (Regex.IsMatch(cleaned, @"^(unknown|other|n/?a|none|papyrus|nr2003)$", RegexOptions.IgnoreCase)) return "";
            // The second check covers text shortened by the removals, such as a value cut down to
            // a single letter.
            if (!IsPlausibleCreatorName(cleaned)) return "";
            return cleaned;
        }

        /// <summary>
        /// Rejects text that reads like a sentence, a rule line or a credit note rather than a
        /// name. Accepted values are 2 to 64 characters after trimming, contain a letter, hold no
        /// URL, '@', semicolon or " | ", contain none of the listed credit words, use fewer than
        /// two filler words, and have 1 to 9 words. "textures from the original pack" fails on
        /// "textures"; "The Team That Built This" fails on the filler count.
        /// </summary>
        private static bool IsPlausibleCreatorName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string trimmed = value.Trim();
            if (trimmed.Length < 2 || trimmed.Length > 64) return false;
            if (!Regex.IsMatch(trimmed, @"[A-Za-z]")) return false;
            if (Regex.IsMatch(trimmed, @"^[=*_#~\-\s]+$")) return false;
            if (Regex.IsMatch(trimmed, @"https?://|www\.|@", RegexOptions.IgnoreCase)) return false;
            if (Regex.IsMatch(trimmed, @"\b(?:thanks?|credit|objects?|textures?|crowds?|hauler|using|used|permission|local|special|help|assistance|provided|sponsors?|logos?|models?)\b", RegexOptions.IgnoreCase)) return false;
            if (trimmed.Contains("===") || trimmed.Contains("---") || trimmed.Contains("***")) return false;
            if (trimmed.Count(c => c == ';') > 0 || trimmed.Contains(" | ")) return false;
            if (Regex.Matches(trimmed, @"\b(?:for|from|with|the|this|that|which|using|original)\b", RegexOptions.IgnoreCase).Count >= 2) return false;

            // Words are letter/digit runs that may include one apostrophe or hyphen join, so
            // "it's" and "BB-MC" count as one word each.
            int words = Regex.Matches(trimmed, @"[A-Za-z0-9]+(?:['-][A-Za-z0-9]+)?").Count;
            if (words == 0 || words > 9) return false;
            return true;
        }

        private string NormalizeCreatorForFilter(string value)
        {
            // Returns CleanCreatorName's result unchanged, so values passed here get the same
            // cleaning and canonical mapping as any other cleaned name.
            return CleanCreatorName(value);
        }

        /// <summary>
        /// Builds a key for loose comparison: lowercase, remove the whole words "the", "track(s)",
        /// "trackmaker", "production(s)", "design(s)" and "studio(s)", then drop every character
        /// that is not a letter or digit. Words are removed before punctuation, so "The BAR-Tracks
        /// Studio" becomes "bar". Null gives "".
        /// </summary>
        private static string CreatorComparisonKey(string value)
        {
            string key = (value ?? "").ToLowerInvariant();
            key = Regex.Replace(key, @"\b(the|tracks?|trackmaker|productions?|designs?|studios?)\b", "");
            key = Regex.Replace(key, @"[^a-z0-9]+", "");
            return key;
        }

        #endregion
    }
}
