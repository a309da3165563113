/*
 * Pulls pipe, duct, cable tray and conduit objects out of an open Navisworks document and turns
 * them into Service records in metres, then hands the session to the analyzer. Extract walks the
 * chosen roots, keeps one record per owning item, fills mapped properties and applies the level
 * and zone filters. Each record stores a child-index path and an identity hash, so CheckDocument
 * can later resolve the item again and confirm it is unchanged. CreateViews and Preview run that
 * check first, then frame review group points in saved or current viewpoints.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.Serialization; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization; using System.Windows.Forms; using System.Xml; using Autodesk.Navisworks.Api; using Autodesk.Navisworks.Api.Plugins; using GuiApplication = Autodesk.Navisworks.Api.Application;
namespace Elteza.ServiceAnalysis {
public static class NavisworksAdapter {
 /// <summary>
 /// Maps category display names, found on an item or its ancestors, to the four service kinds.
 /// Lookups ignore case.
 /// </summary>
 static readonly Dictionary<string,string> Kinds=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"Pipes","Pipe"},{"Pipe Fittings","Pipe"},{"Pipe Accessories","Pipe"},{"Flex Pipes","Pipe"},{"Ducts","Duct"},{"Duct Fittings","Duct"},{"Duct Accessories","Duct"},{"Flex Ducts","Duct"},{"Cable Trays","Cable tray"},{"Cable Tray Fittings","Cable tray"},{"Conduits","Conduit"},{"Conduit Fittings","Conduit"}};
 /// <summary>
 /// Fingerprint of the model set: the document file name plus each model's file name and root
 /// bounding box, hashed. Adding, reordering or moving a model changes the key, and CheckDocument
 /// then refuses the session.
 /// </summary>
 public static string Key(Document doc) { return Analyzer.Hash(doc.FileName+"|"+string.Join("|",doc.Models.Select(m=>m.FileName+":"+m.RootItem.BoundingBox()))); }
 /// <summary>
 /// Encodes an item as "modelIndex:childIndex:..." by walking up the parent links and recording the
 /// item's position among its siblings at each step. For example, the third child of the first
 /// child of model 1's root gives "1:0:2". A root itself gives "1:" with an empty tail, which
 /// Resolve skips.
 /// </summary>
 public static string PathOf(Document doc,ModelItem item) {
  int m=0; foreach(Model model in doc.Models){ if(Equals(model.RootItem,item.AncestorsAndSelf.Last())) break; m++; }
  var idx=new List<int>(); var cur=item;
  while(cur.Parent!=null){ var p=cur.Parent; int i=0; foreach(ModelItem c in p.Children){ if(Equals(c,cur)) break; i++; } idx.Add(i); cur=p; }
  idx.Reverse(); return m+":"+string.Join(":",idx); }
 /// <summary>
 /// Reverses PathOf by starting at the model root and descending by child index. A bad or
 /// out-of-range index throws, and CheckDocument reports that as a mismatch.
 /// </summary>
 public static ModelItem Resolve(Document doc,string path) {
  var p=path.Split(':'); var item=doc.Models[int.Parse(p[0])].RootItem;
  foreach(string i in p.Skip(1)) if(i.Length>0) item=item.Children.ElementAt(int.Parse(i));
  return item; }
 /// <summary>
 /// Validates the options, collects the roots, scans every descendant and produces one Service per
 /// owning item. Progress and cancel are optional; both are checked every 500 scanned items, and
 /// cancel aborts with OperationCanceledException. An empty document, an empty selection, zero
 /// matches or more than MaxServices all throw, so no partial session is returned.
 /// </summary>
 public static Session Extract(Document doc,Options o,Func<bool> cancel,Action<int,string> progress) {
  o.Validate(); if(doc==null||doc.Models.Count==0) throw new InvalidOperationException("Open a coordinated model first.");
  var s=new Session{Document=doc.FileName,ModelKey=Key(doc),Options=o};
  // Factor from document units to metres; every bounding box and typed length below is multiplied
  // by it.
  double scale=UnitConversion.ScaleFactor(doc.Units,Units.Meters);
  var roots=new List<ModelItem>();
  // Selection mode fails on an empty selection instead of falling back to the whole model.
  // Entire-model mode starts at the children of each model root.
  if(o.SelectionOnly){ roots.AddRange(doc.CurrentSelection.SelectedItems); if(roots.Count==0) throw new InvalidOperationException("Select an area, services or a saved set in Navisworks, then analyze. Or choose Entire model explicitly."); }
  else foreach(Model model in doc.Models) foreach(ModelItem item in model.RootItem.Children) roots.Add(item);
  // seen keeps one Service per owner, even though the owner and each of its geometry children are
  // visited, and also when selected roots overlap.
  var seen=new HashSet<ModelItem>(); int scan=0;
  foreach(ModelItem root in roots) foreach(ModelItem item in root.DescendantsAndSelf) {
   // scan counts every visited item, with or without geometry. The number reported to progress is
   // the count of services found so far.
   scan++; if(scan%500==0){ if(progress!=null) progress(s.Services.Count,"Scanning model items: "+scan); if(cancel!=null&&cancel()) throw new OperationCanceledException(); }
   if(!item.HasGeometry) continue;
   // The category is the first name, going from the item upward, that is a key in Kinds; items
   // under no such name are skipped.
   string category=item.AncestorsAndSelf.Select(a=>a.DisplayName).FirstOrDefault(n=>Kinds.ContainsKey(n)); if(category==null) continue;
   // The owner is the nearest item, self first, whose name ends in a bracketed number such as
   // "Pipe [42]". Without one, the geometry item itself is the owner.
   var owner=item.AncestorsAndSelf.FirstOrDefault(a=>Regex.IsMatch(a.DisplayName??"",@"\[\d+\]$"))??item; if(!seen.Add(owner)) continue;
   BoundingBox3D box=owner.BoundingBox(); if(box.IsEmpty) continue;
   // Min and Max are the world-aligned box corners in metres. Fitting is true for any category
   // containing "Fitting" or "Accessories", for example "Duct Accessories".
   var svc=new Service{Path=PathOf(doc,owner),Source=CleanSource(owner.AncestorsAndSelf.Last().Model.FileName),Name=owner.DisplayName,Kind=Kinds[category],Category=category,Min=new V(box.Min.X*scale,box.Min.Y*scale,box.Min.Z*scale),Max=new V(box.Max.X*scale,box.Max.Y*scale,box.Max.Z*scale),Fitting=category.IndexOf("Fitting",StringComparison.OrdinalIgnoreCase)>=0||category.IndexOf("Accessories",StringComparison.OrdinalIgnoreCase)>=0};
   // CheckDocument recomputes this hash from the same three parts to confirm identity.
   svc.Id=Analyzer.Hash(svc.Source+"|"+svc.Path+"|"+owner.InstanceGuid);
   var scopeNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // Properties are read from the owner and at most two ancestors, nearest first, so when a
   // category|name pair repeats, the owner's value wins.
   foreach(ModelItem scope in owner.AncestorsAndSelf.Take(3)) foreach(PropertyCategory group in scope.PropertyCategories) foreach(DataProperty p in group.Properties) {
    string key=group.DisplayName+"|"+p.DisplayName; if(!scopeNames.Add(key)||key=="Item|Source File") continue;
    // Only DoubleLength values get LengthM, scaled to metres; other types keep just their text.
    svc.Properties.Add(new PropertyValue{Category=group.DisplayName,Name=p.DisplayName,Text=Text(p.Value),Type=p.Value.DataType.ToString(),LengthM=p.Value.IsDoubleLength?p.Value.ToDoubleLength()*scale:(double?)null});
   }
   // Each field takes the first alias in o.Map with non-blank text, or an empty string when the
   // key is unmapped or nothing matches.
   svc.System=Mapped(svc,o,"System"); svc.Size=Mapped(svc,o,"Size"); svc.Level=Mapped(svc,o,"Level"); svc.Zone=Mapped(svc,o,"Zone"); svc.Weight=Mapped(svc,o,"Weight");
   if(string.IsNullOrWhiteSpace(svc.Size)){
    // Fallback size in millimetres: Width 0.3 m and Height 0.2 m give "300 x 200 mm". If the first
    // alias that has text is not a typed length, no size is set.
    var w=Find(svc,"Width","Diameter","Nominal Diameter","Tray Width");var h=Find(svc,"Height","Tray Height");
    if(w!=null&&w.LengthM!=null) svc.Size=(w.LengthM.Value*1000).ToString("0.###", CultureInfo.InvariantCulture)+(h!=null&&h.LengthM!=null?" x "+(h.LengthM.Value*1000).ToString("0.###",CultureInfo.InvariantCulture):"")+" mm";
   }
   // A missing zone takes the manual area label, so the zone filter is then matched against
   // o.Area.
   if(string.IsNullOrWhiteSpace(svc.Level)) svc.Level="Unassigned level"; if(string.IsNullOrWhiteSpace(svc.Zone)) svc.Zone=o.Area;
   // Both filters are case-insensitive substring matches. A dropped service's owner stays marked
   // as seen.
   if(!string.IsNullOrWhiteSpace(o.LevelFilter)&&svc.Level.IndexOf(o.LevelFilter,StringComparison.OrdinalIgnoreCase)<0) continue;
   if(!string.IsNullOrWhiteSpace(o.ZoneFilter)&&svc.Zone.IndexOf(o.ZoneFilter,StringComparison.OrdinalIgnoreCase)<0) continue;
   // A matched property with text but no typed length yields a null LengthM, while LengthSource
   // still names that property.
   var lenProp=Find(svc,o.Map["Length"]); svc.LengthM=lenProp==null?null:lenProp.LengthM; svc.LengthSource=lenProp==null?"Unavailable":lenProp.Category+"|"+lenProp.Name;
   // NaN and negative lengths are cleared; zero is kept as source data.
   if(svc.LengthM.HasValue&&(double.IsNaN(svc.LengthM.Value)||svc.LengthM.Value<0)) { svc.LengthM=null; svc.LengthSource="Invalid source length"; }
   // dims holds the box extents sorted largest first, and axis indexes the letters "XYZ".
   V size=svc.Max-svc.Min; int axis=Analyzer.Longest(size); var dims=new[]{size.X,size.Y,size.Z}.OrderByDescending(v=>v).ToArray();
   svc.Orientation=svc.Fitting?"Fitting":("XYZ"[axis]+" axis (inferred)");
   // An item counts as axis-aligned only when its longest extent exceeds 2.5 times the next one.
   // For example, 6 x 0.2 x 0.2 m passes, while 2 x 1 x 0.2 m is ambiguous.
   svc.GeometryQuality=svc.Fitting?"Fitting geometry; centerline unavailable":(dims[0]>2.5*dims[1]?"Axis-aligned bounds inference":"Ambiguous bounds; diagonal, compact or curved geometry");
   // Flex categories override the quality text whatever the extent ratio.
   if(svc.Category.StartsWith("Flex",StringComparison.OrdinalIgnoreCase)) svc.GeometryQuality="Flexible geometry; centerline unavailable";
   s.Services.Add(svc);
   // The check runs after adding, so exactly MaxServices services are allowed; one more aborts the
   // whole run.
   if(s.Services.Count>o.MaxServices) throw new InvalidOperationException("Service limit exceeded. Reduce the selected scope or raise MaxServices in settings; no partial result was accepted.");
  }
  if(s.Services.Count==0) throw new InvalidOperationException("No supported service objects matched this scope and filters. Inspect the diagnostics and property mapping.");
  s.Warnings.Add("Candidate detection is conservative: every service boundary, fitting and uncertain geometry is retained. Review before using for support design.");
  s.Warnings.Add("World geometry and typed DoubleLength properties converted from "+doc.Units+" to metres. Source strings retain their original units. Missing lengths and weight remain unavailable; zero values are source data, not confirmation.");
  s.Warnings.Add("Orientation and transition locations use world-aligned bounding boxes, not verified connectors or centerlines. Diagonal, sloped, curved and flexible elements need engineering review; slender diagonal items can also be ambiguous.");
  s.Warnings.Add("Segments are straight-axis occupied intervals per zone and level, not a connected corridor route. Gaps are excluded; multiple disconnected runs in one scope share the projection. Use one corridor per run.");
  s.Warnings.Add("Service length totals count each extracted object once, without spatial clipping. Area selection includes whole objects. Fittings with source Length are reported separately from straight service totals.");
  s.Warnings.Add("Zone/level organization uses model metadata and the manual area label when zone metadata is missing. No room containment inference or model geometry changes are performed.");
  // Analysis runs only after every extraction check has passed.
  Analyzer.Analyze(s,cancel); return s;
 }
 /// <summary>
 /// Cuts everything from the first '?' onward; null gives an empty string.
 /// </summary>
 public static string CleanSource(string s) { return (s??"").Split('?')[0]; }
 /// <summary>
 /// For values without display text, the part of ToString before the first colon is removed.
 /// </summary>
 static string Text(VariantData v){ if(v.IsDisplayString) return v.ToDisplayString(); string s=v.ToString(); int i=s.IndexOf(':'); return i<0?s:s.Substring(i+1); }
 /// <summary>
 /// Tries the aliases in order and returns the first property with non-blank text. An alias
 /// containing '|' is compared with "Category|Name", otherwise with the name alone, ignoring case.
 /// </summary>
 static PropertyValue Find(Service s,params string[] aliases){
  foreach(string a in aliases){ PropertyValue v=s.Properties.FirstOrDefault(p=>string.Equals(a.IndexOf('|')>=0?p.Category+"|"+p.Name:p.Name,a,StringComparison.OrdinalIgnoreCase)); if(v!=null&&!string.IsNullOrWhiteSpace(v.Text)) return v; }
  return null; }
 static string Mapped(Service s,Options o,string key){ string[] aliases; if(!o.Map.TryGetValue(key,out aliases)) return ""; var v=Find(s,aliases); return v==null?"":v.Text; }
 /// <summary>
 /// The model key must match, then every service must resolve by path to an item with the same
 /// identity hash and box corners within 0.1 mm of the saved ones. Any failure, including a bad
 /// path, is rethrown naming that service.
 /// </summary>
 public static void CheckDocument(Session s,Document doc) {
  if(doc==null||Key(doc)!=s.ModelKey) throw new InvalidOperationException("The model set differs from this analysis. Run a new analysis before applying review output.");
  double scale=UnitConversion.ScaleFactor(doc.Units,Units.Meters);
  foreach(Service svc in s.Services){ try {
   var item=Resolve(doc,svc.Path); BoundingBox3D box=item.BoundingBox(); string source=CleanSource(item.AncestorsAndSelf.Last().Model.FileName);
   if(Analyzer.Hash(source+"|"+svc.Path+"|"+item.InstanceGuid)!=svc.Id || box.IsEmpty || new V(box.Min.X*scale,box.Min.Y*scale,box.Min.Z*scale).Distance(svc.Min)>0.0001 || new V(box.Max.X*scale,box.Max.Y*scale,box.Max.Z*scale).Distance(svc.Max)>0.0001) throw new InvalidOperationException("Source identity or geometry changed.");
  } catch(Exception exception){ throw new InvalidOperationException("Source object "+svc.Name+" differs from the saved review. Analyze this scope again before adding output.",exception); } }
 }
 /// <summary>
 /// Saves one viewpoint per review group that is not rejected into a run folder and returns how
 /// many were newly created. The folder is looked up under either of two names and created only
 /// when neither exists, so reruns reuse it.
 /// </summary>
 public static int CreateViews(Session s,Document doc) {
  CheckDocument(s,doc);
  int c=0;
  string folderName="VALRIREX - "+s.Options.Area+" - "+s.RunId;
  string legacyName="Elteza - "+s.Options.Area+" - "+s.RunId;
  GroupItem parent=doc.SavedViewpoints.RootItem.Children.OfType<GroupItem>().FirstOrDefault(f=>f.DisplayName==folderName);
  if(parent==null) parent=doc.SavedViewpoints.RootItem.Children.OfType<GroupItem>().FirstOrDefault(f=>f.DisplayName==legacyName);
  if(parent==null) { var folder=new FolderItem{DisplayName=folderName}; doc.SavedViewpoints.AddCopy(folder); parent=doc.SavedViewpoints.RootItem.Children.OfType<GroupItem>().First(f=>f.DisplayName==folderName); }
  else folderName=parent.DisplayName;
  // Only the exact Decision "Rejected" is skipped; any other value, including null, gets a
  // viewpoint.
  foreach(ReviewGroup g in s.Groups.Where(g=>g.Decision!="Rejected")) {
   string name=g.Id+" - "+g.Zone+" - "+g.Level;
   // An existing viewpoint with the same name is kept as it is and not added again.
   if(parent.Children.Any(v=>v.DisplayName==name)) { g.Viewpoint=folderName+"/"+name; continue; }
   var vp=doc.CurrentViewpoint.CreateCopy(); double f=UnitConversion.ScaleFactor(Units.Meters,doc.Units); double ctx=s.Options.ContextM; V q=g.Point;
   // Frames a cube of half-size ContextM around the group point, converted from metres back to
   // document units. For example, ContextM 2 at (10,5,3) frames 8–12, 3–7 and 1–5 m.
   vp.ZoomBox(new BoundingBox3D(new Point3D((q.X-ctx)*f,(q.Y-ctx)*f,(q.Z-ctx)*f),new Point3D((q.X+ctx)*f,(q.Y+ctx)*f,(q.Z+ctx)*f)));
   doc.SavedViewpoints.AddCopy(parent,new SavedViewpoint(vp){DisplayName=name});
   // Viewpoint is set for both new and existing entries, but c counts only the new ones.
   g.Viewpoint=folderName+"/"+name; c++; }
  return c; }
 /// <summary>
 /// Uses the same framing as CreateViews, but only moves the current view and saves nothing.
 /// </summary>
 public static void Preview(Session s,ReviewGroup g,Document doc) {
  CheckDocument(s,doc);
  var vp=doc.CurrentViewpoint.CreateCopy(); double f=UnitConversion.ScaleFactor(Units.Meters,doc.Units); double ctx=s.Options.ContextM; V q=g.Point;
  vp.ZoomBox(new BoundingBox3D(new Point3D((q.X-ctx)*f,(q.Y-ctx)*f,(q.Z-ctx)*f),new Point3D((q.X+ctx)*f,(q.Y+ctx)*f,(q.Z+ctx)*f)));
  doc.CurrentViewpoint.CopyFrom(vp); }
}
}
