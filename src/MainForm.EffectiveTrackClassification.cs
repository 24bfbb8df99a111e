/*
 * Decides a track's effective type, surface and fantasy flag, and uses those results to filter,
 * light-sort and pick tracks for a generated season that the user then reviews in a preview
 * dialog. A matching track manager row, looked up by path, takes precedence over everything else.
 * Without one, the values come from the track's own hints and are then replaced by per-folder
 * overrides or manual metadata where those exist. The fantasy check first tests fixed identities,
 * then scans readme and ini documents in the track folder, then tests name phrases. Schedule
 * building either samples by hash, takes a balanced mix, or follows the type pattern of a
 * reference season.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
        /// Shows a modal list of the selected races and returns true only when the user presses
        /// Generate (DialogResult.OK). In preview-only mode the single button is Close with a
        /// Cancel result, so the method always returns false there. For example, 12 races give rows
        /// numbered 1 to 12 in list order.
        /// </summary>
        bool ConfirmGeneratedSeasonPreview(List<TrackEntry> selected,bool previewOnly=false)
        {
            using(var dlg=new Form())
            {
                dlg.Text="Preview Generated Season"; dlg.Icon=LoadAppIcon(); dlg.ShowIcon=true; dlg.StartPosition=FormStartPosition.CenterParent; dlg.Size=new Size(880,680); dlg.MinimizeBox=false;
                var summary=new Label{Text=previewOnly?selected.Count+" races in this preview.":selected.Count+" races will be added. Review the order before generating.",Dock=DockStyle.Top,Height=38,Padding=new Padding(10,10,0,0)};
                // The "Type" column goes through GetEffectiveTrackType, so it reflects manager
                // rows and overrides rather than the raw hint.
                var list=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,GridLines=true}; list.Columns.Add("#",42);list.Columns.Add("Track",220);list.Columns.Add("Folder",170);list.Columns.Add("Type",90);list.Columns.Add("Why chosen",300);
                for(int i=0;i<selected.Count;i++){var t=selected[i];var item=new ListViewItem((i+1).ToString(System.Globalization.CultureInfo.InvariantCulture));item.SubItems.Add(t.TrackName??"");item.SubItems.Add(t.TrackFolder??"");item.SubItems.Add(GetEffectiveTrackType(t));item.SubItems.Add(t.GenerationReason??"");list.Items.Add(item);}
                // In preview mode the lone button moves to x=648, the position the Cancel button
                // takes in the normal layout.
                var panel=new Panel{Dock=DockStyle.Bottom,Height=52}; var generate=new Button{Text=previewOnly?"Close":"Generate",DialogResult=previewOnly?DialogResult.Cancel:DialogResult.OK,Size=new Size(92,30),Location=new Point(previewOnly?648:548,11)}; panel.Controls.Add(generate);
                if(!previewOnly){var cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,Size=new Size(82,30),Location=new Point(648,11)};panel.Controls.Add(cancel);dlg.CancelButton=cancel;}else{ dlg.CancelButton=generate; }
                // The fill-docked list is added first, so WinForms docks it last and it takes the
                // space left between the top label and the bottom panel.
                dlg.Controls.Add(list);dlg.Controls.Add(summary);dlg.Controls.Add(panel);dlg.AcceptButton=generate;return dlg.ShowDialog(this)==DialogResult.OK;
            }
        }
        /// <summary>
        /// Returns the type and fantasy flag in a fixed order of precedence: a manager row found by
        /// sourcePath (or, failing that, the track's FolderPath) wins outright. Otherwise the
        /// values are computed from the hints, and trackTypeOverrides and fantasyOverrides keyed by
        /// TrackFolder replace each value independently.
        /// </summary>
        EffectiveTrackClassification GetEffectiveTrackClassification(TrackEntry track, string sourcePath=null)
        {
            TrackLibraryRow manager;
            // sourcePath is preferred over FolderPath. The same key is later handed to the
            // document scan for the fantasy check.
            string managerKey = FirstUseful(new[]{ sourcePath, track==null ? null : track.FolderPath });
            // A manager row returns at once, so folder overrides never apply to tracks the manager
            // knows.
            if(!string.IsNullOrWhiteSpace(managerKey) && TryGetTrackManagerRowByPath(managerKey,out manager))
                return new EffectiveTrackClassification{ TrackType=NormalizeManagerTrackType(manager.TrackType), IsFantasy=manager.IsFantasy };
            var result = new EffectiveTrackClassification{ TrackType=ClassifyTrack(track), IsFantasy=IsFantasyTrack(track,managerKey) };
            if(track!=null && !string.IsNullOrWhiteSpace(track.TrackFolder))
            {
                // Both override dictionaries share this key, so one folder can override the type,
                // the fantasy flag, or both.
                string key = TrackTypeOverrideKey(track.TrackFolder);
                string value; if(trackTypeOverrides.TryGetValue(key,out value)) result.TrackType=NormalizeManagerTrackType(value);
                bool fantasy; if(fantasyOverrides.TryGetValue(key,out fantasy)) result.IsFantasy=fantasy;
            }
            return result;
        }
        string GetEffectiveTrackType(TrackEntry track)
        {
            return GetEffectiveTrackClassification(track).TrackType;
        }
        /// <summary>
        /// Surface precedence is: manager row by FolderPath first, then the normalized SurfaceHint,
        /// replaced by a metadata record's Surface only when that record is flagged SurfaceManual.
        /// A null track gives "Unknown".
        /// </summary>
        string GetEffectiveTrackSurface(TrackEntry track)
        {
            if(track==null) return "Unknown";
            TrackLibraryRow manager;
            if(!string.IsNullOrWhiteSpace(track.FolderPath) && TryGetTrackManagerRowByPath(track.FolderPath,out manager)) return NormalizeTrackSurface(manager.Surface);
            string surface=NormalizeTrackSurface(track.SurfaceHint);
            TrackMetadataRecord record;
            if(!string.IsNullOrWhiteSpace(track.TrackFolder) && trackMetadataRecords.TryGetValue(TrackMetadataKey(track.TrackFolder),out record) && record!=null && record.SurfaceManual) surface=NormalizeTrackSurface(record.Surface);
            return surface;
        }
        /// <summary>
        /// Uses only the TrackTypeHint code. A null track, a blank hint, or anything outside a
        /// single digit 0–5 yields UnknownManagerTrackType.
        /// </summary>
        static string ClassifyTrack(TrackEntry t)
        {
            if (t == null)
                return UnknownManagerTrackType;

            int hintTypeCode;
            if (!TryParseTrackTypeCode(t.TrackTypeHint, out hintTypeCode))
                return UnknownManagerTrackType;

            return TrackTypeName(hintTypeCode);
        }
        /// <summary>
        /// Convenience overload that scans the track's own FolderPath.
        /// </summary>
        static bool IsFantasyTrack(TrackEntry t){return IsFantasyTrack(t,t==null?null:t.FolderPath);}
        /// <summary>
        /// Checks run from cheapest to most costly: a specific stock id, a fixed venue identity,
        /// documents in the source folder, and finally name phrases. The first hit returns true.
        /// </summary>
        static bool IsFantasyTrack(TrackEntry t,string sourcePath)
        {
            if(t==null)return false;
            if(t.IsPapyrusStock && string.Equals(t.PapyrusStockId,"coca_cola",StringComparison.OrdinalIgnoreCase))return true;
            if(IsKnownFantasyVenueIdentity(t))return true;
            // The document scan is skipped when the path is blank or the folder is missing,
            // leaving only the name heuristics.
            if(!string.IsNullOrWhiteSpace(sourcePath) && Directory.Exists(sourcePath))
            {
                foreach(string docPathScan in EnumerateFantasyClassificationDocuments(sourcePath))
                {
                    try
                    {
                        var fileInfo=new FileInfo(docPathScan);
                        // Files over 1 MiB are skipped, and text is cut to 262144 characters. This
                        // bounds both reading and regex work per document.
                        if(!fileInfo.Exists || fileInfo.Length>1024*1024) continue;
                        string content=File.ReadAllText(docPathScan,Encoding.Default);
                        if(content.Length>262144) content=content.Substring(0,262144);
                        // Only a file named exactly track.ini (in any case) gets ini treatment,
                        // meaning stripped comments and the extra key/value patterns.
                        bool isTrackIni=String.Equals(Path.GetFileName(docPathScan),"track.ini",StringComparison.OrdinalIgnoreCase);
                        if(DocumentExplicitlyMarksTrackAsFantasy(content,isTrackIni))return true;
                    }
                    catch{}
                }
            }
            return LooksLikeObviousFantasyTrackName(t);
        }
        static bool IsKnownFantasyVenueIdentity(TrackEntry t)
        {
            if(t==null) return false;
            // Folder, name and event name are joined, lowercased, and underscores and hyphens
            // become spaces. Other punctuation also becomes spaces, and whitespace runs collapse,
            // before a substring test for one fixed phrase.
            string identity=Regex.Replace(Regex.Replace(Regex.Replace(String.Join(" ",new[]{t.TrackFolder??"",t.TrackName??"",t.EventName??""}).ToLowerInvariant(),@"[_\-]+"," "),@"[^a-z0-9 ]+"," "),@"\s+"," ").Trim();
            return identity.Contains("taylor swift superdome");
        }
        /// <summary>
        /// Unlike the identity check, this one also includes Location, so phrases in the location
        /// text count too.
        /// </summary>
        static bool LooksLikeObviousFantasyTrackName(TrackEntry t)
        {
            if(t==null) return false;
            string identity=String.Join(" ",new[]{t.TrackFolder??"",t.TrackName??"",t.EventName??"",t.Location??""});
            string normalized=identity.ToLowerInvariant();
            normalized=System.Text.RegularExpressions.Regex.Replace(normalized,"[_\\-]+"," ");
            normalized=System.Text.RegularExpressions.Regex.Replace(normalized,"[^a-z0-9 ]+"," ");
            normalized=System.Text.RegularExpressions.Regex.Replace(normalized,"\\s+"," ").Trim();
            if(normalized.Length==0) return false;

            foreach(string phrase in new[]{"nowhere in particular","middle of nowhere","somewhere in nowhere","parts unknown","location unknown","unknown location","unknown city","no particular place","not a real place","no real location","imaginary location","fictional location"})
                if(normalized.Contains(phrase)) return true;
            // A standalone "nowhere" or "somewhere" counts, unless the text also contains the word
            // "nowheresville". In that case the whole regex test fails, even if "nowhere" appears
            // elsewhere.
            if(System.Text.RegularExpressions.Regex.IsMatch(normalized,@"\b(nowhere|somewhere)\b") && !System.Text.RegularExpressions.Regex.IsMatch(normalized,@"\bnowheresville\b"))
                return true;

            foreach(string phrase in new[]{"superduper","super duper","redneck city","dumb track","dumb speedway","dumb raceway","stupid speedway","stupid raceway","silly speedway","silly raceway","goofy speedway","goofy raceway","wacky speedway","wacky raceway","ridiculous speedway","ridiculous raceway","bonkers speedway","bonkers raceway","made up speedway","made up raceway","imaginary speedway","imaginary raceway","fictional speedway","fictional raceway","fantasy speedway","fantasy raceway"})
                if(normalized.Contains(phrase)) return true;

            // The place words only count together with a racing-venue word. For example, "moon
            // speedway" is true, but "mars" alone is false.
            bool hasStockCarContext=System.Text.RegularExpressions.Regex.IsMatch(normalized,@"\b(track|speedway|raceway|circuit|course|venue|oval|road course|motorspeedway)\b");
            bool hasFantasyPlace=System.Text.RegularExpressions.Regex.IsMatch(normalized,@"\b(moon|mars|martian|space|outer space|alien|asteroid|galaxy|lunar|underwater|volcano|volcanic)\b");
            if(hasStockCarContext&&hasFantasyPlace) return true;
            return false;
        }
        /// <summary>
        /// Lazily yields candidate documents in order: track.ini first, then top-level .ini or
        /// readme-like files, then files in subfolders named docs, doc, documentation or readme.
        /// The case-insensitive set keeps track.ini from being yielded twice.
        /// </summary>
        static IEnumerable<string> EnumerateFantasyClassificationDocuments(string sourcePath)
        {
            var found=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string iniPath=Path.Combine(sourcePath,"track.ini");
            if(File.Exists(iniPath) && found.Add(iniPath)) yield return iniPath;

            List<string> candidates;
            // Listing is done before yielding, because a yield cannot sit inside a try with a
            // catch. A listing failure ends the sequence, and subfolders are then not searched
            // either.
            try{candidates=Directory.EnumerateFiles(sourcePath,"*",System.IO.SearchOption.TopDirectoryOnly).ToList();}
            catch{yield break;}
            foreach(string path in candidates)
            {
                string stem=Path.GetFileNameWithoutExtension(path)??"";
                string extension=(Path.GetExtension(path)??"").ToLowerInvariant();
                // Stems are reduced to letters and digits, so "Read_Me", "READ-ME2" and "Track
                // Info" normalize to "readme", "readme2" and "trackinfo".
                string normalizedStem=Regex.Replace(stem.ToLowerInvariant(),@"[^a-z0-9]+","");
                bool isIni=extension==".ini";
                bool isReadmeLike=normalizedStem.StartsWith("readme",StringComparison.OrdinalIgnoreCase)||normalizedStem=="about"||normalizedStem=="trackinfo"||normalizedStem=="info"||normalizedStem=="description"||normalizedStem=="trackdescription";
                if((isIni||isReadmeLike) && found.Add(path)) yield return path;
            }

            List<string> directories;
            try{directories=Directory.EnumerateDirectories(sourcePath).ToList();}
            catch{yield break;}
            foreach(string directory in directories)
            {
                string leaf=(Path.GetFileName(directory)??"").ToLowerInvariant();
                // Only these four subfolder names are searched, one level deep. Any other
                // subfolder is ignored.
                if(leaf!="docs" && leaf!="doc" && leaf!="documentation" && leaf!="readme") continue;
                List<string> docCandidates;
                try{docCandidates=Directory.EnumerateFiles(directory,"*",System.IO.SearchOption.TopDirectoryOnly).ToList();}
                catch{continue;}
                foreach(string path in docCandidates)
                {
                    string stem=Path.GetFileNameWithoutExtension(path)??"";
                    string extension=(Path.GetExtension(path)??"").ToLowerInvariant();
                    string normalizedStem=Regex.Replace(stem.ToLowerInvariant(),@"[^a-z0-9]+","");
                    bool isIni=extension==".ini";
                    bool isReadmeLike=normalizedStem.StartsWith("readme",StringComparison.OrdinalIgnoreCase)||normalizedStem=="about"||normalizedStem=="trackinfo"||normalizedStem=="info"||normalizedStem=="description"||normalizedStem=="trackdescription";
                    if((isIni||isReadmeLike) && found.Add(path)) yield return path;
                }
            }
        }
        /// <summary>
        /// Returns true when any single line marks the track as fantasy. Lines are compared
        /// lowercased and trimmed. Any mix of CRLF, CR or LF separators is accepted.
        /// </summary>
        static bool DocumentExplicitlyMarksTrackAsFantasy(string contents,bool isTrackIni)
        {
            if(String.IsNullOrWhiteSpace(contents)) return false;
            string[] lines=contents.Replace("\r\n","\n").Replace('\r','\n').Split(new[]{'\n'});
            foreach(string source in lines)
            {
                string line=(source??"").Trim().ToLowerInvariant();
                if(line.Length==0) continue;
                string candidate=line;
                if(isTrackIni)
                {
                    // Keep this conservative: track.ini comments are ignored, but a
                    // human README phrase such as "This is a fantasy track" still counts.
                    int semicolon=candidate.IndexOf(';'); if(semicolon>=0) candidate=candidate.Substring(0,semicolon);
                    // Both ";" and "//" start a comment, and whichever appears first truncates the
                    // line. For example, "type=fantasy ; note" becomes "type=fantasy".
                    int doubleSlash=candidate.IndexOf("//",StringComparison.Ordinal); if(doubleSlash>=0) candidate=candidate.Substring(0,doubleSlash);
                }
                candidate=Regex.Replace(candidate.Trim(),@"\s+"," ");
                if(candidate.Length==0) continue;
                // A line must mention fantasy or fictional and must not negate it ("not a fantasy
                // track", "non-fantasy track") or set it false ("fantasy=0"). Only then are the
                // stricter patterns tried.
                if(Regex.IsMatch(candidate,@"\b(fantasy|fictional)\b") && !Regex.IsMatch(candidate,@"\b((not|isn'?t|isnt|never)\s+|non[- ]?\s*)(a\s+|an\s+)?(fantasy|fictional)\b") && !Regex.IsMatch(candidate,@"\b(fantasy|fictional)([_ -]?(track|venue|layout|course))?\s*[:=]\s*(0|false|no|n|off)\b"))
                {
                    if(isTrackIni)
                    {
                        // Punctuation becomes spaces so that key/value forms can match anchored
                        // patterns. For example, "track_type = fantasy" compacts to "track type
                        // fantasy" and matches the next pattern.
                        string compact=Regex.Replace(candidate,@"[^a-z0-9]+"," ").Trim();
                        if(Regex.IsMatch(compact,@"^(track )?(type|category|class|classification) (is )?(fantasy|fictional)$"))return true;
                        if(Regex.IsMatch(compact,@"^track type (is )?(fantasy|fictional)$"))return true;
                        if(Regex.IsMatch(compact,@"^(fantasy|fictional) (track|venue|layout|course|circuit|speedway|raceway)$"))return true;
                        // Accepts boolean-style flags such as "fantasy=yes" or "is_fictional: on".
                        // Zero or false values were already excluded by the negation filter above.
                        if(Regex.IsMatch(compact,@"^(is )?(fantasy|fictional) (1|true|yes|y|on)$"))return true;
                        if(Regex.IsMatch(compact,@"^(fantasy|fictional) (track|venue|layout|course)? ?(1|true|yes|y|on)$"))return true;
                        // These unanchored patterns catch the same forms when other text follows
                        // on the line, such as "category: fantasy oval".
                        if(Regex.IsMatch(candidate,@"\b(track[_ -]?type|type[_ -]?of[_ -]?track|track[_ -]?category|category|classification|class)\b\s*[:=]?\s*(is\s+)?(fantasy|fictional)\b"))return true;
                        if(Regex.IsMatch(candidate,@"\b(is fantasy|is fictional|fantasy|fictional)[_ -]?(track|venue|layout|course)?\b\s*[:=]\s*(1|true|yes|y|on)\b"))return true;
                        if(Regex.IsMatch(candidate,@"\b(fantasy|fictional)\s+(track|speedway|raceway|circuit|course|venue|layout)\b"))return true;
                        if(Regex.IsMatch(candidate,@"\b(track|speedway|raceway|circuit|course|venue|layout)\b\s+(is\s+)?(a\s+|an\s+)?(fantasy|fictional)\b"))return true;
                    }
                    // For any configuration/read-me document, require fantasy/fictional
                    // to describe the track, venue, layout, or similar design context.
                    if(Regex.IsMatch(candidate,@"\b(this|the|a|an|my|our)?\s*(completely|totally|fully|purely|original|custom|made[- ]?up)?\s*(fantasy|fictional)\s+(track|speedway|raceway|circuit|course|venue|layout|creation|design)\b")) return true;
                    if(Regex.IsMatch(candidate,@"\b(track|speedway|raceway|circuit|course|venue|layout|creation|design)\s+(is|was|being|that is|which is)\s+(a\s+|an\s+)?(completely\s+|totally\s+|fully\s+|purely\s+)?(fantasy|fictional)\b")) return true;
                    // This is the loosest rule: "this track" or "the venue" anywhere before the
                    // word fantasy or fictional on the same line is enough.
                    if(Regex.IsMatch(candidate,@"\b(this|the)\s+(track|speedway|raceway|circuit|course|venue|layout)\b.*\b(fantasy|fictional)\b")) return true;
                    if(Regex.IsMatch(candidate,@"\b(fantasy|fictional)\b\s*[:=]\s*(1|true|yes|track|venue|circuit|speedway|raceway|layout)\b")) return true;
                    if(Regex.IsMatch(candidate,@"^(fantasy|fictional)\s+(track|speedway|raceway|circuit|course|venue|layout)[.!]?$")) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Accepts exactly one digit 0–5 after trimming. For example, " 3 " gives 3, while "6",
        /// "03" or "-1" fail and leave code at -1.
        /// </summary>
        static bool TryParseTrackTypeCode(string value,out int code)
        {
            code=-1;
            if(String.IsNullOrWhiteSpace(value)) return false;
            string candidate=value.Trim();
            if(!System.Text.RegularExpressions.Regex.IsMatch(candidate,@"^[0-5]$")) return false;
            return Int32.TryParse(candidate,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out code);
        }
        /// <summary>
        /// Same as above but for the range 1–5. On failure code stays 0.
        /// </summary>
        static bool TryParseChassisTypeCode(string value,out int code)
        {
            code=0;
            if(String.IsNullOrWhiteSpace(value)) return false;
            string candidate=value.Trim();
            if(!System.Text.RegularExpressions.Regex.IsMatch(candidate,@"^[1-5]$")) return false;
            return Int32.TryParse(candidate,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out code);
        }
        /// <summary>
        /// Category 0 returns a new list of all candidates, and 1 delegates to
        /// IsSeasonFantasyTrack. Category 8 matches a Dirt surface, and 2–7 map to type names from
        /// "Short Track" up to "Road Course". Any other value filters for the unknown type.
        /// </summary>
        List<TrackEntry> FilterImportCandidates(List<TrackEntry> candidates, int category)
        {
            if (category == 0) return candidates.ToList();
            if (category == 1) return candidates.Where(IsSeasonFantasyTrack).ToList();
            if (category == 8) return candidates.Where(t => string.Equals(GetEffectiveTrackSurface(t),"Dirt",StringComparison.OrdinalIgnoreCase)).ToList();
            string wanted = category==7?"Road Course":category==6?"Superspeedway":category==5?"Long Oval":category==4?"Medium Oval":category==3?"Mile Oval":category==2?"Short Track":UnknownManagerTrackType;
            return candidates.Where(t => string.Equals(GetEffectiveTrackType(t), wanted, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        /// <summary>
        /// Mode 0 returns an unchanged copy. Modes 3 and 4 first try a strict filter for day-only
        /// or night-only tracks, and fall back to score ordering when that filter would leave
        /// nothing. Other modes only reorder.
        /// </summary>
        List<TrackEntry> ApplyLightingPreference(List<TrackEntry> candidates,int mode)
        {
            if(mode==0)return candidates.ToList();
            // Night means the combined name and folder contains "night", "nite" or "lights". For
            // example, "Lights Out Speedway" counts as night.
            Func<TrackEntry,bool> isNight=t=>{string n=(t.TrackName+" "+t.TrackFolder).ToLowerInvariant();return n.Contains("night")||n.Contains("nite")||n.Contains("lights");};
            if(mode==4){var strict=candidates.Where(isNight).ToList();if(strict.Count>0)return strict;}
            if(mode==3){var strict=candidates.Where(t=>!isNight(t)).ToList();if(strict.Count>0)return strict;}
            var random=new Random();
            // A new Random per call means that ties within modes 1 and 2 order differently on each
            // call. Names ordered by NaturalKey break any remaining ties.
            return candidates.OrderBy(t=>LightingScore(t,mode,random)).ThenBy(t=>NaturalKey(t.TrackName),StringComparer.OrdinalIgnoreCase).ToList();
        }
        static int LightingScore(TrackEntry t,int mode,Random r)
        {
            string n=(t.TrackName+" "+t.TrackFolder).ToLowerInvariant();
            bool night=n.Contains("night")||n.Contains("nite")||n.Contains("lights");
            // "day" or "daytime" counts only as a whole word. A name with no night, dusk or sunset
            // markers also counts as day, so most plain names are day.
            bool day=Regex.IsMatch(n,@"(?<![a-z])day(?:time)?(?![a-z])")||(!night&&!n.Contains("dusk")&&!n.Contains("sunset"));
            if(mode==3)return day?0:20;
            if(mode==4)return night?0:20;
            // Preferred tracks score 0–4 and others 6–10, so the preference always wins and the
            // random part only shuffles within each group.
            if(mode==1)return (day?0:6)+r.Next(5);
            if(mode==2)return (night?0:6)+r.Next(5);
            // For any other mode, a track scores 0 when its name appears in this venue list and is
            // marked as night, or when it appears in neither. It scores 8 when only one of the two
            // holds.
            return ((n.Contains("bristol")||n.Contains("charlotte")||n.Contains("lowe")||n.Contains("richmond")||n.Contains("atlanta")||n.Contains("texas")||n.Contains("vegas")||n.Contains("nashville")||n.Contains("iowa"))!=night)?8:0;
        }
        /// <summary>
        /// Style 2 uses the reference template only when useReference is set. Style 1 samples by a
        /// tick-seeded hash and overwrites every reason. Every other style takes a balanced mix and
        /// fills in only the reasons that are blank.
        /// </summary>
        List<TrackEntry> BuildScheduleByStyle(List<TrackEntry> pool,int requested,int style,bool useReference,string series,int year,int orderMode,bool varyTypes,bool allowRepeats,int maximumPerVenue)
        {
            if(style==2 && useReference) return BuildReferenceTypePatternSelection(pool,requested,series,year,allowRepeats,maximumPerVenue);
            List<TrackEntry> result;
            if(style==1)
            {
                // With the seed taken from Environment.TickCount, calls at different times usually
                // produce a different order. At most requested tracks are returned.
                result=pool.OrderBy(t=>StableTrackHash(t,Environment.TickCount)).Take(requested).ToList();
                foreach(var item in result) item.GenerationReason="Random selection";
                return result;
            }
            result=BuildBalancedSelection(pool,requested,0);
            foreach(var item in result)
                if(string.IsNullOrWhiteSpace(item.GenerationReason)) item.GenerationReason="Balanced mix ("+GetEffectiveTrackType(item)+")";
            return result;
        }

        /// <summary>
        /// Walks requested slots, maps each one onto a proportional position in the reference
        /// season, and picks a pool track of that position's type. Choices favor low venue use and
        /// long gaps since a venue was last used, and never repeat the previous race's venue in the
        /// exact-type pass.
        /// </summary>
        List<TrackEntry> BuildReferenceTypePatternSelection(List<TrackEntry> pool,int requested,string series,int year,bool allowRepeats,int maximumPerVenue)
        {
            List<ScheduleEvent> references=ScheduleDatabase.Get(series,year);
            if(references.Count==0)
            {
                // With no template, a message box is shown and a balanced selection is returned,
                // with "Balanced fallback" reasons.
                MessageBox.Show("No "+series+" schedule template was found for "+year+". A balanced selection will be used instead.","Template unavailable");
                var fallback=BuildBalancedSelection(pool,requested,0);
                foreach(var item in fallback) if(string.IsNullOrWhiteSpace(item.GenerationReason)) item.GenerationReason="Balanced fallback ("+GetEffectiveTrackType(item)+")";
                return fallback;
            }

            // Without repeats every venue is used at most once. The maximum races count
            // cap controls how many selected races may share a venue, not the
            // race count of the selected reference template.
            maximumPerVenue=allowRepeats?Math.Max(1,maximumPerVenue):1;

            var result=new List<TrackEntry>();
            // venueUse counts picks per normalized venue key against maximumPerVenue.
            // lastVenueSlot remembers the slot of each venue's most recent pick for the spacing
            // tiebreak.
            var venueUse=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            var lastVenueSlot=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            int seed=Environment.TickCount;
            for(int slot=0;slot<requested;slot++)
            {
                // Slots are spread evenly over the template. For example, with 9 reference events
                // and 5 slots, slot 2 maps to index round(2*8/4)=4 and slot 4 maps to index 8. A
                // single slot uses index 0.
                int referenceIndex=requested==1?0:(int)Math.Round(slot*(references.Count-1.0)/(requested-1.0));
                var reference=references[Math.Max(0,Math.Min(references.Count-1,referenceIndex))];
                string wantedType=TemplateTrackType(reference.VenueName);
                Func<TrackEntry,bool> hasCapacity=candidate=>!venueUse.ContainsKey(NormalizeVenueKey(candidate)) || venueUse[NormalizeVenueKey(candidate)]<maximumPerVenue;
                string previousVenue=result.Count==0?null:NormalizeVenueKey(result[result.Count-1]);
                Func<TrackEntry,int> slotsSinceLastUse=candidate=>{string venue=NormalizeVenueKey(candidate);return lastVenueSlot.ContainsKey(venue)?slot-lastVenueSlot[venue]:int.MaxValue;};
                // In this exact-type pass the previous venue is already filtered out, so the
                // 100000 penalty in the ordering only matters in the fallback pass. Each prior use
                // adds 1000, so the least-used venue wins first.
                var selectedCandidate=pool.Where(candidate=>NormalizeVenueKey(candidate)!=previousVenue && GetEffectiveTrackType(candidate)==wantedType && hasCapacity(candidate))
                    .OrderBy(candidate=>{string venue=NormalizeVenueKey(candidate);int use=venueUse.ContainsKey(venue)?venueUse[venue]:0;return (venue==previousVenue?100000:0)+(use*1000);})
                    .ThenByDescending(slotsSinceLastUse)
                    .ThenBy(candidate=>StableTrackHash(candidate,seed+slot*911))
                    .FirstOrDefault();
                bool exactType=selectedCandidate!=null;
                // When no track of the wanted type has capacity, any type is allowed, and the
                // previous venue becomes possible again but is penalised. The seed is offset by
                // 510 so this pass's tie order differs from the exact-type pass.
                if(selectedCandidate==null)
                {
                    selectedCandidate=pool.Where(hasCapacity).OrderBy(candidate=>{string venue=NormalizeVenueKey(candidate);int use=venueUse.ContainsKey(venue)?venueUse[venue]:0;return (venue==previousVenue?100000:0)+(use*1000);}).ThenByDescending(slotsSinceLastUse).ThenBy(candidate=>StableTrackHash(candidate,seed+510+slot*911)).FirstOrDefault();
                }
                // When every venue has hit its cap, the schedule ends early and holds fewer than
                // requested races.
                if(selectedCandidate==null)break;
                var next=CloneTrack(selectedCandidate);
                // The result gets its effective type written back as a hint code, and the reason
                // records whether the template type was met.
                next.TrackTypeHint=TrackTypeCodeText(GetEffectiveTrackType(next));
                next.GenerationReason=exactType?"Real Season Mix ("+wantedType+")":"Automatic Fallback";
                result.Add(next);
                // Usage is keyed by the pool entry's venue, so later slots see this pick when
                // checking capacity and spacing.
                string venueKey=NormalizeVenueKey(selectedCandidate);
                venueUse[venueKey]=venueUse.ContainsKey(venueKey)?venueUse[venueKey]+1:1;
                lastVenueSlot[venueKey]=slot;
            }
            return result;
        }

    }
}
