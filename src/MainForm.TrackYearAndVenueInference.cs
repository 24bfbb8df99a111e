/*
 * Infers a track's year, a short label of layout differences, and a canonical venue name from
 * folder names, track names and INI metadata, then reconciles venues across a whole track library.
 * DetectTrackYear tries four-digit years before two-digit ones, using the Extract helpers and
 * ExpandTwoDigitYear. Venue text passes through HumanizeFolderName, StripAppendedFolderLabel and
 * NormalizeVenueText into InferCanonicalVenue, whose ordered keyword rules fall back to a suffix
 * cut and SimplifyVenueDisplayName. ResolveTrackManagerFacilityVenues first assigns each row a
 * venue, then merges venue groups that CanAutoMergeFacilityGroups accepts, rewriting Venue,
 * confidence and reason on the shared TrackLibraryRow objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Returns the first year found in this order: a four-digit year in the folder; for each
        /// year key in turn, a four-digit and then any two-digit year; a four-digit year in any
        /// name key; a two-digit year with letters nearby in the name keys, then in the folder;
        /// otherwise "Unknown". Example: folder "daytona" and track_year "05" give "2005". A
        /// track_name of "Daytona 2k5" alone gives "Unknown", because "2k5" has no standalone pair
        /// of digits.
        /// </summary>
        private static string DetectTrackYear(string folder, IniData data)
        {
            string explicitYear = ExtractFourDigitYear(folder);
            if (explicitYear != null)
            {
                return explicitYear;
            }

            if (data != null)
            {
                string[] dataValues = new[] { data.Get("track_year"), data.Get("layout_year"), data.Get("season_year"), data.Get("represented_year") };
                foreach (string value in dataValues)
                {
                    explicitYear = ExtractFourDigitYear(value);
                    if (explicitYear != null)
                    {
                        return explicitYear;
                    }

                    // Year keys accept any standalone two-digit number, while the name keys below
                    // also need letters near the number.
                    explicitYear = ExtractTwoDigitTrackYear(value);
                    if (explicitYear != null)
                    {
                        return explicitYear;
                    }
                }

                string[] metadataValues = new[] { data.Get("track_name"), data.Get("track_name_short"), data.Get("track_version"), data.Get("track_description") };
                foreach (string value in metadataValues)
                {
                    explicitYear = ExtractFourDigitYear(value);
                    if (explicitYear != null)
                    {
                        return explicitYear;
                    }
                }

                // This is a separate second loop, so a four-digit year in any name key beats a
                // two-digit year in an earlier key.
                foreach (string value in metadataValues)
                {
                    explicitYear = ExtractNamedTwoDigitTrackYear(value);
                    if (explicitYear != null)
                    {
                        return explicitYear;
                    }
                }
            }

            // The folder's two-digit year is the last resort, tried only after all metadata.
            explicitYear = ExtractNamedTwoDigitTrackYear(folder);
            return explicitYear ?? "Unknown";
        }

        private static string ExtractFourDigitYear(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // The lookarounds reject a digit on either side, so "12005" gives no match while
            // "Bristol_2005" gives "2005". Only 1900 to 2099 can match, and the first match in the
            // text wins.
            Match match = Regex.Match(text, @"(?<!\d)(19\d{2}|20\d{2})(?!\d)");
            return match.Success ? match.Value : null;
        }

        private static string ExtractNamedTwoDigitTrackYear(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            MatchCollection matches = Regex.Matches(text, @"(?<!\d)(\d{2})(?!\d)");
            // Walks the matches from last to first, so the rightmost usable number wins. Example:
            // "Cup 98 rev 05" yields "2005", not "1998".
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                Match match = matches[i];
                // The window reaches up to 40 characters on each side of the number. A number
                // counts only if that window holds an ASCII letter, so a bare "05" is skipped
                // while "Night 05" is accepted.
                int contextStart = Math.Max(0, match.Index - 40);
                int contextEnd = Math.Min(text.Length, match.Index + match.Length + 40);
                string context = text.Substring(contextStart, contextEnd - contextStart);
                if (!Regex.IsMatch(context, @"[A-Za-z]"))
                {
                    continue;
                }

                string expanded = ExpandTwoDigitYear(match.Groups[1].Value);
                if (expanded != null)
                {
                    return expanded;
                }
            }

            return null;
        }

        private static string ExtractTwoDigitTrackYear(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Same right-to-left scan as the named variant, but with no letter requirement, so a
            // bare "05" is accepted.
            MatchCollection matches = Regex.Matches(text, @"(?<!\d)(\d{2})(?!\d)");
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                string expanded = ExpandTwoDigitYear(matches[i].Groups[1].Value);
                if (expanded != null)
                {
                    return expanded;
                }
            }

            return null;
        }

        private static string ExpandTwoDigitYear(string value)
        {
            int parsed;
            if (!int.TryParse(value, out parsed))
            {
                return null;
            }

            // The pivot is 40: "40" to "99" become 1940 to 1999, and "00" to "39" become 2000 to
            // 2039. For example, "05" becomes 2005 and "97" becomes 1997.
            int expanded = parsed >= 40 ? 1900 + parsed : 2000 + parsed;
            // Years more than two past the current year are rejected. For example, "35" (2035)
            // counts only once the current year is 2033 or later.
            if (expanded < 1940 || expanded > DateTime.Today.Year + 2)
            {
                return null;
            }

            return expanded.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Builds a " • "-joined label from keywords in the lowercased folder plus track name. It
        /// holds at most one of road course, dirt or oval, at most one of night or day, then layout
        /// and status tags. trackType is used only when no keyword matched, and a known year always
        /// goes first. Example: folder "bristol_n", name "Bristol", year "2005" and a non-dirt
        /// surface give "2005 version • Night".
        /// </summary>
        private string DescribeTrackDifferences(string folder, string trackName, string trackType, string year, string surface = null)
        {
            string text = (folder + " " + trackName).ToLowerInvariant();
            List<string> parts = new List<string>();
            // Roval is tested before surface and plain "oval", because "roval" also contains
            // "oval".
            if (text.Contains("roval") || text.Contains("road course") || text.Contains("roadcourse"))
            {
                parts.Add("Roval / road course");
            }
            else if (string.Equals(NormalizeTrackSurface(surface), "Dirt", StringComparison.OrdinalIgnoreCase))
            {
                parts.Add("Dirt");
            }
            else if (text.Contains("oval"))
            {
                parts.Add("Oval");
            }

            // Matches "n" or "night" as a separate token, so a folder such as "bristol_n" counts
            // as night. "day" or "daytime" must stand as a word of its own, so "Daytona" gives no
            // Day label.
            if (text.Contains("night") || Regex.IsMatch(text, @"(?:^|[ _-])n(?:ight)?(?:$|[ _-])"))
            {
                parts.Add("Night");
            }
            else if (Regex.IsMatch(text, @"(?<![a-z])day(?:time)?(?![a-z])"))
            {
                parts.Add("Day");
            }
            if (text.Contains("short") && !parts.Any(p => p.IndexOf("short", StringComparison.OrdinalIgnoreCase) >= 0)) parts.Add("Short layout");
            if (text.Contains("long") && !parts.Any(p => p.IndexOf("long", StringComparison.OrdinalIgnoreCase) >= 0)) parts.Add("Long layout");
            if (text.Contains("old") || text.Contains("classic") || text.Contains("historic")) parts.Add("Historic layout");
            // "rev" must stand as its own token, so "reverse" adds nothing; "revamped" matches
            // anywhere.
            if (text.Contains("revamped") || Regex.IsMatch(text, @"(?:^|[ _-])rev(?:$|[ _-])")) parts.Add("Revamped");
            if (text.Contains("beta")) parts.Add("Beta");

            // trackType fills in only when no keyword matched and it differs from the unknown-type
            // marker.
            if (parts.Count == 0 && !string.IsNullOrWhiteSpace(trackType) && !string.Equals(trackType, UnknownManagerTrackType, StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(trackType);
            }

            if (!string.IsNullOrWhiteSpace(year) && !string.Equals(year, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                // The year is inserted after the trackType check, so a year alone gives "2005
                // version" rather than "Standard version".
                parts.Insert(0, year + " version");
            }

            if (parts.Count == 0) return "Standard version";
            // Distinct drops repeats that differ only by case and keeps first-seen order.
            return string.Join(" • ", parts.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns an empty string for the listed canonical venues, whose aliases are not shown.
        /// Otherwise it joins the distinct non-blank VenueName values with " | ", but only when
        /// there are at least two. Example: rows named "Charlotte Motor Speedway" and "Lowe's Motor
        /// Speedway" give both names joined.
        /// </summary>
        private string GetVisibleVenueAliases(string venue, IEnumerable<TrackLibraryRow> rows)
        {
            if (string.Equals(venue, "Bristol", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(venue, "Atlanta", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(venue, "Phoenix", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(venue, "Rockingham", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(venue, "New Hampshire", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(venue, "Autódromo Hermanos Rodríguez", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            List<string> aliases = rows.Select(row => row.VenueName).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (aliases.Count <= 1) return "";
            return string.Join(" | ", aliases);
        }

        private string HumanizeFolderName(string value)
        {
            // value must not be null; the callers here pass value ?? "". Example:
            // "Bristol__night-2005" becomes "Bristol night 2005".
            string normalized = value.Replace('_', ' ').Replace('-', ' ');
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
            return normalized;
        }

        private static void NormalizeKnownCreatorAffixesForManager(TrackLibraryRow row)
        {
            if (row == null)
            {
                return;
            }

            // The folder prefix test is case-sensitive, so only an upper-case "BAR" followed by
            // separators counts, while the strip itself ignores case.
            bool isBar = string.Equals(NormalizeKnownCreatorAlias(row.Creator), "BAR", StringComparison.OrdinalIgnoreCase);
            bool folderStartsWithBar = Regex.IsMatch(row.Folder ?? "", @"^BAR(?:[_\-\s]+)", RegexOptions.CultureInvariant);
            if (isBar || folderStartsWithBar)
            {
                // Each field is stripped on its own. A field without the prefix, or a null field,
                // comes back unchanged.
                row.Venue = StripBarCreatorPrefixCaseInsensitive(row.Venue);
                row.VenueName = StripBarCreatorPrefixCaseInsensitive(row.VenueName);
                row.TrackVersion = StripBarCreatorPrefixCaseInsensitive(row.TrackVersion);
            }

            bool isApt = string.Equals(NormalizeKnownCreatorAlias(row.Creator), "Action Packed Tracks (APT)", StringComparison.OrdinalIgnoreCase);
            // The APT folder test ignores case and needs APT at the very end, either alone or
            // after a separator.
            bool folderEndsWithApt = Regex.IsMatch(row.Folder ?? "", @"(?:^|[_\-\s])APT$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (isApt || folderEndsWithApt)
            {
                row.Venue = StripAptCreatorSuffix(row.Venue);
                row.VenueName = StripAptCreatorSuffix(row.VenueName);
                row.TrackVersion = StripAptCreatorSuffix(row.TrackVersion);
            }
        }

        private static string StripBarCreatorPrefixCaseInsensitive(string value)
        {
            // At least one character must follow the separators. "bar - Martinsville" gives
            // "Martinsville", while "BAR_" alone is returned unchanged.
            Match match = Regex.Match(value ?? "", @"^BAR(?:[_\-\s]+)(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return value;
            }
            return Regex.Replace(match.Groups[1].Value, @"\s+", " ").Trim();
        }

        private static string StripAptCreatorSuffix(string value)
        {
            // The lazy prefix lets the separator run absorb all of "_-_", so "Kansas_-_APT" gives
            // "Kansas".
            Match match = Regex.Match(value ?? "", @"^(.+?)(?:[_\-\s]+)APT$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return value;
            }
            return Regex.Replace(match.Groups[1].Value, @"\s+", " ").Trim();
        }

        /// <summary>
        /// venueName is always returned with whitespace collapsed, even when the result is false
        /// and nothing was stripped. A BAR prefix is tried first, case-sensitively, then an APT
        /// suffix in any case. Example: "BAR  Dover" gives "Dover", creator "BAR" and true.
        /// </summary>
        private static bool TryStripKnownCreatorAffixFromVenue(string value, out string venueName, out string creatorName)
        {
            venueName = Regex.Replace(value ?? "", @"\s+", " ").Trim();
            creatorName = "";
            if (venueName.Length == 0)
            {
                return false;
            }

            Match barMatch = Regex.Match(venueName, @"^BAR(?:[_\-\s]+)(.+)$", RegexOptions.CultureInvariant);
            if (barMatch.Success)
            {
                string stripped = Regex.Replace(barMatch.Groups[1].Value, @"\s+", " ").Trim();
                if (stripped.Length == 0)
                {
                    return false;
                }
                venueName = stripped;
                creatorName = "BAR";
                return true;
            }

            Match aptMatch = Regex.Match(venueName, @"^(.+?)(?:[_\-\s]+)APT$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!aptMatch.Success)
            {
                return false;
            }

            string strippedApt = Regex.Replace(aptMatch.Groups[1].Value, @"\s+", " ").Trim();
            if (strippedApt.Length == 0)
            {
                return false;
            }

            venueName = strippedApt;
            creatorName = "Action Packed Tracks (APT)";
            return true;
        }

        private string InferCanonicalVenue(string trackName, string folderName)
        {
            string normalizedTrackName = HumanizeFolderName(trackName ?? "");
            string normalizedFolderName = HumanizeFolderName(folderName ?? "");
            // Strips the folder label from the end of the track name, so the suffix and fallback
            // steps below see only the venue part. If nothing remains, the track name is used, and
            // then the folder name.
            string normalized = StripAppendedFolderLabel(normalizedTrackName, normalizedFolderName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = normalizedTrackName;
            }
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = normalizedFolderName;
            }
            // The keyword rules test both names together after accents are removed and punctuation
            // is turned into spaces. So "Lowe's" is matched as "lowe s" and "Rodríguez" as
            // "rodriguez".
            string combinedNormalized = NormalizeVenueText(normalizedTrackName + " " + normalizedFolderName);

            // The first matching rule wins, so order matters. More specific names, such as Atlanta
            // Thunder Ring and Indianapolis Raceway Park, are tested before Atlanta and
            // Indianapolis.
            if (ContainsAny(combinedNormalized, "autodromo hermanos rodriguez", "hermanos rodriguez", "mexico city 2k7", "mexico oval") ||
                Regex.IsMatch(combinedNormalized, @"\bahr\b"))
            {
                return "Autódromo Hermanos Rodríguez";
            }
            if (ContainsAny(combinedNormalized, "autodromo nazionale monza", "autodromo di monza", "monza circuit") ||
                Regex.IsMatch(combinedNormalized, @"\bmonza\b"))
            {
                return "Monza";
            }
            if (ContainsAny(combinedNormalized, "autodromo enzo e dino ferrari", "enzo e dino ferrari") ||
                Regex.IsMatch(combinedNormalized, @"\bimola\b"))
            {
                return "Imola";
            }
            if (ContainsAny(combinedNormalized, "autodromo jose carlos pace", "jose carlos pace") ||
                Regex.IsMatch(combinedNormalized, @"\binterlagos\b"))
            {
                return "Interlagos";
            }
            if (combinedNormalized.Contains("atlanta thunder ring")) return "Atlanta Thunder Ring";
            if (Regex.IsMatch(combinedNormalized, @"(?:^| )oswego(?: speedway)?(?: |$)")) return "Oswego";
            if (Regex.IsMatch(combinedNormalized, @"(?:^| )old spice(?: |$)")) return "Old Spice";
            // The optional tag lets "atlanta05", "atlantabr" and "atlantamb" match as Atlanta,
            // while the word boundary rejects other run-on words.
            if (ContainsAny(combinedNormalized, "atlanta motor speedway", "atlanta international raceway") ||
                Regex.IsMatch(combinedNormalized, @"\batlanta(?:05|br|mb)?\b")) return "Atlanta";
            if (combinedNormalized.Contains("bristol")) return "Bristol";
            if (ContainsAny(combinedNormalized, "lowes motor speedway", "lowe s motor speedway", "charlotte motor speedway", "charlotte roval")) return "Charlotte";
            if (ContainsAny(combinedNormalized, "sears point", "infineon", "sonoma")) return "Sonoma";
            if (ContainsAny(combinedNormalized, "phoenix international raceway", "phoenix raceway", "ism raceway") || Regex.IsMatch(combinedNormalized, @"\b(?:pir)\b")) return "Phoenix";
            if (ContainsAny(combinedNormalized, "auto club speedway", "california speedway", "fontana")) return "Auto Club";
            if (ContainsAny(combinedNormalized, "north carolina speedway", "rockingham speedway", "rockingham raceway")) return "Rockingham";
            if (ContainsAny(combinedNormalized, "gateway international raceway", "world wide technology raceway", "wwt raceway")) return "Gateway";
            if (ContainsAny(combinedNormalized, "new hampshire international speedway", "new hampshire motor speedway") || Regex.IsMatch(combinedNormalized, @"\b(?:nhis)\b")) return "New Hampshire";
            if (ContainsAny(combinedNormalized, "indianapolis raceway park", "lucas oil indianapolis raceway park") || Regex.IsMatch(combinedNormalized, @"\b(?:irp)\b")) return "Indianapolis Raceway Park";
            if (ContainsAny(combinedNormalized, "indianapolis motor speedway", "brickyard")) return "Indianapolis";
            if (ContainsAny(combinedNormalized, "las vegas motor speedway", "las vegas")) return "Las Vegas";
            if (ContainsAny(combinedNormalized, "watkins glen international", "watkins glen")) return "Watkins Glen";
            if (ContainsAny(combinedNormalized, "circuit de spa francorchamps", "spa francorchamps", "spa-francorchamps", "circuit de francorchamps", "francorchamps") ||
                Regex.IsMatch(combinedNormalized, @"\bspa\b")) return "Spa-Francorchamps";
            if (ContainsAny(combinedNormalized, "suzuka international racing course", "suzuka circuit", "suzuka")) return "Suzuka";
            if (ContainsAny(combinedNormalized, "north wilkesboro speedway", "north wilkesboro")) return "North Wilkesboro";
            if (ContainsAny(combinedNormalized, "darlington raceway", "darlington")) return "Darlington";
            if (ContainsAny(combinedNormalized, "daytona international speedway", "daytona")) return "Daytona";
            if (ContainsAny(combinedNormalized, "talladega superspeedway", "alabama international motor speedway", "talladega")) return "Talladega";
            if (ContainsAny(combinedNormalized, "martinsville speedway", "martinsville")) return "Martinsville";
            if (ContainsAny(combinedNormalized, "richmond international raceway", "richmond raceway", "richmond fairgrounds")) return "Richmond";
            if (ContainsAny(combinedNormalized, "michigan international speedway", "michigan speedway")) return "Michigan";
            if (ContainsAny(combinedNormalized, "pocono raceway", "pocono international raceway")) return "Pocono";
            // Both speedway names pass the first test; "texas world" then decides between the two
            // labels.
            if (ContainsAny(combinedNormalized, "texas motor speedway", "texas world speedway")) return combinedNormalized.Contains("texas world") ? "Texas World" : "Texas";
            // Matched at a word start, so "Arkansas" is not taken for Kansas.
            if (Regex.IsMatch(combinedNormalized, @"\bkansas")) return "Kansas";
            if (ContainsAny(combinedNormalized, "iowa speedway", "iowa")) return "Iowa";
            if (ContainsAny(combinedNormalized, "milwaukee mile", "milwaukee")) return "Milwaukee";
            if (ContainsAny(combinedNormalized, "chicagoland speedway", "chicagoland")) return "Chicagoland";

            // When no rule matched, keeps the shortest leading text that ends in a venue-type
            // word. It uses the stripped name, not the combined text. Example: "Kentucky Speedway
            // 2005" gives "Kentucky Speedway", which is then title-cased.
            Match suffixMatch = Regex.Match(normalized, @"^(.+?\b(?:Motor Speedway|International Speedway|International Raceway|Superspeedway|Speedway|Raceway|Race Course|Road Course|Street Circuit|Motorsports Park|Motorsport Park|Motorplex|Fairgrounds|Dirt Track|Circuit)\b)", RegexOptions.IgnoreCase);
            if (suffixMatch.Success)
            {
                return SimplifyVenueDisplayName(suffixMatch.Groups[1].Value);
            }

            string fallback = normalized;
            // Removes standalone four-digit years from 1900 to 2099 before the tag words.
            fallback = Regex.Replace(fallback, @"(?<!\d)(?:19|20)\d{2}(?!\d)", " ");
            // Removes session, version, series and endurance tags as whole words. Example:
            // "Rockford 2k5 Night" reduces to "Rockford".
            fallback = Regex.Replace(fallback, @"\b(?:2k\d|day|night|nite|dusk|lights|revamped|rev|event\s*\d+|beta|final|update|updated|version|v\d+(?:\.\d+)*|layout|short|long|gtp|gns|cts|cup|pta|trans[ -]?am|imsa|wec|endurance|24\s*(?:h|hr|hrs|hour|hours))\b", " ", RegexOptions.IgnoreCase);
            fallback = Regex.Replace(fallback, @"\s+", " ").Trim(new char[] { ' ', '-', '_' });
            // If everything was removed, ToVenueDisplayName turns the empty text into "Unknown
            // Venue".
            fallback = SimplifyVenueDisplayName(fallback);
            return fallback;
        }
        /// <summary>
        /// Removes the longest run of trailing tokens that the track name shares with the folder
        /// name. Tokens are compared after NormalizeVenueText, ignoring case. If either input is
        /// blank, the whitespace-collapsed track name is returned unchanged.
        /// </summary>
        private string StripAppendedFolderLabel(string trackName, string folderName)
        {
            string normalizedTrackName = Regex.Replace(trackName ?? "", @"\s+", " ").Trim();
            string normalizedFolderName = Regex.Replace(folderName ?? "", @"\s+", " ").Trim();
            if (normalizedTrackName.Length == 0 || normalizedFolderName.Length == 0)
            {
                return normalizedTrackName;
            }

            string[] trackTokens = TokenizeVenueText(normalizedTrackName);
            string[] folderTokens = TokenizeVenueText(normalizedFolderName);
            if (trackTokens.Length == 0 || folderTokens.Length == 0)
            {
                return normalizedTrackName;
            }

            int commonSuffix = 0;
            // The cap is one fewer than the number of track tokens, so at least one track token
            // always survives the loop's match.
            int maxSuffix = Math.Min(trackTokens.Length - 1, folderTokens.Length);
            // The loop keeps the longest matching length. Example: track "Bristol Motor Speedway
            // Bristol Night" and folder "bristol_night" match at lengths 1 and 2, leaving "bristol
            // motor speedway".
            for (int suffixLength = 1; suffixLength <= maxSuffix; suffixLength++)
            {
                bool allMatch = true;
                for (int offset = 0; offset < suffixLength; offset++)
                {
                    if (!string.Equals(trackTokens[trackTokens.Length - suffixLength + offset], folderTokens[folderTokens.Length - suffixLength + offset], StringComparison.OrdinalIgnoreCase))
                    {
                        allMatch = false;
                        break;
                    }
                }
                if (allMatch)
                {
                    commonSuffix = suffixLength;
                }
            }

            string normalizedTrackTokens = string.Join(" ", trackTokens);
            string normalizedFolderTokens = string.Join(" ", folderTokens);
            // Also accepts the whole folder as the trailing text of the track name.
            if (normalizedTrackTokens.EndsWith(" " + normalizedFolderTokens, StringComparison.OrdinalIgnoreCase))
            {
                commonSuffix = Math.Max(commonSuffix, folderTokens.Length);
            }

            if (commonSuffix <= 0)
            {
                return normalizedTrackName;
            }

            // The result is rebuilt from the normalized tokens, so it is lower case and free of
            // accents and punctuation; later title-casing restores the display form.
            string stripped = string.Join(" ", trackTokens.Take(trackTokens.Length - commonSuffix));
            return stripped.Length > 0 ? stripped : normalizedTrackName;
        }

        private string[] TokenizeVenueText(string value)
        {
            return NormalizeVenueText(value).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private string NormalizeVenueText(string value)
        {
            // FormD splits accented letters into a base letter plus a non-spacing mark, which is
            // then dropped. Every other non-alphanumeric character becomes a space. Example:
            // "Autódromo Hermanos Rodríguez!" becomes "autodromo hermanos rodriguez".
            string formD = (value ?? "").Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            foreach (char ch in formD)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
            }

            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        private bool ContainsAny(string value, params string[] terms)
        {
            foreach (string term in terms)
            {
                // value must be non-null. The match is a case-insensitive substring test, so a
                // term can match inside a longer word.
                if (value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private string SimplifyVenueDisplayName(string value)
        {
            // Title-cases the text first, then maps any display name that contains a known key to
            // its short canonical label. The first rule that matches wins. Example: "Charlotte
            // Motor Speedway" gives "Charlotte".
            string normalized = ToVenueDisplayName(value);
            string normalizedKey = NormalizeVenueText(normalized);
            if (normalizedKey.Contains("atlanta motor speedway") || normalizedKey.Contains("atlanta international raceway")) return "Atlanta";
            if (normalizedKey.Contains("bristol")) return "Bristol";
            if (normalizedKey.Contains("charlotte") || normalizedKey.Contains("lowe s")) return "Charlotte";
            if (normalizedKey.Contains("daytona")) return "Daytona";
            if (normalizedKey.Contains("talladega") || normalizedKey.Contains("alabama international")) return "Talladega";
            if (normalizedKey.Contains("darlington")) return "Darlington";
            if (normalizedKey.Contains("martinsville")) return "Martinsville";
            if (normalizedKey.Contains("richmond")) return "Richmond";
            if (normalizedKey.Contains("michigan")) return "Michigan";
            if (normalizedKey.Contains("pocono")) return "Pocono";
            if (normalizedKey.Contains("phoenix") || normalizedKey.Contains("ism raceway")) return "Phoenix";
            if (normalizedKey.Contains("rockingham") || normalizedKey.Contains("north carolina speedway")) return "Rockingham";
            if (normalizedKey.Contains("sonoma") || normalizedKey.Contains("sears point") || normalizedKey.Contains("infineon")) return "Sonoma";
            if (normalizedKey.Contains("watkins glen")) return "Watkins Glen";
            // Only the exact text "spa" counts here, so "spa" inside a longer name is left alone.
            if (normalizedKey.Contains("francorchamps") || normalizedKey == "spa") return "Spa-Francorchamps";
            if (normalizedKey.Contains("autodromo nazionale monza") || Regex.IsMatch(normalizedKey, @"(?:^| )monza(?: |$)")) return "Monza";
            if (normalizedKey.Contains("enzo e dino ferrari") || Regex.IsMatch(normalizedKey, @"(?:^| )imola(?: |$)")) return "Imola";
            if (normalizedKey.Contains("jose carlos pace") || Regex.IsMatch(normalizedKey, @"(?:^| )interlagos(?: |$)")) return "Interlagos";
            if (normalizedKey.Contains("suzuka")) return "Suzuka";
            if (normalizedKey.Contains("new hampshire")) return "New Hampshire";
            if (normalizedKey.Contains("las vegas")) return "Las Vegas";
            if (normalizedKey.Contains("indianapolis motor speedway")) return "Indianapolis";
            if (normalizedKey.Contains("autodromo hermanos rodriguez")) return "Autódromo Hermanos Rodríguez";
            return normalized;
        }

        private string ToVenueDisplayName(string value)
        {
            string normalized = HumanizeFolderName(value ?? "");
            if (normalized.Length == 0) return "Unknown Venue";
            // Lower-casing first matters because TextInfo.ToTitleCase leaves all-capital words
            // untouched. So "BRISTOL motor" becomes "Bristol Motor". The casing rules follow the
            // current culture.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(normalized.ToLowerInvariant());
        }

        private string InferVenueName(string name, string canonicalVenue)
        {
            // Only Bristol and Charlotte get a longer facility name, chosen by phrases in the raw
            // lowercased name. Charlotte defaults to "Charlotte Motor Speedway" unless "lowes" or
            // "lowe's" appears.
            string lower = (name ?? "").ToLowerInvariant();
            if (string.Equals(canonicalVenue, "Bristol", StringComparison.OrdinalIgnoreCase))
            {
                if (lower.Contains("bristol international speedway")) return "Bristol International Speedway";
                if (lower.Contains("bristol motor speedway")) return "Bristol Motor Speedway";
                return "Bristol";
            }
            if (string.Equals(canonicalVenue, "Charlotte", StringComparison.OrdinalIgnoreCase))
            {
                if (lower.Contains("lowes") || lower.Contains("lowe's")) return "Lowe's Motor Speedway";
                return "Charlotte Motor Speedway";
            }
            return canonicalVenue;
        }

        private string RepairKnownManagerVenueAlias(TrackLibraryRow row)
        {
            if (row == null)
            {
                return "Unknown Venue";
            }

            // string.Join treats null fields as empty. The folder is passed twice, so
            // StripAppendedFolderLabel can cut it off the end of the combined text before the
            // fallback steps.
            string combined = string.Join(" ", new string[] { row.VenueName, row.TrackVersion, row.Folder });
            string inferred = InferCanonicalVenue(combined, row.Folder);
            // A result of "Unknown Venue" means no usable name was inferred, so the row's existing
            // Venue is used instead.
            if (!string.IsNullOrWhiteSpace(inferred) && !string.Equals(inferred, "Unknown Venue", StringComparison.OrdinalIgnoreCase))
            {
                return CollapseRepeatedVenueName(inferred);
            }

            string fallback = CollapseRepeatedVenueName(row.Venue);
            return string.IsNullOrWhiteSpace(fallback) ? "Unknown Venue" : fallback;
        }

        /// <summary>
        /// Runs in two passes over the same row objects. First, each non-null row gets a Venue: a
        /// known facility is marked "Known", and anything else gets an alias-repaired name marked
        /// "Normal". Then venue groups that CanAutoMergeFacilityGroups pairs up are joined, and
        /// every row in a joined group is moved to one preferred label.
        /// </summary>
        private void ResolveTrackManagerFacilityVenues(IList<TrackLibraryRow> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            foreach (TrackLibraryRow row in rows)
            {
                if (row != null)
                {
                    string knownVenue;
                    string reason;
                    if (TryResolveKnownPhysicalFacility(row, out knownVenue, out reason))
                    {
                        row.Venue = knownVenue;
                        row.VenueResolutionConfidence = "Known";
                        row.VenueResolutionReason = reason;
                    }
                    else
                    {
                        row.Venue = RepairKnownManagerVenueAlias(row);
                        row.VenueResolutionConfidence = "Normal";
                        row.VenueResolutionReason = "Canonical name normalization";
                    }
                }
            }

            // Groups rows by Venue, ignoring case. Each group key keeps the casing of the first
            // row seen.
            Dictionary<string, VenueFacilitySignature> signaturesByVenue = rows
                .Where(row => row != null && !string.IsNullOrWhiteSpace(row.Venue))
                .GroupBy(row => row.Venue, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => BuildVenueFacilitySignature(group.Key, group.ToList()), StringComparer.OrdinalIgnoreCase);

            // With fewer than two venues there is nothing to merge, so the first-pass results
            // stand.
            if (signaturesByVenue.Count < 2)
            {
                return;
            }

            // parents starts with each venue as its own root. UnionVenueFacilityRoots links the
            // pairs that are accepted, and FindVenueFacilityRoot later maps each venue to the root
            // of its joined set.
            Dictionary<string, string> parents = signaturesByVenue.Keys.ToDictionary(key => key, key => key, StringComparer.OrdinalIgnoreCase);
            // Sorting makes the pair order fixed between runs. The nested loops compare each
            // unordered pair of venues once.
            List<string> venueKeys = signaturesByVenue.Keys.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();

            for (int i = 0; i < venueKeys.Count; i++)
            {
                for (int j = i + 1; j < venueKeys.Count; j++)
                {
                    string reason;
                    if (!CanAutoMergeFacilityGroups(signaturesByVenue[venueKeys[i]], signaturesByVenue[venueKeys[j]], out reason))
                    {
                        continue;
                    }

                    UnionVenueFacilityRoots(parents, venueKeys[i], venueKeys[j]);
                }
            }

            Dictionary<string, List<string>> components = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string venueKey in venueKeys)
            {
                string root = FindVenueFacilityRoot(parents, venueKey);
                List<string> members;
                if (!components.TryGetValue(root, out members))
                {
                    members = new List<string>();
                    components[root] = members;
                }
                members.Add(venueKey);
            }

            // Only sets with two or more venues are rewritten; single venues keep their first-pass
            // values.
            foreach (List<string> component in components.Values.Where(component => component.Count > 1))
            {
                string preferred = ChoosePreferredFacilityVenueLabel(component, signaturesByVenue);
                // The anchors text lists the other merged venue names in sorted order and is used
                // in the reason for rows already at the preferred label.
                string anchors = string.Join(" | ", component.Where(name => !string.Equals(name, preferred, StringComparison.OrdinalIgnoreCase)).OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
                foreach (string venueName in component)
                {
                    foreach (TrackLibraryRow row in signaturesByVenue[venueName].Rows)
                    {
                        // Rows under another label move to the preferred one with "High"
                        // confidence. Rows already at the preferred label are raised to "High"
                        // only if they were "Normal", so "Known" rows keep their confidence and
                        // reason.
                        if (!string.Equals(row.Venue, preferred, StringComparison.OrdinalIgnoreCase))
                        {
                            row.Venue = preferred;
                            row.VenueResolutionConfidence = "High";
                            row.VenueResolutionReason = "Same normalized location + matching length + strong venue-name evidence; merged with " + preferred;
                        }
                        else if (row.VenueResolutionConfidence == "Normal")
                        {
                            row.VenueResolutionConfidence = "High";
                            row.VenueResolutionReason = "Facility anchor for high-confidence merge: " + anchors;
                        }
                    }
                }
            }
        }
    }
}
