/*
 * Reads quantity data from an open Navisworks document: model roots or the current selection are
 * walked depth-first, geometry nodes are folded into their nearest ancestor whose name ends in a
 * bracketed number, and each resulting element's properties are read from itself and up to five
 * ancestors, converted to metres and handed to QuantityRules. Inventory and InventorySources list
 * the category names, which are the children of each model root. Scan samples elements to build a
 * property schema and system list. ExtractConfigured collects filtered elements into a
 * QuantityResult for Export. Source models are identified throughout by their zero-based index as
 * an invariant string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Elteza.ServiceAnalysis;
using Autodesk.Navisworks.Api;

namespace Elteza.ServiceAnalysis
{
    public static class Quantities
    {
        /// <summary>
        /// Overwritten by Objects every 128 popped nodes so other code can read traversal progress
        /// while a read is running.
        /// </summary>
        public static string ProgressText="";
        
        private static bool IsMep(string category) {
            return CategoryPresets.Includes("MEP", category);
        }

        /// <summary>
        /// AncestorsAndSelf starts at the item and ends at the root, so this picks the nearest
        /// node, the item included, whose name ends like "Wall [12345]". If none matches, the item
        /// itself is returned.
        /// </summary>
        private static ModelItem Owner(ModelItem raw) {
            return (raw.AncestorsAndSelf.FirstOrDefault(a => System.Text.RegularExpressions.Regex.IsMatch(a.DisplayName ?? "", @"\[\d+\]$"))) ?? raw;
        }

        /// <summary>
        /// The second-to-last entry is the child of the root, which is the category level. An item
        /// whose only ancestor is the root, or the root itself, gives "Uncategorized".
        /// </summary>
        private static string Category(ModelItem item) {
            List<ModelItem> ancestors=item.AncestorsAndSelf.ToList();
            return ancestors.Count>1 ? ancestors[ancestors.Count-2].DisplayName : "Uncategorized";
        }

        public static List<ModelSourceChoice> Sources(Document d) {
            List<ModelSourceChoice> sources=new List<ModelSourceChoice>(); int index=0;
            // The Id is the model's position in d.Models, the same key format that Objects and
            // InventorySources compare against.
            foreach(Model model in d.Models){string source=NavisworksAdapter.CleanSource(model.FileName);sources.Add(new ModelSourceChoice{Id=(index++).ToString(System.Globalization.CultureInfo.InvariantCulture),Name=SourceName(source)});}
            return sources;
        }

        /// <summary>
        /// Sorting the selected paths makes the stamp independent of selection order. Two calls
        /// give equal strings only when the file, each model's file and root GUID, and the selected
        /// path set all match.
        /// </summary>
        public static string ScopeStamp(Document d, bool selected) {
            return d.FileName+"|"+string.Join("|",d.Models.Select(m=>m.FileName+"/"+m.RootItem.InstanceGuid))+(selected ? "|"+string.Join("|",d.CurrentSelection.SelectedItems.Select(i=>NavisworksAdapter.PathOf(d,i)).OrderBy(x=>x)) : "");
        }

        /// <summary>
        /// Owner and OwnerPath are copied down to descendants once a bracketed ancestor is met, so
        /// deeper geometry is reported under that owner.
        /// </summary>
        private class Node {
            public ModelItem Item; public ModelItem Owner; public string Category; public string Source; public string Path; public string OwnerPath; public string ModelKey;
        }

        /// <summary>
        /// Because this is an iterator, the argument checks and selection errors below are thrown
        /// on the first MoveNext, not when the method is called.
        /// </summary>
        private static IEnumerable<Node> Objects(Document d, bool selection, Func<bool> cancel, HashSet<string> chosen = null, QuantityExportOptions options = null) {
            if (d == null || d.Models.Count == 0) throw new InvalidOperationException("Open a model first.");
            Stack<Node> stack=new Stack<Node>();
            if (selection) {
                var selected=d.CurrentSelection.SelectedItems.ToList();
                if (selected.Count==0) throw new InvalidOperationException("Select model objects first, or untick Selected objects only in Quantities.");
                foreach(var item in selected) {
                    // The model key is the part of the path before the first colon. It is matched
                    // against SourceIds, so selected items from unchosen models are skipped.
                    ModelItem owner=Owner(item); string source=NavisworksAdapter.CleanSource(owner.AncestorsAndSelf.Last().Model.FileName); string path=NavisworksAdapter.PathOf(d,owner); string modelKey=path.Split(':')[0];
                    if(options!=null && options.SourceIds!=null && !options.SourceIds.Contains(modelKey)) continue;
                    // A selected root is expanded into its category children, each filtered by the
                    // chosen names. Any other selection is filtered by its own category.
                    if(owner.Parent==null) {
                        int i=0; foreach(ModelItem child in owner.Children) { string name=child.DisplayName; if(chosen==null || chosen.Contains(name)) stack.Push(new Node{Item=child,Source=source,Path=path+i,Category=name,ModelKey=modelKey}); i++; }
                    } else { string name=Category(owner); if(chosen==null || chosen.Contains(name)) stack.Push(new Node{Item=owner,Source=source,Path=path,Category=name,ModelKey=modelKey}); }
                }
            } else {
                // Paths have the form "model:child". For example, the third category of the second
                // model gets "1:2" and model key "1".
                int m=0; foreach(Model root in d.Models) { string modelKey=m.ToString(System.Globalization.CultureInfo.InvariantCulture); if(options==null || options.SourceIds==null || options.SourceIds.Contains(modelKey)) { int i=0; foreach(ModelItem child in root.RootItem.Children) { string name=child.DisplayName; if(chosen==null || chosen.Contains(name)) stack.Push(new Node{Item=child,Source=NavisworksAdapter.CleanSource(root.FileName),Path=m+":"+i,Category=name,ModelKey=modelKey}); i++; } } m++; }
            }
            // The done set is keyed by owner path, so an owner with several geometry-bearing
            // descendants is yielded once. sampleCounts counts yields per model and category.
            var done=new HashSet<string>(StringComparer.Ordinal); var sampleCounts=new Dictionary<string,int>(); int visited=0;
            while(stack.Count>0) {
                // Progress reporting and the cancellation check run only on every 128th popped
                // node to keep the loop cheap.
                if(++visited%128==0) { ProgressText="Reading model hierarchy: "+visited.ToString("N0")+" nodes; "+done.Count.ToString("N0")+" elements"; if(cancel!=null && cancel()) throw new OperationCanceledException(); }
                // When a sample cap is set and reached for this model and category, the node is
                // dropped without expanding its children. For example, with a cap of 25 and 25
                // already yielded for "0|Walls", the rest of that branch is skipped. A cap of 0
                // disables this.
                Node node=stack.Pop(); string itemName=node.Item.DisplayName ?? ""; string sampleKey=node.ModelKey+"|"+node.Category; int seen; sampleCounts.TryGetValue(sampleKey,out seen); if(options!=null && options.SamplesPerSourceCategory>0 && seen>=options.SamplesPerSourceCategory) continue;
                bool isOwner = System.Text.RegularExpressions.Regex.IsMatch(itemName,@"\[\d+\]$");
                // Since the owner is set on pop and then passed down, the deepest bracketed node
                // on the path wins, which matches what Owner() finds.
                if(isOwner) { node.Owner=node.Item; node.OwnerPath=node.Path; }
                if(node.Item.HasGeometry) {
                    ModelItem actual=node.Owner ?? node.Item; string actualPath=node.OwnerPath ?? node.Path;
                    if(done.Add(actualPath)) { sampleCounts[sampleKey]=seen+1; yield return new Node{Item=actual,Category=node.Category,Source=node.Source,Path=actualPath,ModelKey=node.ModelKey}; }
                }
                // Children are pushed in order and so are popped in reverse. Each child's path
                // still carries its real index j.
                int j=0; foreach(ModelItem child in node.Item.Children) { stack.Push(new Node{Item=child,Owner=node.Owner,OwnerPath=node.OwnerPath,Category=node.Category,Source=node.Source,Path=node.Path+(":"+j),ModelKey=node.ModelKey}); j++; }
            }
        }

        /// <summary>
        /// Only names are collected; Count stays null. The set ignores case, so "Walls" and "WALLS"
        /// become one entry.
        /// </summary>
        public static List<CategoryInfo> Inventory(Document d, bool selection, Func<bool> cancel = null) {
            if (d == null || d.Models.Count == 0) throw new InvalidOperationException("Open a model first.");
            HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (selection) {
                List<ModelItem> selected = d.CurrentSelection.SelectedItems.ToList();
                if (selected.Count == 0) throw new InvalidOperationException("Select model objects first, or untick Selected objects only.");
                foreach (ModelItem item in selected) {
                    if (item.Parent == null) { foreach (ModelItem child in item.Children) names.Add(child.DisplayName); } else names.Add(Category(item));
                }
            } else {
                foreach (Model model in d.Models) foreach (ModelItem child in model.RootItem.Children) names.Add(child.DisplayName);
            }
            return names.OrderBy(n => n).Select(n => new CategoryInfo { Name = n, Count = null, Mep = IsMep(n) }).ToList();
        }

        public static List<CategoryInfo> InventorySources(Document d, bool selection, HashSet<string> sourceIds, Func<bool> cancel = null) {
            // A null set means all models. In selection mode the selection already determines the
            // models, so sourceIds is not applied.
            if (sourceIds == null) return Inventory(d,selection,cancel);
            if (sourceIds.Count == 0) throw new InvalidOperationException("Choose at least one source model.");
            if (selection) return Inventory(d,true,cancel);
            HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); int i=0;
            foreach(Model m in d.Models) { if(sourceIds.Contains((i++).ToString(System.Globalization.CultureInfo.InvariantCulture))) foreach(ModelItem child in m.RootItem.Children) names.Add(child.DisplayName); }
            return names.OrderBy(x=>x).Select(x=>new CategoryInfo{Name=x,Mep=IsMep(x)}).ToList();
        }

        /// <summary>
        /// A value that is not a display string keeps only the text after its first colon, for
        /// example "prefix:42" becomes "42". Text with no colon is returned whole.
        /// </summary>
        private static string Text(VariantData v) {
            if (v.IsDisplayString) return v.ToDisplayString();
            string s=v.ToString(); int j=s.IndexOf(':'); return j<0 ? s : s.Substring(j+1);
        }

        /// <summary>
        /// When not every property is requested, only properties whose display names are in this
        /// set are read. The set ignores case.
        /// </summary>
        private static readonly HashSet<string> CoreNames=new HashSet<string>(new[]{"Element ID","Element Id","Id","ID","Family","Family Name","Type Name","Family and Type","Reference Level","Level","Base Level","System Name","System Type","System Classification","Weight","Mass","Vic_Weight","Section Name Key","Section Name","Size","Column Width","Column Depth","Length","Duct Length","Width","Height","Depth","Thickness","Foundation Thickness","Default Thickness","Diameter","Nominal Diameter","Inside Diameter","Outside Diameter","Area","Host Area","Net Area","NetArea","Volume","Net Volume","NetVolume","b","h"},StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the first alias that has a non-blank value, or an empty string when none do.
        /// </summary>
        private static string Find(Dictionary<string,string> p, params string[] aliases) {
            foreach (string a in aliases) { string v; if (p.TryGetValue(a, out v) && !string.IsNullOrWhiteSpace(v)) return v; }
            return "";
        }

        private static NumericQuantity Measure(QuantityElement e, string unit, params string[] aliases) {
            // An alias containing '|' is matched against "Category|Property", otherwise against
            // the property name alone. The unit must match exactly, and null or negative values
            // fall through to the next alias.
            foreach (string a in aliases) { NumericQuantity q=e.Values.FirstOrDefault(x=>(a.IndexOf('|')>=0 ? x.Category+"|"+x.Property : x.Property).Equals(a,StringComparison.OrdinalIgnoreCase) && x.Unit == unit); if (q!=null && q.Value.HasValue && q.Value.Value>=0) return q; }
            return null;
        }

        private static QuantityElement Read(Node node, double scale, bool all) {
            ModelItem item = node.Item;
            QuantityElement e = new QuantityElement { Category = node.Category, Name = item.DisplayName, Path = node.Path, Source = node.Source, ModelKey = node.ModelKey };
            // The Id is a hash of source, tree path and instance GUID, so the same item at the
            // same path hashes the same across reads.
            e.Id = Analyzer.Hash(e.Source+"|"+e.Path+"|"+item.InstanceGuid);
            var properties=new List<ExportProperty>(); var seen=new HashSet<string>(StringComparer.Ordinal); var snapshot=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            int depth=0;
            // This takes the item and at most five ancestors. depth 0 is the item itself and is
            // labelled "Source".
            foreach (ModelItem scope in item.AncestorsAndSelf.Take(6)) {
                foreach (PropertyCategory category in scope.PropertyCategories) foreach (DataProperty property in category.Properties) {
                    if (!all && !CoreNames.Contains(property.DisplayName)) continue;
                    VariantData value=property.Value; string text=Text(value);
                    var p=new ExportProperty { Group=category.DisplayName, Name=property.DisplayName, Text=text, DataType=value.DataType.ToString(), Depth=depth, Origin=depth==0 ? "Source" : "Inherited ("+depth+")", Unit="" };
                    // Lengths scale linearly, areas by the square and volumes by the cube. With a
                    // millimetre document and a scale of 0.001, 2500 becomes 2.5 m and 1,000,000
                    // mm² becomes 1 m². Angles and plain doubles are left unscaled.
                    if (value.IsDoubleLength) { p.Number=value.ToDoubleLength()*scale; p.Unit="m"; }
                    else if (value.IsDoubleArea) { p.Number=value.ToDoubleArea()*scale*scale; p.Unit="m2"; }
                    else if (value.IsDoubleVolume) { p.Number=value.ToDoubleVolume()*scale*scale*scale; p.Unit="m3"; }
                    else if (value.IsDoubleAngle) { p.Number=value.ToDoubleAngle(); p.Unit="radians"; }
                    else if (value.IsDouble) { p.Number=value.ToDouble(); p.Unit="source units"; }
                    else if (value.IsInt32 && !System.Text.RegularExpressions.Regex.IsMatch(p.Name??"",@"(^id$| id$|guid|unique.?id)",System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { p.Number=value.ToInt32(); p.Unit="integer"; }
                    // NaN and infinite values lose their number but keep their text, and the
                    // origin is relabelled.
                    if (p.Number.HasValue && (double.IsNaN(p.Number.Value) || double.IsInfinity(p.Number.Value))) { p.Number=null; p.Origin="Invalid numeric source"; }
                    p.Key=QuantityRules.RawKey(category.Name ?? category.DisplayName, property.Name ?? property.DisplayName, p.DataType, p.Unit);
                    // Scopes run from the item outward, so when a key repeats, the value nearest
                    // the item is kept and inherited copies are dropped.
                    if (!seen.Add(p.Key)) continue;
                    properties.Add(p);
                    string group=category.DisplayName+"|"+property.DisplayName;
                    // Each value is stored under both "Group|Name" and the bare name. The first,
                    // nearest occurrence wins, for lookups by Find.
                    if (!snapshot.ContainsKey(group)) snapshot[group]=text;
                    if (!snapshot.ContainsKey(property.DisplayName)) snapshot[property.DisplayName]=text;
                }
                depth++;
            }
            e.SourceElementId = Find(snapshot,"Element ID","Element Id","Element|Id","Element|ID");
            // When no element id property is found, the number in a trailing bracket of the name
            // is used, for example "Pipe [778]" gives "778".
            if(string.IsNullOrWhiteSpace(e.SourceElementId)) { var m=System.Text.RegularExpressions.Regex.Match(e.Name??"",@"\[(\d+)\]$"); if(m.Success) e.SourceElementId=m.Groups[1].Value; }
            QuantityRules.Resolve(e,properties);
            e.Properties=properties;
            return e;
        }

        /// <summary>
        /// This is lazy like Objects, so these validations and the model walk run only once the
        /// result is enumerated.
        /// </summary>
        public static IEnumerable<QuantityElement> ReadElements(Document d, IEnumerable<string> categories, bool selection, QuantityExportOptions options, Func<bool> cancel = null) {
            HashSet<string> chosen = new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);
            if (chosen.Count==0) throw new InvalidOperationException("Choose at least one category.");
            if (options==null) options=new QuantityExportOptions();
            if (options.SourceIds!=null && options.SourceIds.Count==0) throw new InvalidOperationException("Choose at least one source model.");
            double scale = UnitConversion.ScaleFactor(d.Units, Units.Meters);

            int seen=0;
            // These are categories where at least one selected property key starts with "raw:".
            // They are read with every property so those raw keys exist to be kept.
            var catalogued=new HashSet<string>(options.SelectedProperties.Where(x=>x.Value.Any(k=>k.StartsWith("raw:",StringComparison.Ordinal))).Select(x=>x.Key),StringComparer.OrdinalIgnoreCase);
            foreach (Node node in Objects(d, selection, cancel, chosen, options)) {
                if ((++seen)%64==0 && cancel!=null && cancel()) throw new OperationCanceledException();
                QuantityElement e=Read(node,scale,options.AllProperties || (options.KeepProperties && catalogued.Contains(node.Category)));
                // The system filter runs after the read because the system key comes from resolved
                // properties.
                if(options.SystemKeys!=null && !options.SystemKeys.Contains(QuantityRules.SystemKey(e))) continue;
                // Properties are trimmed to those the options want, and calculation keys are kept
                // only when PipeCalculations is set. Without KeepProperties the list is emptied,
                // but the resolved quantities stay.
                if(options.KeepProperties) e.Properties=e.Properties.Where(p=>options.Wants(e.Category,p.Key) && (!QuantityRules.IsCalculation(p.Key) || options.PipeCalculations)).ToList(); else e.Properties.Clear();
                yield return e;
            }
        }

        public static PropertyScan Scan(Document d, IEnumerable<string> categories, bool selection, HashSet<string> sourceIds, bool full, Func<bool> cancel = null) {
            PropertyScan scan=new PropertyScan{Complete=full};var definitions=new Dictionary<string,Dictionary<string,PropertyDefinition>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string,SystemChoice> systems=new Dictionary<string,SystemChoice>(StringComparer.Ordinal);
            // A quick scan reads at most 25 elements per model and category and marks the scan
            // incomplete. A full scan has no cap.
            var options=new QuantityExportOptions{SourceIds=sourceIds,AllProperties=true,KeepProperties=true,PipeCalculations=true,SamplesPerSourceCategory=full ? 0 : 25};
            // Each element is counted under its system key. The first element seen for a key
            // supplies that system's name, type and classification.
            foreach(QuantityElement e in ReadElements(d,categories,selection,options,cancel)) { QuantityRules.Observe(scan,e,definitions); string key=QuantityRules.SystemKey(e); SystemChoice s; if(!systems.TryGetValue(key,out s)){s=new SystemChoice{Key=key,Name=e.SystemName,Type=e.SystemType,Classification=e.SystemClassification};systems[key]=s;} s.Elements++; }
            if(scan.Elements==0) throw new InvalidOperationException("No source elements matched the chosen categories and models.");
            scan.Systems=systems.Values.OrderBy(x=>x.Name).ThenBy(x=>x.Type).ToList();
            foreach(CategorySchema c in scan.Categories.Values) c.Properties=c.Properties.OrderBy(x=>x.Group).ThenBy(x=>x.Name).ToList();
            return scan;
        }

        /// <summary>
        /// This uses default options with no source, system or sample filtering.
        /// </summary>
        public static QuantityResult Extract(Document d, IEnumerable<string> categories, bool selection, Func<bool> cancel = null) {
            return ExtractConfigured(d,categories,selection,new QuantityExportOptions(),cancel);
        }

        public static QuantityResult ExtractConfigured(Document d, IEnumerable<string> categories, bool selection, QuantityExportOptions options, Func<bool> cancel = null) {
            List<string> chosen=categories.ToList();
            QuantityResult r = new QuantityResult { Document = d.FileName, Scope = selection ? "Selected source elements" : "Coordinated model", SelectedCategories = chosen.OrderBy(x=>x).ToList(), PipeCalculations=options!=null && options.PipeCalculations };
            // The lazy sequence is materialised here, so cancellation and errors from the walk
            // surface inside this loop.
            foreach (QuantityElement e in ReadElements(d,chosen,selection,options,cancel)) r.Elements.Add(e);
            if (r.Elements.Count == 0) throw new InvalidOperationException("No source elements matched the selected models, categories and systems.");
            return r;
        }

        /// <summary>
        /// Yields the header first, then each row unchanged.
        /// </summary>
        internal static IEnumerable<object[]> Rows(object[] header, IEnumerable<object[]> rows) { yield return header; foreach (object[] r in rows) yield return r; }
        /// <summary>
        /// Nulls are ignored. If every value is null the result is null rather than 0, for example
        /// {1, null, 2} gives 3 and {null} gives null.
        /// </summary>
        internal static object Available(IEnumerable<double?> values) {
            List<double?> v=values.Where(x=>x.HasValue).ToList();
            return v.Count==0 ? (object)null : v.Sum(x=>x.Value);
        }

        /// <summary>
        /// Keeps the segment after the last slash or backslash and URL-unescapes it, so
        /// "C:\models\A%20B.nwc" becomes "A B.nwc".
        /// </summary>
        private static string SourceName(string source) {
            source=NavisworksAdapter.CleanSource(source); int i=Math.Max(source.LastIndexOf('/'),source.LastIndexOf('\\')); return Uri.UnescapeDataString(i>=0?source.Substring(i+1):source);
        }

        /// <summary>
        /// Writes the workbook with branding settings from BrandingSettings.Load(null) and passes
        /// cancellation through.
        /// </summary>
        public static void Export(QuantityResult result, string file, Func<bool> cancel = null) { QuantityWorkbook.Export(result,file,BrandingSettings.Load(null),cancel); }
    }
}
