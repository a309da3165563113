/*
 * Holds report branding (names, logo paths and three hex colours) and keeps it as JSON under the
 * user's local application data folder. Load returns defaults when no file exists and checks
 * whatever it reads. Save checks first, can optionally re-encode the logos into PNG copies beside
 * the settings file and point the paths at them, then writes through a temporary file. Validate
 * rewrites the colours in place, so they end up upper-case six-digit hex without '#'. Logo
 * produces the PNG bytes and falls back to an embedded image for the company logo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace Elteza.ServiceAnalysis
{
    /// <summary>
    /// Only [DataMember] fields are serialised; the constants and static paths are not.
    /// </summary>
    [DataContract]
    public class BrandingSettings
    {
        public const string Generator = "VALRIREX Quantity Plugin";
        [DataMember] public string ClientName = "", CompanyName = "VALRIREX", ClientLogoPath = "", CompanyLogoPath = "";
        /// <summary>
        /// Colours are kept as six hex digits without '#'; callers add the '#' when parsing.
        /// </summary>
        [DataMember] public string HeaderColor = "1E3A5F", AccentColor = "00A4E4", BandColor = "EFF7FC";

        public static string DirectoryPath
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALRIREX", "QuantityGenerator"); } }
        public static string SettingsPath { get { return Path.Combine(DirectoryPath, "branding.json"); } }

        static string Hex(string value)
        {
            // Normalises before checking: " #1e3a5f " becomes "1E3A5F", while null becomes "" and
            // fails. Three- or eight-digit forms are rejected.
            value = (value ?? "").Trim().TrimStart('#').ToUpperInvariant();
            if (!Regex.IsMatch(value, "^[0-9A-F]{6}$")) throw new InvalidOperationException("Choose a valid six-digit colour, such as #1E3A5F.");
            return value;
        }
        public void Validate()
        {
            // Null names count as empty. A name that is too long throws before any colour is
            // touched.
            if ((ClientName ?? "").Length > 120 || (CompanyName ?? "").Length > 120) throw new InvalidOperationException("Company and client names must be 120 characters or fewer.");
            // Assigning back leaves the colours normalised. If a later colour fails, the earlier
            // ones have already been rewritten.
            HeaderColor = Hex(HeaderColor); AccentColor = Hex(AccentColor); BandColor = Hex(BandColor);
        }
        public static BrandingSettings Load(string settingsFile = null)
        {
            settingsFile = settingsFile ?? SettingsPath;
            // A missing file is not an error: a fresh instance with the field defaults is
            // returned, without calling Validate.
            if (!File.Exists(settingsFile)) return new BrandingSettings();
            // Any read, deserialisation or validation failure is rethrown as
            // InvalidOperationException, with guidance placed before the original message;
            // BrandingForm catches it.
            try { using (var stream = File.OpenRead(settingsFile)) { var value = (BrandingSettings)new DataContractJsonSerializer(typeof(BrandingSettings)).ReadObject(stream); value.Validate(); return value; } }
            catch (Exception exception) { throw new InvalidOperationException("Report settings could not be read. Open Report settings and save a new configuration. " + exception.Message); }
        }
        public static byte[] Logo(string path, bool company)
        {
            // Blank path: the client logo returns null, meaning no logo, and the company logo
            // returns the embedded image bytes without resizing.
            if (string.IsNullOrWhiteSpace(path))
            {
                if (!company) return null;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Elteza.ServiceAnalysis.Assets.valrirex-logo.png")) { if (stream == null) throw new InvalidOperationException("The bundled VALRIREX logo is missing. Reinstall the plugin."); using (var saved = new MemoryStream()) { stream.CopyTo(saved); return saved.ToArray(); } }
            }
            if (!File.Exists(path)) throw new InvalidOperationException("Logo file was not found: " + path + ". Choose it again in Report settings.");
            // The 20 MB limit applies to file size, checked before decoding.
            if (new FileInfo(path).Length > 20L * 1024L * 1024L) throw new InvalidOperationException("Choose a logo smaller than 20 MB.");
            using (var image = Image.FromFile(path))
            {
                // Shrinks so the longer side is at most 1200 pixels and never enlarges. 3000×1500
                // gives scale 0.4 and 1200×600, while 800×400 keeps scale 1 but is still
                // re-encoded as PNG. Max(1, …) stops a thin image such as 5000×2 from getting zero
                // height (2 × 0.24 truncates to 0).
                var scale = Math.Min(1d, 1200d / Math.Max(image.Width, image.Height));
                var width = Math.Max(1, (int)(image.Width * scale)); var height = Math.Max(1, (int)(image.Height * scale));
                // Clearing to transparent before drawing carries the source's transparency into
                // the PNG.
                using (var bitmap = new Bitmap(width, height)) using (var graphics = Graphics.FromImage(bitmap)) using (var stream = new MemoryStream())
                { graphics.Clear(Color.Transparent); graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; graphics.DrawImage(image, 0, 0, width, height); bitmap.Save(stream, ImageFormat.Png); return stream.ToArray(); }
            }
        }

        public void Save(string settingsFile = null, bool copyLogos = true)
        {
            // Checking happens before the directory or any file is touched, so invalid names or
            // colours leave the disk unchanged.
            settingsFile = settingsFile ?? SettingsPath; Validate();
            var directory = Path.GetDirectoryName(Path.GetFullPath(settingsFile)); Directory.CreateDirectory(directory);
            // With copyLogos, both logo paths are replaced by copies in the settings folder, named
            // from Analyzer.Hash of each PNG's Base64 text. A blank company path still loads the
            // embedded logo, but no copy is written and the path stays blank.
            if (copyLogos)
            {
                var client = Logo(ClientLogoPath, false);
                var company = Logo(CompanyLogoPath, true);
                var clientFile = client == null ? "" : Path.Combine(directory, "client-" + Analyzer.Hash(Convert.ToBase64String(client)) + ".png");
                var companyFile = string.IsNullOrWhiteSpace(CompanyLogoPath) ? "" : Path.Combine(directory, "company-" + Analyzer.Hash(Convert.ToBase64String(company)) + ".png");
                if (client != null) File.WriteAllBytes(clientFile, client);
                if (companyFile != "") File.WriteAllBytes(companyFile, company);
                ClientLogoPath = clientFile; CompanyLogoPath = companyFile;
            }
            // The GUID-suffixed temporary file keeps a half-written JSON from replacing existing
            // settings. An existing file is replaced through Workbook.ReplaceOutput, otherwise the
            // temporary file is renamed, and the finally removes it if serialising or replacing
            // failed.
            var temporary = settingsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { using (var stream = File.Create(temporary)) new DataContractJsonSerializer(typeof(BrandingSettings)).WriteObject(stream, this); if (File.Exists(settingsFile)) Workbook.ReplaceOutput(temporary, settingsFile); else File.Move(temporary, settingsFile); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
