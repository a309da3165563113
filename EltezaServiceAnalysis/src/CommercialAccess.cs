/*
 * Connects the Navisworks plugin to a licence service through one lazily created LicenceClient.
 * Start sets up a one-minute heartbeat and a six-hourly update check that verifies a signed
 * manifest and sets UpdateNotice. It also hooks Navisworks close and sign-out to release the
 * licence session. Exports call BeginExport and dispose the returned scope, and the licence
 * refresh runs only for the outermost scope on a thread. Report sends usage details in the
 * background without waiting.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Timer = System.Threading.Timer;

namespace Elteza.ServiceAnalysis
{
    public static class CommercialAccess
    {
        /// <summary>
        /// Used to verify signed update manifests in Start.
        /// </summary>
        const string PublicKey = "<RSAKeyValue><Modulus>xqWx55bplG/efFQ6oTkfXCt1kOoqHtK4pu2EUL5jqrE9ufSqZntK84l/c1/DX6u9FcLXIf5ln0WXuxhdNe6qPxZCPcN0yyVVahHzEVzitc5RTAJEFNs02jzXq1fZJhP6vIqJKonETraAcOFKvHb4qDP7py7d/vlkqp8qgabgXhLVX33On6hY443tQuhg/Lml3KNzppgxMAr46hmEMDV6W0a703yEaRINsko7j+2KtcpS71MriyONJUWXSxmLqZ9jX7TNY/IOrGriEBbHzRepNHSVAnhvF0TO7f1TLqrWR/YFf2D2dasJCZ+u23KAuU1nkhyd1ybls/3jvixX5DpHYu0v+jI9x8AGzA8TOfcZM0E7uwzN//tPUNOAqTEDqBb97g5jAlAKx+he3c+ylZdgaddzODC9GdDe7PkfNqZzATaznCOzeC3Jt39i2ePXeh0w7wCFoowwusOuT/+haq8TWRoehU0K/Ce+9e8PInBXXYOrmxaxk/Wk/zcOgo/Ky4Nb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        const string ClientKey = "<RSAKeyValue><Modulus>rRqSm1xJAb8BnIdDFinXBAcEb9cLMol5IOU/11MwCAcZVKX+xuW9YiSrYTaMqshrUVmomJFhJ/qTXS8ExgaZw5GUFn84h07ejLgrxNUY6TtDlerp0bqECmkbFytPWsJv4s2wzcXa93u0LGERp5Xqzn9V/EowVl0QqiMD+roF/mvXtheD8J6956FFYRNhKegQVrCqz5zRyF9JXAf5EhqVpEAXGnc09GqVcE487akVMLeb58tgpsE9Lz0ucsqJKmpVsqf0S2lrgxUBYvsh/NPl4YKZVex3Grhl0sYHXzrvzM0eWHidMtxUkm+H73wClrMOg6cZA3yZg70zTBVRUNeUIbHPopeXGucMxMGdcTUeFMOLk7sWzt9sOxS71s9kdAn59n9SqNmn/2yZosy69r4bbb6sGwpwuqf72nYmzMq3fZCqsVZfxR+k4Qd8ezO47cl45TFqdFWvFTWI3Xfc9h0Z7ByDrgzwtWpTfU6nWNMZ0/En+aV3h9196pmujJy74DTP</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Created on first access to Client, with a state file under the user's local application
        /// data folder.
        /// </summary>
        static readonly Lazy<LicenceClient> client = new Lazy<LicenceClient>(() => new LicenceClient("https://licensing.example/quantity-plugin", ClientKey, false,
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALRIREX", "QuantityPlugin", "titan-pilot", "access.bin"), null));
        public static LicenceClient Client { get { return client.Value; } }
        /// <summary>
        /// Returns "" when nobody is signed in to Navisworks.
        /// </summary>
        public static string NavisUser { get { return Autodesk.Navisworks.Api.Application.Gui.SignInUserId ?? ""; } }
        static Timer heartbeat;
        static Timer updates;
        /// <summary>
        /// renewing and checking are 0/1 flags set with Interlocked.Exchange. A timer callback that
        /// is still running when the next tick fires makes that tick return at once instead of
        /// overlapping.
        /// </summary>
        static int renewing;
        static int checking;
        /// <summary>
        /// Per-thread count of open export scopes, so nested exports on one thread cost one refresh
        /// while other threads keep their own count.
        /// </summary>
        [ThreadStatic] static int exportDepth;
        public static string UpdateNotice = "";

        private sealed class ExportScope : IDisposable
        {
            bool disposed;
            public void Dispose()
            {
                // Repeated Dispose calls decrement only once.
                if (disposed) return;
                disposed = true;
                exportDepth--;
            }
        }

        public static void RequireExport()
        {
            // Refreshes only at depth 0. With InternalTesting an empty subject is passed instead
            // of the signed-in user.
            if (exportDepth == 0) Client.RefreshBeforeOperation(Client.InternalTesting ? "" : NavisUser);
        }

        public static IDisposable BeginExport()
        {
            // Refresh comes first, so if it throws, depth stays unchanged and no scope is
            // returned. Example: an outer call refreshes and sets depth 1; a nested call sees 1,
            // skips the refresh and sets 2; disposing both returns to 0.
            RequireExport();
            exportDepth++;
            return new ExportScope();
        }
        public static void OpenAccount(IWin32Window owner)
        {
            // Start returns early once set up, so opening the account also creates the timers and
            // hooks if that has not happened yet.
            Start();
            Client.SetSubject(NavisUser);
            using (var form = new AccountForm()) form.ShowDialog(owner);
        }
        public static void Start()
        {
            // heartbeat is assigned by EnsureHeartbeat on the first call, so later calls add no
            // new timers or event subscriptions.
            if (heartbeat != null) return;
            EnsureHeartbeat();
            // Fires at once (due time 0), then every 6 × 60 × 60 × 1000 = 21,600,000 ms, which is
            // six hours.
            updates = new Timer(delegate
            {
                if (Interlocked.Exchange(ref checking, 1) != 0) return;
                try {
                    try {
                        var result = Client.Updates();
                        if (Convert.ToBoolean(result["available"]))
                        {
                            // The manifest must verify against PublicKey for "update" at the
                            // current Unix time, and its year must equal
                            // CommercialTrust.NavisworksYear. Any failure, including the year
                            // mismatch thrown here, lands in the catch and sets the retry notice.
                            var manifest = SignedToken.Verify(SignedToken.Text(result, "manifest"), PublicKey, "update", LicenceClient.UnixNow());
                            if (SignedToken.Number(manifest, "year") != CommercialTrust.NavisworksYear) throw new AccessDeniedException("Wrong update year.");
                            UpdateNotice = "Update " + SignedToken.Text(manifest, "version") + " available · open Account & updates.";
                        } else UpdateNotice = "";
                    } catch { UpdateNotice = "Could not check for updates. Open Account & updates to retry."; }
                } finally { Interlocked.Exchange(ref checking, 0); }
            }, null, 0, 6 * 60 * 60 * 1000);
            // On close both timers stop before the session is released.
            Autodesk.Navisworks.Api.Application.Gui.Closed += delegate
            {
                if (heartbeat != null) heartbeat.Dispose();
                if (updates != null) updates.Dispose();
                Client.ReleaseSession();
            };
            // Sign-out releases the session but leaves the timers running.
            Autodesk.Navisworks.Api.Application.Gui.SignedOut += delegate { Client.ReleaseSession(); };
        }
        static void EnsureHeartbeat()
        {
            if (heartbeat == null)
            heartbeat = new Timer(delegate {
                if (Interlocked.Exchange(ref renewing, 1) != 0) return;
                try { try { Client.Heartbeat(null, "", 0, 0); } catch { } }
                finally { Interlocked.Exchange(ref renewing, 0); }
            }, null, 60000, 60000);
        }
        public static void Report(string kind, string code, int duration, int elements)
        {
            // Runs on the thread pool and returns at once; any failure is discarded so reporting
            // cannot interrupt the caller.
            System.Threading.Tasks.Task.Run(delegate { try { Client.Heartbeat(kind, code, duration, elements); } catch { } });
        }
    }
}
