/*
 * Writes .xlsx packages by hand. Export turns a Session into six sheets. Write streams each Sheet
 * into its own worksheet part through Rows and Row, and only then adds the content types,
 * relationships, workbook and styles parts, numbering them from the sheet names it collected, so
 * the counts always agree. Cells become booleans, numbers or inline strings in one of four styles.
 * WriteReplacing, also used by Store.Save, writes into a temporary file beside the destination and
 * only replaces the destination once the write has finished; ReplaceOutput does the move or
 * replace. The temporary file is deleted in every case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Elteza.ServiceAnalysis
{
    /// <summary>
    /// The analysis workbook, and the small .xlsx writer (SpreadsheetML in a zip) that it shares
    /// with QuantityWorkbook. Every file is written to a temporary file first and then replaces the
    /// destination, so a failed or cancelled export leaves an earlier file whole.
    /// </summary>
    public static class Workbook
    {
        /// <summary>
        /// One worksheet: an optional title row in the accent colour, then the header row and the
        /// data rows, which are read only while the sheet is written.
        /// </summary>
        internal sealed class Sheet { public string Name, Title; public IEnumerable<object[]> Rows; }

        /// <summary>
        /// This export uses default BrandingSettings colours and passes no cancel callback, so it
        /// cannot be interrupted.
        /// </summary>
        public static void Export(Session s, string file)
        {
            // ToDictionary throws if two services share an Id. A detection whose ServiceId matches
            // no service gets an empty service name.
            var services = s.Services.ToDictionary(v => v.Id);
            // "XYZ"[Axis] maps 0, 1 and 2 to X, Y and Z; any other value throws
            // IndexOutOfRangeException. In Length totals a service counts as straight or as
            // fitting by its Fitting flag, and Without length counts services whose LengthM is
            // null.
            Write(file, new[] {
                new Sheet { Name = "Review groups", Rows = Quantities.Rows(new object[] { "ID", "Zone", "Level", "Decision", "Notes", "Reasons", "Viewpoint", "X (m)", "Y (m)", "Z (m)", "Detections" },
                    s.Groups.Select(g => new object[] { g.Id, g.Zone, g.Level, g.Decision, g.Notes, g.Reasons, g.Viewpoint, g.Point.X, g.Point.Y, g.Point.Z, g.DetectionIds.Count })) },
                new Sheet { Name = "Services", Rows = Quantities.Rows(new object[] { "ID", "Name", "Kind", "Category", "System", "Size", "Level", "Zone", "Length (m)", "Length source", "Fitting", "Orientation", "Geometry quality", "Weight", "Source", "Path", "Min X (m)", "Min Y (m)", "Min Z (m)", "Max X (m)", "Max Y (m)", "Max Z (m)" },
                    s.Services.Select(v => new object[] { v.Id, v.Name, v.Kind, v.Category, v.System, v.Size, v.Level, v.Zone, v.LengthM, v.LengthSource, v.Fitting, v.Orientation, v.GeometryQuality, v.Weight, v.Source, v.Path, v.Min.X, v.Min.Y, v.Min.Z, v.Max.X, v.Max.Y, v.Max.Z })) },
                new Sheet { Name = "Detections", Rows = Quantities.Rows(new object[] { "ID", "Service ID", "Service", "Group ID", "Reason", "Zone", "Level", "X (m)", "Y (m)", "Z (m)" },
                    s.Detections.Select(d => new object[] { d.Id, d.ServiceId, services.ContainsKey(d.ServiceId) ? services[d.ServiceId].Name : "", d.GroupId, d.Reason, d.Zone, d.Level, d.Point.X, d.Point.Y, d.Point.Z })) },
                new Sheet { Name = "Projected intervals", Rows = Quantities.Rows(new object[] { "ID", "Zone", "Level", "Start (m)", "End (m)", "Length (m)", "Services", "Signature", "StartGroups", "EndGroups" },
                    s.Segments.Select(g => new object[] { g.Id, g.Zone, g.Level, g.StartM, g.EndM, g.LengthM, g.ServiceIds.Count, g.Signature, g.StartGroups, g.EndGroups })) },
                new Sheet { Name = "Length totals", Rows = Quantities.Rows(new object[] { "Zone", "Level", "Kind", "System", "Size", "Services", "Straight length (m)", "Fitting length (m)", "Without length" },
                    s.Services.GroupBy(v => new { v.Zone, v.Level, v.Kind, v.System, v.Size }).OrderBy(g => g.Key.Zone).ThenBy(g => g.Key.Level).ThenBy(g => g.Key.Kind).ThenBy(g => g.Key.System).ThenBy(g => g.Key.Size)
                        .Select(g => new object[] { g.Key.Zone, g.Key.Level, g.Key.Kind, g.Key.System, g.Key.Size, g.Count(), Quantities.Available(g.Where(v => !v.Fitting).Select(v => v.LengthM)),
                            Quantities.Available(g.Where(v => v.Fitting).Select(v => v.LengthM)), g.Count(v => !v.LengthM.HasValue) })) },
                new Sheet { Name = "Warnings", Rows = Quantities.Rows(new object[] { "Item", "Value" }, new[] {
                    new object[] { "Document", s.Document }, new object[] { "Model key", s.ModelKey }, new object[] { "Run ID", s.RunId }, new object[] { "Created UTC", s.CreatedUtc },
                    new object[] { "Area", s.Options.Area }, new object[] { "Scope", s.Options.SelectionOnly ? "Selection" : "Entire model" }, new object[] { "Axis", "XYZ"[s.Options.Axis].ToString() },
                    new object[] { "Level filter", s.Options.LevelFilter }, new object[] { "Zone filter", s.Options.ZoneFilter }, new object[] { "Corridor start (m)", s.Options.StartM }, new object[] { "Corridor end (m)", s.Options.EndM },
                    new object[] { "Group tolerance (m)", s.Options.GroupM }, new object[] { "Elevation tolerance (m)", s.Options.ElevationM }, new object[] { "Arrangement tolerance (m)", s.Options.ArrangementM },
                    new object[] { "Minimum segment (m)", s.Options.MinSegmentM }, new object[] { "Context (m)", s.Options.ContextM }, new object[] { "Service limit", s.Options.MaxServices } }
                    .Concat(s.Options.Map.Select(m => new object[] { "Aliases: " + m.Key, string.Join("; ", m.Value) }))
                    .Concat(s.Warnings.Select(w => new object[] { "Warning", w }))) }
            }, new BrandingSettings(), null);
        }

        internal static void Write(string file, IEnumerable<Sheet> sheets, BrandingSettings colours, Func<bool> cancel)
        {
            WriteReplacing(file, stream =>
            {
                // leaveOpen is true so that disposing the archive writes the zip directory into
                // the temporary stream, and WriteReplacing then closes that stream itself.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    var names = new List<string>();
                    // The sheets are enumerated once. Each part is named by its position, so
                    // sheetN.xml is the Nth sheet, and an exception from any sheet, including a
                    // cancellation, escapes before the destination is replaced.
                    foreach (var sheet in sheets) { names.Add(sheet.Name); Part(zip, "xl/worksheets/sheet" + names.Count + ".xml", writer => Rows(writer, sheet, cancel)); }
                    var numbers = Enumerable.Range(1, names.Count);
                    // Each worksheet part needs its own content-type override, or readers will not
                    // load it.
                    Text(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                        + string.Concat(numbers.Select(n => "<Override PartName=\"/xl/worksheets/sheet" + n + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>");
                    Text(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    // SecurityElement.Escape turns characters such as & and " into entities. The
                    // sheetId and r:id for sheet n point to relationship rIdn below.
                    Text(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                        + string.Concat(numbers.Select(n => "<sheet name=\"" + SecurityElement.Escape(names[n - 1]) + "\" sheetId=\"" + n + "\" r:id=\"rId" + n + "\"/>")) + "</sheets></workbook>");
                    // The styles relationship takes rId n+1 so that it never collides with a
                    // worksheet's id.
                    Text(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + string.Concat(numbers.Select(n => "<Relationship Id=\"rId" + n + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + n + ".xml\"/>"))
                        + "<Relationship Id=\"rId" + (names.Count + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                    // Styles: 1 header row, 2 banded data row, 3 title.
                    Text(zip, "xl/styles.xml", "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><fonts count=\"3\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><color rgb=\"FFFFFFFF\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"14\"/><color rgb=\"FF" + colours.AccentColor + "\"/><name val=\"Calibri\"/></font></fonts>"
                        + "<fills count=\"4\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill><fill><patternFill patternType=\"solid\"><fgColor rgb=\"FF" + colours.HeaderColor + "\"/></patternFill></fill><fill><patternFill patternType=\"solid\"><fgColor rgb=\"FF" + colours.BandColor + "\"/></patternFill></fill></fills>"
                        + "<borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"4\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"2\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\"/><xf numFmtId=\"0\" fontId=\"0\" fillId=\"3\" borderId=\"0\" xfId=\"0\" applyFill=\"1\"/><xf numFmtId=\"0\" fontId=\"2\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
                }
            });
        }

        static void Part(ZipArchive zip, string name, Action<XmlWriter> write)
        {
            // UTF-8 without a byte order mark; the XmlWriter is disposed before the entry stream,
            // so its buffer is flushed into the entry.
            using (var stream = zip.CreateEntry(name).Open()) using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) })) write(writer);
        }

        /// <summary>
        /// Fixed parts get the XML declaration prepended by hand, because they are written as plain
        /// text.
        /// </summary>
        static void Text(ZipArchive zip, string name, string xml) { using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml); }

        static void Rows(XmlWriter writer, Sheet sheet, Func<bool> cancel)
        {
            const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            writer.WriteStartElement("worksheet", Main); writer.WriteStartElement("sheetData", Main);
            // row counts every sheet row, title included, for cell references, while data counts
            // only rows taken from sheet.Rows, for styling.
            int row = 0, data = 0;
            // A title takes row 1 in style 3 and pushes the header down to row 2.
            if (sheet.Title != null) Row(writer, ++row, new object[] { sheet.Title }, 3);
            foreach (var values in sheet.Rows)
            {
                // The cancel callback is checked before each row; the exception it raises unwinds
                // through WriteReplacing, which deletes the temporary file.
                if (cancel != null && cancel()) throw new OperationCanceledException();
                // The first row is the header; data rows alternate plain and banded.
                Row(writer, ++row, values, data++ == 0 ? 1 : data % 2 == 1 ? 2 : 0);
            }
            // Closes sheetData and then worksheet.
            writer.WriteEndElement(); writer.WriteEndElement();
        }

        static void Row(XmlWriter writer, int row, object[] values, int style)
        {
            writer.WriteStartElement("row"); writer.WriteAttributeString("r", row.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < values.Length; i++)
            {
                object value = values[i];
                // A missing value stays a blank cell, never 0; a blank styled cell still carries the fill.
                if (value is double && (double.IsNaN((double)value) || double.IsInfinity((double)value))) value = null;
                // In unstyled rows a missing value is skipped entirely; in header, band and title
                // rows an empty c element is written so the style still shows.
                if (value == null && style == 0) continue;
                // The cell reference is the column letters plus the row number, for example index
                // 2 in row 5 gives C5.
                writer.WriteStartElement("c"); writer.WriteAttributeString("r", Column(i) + row.ToString(CultureInfo.InvariantCulture));
                if (style != 0) writer.WriteAttributeString("s", style.ToString(CultureInfo.InvariantCulture));
                // Anything that is neither bool nor numeric, such as a DateTime or an enum, falls
                // through to an inline string written with invariant formatting.
                if (value is bool) { writer.WriteAttributeString("t", "b"); writer.WriteElementString("v", (bool)value ? "1" : "0"); }
                else if (value is double || value is int || value is long || value is float || value is decimal) writer.WriteElementString("v", Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
                else if (value != null)
                {
                    writer.WriteAttributeString("t", "inlineStr"); writer.WriteStartElement("is"); writer.WriteStartElement("t");
                    // xml:space="preserve" keeps leading and trailing spaces in the cell.
                    writer.WriteAttributeString("xml", "space", null, "preserve");
                    // Control characters other than tab, line feed and carriage return, and U+FFFE
                    // and U+FFFF, are not allowed in XML 1.0. XmlWriter would throw on them, so
                    // they are removed.
                    writer.WriteString(Regex.Replace(Convert.ToString(value, CultureInfo.InvariantCulture), "[\\x00-\\x08\\x0B\\x0C\\x0E-\\x1F\\uFFFE\\uFFFF]", ""));
                    writer.WriteEndElement(); writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Bijective base-26 column letters: index 0 gives A, 25 gives Z, and 26 gives AA. For 26,
        /// the counter starts at 27; (27-1) % 26 = 0 adds A, the counter becomes 1, and 0 adds a
        /// second A.
        /// </summary>
        static string Column(int index) { var name = ""; for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name; return name; }

        /// <summary>Writes through a uniquely named temporary file beside the destination, then replaces it.</summary>
        internal static void WriteReplacing(string file, Action<Stream> write)
        {
            // The temporary file sits in the same directory as the destination, named with the
            // full path, a dot, 32 hex digits and .tmp, so the final move stays on one volume.
            var temporary = Path.GetFullPath(file) + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // ReplaceOutput runs only after the write stream is closed. If write throws, the
            // destination is never touched.
            try { using (var stream = File.Create(temporary)) write(stream); ReplaceOutput(temporary, file); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public static void ReplaceOutput(string temporary, string destination)
        {
            // With no destination a plain move is enough; File.Replace requires the destination to
            // exist.
            if (!File.Exists(destination)) { File.Move(temporary, destination); return; }
            // No backup file is kept, and ignoreMetadataErrors is true. If the replace is refused,
            // for example because the file is read-only or locked, the content is overwritten by a
            // copy instead.
            try { File.Replace(temporary, destination, null, true); }
            catch (UnauthorizedAccessException) { File.Copy(temporary, destination, true); }
            catch (IOException) { File.Copy(temporary, destination, true); }
        }
    }
}
