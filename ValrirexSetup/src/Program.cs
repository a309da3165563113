/*
 * Installs and removes a per-user Navisworks plugin bundle under roaming AppData, so no
 * administrator rights are needed. Main handles the headless /verify and /check switches, and
 * otherwise opens SetupForm. SetupForm.Run first checks that Navisworks is not running. For an
 * install it also checks that Navisworks Manage 2027 is present, then InstallEngine.Install writes
 * the hash-checked payload plus a copy of this executable and calls Registration.Install. Both the
 * file step and the registry step snapshot the prior state and restore it when anything throws.
 * Uninstalling from the installed copy relaunches a temporary copy, which waits for the first
 * process to exit before deleting files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valrirex.Setup {
    /// <summary>
    /// Touches only the relative paths in Managed, and Target rejects any other path, so install,
    /// rollback and uninstall all cover the same four files.
    /// </summary>
    public static class InstallEngine {
        public const string BundleName = "VALRIREX.QuantityPlugin.Galbevel.Pilot.bundle";
        public const string SetupFile = "Setup/VALRIREX.Quantity.Setup.exe";
        /// <summary>
        /// Install writes the files in this order, so the checkpoint callback sees the counts 1 to
        /// 4 in this sequence.
        /// </summary>
        public static readonly string[] Managed = {
            "PackageContents.xml",
            "Contents/2027/VALRIREX.QuantityPlugin.Galbevel.Pilot.dll",
            "Contents/2027/VALRIREX.Updater.exe",
            SetupFile
        };

        public static string Bundle {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins", BundleName); }
        }

        /// <summary>
        /// True if a process with either name exists. The form refuses to proceed in that case, and
        /// /check maps it to exit code 10.
        /// </summary>
        public static bool NavisRunning() {
            string[] names = { "Roamer", "Navisworks" };
            // Every Process returned is disposed, not only the first match. The names are
            // checked without extension.
            return names.Any(name => { var found = Process.GetProcessesByName(name); foreach (var p in found) p.Dispose(); return found.Length > 0; });
        }

        /// <summary>
        /// Checks the default Program Files folder first, then scans uninstall entries in both the
        /// 64-bit and 32-bit registry views for a DisplayName containing the product name, ignoring
        /// case.
        /// </summary>
        public static bool NavisInstalled() {
            if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Navisworks Manage 2027"))) return true;
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var installed = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
                    if (installed == null) continue;
                    foreach (var itemName in installed.GetSubKeyNames())
                        using (var item = installed.OpenSubKey(itemName)) {
                            // Convert.ToString turns a missing DisplayName (null) into an empty
                            // string, so such entries simply fail the match.
                            string name = Convert.ToString(item.GetValue("DisplayName"));
                            if (name.IndexOf("Navisworks Manage 2027", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                        }
                }
            return false;
        }

        /// <summary>
        /// Normalises the root and trims a trailing separator, so
        /// "...\ApplicationPlugins\&lt;bundle&gt;\" still yields the bundle name from GetFileName.
        /// It then requires that last segment to be BundleName and rejects the path if any existing
        /// ancestor, up to the drive root, is a symbolic link or junction.
        /// </summary>
        static string ValidateRoot(string root) {
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(Path.GetFileName(full), BundleName, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unexpected plugin installation folder.");
            for (var dir = new DirectoryInfo(full); dir != null; dir = dir.Parent)
                if (dir.Exists && dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("The installation folder cannot use a symbolic link or junction.");
            return full;
        }

        /// <summary>
        /// Maps a Managed entry to an absolute path that must start with root plus a separator, so
        /// it lies strictly inside the bundle. It rejects a linked target file. The parent walk
        /// stops once a path is shorter than root. For "Contents/2027/x.dll" it checks
        /// root\Contents\2027, root\Contents and root, then stops before ApplicationPlugins.
        /// </summary>
        static string Target(string root, string relative) {
            if (!Managed.Contains(relative)) throw new IOException("Unexpected installer payload.");
            string target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid installer path.");
            if (File.Exists(target) && File.GetAttributes(target).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("The installation contains a linked file.");
            for (var parent = new DirectoryInfo(Path.GetDirectoryName(target)); parent != null && parent.FullName.Length >= root.Length; parent = parent.Parent)
                if (parent.Exists && parent.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("The installation contains a linked directory.");
            return target;
        }

        /// <summary>
        /// The payload must hold exactly the Managed keys: with equal counts and every key present,
        /// no extras are possible. Any exception during writing or inside register restores each
        /// file's previous bytes, or deletes files that did not exist before. It then prunes empty
        /// folders and rethrows.
        /// </summary>
        public static void Install(string root, Dictionary<string, byte[]> payload, Action register, Action<int> checkpoint = null) {
            root = ValidateRoot(root);
            if (payload.Count != Managed.Length || Managed.Any(x => !payload.ContainsKey(x)))
                throw new IOException("Installer files are incomplete.");
            var previous = new Dictionary<string, byte[]>();
            // Every target is resolved and snapshotted before the first write, so a bad path
            // aborts with nothing changed and rollback has the complete prior state.
            foreach (var relative in Managed) {
                string target = Target(root, relative);
                previous[relative] = File.Exists(target) ? File.ReadAllBytes(target) : null;
            }
            try {
                int done = 0;
                foreach (var relative in Managed) {
                    string target = Target(root, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, payload[relative]);
                    if (checkpoint != null) checkpoint(++done);
                }
                // Registration runs inside the same try, so a registry failure also reverts the
                // files just written.
                register();
            } catch {
                foreach (var relative in Managed) {
                    string target = Target(root, relative);
                    if (previous[relative] != null) File.WriteAllBytes(target, previous[relative]);
                    else if (File.Exists(target)) File.Delete(target);
                }
                RemoveEmptyFolders(root);
                throw;
            }
        }

        /// <summary>
        /// All targets are resolved before anything is deleted, so a validation failure leaves the
        /// installation intact. Files not listed in Managed are kept, and the bundle folder then
        /// survives because it is not empty.
        /// </summary>
        public static void Uninstall(string root, Action unregister) {
            root = ValidateRoot(root);
            var targets = Managed.Select(name => Target(root, name)).ToArray();
            foreach (var target in targets) if (File.Exists(target)) File.Delete(target);
            unregister();
            RemoveEmptyFolders(root);
        }

        /// <summary>
        /// Runs deepest first, so removing Contents/2027 can leave Contents empty for the next
        /// step; the empty relative path means root itself, checked last. Deletion is non-recursive
        /// and happens only for folders that are already empty.
        /// </summary>
        static void RemoveEmptyFolders(string root) {
            foreach (var relative in new[] { "Contents/2027", "Contents", "Setup", "" }) {
                string dir = relative.Length == 0 ? root : Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir, false);
            }
        }
    }

    /// <summary>
    /// Maintains the uninstall entry under HKEY_CURRENT_USER, so it applies only to this Windows
    /// account.
    /// </summary>
    public static class Registration {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VALRIREX.QuantityPlugin.Galbevel.Pilot";
        public static void Install() {
            // Saves every existing value with its registry kind, so a failed write can put back
            // the same data types.
            var old = new Dictionary<string, object>();
            var kinds = new Dictionary<string, RegistryValueKind>();
            bool existed;
            using (var previous = Registry.CurrentUser.OpenSubKey(Key)) {
                existed = previous != null;
                if (existed)
                    foreach (var name in previous.GetValueNames()) {
                        old[name] = previous.GetValue(name);
                        kinds[name] = previous.GetValueKind(name);
                    }
            }
            try {
                using (var key = Registry.CurrentUser.CreateSubKey(Key)) {
                    // Points to the executable copy that Install places in the bundle's Setup
                    // folder. Running it with /uninstall reaches Main's helper relaunch.
                    string setup = Path.Combine(InstallEngine.Bundle, InstallEngine.SetupFile.Replace('/', Path.DirectorySeparatorChar));
                    key.SetValue("DisplayName", "VALRIREX Quantity Plugin - Galbevel pilot (Navisworks 2027)");
                    key.SetValue("DisplayVersion", "0.7.0");
                    key.SetValue("Publisher", "VALRIREX");
                    key.SetValue("InstallLocation", InstallEngine.Bundle);
                    key.SetValue("DisplayIcon", setup);
                    key.SetValue("UninstallString", "\"" + setup + "\" /uninstall");
                    key.SetValue("URLInfoAbout", "https://plugins.example/quantity-plugin/");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            } catch {
                // Restores the key: it is deleted if it did not exist before. Otherwise, values
                // added by this attempt are removed and the saved ones are rewritten with their
                // original kinds. DeleteSubKeyTree with false does not throw when the key is
                // absent.
                if (!existed) Registry.CurrentUser.DeleteSubKeyTree(Key, false);
                else using (var restore = Registry.CurrentUser.CreateSubKey(Key)) {
                        foreach (var name in restore.GetValueNames()) if (!old.ContainsKey(name)) restore.DeleteValue(name, false);
                        foreach (var value in old) restore.SetValue(value.Key, value.Value, kinds[value.Key]);
                    }
                throw;
            }
        }
        public static void Uninstall() { Registry.CurrentUser.DeleteSubKeyTree(Key, false); }
    }

    public static class Payload {
        /// <summary>
        /// Reads the whole manifest resource into memory and hashes it with SHA-256. BitConverter
        /// yields text like "AB-CD", which becomes "abcd" after removing dashes and lowercasing,
        /// and this must equal the expected constant. A missing resource or a mismatch throws
        /// IOException.
        /// </summary>
        static byte[] Resource(string name, string hash) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (stream == null) throw new IOException("Installer payload is missing.");
                using (var memory = new MemoryStream()) {
                    stream.CopyTo(memory);
                    byte[] bytes = memory.ToArray();
                    using (var sha = SHA256.Create())
                        if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != hash)
                            throw new IOException("Installer payload verification failed. Download a fresh copy from VALRIREX.");
                    return bytes;
                }
            }
        }

        /// <summary>
        /// The keys match InstallEngine.Managed exactly, so Install's completeness check passes.
        /// The Setup entry is the bytes of the running executable and is not hash-checked. Main's
        /// /verify calls this only to see whether it throws.
        /// </summary>
        public static Dictionary<string, byte[]> Load() {
            return new Dictionary<string, byte[]> {
                ["Contents/2027/VALRIREX.QuantityPlugin.Galbevel.Pilot.dll"] = Resource("plugin", PayloadHashes.Plugin),
                ["Contents/2027/VALRIREX.Updater.exe"] = Resource("updater", PayloadHashes.Updater),
                ["PackageContents.xml"] = Resource("package", PayloadHashes.Package),
                [InstallEngine.SetupFile] = File.ReadAllBytes(Assembly.GetExecutingAssembly().Location)
            };
        }
    }

    public sealed class SetupForm : Form {
        readonly bool uninstall;
        readonly Button action = new Button();
        readonly Label status = new Label();

        public SetupForm(bool remove) {
            uninstall = remove;
            Text = remove ? "Uninstall VALRIREX Quantity Plugin" : "Install VALRIREX Quantity Plugin";
            // MinimumSize and MaximumSize take Size after ClientSize is applied, so the window
            // cannot be resized.
            ClientSize = new Size(640, 500); MinimumSize = Size; MaximumSize = Size;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White; Font = new Font("Segoe UI", 10F);

            Controls.Add(new Label { Text = "VALRIREX", Font = new Font("Segoe UI", 20, FontStyle.Bold),
                ForeColor = Color.FromArgb(14, 92, 76), Location = new Point(28, 22), AutoSize = true });
            Controls.Add(new Label { Text = "Quantity Plugin", Font = new Font("Segoe UI", 22, FontStyle.Bold),
                Location = new Point(26, 76), AutoSize = true });
            Controls.Add(new Label { Text = "Navisworks Manage 2027  |  Version 0.7.0  |  Galbevel pilot",
                Location = new Point(30, 125), Size = new Size(580, 28), ForeColor = Color.DimGray });
            Controls.Add(new Label { Text = remove
                ? "Remove the Galbevel pilot from this Windows account. Your other VALRIREX plugins, model files and saved account data will be retained."
                : "Export quantities for architecture, structure, building services and other model categories.\r\n\r\nThis installs for your Windows account. Close all Navisworks windows before continuing. No administrator password is needed.",
                Location = new Point(30, 172), Size = new Size(576, 115) });
            Controls.Add(new Label { Text = "Pilot access requires an VALRIREX-issued testing licence.\r\nCustomer activation is pending Autodesk commercial-account verification.\r\nThis pilot installer is unsigned; publisher signing is pending.",
                Location = new Point(30, 295), Size = new Size(576, 80), ForeColor = Color.FromArgb(124, 78, 20),
                BackColor = Color.FromArgb(255, 248, 231), Padding = new Padding(8) });
            status.SetBounds(30, 385, 576, 46); status.ForeColor = Color.FromArgb(14, 92, 76); Controls.Add(status);
            action.Text = uninstall ? "Uninstall" : "Install"; action.SetBounds(430, 440, 110, 36);
            action.BackColor = Color.FromArgb(14, 92, 76); action.ForeColor = Color.White; action.FlatStyle = FlatStyle.Flat;
            // Run executes synchronously on the UI thread when the button is clicked.
            action.Click += delegate { Run(); }; Controls.Add(action);
            var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
            close.Click += delegate { Close(); };
            close.SetBounds(550, 440, 65, 36); Controls.Add(close); CancelButton = close;
        }

        /// <summary>
        /// The running check applies to both modes; the installed check applies only to installs.
        /// The button is disabled while work runs. It is hidden after success so the action cannot
        /// be repeated, and re-enabled after a failure, with the exception message shown in red.
        /// </summary>
        void Run() {
            if (InstallEngine.NavisRunning()) {
                status.Text = "Close every Navisworks window, then try again. Your model will not be closed by setup."; return;
            }
            if (!uninstall && !InstallEngine.NavisInstalled()) { status.Text = "Navisworks Manage 2027 was not found. Install the supported Navisworks version first."; return; }
            action.Enabled = false; UseWaitCursor = true;
            try {
                if (uninstall) { InstallEngine.Uninstall(InstallEngine.Bundle, Registration.Uninstall); status.Text = "The Galbevel pilot has been removed."; }
                else { InstallEngine.Install(InstallEngine.Bundle, Payload.Load(), Registration.Install);
                    status.Text = "Installed. Open Navisworks > Tools > Add-Ins > VALRIREX Quantity Plugin — Galbevel pilot."; }
                action.Visible = false;
            } catch (Exception error) {
                status.ForeColor = Color.Firebrick; status.Text = "Setup could not finish: " + error.Message; action.Enabled = true;
            } finally { UseWaitCursor = false; }
        }
    }

    /// <summary>
    /// Exit codes: /verify returns 0 when the payload checks out. /check returns 10 if Navisworks
    /// is running, 0 if it is installed and 11 if it is not installed. Any exception gives 1.
    /// </summary>
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            try {
                if (args.Contains("/verify")) { Payload.Load(); return 0; }
                if (args.Contains("/check")) return InstallEngine.NavisRunning() ? 10 : InstallEngine.NavisInstalled() ? 0 : 11;
                bool remove = args.Contains("/uninstall") || args.Contains("/uninstall-worker");
                // A relaunch happens when /uninstall is given or when this process runs from the
                // installed Setup path. The copy in the temporary folder is started instead, and
                // this process exits so its own file can be deleted or replaced. In uninstall mode
                // the copy receives the worker flag and this process ID. Otherwise it starts with
                // no arguments and therefore opens the install form.
                bool helper = args.Contains("/uninstall") || string.Equals(Path.GetFullPath(Assembly.GetExecutingAssembly().Location),
                    Path.Combine(InstallEngine.Bundle, InstallEngine.SetupFile.Replace('/', Path.DirectorySeparatorChar)), StringComparison.OrdinalIgnoreCase);
                if (helper) {
                    // The "N" format gives 32 hex digits without hyphens, so each launch gets a
                    // new folder and File.Copy does not meet an existing file.
                    string folder = Path.Combine(Path.GetTempPath(), "VALRIREXQuantitySetup", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(folder);
                    string copy = Path.Combine(folder, "VALRIREX.Quantity.Setup.exe");
                    File.Copy(Assembly.GetExecutingAssembly().Location, copy);
                    Process.Start(new ProcessStartInfo(copy, remove ? "/uninstall-worker " + Process.GetCurrentProcess().Id : "") { UseShellExecute = true });
                    return 0;
                }
                int parent;
                // The worker waits up to 10,000 ms for the launching process to exit. The
                // IOException thrown on timeout is not an ArgumentException, so it reaches the
                // outer catch and is shown as an error. An ArgumentException means that process
                // has already exited, and setup continues.
                if (args.Length == 2 && args[0] == "/uninstall-worker" && int.TryParse(args[1], out parent))
                    try { using (var process = Process.GetProcessById(parent)) if (!process.WaitForExit(10000)) throw new IOException("Close the previous setup window first."); }
                    catch (ArgumentException) { }
                // Visual styles are enabled before any form is created so the controls pick them
                // up.
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupForm(remove));
                return 0;
            } catch (Exception error) {
                // No message box is shown for /verify, so that check stays non-interactive and
                // reports only through its exit code.
                if (!args.Contains("/verify")) MessageBox.Show(error.Message, "VALRIREX setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
