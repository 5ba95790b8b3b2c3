/*
 * Reads and edits a workbook's CysaFen state, an XML document whose elements all live in one
 * namespace, holding work-program tasks, registered documents and agent runs. Each public method
 * takes the state, finds or creates its container element under the root, changes attributes in
 * place and returns a record rebuilt from the XML through the record types' FromXml. Tasks are
 * defined with UpsertTask, then PrepareAgentRun copies chosen tasks into a run, and later calls
 * address that run by runId. Nothing here saves the document; the changes stay in state.Document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CysaFen.Core;

public static class CysaFenStateOperations
{
    /// <summary>
    /// Elements are looked up by name in this namespace, while attributes stay unqualified, so a
    /// plain name such as "taskId" is enough for them.
    /// </summary>
    private static XNamespace Ns => "urn:cysafen:workbook-state:v2";

    /// <summary>
    /// Yields an empty array when the root or the workProgram element is missing, and a fresh array
    /// on each call.
    /// </summary>
    public static IReadOnlyList<CysaFenTaskRecord> ListTasks(CysaFenWorkbookState state)
    {
        return (state.Document.Root?.Element(Ns + "workProgram")?.Elements(Ns + "task") ?? Enumerable.Empty<XElement>())
            .Select(CysaFenTaskRecord.FromXml)
            .ToArray();
    }

    public static IReadOnlyList<CysaFenDocumentRecord> ListDocuments(CysaFenWorkbookState state)
    {
        return (state.Document.Root?.Element(Ns + "documents")?.Elements(Ns + "document") ?? Enumerable.Empty<XElement>())
            .Select(CysaFenDocumentRecord.FromXml)
            .ToArray();
    }

    /// <summary>
    /// An absent attribute counts as false; "TRUE" and "True" count as true.
    /// </summary>
    public static bool IsDocumentPackMode(CysaFenWorkbookState state)
    {
        return string.Equals((string?)state.Document.Root?.Attribute("documentPackMode"), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null attribute value removes the attribute, so disabling drops documentPackMode and a
    /// blank folder drops documentPackFolder. The two attributes are set separately, so disabling
    /// with a non-blank folder still stores that folder.
    /// </summary>
    public static void SetDocumentPack(CysaFenWorkbookState state, bool enabled, string? folder)
    {
        var root = state.Document.Root ?? throw new FormatException("CysaFen state has no root element.");
        root.SetAttributeValue("documentPackMode", enabled ? "true" : null);
        root.SetAttributeValue("documentPackFolder", string.IsNullOrWhiteSpace(folder) ? null : folder);
    }

    public static string? ResolvePackPath(string workbookPath)
    {
        // For "C:\\data\\book.xlsx" this looks for "C:\\data\\book.cysafen-pack"; null means no
        // such folder exists.
        var folder = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(workbookPath))!,
            Path.GetFileNameWithoutExtension(workbookPath) + ".cysafen-pack");
        return Directory.Exists(folder) ? folder : null;
    }

    /// <summary>
    /// Null arguments leave the stored value unchanged. Empty or whitespace strings remove the
    /// attribute through SetOptional, and other strings are stored trimmed. The result is read back
    /// from the XML, so it shows the merged task.
    /// </summary>
    public static CysaFenTaskRecord UpsertTask(
        CysaFenWorkbookState state,
        string? taskId,
        string? taskType,
        string? title,
        string? worksheetName,
        string? rangeAddress,
        IEnumerable<string>? documentPaths,
        string? instructions,
        double? tolerance,
        int? order,
        bool? allowFormulaCorrection,
        bool? allowHumanAuthoredChanges)
    {
        var root = state.Document.Root ?? throw new FormatException("CysaFen state has no root element.");
        var program = root.Element(Ns + "workProgram");
        if (program is null)
        {
            program = new XElement(Ns + "workProgram");
            root.Add(program);
        }

        // A blank id yields a new 32-digit hex GUID, so every such call adds a task. A given id is
        // trimmed and matched without regard to case.
        var effectiveTaskId = string.IsNullOrWhiteSpace(taskId) ? Guid.NewGuid().ToString("N") : taskId!.Trim();
        var task = program.Elements(Ns + "task")
            .FirstOrDefault(item => string.Equals((string?)item.Attribute("taskId"), effectiveTaskId, StringComparison.OrdinalIgnoreCase));
        if (task is null)
        {
            task = new XElement(Ns + "task",
                new XAttribute("taskId", effectiveTaskId),
                new XAttribute("taskType", string.IsNullOrWhiteSpace(taskType) ? "general" : taskType!.Trim()),
                new XAttribute("order", order ?? 0),
                new XAttribute("status", "Pending"),
                new XAttribute("proposedWrites", 0),
                new XAttribute("proposedSnips", 0),
                new XAttribute("exceptionCount", 0),
                new XAttribute("needsHumanCount", 0));
            program.Add(task);
        }

        if (taskType is not null) SetOptional(task, "taskType", taskType);
        if (title is not null) SetOptional(task, "title", title);
        if (worksheetName is not null) SetOptional(task, "worksheetName", worksheetName);
        if (rangeAddress is not null) SetOptional(task, "rangeAddress", rangeAddress);
        if (instructions is not null) SetOptional(task, "instructions", instructions);
        // "R" with the invariant culture writes a value such as 0.005 so that it parses back to
        // the same double whatever the machine's culture.
        if (tolerance.HasValue) SetOptional(task, "tolerance", tolerance.Value.ToString("R", CultureInfo.InvariantCulture));
        if (order.HasValue) task.SetAttributeValue("order", Math.Max(0, order.Value));
        // SetBool stores only true; false removes the attribute, so a missing attribute reads as
        // false.
        if (allowFormulaCorrection.HasValue) SetBool(task, "allowFormulaCorrection", allowFormulaCorrection.Value);
        if (allowHumanAuthoredChanges.HasValue) SetBool(task, "allowHumanAuthoredChanges", allowHumanAuthoredChanges.Value);

        var documents = task.Element(Ns + "taskDocuments");
        // A non-null list replaces the old list completely. Blank entries are dropped and
        // case-insensitive duplicates keep their first spelling. If nothing remains, the
        // taskDocuments element is removed rather than left empty.
        if (documentPaths is not null)
        {
            documents?.Remove();
            var values = documentPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (values.Length > 0)
            {
                documents = new XElement(Ns + "taskDocuments");
                foreach (var path in values)
                {
                    documents.Add(new XElement(Ns + "taskDocument", new XAttribute("path", path)));
                }

                task.Add(documents);
            }
        }

        return CysaFenTaskRecord.FromXml(task);
    }

    /// <summary>
    /// Repeating a requestId returns the stored run as it is and ignores every other argument, so
    /// retries do not create duplicate runs.
    /// </summary>
    public static CysaFenAgentRunRecord PrepareAgentRun(
        CysaFenWorkbookState state,
        string requestId,
        IEnumerable<string>? taskIds,
        string? workbookId,
        string? clientName,
        string? modelLabel,
        int maxPasses)
    {
        if (string.IsNullOrWhiteSpace(requestId)) throw new ArgumentException("request_id is required.", nameof(requestId));
        var root = state.Document.Root ?? throw new FormatException("CysaFen state has no root element.");
        var runs = root.Element(Ns + "agentRuns");
        if (runs is null)
        {
            runs = new XElement(Ns + "agentRuns");
            root.Add(runs);
        }

        // The request id is compared trimmed and case-sensitive, unlike the task and run ids
        // elsewhere.
        var existing = runs.Elements(Ns + "agentRun")
            .FirstOrDefault(item => string.Equals((string?)item.Attribute("requestId"), requestId.Trim(), StringComparison.Ordinal));
        if (existing is not null)
        {
            return CysaFenAgentRunRecord.FromXml(existing);
        }

        // Reading the clock once gives createdUtc and lastActivityUtc the same round-trip ("O")
        // timestamp.
        var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // maxPasses is clamped to 1..10: 0 becomes 1 and 25 becomes 10.
        var run = new XElement(Ns + "agentRun",
            new XAttribute("runId", Guid.NewGuid().ToString("N")),
            new XAttribute("requestId", requestId.Trim()),
            new XAttribute("workbookId", workbookId ?? string.Empty),
            new XAttribute("status", "Prepared"),
            new XAttribute("reasoningOwner", "external_agent"),
            new XAttribute("createdUtc", now),
            new XAttribute("lastActivityUtc", now),
            new XAttribute("maxPasses", Math.Min(10, Math.Max(1, maxPasses))));
        if (!string.IsNullOrWhiteSpace(clientName)) run.SetAttributeValue("clientName", clientName!.Trim());
        if (!string.IsNullOrWhiteSpace(modelLabel)) run.SetAttributeValue("modelLabel", modelLabel!.Trim());

        var selectedTaskIds = (taskIds ?? Enumerable.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // No ids, or only blank ones, selects every task with a non-blank id.
        if (selectedTaskIds.Length == 0)
        {
            selectedTaskIds = ListTasks(state).Select(item => item.TaskId).Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
        }

        foreach (var taskId in selectedTaskIds)
        {
            var task = ListTasks(state).FirstOrDefault(item => string.Equals(item.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
            if (task is null) throw new InvalidOperationException($"Task '{taskId}' does not exist.");
            // Copies the task's fields into the run at this moment, so later edits to the task do
            // not reach this run. The pass count starts at 1.
            var agentTask = new XElement(Ns + "agentTask",
                new XAttribute("taskId", task.TaskId),
                new XAttribute("taskTypeKey", task.TaskType),
                new XAttribute("title", task.Title ?? string.Empty),
                new XAttribute("worksheetName", task.WorksheetName ?? string.Empty),
                new XAttribute("rangeAddress", task.RangeAddress ?? string.Empty),
                new XAttribute("passCount", 1),
                new XAttribute("noProgressPasses", 0),
                new XAttribute("lastProgressVersion", 0),
                new XElement(Ns + "runDocuments", task.DocumentPaths.Select(path => new XElement(Ns + "path", path))));
            if (task.AllowFormulaCorrection) agentTask.SetAttributeValue("allowFormulaCorrection", "true");
            if (task.AllowHumanAuthoredChanges) agentTask.SetAttributeValue("allowHumanAuthoredChanges", "true");
            run.Add(agentTask);
        }

        runs.Add(run);
        return CysaFenAgentRunRecord.FromXml(run);
    }

    /// <summary>
    /// Returns null when the run is missing, whereas UpdateRunStatus throws.
    /// </summary>
    public static CysaFenAgentRunRecord? FindRun(CysaFenWorkbookState state, string runId)
    {
        var run = state.Document.Root?.Element(Ns + "agentRuns")?.Elements(Ns + "agentRun")
            .FirstOrDefault(item => string.Equals((string?)item.Attribute("runId"), runId, StringComparison.OrdinalIgnoreCase));
        return run is null ? null : CysaFenAgentRunRecord.FromXml(run);
    }

    public static CysaFenAgentRunRecord UpdateRunStatus(CysaFenWorkbookState state, string runId, string status)
    {
        var run = state.Document.Root?.Element(Ns + "agentRuns")?.Elements(Ns + "agentRun")
                      .FirstOrDefault(item => string.Equals((string?)item.Attribute("runId"), runId, StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException($"Agent run '{runId}' does not exist.");
        run.SetAttributeValue("status", status);
        run.SetAttributeValue("lastActivityUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // Only these two exact spellings stamp completedUtc, and a later status change does not
        // remove it.
        if (status is "Completed" or "Cancelled")
        {
            run.SetAttributeValue("completedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }

        return CysaFenAgentRunRecord.FromXml(run);
    }

    /// <summary>
    /// Throws through FindAgentTask when the run or the task within it is missing.
    /// </summary>
    public static void RecordToolProposal(
        CysaFenWorkbookState state,
        string runId,
        string taskId,
        string toolName,
        string argumentsJson)
    {
        var task = FindAgentTask(state, runId, taskId);
        var existing = task.Element(Ns + "proposalJson");
        var proposal = new XElement(Ns + "proposal",
            new XAttribute("tool", toolName),
            new XAttribute("createdUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)),
            new XElement(Ns + "argumentsJson", argumentsJson));
        if (existing is null)
        {
            // The proposal is stored as serialized text, not as child elements. Each later call
            // appends its single-line XML to the same text, so proposalJson holds every proposal
            // in call order.
            task.Add(new XElement(Ns + "proposalJson", proposal.ToString(SaveOptions.DisableFormatting)));
        }
        else
        {
            existing.Value += proposal.ToString(SaveOptions.DisableFormatting);
        }

        // Each propose_excel_write call appends another targetDisposition element; earlier ones
        // are kept.
        if (string.Equals(toolName, "propose_excel_write", StringComparison.Ordinal))
        {
            var disposition = new XElement(Ns + "targetDisposition",
                new XAttribute("worksheetName", string.Empty),
                new XAttribute("cellAddress", string.Empty),
                new XAttribute("disposition", "confirmed"),
                new XAttribute("evidenceCoverage", "direct"),
                new XAttribute("newValue", string.Empty),
                new XAttribute("agentAuthored", "true"),
                new XAttribute("committed", "false"));
            task.Add(disposition);
        }
    }

    /// <summary>
    /// A missing run and a missing task give the same exception, since a missing run leaves the
    /// lookup null.
    /// </summary>
    private static XElement FindAgentTask(CysaFenWorkbookState state, string runId, string taskId)
    {
        var run = state.Document.Root?.Element(Ns + "agentRuns")?.Elements(Ns + "agentRun")
            .FirstOrDefault(item => string.Equals((string?)item.Attribute("runId"), runId, StringComparison.OrdinalIgnoreCase));
        return run?.Elements(Ns + "agentTask")
                   .FirstOrDefault(item => string.Equals((string?)item.Attribute("taskId"), taskId, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"Agent task '{taskId}' is not part of run '{runId}'.");
    }

    /// <summary>
    /// Paths are made absolute and compared case-insensitively, so "a.pdf" and "C:\\cwd\\A.PDF"
    /// count as the same document when the working directory is C:\\cwd. For a known path the
    /// stored record is returned and documentId is ignored.
    /// </summary>
    public static CysaFenDocumentRecord AddDocument(CysaFenWorkbookState state, string path, string? documentId = null)
    {
        var root = state.Document.Root ?? throw new FormatException("CysaFen state has no root element.");
        // A newly created container has no parent, which the next check uses to insert it as the
        // root's first child.
        var documents = root.Element(Ns + "documents") ?? new XElement(Ns + "documents");
        if (documents.Parent is null) root.AddFirst(documents);

        var normalized = Path.GetFullPath(path);
        var existing = documents.Elements(Ns + "document").FirstOrDefault(item =>
            string.Equals((string?)item.Attribute("originalPath"), normalized, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            // The working path starts equal to the original path and the page count at 0.
            existing = new XElement(
                Ns + "document",
                new XAttribute("documentId", documentId ?? Guid.NewGuid().ToString("N")),
                new XAttribute("originalPath", normalized),
                new XAttribute("workingPath", normalized),
                new XAttribute("pageCount", 0));
            documents.Add(existing);
        }

        return CysaFenDocumentRecord.FromXml(existing);
    }

    /// <summary>
    /// Whitespace-only values remove the attribute instead of storing an empty string.
    /// </summary>
    private static void SetOptional(XElement element, string name, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            element.SetAttributeValue(name, null);
            return;
        }

        element.SetAttributeValue(name, value.Trim());
    }

    private static void SetBool(XElement element, string name, bool value)
    {
        if (value)
        {
            element.SetAttributeValue(name, "true");
            return;
        }

        element.SetAttributeValue(name, null);
    }
}
