/*
 * Wraps an ExcelAgentToolService for one audit task, forwarding tool calls and mirroring their
 * effects into a CysaFenAgentTaskManifest. Each ExecuteToolAsync call runs the tool and logs
 * candidate-match searches as search records. It then calls SyncManifest, which rebuilds the run
 * result, serializes it into the manifest and updates per-cell dispositions from the write
 * proposals. AdvanceResearchPass treats the proposal version plus the search count as a progress
 * counter, capping passes and stopping on stalls. CreateToolService builds the service and reloads
 * any proposal JSON already in the manifest, so a session built from a saved manifest continues
 * from its earlier proposals.
 */
using CysaFen.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ExcelAddIn1
{
    /// <summary>Adapts the existing Excel tool service to a CysaFen task envelope without duplicating domain tools.</summary>
    internal sealed class CysaFenToolHostTaskSession
    {
        private readonly string _prompt;

        /// <summary>
        /// All four arguments are required and throw ArgumentNullException when null.
        /// </summary>
        public CysaFenToolHostTaskSession(AuditTask task, AuditTaskRunRequest request, ExcelAgentToolService toolService, CysaFenAgentTaskManifest manifest)
        {
            Task = task ?? throw new ArgumentNullException(nameof(task));
            Request = request ?? throw new ArgumentNullException(nameof(request));
            ToolService = toolService ?? throw new ArgumentNullException(nameof(toolService));
            Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            // Null instructions become an empty prompt, which BuildRunResult passes to the tool
            // service.
            _prompt = task.Instructions ?? string.Empty;
        }
        public string TaskId => Task.TaskId;
        public AuditTask Task { get; }
        public AuditTaskRunRequest Request { get; }
        public ExcelAgentToolService ToolService { get; }
        public CysaFenAgentTaskManifest Manifest { get; }

        public async Task<string> ExecuteToolAsync(string toolName, string argumentsJson, CancellationToken cancellationToken)
        {
            // Continues on the captured synchronization context, so the manifest updates that
            // follow run there as well.
            string result = await ToolService.ExecuteToolAsync(toolName, argumentsJson, cancellationToken).ConfigureAwait(true);
            // Only this tool name, matched case-sensitively, produces a search record; its result
            // is stored cut to 64000 characters.
            if (string.Equals(toolName, "find_candidate_matches", StringComparison.Ordinal))
            {
                // Malformed or non-object arguments give an empty object, so the worksheet and
                // cell become null instead of throwing.
                JsonObject args = ParseObject(argumentsJson);
                Manifest.SearchRecords.Add(new CysaFenAgentSearchRecord
                {
                    RecordId = Guid.NewGuid().ToString("N"),
                    WorksheetName = GetString(args, "worksheet_name"),
                    CellAddress = GetString(args, "cell_address"),
                    ArgumentsJson = argumentsJson,
                    ResultJson = Limit(result, 64000),
                    CreatedUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                });
            }
            // Runs after every tool call, not just writes, so ProposalJson and the dispositions
            // follow the service's current proposals.
            SyncManifest();
            return result;
        }

        public ExcelAgentRunResult BuildRunResult(string summary = null)
        {
            ExcelAgentRunResult result = ToolService.BuildRunResult(_prompt, summary ?? string.Empty);
            result.TaskId = Task.TaskId;
            result.TaskTypeKey = Task.TaskTypeKey;
            result.CompletedUtc = DateTime.UtcNow;
            return result;
        }

        public void SyncManifest()
        {
            // Built without a summary, so the stored ProposalJson has an empty summary and a fresh
            // CompletedUtc.
            ExcelAgentRunResult result = BuildRunResult();
            Manifest.ProposalJson = CysaFenToolHostSession.Serialize(result);
            foreach (ExcelAgentWriteProposal proposal in result.WriteProposals ?? new List<ExcelAgentWriteProposal>())
            {
                if (proposal == null) continue;
                // Dispositions are keyed by worksheet and cell, ignoring case: a proposal for
                // "sheet1"/"a1" updates an existing "Sheet1"/"A1" entry. Entries with no matching
                // proposal are left unchanged.
                var disposition = Manifest.TargetDispositions.FirstOrDefault(item =>
                    item != null &&
                    string.Equals(item.WorksheetName, proposal.WorksheetName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.CellAddress, proposal.CellAddress, StringComparison.OrdinalIgnoreCase));
                if (disposition == null)
                {
                    disposition = new CysaFenAgentTargetDisposition
                    {
                        WorksheetName = proposal.WorksheetName,
                        CellAddress = proposal.CellAddress
                    };
                    Manifest.TargetDispositions.Add(disposition);
                }
                disposition.Disposition = proposal.Disposition;
                disposition.EvidenceCoverage = proposal.EvidenceCoverage;
                disposition.PreviousValue = proposal.PreviousValue;
                disposition.NewValue = proposal.Value;
                // Falls back to Reason when the contextual explanation is blank.
                disposition.Explanation = string.IsNullOrWhiteSpace(proposal.ContextualExplanation) ? proposal.Reason : proposal.ContextualExplanation;
            }
        }

        public bool AdvanceResearchPass(int maxPasses, bool allowExtension, out string message)
        {
            // Progress grows when the proposal version rises or searches are added. For example,
            // version 3 plus 2 records gives 5, and if the last value was also 5, the pass counts
            // as a stall.
            int progress = ToolService.ProposalVersion + Manifest.SearchRecords.Count;
            if (progress <= Manifest.LastProgressVersion) Manifest.NoProgressPasses++;
            else Manifest.NoProgressPasses = 0;
            Manifest.LastProgressVersion = progress;
            // The stall check comes before the pass limit, and LastProgressVersion is already
            // updated even when this stops the run.
            if (Manifest.NoProgressPasses >= 2)
            {
                message = "Stopped after two consecutive research passes produced no new evidence or support.";
                return false;
            }
            // For example, maxPasses 0 is raised to 1, and an extension makes it 2. With PassCount
            // already 2, the next call returns false.
            int allowed = Math.Max(1, maxPasses) + (allowExtension ? 1 : 0);
            if (Manifest.PassCount >= allowed)
            {
                message = allowExtension ? "The explicitly extended research-pass limit has been reached." : "The default research-pass limit has been reached; explicitly request an extension to continue.";
                return false;
            }
            // A pass is counted only when the method returns true.
            Manifest.PassCount++;
            message = "Research pass " + Manifest.PassCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " started.";
            return true;
        }

        public static ExcelAgentToolService CreateToolService(ImageViewerControl viewer, AuditTask task, AuditTaskRunRequest request, IEnumerable<DocumentEntry> documents, CysaFenAgentTaskManifest persisted)
        {
            // Whether Excel writes and row outcomes are allowed comes from the task type.
            var service = new ExcelAgentToolService(viewer, documents, request.CapturedRange, task.TaskType.AllowExcelWrites, task.TaskType.CaptureRowOutcomes);
            ExcelAgentRunResult before = CysaFenToolHostSession.Deserialize<ExcelAgentRunResult>(persisted?.ProposalJson);
            // When nothing deserializes, the service starts with no prior proposals.
            if (before != null) service.LoadRunResult(before);
            return service;
        }

        private static JsonObject ParseObject(string json)
        {
            try { return JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JsonObject ?? new JsonObject(); }
            catch { return new JsonObject(); }
        }
        private static string GetString(JsonObject obj, string key)
        {
            // A missing key or a JSON null gives null.
            if (obj == null || !obj.ContainsKey(key) || obj[key] == null) return null;
            // Non-string values fall back to their JSON text, so the number 5 becomes "5".
            try { return obj[key].GetValue<string>(); } catch { return obj[key].ToString(); }
        }
        private static string Limit(string value, int maxChars)
        {
            // Null and empty values are returned unchanged, and the length limit counts UTF-16
            // characters.
            if (string.IsNullOrEmpty(value) || value.Length <= maxChars) return value;
            return value.Substring(0, maxChars);
        }
    }
}
