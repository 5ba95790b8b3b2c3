/*
 * Keeps one process-wide license state and checks it against the project's activateLicense and
 * validateLicense cloud functions. TryActivateKey records an activation, validates the key, then
 * stores it encrypted with Windows DPAPI. Each successful validation also writes an encrypted
 * cache entry. On first access the constructor trusts a cache entry up to six days old, then
 * validates online at once and again every 15 minutes. During refresh a 403 rejection drops the
 * license, while network or configuration failures keep it only while the cache is still valid.
 * State changes pass through SetLicenseState, which raises LicenseChanged on the captured
 * synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using ExcelAddIn1.Properties;
using CysaFen.Licensing;

namespace ExcelAddIn1
{
    internal sealed class LicenseService : IDisposable
    {
        /// <summary>
        /// Shape of the JSON written encrypted to LicenseCacheJson. LastValidatedUtc drives the
        /// six-day tolerance, and SmartTokensPeriod holds a UTC "yyyy-MM" month.
        /// </summary>
        private sealed class LicenseCacheEntry
        {
            public string LicenseKey { get; set; }
            public DateTimeOffset LastValidatedUtc { get; set; }
            public DateTimeOffset? ExpiresAtUtc { get; set; }
            public string Status { get; set; }
            public List<string> Features { get; set; }
            public int? SmartTokensMonthly { get; set; }
            public int? SmartTokensUsed { get; set; }
            public string SmartTokensPeriod { get; set; }
            public bool ManagedEnabled { get; set; }
        }

        private sealed class ActivationInfo
        {
            public DateTimeOffset? ActivatedAtUtc { get; set; }
            public string Ip { get; set; }
        }

        /// <summary>
        /// In-memory result of one validation response. Its activation and feature keys compare
        /// ignoring case.
        /// </summary>
        private sealed class LicenseDocument
        {
            public string LicenseKey { get; set; }
            public string Status { get; set; }
            public DateTimeOffset? ExpiresAtUtc { get; set; }
            public int? MaxSeats { get; set; }
            public int? SmartTokensMonthly { get; set; }
            public int? SmartTokensUsed { get; set; }
            public string SmartTokensPeriod { get; set; }
            public bool ManagedEnabled { get; set; }
            public Dictionary<string, ActivationInfo> Activations { get; set; } = new Dictionary<string, ActivationInfo>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Features { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lets the refresh path tell a server rejection apart from a transient network or
        /// configuration failure.
        /// </summary>
        private enum LicenseValidationFailureReason
        {
            None = 0,
            NetworkOrConfig = 1,
            Invalid = 2,
            Inactive = 3,
            Expired = 4,
            SeatLimit = 5
        }

        /// <summary>
        /// Built on first access to Instance. That first access runs the constructor, which
        /// includes a blocking online validation.
        /// </summary>
        private static readonly Lazy<LicenseService> _instance = new Lazy<LicenseService>(() => new LicenseService());
        /// <summary>
        /// Offline grace period measured from the last successful validation. A key validated 5
        /// days ago still passes IsCacheValid; one validated 7 days ago does not.
        /// </summary>
        private static readonly TimeSpan CacheTolerance = TimeSpan.FromDays(6);
        /// <summary>
        /// Used as both due time and period, so the first background refresh comes 15 minutes after
        /// construction.
        /// </summary>
        private static readonly TimeSpan BackgroundRefreshInterval = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Extra entropy for both DPAPI calls. Data protected with other entropy cannot be
        /// unprotected, so UnprotectString returns null for it and the saved key and device ID are
        /// treated as absent.
        /// </summary>
        private static readonly byte[] ProtectionEntropy = Encoding.UTF8.GetBytes("CysaFen-License-v1");

        private readonly string _deviceId;
        /// <summary>
        /// Captured on the constructing thread; when null, LicenseChanged handlers run directly on
        /// whichever thread changed the state, such as the timer thread.
        /// </summary>
        private readonly SynchronizationContext _syncContext;
        private readonly System.Threading.Timer _backgroundRefreshTimer;
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly object _stateLock = new object();
        /// <summary>
        /// 0 or 1, swapped with Interlocked so that timer ticks and manual refreshes never overlap.
        /// </summary>
        private int _backgroundRefreshRunning;
        /// <summary>
        /// Replaced with a new set rather than mutated in place, both here and in SetLicenseState.
        /// </summary>
        private HashSet<string> _features = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The order matters: the device ID must exist before the saved license is validated with
        /// it, and the timer is created last, so no tick can run during initialisation.
        /// </summary>
        private LicenseService()
        {
            _syncContext = SynchronizationContext.Current;
            _deviceId = GetOrCreateInstallationId();
            InitializeFromSavedLicense();
            _backgroundRefreshTimer = new System.Threading.Timer(BackgroundRefreshTimerCallback, null, BackgroundRefreshInterval, BackgroundRefreshInterval);
        }

        public static LicenseService Instance => _instance.Value;

        public bool IsLicensed { get; private set; }

        public string CurrentLicenseKey { get; private set; }

        public bool IsManagedConfigurationEnabled { get; private set; }

        public SmartTokenUsageInfo CurrentSmartTokenUsage { get; private set; }

        public string DeviceId => _deviceId;

        public event EventHandler LicenseChanged;

        /// <summary>
        /// Only reports the current flag; it neither prompts nor validates.
        /// </summary>
        public bool RequireLicense()
        {
            return IsLicensed;
        }

        // Centralised feature gate.
        public bool HasFeature(string feature)
        {
            if (string.IsNullOrWhiteSpace(feature))
            {
                return false;
            }
            // The input is trimmed and the set ignores case, so " MCP " matches a stored "mcp".
            return _features.Contains(feature.Trim());
        }

        /// <summary>
        /// Tries the saved key silently first; if that fails, its error is shown when the form
        /// opens. The dialog then repeats until a key activates, which returns true, or the user
        /// leaves with anything other than OK, which returns false.
        /// </summary>
        public bool PromptAndActivate(Func<LicensePromptForm> formFactory = null, bool retrySavedKeyFirst = true)
        {
            string savedKey = GetSavedLicenseKey();
            string errorMessage = null;

            if (retrySavedKeyFirst && !string.IsNullOrWhiteSpace(savedKey) && TryActivateKey(savedKey, out errorMessage))
            {
                return true;
            }

            if (formFactory == null)
            {
                formFactory = () => new LicensePromptForm(savedKey);
            }

            using (var form = formFactory())
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    form.ShowError(errorMessage);
                }

                while (form.ShowDialog() == DialogResult.OK)
                {
                    string submittedKey = form.LicenseKey;
                    string activationError;
                    if (TryActivateKey(submittedKey, out activationError))
                    {
                        return true;
                    }

                    // The form stays open and shows the reason, and the loop shows the dialog
                    // again for another attempt.
                    form.ShowError(activationError ?? "License validation failed.");
                }
            }

            return false;
        }

        public bool TryActivateKey(string key, out string error)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                error = "Enter a license key.";
                return false;
            }

            string trimmedKey = key.Trim();
            // A failed activation stops here, so validation is not attempted and nothing is saved.
            if (!TryRecordActivation(trimmedKey, _deviceId, out error))
            {
                return false;
            }

            if (!TryValidateKey(trimmedKey, _deviceId, out error, out LicenseDocument license))
            {
                return false;
            }

            CurrentLicenseKey = trimmedKey;
            // The key is kept only in DPAPI-protected form; the plaintext setting is blanked in
            // the same save.
            Settings.Default.LicenseKeyProtected = ProtectString(CurrentLicenseKey);
            Settings.Default.LicenseKey = string.Empty;
            Settings.Default.Save();
            SetLicenseState(true, trimmedKey, license?.Features);
            return true;
        }

        private bool TryValidateKey(string key, string deviceId, out string error, out LicenseDocument license)
        {
            return TryValidateKey(key, deviceId, out error, out license, out _);
        }

        /// <summary>
        /// Sets failureReason to None on success. A missing project ID or a non-403 HTTP status
        /// gives NetworkOrConfig, and so does any exception, such as a connection error or
        /// malformed JSON. A 403 is split into Expired, Inactive or Invalid by its message text.
        /// </summary>
        private bool TryValidateKey(string key, string deviceId, out string error, out LicenseDocument license, out LicenseValidationFailureReason failureReason)
        {
            error = null;
            license = null;
            failureReason = LicenseValidationFailureReason.None;

            string projectId = Settings.Default.FirestoreProjectId;
            if (string.IsNullOrWhiteSpace(projectId))
            {
                error = "License validation is not configured. Provide a Firebase project ID.";
                failureReason = LicenseValidationFailureReason.NetworkOrConfig;
                return false;
            }

            try
            {
                // The region is fixed and only the project ID varies.
                string endpoint = $"https://europe-west3-{projectId}.cloudfunctions.net/validateLicense";
                string requestJson = JsonSerializer.Serialize(new
                {
                    licenseKey = key,
                    deviceId = deviceId
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint))
                {
                    request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                    // Blocks the calling thread until the response arrives, whether that is the UI
                    // thread or the timer thread.
                    using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        string payload = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        if (!response.IsSuccessStatusCode)
                        {
                            error = TryReadErrorMessage(payload) ?? "License validation failed.";
                            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                // A message containing "expired" gives Expired, then one
                                // containing "not active" gives Inactive, checked in that order
                                // and ignoring case. Any other 403 message, or the default text,
                                // gives Invalid.
                                failureReason = error.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0
                                    ? LicenseValidationFailureReason.Expired
                                    : error.IndexOf("not active", StringComparison.OrdinalIgnoreCase) >= 0
                                        ? LicenseValidationFailureReason.Inactive
                                    : LicenseValidationFailureReason.Invalid;
                                // A 403 wipes the cached license and features, so the six-day
                                // offline fallback no longer applies to this key.
                                ClearLicenseCache();
                                // Drop any cached MCP state for this key.
                                McpLicenseClient.Default.ClearForLicense(key);
                            }
                            else
                            {
                                // Statuses such as 404 or 500 leave the cache untouched, so a
                                // valid cached license survives a server outage.
                                failureReason = LicenseValidationFailureReason.NetworkOrConfig;
                            }

                            return false;
                        }

                        using (JsonDocument doc = JsonDocument.Parse(payload))
                        {
                            JsonElement root = doc.RootElement;
                            license = ParseValidatedLicenseResponse(key, deviceId, root);
                        }
                    }
                }

                // Shared state is updated here, before SetLicenseState runs, so the features,
                // managed flag and token usage reflect the server on every successful validation.
                _features = NormalizeFeatures(license.Features);
                IsManagedConfigurationEnabled = license.ManagedEnabled;
                CurrentSmartTokenUsage = BuildSmartTokenUsage(license.SmartTokensMonthly, license.SmartTokensUsed, license.SmartTokensPeriod);
                // If the server reports usage for a month other than the current UTC month, the
                // cached used count is stored as 0 under the current period, which restarts the
                // count at each month boundary.
                SaveLicenseCache(new LicenseCacheEntry
                {
                    LicenseKey = key,
                    Status = license.Status,
                    ExpiresAtUtc = license.ExpiresAtUtc,
                    LastValidatedUtc = DateTimeOffset.UtcNow,
                    Features = _features.ToList(),
                    SmartTokensMonthly = license.SmartTokensMonthly,
                    SmartTokensUsed = license.SmartTokensPeriod == GetCurrentSmartTokenPeriod() ? license.SmartTokensUsed : 0,
                    SmartTokensPeriod = GetCurrentSmartTokenPeriod(),
                    ManagedEnabled = license.ManagedEnabled
                });

                // Runs after the cache is saved; MCP failures are only logged and do not turn a
                // successful validation into a failure.
                SynchronizeMcpActivation(key, license.Features);

                return true;
            }
            catch (Exception ex)
            {
                error = $"License validation failed: {ex.Message}";
                failureReason = LicenseValidationFailureReason.NetworkOrConfig;
                return false;
            }
        }

        /// <summary>
        /// Features keep only non-blank strings, trimmed; a missing or non-array "features" node
        /// gives an empty set. The expiry is parsed with the invariant culture, and a timestamp
        /// with no offset is taken as UTC. managedEnabled is true only for a JSON true literal, so
        /// a string "true" gives false. A non-string, non-null "status" makes GetString throw,
        /// which the caller reports as NetworkOrConfig.
        /// </summary>
        private static LicenseDocument ParseValidatedLicenseResponse(string licenseKey, string deviceId, JsonElement root)
        {
            var features = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("features", out var featuresNode) && featuresNode.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in featuresNode.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                    {
                        features.Add(item.GetString().Trim());
                    }
                }
            }

            DateTimeOffset? expiresAt = null;
            if (root.TryGetProperty("expiresAt", out var expiresNode)
                && expiresNode.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(expiresNode.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsedExpiry))
            {
                expiresAt = parsedExpiry;
            }

            return new LicenseDocument
            {
                LicenseKey = licenseKey,
                Status = root.TryGetProperty("status", out var statusNode) ? statusNode.GetString() : null,
                ExpiresAtUtc = expiresAt,
                Activations = new Dictionary<string, ActivationInfo>(StringComparer.OrdinalIgnoreCase)
                {
                    [deviceId] = new ActivationInfo()
                },
                Features = features,
                SmartTokensMonthly = GetNullableInt(root, "smartTokensMonthly"),
                SmartTokensUsed = GetNullableInt(root, "smartTokensUsed"),
                SmartTokensPeriod = root.TryGetProperty("smartTokensPeriod", out var periodNode) && periodNode.ValueKind == JsonValueKind.String ? periodNode.GetString() : null,
                ManagedEnabled = root.TryGetProperty("managedEnabled", out var managedNode)
                                 && managedNode.ValueKind == JsonValueKind.True
            };
        }

        private void SynchronizeMcpActivation(string key, IEnumerable<string> features)
        {
            try
            {
                // The "mcp" feature is matched after trimming and ignoring case.
                bool mcpEnabled = NormalizeFeatures(features).Contains("mcp");
                McpLicenseClient.Default.SetActivation(Settings.Default.FirestoreProjectId, key, _deviceId, mcpEnabled);
                if (mcpEnabled)
                {
                    // The access check runs only when MCP is enabled, and the call waits for it to
                    // finish.
                    McpLicenseClient.Default.RequireAccessAsync().GetAwaiter().GetResult();
                }
            }
            catch (McpLicenseException ex)
            {
                CysaFenDebugLog.Log("License", "MCP activation: " + ex.Code);
            }
            catch
            {
                CysaFenDebugLog.Log("License", "MCP activation could not update the local session.");
            }
        }

        /// <summary>
        /// A missing property or JSON null gives null, and so does a non-number or a number that
        /// does not fit an int. For example, 12.5, "5" or 3000000000 all give null.
        /// </summary>
        private static int? GetNullableInt(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int result) ? (int?)result : null;
        }

        /// <summary>
        /// No monthly allowance means no usage info at all. Example: monthly 1000 and used 250 in
        /// the current period give remaining 750 and 75 percent. The same values from an older
        /// period give used 0 and 100 percent. Monthly 3 and used 1 give remaining 2 and round 66.7
        /// to 67. Monthly 0 gives 0 percent. Negative inputs are clamped to 0.
        /// </summary>
        private static SmartTokenUsageInfo BuildSmartTokenUsage(int? monthly, int? used, string period)
        {
            if (monthly == null)
            {
                return null;
            }

            string currentPeriod = GetCurrentSmartTokenPeriod();
            int safeMonthly = Math.Max(0, monthly.Value);
            int safeUsed = string.Equals(period, currentPeriod, StringComparison.Ordinal) ? Math.Max(0, used ?? 0) : 0;
            int remaining = Math.Max(0, safeMonthly - safeUsed);
            int percentRemaining = safeMonthly > 0 ? Math.Max(0, Math.Min(100, (int)Math.Round(remaining * 100.0 / safeMonthly))) : 0;

            return new SmartTokenUsageInfo
            {
                Period = currentPeriod,
                Monthly = safeMonthly,
                Used = safeUsed,
                Remaining = remaining,
                PercentRemaining = percentRemaining
            };
        }

        private static string GetCurrentSmartTokenPeriod()
        {
            // The month is taken in UTC, so the period rolls over at UTC midnight at the start of
            // a month, not at local midnight.
            return DateTimeOffset.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null input gives an empty set. Blank entries are dropped, the rest are trimmed, and
        /// duplicates that differ only in case collapse into one.
        /// </summary>
        private static HashSet<string> NormalizeFeatures(IEnumerable<string> features)
        {
            return features == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(features.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim()), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for an empty setting, an undecryptable value that is not plain JSON, or
        /// JSON that fails to deserialize; IsCacheValid treats null as invalid.
        /// </summary>
        private LicenseCacheEntry LoadLicenseCache()
        {
            string raw = Settings.Default.LicenseCacheJson;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            try
            {
                string unprotected = UnprotectString(raw);
                // Plain JSON here means the value pre-dates DPAPI; read it as-is.
                if (string.IsNullOrWhiteSpace(unprotected)
                    && raw.TrimStart().StartsWith("{", StringComparison.Ordinal))
                {
                    unprotected = raw;
                }
                return string.IsNullOrWhiteSpace(unprotected)
                    ? null
                    : JsonSerializer.Deserialize<LicenseCacheEntry>(unprotected);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Failures are swallowed; a cache that cannot be written only costs the offline fallback
        /// and does not affect the validation result.
        /// </summary>
        private void SaveLicenseCache(LicenseCacheEntry cache)
        {
            try
            {
                string payload = JsonSerializer.Serialize(cache);
                Settings.Default.LicenseCacheJson = ProtectString(payload);
                Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets features and the managed flag and erases the stored cache; IsLicensed and
        /// CurrentLicenseKey are changed only through SetLicenseState.
        /// </summary>
        private void ClearLicenseCache()
        {
            _features = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IsManagedConfigurationEnabled = false;
            Settings.Default.LicenseCacheJson = string.Empty;
            Settings.Default.Save();
        }

        private static bool IsCacheValid(LicenseCacheEntry cache, string key)
        {
            return HasUsableCache(cache, key) && !CacheExpired(cache);
        }

        private static bool CacheExpired(LicenseCacheEntry cache)
        {
            if (cache == null)
            {
                return true;
            }

            // The tolerance is inclusive: exactly six days after LastValidatedUtc still counts as
            // fresh.
            return cache.LastValidatedUtc + CacheTolerance < DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// The key must match exactly, with case significant, and the status must be "active" in
        /// any case. An expiry in the past rejects the entry; no expiry means no limit.
        /// </summary>
        private static bool HasUsableCache(LicenseCacheEntry cache, string key)
        {
            if (cache == null)
            {
                return false;
            }

            if (!string.Equals(cache.LicenseKey, key, StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.Equals(cache.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (cache.ExpiresAtUtc.HasValue && cache.ExpiresAtUtc.Value < DateTimeOffset.UtcNow)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Success is judged by the HTTP status alone; the body is read only to extract an error
        /// message.
        /// </summary>
        private bool TryRecordActivation(string key, string deviceId, out string error)
        {
            error = null;

            try
            {
                string projectId = Settings.Default.FirestoreProjectId;
                if (string.IsNullOrWhiteSpace(projectId))
                {
                    error = "License validation is not configured. Provide a Firebase project ID.";
                    return false;
                }

                string endpoint = $"https://europe-west3-{projectId}.cloudfunctions.net/activateLicense";
                string requestJson = JsonSerializer.Serialize(new
                {
                    licenseKey = key,
                    deviceId = deviceId
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint))
                {
                    request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                    using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return true;
                        }

                        string payload = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        error = TryReadErrorMessage(payload) ?? "License activation failed.";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                error = $"License activation failed: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// The ID is stored DPAPI-protected. If it cannot be read back, for example under another
        /// Windows user, a new one replaces it. If reading or saving throws, a fresh ID is returned
        /// without being stored.
        /// </summary>
        private static string GetOrCreateInstallationId()
        {
            try
            {
                string protectedId = Settings.Default.LicenseDeviceIdProtected;
                string existing = UnprotectString(protectedId);
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    return existing;
                }

                // The "N" format gives 32 hex digits without hyphens.
                string created = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
                Settings.Default.LicenseDeviceIdProtected = ProtectString(created);
                Settings.Default.Save();
                return created;
            }
            catch
            {
                return Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// CurrentUser scope ties the ciphertext to the Windows user account. Null or empty input
        /// becomes an empty string instead of an encrypted empty value.
        /// </summary>
        private static string ProtectString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            byte[] clear = Encoding.UTF8.GetBytes(value);
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                clear,
                ProtectionEntropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Returns null for a blank value, invalid Base64 or a failed decryption, so callers treat
        /// all of these as "nothing stored".
        /// </summary>
        private static string UnprotectString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(value);
                byte[] clear = System.Security.Cryptography.ProtectedData.Unprotect(
                    bytes,
                    ProtectionEntropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(clear);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only a top-level string "message" property is returned. Anything else gives null, so
        /// callers fall back to their default text.
        /// </summary>
        private static string TryReadErrorMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("message", out JsonElement messageNode)
                        && messageNode.ValueKind == JsonValueKind.String)
                    {
                        return messageNode.GetString();
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        public void Dispose()
        {
            try
            {
                _backgroundRefreshTimer?.Dispose();
            }
            catch
            {
            }

            _httpClient.Dispose();
        }

        /// <summary>
        /// Events are suppressed here because no handler can have subscribed before the singleton
        /// exists. A valid cache gives an immediate licensed state, and the online refresh that
        /// follows can confirm or revoke it.
        /// </summary>
        private void InitializeFromSavedLicense()
        {
            string savedKey = GetSavedLicenseKey();
            if (string.IsNullOrWhiteSpace(savedKey))
            {
                SetLicenseState(false, null, null, raiseChanged: false);
                return;
            }

            LicenseCacheEntry cached = LoadLicenseCache();
            if (IsCacheValid(cached, savedKey))
            {
                IsManagedConfigurationEnabled = cached?.ManagedEnabled ?? false;
                CurrentSmartTokenUsage = BuildSmartTokenUsage(cached?.SmartTokensMonthly, cached?.SmartTokensUsed, cached?.SmartTokensPeriod);
                SetLicenseState(true, savedKey, cached?.Features, raiseChanged: false);
            }
            else
            {
                SetLicenseState(false, null, null, raiseChanged: false);
            }

            // Called directly rather than through the guarded wrapper, which is possible because
            // the timer does not exist yet.
            TryRefreshSavedLicenseSilently();
        }

        /// <summary>
        /// A call made while another refresh is running returns at once without waiting for it.
        /// </summary>
        public void RefreshSavedLicenseSilently()
        {
            if (Interlocked.Exchange(ref _backgroundRefreshRunning, 1) != 0)
            {
                return;
            }

            try
            {
                TryRefreshSavedLicenseSilently();
            }
            finally
            {
                Interlocked.Exchange(ref _backgroundRefreshRunning, 0);
            }
        }

        /// <summary>
        /// Migrates a legacy plaintext key by encrypting it and blanking the old setting. The
        /// result may be an empty string when no key is stored.
        /// </summary>
        private string GetSavedLicenseKey()
        {
            string protectedKey = UnprotectString(Settings.Default.LicenseKeyProtected);
            if (!string.IsNullOrWhiteSpace(protectedKey))
            {
                return protectedKey.Trim();
            }

            string legacyKey = (Settings.Default.LicenseKey ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(legacyKey))
            {
                Settings.Default.LicenseKeyProtected = ProtectString(legacyKey);
                Settings.Default.LicenseKey = string.Empty;
                Settings.Default.Save();
            }

            return legacyKey;
        }

        private void BackgroundRefreshTimerCallback(object state)
        {
            RefreshSavedLicenseSilently();
        }

        /// <summary>
        /// Success licenses the key. Any rejection reason other than NetworkOrConfig unlicenses at
        /// once. A network or configuration failure leaves the current state alone while the cache
        /// is valid, and unlicenses otherwise.
        /// </summary>
        private void TryRefreshSavedLicenseSilently()
        {
            string savedKey = GetSavedLicenseKey();
            if (string.IsNullOrWhiteSpace(savedKey))
            {
                SetLicenseState(false, null, null, raiseChanged: true);
                return;
            }

            if (TryValidateKey(savedKey, _deviceId, out string error, out LicenseDocument license, out LicenseValidationFailureReason failureReason))
            {
                SetLicenseState(true, savedKey, license?.Features, raiseChanged: true);
                return;
            }

            if (failureReason == LicenseValidationFailureReason.Expired
                || failureReason == LicenseValidationFailureReason.Inactive
                || failureReason == LicenseValidationFailureReason.Invalid
                || failureReason == LicenseValidationFailureReason.SeatLimit)
            {
                SetLicenseState(false, null, null, raiseChanged: true);
                return;
            }

            // This check only ever downgrades the state; a still-valid cache keeps whatever state
            // is already set.
            if (!IsCacheValid(LoadLicenseCache(), savedKey))
            {
                SetLicenseState(false, null, null, raiseChanged: true);
            }
        }

        private void SetLicenseState(bool licensed, string licenseKey, IEnumerable<string> features, bool raiseChanged = true)
        {
            bool changed;
            lock (_stateLock)
            {
                HashSet<string> normalizedFeatures = NormalizeFeatures(features);
                // A change in the licensed flag or the key alone counts as a change; only when
                // both match are the feature sets compared, ignoring order.
                changed = IsLicensed != licensed
                    || !string.Equals(CurrentLicenseKey ?? string.Empty, licenseKey ?? string.Empty, StringComparison.Ordinal)
                    ? true
                    : !_features.SetEquals(normalizedFeatures);

                IsLicensed = licensed;
                // A licensed state with a null key stores an empty string; an unlicensed state
                // always clears the key.
                CurrentLicenseKey = licensed ? (licenseKey ?? string.Empty) : null;
                if (!licensed)
                {
                    CurrentSmartTokenUsage = null;
                    IsManagedConfigurationEnabled = false;
                }
                _features = normalizedFeatures;
            }

            if (raiseChanged && changed)
            {
                RaiseLicenseChanged();
            }
        }

        private void RaiseLicenseChanged()
        {
            // The delegate is copied first, so a handler removed on another thread cannot cause a
            // null call between the check and the invocation.
            EventHandler handler = LicenseChanged;
            if (handler == null)
            {
                return;
            }

            if (_syncContext != null)
            {
                // Post is asynchronous, so handlers run later on the captured context and this
                // method returns at once.
                _syncContext.Post(_ => handler(this, EventArgs.Empty), null);
            }
            else
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
