using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Navisworks.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Paths of the checkout and its build, the sample model, and reading back .xlsx files.</summary>
static class Fixture
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
    public static readonly string Build = Path.Combine(Root, "build");
    public static readonly string Sample = Path.Combine(Root, "stubs", "sample", "Corridor.xml");

    public static Document OpenSample() { return Application.Open(Sample); }

    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "valrirex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Runs a .NET program of the build under Mono and returns its exit code.</summary>
    public static int Run(string program, string arguments, string folder = null)
    {
        var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = folder ?? Build };
        using (var process = Process.Start(start)) { Assert.True(process.WaitForExit(60000)); return process.ExitCode; }
    }

    static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static List<string> Sheets(string file)
    {
        using (var zip = ZipFile.OpenRead(file))
            return XDocument.Load(zip.GetEntry("xl/workbook.xml").Open()).Descendants(Main + "sheet").Select(s => (string)s.Attribute("name")).ToList();
    }

    /// <summary>The rows of one sheet as text (numbers in invariant form, blanks as null), by column letter.</summary>
    public static List<Dictionary<string, string>> Rows(string file, string sheet)
    {
        int index = Sheets(file).IndexOf(sheet) + 1;
        Assert.True(index > 0, "Sheet " + sheet + " is missing.");
        using (var zip = ZipFile.OpenRead(file))
            return XDocument.Load(zip.GetEntry("xl/worksheets/sheet" + index + ".xml").Open()).Descendants(Main + "row")
                .Select(row => row.Elements(Main + "c").ToDictionary(c => new string(((string)c.Attribute("r")).TakeWhile(char.IsLetter).ToArray()),
                    c => (string)c.Attribute("t") == "inlineStr" ? c.Descendants(Main + "t").First().Value : (string)c.Element(Main + "v"))).ToList();
    }

    /// <summary>Rows of a sheet keyed by its header row's titles.</summary>
    public static List<Dictionary<string, string>> Table(string file, string sheet, int header = 0)
    {
        var rows = Rows(file, sheet); var titles = rows[header];
        return rows.Skip(header + 1).Select(r => titles.ToDictionary(t => t.Value, t => r.ContainsKey(t.Key) ? r[t.Key] : null)).ToList();
    }
}
