/*
 * Runs the service analysis end to end on the sample corridor model and checks what it produces:
 * the session JSON, the Excel workbook's sheets and totals, saved viewpoints, the preview box, the
 * refusal of a changed document, and the round trip of a reviewed session through Store. Each test
 * opens the sample again through Fixture and writes into a new temporary folder, so no test reads
 * another's files. Workbook cells are read back by Fixture.Table as invariant text, with blank
 * cells as null.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Elteza.ServiceAnalysis;
using Xunit;

public class AnalysisTests
{
    /// <summary>
    /// Shared by the first two tests. It saves an Options file with only SelectionOnly set and
    /// passes that path and the folder to Plugin.AnalyzeToFolder, which writes its results into the
    /// folder. It returns the summary line, and hands the folder back through output so callers can
    /// load session.json from it.
    /// </summary>
    static string Analyze(bool selectionOnly, out string output)
    {
        Fixture.OpenSample();
        output = Fixture.Folder();
        var options = Path.Combine(output, "options.json");
        // The options go to a file because AnalyzeToFolder takes a path to one, not an Options
        // object.
        Store.Save(options, new Options { SelectionOnly = selectionOnly });
        return Plugin.AnalyzeToFolder(options, output);
    }

    [Fact]
    public void AnalyzeToFolderWritesSessionAndWorkbook()
    {
        string output; var line = Analyze(false, out output);
        var session = Store.Load<Session>(Path.Combine(output, "session.json"));
        Assert.Equal(44, session.Services.Count);
        // The expected line is built from the loaded session's own counts. This checks the line's
        // format and that it agrees with what was saved, without fixing detection, group or
        // segment numbers.
        Assert.Equal("Services=44, detections=" + session.Detections.Count + ", groups=" + session.Groups.Count + ", segments=" + session.Segments.Count, line);
        Assert.NotEmpty(session.Groups); Assert.NotEmpty(session.Segments);

        var workbook = Path.Combine(output, "Elteza-analysis.xlsx");
        // Sheet order matters, because Fixture.Rows finds the Nth sheet's XML as sheetN.xml.
        Assert.Equal(new[] { "Review groups", "Services", "Detections", "Projected intervals", "Length totals", "Warnings" }, Fixture.Sheets(workbook));
        Assert.Equal(44, Fixture.Table(workbook, "Services").Count);
        // Cells are compared as text, so a whole length of 2 metres must be written without
        // decimals.
        Assert.Equal("2", Fixture.Table(workbook, "Services").Single(r => r["Name"] == "Pipe [1001]")["Length (m)"]);
        var totals = Fixture.Table(workbook, "Length totals");
        var coldA = totals.Single(r => r["Zone"] == "Zone A" && r["System"] == "Domestic Cold Water");
        // The four values are services, straight length, fitting length and services without a
        // length. Zone A cold water has four services, 6 m of straight length and 0.1 m of
        // fittings, and every service has a length.
        Assert.Equal(new[] { "4", "6", "0.1", "0" }, new[] { coldA["Services"], coldA["Straight length (m)"], coldA["Fitting length (m)"], coldA["Without length"] });
        var hotB = totals.Single(r => r["Zone"] == "Zone B" && r["System"] == "Domestic Hot Water");
        // The null means the fitting cell is left blank rather than written as 0. One of Zone B's
        // three hot-water services has no length.
        Assert.Equal(new[] { "3", "4", null, "1" }, new[] { hotB["Services"], hotB["Straight length (m)"], hotB["Fitting length (m)"], hotB["Without length"] });
        // This also needs the sample to produce at least one warning, because session.Warnings[0]
        // is read.
        Assert.Contains(Fixture.Table(workbook, "Warnings"), r => r["Item"] == "Warning" && r["Value"] == session.Warnings[0]);
    }

    [Fact]
    public void SelectionOnlyAnalysesTheSelectedServices()
    {
        string output; Analyze(true, out output);
        var session = Store.Load<Session>(Path.Combine(output, "session.json"));
        // Sorting by name makes the check independent of visiting order. Only the services in the
        // document's current selection are analysed.
        Assert.Equal(new[] { "Duct [2001]", "Pipe [1001]", "Pipe [1002]" }, session.Services.Select(s => s.Name).OrderBy(n => n));
    }

    [Fact]
    public void ViewpointsPreviewAndModelChecks()
    {
        var document = Fixture.OpenSample();
        // Extract is called directly, without an options file, to give the groups that CreateViews
        // turns into viewpoints.
        var session = NavisworksAdapter.Extract(document, new Options { SelectionOnly = false }, null, null);
        session.Groups[0].Decision = "Rejected";
        // The rejected group gets no view, so one fewer view than groups is created.
        Assert.Equal(session.Groups.Count - 1, NavisworksAdapter.CreateViews(session, document));
        // All views go into one folder under the saved viewpoints root.
        var folder = (GroupItem)document.SavedViewpoints.RootItem.Children.Single();
        Assert.Equal(session.Groups.Count - 1, folder.Children.Count());
        // A second run creates nothing and adds no second folder, so groups that already have
        // views are skipped rather than duplicated.
        Assert.Equal(0, NavisworksAdapter.CreateViews(session, document));
        Assert.Single(document.SavedViewpoints.RootItem.Children);
        Assert.Equal(session.Groups.Count - 1, folder.Children.Count());

        // Preview moves the current view to the group's context box, in document millimetres.
        var group = session.Groups[1];
        NavisworksAdapter.Preview(session, group, document);
        var box = document.CurrentViewpoint.CreateCopy().Box;
        // Group points and ContextM are in metres and the document is in millimetres. Each bound
        // is the point moved by ContextM, then multiplied by 1000: a point at X 3 with ContextM
        // 1.5 gives Min.X 1500.
        Assert.Equal((group.Point.X - session.Options.ContextM) * 1000, box.Min.X, 6);
        Assert.Equal((group.Point.Z + session.Options.ContextM) * 1000, box.Max.Z, 6);

        // Moving one pipe by 10 mm makes the saved analysis refuse the document.
        var changed = Path.Combine(Fixture.Folder(), "Corridor.xml");
        File.WriteAllText(changed, File.ReadAllText(Fixture.Sample).Replace("box=\"0 170.0 2570.0 2000 230.0 2630.0\"", "box=\"0 170.0 2570.0 2000 230.0 2640.0\""));
        // The copy differs from the analysed model in one box only, and CheckDocument must throw
        // rather than accept it.
        Assert.Throws<InvalidOperationException>(() => NavisworksAdapter.CheckDocument(session, Application.Open(changed)));
    }

    [Fact]
    public void StoreKeepsReviewsAndSettingsAndRefusesBrokenFiles()
    {
        var folder = Fixture.Folder();
        var session = NavisworksAdapter.Extract(Fixture.OpenSample(), new Options { SelectionOnly = false }, null, null);
        session.Groups[2].Decision = "Accepted"; session.Groups[2].Notes = "Support at grid 3";
        session.Options.Map["Zone"] = new[] { "Data|Zone", "Room" };
        Store.Save(Path.Combine(folder, "review.json"), session);
        // The second save replaces the file in place. The single-file check below shows no extra
        // file is left beside it.
        Store.Save(Path.Combine(folder, "review.json"), session);
        var loaded = Store.Load<Session>(Path.Combine(folder, "review.json"));
        Assert.Equal("Accepted", loaded.Groups[2].Decision);
        Assert.Equal("Support at grid 3", loaded.Groups[2].Notes);
        Assert.Equal(new[] { "Data|Zone", "Room" }, loaded.Options.Map["Zone"]);
        // The Replace accepts compact JSON as well as spaced JSON, and the check confirms the Map
        // entry is stored as a JSON array.
        Assert.Contains("\"Zone\": [", File.ReadAllText(Path.Combine(folder, "review.json")).Replace("\":[", "\": ["));
        Assert.Single(Directory.GetFiles(folder));

        // The JSON stops after a property name, so it cannot be parsed.
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{ \"GroupM\": ");
        // Store.Load reports an unparsable file as InvalidDataException, with a message saying it
        // could not be read.
        var error = Assert.Throws<InvalidDataException>(() => Store.Load<Options>(Path.Combine(folder, "broken.json")));
        Assert.Contains("could not be read", error.Message);
    }
}
