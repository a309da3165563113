using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;

namespace Elteza.ServiceAnalysis
{
    public sealed class AccountForm : Form
    {
        private readonly Label status;
        private readonly TextBox licence;
        private readonly Timer poll;
        /// <summary>
        /// The Start response sets request and secret in SignIn, and every poll tick sends both
        /// back; deadline is five minutes after sign-in began.
        /// </summary>
        private string request, secret;
        private DateTime deadline;
        /// <summary>
        /// One flag shared by every button and the timer. While any button action or poll is
        /// running, further clicks and ticks return at once, so only one call to the client runs at
        /// a time.
        /// </summary>
        private bool busy;
        public AccountForm()
        {
            Text = "VALRIREX — Account & updates"; Width = 690; Height = 520; MinimumSize = new System.Drawing.Size(620, 480); StartPosition = FormStartPosition.CenterParent;
            status = new Label { Dock = DockStyle.Top, Height = 76, Padding = new Padding(12) };
            licence = new TextBox { Multiline = true, Height = 105, Dock = DockStyle.Top, ScrollBars = ScrollBars.Vertical };
            // This is the Windows Forms timer, so ticks run on the UI thread every 2.5 seconds. It
            // stays stopped until SignIn starts it.
            poll = new Timer { Interval = 2500 };
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(14) };
            body.Controls.Add(new Label { Text = "Version 0.7.0 · Navisworks " + CommercialTrust.NavisworksYear, AutoSize = true });
            body.Controls.Add(new Label { Text = "Device fingerprint · send this to the VALRIREX administrator", AutoSize = true, Margin = new Padding(0, 12, 0, 5) });
            body.Controls.Add(new TextBox { Text = CommercialAccess.Client.Device, ReadOnly = true, Width = 620 });
            var actions = new FlowLayoutPanel { Width = 625, Height = 45 };
            Add(actions, "Sign in with Autodesk", SignIn);
            // Polling stops before signing out so that a pending browser sign-in cannot keep
            // polling after the session is cleared.
            Add(actions, "Sign out", async () => {
                poll.Stop();
                await System.Threading.Tasks.Task.Run(() => CommercialAccess.Client.SignOut());
                ShowStatus();
            });
            Add(actions, "Check for updates", Updates);
            body.Controls.Add(actions);
            body.Controls.Add(new Label { Text = "Internal testing licence", AutoSize = true });
            licence.Width = 620; body.Controls.Add(licence);
            // The import runs on the UI thread. If ImportInternal throws, Add's handler shows the
            // message and the pasted text is kept, because Clear is skipped.
            Add(body, "Import signed testing licence", async () => { CommercialAccess.Client.ImportInternal(licence.Text); licence.Clear(); ShowStatus(); });
            body.Controls.Add(new Label { Text = "Testing licences are device-bound and expire. Autodesk licensing still applies.\r\nCustomer activation awaits commercial Autodesk licence verification.\r\nUpdates are installed only after Navisworks has closed.", AutoSize = true, Margin = new Padding(0, 15, 0, 0) });
            Controls.Add(body); Controls.Add(status);
            ShowStatus();

            // Each tick skips while another operation is busy and gives up after the deadline.
            // Poll runs on a worker thread: true ends polling and refreshes the status, false lets
            // the next tick retry, and an exception stops polling and shows its message.
            poll.Tick += async (s, e) => {
                if (busy) return;
                if (DateTime.UtcNow > deadline) { poll.Stop(); status.Text = "Sign-in expired. Start again."; return; }
                busy = true;
                try {
                    if (await System.Threading.Tasks.Task.Run(() => CommercialAccess.Client.Poll(request, secret))) { poll.Stop(); ShowStatus(); }
                }
                catch (Exception ex) { poll.Stop(); status.Text = ex.Message; }
                finally { busy = false; }
            };
            // The timer is stopped and disposed on close so no tick touches controls after the
            // form is gone.
            FormClosed += (s, e) => { poll.Stop(); poll.Dispose(); };
        }

        /// <summary>
        /// Creates a button whose click runs the async action. The shared busy flag and a disabled
        /// button prevent overlap, and any exception becomes status text instead of escaping the
        /// async event handler.
        /// </summary>
        private void Add(Control parent, string text, Func<System.Threading.Tasks.Task> action)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 32 };
            b.Click += async (s, e) => { if (busy) return; busy = true; b.Enabled = false; try { await action(); } catch (Exception ex) { status.Text = ex.Message; } finally { busy = false; b.Enabled = true; } };
            parent.Controls.Add(b);
        }
        private void ShowStatus() { status.Text = CommercialAccess.Client.Status; }
        private async System.Threading.Tasks.Task SignIn()
        {
            var subject = CommercialAccess.NavisUser;
            var start = await System.Threading.Tasks.Task.Run(() => CommercialAccess.Client.Start(subject));
            // Both values are kept in fields for the poll ticks.
            request = SignedToken.Text(start, "request"); secret = SignedToken.Text(start, "secret");
            Uri url;
            // The browser address must be absolute and match the expected one in scheme, host and
            // port, which GetLeftPart(Authority) compares. An http address or a different port is
            // rejected, and then nothing is opened and polling never starts.
            if (!Uri.TryCreate(SignedToken.Text(start, "browser_url"), UriKind.Absolute, out url) ||
                url.GetLeftPart(UriPartial.Authority) != new Uri("https://licensing.example/quantity-plugin").GetLeftPart(UriPartial.Authority))
                throw new AccessDeniedException("Unexpected sign-in address.");
            // Opens the address with the shell, which uses the user's default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            // The deadline is set before polling starts, so it allows about 120 ticks of 2.5
            // seconds each.
            deadline = DateTime.UtcNow.AddMinutes(5); poll.Start(); status.Text = "Complete Autodesk sign-in in your browser, then return here.";
        }
        private async System.Threading.Tasks.Task Updates()
        {
            var response = await System.Threading.Tasks.Task.Run(() => CommercialAccess.Client.Updates());
            // Without the available flag, nothing is verified or downloaded.
            if (!Convert.ToBoolean(response["available"])) { status.Text = "No compatible published update is available."; return; }
            var manifest = SignedToken.Text(response, "manifest");
            // The manifest's signature is checked against the update public key with the purpose
            // "update" and the current Unix time, and the displayed version and year come only
            // from the verified claims.
            var verified = SignedToken.Verify(manifest, CommercialTrust.UpdatePublicKey, "update", LicenceClient.UnixNow());
            status.Text = "Version " + SignedToken.Text(verified, "version") + " is available for Navisworks " + SignedToken.Text(verified, "year") + ". Close Navisworks before installation.";
            if (MessageBox.Show(this, "Download and schedule this signed update? Installation will wait for Navisworks to close.", "VALRIREX update", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            var updater = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(AccountForm).Assembly.Location), "VALRIREX.Updater.exe");
            // The updater must sit in the same folder as this assembly.
            if (!System.IO.File.Exists(updater)) throw new AccessDeniedException("The signed updater is not packaged in this local preview. Use the release package after signing is configured.");
            var temp = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALRIREX", "QuantityPlugin", "updates");
            // The "N" format gives 32 hex digits without hyphens, so each download gets its own
            // file name.
            System.IO.Directory.CreateDirectory(temp); var path = System.IO.Path.Combine(temp, Guid.NewGuid().ToString("N") + ".jwt");
            System.IO.File.WriteAllText(path, manifest);
            // The path is wrapped in quotes so that spaces in the profile folder do not split the
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updater, "\"" + path + "\"") { UseShellExecute = true });
        }
    }
    [System.Runtime.Serialization.DataContract] public class V
    {
        [System.Runtime.Serialization.DataMember] public double X, Y, Z;
        public V() { }
        public V(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// Index 0 gives X and 1 gives Y. Any other value, such as 2, 5 or -1, gives Z.
        /// </summary>
        public double At(int a) { return a == 0 ? X : (a == 1 ? Y : Z); }
        public static V operator +(V a, V b) { return new V(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V operator -(V a, V b) { return new V(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        /// <summary>
        /// Scales each component. For example, (1,2,3) * 2 gives (2,4,6).
        /// </summary>
        public static V operator *(V a, double b) { return new V(a.X * b, a.Y * b, a.Z * b); }
        /// <summary>
        /// Euclidean distance through the difference vector. From (0,0,0) to (3,4,0) it is
        /// sqrt(9+16+0) = 5.
        /// </summary>
        public double Distance(V b) { var d = this - b; return Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z); }
    }
    [System.Runtime.Serialization.DataContract] public class PropertyValue
    {
        [System.Runtime.Serialization.DataMember] public string Category, Name, Text, Type;
        /// <summary>
        /// The length is nullable, so a property can carry no length.
        /// </summary>
        [System.Runtime.Serialization.DataMember] public double? LengthM;
    }
}
