/*
 * Summarizes, colors and edits the custom season held in customTracks, which is bound to
 * customGrid, and filters window messages for the whole form. PreFilterMessage sends mouse-wheel
 * input over the track version grid to whole-row scrolling. Wheel input over the venue panel
 * instead builds a scroll target in trackManagerScrollTarget, which QueueTrackManagerSmoothScroll
 * and AdvanceTrackManagerSmoothScroll share while trackManagerScrollTimer runs. Left clicks
 * outside grid rows clear both grids' selections. New tracks enter through AddCustomTrack, which
 * keeps customPaths and customTracks in step and numbers and dates each new race.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Builds the one-line summary from the same groupings ShowSeasonStatistics uses. The
        /// "Modified Historical" prefix wins over "Historical". Venues are distinct normalized keys
        /// compared case-insensitively, so 10 races held at 8 venues read "10 races | 8 venues".
        /// </summary>
        private void UpdateCustomStats()
        { if(customTracks.Count==0){customStats.Text="No races";return;} var g=customTracks.GroupBy(GetEffectiveTrackType).ToDictionary(x=>x.Key,x=>x.Count()); int venues=customTracks.Select(NormalizeVenueKey).Distinct(StringComparer.OrdinalIgnoreCase).Count(); int night=customTracks.Count(IsNightTrack); int dirt=customTracks.Count(t=>string.Equals(GetEffectiveTrackSurface(t),"Dirt",StringComparison.OrdinalIgnoreCase)); customStats.Text=(historicalSeasonModified?"Modified Historical | ":historicalSeasonMode?"Historical | ":"")+customTracks.Count+" races | "+venues+" venues | Short "+GetCount(g,"Short Track")+"  Mile "+GetCount(g,"Mile Oval")+"  Medium "+GetCount(g,"Medium Oval")+"  Long "+GetCount(g,"Long Oval")+"  SS "+GetCount(g,"Superspeedway")+"  Road "+GetCount(g,"Road Course")+" | Dirt surface "+dirt+" | Night "+night; }
        /// <summary>
        /// Types with no tracks have no dictionary key, so they show as 0 instead of throwing.
        /// </summary>
        private static int GetCount(Dictionary<string,int> counts,string key)
        { int value; return counts.TryGetValue(key,out value)?value:0; }
        /// <summary>
        /// Plain substring test on the lowercased track name plus folder name, so "Nite" anywhere
        /// in either one counts.
        /// </summary>
        private static bool IsNightTrack(TrackEntry t)
        { string s=(t.TrackName+" "+t.TrackFolder).ToLowerInvariant(); return s.Contains("night")||s.Contains("nite")||s.Contains("lights"); }
        private void ColorCustomRows()
        {
            // The flag stops a nested call from restyling while a pass is running, and disposed or
            // disposing grids are skipped.
            if (updatingCustomGridStyles||customGrid.IsDisposed||customGrid.Disposing) return;
            updatingCustomGridStyles=true;
            try
            {
                foreach(DataGridViewRow row in customGrid.Rows)
                {
                    // Rows with no bound TrackEntry get an empty type and take whatever
                    // TrackTypeColor returns for it.
                    TrackEntry t=row.DataBoundItem as TrackEntry;
                    string type=t==null?"":GetEffectiveTrackType(t);
                    bool missingHistorical=t!=null&&t.HistoricalMissing;
                    // A missing historical track overrides the type color with red and white text.
                    Color back=missingHistorical?Color.FromArgb(255,30,30):TrackTypeColor(type),fore=missingHistorical?Color.White:SystemColors.ControlText;
                    // Each style is written only when it differs, so a repeat pass over an already
                    // styled grid changes nothing.
                    if(row.DefaultCellStyle.BackColor!=back)row.DefaultCellStyle.BackColor=back;
                    if(row.DefaultCellStyle.ForeColor!=fore)row.DefaultCellStyle.ForeColor=fore;
                    Color selectionBack=ThemeSelectionBack;
                    if(row.DefaultCellStyle.SelectionBackColor!=selectionBack)row.DefaultCellStyle.SelectionBackColor=selectionBack;
                    if(row.DefaultCellStyle.SelectionForeColor!=Color.White)row.DefaultCellStyle.SelectionForeColor=Color.White;

                    // The folder-cell highlight applies only when that column exists in the grid.
                    if(customGrid.Columns.Contains("CustomTrackFolder"))
                    {
                        DataGridViewCell trackCell=row.Cells["CustomTrackFolder"];
                        // Substitutes that are also missing are left to the red row style, so the
                        // two highlights never stack.
                        bool usedReplacement=t!=null&&t.HistoricalSubstitution&&!t.HistoricalMissing;
                        // Color.Empty clears the cell-level override, so the row's default colors
                        // show through again.
                        Color replacementBack=usedReplacement?Color.FromArgb(255,190,70):Color.Empty;
                        Color replacementFore=usedReplacement?SystemColors.ControlText:Color.Empty;
                        if(trackCell.Style.BackColor!=replacementBack)trackCell.Style.BackColor=replacementBack;
                        if(trackCell.Style.ForeColor!=replacementFore)trackCell.Style.ForeColor=replacementFore;
                    }
                }
            }
            finally { updatingCustomGridStyles=false; }
        }

        /// <summary>
        /// 522 is WM_MOUSEWHEEL. The version grid is tested before the venue panel, so it gets the
        /// wheel if the pointer is over both. Returning true consumes the message, so the control
        /// under the pointer does not also scroll.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if(m.Msg==522&&Form.ActiveForm!=this) return false; // only the active window owns wheel input

            if(m.Msg==522&&IsPointerOverTrackVersionGrid())
            {
                // The high word of WParam is the signed wheel delta. Casting the shifted value to
                // short keeps its sign, so a high word of 0xFF88 gives -120.
                int delta=unchecked((short)((long)m.WParam>>16));
                ScrollTrackVersionGrid(delta);
                return true;
            }

            if(m.Msg==522&&IsPointerOverTrackVenuePanel())
            {
                int delta=unchecked((short)((long)m.WParam>>16));
                QueueTrackManagerSmoothScroll(delta);
                return true;
            }

            // Past this point only left-button-down messages are looked at, and only while
            // selectionClickFilterActive is set.
            if(!selectionClickFilterActive||m.Msg!=0x0201) return false; // WM_LBUTTONDOWN only
            Control c=Control.FromHandle(m.HWnd);
            // Messages for windows outside this form's control tree, such as other dialogs, pass
            // through untouched.
            if(c==null||!IsControlOwnedByThisForm(c)) return false;
            // Clicks on buttons, check boxes, links or tool strips, or anything inside them, leave
            // grid selections intact.
            if(HasInteractiveAncestor(c)) return false;
            DataGridView parentGrid=FindParentGrid(c);
            if(parentGrid!=null)
            {
                // The current cursor position is used here rather than the message coordinates,
                // converted into the grid's client space.
                Point gp=parentGrid.PointToClient(Cursor.Position);
                DataGridView.HitTestInfo hit=parentGrid.HitTest(gp.X,gp.Y);
                // Normal grid cell clicks are handled by the DataGridView and must keep SelectionChanged.
                if(hit.RowIndex>=0) return false;
            }
            // Reached for clicks on headers, empty grid area or other non-interactive controls.
            // Both grids lose their selection, but the message still goes through.
            ClearAllGridSelections();
            return false; // deliver the actual click/focus to the clicked control
        }

        private bool IsPointerOverTrackVenuePanel()
        {
            // The test is done in screen coordinates. A failing handle call counts as "not over".
            if(!trackVenuePanel.Visible||!trackVenuePanel.IsHandleCreated) return false;
            try { Rectangle r=trackVenuePanel.RectangleToScreen(trackVenuePanel.ClientRectangle); return r.Contains(Cursor.Position);} catch { return false; }
        }

        private bool IsPointerOverTrackVersionGrid()
        {
            // An empty version grid never takes the wheel, so scrolling there falls through to the
            // later checks.
            if(!trackVersionGrid.Visible||!trackVersionGrid.IsHandleCreated||trackVersionGrid.RowCount==0) return false;
            try { Rectangle r=trackVersionGrid.RectangleToScreen(trackVersionGrid.ClientRectangle); return r.Contains(Cursor.Position);} catch { return false; }
        }

        /// <summary>
        /// Moves three rows per 120-unit detent and at least one row. A delta of 120 gives 3 rows
        /// up. A delta of 20 gives round(0.5)=0, which is raised to 1 row.
        /// </summary>
        private void ScrollTrackVersionGrid(int delta)
        {
            if(delta==0||trackVersionGrid.RowCount==0) return;
            int first;
            // If reading the first displayed row throws or returns -1, counting starts from the
            // top row.
            try { first=trackVersionGrid.FirstDisplayedScrollingRowIndex; } catch { first=-1; }
            if(first<0) first=0;
            int ticks=Math.Max(1,(int)Math.Round(Math.Abs(delta)/120.0*3.0));
            int direction=delta>0?-1:1;
            // The target is clamped to the grid's row range before hidden rows are skipped.
            int next=Math.Max(0,Math.Min(trackVersionGrid.RowCount-1,first+direction*ticks));
            while(next>=0&&next<trackVersionGrid.RowCount&&!trackVersionGrid.Rows[next].Visible) next+=direction;
            if(next>=0&&next<trackVersionGrid.RowCount)
            {
                // Failures from the grid's setter are ignored, so a wheel turn is simply lost.
                try { trackVersionGrid.FirstDisplayedScrollingRowIndex=next; }
                catch { }
            }
        }

        /// <summary>
        /// A wheel turn only moves the target; the timer does the motion. When the timer is idle,
        /// the target first resets to the current position, so a stale target cannot cause a jump.
        /// While it runs, quick turns add up.
        /// </summary>
        private void QueueTrackManagerSmoothScroll(int delta)
        {
            if(delta==0) return;
            // Reading AutoScrollPosition gives negative offsets, so it is negated to get the
            // positive scroll distance.
            int current=Math.Max(0,-trackVenuePanel.AutoScrollPosition.Y);
            int maximum=GetTrackManagerMaximumScrollY();
            if(!trackManagerScrollTimer.Enabled) trackManagerScrollTarget=current;
            // A delta of -240 (two detents toward the user) moves the target 116 px down. Positive
            // deltas move it up.
            double distance=-(delta/120.0)*58.0; // 58 px per wheel detent
            trackManagerScrollTarget=Math.Max(0,Math.Min(maximum,trackManagerScrollTarget+distance));
            trackManagerScrollTimer.Start();
        }

        private void AdvanceTrackManagerSmoothScroll()
        {
            int current=Math.Max(0,-trackVenuePanel.AutoScrollPosition.Y);
            int maximum=GetTrackManagerMaximumScrollY();
            // The target is clamped again on every step, because the maximum can shrink while a
            // scroll is running.
            trackManagerScrollTarget=Math.Max(0,Math.Min(maximum,trackManagerScrollTarget));
            double remaining=trackManagerScrollTarget-current;
            // Within a pixel of the target it snaps to the rounded target and stops the timer,
            // which ends the animation.
            if(Math.Abs(remaining)<1)
            {
                trackVenuePanel.AutoScrollPosition=new Point(0,(int)Math.Round(trackManagerScrollTarget));
                trackManagerScrollTimer.Stop();
                return;
            }
            // Each call covers 24% of the remaining distance. 100 px left gives a step of 24, then
            // 76 left gives 18, and so on, so the motion slows near the end.
            int step=(int)Math.Round(remaining*0.24); // exponential easing
            // A minimum step of one pixel stops small remainders from rounding to zero and
            // stalling short of the snap threshold.
            if(step==0) step=remaining>0?1:-1;
            int next=Math.Max(0,Math.Min(maximum,current+step));
            trackVenuePanel.AutoScrollPosition=new Point(0,next);
        }
        private bool IsControlOwnedByThisForm(Control control)
        {
            // Walks the parent chain up to this form. Controls on separate top-level forms never
            // reach it.
            for(Control c=control;c!=null;c=c.Parent) if(ReferenceEquals(c,this)) return true;
            return false;
        }
        private static bool HasInteractiveAncestor(Control control)
        {
            // ButtonBase covers buttons, check boxes and radio buttons, and the control itself is
            // checked as well as its parents.
            for(Control c=control;c!=null;c=c.Parent) if(c is ButtonBase||c is LinkLabel||c is ToolStrip) return true;
            return false;
        }
        private static DataGridView FindParentGrid(Control control)
        {
            // Returns the nearest DataGridView, counting the control itself. Clicks on a grid's
            // editing control resolve to that grid.
            for(Control c=control;c!=null;c=c.Parent) if(c is DataGridView g) return g;
            return null;
        }
        private void ClearAllGridSelections()
        { ClearGridSelection(customGrid); ClearGridSelection(historicalGrid); }
        /// <summary>
        /// A grid in edit mode is left alone so its edit survives. A grid with nothing selected is
        /// not touched either. Otherwise both the selection and the current cell are cleared.
        /// </summary>
        private static void ClearGridSelection(DataGridView grid)
        { if(grid==null||grid.IsCurrentCellInEditMode) return; if(grid.CurrentCell==null&&grid.SelectedCells.Count==0&&grid.SelectedRows.Count==0) return; grid.ClearSelection(); grid.CurrentCell=null; }

        /// <summary>
        /// Repeat dates are races minus distinct venues, so 36 races at 24 venues give 12. Day is
        /// every race not matched by IsNightTrack.
        /// </summary>
        private void ShowSeasonStatistics()
        { if(customTracks.Count==0){MessageBox.Show("Generate a schedule first.");return;} var g=customTracks.GroupBy(GetEffectiveTrackType).ToDictionary(x=>x.Key,x=>x.Count()); int venues=customTracks.Select(NormalizeVenueKey).Distinct(StringComparer.OrdinalIgnoreCase).Count(); int night=customTracks.Count(IsNightTrack); int repeats=customTracks.Count-venues; int dirt=customTracks.Count(t=>string.Equals(GetEffectiveTrackSurface(t),"Dirt",StringComparison.OrdinalIgnoreCase)); MessageBox.Show(customTracks.Count+" races\r\n\r\n"+GetCount(g,"Short Track")+" Short Tracks\r\n"+GetCount(g,"Mile Oval")+" Mile Ovals\r\n"+GetCount(g,"Medium Oval")+" Medium Ovals\r\n"+GetCount(g,"Long Oval")+" Long Ovals\r\n"+GetCount(g,"Superspeedway")+" Superspeedways\r\n"+GetCount(g,"Road Course")+" Road Courses\r\n\r\n"+dirt+" Dirt-surface events\r\n"+night+" Night / "+(customTracks.Count-night)+" Day\r\n"+venues+" Unique Venues\r\n"+repeats+" Repeat Dates","Season Statistics",MessageBoxButtons.OK,MessageBoxIcon.Information); }
        /// <summary>
        /// A modal list in customTracks order with a short month-day-year date. The form and its
        /// list are disposed when the dialog closes.
        /// </summary>
        private void ShowCalendarPreview()
        { if(customTracks.Count==0){MessageBox.Show("Generate a schedule first.");return;} using(Form f=new Form { Text="Season Calendar", Icon=LoadAppIcon(), StartPosition=FormStartPosition.CenterParent, Size=new Size(760,680)}){ ListView view=new ListView { Dock=DockStyle.Fill, View=View.Details, FullRowSelect=true, GridLines=true}; view.Columns.Add("Race",55); view.Columns.Add("Date",90); view.Columns.Add("Event",220); view.Columns.Add("Track",190); view.Columns.Add("Type",110); foreach(TrackEntry t in customTracks) { ListViewItem item=new ListViewItem(t.Order.ToString()); item.SubItems.Add(t.RaceDate.ToString("MMM d, yyyy")); item.SubItems.Add(t.EventName); item.SubItems.Add(t.TrackName); item.SubItems.Add(GetEffectiveTrackType(t)); view.Items.Add(item);} f.Controls.Add(view); f.ShowDialog(this); } }
        /// <summary>
        /// Shows one entry per normalized venue, keeping the first candidate of each, sorted by
        /// name and pre-checked from favoriteVenueKeys. Save replaces the whole favorites set and
        /// persists it. Cancel leaves it unchanged.
        /// </summary>
        private void ManageFavoriteTracks()
        { if(string.IsNullOrWhiteSpace(lastTracksFolder)||!Directory.Exists(lastTracksFolder)){MessageBox.Show("Use Select Tracks Folder once so the program knows your tracks folder.");return;} var allVersions=LoadSeasonGeneratorCandidates(lastTracksFolder,false,out _,out _).GroupBy(NormalizeVenueKey).Select(g=>g.First()).OrderBy(t=>t.TrackName).ToList(); Form f=new Form { Text="Favorite Tracks", Icon=LoadAppIcon(), StartPosition=FormStartPosition.CenterParent, ClientSize=new Size(430,540)}; CheckedListBox venues=new CheckedListBox { CheckOnClick=true, Location=new Point(12,12), Size=new Size(406,470)}; foreach(TrackEntry v in allVersions) venues.Items.Add(v,favoriteVenueKeys.Contains(NormalizeVenueKey(v))); venues.DisplayMember="TrackName"; f.Controls.Add(venues); Button ok=new Button { Text="Save", DialogResult=DialogResult.OK, Location=new Point(244,496), Size=new Size(82,30)}; Button cancel=new Button { Text="Cancel", DialogResult=DialogResult.Cancel, Location=new Point(336,496), Size=new Size(82,30)}; f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton=ok; f.CancelButton=cancel; ApplyDarkTheme(f); if(f.ShowDialog(this)!=DialogResult.OK) return; favoriteVenueKeys.Clear(); foreach(TrackEntry checkedVenue in venues.CheckedItems) favoriteVenueKeys.Add(NormalizeVenueKey(checkedVenue)); SavePreferences(); statusLabel.Text=favoriteVenueKeys.Count+" favorite venues saved."; }
        private void AddOneCustomTrack()
        {
            // The historical-mode check comes first, so no folder prompt appears when the change
            // is refused.
            if(!AllowHistoricalStructureChange()) return;
            // The user is asked for a tracks folder only when none is stored or it no longer
            // exists. Cancelling aborts the add.
            if(string.IsNullOrWhiteSpace(lastTracksFolder)||!Directory.Exists(lastTracksFolder))
            {
                using(FolderBrowserDialog pick=new FolderBrowserDialog())
                {
                    pick.Description="Select your NR2003 tracks folder";
                    if(pick.ShowDialog(this)!=DialogResult.OK) return;
                    lastTracksFolder=pick.SelectedPath;
                    SavePreferences();
                    UpdateSeasonGeneratorSourceLabel(null);
                }
            }

            using(Form dialog=new Form())
            {
            dialog.Text="Select Track Folders";
            dialog.Icon=LoadAppIcon();
            dialog.ShowIcon=true;
            dialog.StartPosition=FormStartPosition.CenterParent;
            dialog.MinimizeBox=false;
            dialog.MaximizeBox=false;
            dialog.ClientSize=new Size(620,560);

            Label rootLabel=new Label{AutoEllipsis=true,Location=new Point(12,12),Size=new Size(500,20),Text=lastTracksFolder};
            dialog.Controls.Add(rootLabel);
            Button changeFolder=new Button{Text="Change Folder",Location=new Point(516,8),Size=new Size(92,28)};
            dialog.Controls.Add(changeFolder);

            CheckedListBox folders=new CheckedListBox
            {
                CheckOnClick=true,
                HorizontalScrollbar=true,
                Location=new Point(12,44),
                Size=new Size(596,450),
                Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right
            };
            dialog.Controls.Add(folders);

            Button selectAll=new Button{Text="Select All",Location=new Point(12,510),Size=new Size(88,30),Anchor=AnchorStyles.Bottom|AnchorStyles.Left};
            Button clearAll=new Button{Text="Clear",Location=new Point(106,510),Size=new Size(72,30),Anchor=AnchorStyles.Bottom|AnchorStyles.Left};
            Button add=new Button{Text="Add Selected",DialogResult=DialogResult.OK,Location=new Point(414,510),Size=new Size(100,30),Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
            Button cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,Location=new Point(520,510),Size=new Size(88,30),Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
            dialog.Controls.Add(selectAll);
            dialog.Controls.Add(clearAll);
            dialog.Controls.Add(add);
            dialog.Controls.Add(cancel);
            dialog.AcceptButton=add;
            dialog.CancelButton=cancel;

            // Lists only subfolders that contain track.ini, sorted case-insensitively. Each one
            // not yet in installedTracks is read and registered there before the folder choices
            // refresh. On an error the list stays as filled so far and the error is shown.
            Action loadFolders=()=>
            {
                folders.Items.Clear();
                rootLabel.Text=lastTracksFolder;
                try
                {
                    foreach(string dir in Directory.GetDirectories(lastTracksFolder).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase))
                    {
                        if(File.Exists(Path.Combine(dir,"track.ini")))
                        {
                            folders.Items.Add(new TrackFolderChoice(dir));
                            // Full path with trailing separators trimmed, the same form
                            // AddCustomTrack builds, so duplicate checks compare like with like.
                            string fullPath=Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
                            if(!installedTracks.Any(t=>string.Equals(t.FolderPath,fullPath,StringComparison.OrdinalIgnoreCase)))
                            {
                                TrackEntry track=ReadTrack(fullPath);
                                if(track!=null) installedTracks.Add(track);
                            }
                        }
                    }
                    RefreshCustomTrackFolderChoices();
                }
                catch(Exception ex)
                {
                    MessageBox.Show(dialog,"Could not read that tracks folder.\r\n\r\n"+ex.Message,"Track Folder",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            };

            // Choosing a new root stores it, persists preferences and reloads the list, which
            // drops any earlier checks.
            changeFolder.Click+=(s,a)=>
            {
                using(FolderBrowserDialog pick=new FolderBrowserDialog())
                {
                    pick.Description="Select your NR2003 tracks folder";
                    pick.SelectedPath=Directory.Exists(lastTracksFolder)?lastTracksFolder:"";
                    if(pick.ShowDialog(dialog)!=DialogResult.OK) return;
                    lastTracksFolder=pick.SelectedPath;
                    SavePreferences();
                    UpdateSeasonGeneratorSourceLabel(null);
                    loadFolders();
                }
            };
            selectAll.Click+=(s,a)=>{ for(int i=0;i<folders.Items.Count;i++) folders.SetItemChecked(i,true); };
            clearAll.Click+=(s,a)=>{ for(int i=0;i<folders.Items.Count;i++) folders.SetItemChecked(i,false); };
            loadFolders();

            if(dialog.ShowDialog(this)!=DialogResult.OK) return;
            int added=0;
            // AddCustomTrack skips duplicates and unreadable folders without reporting it, so only
            // a growth in the count is counted as added.
            foreach(TrackFolderChoice folder in folders.CheckedItems)
            {
                int beforeCount=customTracks.Count;
                AddCustomTrack(folder.Path);
                if(customTracks.Count>beforeCount) added++;
            }
            if(added==0)
            {
                MessageBox.Show(this,"No new track folders were selected.","Single Track",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }
            statusLabel.Text="Added "+added+" track"+(added==1?".":"s.");
            }
        }
        /// <summary>
        /// Skips paths already in customPaths or folders ReadTrack rejects. Order is 1-based. The
        /// first race uses customFirstDate and each later one is seven days after the last, so a
        /// third track gets Order 3, a week after the second. The race-count spinner is clamped
        /// into its own range.
        /// </summary>
        private void AddCustomTrack(string folder)
        { string full=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar); if(customPaths.Contains(full)) return; TrackEntry track=ReadTrack(full); if(track==null) return; track.Order=customTracks.Count+1; track.RaceDate=customTracks.Count==0?customFirstDate.Value.Date:customTracks[customTracks.Count-1].RaceDate.AddDays(7); if(!installedTracks.Any(t=>string.Equals(t.FolderPath,track.FolderPath,StringComparison.OrdinalIgnoreCase))) installedTracks.Add(CloneTrack(track)); RefreshCustomTrackFolderChoices(); customTracks.Add(track); customPaths.Add(full); RefreshCustomOrder(); customTracks.ResetBindings(); customGrid.Refresh(); customRaceCount.Value=Math.Min(customRaceCount.Maximum,Math.Max(customRaceCount.Minimum,customTracks.Count)); }
        private void CustomGridMouseDown(object sender,MouseEventArgs e)
        {
            // The row under the press is remembered as the drag source; -1 means a header or blank
            // area. A click on blank space clears the generator selection.
            DataGridView.HitTestInfo ht=customGrid.HitTest(e.X,e.Y);
            dragRowIndex=ht.RowIndex;
            if(ht.Type==DataGridViewHitTestType.None) ClearSeasonGeneratorSelection();
        }

        /// <summary>
        /// Reordering by drag is off in historical mode. A drag starts while the left button moves
        /// with a valid source row.
        /// </summary>
        private void CustomGridMouseMove(object sender,MouseEventArgs e)
        { if(historicalSeasonMode) return; if(e.Button==MouseButtons.Left&&dragRowIndex>=0&&dragRowIndex<customTracks.Count) customGrid.DoDragDrop(customTracks[dragRowIndex],DragDropEffects.Move); }
        /// <summary>
        /// Dropping below the last row appends. When moving down, the target index drops by one
        /// because the removal shifts later rows up: old 2, drop 5 reinserts at 4. Dropping onto
        /// its own row does nothing.
        /// </summary>
        private void CustomGridDragDrop(object sender,DragEventArgs e)
        { if(!AllowHistoricalStructureChange()) return; if(!e.Data.GetDataPresent(typeof(TrackEntry))) return; Point p=customGrid.PointToClient(new Point(e.X,e.Y)); int drop=customGrid.HitTest(p.X,p.Y).RowIndex; if(drop<0) drop=customTracks.Count; TrackEntry item=(TrackEntry)e.Data.GetData(typeof(TrackEntry)); int old=customTracks.IndexOf(item); if(old<0||old==drop) return; customTracks.RemoveAt(old); if(drop>old) drop--; customTracks.Insert(drop,item); RefreshCustomOrder(); }
        /// <summary>
        /// Leaves historical mode and empties both the list and the path set, so earlier folders
        /// can be added again.
        /// </summary>
        private void ClearCustom()
        { if(!AllowHistoricalStructureChange()) return; SetHistoricalSeasonMode(false); customTracks.Clear(); customPaths.Clear(); customRaceCount.Value=1; }
        /// <summary>
        /// Without a valid tracks folder the user is told so and an empty pool comes back instead
        /// of null.
        /// </summary>
        private List<TrackEntry> LoadInstalledTrackPool()
        { if(string.IsNullOrWhiteSpace(lastTracksFolder)||!Directory.Exists(lastTracksFolder)) { MessageBox.Show("Open Season Generator once and choose your NR2003 tracks folder first.","Tracks folder required",MessageBoxButtons.OK,MessageBoxIcon.Information); return new List<TrackEntry>(); } return LoadSeasonGeneratorCandidates(lastTracksFolder,false,out _,out _); }
        /// <summary>
        /// ToString supplies the CheckedListBox text as the folder's last path segment, while Path
        /// keeps the full directory.
        /// </summary>
        private sealed class TrackFolderChoice { public readonly string Path; public TrackFolderChoice(string path){Path=path;} public override string ToString(){return new DirectoryInfo(Path).Name;} }
    }
}
