/*
 * Verifies signed MCP entitlement tokens of the form payload.signature, where both parts are
 * base64url. CreateDefault loads the RSA public key from an embedded JSON resource. Verify checks
 * an RSA PKCS#1 SHA-256 signature over the payload's encoded text, then deserializes the payload
 * and checks its claims against the device, a hash of the license key and the current time. Every
 * rejection, including malformed input, surfaces as the same McpLicenseException with code
 * mcp_license_required.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CysaFen.Licensing
{
    public sealed class McpLicenseException : Exception
    {
        /// <summary>
        /// Machine-readable reason; the client chooses its user-facing message and its stored
        /// denial state by this value.
        /// </summary>
        public string Code { get; }
        public McpLicenseException(string code, string message) : base(message) { Code = code; }
    }

    /// <summary>
    /// Claims carried in a token payload; IssuedAt and ExpiresAt are Unix seconds.
    /// </summary>
    public sealed class McpEntitlement
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")] public int Version { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("audience")] public string Audience { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("deviceId")] public string DeviceId { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("licenseHash")] public string LicenseHash { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("features")] public string[] Features { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("issuedAt")] public long IssuedAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("expiresAt")] public long ExpiresAt { get; set; }
        [System.Text.Json.Serialization.JsonIgnore] public DateTimeOffset ExpiresAtUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);
    }

    public sealed class McpEntitlementVerifier
    {
        private readonly RSAParameters _publicKey;
        public McpEntitlementVerifier(RSAParameters publicKey) => _publicKey = publicKey;

        public static McpEntitlementVerifier CreateDefault()
        {
            // A missing resource gives a null stream and throws. Modulus and exponent are
            // base64url strings decoded by the same Decode used for tokens.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CysaFen.Licensing.mcp-public-key.json"))
            using (var doc = JsonDocument.Parse(stream ?? throw new InvalidOperationException("MCP verification key is missing.")))
                return new McpEntitlementVerifier(new RSAParameters
                {
                    Modulus = Decode(doc.RootElement.GetProperty("modulus").GetString()),
                    Exponent = Decode(doc.RootElement.GetProperty("exponent").GetString())
                });
        }

        public McpEntitlement Verify(string token, string deviceId, string licenseKey, DateTimeOffset now)
        {
            try
            {
                // The 8192-character cap bounds the work done before any decoding or RSA
                // operation.
                if (string.IsNullOrWhiteSpace(token) || token.Length > 8192) throw Invalid();
                var parts = token.Split('.');
                if (parts.Length != 2) throw Invalid();
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(_publicKey);
                    // The signature covers the ASCII bytes of the still-encoded payload, so it is
                    // checked before the payload is decoded or parsed.
                    if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Decode(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw Invalid();
                }
                var e = JsonSerializer.Deserialize<McpEntitlement>(Decode(parts[0]));
                var t = now.ToUnixTimeSeconds();
                // Claims must match exactly, and the license is compared by hash. IssuedAt may be
                // up to 60 seconds ahead of now to allow for clock skew, and the lifetime may be
                // at most 86400 seconds: issuedAt 1000 with expiresAt 87400 passes, while 87401
                // fails.
                if (e == null || e.Version != 1 || e.Audience != "cysafen-mcp" || e.DeviceId != deviceId ||
                    e.LicenseHash != Hash(licenseKey) || e.Features == null || !e.Features.Contains("mcp") ||
                    e.IssuedAt > t + 60 || e.IssuedAt < 0 || e.ExpiresAt <= t || e.ExpiresAt <= e.IssuedAt ||
                    e.ExpiresAt - e.IssuedAt > 86400) throw Invalid();
                return e;
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is CryptographicException || ex is ArgumentException)
            { throw Invalid(); }
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 text, 64 characters long; null is hashed
        /// as an empty string. It is also used to name the session store's mutex.
        /// </summary>
        internal static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").ToLowerInvariant();
        }

        private static byte[] Decode(string value)
        {
            // Accepts only ASCII letters, digits, '-' and '_', so standard base64 characters and
            // '=' padding are rejected.
            if (string.IsNullOrEmpty(value) || value.Any(c => (!char.IsLetterOrDigit(c) || c >= 128) && c != '-' && c != '_')) throw Invalid();
            var s = value.Replace('-', '+').Replace('_', '/');
            // Padding is restored to a multiple of four: a 6-character value gets two '=' to reach
            // 8.
            return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
        }
        private static McpLicenseException Invalid() => new McpLicenseException("mcp_license_required", "Activate a CysaFen license that includes MCP integration. A valid MCP entitlement is required.");
    }
}
