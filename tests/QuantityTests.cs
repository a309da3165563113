/*
 * Exercises quantity take-off on the sample model. It covers listing categories by source, sampled
 * and full scans with per-system counts, and reading elements with only chosen properties. It also
 * covers the quantity and detailed workbooks, size and pipe-volume resolution from raw properties,
 * category presets, and branding colours. The expected counts and totals come from the sample
 * model file, so changes to that file mean updating these numbers. Workbook cells come back
 * through Fixture.Table as invariant text, with blanks as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elteza.ServiceAnalysis;
using Xunit;

public class QuantityTests
{
    /// <summary>
    /// Category names in the sample, split into service and structure groups. The full inventory is
    /// their union in alphabetical order.
    /// </summary>
    static readonly string[] Services = { "Cable Trays", "Conduits", "Ducts", "Pipe Fittings", "Pipes" };
    static readonly string[] Structure = { "Doors", "Structural Columns", "Structural Foundations", "Walls" };

    [Fact]
    public void InventoryListsCategoriesPerSource()
    {
        var document = Fixture.OpenSample();
        Assert.Equal(Services.Concat(Structure).OrderBy(n => n), Quantities.Inventory(document, false).Select(c => c.Name));
        // With only source key "1", only the structure categories are listed, in the order given
        // in Structure.
        Assert.Equal(Structure, Quantities.InventorySources(document, false, new HashSet<string> { "1" }).Select(c => c.Name));
        Assert.Equal(new[] { "Ducts", "Pipes" }, Quantities.Inventory(document, true).Select(c => c.Name));
        // An empty source set is an error, not an empty list.
        Assert.Throws<InvalidOperationException>(() => Quantities.InventorySources(document, false, new HashSet<string>()));
    }

    [Fact]
    public void SampleScanCapsEachCategoryWhileFullScanReadsAll()
    {
        var document = Fixture.OpenSample();
        // The last argument chooses a full scan. A sample scan stops at 25 elements per category,
        // so Pipes, with 30 elements, is cut short and Complete is false. Ducts, with 6, is read
        // whole.
        var sample = Quantities.Scan(document, new[] { "Pipes", "Ducts" }, false, null, false);
        Assert.Equal(25, sample.Categories["Pipes"].Elements);
        Assert.Equal(6, sample.Categories["Ducts"].Elements);
        Assert.False(sample.Complete);
        var full = Quantities.Scan(document, new[] { "Pipes", "Ducts" }, false, null, true);
        Assert.Equal(30, full.Categories["Pipes"].Elements);
        // Systems are listed by name, each with its element count, for example six DCW 1 elements.
        Assert.Equal(new[] { "DCW 1", "DHW 1", "HWR 1", "HWS 1", "RA 1", "SA 1", "SAN 1" }, full.Systems.Select(s => s.Name));
        Assert.Equal(6, full.Systems.Single(s => s.Name == "DCW 1").Elements);
    }

    [Fact]
    public void ReadElementsFiltersSystemsAndKeepsOnlyChosenProperties()
    {
        var document = Fixture.OpenSample();
        // SystemKeys filters on a system's Key, not its name, so the key is taken from a full
        // scan.
        var cold = Quantities.Scan(document, new[] { "Pipes" }, false, null, true).Systems.Single(s => s.Name == "DCW 1").Key;
        var options = new QuantityExportOptions { SystemKeys = new HashSet<string> { cold }, KeepProperties = true };
        // @pipe-capacity is requested but the rows below lack it, so chosen keys that an element
        // does not carry are left out rather than added empty.
        options.SelectedProperties["Pipes"] = new HashSet<string> { "@length", "@size", "@pipe-capacity" };
        var rows = Quantities.ReadElements(document, new[] { "Pipes" }, false, options).ToList();
        Assert.Equal(6, rows.Count);
        Assert.All(rows, r => Assert.Equal(new[] { "@length", "@size" }, r.Properties.Select(p => p.Key).OrderBy(k => k)));
        // Size is still resolved on each row even though only property keys were chosen.
        Assert.Equal("50 mm", rows[0].Size);
    }

    [Fact]
    public void QuantityReportHoldsKnownTotalsAndBlanks()
    {
        var result = Quantities.ExtractConfigured(Fixture.OpenSample(), new[] { "Walls", "Doors", "Pipes" }, false, new QuantityExportOptions { PipeCalculations = true });
        var file = Path.Combine(Fixture.Folder(), "Quantity-report.xlsx");
        Quantities.Export(result, file);
        Assert.Equal(new[] { "Summary", "Type totals", "Elements" }, Fixture.Sheets(file));
        // Summary has a row above its header, so header index 1 is used. The categories given as
        // Walls, Doors, Pipes come out sorted and joined with semicolons.
        Assert.Equal("Doors; Pipes; Walls", Fixture.Table(file, "Summary", 1).Single(r => r["Item"] == "Selected categories")["Value"]);
        var totals = Fixture.Table(file, "Type totals");
        var walls = totals.Single(r => r["Category"] == "Walls");
        // Two walls give 84 m² of area and 16.8 m³ of volume, and both have a volume.
        Assert.Equal(new[] { "2", "84", "16.8", "2" }, new[] { walls["Elements"], walls["Area (m2)"], walls["Volume (m3)"], walls["With volume"] });
        var doors = totals.Single(r => r["Category"] == "Doors");
        // Doors have no volume, so the total cell is blank while the count of elements with a
        // volume is 0.
        Assert.Null(doors["Volume (m3)"]); Assert.Equal("0", doors["With volume"]);
        var copper = totals.Single(r => r["Category"] == "Pipes" && r["Size"] == "50 mm");
        // Fluid capacity is π/4 × length × inside diameter². The expected value is 12 m of 50 mm
        // pipe with a 0.046 m bore: 0.785398 × 12 × 0.002116 ≈ 0.019943 m³.
        Assert.Equal(Math.PI / 4 * 12 * 0.046 * 0.046, double.Parse(copper["Fluid capacity (m3)"], System.Globalization.CultureInfo.InvariantCulture), 9);
        // Elements has one row per element of the three chosen categories, 34 in all.
        Assert.Equal(34, Fixture.Table(file, "Elements").Count);
    }

    [Fact]
    public void DetailedExportWritesTheChosenColumns()
    {
        var document = Fixture.OpenSample();
        // The columns come from a sample scan's property list. Their group, name and unit labels
        // become headers such as Quantities | Length [m].
        var columns = Quantities.Scan(document, new[] { "Pipes" }, false, null, false).Categories["Pipes"].Properties.Where(p => p.Key == "@length" || p.Key == "@size").ToList();
        var options = new QuantityExportOptions { KeepProperties = true };
        options.SelectedProperties["Pipes"] = new HashSet<string> { "@length", "@size" };
        var file = Path.Combine(Fixture.Folder(), "Element-properties.xlsx");
        // The last argument is a cancellation check: null here, and one that always returns true
        // below.
        QuantityWorkbook.ExportDetailed(new QuantityResult { Document = document.FileName, SelectedCategories = { "Pipes" } }, Quantities.ReadElements(document, new[] { "Pipes" }, false, options), columns, file, new BrandingSettings(), null);
        var rows = Fixture.Table(file, "Elements");
        // The detailed export lists all 30 pipes and is not capped like a sample scan.
        Assert.Equal(30, rows.Count);
        var first = rows.Single(r => r["Element ID"] == "1001");
        Assert.Equal(new[] { "Pipes", "DCW 1", "2", "50 mm" }, new[] { first["Category"], first["System name"], first["Quantities | Length [m]"], first["Resolved | Size"] });
        // Element 1012 has no length, so its cell is blank rather than 0.
        Assert.Null(rows.Single(r => r["Element ID"] == "1012")["Quantities | Length [m]"]);

        // A cancelled export leaves the earlier file whole.
        var before = File.ReadAllBytes(file);
        // A cancellation check that returns true makes ExportDetailed throw
        // OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => QuantityWorkbook.ExportDetailed(new QuantityResult(), Quantities.ReadElements(document, new[] { "Pipes" }, false, options), columns, file, new BrandingSettings(), () => true));
        Assert.Equal(before, File.ReadAllBytes(file));
        // Only the earlier file remains in the folder, so the cancelled run leaves no partial or
        // extra file beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)));
    }

    /// <summary>
    /// Builds a Dimensions property holding a number. The unit can be changed, for example to m3
    /// for volumes, while DataType stays DoubleLength.
    /// </summary>
    static ExportProperty Length(string name, double metres, string unit = "m") { return new ExportProperty { Group = "Dimensions", Name = name, Number = metres, Unit = unit, DataType = "DoubleLength" }; }
    /// <summary>
    /// QuantityRules.Resolve fills the element's size, volume and pipe fields from the given raw
    /// properties.
    /// </summary>
    static QuantityElement Resolve(string category, params ExportProperty[] values) { var e = new QuantityElement { Category = category }; QuantityRules.Resolve(e, values.ToList()); return e; }

    [Fact]
    public void ResolveFallsBackForSizesCalculatesPipesAndFlagsConflicts()
    {
        // A Size text of 0 x 0 mm counts as missing, so width and depth are used: 0.3 m and 0.45 m
        // give 300 × 450 mm.
        var column = Resolve("Structural Columns", new ExportProperty { Group = "Dimensions", Name = "Size", Text = "0 x 0 mm" }, Length("Column Width", 0.3), Length("Column Depth", 0.45));
        Assert.Equal("300 × 450 mm", column.Size); Assert.Equal("Column Width × Column Depth", column.SizeSource);
        var duct = Resolve("Ducts", Length("Width", 0.4), Length("Height", 0.2));
        Assert.Equal("400 × 200 mm", duct.Size); Assert.Equal("Width × Height/Depth", duct.SizeSource);
        // For pipes a diameter takes precedence over width and height.
        Assert.Equal("100 mm", Resolve("Pipes", Length("Diameter", 0.1), Length("Width", 0.4), Length("Height", 0.2)).Size);

        var pipe = Resolve("Pipes", Length("Length", 2), Length("Inside Diameter", 0.1), Length("Outside Diameter", 0.12));
        // Capacity uses the inside diameter: π/4 × 2 m × 0.1² ≈ 0.015708 m³. Material volume uses
        // the ring between the diameters: π/4 × 2 × (0.0144 − 0.01) ≈ 0.006912 m³.
        Assert.Equal(Math.PI / 4 * 2 * 0.01, pipe.PipeCapacityM3.Value, 12);
        Assert.Equal(Math.PI / 4 * 2 * (0.0144 - 0.01), pipe.PipeMaterialM3.Value, 12);
        // Equal inside and outside diameters are reported as conflicting, and no capacity is
        // computed.
        var conflicting = Resolve("Pipes", Length("Length", 2), Length("Inside Diameter", 0.1), Length("Outside Diameter", 0.1));
        Assert.StartsWith("Conflicting diameters", conflicting.PipeCalculationStatus); Assert.Null(conflicting.PipeCapacityM3);
        // Without a length, the status names the missing source length.
        Assert.Equal("Missing source length", Resolve("Pipes", Length("Inside Diameter", 0.1)).PipeCalculationStatus);

        // Two volume candidates 0.1 m³ apart: Volume is kept and the disagreement is noted in
        // QuantityStatus.
        var volumes = Resolve("Walls", Length("Volume", 2.0, "m3"), Length("Net Volume", 2.1, "m3"));
        Assert.Equal(2.0, volumes.VolumeM3); Assert.Contains("conflicting source volume candidates", volumes.QuantityStatus);
        // A difference of 0.000001 m³ is small enough that no conflict is noted.
        Assert.DoesNotContain("conflicting", Resolve("Walls", Length("Volume", 2.0, "m3"), Length("Net Volume", 2.000001, "m3")).QuantityStatus);
    }

    [Fact]
    public void CategoryPresetsClassifyAndSelect()
    {
        // The result is a flags value, so Walls belongs to two disciplines at once.
        Assert.Equal(CategoryDiscipline.Architectural | CategoryDiscipline.Structural, CategoryPresets.Classify("Walls"));
        // Underscores in a category name are matched as if they were spaces.
        Assert.Equal(CategoryDiscipline.Mep, CategoryPresets.Classify("Cable_Trays"));
        // Curtain Walls is architectural only, so it is not classified as Walls.
        Assert.Equal(CategoryDiscipline.Architectural, CategoryPresets.Classify("Curtain Walls"));
        Assert.Equal(CategoryDiscipline.Other, CategoryPresets.Classify("Generic Models"));
        Assert.Equal("Architectural, Structural", CategoryPresets.Describe(CategoryPresets.Classify("Floors")));
        Assert.True(CategoryPresets.Includes("Other / unclassified", "Generic Models"));
        Assert.False(CategoryPresets.Includes("Other / unclassified", "Doors"));
        Assert.True(CategoryPresets.Includes("Structural", "Structural Foundations"));
        Assert.False(CategoryPresets.Includes("MEP", "Walls"));
        // The Custom preset includes no category by itself.
        Assert.False(CategoryPresets.Includes("Custom", "Pipes"));
    }

    [Fact]
    public void BrandingSettingsKeepGoodColoursAndRefuseBadOnes()
    {
        var file = Path.Combine(Fixture.Folder(), "branding.json");
        // On save, colours are trimmed, stripped of #, and upper-cased. An AccentColor never set
        // loads as 00A4E4.
        new BrandingSettings { HeaderColor = " #c8102e ", BandColor = "fff1f2" }.Save(file, false);
        var loaded = BrandingSettings.Load(file);
        Assert.Equal(new[] { "C8102E", "00A4E4", "FFF1F2" }, new[] { loaded.HeaderColor, loaded.AccentColor, loaded.BandColor });
        // A five-digit colour is refused on save, and the file written earlier stays unchanged.
        Assert.Throws<InvalidOperationException>(() => new BrandingSettings { AccentColor = "12345" }.Save(file, false));
        Assert.Equal("C8102E", BrandingSettings.Load(file).HeaderColor);
        File.WriteAllText(file, "{\"HeaderColor\":\"blue\"}");
        // A colour name such as blue is refused when loading.
        Assert.Throws<InvalidOperationException>(() => BrandingSettings.Load(file));
    }
}
