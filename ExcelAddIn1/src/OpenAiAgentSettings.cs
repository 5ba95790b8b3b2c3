/*
 * Builds the endpoint, key and model settings for the agent from one of three sources: the managed
 * enterprise configuration, the user's protected personal key, or environment variables and app
 * settings. Both Load and LoadPersonalAi try LoadManagedAi first and return its result when
 * managed mode is on. That path can throw InvalidOperationException with a user-facing message
 * instead of falling back. IsConfigured accepts either a proxy URL or an API key.
 */
using System;
using System.Configuration;
using System.Text.Json.Serialization;

namespace ExcelAddIn1
{
    public sealed class OpenAiAgentSettings
    {
        public string ApiKey { get; set; }
        public string ResponsesUrl { get; set; }
        public string AgentProxyUrl { get; set; }
        public string AgentProxyAuthToken { get; set; }
        public string Model { get; set; }
        public string ReasoningEffort { get; set; }
        public bool UsesPersonalAiKey { get; set; }
        public bool UsesManagedCompanyAi { get; set; }

        /// <summary>
        /// Derived, so it is kept out of JSON; either a proxy URL or an API key is enough.
        /// </summary>
        [JsonIgnore]
        public bool IsConfigured => !string.IsNullOrWhiteSpace(AgentProxyUrl) || !string.IsNullOrWhiteSpace(ApiKey);

        /// <summary>
        /// Each value goes through ReadSetting, so an environment variable overrides the app
        /// setting, which overrides the built-in default.
        /// </summary>
        public static OpenAiAgentSettings Load()
        {
            OpenAiAgentSettings managed = LoadManagedAi();
            if (managed != null)
            {
                return managed;
            }

            return new OpenAiAgentSettings
            {
                ApiKey = ReadSetting("OPENAI_API_KEY", "OpenAI.ApiKey", string.Empty),
                ResponsesUrl = ReadSetting("OPENAI_RESPONSES_URL", "OpenAI.ResponsesUrl", "https://api.openai.com/v1/responses"),
                AgentProxyUrl = ReadSetting("CYSAFEN_AGENT_PROXY_URL", "CysaFen.AgentProxyUrl", string.Empty),
                AgentProxyAuthToken = ReadSetting("CYSAFEN_AGENT_PROXY_AUTH_TOKEN", "CysaFen.AgentProxyAuthToken", string.Empty),
                Model = ReadSetting("OPENAI_MODEL", "OpenAI.Model", "gpt-6.1-sol"),
                ReasoningEffort = ReadSetting("OPENAI_REASONING_EFFORT", "OpenAI.ReasoningEffort", "medium")
            };
        }

        /// <summary>Uses managed AI when enabled; otherwise the user's local key and direct OpenAI endpoint.</summary>
        public static OpenAiAgentSettings LoadPersonalAi()
        {
            OpenAiAgentSettings managed = LoadManagedAi();
            if (managed != null)
            {
                return managed;
            }

            // The proxy fields are blanked, so requests go to the direct endpoint with the stored
            // key; if no key is stored, ApiKey is empty and IsConfigured is false.
            return new OpenAiAgentSettings
            {
                ApiKey = PersonalAiKeyStore.GetApiKey(),
                ResponsesUrl = "https://api.openai.com/v1/responses",
                AgentProxyUrl = string.Empty,
                AgentProxyAuthToken = string.Empty,
                Model = ReadSetting("OPENAI_MODEL", "OpenAI.Model", "gpt-6.1-sol"),
                ReasoningEffort = ReadSetting("OPENAI_REASONING_EFFORT", "OpenAI.ReasoningEffort", "medium"),
                UsesPersonalAiKey = true
            };
        }

        /// <summary>
        /// Returns null only when managed mode is off; otherwise it returns proxy-based settings or
        /// throws. The checks run in order: AI mode unavailable, company mode without a company
        /// key, non-company mode without the "ai" license feature, then an empty proxy URL. Company
        /// mode skips the license check. In non-company mode the error text depends on whether the
        /// "personalAI" feature is present.
        /// </summary>
        private static OpenAiAgentSettings LoadManagedAi()
        {
            EnterpriseConfiguration managed = EnterpriseConfigService.GetCurrent(false);
            if (!managed.ManagedEnabled)
            {
                return null;
            }

            if (string.Equals(managed.AiMode, "unavailable", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Company AI settings are unavailable. Check your connection and try again.");
            }

            bool companyMode = string.Equals(managed.AiMode, "company", StringComparison.OrdinalIgnoreCase);
            if (companyMode && !managed.HasCompanyKey)
            {
                throw new InvalidOperationException("Your company has not configured its OpenAI API key in the CysaFen portal.");
            }

            if (!companyMode && !LicenseService.Instance.HasFeature("ai"))
            {
                throw new InvalidOperationException(LicenseService.Instance.HasFeature("personalAI")
                    ? "Your company has not configured its OpenAI API key in the CysaFen portal."
                    : "This license does not include CysaFen hosted AI.");
            }

            string proxyUrl = EnterpriseConfigService.GetProxyUrl();
            if (string.IsNullOrWhiteSpace(proxyUrl))
            {
                throw new InvalidOperationException("CysaFen company AI is not configured.");
            }

            // The API key is left empty because requests go through the proxy URL;
            // UsesManagedCompanyAi is true only in company mode.
            return new OpenAiAgentSettings
            {
                AgentProxyUrl = proxyUrl,
                AgentProxyAuthToken = string.Empty,
                ApiKey = string.Empty,
                ResponsesUrl = "https://api.openai.com/v1/responses",
                Model = ReadSetting("OPENAI_MODEL", "OpenAI.Model", "gpt-6.1-sol"),
                ReasoningEffort = ReadSetting("OPENAI_REASONING_EFFORT", "OpenAI.ReasoningEffort", "medium"),
                UsesManagedCompanyAi = companyMode
            };
        }

        /// <summary>
        /// Values are trimmed and whitespace-only counts as unset, so an environment value of "
        /// high " gives "high". A failed read of either source falls through to the next.
        /// </summary>
        private static string ReadSetting(string environmentVariableName, string appSettingName, string defaultValue)
        {
            try
            {
                string environmentValue = (Environment.GetEnvironmentVariable(environmentVariableName) ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(environmentValue))
                {
                    return environmentValue;
                }
            }
            catch
            {
            }

            try
            {
                string appSettingValue = (ConfigurationManager.AppSettings[appSettingName] ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(appSettingValue))
                {
                    return appSettingValue;
                }
            }
            catch
            {
            }

            return defaultValue;
        }
    }
}
