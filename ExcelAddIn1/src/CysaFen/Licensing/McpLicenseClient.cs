/*
 * Gates MCP access on a stored activation session that holds the license key, device id and the
 * last signed entitlement. RequireAccessAsync accepts a cached entitlement issued within 15
 * minutes. Otherwise it posts the credentials to a per-project cloud function, verifies the
 * returned token and saves it, or saves the denial. Every store write is compare-and-swap on the
 * session's Revision and stamps a new one, so a lost race re-reads and retries. A semaphore
 * serializes refreshes within the process, and a one-minute backoff per revision limits server
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CysaFen.Licensing
{
    public sealed class McpLicenseClient
    {
        private readonly IMcpSessionStore _store;
        private readonly McpEntitlementVerifier _verifier;
        private readonly HttpClient _http;
        private readonly Func<DateTimeOffset> _now;
        /// <summary>
        /// Serializes RequireAccessAsync so that only one refresh and one update of the backoff
        /// fields runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Revision of the session last sent to the server. Together with _nextAttempt it
        /// suppresses repeat calls for an unchanged session.
        /// </summary>
        private string _lastAttemptRevision;
        private DateTimeOffset _nextAttempt;
        private static readonly Lazy<McpLicenseClient> DefaultClient = new Lazy<McpLicenseClient>(() =>
            new McpLicenseClient(new ProtectedMcpSessionStore(), McpEntitlementVerifier.CreateDefault(),
                new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) }));
        public static McpLicenseClient Default => DefaultClient.Value;

        public McpLicenseClient(IMcpSessionStore store, McpEntitlementVerifier verifier, HttpClient http, Func<DateTimeOffset> now = null)
        { _store = store; _verifier = verifier; _http = http; _now = now ?? (() => DateTimeOffset.UtcNow); }

        /// <summary>
        /// Credentials are validated only when MCP is included. Passing includesMcp false writes
        /// null, which deletes the stored session.
        /// </summary>
        public void SetActivation(string projectId, string licenseKey, string deviceId, bool includesMcp)
        {
            if (includesMcp && (!Regex.IsMatch(projectId ?? "", "^[a-z][a-z0-9-]{4,62}$") || string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(deviceId)))
                throw new ArgumentException("Valid CysaFen activation credentials are required.");
            for (var i = 0; i < 4; i++)
            {
                var old = _store.Read();
                // Leaves an identical session alone if it already holds an entitlement and no
                // denial, so its cached token survives re-activation.
                if (includesMcp && old != null && old.ProjectId == projectId && old.LicenseKey == licenseKey &&
                    old.DeviceId == deviceId && !string.IsNullOrWhiteSpace(old.Entitlement) && old.DenialCode == null) return;
                var next = includesMcp ? new McpLicenseSession { Revision = Guid.NewGuid().ToString("N"), ProjectId = projectId, LicenseKey = licenseKey, DeviceId = deviceId } : null;
                // Fails when another writer changed the revision since the read; the loop then
                // re-reads. After four lost races the method throws.
                if (_store.TryWrite(next, old?.Revision)) return;
            }
            throw new McpLicenseException("mcp_license_changed", "The CysaFen license changed. Try again.");
        }

        /// <summary>
        /// Deletes the session only when it belongs to this license key. It gives up silently after
        /// four lost races.
        /// </summary>
        public void ClearForLicense(string licenseKey)
        {
            for (var i = 0; i < 4; i++)
            {
                var old = _store.Read();
                if (old == null || old.LicenseKey != licenseKey || _store.TryWrite(null, old.Revision)) return;
            }
        }

        public async Task RequireAccessAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Up to three passes. Each continue follows a failed Save, meaning the session
                // changed underneath, and re-reads it.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    var session = _store.Read();
                    if (session == null) throw Denied("mcp_license_required");
                    var now = _now();
                    var cached = TryVerify(session, now);
                    // A valid entitlement younger than 900 seconds needs no network call: issuedAt
                    // 1000 passes at 1899 and refreshes at 1900.
                    if (cached != null && now.ToUnixTimeSeconds() < cached.IssuedAt + 900) return;
                    // Within a minute of an attempt on the same revision, the server is not called
                    // again. A still-valid cached token, which can live up to a day, is accepted;
                    // otherwise the stored denial code is thrown.
                    if (_lastAttemptRevision == session.Revision && now < _nextAttempt) { if (cached != null) return; throw Denied(session.DenialCode ?? "mcp_license_unavailable"); }
                    // Recorded before the request, so failed calls are throttled too. Save moves
                    // this to the new revision, so a just-saved denial is rethrown without a call
                    // for the next minute.
                    _lastAttemptRevision = session.Revision;
                    _nextAttempt = now.AddMinutes(1);
                    try
                    {
                        // Re-checked because the project id becomes part of the host name.
                        if (!Regex.IsMatch(session.ProjectId ?? "", "^[a-z][a-z0-9-]{4,62}$")) throw Denied("mcp_license_required");
                        var url = "https://europe-west3-" + session.ProjectId + ".cloudfunctions.net/getMcpEntitlement";
                        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                        {
                            // Per-request ten-second limit linked to the caller's token; the
                            // HttpClient carries its own timeout as well.
                            timeout.CancelAfter(TimeSpan.FromSeconds(10));
                            request.Content = new StringContent(JsonSerializer.Serialize(new { licenseKey = session.LicenseKey, deviceId = session.DeviceId }), Encoding.UTF8, "application/json");
                            using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                            {
                                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                                {
                                    var code = "mcp_license_required";
                                    // The generic denial is saved before the body is read, so the
                                    // denial stands even when the body is unreadable.
                                    session.Entitlement = null; session.DenialCode = code;
                                    if (!Save(session)) continue;
                                    try
                                    {
                                        using (var denied = JsonDocument.Parse(await ReadBodyAsync(response.Content, timeout.Token).ConfigureAwait(false)))
                                            if (denied.RootElement.ValueKind == JsonValueKind.Object && denied.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String && c.GetString() == "mcp_not_included") code = "mcp_not_included";
                                    }
                                    catch (Exception x) when (x is JsonException || x is HttpRequestException || x is IOException || x is OperationCanceledException) { }
                                    // Refined to mcp_not_included only when the body's code says
                                    // so, which costs a second Save.
                                    if (code != session.DenialCode) { session.DenialCode = code; if (!Save(session)) continue; }
                                    throw Denied(code);
                                }
                                // Any other failing status is routed to the transient-failure
                                // catch below.
                                if (!response.IsSuccessStatusCode) throw new HttpRequestException("MCP license service is unavailable.");
                                using (var doc = JsonDocument.Parse(await ReadBodyAsync(response.Content, timeout.Token).ConfigureAwait(false)))
                                {
                                    // A missing entitlement property throws KeyNotFoundException
                                    // and is treated as an unavailable service.
                                    var token = doc.RootElement.GetProperty("entitlement").GetString();
                                    // Uses a fresh time because the request has taken time since
                                    // now was read.
                                    try { _verifier.Verify(token, session.DeviceId, session.LicenseKey, _now()); }
                                    catch (McpLicenseException) { session.Entitlement = null; session.DenialCode = "mcp_license_required"; if (Save(session)) throw; continue; }
                                    session.Entitlement = token; session.DenialCode = null;
                                    if (!Save(session)) continue;
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is IOException || ex is JsonException || ex is KeyNotFoundException)
                    {
                        // Caller cancellation propagates; a timeout from the linked source
                        // continues as an unavailable service.
                        cancellationToken.ThrowIfCancellationRequested();
                        var current = _store.Read();
                        // A missing or changed session means another writer acted during the
                        // request, so the loop retries with the new state.
                        if (current?.Revision != session.Revision) continue;
                        // While offline, a token that has not expired still grants access.
                        if (TryVerify(current, _now()) != null) return;
                        throw Denied("mcp_license_unavailable");
                    }
                }
                // Reached only after three passes that all lost write races.
                throw Denied("mcp_license_changed");
            }
            finally { _refreshGate.Release(); }
        }

        /// <summary>
        /// Buffers at most 16384 bytes. The overflow error is an HttpRequestException, so it takes
        /// the same transient path as a network failure.
        /// </summary>
        private static async Task<string> ReadBodyAsync(HttpContent content, CancellationToken cancellationToken)
        {
            using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var bytes = new MemoryStream())
            {
                var buffer = new byte[4096]; int n;
                while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    if (bytes.Length + n > 16384) throw new HttpRequestException("MCP license response is too large.");
                    bytes.Write(buffer, 0, n);
                }
                return Encoding.UTF8.GetString(bytes.ToArray());
            }
        }
        /// <summary>
        /// Stamps a new revision, writing against the old one. On success it moves the backoff
        /// marker to the new revision; on failure the caller re-reads.
        /// </summary>
        private bool Save(McpLicenseSession session) { var old = session.Revision; session.Revision = Guid.NewGuid().ToString("N"); if (!_store.TryWrite(session, old)) return false; _lastAttemptRevision = session.Revision; return true; }
        /// <summary>
        /// Returns null for a missing session, a missing entitlement or any failed check.
        /// </summary>
        private McpEntitlement TryVerify(McpLicenseSession session, DateTimeOffset now) { if (session == null) return null; try { return _verifier.Verify(session.Entitlement, session.DeviceId, session.LicenseKey, now); } catch (McpLicenseException) { return null; } }
        /// <summary>
        /// Codes other than the two named here, including mcp_license_changed, get the activation
        /// prompt.
        /// </summary>
        private static McpLicenseException Denied(string code) => new McpLicenseException(code,
            code == "mcp_not_included" ? "Your CysaFen license does not include MCP integration." :
            code == "mcp_license_unavailable" ? "MCP license validation is unavailable. Connect to the internet and refresh your CysaFen license." :
            "Activate a CysaFen license that includes MCP integration.");
    }
}
