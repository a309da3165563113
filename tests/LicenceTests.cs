using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Elteza.ServiceAnalysis;
using Xunit;

public class LicenceTests
{
    [Fact]
    public void TheGateRefusesOnThisMachineAndOpensNoScope()
    {
        // The first refusal must come from the licence check itself, with nothing cached from an
        // earlier call.
        Assert.Throws<AccessDeniedException>(() => CommercialAccess.BeginExport());
        // Had the refused call left a scope open, the nested check would be skipped and this would pass.
        Assert.Throws<AccessDeniedException>(() => CommercialAccess.BeginExport());
    }

    /// <summary>Starts the licensing stand-in on a free loopback port and returns a client of it.</summary>
    static LicenceClient Client(string store, out Process service)
    {
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once so the
        // service can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        service = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Fixture.Build, "LicensingService", "LicensingService.exe") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the service prints its first line, which is taken as the sign that it is
        // listening. The text itself is ignored.
        service.StandardOutput.ReadLine();
        return new LicenceClient("http://127.0.0.1:" + port, CommercialTrust.LeasePublicKey, true, store, "test-device");
    }

    [Fact]
    public void LicenceClientAgainstTheRefusingService()
    {
        var store = Path.Combine(Fixture.Folder(), "access.bin");
        Process service; var client = Client(store, out service);
        try
        {
            Assert.Equal("The licensing service stand-in refuses every request.", Assert.Throws<AccessDeniedException>(() => client.Start("someone@example.com")).Message);
            Assert.Throws<AccessDeniedException>(() => client.Updates());
            Assert.Throws<AccessDeniedException>(() => client.Poll("request", "secret"));
            // After a refused start, Status points the user to the account page or to an internal
            // testing licence.
            Assert.Equal("Open Account & updates to sign in or import an internal testing licence.", client.Status);
            Assert.Throws<AccessDeniedException>(() => client.ImportInternal("not.a.licence"));
            // No store file exists after all these refusals, so failed calls write no state.
            Assert.False(File.Exists(store));
            Assert.False(client.InternalTesting);

            // A stored high-water mark a day ahead of the clock means the clock was set back.
            var state = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "internal", "" }, { "highWater", LicenceClient.UnixNow() + 86400 } });
            // The state JSON is encrypted with Windows DPAPI for the current user, with no extra
            // entropy, before being written to the store path.
            File.WriteAllBytes(store, ProtectedData.Protect(Encoding.UTF8.GetBytes(state), null, DataProtectionScope.CurrentUser));
            // A new client reads the store when it is created and reports the clock problem
            // through Status.
            Assert.Equal("Correct the Windows clock before using the VALRIREX plugin.", Client(store, out service).Status);
        }
        finally { service.Kill(); }
    }

    /// <summary>
    /// Base64url as JWT parts use it. Byte arrays are encoded as given and other values as UTF-8
    /// JSON. Padding is dropped, and + and / become - and _.
    /// </summary>
    static string Part(object value) { return Convert.ToBase64String(value as byte[] ?? Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value))).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

    static string Sign(RSA key, object payload)
    {
        // The header and payload parts joined by a dot are signed as ASCII with SHA-256 and PKCS#1
        // v1.5 padding. The encoded signature becomes the third part.
        var body = Part(new Dictionary<string, object> { { "alg", "RS256" }, { "typ", "JWT" } }) + "." + Part(payload);
        return body + "." + Part(key.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void SignedTokenVerifiesOnlyGenuineCurrentTokensForTheirPurpose()
    {
        using (var key = new RSACryptoServiceProvider(2048))
        {
            // The public half is exported as XML key text, the form Verify takes.
            long now = LicenceClient.UnixNow(); string publicKey = key.ToXmlString(false);
            var token = Sign(key, new Dictionary<string, object> { { "purpose", "update" }, { "exp", now + 600 }, { "version", "0.7.1" }, { "year", 2027 } });
            var claims = SignedToken.Verify(token, publicKey, "update", now);
            Assert.Equal("0.7.1", SignedToken.Text(claims, "version"));
            Assert.Equal("2027", SignedToken.Text(claims, "year"));
            // Text returns any claim as a string. Number accepts only numeric claims, so the
            // version string fails, and a missing claim fails in both.
            Assert.Equal(2027L, SignedToken.Number(claims, "year"));
            Assert.Throws<AccessDeniedException>(() => SignedToken.Number(claims, "version"));
            Assert.Throws<AccessDeniedException>(() => SignedToken.Text(claims, "url"));

            var parts = token.Split('.');
            // The original header and signature are kept, but the payload now has another version,
            // so the signature no longer matches.
            var tampered = parts[0] + "." + Part(new Dictionary<string, object> { { "purpose", "update" }, { "exp", now + 600 }, { "version", "9.9.9" }, { "year", 2027 } }) + "." + parts[2];
            Assert.Throws<AccessDeniedException>(() => SignedToken.Verify(tampered, publicKey, "update", now));
            Assert.Throws<AccessDeniedException>(() => SignedToken.Verify(token, publicKey, "lease", now));
            // At exactly now + 600 the exp time has been reached and the token is refused. A token
            // is valid only while the given time is before exp.
            Assert.Throws<AccessDeniedException>(() => SignedToken.Verify(token, publicKey, "update", now + 600));
            // A genuine token checked against an unrelated public key is refused.
            Assert.Throws<AccessDeniedException>(() => SignedToken.Verify(token, CommercialTrust.UpdatePublicKey, "update", now));
            // Two dot-separated parts instead of three are refused as AccessDeniedException, not
            // as another exception type.
            Assert.Throws<AccessDeniedException>(() => SignedToken.Verify("a.b", publicKey, "update", now));
        }
    }
}
