/*
 * Keeps licence state for one Windows user on one device and checks it against short-lived signed
 * leases from a remote licensing service. Sign-in calls Start, then Poll repeatedly until a lease
 * arrives. After that, Heartbeat renews the lease, and RefreshBeforeOperation or Require checks it
 * before work. An internal testing token can be used instead; it is stored encrypted for the
 * current user, together with a high-water timestamp that detects the clock being set back. One
 * lock guards all changing state, and network calls run outside it using a copy of the session
 * token taken under the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Elteza.ServiceAnalysis
{
    public sealed class LicenceClient : IDisposable
    {
        /// <summary>
        /// store is the encrypted state file, service is the base URL with any trailing slash
        /// removed, and key is passed to every SignedToken.Verify call.
        /// </summary>
        private readonly string store, service, key;
        /// <summary>
        /// When set, Request accepts loopback http or https addresses; otherwise it requires https.
        /// </summary>
        private readonly bool local;
        public readonly string Device;
        private readonly object sync = new object();
        /// <summary>
        /// Together with started, this lets Now keep moving forward even if the wall clock is set
        /// back while the client is running.
        /// </summary>
        private readonly Stopwatch monotonic = Stopwatch.StartNew();
        private readonly long started = UnixNow();
        /// <summary>
        /// lastContact is when the last lease was accepted and decides when a heartbeat is due.
        /// highWater is the largest time ever persisted, and it never decreases.
        /// </summary>
        private long lastContact, highWater;
        /// <summary>
        /// Set only at construction, when the stored highWater is more than 60 seconds ahead of the
        /// start time.
        /// </summary>
        private bool rollback;
        /// <summary>
        /// An empty string means "absent"; every check tests Length rather than null.
        /// </summary>
        private string session = "", lease = "", internalLicence = "", subject = "", address = "";
        /// <summary>
        /// New for each client, and leases must name it, so a lease issued to another instance
        /// fails validation.
        /// </summary>
        public readonly string Instance = Guid.NewGuid().ToString("N");
        public LicenceClient(string serviceUrl, string publicKey, bool localReview, string storage = null, string device = null)
        {
            service = serviceUrl.TrimEnd('/'); key = publicKey; local = localReview; Device = device ?? Fingerprint();
            store = storage ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALRIREX", "QuantityPlugin", "access.bin");
            // Any read, decrypt or parse failure leaves no internal licence. For example, a stored
            // highWater of started+120 gives started+60 < highWater, which sets rollback.
            try { if (File.Exists(store)) { var s = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(store), null, DataProtectionScope.CurrentUser))); internalLicence = SignedToken.Text(s, "internal"); highWater = SignedToken.Number(s, "highWater"); rollback = started + 60 < highWater; } } catch { internalLicence = ""; }
        }
        public static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        /// <summary>
        /// For example, with started=1000 and 30 seconds elapsed, a clock set back to 900 still
        /// yields 1030.
        /// </summary>
        private long Now() { return Math.Max(UnixNow(), started + (long)monotonic.Elapsed.TotalSeconds); }
        public string Email { get { lock (sync) return address; } }
        public bool OnlineSession { get { lock (sync) return session.Length > 0; } }
        public bool InternalTesting { get { lock (sync) return internalLicence.Length > 0; } }
        /// <summary>
        /// Runs the full validation but reports a failure as its message instead of throwing.
        /// </summary>
        public string Status { get { lock (sync) { try { Validate(subject); return internalLicence.Length > 0 ? "Internal testing licence active" : "Signed in as " + address; } catch (Exception ex) { return ex.Message; } } } }
        /// <summary>
        /// Switching from one non-empty user to a different one drops the lease, session and email
        /// but keeps any internal licence; the first assignment from empty clears nothing.
        /// </summary>
        public void SetSubject(string navisUser) { lock (sync) { if (subject.Length > 0 && subject != navisUser) { lease = ""; session = ""; address = ""; } subject = navisUser ?? ""; } }
        private static string Fingerprint()
        {
            // Reads the machine GUID from the 64-bit registry view, whatever the bitness of the
            // process.
            var guid = ""; using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) if (key != null) guid = Convert.ToString(key.GetValue("MachineGuid"));
            if (guid.Length == 0) throw new AccessDeniedException("Cannot establish this device's Windows identity.");
            // Hashes the machine GUID, the user's SID and a constant, so two Windows users on one
            // machine get different fingerprints; the result is 64 lowercase hex characters.
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(guid + "|" + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value + "|VALRIREX.QuantityPlugin"))).Replace("-", "").ToLowerInvariant();
        }
        private void Persist()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(store));
            highWater = Math.Max(highWater, Now());
            // Only the internal licence and highWater are stored; the lease and session live in
            // memory only.
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { @internal = internalLicence, highWater })), null, DataProtectionScope.CurrentUser);
            var temporary = store + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Writes to a uniquely named temporary file and then swaps it in, falling back to an
            // overwriting copy if Replace fails; the finally block removes any leftover temporary
            // file.
            try { File.WriteAllBytes(temporary, data); if (File.Exists(store)) { try { File.Replace(temporary, store, null, true); } catch (UnauthorizedAccessException) { File.Copy(temporary, store, true); } catch (IOException) { File.Copy(temporary, store, true); } } else File.Move(temporary, store); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        public void ImportInternal(string token)
        {
            lock (sync)
            {
                var payload = SignedToken.Verify(token.Trim(), key, "internal", Now());
                // A token is rejected if its lifetime (exp minus iat) is longer than 604800
                // seconds, which is seven days.
                if (SignedToken.Text(payload, "device") != Device || SignedToken.Number(payload, "exp") - SignedToken.Number(payload, "iat") > 7 * 24 * 60 * 60) throw new AccessDeniedException("This testing licence belongs to another device or exceeds seven days.");
                if (rollback) throw new AccessDeniedException("Correct the Windows clock before activating a licence.");
                // Activating a testing licence drops the online sign-in locally without logging
                // out on the server.
                internalLicence = token.Trim(); lease = ""; session = ""; address = ""; Persist();
            }
        }
        public void Require(string navisUser)
        {
            // Persist runs only after validation succeeds, so highWater advances only on
            // successful checks.
            lock (sync) { SetSubject(navisUser); Validate(navisUser); Persist(); }
        }
        private void Validate(string navisUser)
        {
            // Uses the raw wall clock rather than Now, because Now can never fall below started.
            // For example, with highWater=5000 and the clock at 4930, 4990 < 5000 throws.
            if (rollback || UnixNow() + 60 < highWater) throw new AccessDeniedException("Correct the Windows clock before using the VALRIREX plugin.");
            // An internal licence takes precedence and skips the lease, user and instance checks.
            if (internalLicence.Length > 0)
            {
                var payload = SignedToken.Verify(internalLicence, key, "internal", Now());
                if (SignedToken.Text(payload, "device") != Device) throw new AccessDeniedException("This testing licence belongs to a different device.");
                return;
            }
            if (lease.Length == 0) throw new AccessDeniedException("Open Account & updates to sign in or import an internal testing licence.");
            var token = SignedToken.Verify(lease, key, "lease", Now());
            if (SignedToken.Text(token, "device") != Device || SignedToken.Text(token, "instance") != Instance || SignedToken.Text(token, "sub") != navisUser || string.IsNullOrEmpty(navisUser)) throw new AccessDeniedException("Sign in with the Autodesk account currently used by Navisworks.");
            // The entitlement must end after now, and a lease living longer than 900 seconds is
            // refused.
            if (SignedToken.Number(token, "entitlement_end") <= Now() || SignedToken.Number(token, "exp") - SignedToken.Number(token, "iat") > 900) throw new AccessDeniedException("Your trial, subscription or connection allowance has expired.");
        }
        /// <summary>
        /// The subject is set before the empty check, so an empty user also clears the previous
        /// sign-in state.
        /// </summary>
        public Dictionary<string, object> Start(string navisUser) { SetSubject(navisUser); if (string.IsNullOrEmpty(navisUser)) throw new AccessDeniedException("Sign into Navisworks with your Autodesk account first."); return Request("/api/connect/start", new { device = Device, instance = Instance, sub = navisUser, nav_year = CommercialTrust.NavisworksYear, version = CommercialTrust.Version }, ""); }
        public bool Poll(string request, string secret)
        {
            var value = Request("/api/connect/poll", new { request, secret }, "");
            if (SignedToken.Text(value, "status") == "waiting") return false;
            // The lease is matched against the subject as it is when the reply arrives. Accepting
            // it replaces any internal licence.
            lock (sync) { var newLease = SignedToken.Text(value, "lease"); var check = SignedToken.Verify(newLease, key, "lease", Now()); if (SignedToken.Text(check, "device") != Device || SignedToken.Text(check, "instance") != Instance || SignedToken.Text(check, "sub") != subject) throw new AccessDeniedException("The activation belongs to a different device or Autodesk account."); session = SignedToken.Text(value, "session"); internalLicence = ""; lease = newLease; address = SignedToken.Text(value, "email"); lastContact = Now(); Validate(subject); Persist(); }
            return true;
        }
        public void Heartbeat(string eventName = null, string code = "", int duration = 0, int elements = 0)
        {
            string auth; lock (sync) { if (session.Length == 0) return; auth = session; }
            // If the session changed during the request, through sign-out or a user switch, the
            // reply is discarded.
            try { var value = Request("/api/heartbeat", new { device = Device, instance = Instance, @event = eventName, command_code = code, duration_ms = duration, elements }, auth); lock (sync) { if (session != auth) return; var next = SignedToken.Text(value, "lease"); var check = SignedToken.Verify(next, key, "lease", Now()); if (SignedToken.Text(check, "device") != Device || SignedToken.Text(check, "instance") != Instance || SignedToken.Text(check, "sub") != subject) throw new AccessDeniedException("Licence renewal identity changed."); lease = next; lastContact = Now(); Validate(subject); Persist(); } }
            catch (AccessDeniedException) { lock (sync) { lease = ""; session = ""; } throw; }
            catch (WebException ex) { if (ex.Response != null) { lock (sync) { lease = ""; session = ""; } throw new AccessDeniedException("The licensing service declined access. Sign in again."); } lock (sync) Validate(subject); }
        }
        /// <summary>
        /// A heartbeat is due only when online and at least 60 seconds have passed since last
        /// contact; for example, lastContact=1000 makes it due from Now=1060.
        /// </summary>
        public void RefreshBeforeOperation(string navisUser) { SetSubject(navisUser); bool due; lock (sync) due = session.Length > 0 && Now() - lastContact >= 60; if (due) Heartbeat(); Require(navisUser); }
        public void SignOut()
        {
            // Clears everything, including the persisted internal licence, then logs out on the
            // server outside the lock and ignores any errors.
            string auth; lock (sync) { auth = session; session = ""; lease = ""; internalLicence = ""; address = ""; Persist(); }
            if (auth.Length > 0) try { Request("/api/logout", new { }, auth); } catch { }
        }
        public void ReleaseSession()
        {
            // Unlike SignOut, this keeps the internal licence, writes nothing to disk and waits at
            // most 2 seconds.
            string auth; lock (sync) { auth = session; session = ""; lease = ""; address = ""; }
            if (auth.Length > 0) try { Request("/api/logout", new { }, auth, 2000); } catch { }
        }
        /// <summary>
        /// A null body makes this a GET; with no session, no Authorization header is sent.
        /// </summary>
        public Dictionary<string, object> Updates() { string auth; lock (sync) auth = session; return Request("/api/updates?year=" + CommercialTrust.NavisworksYear + "&version=" + CommercialTrust.Version, null, auth); }
        private Dictionary<string, object> Request(string path, object body, string auth, int timeout = 15000)
        {
            // The base URL must be absolute with no user info, query or fragment. Unless local
            // review is on it must use https; with local review on it must be a loopback address
            // using http or https.
            Uri uri; if (!Uri.TryCreate(service, UriKind.Absolute, out uri) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || (!local && uri.Scheme != Uri.UriSchemeHttps) || (local && !(uri.IsLoopback && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))) throw new AccessDeniedException("The licensing service is not configured for this build.");
            // This adds TLS 1.2 to the process-wide protocol set without removing any others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(service + path); request.AllowAutoRedirect = false; request.Timeout = timeout; request.ReadWriteTimeout = timeout; request.Accept = "application/json";
            if (auth.Length > 0) request.Headers["Authorization"] = "Bearer " + auth;
            if (body != null) { request.Method = "POST"; request.ContentType = "application/json"; var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body)); request.ContentLength = bytes.Length; using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length); }
            // Any status other than 200 that returns normally is rejected, and the JSON reply is
            // limited to 131072 characters.
            try { using (var answer = (HttpWebResponse)request.GetResponse()) { if (answer.StatusCode != HttpStatusCode.OK) throw new AccessDeniedException("Unexpected licensing service response."); using (var reader = new StreamReader(answer.GetResponseStream())) { var parser = new JavaScriptSerializer(); parser.MaxJsonLength = 131072; return parser.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); } } }
            catch (WebException ex) { var answer = ex.Response as HttpWebResponse; if (answer == null) throw; using (answer) using (var reader = new StreamReader(answer.GetResponseStream())) { var message = "The licensing service declined this operation."; try { message = SignedToken.Text(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd()), "error"); } catch { } throw new AccessDeniedException(message); } }
        }
        /// <summary>
        /// Disposing performs a full sign-out, which also clears the stored internal licence.
        /// </summary>
        public void Dispose() { SignOut(); }
    }
}
