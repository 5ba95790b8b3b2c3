/*
 * Runs an Excel audit task as a tool-calling loop with a language-model responses client. It
 * checks input and license, loads settings, sends the prompt with tool definitions, then runs
 * every returned function call and sends the outputs back until a response asks for no more calls.
 * Both public entry points feed one private core: one uses the "general" task type with a raw
 * prompt, the other builds prompt and instructions from a typed request. A single
 * ExcelAgentToolService holds state across all rounds and builds the final result. Three guards
 * stop runaway loops, and the static helpers turn responses and tool traffic into compact one-line
 * debug log entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ExcelAddIn1
{
    internal sealed class ExcelAgentService
    {
        /// <summary>
        /// The round counter is checked with a post-increment against this value, so at most 100
        /// tool rounds run; a 101st batch of calls throws instead of executing.
        /// </summary>
        private const int MaxToolRounds = 100;
        /// <summary>
        /// Counts how often each identical batch of calls has appeared during the run, not only in
        /// a row. The fourth occurrence of the same batch throws.
        /// </summary>
        private const int MaxRepeatedToolBatch = 3;
        /// <summary>
        /// Consecutive proposal-only rounds that leave ProposalVersion unchanged are tolerated
        /// twice; the third such round in a row throws.
        /// </summary>
        private const int MaxNoProgressProposalRounds = 2;
        /// <summary>
        /// One client instance is shared by every run made through this service.
        /// </summary>
        private readonly OpenAiResponsesClient _client = new OpenAiResponsesClient();

        public Task<ExcelAgentRunResult> RunAsync(
            ImageViewerControl viewer,
            IReadOnlyList<DocumentEntry> selectedDocuments,
            string prompt,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            // Backward-compat (general audit, document-level)
            AuditTaskTypeDefinition taskType = AuditTaskTypeRegistry.Resolve("general");
            // This path passes no captured range and no task id, no extra instructions, and false
            // for the procedure-prompt flag.
            return RunCoreAsync(
                viewer,
                selectedDocuments,
                prompt,
                taskType.BuildSystemInstructions(UiLocalization.GetLanguageCode(), null, false),
                null,
                taskType,
                null,
                progress,
                cancellationToken);
        }

        // New parallel entry point: takes a typed request so the runner can set task type + frozen range.
        public Task<ExcelAgentRunResult> RunTaskAsync(
            ImageViewerControl viewer,
            IReadOnlyList<DocumentEntry> selectedDocuments,
            AuditTaskRunRequest request,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            // The null check has to come first because the next lines read TaskType and
            // CapturedRange from the request.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            AuditTaskTypeDefinition taskType = request.TaskType;
            // Task types that need a worksheet range are rejected here, before any license or
            // network work starts.
            if (taskType.RequiresFrozenRange && request.CapturedRange == null)
            {
                throw new InvalidOperationException(
                    taskType.DisplayName + " requires a target worksheet range.");
            }

            // A blank request language falls back to the current UI language, so instructions are
            // never built with an empty language code.
            string language = string.IsNullOrWhiteSpace(request.UiLanguage)
                ? UiLocalization.GetLanguageCode()
                : request.UiLanguage;

            // The task type builds the user prompt from the request itself, so RunCoreAsync only
            // sees finished strings.
            return RunCoreAsync(
                viewer,
                selectedDocuments,
                taskType.BuildUserPrompt(request),
                taskType.BuildSystemInstructions(language, request.ExtraInstructions, request.InstructionsAreProcedurePrompt),
                request.CapturedRange,
                taskType,
                request.TaskId,
                progress,
                cancellationToken);
        }

        private async Task<ExcelAgentRunResult> RunCoreAsync(
            ImageViewerControl viewer,
            IReadOnlyList<DocumentEntry> selectedDocuments,
            string prompt,
            string systemInstructions,
            ExcelAgentSelectedRangeSnapshot frozenSelectedRange,
            AuditTaskTypeDefinition taskType,
            string taskId,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            // Both flags come from the task type and shape the tool service and the tool list
            // alike, so the model only gets tools that match what the service will allow.
            bool allowExcelWrites = taskType.AllowExcelWrites;
            bool captureRowOutcomes = taskType.CaptureRowOutcomes;
            if (viewer == null)
            {
                throw new ArgumentNullException(nameof(viewer));
            }

            if (viewer.DocumentManager == null || viewer.DocumentManager.Count == 0)
            {
                throw new InvalidOperationException("Load documents into CysaFen before running Excel Agent.");
            }

            if (selectedDocuments == null || selectedDocuments.Count == 0)
            {
                throw new InvalidOperationException("Select one or more CysaFen documents for this Excel Agent run.");
            }

            if (string.IsNullOrWhiteSpace(prompt))
            {
                throw new InvalidOperationException("Enter a prompt before running Excel Agent.");
            }

            // Check for personalAI first (personal users), then AI (enterprise users)
            var license = LicenseService.Instance;
            // When a license has both features, the personal path wins and the personal settings
            // are loaded below.
            bool isPersonalAi = license.IsLicensed && license.HasFeature("personalAI");
            bool isCompanyAi = license.IsLicensed && license.HasFeature("ai");

            if (!isPersonalAi && !isCompanyAi)
            {
                throw new InvalidOperationException(
                    "Your CysaFen license does not include AI or Personal AI.");
            }

            OpenAiAgentSettings settings = isPersonalAi
                ? OpenAiAgentSettings.LoadPersonalAi()
                : OpenAiAgentSettings.Load();

            // If AI is not configured, return a clear error — no fallback.
            if (!settings.IsConfigured)
            {
                // The message depends on the license path: personal users supply their own key,
                // while company users rely on central configuration.
                throw new InvalidOperationException(
                    isPersonalAi
                        ? "Add your company's OpenAI API key in Settings before using Excel Agent."
                        : "Excel Agent is not configured. Contact your CysaFen administrator.");
            }

            CysaFenDebugLog.Log("Autopilot", "Agent LLM model=" + (settings.Model ?? "unknown"));

            // The start time is taken after validation and settings loading, so the elapsed time
            // in the final log covers only the network and tool work.
            DateTime startedUtc = DateTime.UtcNow;
            // The generated-table flag is true only when a range exists and its OutputMode matches
            // "generated_document_table" exactly; the invoice flag matches the task key ignoring
            // case.
            var toolService = new ExcelAgentToolService(viewer, selectedDocuments, frozenSelectedRange, allowExcelWrites, captureRowOutcomes,
                frozenSelectedRange != null && string.Equals(frozenSelectedRange.OutputMode, "generated_document_table", StringComparison.Ordinal),
                string.Equals(taskType.Key, "invoice_extraction", StringComparison.OrdinalIgnoreCase));
            bool hasFrozenRange = frozenSelectedRange != null;
            // The tool list is built once and resent unchanged with every continuation request.
            JsonArray tools = ExcelAgentToolService.BuildToolDefinitions(allowExcelWrites, captureRowOutcomes, hasFrozenRange, false);

            ReportProgress(progress, "Connecting...");

            // ConfigureAwait(true) resumes on the captured context, so progress reports and tool
            // calls after each await run where the run was started.
            OpenAiResponseEnvelope response = await _client.CreateInitialResponseAsync(
                settings,
                systemInstructions,
                prompt,
                tools,
                cancellationToken).ConfigureAwait(true);

            // The phase label "initial" sets this log line apart from the per-round
            // "after_tools_rN" entries written below.
            LogAgentResponse("initial", response, selectedDocuments.Count, taskType.Key);

            int round = 0;
            var toolBatchCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            int noProgressProposalRounds = 0;
            // The loop ends at the first response with no function calls; that response's
            // OutputText feeds the run result.
            while (response.FunctionCalls.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Trace: round starts at 0, so the first check compares 0 and leaves round at 1;
                // when round reaches 100 the check fails and throws.
                if (round++ >= MaxToolRounds)
                {
                    throw new InvalidOperationException(
                        "The agent stopped because it exceeded the safe tool-round limit. Refine the prompt and try again.");
                }

                // The key is insensitive to call order, so the same calls returned in a different
                // order count as a repeat.
                string batchKey = BuildToolBatchKey(response.FunctionCalls);
                // A batch not seen before gives a count of 0, which becomes 1 below.
                toolBatchCounts.TryGetValue(batchKey, out int batchRepeatCount);
                batchRepeatCount += 1;
                toolBatchCounts[batchKey] = batchRepeatCount;
                if (batchRepeatCount > MaxRepeatedToolBatch)
                {
                    throw new InvalidOperationException(
                        "The agent stopped because it repeated the same actions without making progress. Refine the prompt and try again.");
                }

                CysaFenDebugLog.Log(
                    "Autopilot",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Tool round {0} calls={1} repeat={2} proposalsBefore={3} | {4}",
                        round,
                        response.FunctionCalls.Count,
                        batchRepeatCount,
                        toolService.ProposalVersion,
                        SummarizeToolCalls(response.FunctionCalls)));

                // Taken before any call runs, so the comparison after the loop shows whether this
                // round added proposals.
                int proposalVersionBeforeRound = toolService.ProposalVersion;
                JsonArray toolOutputs = new JsonArray();
                // Calls run one after another in the order the model returned them; cancellation
                // is checked before each call.
                foreach (OpenAiFunctionCall call in response.FunctionCalls)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    ReportProgress(progress, "Running " + call.Name + "...");
                    // Each tool call goes through ExcelAgentUiBridge.InvokeOnUiAsync rather than
                    // being awaited directly.
                    string toolOutput = await ExcelAgentUiBridge.InvokeOnUiAsync(
                        () => toolService.ExecuteToolAsync(call.Name, call.ArgumentsJson, cancellationToken),
                        cancellationToken).ConfigureAwait(true);
                    CysaFenDebugLog.Log(
                        "Autopilot",
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Tool {0} round={1} args={2} out={3} | {4}",
                            call.Name ?? string.Empty,
                            round,
                            SummarizeJsonBlob(call.ArgumentsJson, LogMaxArgsChars),
                            toolOutput == null ? 0 : toolOutput.Length,
                            SummarizeToolOutput(toolOutput)));

                    // Each output is tied to its request by call_id, which is how the continuation
                    // matches outputs to the pending calls.
                    var outputItem = new JsonObject
                    {
                        ["type"] = "function_call_output",
                        ["call_id"] = call.CallId,
                        ["output"] = toolOutput
                    };

                    toolOutputs.Add(outputItem);
                }

                // A batch counts as no progress only when every call is propose_excel_write or
                // propose_snip and ProposalVersion did not move. Example: two such rounds make the
                // counter 2 and the loop goes on; a third makes it 3 and throws.
                bool proposalOnlyBatch = IsProposalOnlyBatch(response.FunctionCalls);
                if (proposalOnlyBatch && toolService.ProposalVersion == proposalVersionBeforeRound)
                {
                    noProgressProposalRounds++;
                    CysaFenDebugLog.Log(
                        "Autopilot",
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Tool round {0} no proposal progress ({1}/{2})",
                            round,
                            noProgressProposalRounds,
                            MaxNoProgressProposalRounds));

                    if (noProgressProposalRounds > MaxNoProgressProposalRounds)
                    {
                        throw new InvalidOperationException(
                            "The agent stopped because proposal actions repeated without adding any new changes. Refine the prompt and try again.");
                    }
                }
                else
                {
                    // Any mixed batch, or a proposal batch that changed ProposalVersion, resets
                    // the streak, so only consecutive stalls count.
                    noProgressProposalRounds = 0;
                }

                CysaFenDebugLog.Log(
                    "Autopilot",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Tool round {0} proposalsAfter={1}",
                        round,
                        toolService.ProposalVersion));

                // All outputs of the round are sent together, tied to the previous response id so
                // the service continues the same conversation.
                response = await _client.ContinueWithToolOutputsAsync(
                    settings,
                    response.ResponseId,
                    toolOutputs,
                    tools,
                    cancellationToken).ConfigureAwait(true);

                LogAgentResponse(
                    "after_tools_r" + round.ToString(CultureInfo.InvariantCulture),
                    response,
                    selectedDocuments.Count,
                    taskType.Key);
            }

            // The result is built from the tool service's state and the final response text; task
            // metadata and timestamps are filled in afterwards.
            var result = toolService.BuildRunResult(prompt, response.OutputText);
            result.TaskTypeKey = taskType.Key;
            result.TaskId = taskId;
            result.StartedUtc = startedUtc;
            result.CompletedUtc = DateTime.UtcNow;
            // Null proposal or outcome lists are logged as 0, and the summary is cut to
            // LogMaxSummaryChars.
            CysaFenDebugLog.Log(
                "Autopilot",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Agent done taskType={0} rounds={1} writes={2} snips={3} rowOutcomes={4} elapsedMs={5} | summary={6}",
                    taskType.Key ?? string.Empty,
                    round,
                    result.WriteProposals != null ? result.WriteProposals.Count : 0,
                    result.SnipProposals != null ? result.SnipProposals.Count : 0,
                    result.RowOutcomes != null ? result.RowOutcomes.Count : 0,
                    (long)(result.CompletedUtc - result.StartedUtc).TotalMilliseconds,
                    SummarizeText(result.Summary, LogMaxSummaryChars)));
            return result;
        }

        private const int LogMaxArgsChars = 160;
        private const int LogMaxOutputChars = 200;
        private const int LogMaxInputChars = 240;
        private const int LogMaxSummaryChars = 240;

        /// <summary>
        /// A null response still gets a log line, so gaps in the round sequence stay visible.
        /// </summary>
        private static void LogAgentResponse(string phase, OpenAiResponseEnvelope response, int docs, string taskType)
        {
            if (response == null)
            {
                CysaFenDebugLog.Log("Autopilot", "Agent response " + phase + " | (null)");
                return;
            }

            int callCount = response.FunctionCalls != null ? response.FunctionCalls.Count : 0;
            CysaFenDebugLog.Log(
                "Autopilot",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Agent response {0} taskType={1} docs={2} id={3} toolCalls={4} | tools={5} | text={6}",
                    phase,
                    taskType ?? string.Empty,
                    docs,
                    TruncateId(response.ResponseId),
                    callCount,
                    SummarizeToolCalls(response.FunctionCalls),
                    SummarizeText(response.OutputText, LogMaxInputChars)));
        }

        /// <summary>
        /// A null sequence is treated as empty and yields "(none)"; unnamed calls show as
        /// "(unnamed)".
        /// </summary>
        private static string SummarizeToolCalls(IEnumerable<OpenAiFunctionCall> calls)
        {
            List<OpenAiFunctionCall> all = (calls ?? Enumerable.Empty<OpenAiFunctionCall>()).ToList();
            if (all.Count == 0) return "(none)";
            return string.Join(", ", all.Select(call => call.Name ?? "(unnamed)"));
        }

        /// <summary>
        /// An object with "ok" false is summarized by its "error" text, or by the whole output when
        /// there is none. Otherwise a string "error" is used. Anything else, including text that is
        /// not JSON, is simply shortened.
        /// </summary>
        private static string SummarizeToolOutput(string toolOutput)
        {
            if (string.IsNullOrWhiteSpace(toolOutput)) return "(empty)";
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(toolOutput))
                {
                    JsonElement root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        // If "error" holds a non-string value, GetString throws; the catch below
                        // then falls back to the plain shortened output.
                        if (root.TryGetProperty("ok", out JsonElement okEl)
                            && okEl.ValueKind == JsonValueKind.False)
                        {
                            string error = null;
                            if (root.TryGetProperty("error", out JsonElement errEl))
                            {
                                error = errEl.GetString();
                            }
                            return "error: " + SummarizeText(error ?? toolOutput, LogMaxOutputChars);
                        }

                        if (root.TryGetProperty("error", out JsonElement fallbackErr)
                            && fallbackErr.ValueKind == JsonValueKind.String)
                        {
                            return "error: " + SummarizeText(fallbackErr.GetString(), LogMaxOutputChars);
                        }
                    }
                }
            }
            catch
            {
                // Not JSON; fall through to summarised text.
            }

            return SummarizeText(toolOutput, LogMaxOutputChars);
        }

        private static string SummarizeJsonBlob(string json, int maxChars)
        {
            return SummarizeText(json, maxChars);
        }

        /// <summary>
        /// Line breaks become spaces and runs of spaces collapse to one. Example: "a\r\nb" becomes
        /// "a  b", then "a b". Tabs are left as they are.
        /// </summary>
        private static string SummarizeText(string text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text)) return "(empty)";
            string normalized = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // One Replace pass only halves a run: four spaces become two, so the loop repeats
            // until none are left.
            while (normalized.IndexOf("  ", StringComparison.Ordinal) >= 0)
            {
                normalized = normalized.Replace("  ", " ");
            }
            if (normalized.Length <= maxChars) return normalized;
            // Example: a 12-char string with maxChars 10 keeps 7 chars plus "...", giving exactly
            // 10. Math.Max stops a negative length when maxChars is below 3.
            return normalized.Substring(0, Math.Max(0, maxChars - 3)) + "...";
        }

        private static string TruncateId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "(none)";
            id = id.Trim();
            // Response ids longer than 16 characters are cut to their first 16 to keep log lines
            // short.
            return id.Length > 16 ? id.Substring(0, 16) : id;
        }

        /// <summary>
        /// An empty batch returns false, so a response with no calls never counts as a stalled
        /// proposal round.
        /// </summary>
        private static bool IsProposalOnlyBatch(IEnumerable<OpenAiFunctionCall> calls)
        {
            var batch = (calls ?? Enumerable.Empty<OpenAiFunctionCall>()).ToList();
            return batch.Count > 0 && batch.All(call =>
                string.Equals(call.Name, "propose_excel_write", StringComparison.Ordinal)
                || string.Equals(call.Name, "propose_snip", StringComparison.Ordinal));
        }

        /// <summary>
        /// Each call becomes name plus raw argument JSON, and the entries are sorted ordinally
        /// before joining. Argument text is compared exactly, so a change in whitespace alone makes
        /// a different key.
        /// </summary>
        private static string BuildToolBatchKey(IEnumerable<OpenAiFunctionCall> calls)
        {
            return string.Join("\n", (calls ?? Enumerable.Empty<OpenAiFunctionCall>())
                .Select(call => (call.Name ?? string.Empty) + "\n" + (call.ArgumentsJson ?? string.Empty))
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray());
        }

        /// <summary>
        /// A null progress sink is allowed; messages are then dropped.
        /// </summary>
        private static void ReportProgress(IProgress<string> progress, string message)
        {
            if (progress != null)
            {
                progress.Report(message);
            }
        }
    }
}
