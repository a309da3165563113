/*
 * Builds the sheet lists for the quantity exports and hands them to Workbook.Write, which streams
 * each sheet into the .xlsx and checks cancel before every row. Export makes a Summary sheet, one
 * total row per category, family, type and size group, and one row per element. When the result
 * carries pipe calculations, pipe columns are appended both to the header arrays and to every row,
 * so each row keeps the width of its header. ExportDetailed makes a Summary sheet and one row per
 * element, with a cell for each chosen property looked up by key. The row sequences are lazy LINQ
 * queries, so the grouping and lookups run while the workbook is being written.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elteza.ServiceAnalysis
{
    /// <summary>
    /// The quantity exports, written by Workbook's writer in the report colours: the Quantity
    /// report (Summary, Type totals, Elements) and the Detailed properties mode (Summary, Elements).
    /// </summary>
    public static class QuantityWorkbook
    {
        /// <summary>
        /// The sheets are written in the order Summary, Type totals, Elements, so they become
        /// worksheet parts 1 to 3. A cancellation or failure during any of them leaves an earlier
        /// file at the destination whole.
        /// </summary>
        public static void Export(QuantityResult result, string file, BrandingSettings branding, Func<bool> cancel)
        {
            // The flag is read once and drives four Concat calls. Totals gain 3 values to match
            // their 3 extra headers, and element rows gain 4 to match theirs.
            bool pipes = result.PipeCalculations;
            // The anonymous-type key compares all four values, so two elements share a total row
            // only when category, family, type and size are all equal. Each quantity gets a pair
            // of cells: Quantities.Available over the group's values, then the count of elements
            // that have one. For example, a group of 3 elements where 2 have LengthM gives
            // Elements 3 and With length 2.
            var totals = result.Elements.GroupBy(e => new { e.Category, e.Family, e.Type, e.Size })
                .OrderBy(g => g.Key.Category).ThenBy(g => g.Key.Family).ThenBy(g => g.Key.Type).ThenBy(g => g.Key.Size)
                .Select(g => new object[] { g.Key.Category, g.Key.Family, g.Key.Type, g.Key.Size, g.Count(),
                    Quantities.Available(g.Select(e => e.LengthM)), g.Count(e => e.LengthM.HasValue), Quantities.Available(g.Select(e => e.AreaM2)), g.Count(e => e.AreaM2.HasValue),
                    Quantities.Available(g.Select(e => e.VolumeM3)), g.Count(e => e.VolumeM3.HasValue) }
                    .Concat(pipes ? new[] { Quantities.Available(g.Select(e => e.PipeCapacityM3)), Quantities.Available(g.Select(e => e.PipeMaterialM3)), Quantities.Available(g.Select(e => e.PipeOuterM3)) } : new object[0]).ToArray());
            // Element rows keep the order of result.Elements, unlike the sorted totals, and have
            // 20 base columns in the same order as the header names below.
            var elements = result.Elements.Select(e => new object[] { e.Category, e.SourceElementId, e.Name, e.Family, e.Type, e.Size, e.SizeSource, e.Level, e.SystemName, e.SystemType, e.SystemClassification,
                    e.LengthM, e.AreaM2, e.VolumeM3, e.LengthProperty, e.AreaProperty, e.VolumeProperty, e.Weight, e.QuantityStatus, e.Source }
                .Concat(pipes ? new object[] { e.PipeCapacityM3, e.PipeMaterialM3, e.PipeOuterM3, e.PipeCalculationStatus } : new object[0]).ToArray());
            // Neither totals nor elements has been evaluated yet; Workbook enumerates each query
            // only when it writes that sheet.
            Workbook.Write(file, new[] {
                Summary(result, "Quantity report"),
                new Workbook.Sheet { Name = "Type totals", Rows = Quantities.Rows(new object[] { "Category", "Family", "Type", "Size", "Elements", "Length (m)", "With length", "Area (m2)", "With area", "Volume (m3)", "With volume" }
                    .Concat(pipes ? new object[] { "Fluid capacity (m3)", "Pipe material volume (m3)", "Outer volume (m3)" } : new object[0]).ToArray(), totals) },
                new Workbook.Sheet { Name = "Elements", Rows = Quantities.Rows(new object[] { "Category", "Element ID", "Name", "Family", "Type", "Size", "Size source", "Level", "System name", "System type", "System classification",
                    "Length (m)", "Area (m2)", "Volume (m3)", "Length source", "Area source", "Volume source", "Weight", "Status", "Source" }
                    .Concat(pipes ? new object[] { "Fluid capacity (m3)", "Pipe material volume (m3)", "Outer volume (m3)", "Pipe calculation basis" } : new object[0]).ToArray(), elements) }
            }, branding, cancel);
        }

        /// <summary>Rows are read from the enumeration while the Elements sheet is written.</summary>
        public static void ExportDetailed(QuantityResult result, IEnumerable<QuantityElement> rows, IEnumerable<PropertyDefinition> columns, string file, BrandingSettings branding, Func<bool> cancel)
        {
            // The columns are materialised once because they are read for the header and again for
            // every element row. The rows themselves stay lazy.
            var chosen = columns.ToList();
            Workbook.Write(file, new[] {
                Summary(result, "Detailed properties"),
                new Workbook.Sheet { Name = "Elements", Rows = Quantities.Rows(new object[] { "Category", "Element ID", "System name" }.Concat(chosen.Select(c => c.Header)).ToArray(),
                    rows.Select(e => { var data = e.Properties.ToDictionary(p => p.Key); ExportProperty value;
                        // ToDictionary throws on two properties with the same Key in one element.
                        // A chosen column that the element lacks gives null, which is written as a
                        // blank cell. The shared out variable is safe because it is read straight
                        // after TryGetValue in the same row.
                        return new object[] { e.Category, e.SourceElementId, e.SystemName }.Concat(chosen.Select(c => data.TryGetValue(c.Key, out value) ? value.Cell : null)).ToArray(); })) }
            }, branding, cancel);
        }

        /// <summary>
        /// The title becomes row 1 in accent style, above the Item/Value header. The selected
        /// categories are joined with "; ", so three categories fill one cell as "A; B; C".
        /// </summary>
        static Workbook.Sheet Summary(QuantityResult result, string title)
        {
            return new Workbook.Sheet { Name = "Summary", Title = BrandingSettings.Generator + " — " + title, Rows = Quantities.Rows(new object[] { "Item", "Value" }, new[] {
                new object[] { "Document", result.Document }, new object[] { "Created UTC", result.CreatedUtc },
                new object[] { "Selected categories", string.Join("; ", result.SelectedCategories) }, new object[] { "Created by", BrandingSettings.Generator } }) };
        }
    }
}
