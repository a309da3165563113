/*
 * Provides Navisworks add-in commands that open a quantity window, plus the data types and rules
 * behind its property scan and export. Each command shows the same form modally. The form hosts
 * the panel that does the work. QuantityRules.Resolve takes one element's flat property list,
 * fills the element's resolved fields (identity, system, size, measured quantities, pipe volumes)
 * and appends them back to that list as "Resolved" and "Calculated" entries. QuantityRules.Observe
 * then folds each element's properties into a per-category schema inside a PropertyScan. It uses
 * an index dictionary that the caller keeps for the whole scan.
 */
using System;
using System.Linq;
using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace Elteza.ServiceAnalysis
{
    public class QuantityForm : Form
    {
        public QuantityForm()
        {
            // Window size is clamped to the primary screen's working area less a margin. On a
            // 1366-pixel-wide screen the width becomes 1326 rather than 1440.
            Text = "VALRIREX Quantity Plugin"; Width = Math.Min(1440, Screen.PrimaryScreen.WorkingArea.Width - 40);
            Height = Math.Min(900, Screen.PrimaryScreen.WorkingArea.Height - 60);
            MinimumSize = new Size(1040, 620); StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new QuantityPanel());
        }
    }

    public class QuantityPlugin : AddInPlugin
    {
        public override int Execute(params string[] args)
        {
            // Shows the form modally, owned by the Navisworks main window, and disposes it once
            // closed.
            using (var f = new QuantityForm()) f.ShowDialog(Autodesk.Navisworks.Api.Application.Gui.MainWindow);
            return 0;
        }
    }

    [Plugin("ValrirexQuantityPilot", "ECOM", DisplayName = "VALRIREX Quantity Plugin — Titan pilot",
        ToolTip = "Internal validation against the hosted Titan service")]
    public class HostedPilotPlugin : AddInPlugin
    {
        public override int Execute(params string[] args)
        {
            // Same form as the plain command, with only the caption changed.
            using (var f = new QuantityForm()) { f.Text = "VALRIREX Quantity Plugin — Titan pilot"; f.ShowDialog(Autodesk.Navisworks.Api.Application.Gui.MainWindow); }
            return 0;
        }
    }

    public class ExportProperty
    {
        public string Key, Group, Name, Unit, DataType, Text, Origin = "Source"; public double? Number; public int Depth;
        /// <summary>
        /// Spreadsheet value: a number wins, then a parsed boolean when DataType is "Boolean", then
        /// non-blank text, else null. With DataType "Boolean", Text "True" gives true, but "yes"
        /// fails bool.TryParse and stays the string "yes".
        /// </summary>
        public object Cell => Number.HasValue ? (object)Number.Value : (DataType == "Boolean" && bool.TryParse(Text, out var b) ? (object)b : (string.IsNullOrWhiteSpace(Text) ? null : Text));
        public bool HasValue => Number.HasValue || !string.IsNullOrWhiteSpace(Text);
    }

    public class PropertyDefinition
    {
        /// <summary>
        /// Present counts elements where the property had a value. Example holds the first such
        /// value, shortened by Observe.
        /// </summary>
        public string Key, Group, Name, Unit, DataType, Example, Origin; public int Present;
        /// <summary>
        /// Column caption, e.g. Group "Dimensions", Name "Length", Unit "m" gives "Dimensions |
        /// Length [m]". An empty unit adds no brackets.
        /// </summary>
        public string Header => Group + " | " + Name + (string.IsNullOrEmpty(Unit) ? "" : " [" + Unit + "]");
    }

    public class CategorySchema { public string Category; public int Elements; public List<PropertyDefinition> Properties = new List<PropertyDefinition>(); }

    public class SystemChoice
    {
        public string Key, Name, Type, Classification; public int Elements;
        /// <summary>
        /// List text, e.g. "Supply Air · Duct (1,204)". A blank name shows "(No named system)".
        /// </summary>
        public override string ToString() => (string.IsNullOrWhiteSpace(Name) ? "(No named system)" : Name)
            + (string.IsNullOrWhiteSpace(Type) ? "" : " · " + Type) + " (" + Elements.ToString("N0") + ")";
    }
    public class ModelSourceChoice { public string Id, Name; public override string ToString() => Name; }

    public class PropertyScan
    {
        /// <summary>
        /// Category names match case-insensitively, so "Pipes" and "pipes" share one schema.
        /// </summary>
        public Dictionary<string, CategorySchema> Categories =
            new Dictionary<string, CategorySchema>(StringComparer.OrdinalIgnoreCase);
        public List<SystemChoice> Systems = new List<SystemChoice>();
        public bool Complete;
        public int Elements;
    }

    public class QuantityExportOptions
    {
        public HashSet<string> SourceIds;
        public HashSet<string> SystemKeys;
        public Dictionary<string, HashSet<string>> SelectedProperties =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        public bool PipeCalculations;
        public bool KeepProperties;
        public bool AllProperties;
        public int SamplesPerSourceCategory;

        /// <summary>
        /// AllProperties overrides the per-category selection. Otherwise the category must be
        /// listed, and the key must be in its set, which uses whatever comparer the caller built it
        /// with.
        /// </summary>
        public bool Wants(string category, string key)
        {
            HashSet<string> values;
            return AllProperties || (SelectedProperties.TryGetValue(category, out values) && values.Contains(key));
        }
    }

    public class QuantityProfile
    {
        public int Version = 1;
        public bool PipeCalculations;
        public int ReportMode;
        public string[] SelectedCategories;
        public Dictionary<string, string[]> Categories = new Dictionary<string, string[]>();
    }

    public static class QuantityRules
    {
        public static readonly string[] Recommended = { "@family", "@type", "@size", "@size-source", "@system-name",
            "@system-type", "@system-classification", "@level", "@length", "@area", "@volume", "@length-source",
            "@volume-source", "@status" };
        /// <summary>
        /// An alias containing '|' is compared with "Group|Name", otherwise with the name alone.
        /// Either way the property must carry a value.
        /// </summary>
        static bool Same(ExportProperty p, string a, string name) =>
            (a.IndexOf('|') >= 0 ? p.Group + "|" + p.Name : p.Name).Equals(a, StringComparison.OrdinalIgnoreCase) && p.HasValue;
        static ExportProperty Find(List<ExportProperty> values, params string[] aliases)
        {
            // Aliases are tried in the order given, so earlier aliases take priority. Within one
            // alias, the lowest Depth wins.
            foreach (var a in aliases) { var found = values.Where(p => Same(p, a, p.Name)).OrderBy(p => p.Depth).FirstOrDefault(); if (found != null) return found; }
            return null;
        }
        /// <summary>
        /// Returns the text, or the number in invariant culture when the text is null. Returns ""
        /// when nothing matches.
        /// </summary>
        static string Text(List<ExportProperty> values, params string[] aliases) { var p = Find(values, aliases); return p == null ? "" : (p.Text ?? Convert.ToString(p.Number, System.Globalization.CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Besides the alias, a candidate needs exactly this unit string and a non-negative number.
        /// When inherited is false, only Depth 0 entries qualify.
        /// </summary>
        static ExportProperty Measure(List<ExportProperty> values, string unit, bool inherited, params string[] aliases)
        {
            foreach (var a in aliases)
            {
                var found = values.Where(p => Same(p, a, p.Name) && p.Unit == unit && p.Number.HasValue && p.Number.Value >= 0
                    && (inherited || p.Depth == 0)).OrderBy(p => p.Depth).FirstOrDefault();
                if (found != null) return found;
            }
            return null;
        }
        /// <summary>
        /// Used for dimensions: only unit "m" with a value above zero. A null Number fails the
        /// comparison and is skipped.
        /// </summary>
        static double? Positive(List<ExportProperty> values, params string[] names)
        {
            foreach (var n in names)
            {
                var found = values.Where(p => Same(p, n, p.Name) && p.Unit == "m" && p.Number > 0).OrderBy(p => p.Depth).FirstOrDefault();
                if (found != null) return found.Number;
            }
            return null;
        }
        /// <summary>
        /// Converts metres to millimetres with up to three decimals, e.g. (0.3, 0.45) becomes "300
        /// × 450 mm".
        /// </summary>
        static string Mm(params double[] values) => string.Join(" × ", values.Select(v => (v * 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))) + " mm";
        /// <summary>
        /// Any non-empty unit marks the entry "Number". Null text is stored as "" so HasValue
        /// depends on the number alone.
        /// </summary>
        static void Add(List<ExportProperty> values, string key, string group, string name, string text, double? number, string unit, string origin) =>
            values.Add(new ExportProperty { Key = key, Group = group, Name = name, Text = text ?? "", Number = number, Unit = unit, Origin = origin,
                DataType = !string.IsNullOrEmpty(unit) ? "Number" : "Text" });
        public static bool IsCalculation(string key) => key.StartsWith("@pipe-", StringComparison.Ordinal);
        /// <summary>
        /// Joins the three system parts with the U+001F unit separator so that different splits of
        /// the same words cannot produce equal keys. Null parts count as empty.
        /// </summary>
        public static string SystemKey(QuantityElement e) => (e.SystemName ?? "") + "\u001F" + (e.SystemType ?? "") + "\u001F" + (e.SystemClassification ?? "");
        public static string RawKey(string group, string name, string type, string unit) => "raw:" + group + "\u001F" + name + "\u001F" + type + "\u001F" + unit;
        /// <summary>
        /// Call once per list. The appended entries have names such as Family, Size and Length that
        /// the unqualified aliases would match on a later pass.
        /// </summary>
        public static void Resolve(QuantityElement e, List<ExportProperty> values)
        {
            e.Family = Text(values, "Identity Data|Family Name", "Identity Data|Family", "Family Name", "Family");
            e.Type = Text(values, "Identity Data|Type Name", "Type Name", "Family and Type");
            e.Level = Text(values, "Constraints|Reference Level", "Constraints|Level", "Reference Level", "Level", "Base Level");
            e.SystemName = Text(values, "Mechanical|System Name", "System Name");
            e.SystemType = Text(values, "Mechanical|System Type", "System Type");
            e.SystemClassification = Text(values, "Mechanical|System Classification", "System Classification");
            // The display system falls back to the system type when there is no system name.
            e.System = !string.IsNullOrWhiteSpace(e.SystemName) ? e.SystemName : e.SystemType;
            e.Weight = Text(values, "Weight", "Mass", "Vic_Weight");
            e.Section = Text(values, "Identity Data|Section Name Key", "Section Name Key", "Section Name");
            e.Size = Text(values, "Dimensions|Size", "Size");
            e.SizeSource = "";
            // A degenerate zero size (e.g. "0 × 0 mm") is treated as missing so
            // the eligible size fallbacks below can fill in a real value.
            if (Regex.IsMatch(e.Size ?? "", @"^\s*0([.,]0+)?\s*([x×]\s*0([.,]0+)?\s*)*(mm|m|cm)?\s*$", RegexOptions.IgnoreCase))
                e.Size = "";
            // Categories are classified by substring, and structural also covers column and
            // foundation categories.
            bool column = (e.Category ?? "").IndexOf("column", StringComparison.OrdinalIgnoreCase) >= 0;
            bool foundation = (e.Category ?? "").IndexOf("foundation", StringComparison.OrdinalIgnoreCase) >= 0;
            bool structural = column || foundation || (e.Category ?? "").IndexOf("structural", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!string.IsNullOrWhiteSpace(e.Size)) e.SizeSource = "Source size";
            // Size fallbacks run in a fixed order, and each one applies only while Size is still
            // blank. The order is: column width × depth, foundation length × width × thickness,
            // structural section name, diameter, width × height, and finally the structural type
            // name.
            if (string.IsNullOrWhiteSpace(e.Size) && column)
            {
                double? w = Positive(values, "Dimensions|Column Width", "Column Width");
                double? d = Positive(values, "Dimensions|Column Depth", "Column Depth");
                // Both dimensions are required, e.g. width 0.4 and depth 0.6 give "400 × 600 mm".
                if (w.HasValue && d.HasValue) { e.Size = Mm(w.Value, d.Value); e.SizeSource = "Column Width × Column Depth"; }
            }
            if (string.IsNullOrWhiteSpace(e.Size) && foundation)
            {
                double? l = Positive(values, "Dimensions|Length", "Length"), w = Positive(values, "Dimensions|Width", "Width");
                double? t = Positive(values, "Dimensions|Thickness", "Foundation Thickness", "Default Thickness", "Thickness", "Depth");
                // All three dimensions must be positive metres, or the foundation keeps no size
                // from this step.
                if (l.HasValue && w.HasValue && t.HasValue) { e.Size = Mm(l.Value, w.Value, t.Value); e.SizeSource = "Length × Width × Thickness"; }
            }
            // For structural categories, a section designation is taken as the size text when no
            // dimensions were found.
            if (string.IsNullOrWhiteSpace(e.Size) && structural && !string.IsNullOrWhiteSpace(e.Section)) { e.Size = e.Section; e.SizeSource = "Source section designation"; }
            if (string.IsNullOrWhiteSpace(e.Size))
            {
                double? diameter = Positive(values, "Dimensions|Diameter", "Diameter", "Nominal Diameter");
                if (diameter.HasValue) { e.Size = Mm(diameter.Value); e.SizeSource = "Source diameter"; }
                else
                {
                    // Duct/conduit evidence often supplies only width and height;
                    // name the dimensions instead of masquerading as a diameter.
                    double? w = Positive(values, "Dimensions|Width", "Width", "b");
                    // "Depth" also counts as the second dimension here, so width 0.5 with depth
                    // 0.25 gives "500 × 250 mm".
                    double? h = Positive(values, "Dimensions|Height", "Height", "Depth", "h");
                    if (w.HasValue && h.HasValue) { e.Size = Mm(w.Value, h.Value); e.SizeSource = "Width × Height/Depth"; }
                }
            }
            // Last resort for structural categories. The status text records that the dimensions
            // were not checked.
            if (string.IsNullOrWhiteSpace(e.Size) && structural && !string.IsNullOrWhiteSpace(e.Type))
            { e.Size = e.Type; e.SizeSource = "Source type designation; dimensions unverified"; }
            // Inherited values are excluded, so only the element's own Depth 0 quantities count.
            // Units must be exactly "m", "m2" or "m3".
            var length = Measure(values, "m", false, "Dimensions|Length", "Dimensions|Duct Length", "Length");
            var area = Measure(values, "m2", false, "Dimensions|Area", "Area", "Host Area", "Net Area", "NetArea");
            var volume = Measure(values, "m3", false, "Dimensions|Volume", "Net Volume", "NetVolume", "Volume");
            e.LengthM = length?.Number; e.AreaM2 = area?.Number; e.VolumeM3 = volume?.Number;
            // Records which "Group|Name" supplied each quantity, or "" when none did.
            e.LengthProperty = length == null ? "" : length.Group + "|" + length.Name;
            e.AreaProperty = area == null ? "" : area.Group + "|" + area.Name;
            e.VolumeProperty = volume == null ? "" : volume.Group + "|" + volume.Name;
            e.QuantityStatus = "Length: " + (length == null ? "Missing" : "Source") + "; area: " + (area == null ? "Missing" : "Source") + "; volume: "
                + (volume == null ? "Missing" : "Source");
            // Any entry whose Origin begins with "Invalid" adds a warning to the status.
            if (values.Any(p => p.Origin.StartsWith("Invalid", StringComparison.Ordinal))) e.QuantityStatus += "; invalid raw numeric value present";
            // Unlike Measure, this gathers every own volume candidate, negative ones included, so
            // that negatives and disagreements can be reported.
            var volumes = values.Where(p => p.Depth == 0 && p.Unit == "m3" && p.Number.HasValue
                && new[] { "Volume", "Net Volume", "NetVolume" }.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                .Select(p => p.Number.Value).ToList();
            if (volumes.Any(v => v < 0)) e.QuantityStatus += "; invalid negative source volume";
            // The tolerance is the larger of 1e-9 and a relative 1e-6 of the largest value.
            // Volumes of 2.0 and 2.000001 differ by 1e-6, within 2e-6, so no conflict is reported;
            // 2.0 and 2.01 are flagged.
            if (volumes.Count > 1 && volumes.Max() - volumes.Min() > Math.Max(1e-9, Math.Abs(volumes.Max()) * 1e-6))
                e.QuantityStatus += "; conflicting source volume candidates: review source mapping";
            e.PipeCalculationStatus = "Not applicable";
            // Pipe calculations run only for a category named exactly "Pipes", ignoring case.
            if (string.Equals(e.Category, "Pipes", StringComparison.OrdinalIgnoreCase))
            {
                double? inside = Positive(values, "Dimensions|Inside Diameter", "Inside Diameter");
                double? outer = Positive(values, "Dimensions|Outside Diameter", "Outside Diameter");
                e.PipeCalculationStatus = "Missing source length";
                // A null or zero length fails this test and leaves the status at "Missing source
                // length".
                if (e.LengthM > 0)
                {
                    // Reversed or equal diameters withhold every calculated volume rather than
                    // produce a negative material volume.
                    if (inside.HasValue && outer.HasValue && outer.Value <= inside.Value) e.PipeCalculationStatus = "Conflicting diameters: outside must exceed inside; calculations withheld";
                    else
                    {
                        const double Pi4 = Math.PI / 4;
                        // Each volume is π/4 × length × diameter². For length 10 m, inside
                        // diameter 0.1 and outside diameter 0.11, capacity is about 0.0785 m3,
                        // outer volume about 0.0950 m3 and material volume about 0.0165 m3.
                        double section = Pi4 * e.LengthM.Value;
                        // NaN marks a missing diameter so that the matching result stays null
                        // below.
                        double capacity = inside.HasValue ? section * inside.Value * inside.Value : double.NaN;
                        double outerVolume = outer.HasValue ? section * outer.Value * outer.Value : double.NaN;
                        if (!double.IsNaN(capacity) && !double.IsInfinity(capacity)) e.PipeCapacityM3 = capacity;
                        if (!double.IsNaN(outerVolume) && !double.IsInfinity(outerVolume)) e.PipeOuterM3 = outerVolume;
                        // Material volume needs both diameters. With only one diameter it stays
                        // null.
                        if (e.PipeCapacityM3.HasValue && e.PipeOuterM3.HasValue) e.PipeMaterialM3 = e.PipeOuterM3 - e.PipeCapacityM3;
                        e.PipeCalculationStatus = "Calculated cylindrical equivalent; uniform circular section; source length and diameters";
                        if (!inside.HasValue || !outer.HasValue) e.PipeCalculationStatus += "; missing diameter: affected quantities blank";
                        // An overflow replaces the whole status, since the infinite result was not
                        // stored.
                        if (double.IsInfinity(capacity) || double.IsInfinity(outerVolume)) e.PipeCalculationStatus = "Invalid calculation: source values exceed numeric limits";
                    }
                }
            }
            // The resolved entries get the default Depth 0 and Origin "Resolved", so Observe lists
            // them as ordinary properties of the category.
            Add(values, "@family", "Resolved", "Family", e.Family, null, "", "Resolved");
            Add(values, "@type", "Resolved", "Type", e.Type, null, "", "Resolved");
            Add(values, "@size", "Resolved", "Size", e.Size, null, "", "Resolved");
            Add(values, "@size-source", "Resolved", "Size source", e.SizeSource, null, "", "Resolved");
            Add(values, "@system-name", "Resolved", "System name", e.SystemName, null, "", "Resolved");
            Add(values, "@system-type", "Resolved", "System type", e.SystemType, null, "", "Resolved");
            Add(values, "@system-classification", "Resolved", "System classification", e.SystemClassification, null, "", "Resolved");
            Add(values, "@level", "Resolved", "Level", e.Level, null, "", "Resolved");
            Add(values, "@length", "Quantities", "Length", null, e.LengthM, "m", "Resolved");
            Add(values, "@area", "Quantities", "Area", null, e.AreaM2, "m2", "Resolved");
            Add(values, "@volume", "Quantities", "Source volume", null, e.VolumeM3, "m3", "Resolved");
            Add(values, "@length-source", "Quantities", "Length source", e.LengthProperty, null, "", "Resolved");
            Add(values, "@volume-source", "Quantities", "Volume source", e.VolumeProperty, null, "", "Resolved");
            Add(values, "@status", "Quantities", "Data status", e.QuantityStatus, null, "", "Resolved");
            // Pipe entries are appended even when their numbers are null. Such entries have no
            // value, so Observe does not count them as present.
            if (string.Equals(e.Category, "Pipes", StringComparison.OrdinalIgnoreCase))
            {
                Add(values, "@pipe-capacity", "Calculated", "Fluid capacity", null, e.PipeCapacityM3, "m3", "Calculated");
                Add(values, "@pipe-material", "Calculated", "Pipe material volume", null, e.PipeMaterialM3, "m3", "Calculated");
                Add(values, "@pipe-outer", "Calculated", "Outer volume", null, e.PipeOuterM3, "m3", "Calculated");
                Add(values, "@pipe-basis", "Calculated", "Calculation basis", e.PipeCalculationStatus, null, "", "Calculated");
            }
        }
        /// <summary>
        /// indexes must be the same dictionary for every call on one scan. A category already in
        /// the scan but missing from indexes would fail the lookup below.
        /// </summary>
        public static void Observe(PropertyScan scan, QuantityElement e, Dictionary<string, Dictionary<string, PropertyDefinition>> indexes)
        {
            CategorySchema c;
            if (!scan.Categories.TryGetValue(e.Category, out c))
            {
                c = new CategorySchema { Category = e.Category };
                // Property keys are matched ordinally within a category, while category names
                // match case-insensitively.
                scan.Categories.Add(e.Category, c); indexes[e.Category] = new Dictionary<string, PropertyDefinition>(StringComparer.Ordinal);
            }
            // Every observed element is counted once, in its category and in the scan total.
            c.Elements++; scan.Elements++;
            foreach (var p in e.Properties)
            {
                PropertyDefinition d; if (!indexes[e.Category].TryGetValue(p.Key, out d))
                {
                    // The first occurrence of a key fixes its group, name, unit and data type for
                    // the schema.
                    d = new PropertyDefinition { Key = p.Key, Group = p.Group, Name = p.Name, Unit = p.Unit, DataType = p.DataType,
                        Origin = p.Origin, Example = "" };
                    indexes[e.Category][p.Key] = d; c.Properties.Add(d);
                }
                else if (d.Origin != p.Origin) d.Origin = "Mixed origins";
                if (p.HasValue)
                {
                    d.Present++;
                    // Only the first value is kept as the example. Anything over 140 characters is
                    // cut to 137 characters plus an ellipsis, so a 200-character value becomes 138
                    // characters.
                    if (d.Example.Length == 0) { var v = Convert.ToString(p.Cell, System.Globalization.CultureInfo.InvariantCulture);
                        d.Example = v.Length > 140 ? v.Substring(0, 137) + "…" : v; }
                }
            }
        }
    }
}
