/*
 * Hosts the review window, where a top panel collects scope and grouping inputs and each button
 * runs its action through one shared guard. The guard blocks re-entry, turns cancellation into a
 * status message and shows other errors in a message box. Analyze reads the inputs into Options,
 * passes them to NavisworksAdapter.Extract with a cancel callback that pumps the message loop, and
 * stores the result as the current session, which is also shared through Plugin.LastSession.
 * ShowSession copies that session into the inputs and three grids, and Decision and Notes edits
 * flow back into the session's groups.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Application = System.Windows.Forms.Application;

namespace Elteza.ServiceAnalysis
{
    public class ReviewForm : Form
    {
        /// <summary>
        /// session is the current analysis or loaded review. options holds the last applied
        /// settings, and ReadOptions starts from Store.Clone of it before overlaying the input
        /// values.
        /// </summary>
        Session session; Options options = new Options();
        /// <summary>
        /// busy is set only by Analyze and cleared by the button guard. cancelled is polled by the
        /// extraction callback and set by Cancel, or by trying to close the window while busy.
        /// </summary>
        bool busy, cancelled;
        readonly TextBox area = new TextBox{Text="Selected area",Width=180}, level = new TextBox{Width=130}, zone = new TextBox{Width=130};
        readonly ComboBox axis = new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=55};
        readonly NumericUpDown grouping = new NumericUpDown {DecimalPlaces=3,Minimum=0.001M,Maximum=100,Value=0.3M,Increment=0.05M,Width=75};
        readonly CheckBox all = new CheckBox {Text="Entire model", AutoSize=true};
        readonly Label status = new Label {Dock=DockStyle.Bottom,Height=35,Text="Select services or an area in Navisworks, then click Analyze.",Padding=new Padding(8)};
        /// <summary>
        /// Only the groups grid is editable, and only in its Decision and Notes columns once
        /// ShowSession has run. The other two grids are read-only previews.
        /// </summary>
        readonly DataGridView groups = Grid(false), services = Grid(true), segments = Grid(true);
        /// <summary>
        /// review backs the groups grid and is rebuilt on every ShowSession call.
        /// </summary>
        DataTable review;

        public ReviewForm()
        {
            Text = "VALRIREX Service Configuration Review — engineering review required";
            Width=1250; Height=780; MinimumSize=new Size(950,560); StartPosition=FormStartPosition.CenterScreen;
            var p=new FlowLayoutPanel{Dock=DockStyle.Top,Height=112,Padding=new Padding(8),AutoScroll=true};
            Controls.Add(p); Controls.Add(status);
            p.Controls.Add(new Label{Text="Area label",AutoSize=true}); p.Controls.Add(area);
            p.Controls.Add(new Label{Text="Level contains",AutoSize=true}); p.Controls.Add(level);
            p.Controls.Add(new Label{Text="Zone contains",AutoSize=true}); p.Controls.Add(zone);
            p.Controls.Add(all); axis.Items.AddRange(new object[]{"X","Y","Z"}); axis.SelectedIndex=0;
            p.Controls.Add(new Label{Text="Projection axis",AutoSize=true}); p.Controls.Add(axis);
            p.Controls.Add(new Label{Text="Group m",AutoSize=true}); p.Controls.Add(grouping); p.SetFlowBreak(grouping,true);
            Button(p,"Account & updates",()=>CommercialAccess.OpenAccount(this));
            // The Cancel lambda is never reached, because the guard in Button handles the "Cancel"
            // text before invoking any action.
            Button(p,"Analyze",Analyze); Button(p,"Cancel",()=>{cancelled=true;});
            Button(p,"Preview group",Preview); Button(p,"Create viewpoints",Views);
            Button(p,"Create area sets",Sets); Button(p,"Export Excel",Export);
            Button(p,"Save review",Save); Button(p,"Load review",LoadReview);
            Button(p,"Save settings",SaveSettings); Button(p,"Load settings",LoadSettings);
            var t=new TabControl{Dock=DockStyle.Fill}; Controls.Add(t);t.BringToFront();
            foreach(var x in new[]{Tuple.Create("Review groups",groups),Tuple.Create("Services",services),Tuple.Create("Projected intervals",segments)}){
                var tab=new TabPage(x.Item1); tab.Controls.Add(x.Item2); t.TabPages.Add(tab); }
            var quantityTab=new TabPage("Quantity export"); quantityTab.Controls.Add(new QuantityPanel()); t.TabPages.Add(quantityTab);
            var h=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,
                Text="WORKFLOW\r\nSelect a corridor or area in Navisworks. Close this window to change selection, then reopen it. Analyze the selected objects or explicitly choose Entire model. Level and zone filters use source metadata. Missing zones use the area label.\r\n\r\nREVIEW\r\nEdit Decision (Pending, Accepted, Rejected) and Notes in the groups table. Preview changes only the camera. Creating viewpoints includes Pending and Accepted groups. Rejecting a group retains all raw evidence and lengths. Existing viewpoints are not deleted.\r\n\r\nLENGTHS\r\nService lengths come from typed source properties, converted to metres. Projected intervals follow the chosen world axis, exclude gaps and count once per zone/level. They are not verified routed corridor lengths. Analyze one corridor at a time. Whole objects are included; selection does not clip lengths.\r\n\r\nQUANTITIES\r\nQuantity export has its own category choices and scope. Refresh categories, choose the categories, then export quantities. All categories are listed. Architectural, Structural, MEP, Civil / Site and Other presets help choose categories. All categories are selected initially. Presets can be combined and adjusted manually. Area and volume require typed model properties. Counts, available totals and quantity coverage counts are included in Summary and Type totals. Weight units are not inferred.\r\n\r\nLIMITATIONS\r\nOrientation and detection locations use world bounding boxes. Fittings, diagonal/sloped/curved and flexible services need review. No verified connector graph or structural support design is inferred. Missing weights remain blank; source weight units are not inferred.\r\n\r\nSETTINGS\r\nSave settings to JSON to edit property aliases, corridor start/end stations (metres), context radius, minimum segment and other tolerances. Reload before analysis. Viewpoints and selection sets are added to the current document only. Save a separate working copy in Navisworks if you want to retain them. This tool never saves or overwrites a model.\r\n\r\nLarge data previews show the first 5,000 rows; Excel and saved review contain all records."};
            var helpTab=new TabPage("Help and limits"); helpTab.Controls.Add(h); t.TabPages.Add(helpTab);
            // When the window is reopened, it restores the last analyzed or loaded session held by
            // Plugin.
            if(Plugin.LastSession!=null){session=Plugin.LastSession;ShowSession();}
            // While Analyze is running, closing only requests cancellation and the window stays
            // open. It can close once the guard has cleared busy.
            FormClosing+=(sender,e)=>{if(busy){cancelled=true;e.Cancel=true;}};
        }
        static DataGridView Grid(bool readOnly){return new DataGridView{Dock=DockStyle.Fill,ReadOnly=readOnly,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=true,BackgroundColor=Color.White};}
        /// <summary>
        /// Wraps each action in a shared guard; the comparisons on text pick out buttons that need
        /// special handling.
        /// </summary>
        void Button(FlowLayoutPanel p,string text,Action action)
        {
            var b=new Button{Text=text,AutoSize=true,Height=29};
            // Cancel skips the guard so it still works during Analyze, when Application.DoEvents
            // can deliver clicks mid-run.
            b.Click+=(s,e)=>{if(text=="Cancel"){cancelled=true;return;}
                // Both busy and Plugin.OperationActive block a second action from starting,
                // including clicks pumped by DoEvents during an analysis.
                if(busy||Plugin.OperationActive)return;Plugin.OperationActive=true;
                // Every action except account access runs inside the disposable scope from
                // CommercialAccess.BeginExport.
                try{if(text=="Account & updates"){action();}else using(CommercialAccess.BeginExport()){action();}}
                catch(OperationCanceledException){status.Text="Cancelled. Previous results retained.";}
                catch(Exception ex){MessageBox.Show(this,ex.Message,"VALRIREX analysis",MessageBoxButtons.OK,MessageBoxIcon.Information);}
                finally{busy=false;Plugin.OperationActive=false;Cursor=Cursors.Default;}};
            p.Controls.Add(b);
        }
        /// <summary>
        /// An empty or whitespace area label throws before Validate runs. SelectionOnly is the
        /// inverse of the Entire model box.
        /// </summary>
        Options ReadOptions(){var o=Store.Clone(options);o.Area=area.Text.Trim();if(o.Area.Length==0)throw new ArgumentException("Enter an area label.");o.LevelFilter=level.Text.Trim();o.ZoneFilter=zone.Text.Trim();o.Axis=axis.SelectedIndex;o.GroupM=(double)grouping.Value;o.SelectionOnly=!all.Checked;o.Validate();return o;}
        void Analyze()
        {
            busy=true;cancelled=false;Cursor=Cursors.WaitCursor;var o=ReadOptions();var clock=Stopwatch.StartNew();
            // Pumps the message loop at most about every 150 ms, so the Cancel button and the
            // close request can set cancelled. For example, a poll 40 ms after the last pump just
            // returns the flag.
            Func<bool> cancel=()=>{if(clock.ElapsedMilliseconds>150){Application.DoEvents();clock.Restart();}return cancelled;};
            // The session is replaced only after Extract returns, so an exception from it leaves
            // the previous session and grids in place.
            var s=NavisworksAdapter.Extract(Autodesk.Navisworks.Api.Application.ActiveDocument,o,cancel,(n,t)=>{status.Text=t+" | "+n+" services";Application.DoEvents();});
            session=s;Plugin.LastSession=session;ShowSession();
        }
        /// <summary>
        /// EndEdit commits any in-cell grid edit so the ColumnChanged handler updates the session
        /// before the action reads its groups.
        /// </summary>
        void Need(){if(session==null)throw new InvalidOperationException("Analyze a scope or load a saved review first.");groups.EndEdit();}
        void ShowSession()
        {
            options=session.Options;area.Text=options.Area;level.Text=options.LevelFilter;zone.Text=options.ZoneFilter;
            all.Checked=!options.SelectionOnly;axis.SelectedIndex=options.Axis;grouping.Value=(decimal)options.GroupM;
            review=new DataTable();foreach(var c in new[]{"ID","Zone","Level","Decision","Notes","Reasons","Viewpoint"})review.Columns.Add(c);
            // Only the first 5,000 groups are shown; the rest stay in the session and are still
            // saved and exported.
            foreach(var g in session.Groups.Take(5000))review.Rows.Add(g.Id,g.Zone,g.Level,g.Decision,g.Notes,g.Reasons,g.Viewpoint);
            groups.DataSource=review;foreach(DataGridViewColumn c in groups.Columns)c.ReadOnly=c.Name!="Decision"&&c.Name!="Notes";
            var combo=new DataGridViewComboBoxColumn{DataPropertyName="Decision",Name="Decision",HeaderText="Decision"};combo.Items.AddRange(new object[]{"Pending","Accepted","Rejected"});
            // Swaps the bound text column for a combo box at the same position, limiting Decision
            // to the three values LoadReview accepts.
            var i=groups.Columns["Decision"].Index;groups.Columns.RemoveAt(i);groups.Columns.Insert(i,combo);
            // Writes Decision and Notes edits back to the session group whose Id matches the row's
            // ID. Edits to any other column are ignored.
            review.ColumnChanged+=(s,e)=>{if(e.Column.ColumnName!="Decision"&&e.Column.ColumnName!="Notes")return;
                var g=session.Groups.First(v=>v.Id==(string)e.Row["ID"]);g.Decision=(string)e.Row["Decision"];g.Notes=Convert.ToString(e.Row["Notes"]);};
            services.DataSource=session.Services.Take(5000).Select(v=>new{v.Id,v.Name,v.Kind,v.System,v.Size,v.Level,v.Zone,v.LengthM,v.Orientation,v.GeometryQuality}).ToList();
            segments.DataSource=session.Segments.Take(5000).Select(v=>new{v.Id,v.Zone,v.Level,v.StartM,v.EndM,v.LengthM,Services=v.ServiceIds.Count,v.Signature}).ToList();
            status.Text=session.Services.Count+" services | "+session.Detections.Count+" detections | "+session.Groups.Count+" review groups | "+session.Segments.Count+" projected intervals. Previews capped at 5,000 rows.";
        }
        /// <summary>
        /// Resolves the current grid row to its session group by matching the ID cell text.
        /// </summary>
        ReviewGroup Selected(){Need();if(groups.CurrentRow==null)throw new InvalidOperationException("Select a review group.");return session.Groups.First(g=>g.Id==Convert.ToString(groups.CurrentRow.Cells["ID"].Value));}
        void Preview(){NavisworksAdapter.Preview(session,Selected(),Autodesk.Navisworks.Api.Application.ActiveDocument);}
        /// <summary>
        /// Candidates are groups that are not Rejected and have no viewpoint yet; more than 1,000
        /// aborts before anything is created. ShowSession runs afterwards so the Viewpoint column
        /// shows the new names.
        /// </summary>
        void Views(){Need();int c=session.Groups.Count(g=>g.Decision!="Rejected"&&string.IsNullOrEmpty(g.Viewpoint));if(c>1000)throw new InvalidOperationException("More than 1,000 candidate viewpoints. Analyze a smaller scope or reject unwanted candidates first.");int n=NavisworksAdapter.CreateViews(session,Autodesk.Navisworks.Api.Application.ActiveDocument);ShowSession();MessageBox.Show(this,n+" viewpoints added. Save a separate Navisworks working copy to retain them.","VALRIREX viewpoints");}
        void Sets()
        {
            Need();NavisworksAdapter.CheckDocument(session,Autodesk.Navisworks.Api.Application.ActiveDocument);
            var d=Autodesk.Navisworks.Api.Application.ActiveDocument;int n=0;
            // Builds one selection set per distinct "zone | level" key among the services.
            foreach(var part in session.Services.GroupBy(v=>v.Zone+" | "+v.Level))
            {
                string name="VALRIREX "+session.RunId+" | "+part.Key;
                // A set is skipped if the root already has one with this name or with the
                // alternate prefix for the same run and key, so rerunning does not duplicate sets.
                if(d.SelectionSets.RootItem.Children.Any(v=>v.DisplayName==name||v.DisplayName=="Elteza "+session.RunId+" | "+part.Key))continue;
                var c=new ModelItemCollection();
                // Re-hashes source, path and the resolved item's InstanceGuid and compares the
                // result to the stored Id. A mismatch aborts, but sets added for earlier keys
                // remain.
                foreach(var v in part){var m=NavisworksAdapter.Resolve(d,v.Path);if(Analyzer.Hash(v.Source+"|"+v.Path+"|"+m.InstanceGuid)!=v.Id)throw new InvalidOperationException("A source object changed; analyze again.");c.Add(m);}
                d.SelectionSets.AddCopy(new SelectionSet(c){DisplayName=name});n++;
            }
            status.Text=n+" zone/level selection sets added.";
        }
        /// <summary>
        /// Returns the chosen path, or null if the dialog is dismissed; callers then do nothing.
        /// </summary>
        string Pick(bool save,string filter,string name)
        {using(FileDialog d=save?(FileDialog)new SaveFileDialog():new OpenFileDialog()){d.Filter=filter;d.FileName=name;return d.ShowDialog(this)==DialogResult.OK?d.FileName:null;}}
        void Export()
        {Need();var f=Pick(true,"Excel workbook|*.xlsx","VALRIREX-analysis.xlsx");if(f!=null){Workbook.Export(session,f);status.Text="Excel exported: "+f;}}
        void Save(){Need();var f=Pick(true,"VALRIREX review|*.json","VALRIREX-review.json");if(f!=null)Store.Save(f,session);}
        /// <summary>
        /// The loaded options and every group decision are checked before the current session is
        /// replaced, so a rejected file leaves the old review in place.
        /// </summary>
        void LoadReview(){var f=Pick(false,"VALRIREX review|*.json","");if(f!=null){var s=Store.Load<Session>(f);s.Options.Validate();if(s.Groups.Any(g=>g.Decision!="Pending"&&g.Decision!="Accepted"&&g.Decision!="Rejected"))throw new InvalidDataException("Invalid review decision.");session=s;Plugin.LastSession=session;ShowSession();}}
        /// <summary>
        /// Saves the current inputs, so an empty area label or failed validation throws before any
        /// dialog opens.
        /// </summary>
        void SaveSettings(){var o=ReadOptions();var f=Pick(true,"VALRIREX settings|*.json","VALRIREX-settings.json");if(f!=null)Store.Save(f,o);}
        /// <summary>
        /// Applies the loaded settings to the inputs and to options only. The current session and
        /// grids are left unchanged until the next Analyze.
        /// </summary>
        void LoadSettings(){var f=Pick(false,"VALRIREX settings|*.json","");if(f!=null){var o=Store.Load<Options>(f);o.Validate();options=o;area.Text=options.Area;level.Text=options.LevelFilter;zone.Text=options.ZoneFilter;axis.SelectedIndex=options.Axis;grouping.Value=(decimal)options.GroupM;all.Checked=!options.SelectionOnly;}}
    }
}
