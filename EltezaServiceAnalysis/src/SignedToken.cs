/*
 * Verifies compact RS256 tokens and reads typed claims from JSON dictionaries. Verify splits the
 * token into three parts, base64url-decodes the header and payload into dictionaries, and requires
 * alg RS256. It then checks the RSA SHA-256 signature over the exact ASCII text of the first two
 * parts, and only then the purpose and exp claims. Text and Number serve both these claims and
 * other JSON replies. Almost every refusal, including a missing or non-whole value, is raised as
 * an AccessDeniedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Elteza.ServiceAnalysis
{
    /// <summary>
    /// Compact JWS tokens, "header.payload.signature" in base64url, signed RS256 over
    /// "header.payload", and the typed reads of their claims and of the service's JSON replies.
    /// </summary>
    public static class SignedToken
    {
        /// <summary>
        /// Returns the payload once the signature verifies under publicKeyXml, its "purpose" is the
        /// one asked for and its "exp" lies after now (Unix seconds); anything else is refused.
        /// </summary>
        public static Dictionary<string, object> Verify(string token, string publicKeyXml, string purpose, long now)
        {
            Dictionary<string, object> header, payload; byte[] signature;
            // A null token becomes "", which splits into one part and so is reported as malformed.
            var parts = (token ?? "").Split('.');
            // Bad base64, bad padding and invalid JSON all surface under the one malformed
            // message.
            try
            {
                if (parts.Length != 3) throw new FormatException();
                header = Json(Encoding.UTF8.GetString(Decode(parts[0])));
                payload = Json(Encoding.UTF8.GetString(Decode(parts[1])));
                signature = Decode(parts[2]);
            }
            catch (Exception) { throw new AccessDeniedException("The signed token is malformed."); }
            // Json returns null for the literal text null, and that case is refused here rather
            // than failing later.
            if (header == null || payload == null || !header.ContainsKey("alg") || Convert.ToString(header["alg"], CultureInfo.InvariantCulture) != "RS256")
                throw new AccessDeniedException("The signed token uses an unsupported algorithm.");
            // FromXmlString is outside the try, so an unreadable key raises its own exception
            // rather than AccessDeniedException.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                // The signature covers the parts as received, not re-encoded JSON, so the signer's
                // whitespace and key order must stay untouched.
                // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature.
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new AccessDeniedException("The signature of the token is not valid.");
            }
            // Purpose and expiry are read only after the signature has verified.
            if (!payload.ContainsKey("purpose") || Convert.ToString(payload["purpose"], CultureInfo.InvariantCulture) != purpose)
                throw new AccessDeniedException("The signed token is not meant for this use.");
            // An exp equal to now counts as expired: with exp 1000 and now 1000 the token is
            // refused. A non-whole exp is refused by Number with its own message.
            if (!payload.ContainsKey("exp") || Number(payload, "exp") <= now) throw new AccessDeniedException("The signed token has expired.");
            return payload;
        }

        public static string Text(Dictionary<string, object> values, string name)
        {
            object value;
            // A key that is present with a JSON null counts as missing.
            if (values == null || !values.TryGetValue(name, out value) || value == null) throw new AccessDeniedException("The reply is missing " + name + ".");
            // Numbers are returned as invariant text, so 2.5 gives "2.5" under any culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static long Number(Dictionary<string, object> values, string name)
        {
            object value;
            if (values == null || !values.TryGetValue(name, out value) || value == null) throw new AccessDeniedException("The reply is missing " + name + ".");
            // JavaScriptSerializer produces int or long for whole numbers that fit them.
            if (value is int || value is long) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            // A decimal is accepted only if it has no fractional part and lies within long range,
            // checked before the cast because an out-of-range cast throws OverflowException. So
            // 1700000000.0 gives 1700000000, while 1.5 or the string "5" is refused.
            if (value is decimal && decimal.Truncate((decimal)value) == (decimal)value && (decimal)value >= long.MinValue && (decimal)value <= long.MaxValue) return (long)(decimal)value;
            throw new AccessDeniedException("The value of " + name + " is not a whole number.");
        }

        static Dictionary<string, object> Json(string text) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }

        static byte[] Decode(string part)
        {
            // Base64url uses - and _ where base64 has + and /. Padding then restores a multiple of
            // 4: a length of 3 becomes "abc=", and a length of 2 gets "==". A length of 1 gets
            // three pads, which FromBase64String rejects, so Verify reports the token as
            // malformed.
            var text = part.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
        }
    }
}
