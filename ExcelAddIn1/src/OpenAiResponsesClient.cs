/*
 * Builds JSON requests for the OpenAI Responses API, sends them either straight to the service
 * with a bearer key or through a configured proxy URL that carries license headers, and turns each
 * reply into an envelope holding the response id, the text, any function calls and optional usage
 * figures. A conversation opens with CreateInitialResponseAsync and continues with
 * ContinueWithToolOutputsAsync, which links to the earlier turn by its response id. Both entry
 * points go through SendAsync, which checks the settings and license, posts the request, turns
 * failures into readable messages and parses the body. Usage figures found in a reply are
 * announced through a static event that every instance shares. The JSON reader helpers return a
 * fallback rather than throwing when a property is missing or has the wrong type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ExcelAddIn1
{
    internal sealed class OpenAiResponsesClient
    {
        /// <summary>
        /// One client is shared by every instance and request, and each call builds its own request
        /// message and headers.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        /// <summary>
        /// Static, so subscribers hear about usage from every instance; it is raised with a null
        /// sender.
        /// </summary>
        public static event EventHandler<SmartTokenUsageEventArgs> SmartTokenUsageUpdated;

        /// <summary>
        /// Null instructions or prompt are sent as empty strings, and "auto" lets the model choose
        /// whether to call any of the supplied tools.
        /// </summary>
        public async Task<OpenAiResponseEnvelope> CreateInitialResponseAsync(
            OpenAiAgentSettings settings,
            string instructions,
            string userPrompt,
            JsonArray tools,
            CancellationToken cancellationToken)
        {
            var payload = new JsonObject
            {
                ["model"] = settings.Model,
                ["instructions"] = instructions ?? string.Empty,
                ["input"] = userPrompt ?? string.Empty,
                ["tools"] = CloneArray(tools),
                ["tool_choice"] = "auto",
                ["reasoning"] = CreateReasoningObject(settings.ReasoningEffort)
            };

            return await SendAsync(settings, payload, cancellationToken);
        }

        /// <summary>
        /// The tool outputs become the input of a new turn that is chained to the earlier turn by
        /// previous_response_id, and the tools are sent again with it.
        /// </summary>
        public async Task<OpenAiResponseEnvelope> ContinueWithToolOutputsAsync(
            OpenAiAgentSettings settings,
            string previousResponseId,
            JsonArray toolOutputs,
            JsonArray tools,
            CancellationToken cancellationToken)
        {
            var payload = new JsonObject
            {
                ["model"] = settings.Model,
                ["previous_response_id"] = previousResponseId ?? string.Empty,
                ["input"] = CloneArray(toolOutputs),
                ["tools"] = CloneArray(tools),
                ["tool_choice"] = "auto",
                ["reasoning"] = CreateReasoningObject(settings.ReasoningEffort)
            };

            return await SendAsync(settings, payload, cancellationToken);
        }

        /// <summary>
        /// The checks run before any network work, so bad settings fail fast with a message the
        /// user can act on.
        /// </summary>
        private async Task<OpenAiResponseEnvelope> SendAsync(
            OpenAiAgentSettings settings,
            JsonObject payload,
            CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // A personal key needs the personalAI feature and a key, and must not be combined with
            // a proxy URL; once it passes, usesProxy below is false and the request goes straight
            // to the service with that key.
            if (settings.UsesPersonalAiKey)
            {
                var personalAiLicense = LicenseService.Instance;
                if (!personalAiLicense.IsLicensed || !personalAiLicense.HasFeature("personalAI"))
                {
                    throw new InvalidOperationException(
                        "Your CysaFen license does not include Personal AI.");
                }

                if (string.IsNullOrWhiteSpace(settings.ApiKey))
                {
                    throw new InvalidOperationException(
                        "Add your company's OpenAI API key in Settings before using Excel Agent.");
                }

                if (!string.IsNullOrWhiteSpace(settings.AgentProxyUrl))
                {
                    throw new InvalidOperationException(
                        "Personal AI must connect directly to OpenAI.");
                }
            }

            var usesProxy = !string.IsNullOrWhiteSpace(settings.AgentProxyUrl);
            // On the proxy route no API key is needed, because the proxy is sent license headers
            // instead of a bearer key.
            if (!usesProxy && string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                throw new InvalidOperationException("OpenAI API key is not configured.");
            }

            // This sets TLS 1.2 for the whole process, not only for this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            var targetUri = usesProxy ? settings.AgentProxyUrl : settings.ResponsesUrl;
            using (var request = new HttpRequestMessage(HttpMethod.Post, targetUri))
            {
                if (usesProxy)
                {
                    var license = LicenseService.Instance;
                    // Access is granted when the license is active and has either the "ai"
                    // feature, or the managed company AI setting together with "personalAI". For
                    // example, a license with only personalAI passes when UsesManagedCompanyAi is
                    // true and throws when it is false.
                    if (!license.IsLicensed
                        || (!license.HasFeature("ai")
                            && (!settings.UsesManagedCompanyAi || !license.HasFeature("personalAI"))))
                    {
                        throw new InvalidOperationException(
                            "Your CysaFen license does not include AI features.");
                    }

                    if (string.IsNullOrWhiteSpace(license.CurrentLicenseKey)
                        || string.IsNullOrWhiteSpace(license.DeviceId))
                    {
                        throw new InvalidOperationException(
                            "CysaFen license details are unavailable. Activate your license before using AI features.");
                    }

                    // These headers identify the license and the device to the proxy;
                    // TryAddWithoutValidation adds the values as they are, without header format
                    // checks.
                    request.Headers.TryAddWithoutValidation(
                        "X-CysaFen-License-Key",
                        license.CurrentLicenseKey);
                    request.Headers.TryAddWithoutValidation(
                        "X-CysaFen-Device-Id",
                        license.DeviceId);
                }
                else
                {
                    request.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.ApiKey);
                }

                request.Headers.Accept.Clear();
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

                using (var response = await HttpClient.SendAsync(request, cancellationToken))
                {
                    // The body is read before the status check, so error replies can supply their
                    // own message.
                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException(
                            BuildErrorMessage(body, response.ReasonPhrase, settings.Model));
                    }

                    // A body whose root is not an object, such as an array or a literal null,
                    // gives null here and the error below. Text that is not JSON at all makes
                    // Parse throw, and that exception is passed on as it is.
                    var root = JsonNode.Parse(body) as JsonObject;
                    if (root == null)
                    {
                        throw new InvalidOperationException("OpenAI returned an empty or invalid JSON response.");
                    }

                    var result = ParseEnvelope(root);
                    // The event fires only when the reply carried a usage object.
                    RaiseSmartTokenUsageUpdated(result.SmartTokenUsage);
                    return result;
                }
            }
        }

        /// <summary>
        /// Only items whose type is function_call become calls, and other output items are skipped.
        /// Missing arguments default to "{}", so a caller can always parse them as a JSON object.
        /// </summary>
        private static OpenAiResponseEnvelope ParseEnvelope(JsonObject root)
        {
            var result = new OpenAiResponseEnvelope
            {
                ResponseId = GetJsonString(root, "id"),
                OutputText = ExtractOutputText(root),
                SmartTokenUsage = ParseSmartTokenUsage(root["cysafen_usage"] as JsonObject)
            };

            var output = root["output"] as JsonArray;
            if (output == null)
            {
                return result;
            }

            foreach (var itemNode in output)
            {
                var item = itemNode as JsonObject;
                if (item == null)
                {
                    continue;
                }

                // The type match ignores case, so "Function_Call" also counts.
                if (!string.Equals(GetJsonString(item, "type"), "function_call", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                result.FunctionCalls.Add(new OpenAiFunctionCall
                {
                    CallId = GetJsonString(item, "call_id"),
                    Name = GetJsonString(item, "name"),
                    ArgumentsJson = GetJsonString(item, "arguments", "{}")
                });
            }

            return result;
        }

        /// <summary>
        /// The top-level output_text is used when it has content. Otherwise the text parts of
        /// message items are trimmed and joined with newlines, so the parts " Hi " and "there" give
        /// "Hi" and "there" on separate lines.
        /// </summary>
        private static string ExtractOutputText(JsonObject root)
        {
            var direct = GetJsonString(root, "output_text", null);
            if (!string.IsNullOrWhiteSpace(direct))
            {
                return direct;
            }

            var pieces = new List<string>();
            var output = root["output"] as JsonArray;
            if (output == null)
            {
                return string.Empty;
            }

            foreach (var itemNode in output)
            {
                var item = itemNode as JsonObject;
                if (item == null || !string.Equals(GetJsonString(item, "type"), "message", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var content = item["content"] as JsonArray;
                if (content == null)
                {
                    continue;
                }

                foreach (var contentNode in content)
                {
                    var contentObj = contentNode as JsonObject;
                    if (contentObj == null || !string.Equals(GetJsonString(contentObj, "type"), "output_text", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var text = GetJsonString(contentObj, "text");
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        pieces.Add(text.Trim());
                    }
                }
            }

            return string.Join(Environment.NewLine, pieces);
        }

        /// <summary>
        /// The error.message of a JSON error body is preferred, and the HTTP reason phrase is used
        /// when there is none or the body can't be parsed.
        /// </summary>
        private static string BuildErrorMessage(string body, string reasonPhrase, string model)
        {
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    var root = JsonNode.Parse(body) as JsonObject;
                    var message = GetNestedJsonString(root, "error", "message");
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        // A message that contains the word "model" or the configured model name is
                        // logged and replaced with a generic notice. For example, "The model 'x'
                        // does not exist" is never shown to the user.
                        if (message.IndexOf("model", StringComparison.OrdinalIgnoreCase) >= 0
                            || (!string.IsNullOrWhiteSpace(model)
                                && message.IndexOf(model, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            CysaFenDebugLog.Log("AI", "Request failed: " + message);
                            return "The AI service is currently unavailable. Please try again or contact your CysaFen administrator.";
                        }

                        return message;
                    }
                }
                catch
                {
                }
            }

            // With no reason phrase the text ends in "Unknown error".
            return "OpenAI request failed: " + (reasonPhrase ?? "Unknown error");
        }

        private static string GetJsonString(JsonObject obj, string propertyName)
        {
            return GetJsonString(obj, propertyName, string.Empty);
        }

        /// <summary>
        /// GetValue&lt;string&gt; throws for numbers, objects and arrays, and the catch turns that
        /// into the fallback, so "id": 5 returns the fallback and not "5".
        /// </summary>
        private static string GetJsonString(JsonObject obj, string propertyName, string fallback)
        {
            if (obj == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return fallback;
            }

            try
            {
                var node = obj[propertyName];
                if (node == null)
                {
                    return fallback;
                }

                return node.GetValue<string>() ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns null rather than an empty string, so a caller can tell that nothing was there.
        /// The value is null when the parent is missing or is not an object.
        /// </summary>
        private static string GetNestedJsonString(JsonObject obj, string parentPropertyName, string childPropertyName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(parentPropertyName) || string.IsNullOrWhiteSpace(childPropertyName))
            {
                return null;
            }

            try
            {
                var parent = obj[parentPropertyName] as JsonObject;
                return GetJsonString(parent, childPropertyName, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null effort is sent as "medium".
        /// </summary>
        private static JsonObject CreateReasoningObject(string effort)
        {
            return new JsonObject
            {
                ["effort"] = effort ?? "medium"
            };
        }

        /// <summary>
        /// A missing usage object yields null, which also stops the usage event from firing. Each
        /// number that is absent or can't be parsed becomes null on its own, without affecting the
        /// others.
        /// </summary>
        private static SmartTokenUsageInfo ParseSmartTokenUsage(JsonObject obj)
        {
            if (obj == null)
            {
                return null;
            }

            return new SmartTokenUsageInfo
            {
                Period = GetJsonString(obj, "period", null),
                Monthly = GetJsonInt(obj, "monthly"),
                Used = GetJsonInt(obj, "used"),
                Remaining = GetJsonInt(obj, "remaining"),
                Charged = GetJsonInt(obj, "charged"),
                PercentRemaining = GetJsonInt(obj, "percentRemaining"),
                BillingMode = GetJsonString(obj, "billingMode", null)
            };
        }

        private static int? GetJsonInt(JsonObject obj, string propertyName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                var node = obj[propertyName];
                if (node == null)
                {
                    return null;
                }

                // The raw JSON text is read with its quotes trimmed, so both 42 and "42" give 42.
                // A value that int.TryParse rejects under invariant culture gives null.
                if (int.TryParse(node.ToJsonString().Trim('"'), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
                {
                    return value;
                }
            }
            catch
            {
            }

            return null;
        }

        private static void RaiseSmartTokenUsageUpdated(SmartTokenUsageInfo usage)
        {
            if (usage == null)
            {
                return;
            }

            // The handler is copied to a local first, so a subscriber that leaves between the null
            // check and the call can't cause a null invocation.
            var handler = SmartTokenUsageUpdated;
            if (handler != null)
            {
                handler(null, new SmartTokenUsageEventArgs(usage));
            }
        }

        /// <summary>
        /// A JsonNode can have only one parent, so putting the caller's array straight into a
        /// payload would attach it there and make the next payload that reuses it throw. The string
        /// round trip gives a detached copy, and null becomes an empty array.
        /// </summary>
        private static JsonArray CloneArray(JsonArray array)
        {
            if (array == null)
            {
                return new JsonArray();
            }

            return JsonNode.Parse(array.ToJsonString()) as JsonArray ?? new JsonArray();
        }
    }

    /// <summary>
    /// FunctionCalls is created in the constructor and can't be replaced, so it is never null and
    /// is empty when the reply asked for no tools.
    /// </summary>
    internal sealed class OpenAiResponseEnvelope
    {
        public OpenAiResponseEnvelope()
        {
            FunctionCalls = new List<OpenAiFunctionCall>();
        }

        public string ResponseId { get; set; }
        public string OutputText { get; set; }
        public SmartTokenUsageInfo SmartTokenUsage { get; set; }
        public List<OpenAiFunctionCall> FunctionCalls { get; private set; }
    }

    /// <summary>
    /// Each count is null when the reply left it out or gave a value that can't be read as an int;
    /// Period and BillingMode are null when absent.
    /// </summary>
    internal sealed class SmartTokenUsageInfo
    {
        public string Period { get; set; }
        public int? Monthly { get; set; }
        public int? Used { get; set; }
        public int? Remaining { get; set; }
        public int? Charged { get; set; }
        public int? PercentRemaining { get; set; }
        public string BillingMode { get; set; }
    }

    /// <summary>
    /// Carries the usage snapshot from the reply that raised the event.
    /// </summary>
    internal sealed class SmartTokenUsageEventArgs : EventArgs
    {
        public SmartTokenUsageEventArgs(SmartTokenUsageInfo usage)
        {
            Usage = usage;
        }

        public SmartTokenUsageInfo Usage { get; private set; }
    }

    /// <summary>
    /// Values are copied as they appear in the reply, and ArgumentsJson holds the unparsed JSON
    /// text of the arguments.
    /// </summary>
    internal sealed class OpenAiFunctionCall
    {
        public string CallId { get; set; }
        public string Name { get; set; }
        public string ArgumentsJson { get; set; }
    }
}
