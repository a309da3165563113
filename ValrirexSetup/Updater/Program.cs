using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Elteza.ServiceAnalysis;

namespace Valrirex.Updater
{
    /// <summary>
    /// Started by Account &amp; updates with the path of a downloaded update manifest. It verifies the
    /// manifest as the add-in does, waits for Navisworks to close, downloads the package the manifest
    /// names from the licensing origin, checks its SHA-256 and starts it. Any failure is shown and
    /// ends with exit code 1.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length != 1) throw new ArgumentException("Start the updater from Account & updates.");
                Update(args[0]);
                return 0;
            }
            catch (Exception error) { MessageBox.Show(error.Message, "VALRIREX update", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        }

        static void Update(string manifestFile)
        {
            var manifest = SignedToken.Verify(File.ReadAllText(manifestFile).Trim(), CommercialTrust.UpdatePublicKey, "update", LicenceClient.UnixNow());
            if (SignedToken.Number(manifest, "year") != CommercialTrust.NavisworksYear) throw new AccessDeniedException("Wrong update year.");
            // The package comes only over HTTPS from the licensing origin, without redirects.
            Uri url;
            if (!Uri.TryCreate(SignedToken.Text(manifest, "url"), UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps ||
                url.GetLeftPart(UriPartial.Authority) != new Uri(CommercialTrust.ServiceUrl).GetLeftPart(UriPartial.Authority))
                throw new AccessDeniedException("Unexpected update address.");
            // The same process names as the setup's running check.
            while (new[] { "Roamer", "Navisworks" }.Any(name => Process.GetProcessesByName(name).Any(p => { using (p) { return true; } }))) Thread.Sleep(5000);
            var package = Path.Combine(Path.GetTempPath(), "VALRIREXQuantityUpdate", Guid.NewGuid().ToString("N"), Path.GetFileName(url.AbsolutePath));
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect = false;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new AccessDeniedException("The update could not be downloaded.");
                using (var file = File.Create(package)) response.GetResponseStream().CopyTo(file);
            }
            string hash;
            using (var sha = SHA256.Create()) using (var file = File.OpenRead(package)) hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            if (hash != SignedToken.Text(manifest, "sha256").ToLowerInvariant()) { File.Delete(package); throw new AccessDeniedException("The downloaded update does not match its signed checksum."); }
            Process.Start(new ProcessStartInfo(package) { UseShellExecute = true });
        }
    }
}
