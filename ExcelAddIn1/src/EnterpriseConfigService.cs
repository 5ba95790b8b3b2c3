/*
 * Fetches the managed configuration for the current license from a remote cloud function and
 * caches it in memory for five minutes per license key. GetCurrent returns an empty configuration
 * when the license is missing or managed configuration is off. Otherwise it checks the cache under
 * Sync, posts the license key and device ID, then stores the result. On any failure it falls back
 * to the last cached configuration for the same key, or to one marked managed with AI unavailable.
 * GetProxyUrl builds a sibling endpoint from the same project setting.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ExcelAddIn1
{
    internal static class EnterpriseConfigService
    {
        /// <summary>
        /// Shared for the process; the 10-second timeout bounds each blocking fetch in GetCurrent.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Guards the three cache fields below, which are always read and written together.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        private static EnterpriseConfiguration _cached;
        private static string _cachedLicenseKey;
        /// <summary>
        /// Fetch time in UTC, compared against the five-minute freshness window.
        /// </summary>
        private static DateTime _fetchedUtc;

        public static EnterpriseConfiguration GetCurrent(bool forceRefresh = false)
        {
            var license = LicenseService.Instance;
            // Unlicensed or unmanaged callers get a fresh default object and never touch the cache
            // or the network.
            if (!license.IsLicensed || !license.IsManagedConfigurationEnabled || string.IsNullOrWhiteSpace(license.CurrentLicenseKey))
                return new EnterpriseConfiguration();

            var key = license.CurrentLicenseKey;
            lock (Sync)
            {
                // Cache hit example: a fetch at 10:00 is reused by a call at 10:04, but a call at
                // 10:05 or any forceRefresh call fetches again; a different license key always
                // misses.
                if (!forceRefresh &&
                    string.Equals(_cachedLicenseKey, key, StringComparison.Ordinal) &&
                    _cached != null &&
                    DateTime.UtcNow - _fetchedUtc < TimeSpan.FromMinutes(5))
                {
                    return _cached;
                }
            }

            // The request runs outside the lock, so concurrent callers may each fetch, and the
            // last one to finish overwrites the cache.
            try
            {
                var projectId = Properties.Settings.Default.FirestoreProjectId;
                if (string.IsNullOrWhiteSpace(projectId))
                    throw new InvalidOperationException("CysaFen is missing its Firebase project ID.");

                var url = $"https://europe-west3-{projectId}.cloudfunctions.net/getManagedConfig";
                var payload = JsonSerializer.Serialize(new
                {
                    licenseKey = key,
                    deviceId = license.DeviceId
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                    using (var response = Client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        // A non-success status throws here and lands in the catch fallback.
                        response.EnsureSuccessStatusCode();
                        var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // A JSON body of null yields a default object, and a missing Procedures
                        // list is replaced with an empty one so callers can enumerate it without
                        // null checks.
                        var config = JsonSerializer.Deserialize<EnterpriseConfiguration>(json, JsonOptions) ?? new EnterpriseConfiguration();
                        if (config.Procedures == null)
                            config.Procedures = new List<EnterpriseProcedure>();

                        lock (Sync)
                        {
                            _cachedLicenseKey = key;
                            _cached = config;
                            _fetchedUtc = DateTime.UtcNow;
                        }

                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("Enterprise", "Managed configuration unavailable: " + ex.Message);
                lock (Sync)
                {
                    // A stale cache entry for the same key is returned regardless of its age, so
                    // one outage does not drop a configuration that was already loaded.
                    if (string.Equals(_cachedLicenseKey, key, StringComparison.Ordinal) && _cached != null)
                        return _cached;
                }

                return new EnterpriseConfiguration { ManagedEnabled = true, AiMode = "unavailable" };
            }
        }

        /// <summary>
        /// Returns an empty string when no project ID is configured, rather than throwing as
        /// GetCurrent does.
        /// </summary>
        public static string GetProxyUrl()
        {
            var projectId = Properties.Settings.Default.FirestoreProjectId;
            if (!string.IsNullOrWhiteSpace(projectId))
                return $"https://europe-west3-{projectId}.cloudfunctions.net/openAiResponses";
            return string.Empty;
        }
    }
}
