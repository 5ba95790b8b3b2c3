/*
 * Runs a batch of audit tasks one after another. The batch method drops null tasks, sorts the rest
 * by Order and awaits the single-task runner for each. The single-task runner checks that
 * documents are loaded, captures the task's frozen range on the UI thread when one is needed,
 * resolves which documents to process, and for table-producing types creates or fills an output
 * table before the agent run. The agent result is committed to the workbook, and the task record
 * in the work program store moves to Running, then to the stored run result, to Failed on error,
 * or back to Pending on cancellation. Each task's progress strings are wrapped into batch events
 * that carry the task's index and the batch total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// Sequentially runs one or more <see cref="AuditTask"/>s against the loaded documents, reusing the shared
    /// <see cref="ExcelAgentService"/> and <see cref="ExcelAgentCommitService"/> pipeline. Several tasks may be
    /// queued and run one after another with per-task progress.
    ///
    /// Runner contract:
    ///  - Per task: marks it Running, runs the agent + commit, then records the result or a failure -
    ///    success and failure stay distinguishable via <see cref="TaskRunOutcome"/>, and a failed commit records
    ///    the error rather than swallowing it.
    ///  - Honors the caller's <see cref="CancellationToken"/>; a cancelled task is set back to Pending.
    /// </summary>
    internal sealed class TaskRunnerService
    {
        /// <summary>
        /// Header texts for a generated invoice table. The array length (13) sets the template's
        /// width. Entry 0 is never written as is: the first column gets the localized Document
        /// label instead, and only entries from index 1 on are copied to the sheet.
        /// </summary>
        private static readonly string[] InvoiceOutputHeaders = new string[]
        {
            "Document",
            "Vendor",
            "Invoice number",
            "Invoice date",
            "PO reference",
            "Net amount",
            "VAT rate",
            "VAT amount",
            "Shipping / fees",
            "Gross total",
            "Currency",
            "Payment terms",
            "Evidence notes"
        };

        /// <summary>
        /// One agent service and one commit service per runner instance, shared by every task this
        /// runner executes.
        /// </summary>
        private readonly ExcelAgentService _agentService = new ExcelAgentService();
        private readonly ExcelAgentCommitService _commitService = new ExcelAgentCommitService();

        /// <summary>
        /// Runs the given tasks in order. Tasks that cannot be run (no matching documents, a frozen range that
        /// cannot be captured) are recorded as a failed <see cref="TaskRunOutcome"/> rather than aborting the batch.
        /// </summary>
        public async Task<IList<TaskRunOutcome>> RunProgramAsync(
            ImageViewerControl viewer,
            Excel.Workbook workbook,
            IEnumerable<AuditTask> tasks,
            IProgress<TaskRunnerProgress> progress,
            CancellationToken cancellationToken)
        {
            List<TaskRunOutcome> outcomes = new List<TaskRunOutcome>();
            // A null task list gives an empty batch, which still logs start and done. OrderBy is a
            // stable sort, so tasks with equal Order keep their incoming sequence.
            List<AuditTask> queue = (tasks ?? Enumerable.Empty<AuditTask>()).Where(delegate(AuditTask t) { return t != null; }).OrderBy(delegate(AuditTask t) { return t.Order; }).ToList();

            CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture, "RunProgram start tasks={0} workbook={1}", queue.Count, DescribeWorkbook(workbook)));

            for (int i = 0; i < queue.Count; i++)
            {
                // Cancellation is checked between tasks. The exception leaves this method, so the
                // outcomes gathered so far are not returned to the caller.
                cancellationToken.ThrowIfCancellationRequested();

                AuditTask task = queue[i];
                // The for-loop variable i is a single variable shared by every closure, so it is
                // copied per iteration; otherwise every progress callback could report the final
                // index.
                int index = i;
                int total = queue.Count;
                // Progress<T> runs its callback on the synchronization context that was current
                // when it was constructed, which here is the caller's context.
                IProgress<string> taskProgress = new Progress<string>(delegate(string message) { Report(progress, task, index, total, message); });

                // Tasks are awaited one at a time and never overlap. Ordinary errors come back as
                // Failed outcomes, while cancellation is rethrown by RunTaskAsync and ends the
                // loop.
                TaskRunOutcome outcome = await RunTaskAsync(viewer, workbook, task, taskProgress, cancellationToken);
                outcomes.Add(outcome);
            }

            // A null outcome is counted as a failure together with outcomes whose status is
            // Failed.
            int failed = outcomes.Count(delegate(TaskRunOutcome o) { return o == null || !o.Succeeded; });
            CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture, "RunProgram done tasks={0} failed={1}", outcomes.Count, failed));
            return outcomes;
        }

        /// <summary>Runs one task and records its outcome.</summary>
        public async Task<TaskRunOutcome> RunTaskAsync(
            ImageViewerControl viewer,
            Excel.Workbook workbook,
            AuditTask task,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            // The batch method filters out nulls, so this check only affects direct callers.
            if (task == null) { throw new ArgumentNullException("task"); }

            // The outcome carries the task identity from the start, so each failure path can
            // return it with only Status and Message filled in.
            TaskRunOutcome outcome = new TaskRunOutcome { TaskId = task.TaskId, TaskTitle = task.DisplayTitle };
            CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture, "Task start id={0} type={1} title={2}", task.TaskId ?? string.Empty, task.TaskTypeKey ?? string.Empty, task.DisplayTitle ?? string.Empty));

            // This check runs before any status change, so a task with no loaded documents goes
            // straight to Failed without passing through Running.
            if (viewer == null || viewer.DocumentManager == null || viewer.DocumentManager.Count == 0)
            {
                return Fail(workbook, task, outcome, UiLocalization.T(
                    "Load documents into CysaFen before running Autopilot.",
                    "Laden Sie Dokumente in CysaFen, bevor Sie Autopilot starten.",
                    "Laad documenten in CysaFen voordat u Autopilot start."));
            }

            AuditTaskTypeDefinition taskType = task.TaskType;

            // Type keys are compared case-insensitively. These two flags select the output-table
            // steps below.
            bool createsDocumentTable = string.Equals(taskType.Key, "document_table", StringComparison.OrdinalIgnoreCase);
            bool invoiceExtraction = string.Equals(taskType.Key, "invoice_extraction", StringComparison.OrdinalIgnoreCase);
            ExcelAgentSelectedRangeSnapshot capturedRange = null;
            // A frozen range is captured whenever the type requires one, with one exception:
            // invoice extraction with no worksheet name skips capture. capturedRange then stays
            // null, and a new invoice sheet is generated later.
            if (taskType.RequiresFrozenRange && (!invoiceExtraction || !string.IsNullOrWhiteSpace(task.WorksheetName)))
            {
                // The capture reads the Excel object model, so it runs through the UI bridge. Its
                // ok flag, snapshot and error are packed into one return value because the out
                // parameters cannot leave the delegate.
                RangeCaptureResult rangeCapture = await ExcelAgentUiBridge.InvokeOnUiAsync(delegate
                {
                    ExcelAgentSelectedRangeSnapshot snapshot;
                    string error;
                    bool ok = AuditTaskRangeCapture.TryCaptureNamedRange(taskType, task.WorksheetName, task.RangeAddress, out snapshot, out error);
                    return new RangeCaptureResult { Ok = ok, Snapshot = snapshot, Error = error };
                }, cancellationToken).ConfigureAwait(true);

                // A null result or a failed capture fails the task with the capture's error text.
                // A null or blank error becomes the generic no-details message in Fail.
                if (rangeCapture == null || !rangeCapture.Ok)
                {
                    return await FailOnUiAsync(workbook, task, outcome, rangeCapture != null ? rangeCapture.Error : null, cancellationToken).ConfigureAwait(true);
                }
                capturedRange = rangeCapture.Snapshot;
            }

            // For sheet-scoped types the captured range is only the fallback source of filenames;
            // ResolveDocuments first tries a live re-read of the named range.
            DocumentResolveResult resolved = ResolveDocuments(viewer, task, taskType, capturedRange);
            List<DocumentEntry> documents = resolved.Documents;
            if (documents.Count == 0)
            {
                // The message depends on where documents were expected to come from: filenames on
                // the sheet, or the task's saved document list.
                string message = taskType.UsesSheetDocumentScope
                    ? UiLocalization.T(
                        "No loaded documents match filenames on the sheet, and no extra documents were selected.",
                        "Keine geladenen Dokumente passen zu Dateinamen auf dem Blatt, und es wurden keine Extra-Dokumente ausgewaehlt.",
                        "Geen geladen documenten komen overeen met bestandsnamen op het blad, en er zijn geen extra documenten geselecteerd.")
                    : UiLocalization.T(
                        "None of this task's documents are loaded in CysaFen.",
                        "Keines der Dokumente dieser Aufgabe ist in CysaFen geladen.",
                        "Geen van de documenten van deze taak is geladen in CysaFen.");
                return Fail(workbook, task, outcome, message);
            }
            // The 50-document limit is enforced here, before Running is set, only for
            // document_table. Invoice extraction relies on the same check inside
            // CreateDocumentTable, which throws after Running is set and ends up as a Failed
            // outcome through the catch below.
            if (createsDocumentTable && documents.Count > 50)
            {
                return Fail(workbook, task, outcome, UiLocalization.T(
                    "Document Data Extraction supports up to 50 documents per task. Select fewer documents.",
                    "Datenextraktion aus Dokumenten unterstuetzt bis zu 50 Dokumente je Aufgabe. Waehlen Sie weniger Dokumente.",
                    "Gegevensextractie uit documenten ondersteunt maximaal 50 documenten per taak. Selecteer minder documenten."));
            }


            // Running is written only after every pre-check has passed, so an early failure never
            // leaves a task marked Running.
            await ExcelAgentUiBridge.RunOnUiAsync(delegate
            {
                WorkProgramStore.SetStatus(workbook, task.TaskId, AuditTaskStatus.Running, UiLocalization.T("Running...", "Laeuft...", "Bezig..."));
            }, cancellationToken).ConfigureAwait(true);

            // From here on, every exception other than cancellation becomes a Failed outcome.
            // Cancellation resets the task to Pending and is rethrown.
            try
            {
                if (createsDocumentTable)
                {
                    // document_table always builds a fresh table on a new worksheet, because no
                    // selected target is passed. Any range captured earlier is replaced by the
                    // snapshot of that table.
                    capturedRange = await ExcelAgentUiBridge.InvokeOnUiAsync(delegate
                    {
                        return CreateDocumentTable(workbook, task, documents);
                    }, cancellationToken).ConfigureAwait(true);
                }
                else if (invoiceExtraction && !HasFilledDataRows(capturedRange))
                {
                    // Runs when the captured range is null or has no non-blank data cell. The
                    // invoice template is laid out at the captured anchor, or on a new sheet when
                    // nothing was captured.
                    capturedRange = await ExcelAgentUiBridge.InvokeOnUiAsync(delegate
                    {
                        return CreateDocumentTable(workbook, task, documents, capturedRange, true);

                    }, cancellationToken).ConfigureAwait(true);
                }
                // The request uses the possibly replaced range and the name lists produced by
                // document resolution.
                AuditTaskRunRequest request = AuditTaskRunRequest.FromTask(task, capturedRange, documents, resolved.SheetMatchedNames, resolved.ExtraNames);

                // The agent run is awaited outside the UI bridge. ConfigureAwait(true) resumes on
                // the captured context, so the bridge calls that follow start from the same
                // context.
                ExcelAgentRunResult runResult = await _agentService
                    .RunTaskAsync(viewer, documents, request, progress, cancellationToken)
                    .ConfigureAwait(true);
                outcome.RunResult = runResult;

                ReportDirect(progress, UiLocalization.T("Writing evidence...", "Schreibe Evidenz...", "Bewijs wegschrijven..."));

                // The commit writes into the workbook, so it runs through the UI bridge.
                ExcelAgentCommitResult commitResult = await ExcelAgentUiBridge.InvokeOnUiAsync(delegate
                {
                    return _commitService.Commit(viewer, runResult, workbook, true);
                }, cancellationToken).ConfigureAwait(true);
                outcome.CommitResult = commitResult;
                CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture,
                    "Commit done id={0} cells={1} snips={2} needsHuman={3} proposalsIn={4}/{5}",
                    task.TaskId ?? string.Empty,
                    commitResult != null ? commitResult.CellsWritten : 0,
                    commitResult != null ? commitResult.SnipsCreated : 0,
                    commitResult != null ? commitResult.NeedsHumanCount : 0,
                    runResult != null && runResult.WriteProposals != null ? runResult.WriteProposals.Count : 0,
                    runResult != null && runResult.SnipProposals != null ? runResult.SnipProposals.Count : 0));

                // The exception count is computed with the task's tolerance by the same
                // CountExceptions call that RecordRunResult uses for the stored count.
                string message = BuildCompletionMessage(runResult, commitResult, task.Tolerance);
                await ExcelAgentUiBridge.RunOnUiAsync(delegate
                {
                    // RecordRunResult sets NeedsAttention or ReadyForReview from the exception and
                    // needs-human counts, and clears any earlier sign-off.
                    WorkProgramStore.RecordRunResult(
                        workbook,
                        task.TaskId,
                        runResult,
                        commitResult.CellsWritten,
                        commitResult.SnipsCreated,
                        commitResult.NeedsHumanCount,
                        message);
                }, cancellationToken).ConfigureAwait(true);

                AuditTask refreshed;
                // The status is read back from the store, so the outcome reports what
                // RecordRunResult decided. If the task can no longer be found, Complete is
                // reported instead.
                outcome.Status = WorkProgramStore.TryGetTask(workbook, task.TaskId, out refreshed)
                    ? refreshed.Status
                    : AuditTaskStatus.Complete;
                outcome.Message = message;
                CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture,
                    "Task ok id={0} status={1} | {2}", task.TaskId ?? string.Empty, outcome.Status, message ?? string.Empty));
                return outcome;
            }
            catch (OperationCanceledException)
            {
                CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture,
                    "Task cancelled id={0}", task.TaskId ?? string.Empty));
                // CancellationToken.None is used because the caller's token is already cancelled.
                // Passing it could stop the reset to Pending from running.
                await ExcelAgentUiBridge.RunOnUiAsync(delegate
                {
                    WorkProgramStore.SetStatus(
                        workbook,
                        task.TaskId,
                        AuditTaskStatus.Pending,
                        UiLocalization.T("Cancelled before completion.", "Vor Abschluss abgebrochen.", "Geannuleerd voor voltooiing."));
                }, CancellationToken.None).ConfigureAwait(true);
                // The rethrow lets the batch loop stop as well instead of moving on to the next
                // task.
                throw;
            }
            catch (Exception ex)
            {
                string errorText = ex == null ? null : ex.Message;
                // Only one level of inner exception is added. For example, an outer message "A"
                // with an inner message "B" gives "A | B".
                if (ex != null && ex.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message))
                {
                    errorText = errorText + " | " + ex.InnerException.Message;
                }
                return await FailOnUiAsync(workbook, task, outcome, errorText, cancellationToken).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Builds the space-separated status text. The cells and snips part is always present; the
        /// exceptions and needs-human parts appear only when their counts are above zero. For
        /// example, 12 cells, 3 snips, no exceptions and 2 needs-human give "12 cells written, 3
        /// snips. 2 cells need a human."
        /// </summary>
        private static string BuildCompletionMessage(ExcelAgentRunResult runResult, ExcelAgentCommitResult commitResult, double? tolerance)
        {
            List<string> parts = new List<string>();

            parts.Add(string.Format(CultureInfo.CurrentCulture,
                UiLocalization.T("{0} cells written, {1} snips.", "{0} Zellen geschrieben, {1} Snips.", "{0} cellen geschreven, {1} snips."),
                commitResult.CellsWritten,
                commitResult.SnipsCreated));

            int exceptions = AuditTaskRunSummary.CountExceptions(runResult, tolerance);
            if (exceptions > 0)
            {
                parts.Add(string.Format(CultureInfo.CurrentCulture,
                    UiLocalization.T("{0} exceptions.", "{0} Abweichungen.", "{0} afwijkingen."),
                    exceptions));
            }

            if (commitResult.NeedsHumanCount > 0)
            {
                parts.Add(string.Format(CultureInfo.CurrentCulture,
                    UiLocalization.T("{0} cells need a human.", "{0} Zellen brauchen eine Pruefung.", "{0} cellen vereisen een mens."),
                    commitResult.NeedsHumanCount));
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Moves Fail onto the UI thread through the bridge. Fail then posts its own status write
        /// with PostToUi.
        /// </summary>
        private static Task<TaskRunOutcome> FailOnUiAsync(Excel.Workbook workbook, AuditTask task, TaskRunOutcome outcome, string message, CancellationToken cancellationToken)
        {
            return ExcelAgentUiBridge.InvokeOnUiAsync(delegate
            {
                return Fail(workbook, task, outcome, message);
            }, cancellationToken);
        }

        /// <summary>
        /// Sets the outcome synchronously and posts the store update without waiting for it. The
        /// returned outcome is therefore already Failed before the workbook record changes.
        /// </summary>
        private static TaskRunOutcome Fail(Excel.Workbook workbook, AuditTask task, TaskRunOutcome outcome, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                message = UiLocalization.T("Failed with no error details.", "Fehlgeschlagen ohne Fehlerdetails.", "Mislukt zonder foutdetails.");
            }
            outcome.Status = AuditTaskStatus.Failed;
            outcome.Message = message;
            CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture,
                "Task FAILED id={0} type={1} title={2} | {3}",
                task != null ? task.TaskId : string.Empty,
                task != null ? task.TaskTypeKey : string.Empty,
                task != null ? task.DisplayTitle : string.Empty,
                message));
            ExcelAgentUiBridge.PostToUi(delegate
            {
                WorkProgramStore.SetStatus(workbook, task.TaskId, AuditTaskStatus.Failed, message);
            });
            return outcome;
        }

        /// <summary>Short human-readable workbook identity for logs.</summary>
        private static string DescribeWorkbook(Excel.Workbook workbook)
        {
            // The workbook name is only for log lines. FullName is tried first, then Name, and any
            // COM error is swallowed so that logging cannot throw.
            if (workbook == null) { return "(null)"; }
            try
            {
                string full = workbook.FullName;
                if (!string.IsNullOrWhiteSpace(full)) { return full; }
            }
            catch
            {
            }
            try
            {
                string name = workbook.Name;
                if (!string.IsNullOrWhiteSpace(name)) { return name; }
            }
            catch
            {
            }
            return "(unnamed)";
        }
        

        /// <summary>
        /// An anchored_table snapshot with exactly one row of one cell counts as empty whatever
        /// that cell holds, so an anchor cell still gets a generated table. Otherwise the result is
        /// true when any non-null row has a non-blank cell value, and false for a null snapshot.
        /// </summary>
        private static bool HasFilledDataRows(ExcelAgentSelectedRangeSnapshot snapshot)
        {
            if (snapshot != null
                && string.Equals(snapshot.OutputMode, "anchored_table", StringComparison.Ordinal)
                && snapshot.Rows.Count == 1
                && snapshot.Rows[0].Cells.Count == 1)
            {
                return false;
            }

            return snapshot != null && snapshot.Rows.Any(delegate(ExcelAgentSelectedRow row)
            {
                return row != null && row.Cells.Any(delegate(ExcelAgentSelectedCell cell)
                {
                    return cell != null && !string.IsNullOrWhiteSpace(cell.Value);
                });
            });
        }

        /// <summary>
        /// Lays out a header row plus one row per document and writes each document's file name
        /// into the Document column. It then captures the area and saves the new worksheet and
        /// address into both the stored task and the in-memory task. Without a selected target, a
        /// new sheet gets the table at A1. With one, the table starts at the target's top-left cell
        /// and keeps any headers found there. Every layout conflict throws
        /// InvalidOperationException, which RunTaskAsync turns into a Failed outcome.
        /// </summary>
        private static ExcelAgentSelectedRangeSnapshot CreateDocumentTable(Excel.Workbook workbook, AuditTask task, IReadOnlyList<DocumentEntry> documents, ExcelAgentSelectedRangeSnapshot selectedTarget = null, bool invoiceTemplate = false)
        {
            if (workbook == null || documents == null || documents.Count == 0)
            {
                throw new InvalidOperationException("A workbook and documents are required to create the output table.");
            }
            if (documents.Count > 50)
            {
                throw new InvalidOperationException("Generated output supports up to 50 documents per task. Select fewer documents.");
            }

            Excel.Worksheet worksheet = null;
            // The defaults of row 1 and column 1 put a table on a new sheet at A1. sourceColumn is
            // the 0-based offset of the Document column from firstColumn.
            int firstRow = 1;
            int firstColumn = 1;
            int totalColumns = invoiceTemplate ? InvoiceOutputHeaders.Length : 20;
            int sourceColumn = 0;
            bool headerExists = false;

            if (selectedTarget != null)
            {
                // The sheet name from the snapshot is matched case-insensitively. A missing sheet
                // throws instead of silently falling back to a new sheet.
                foreach (Excel.Worksheet candidate in workbook.Worksheets)
                {
                    if (string.Equals(candidate.Name, selectedTarget.WorksheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        worksheet = candidate;
                        break;
                    }
                }
                if (worksheet == null)
                {
                    throw new InvalidOperationException("The selected output worksheet was not found.");
                }
                Excel.Range selectedAnchor = worksheet.get_Range(selectedTarget.RangeAddress, Type.Missing);
                firstRow = selectedAnchor.Row;
                firstColumn = selectedAnchor.Column;
                // The width is the selection's column count capped at 20. For example, a 25-column
                // selection uses 20 columns and a single cell uses 1.
                totalColumns = Math.Min(20, selectedAnchor.Columns.Count);
                // Any non-blank cell in the anchor row marks the selection as having headers.
                for (int column = 0; column < totalColumns; column++)
                {
                    Excel.Range existing = worksheet.Cells[firstRow, firstColumn + column] as Excel.Range;
                    if (existing != null && existing.Value2 != null && !string.IsNullOrWhiteSpace(Convert.ToString(existing.Value2, CultureInfo.CurrentCulture)))
                    {
                        headerExists = true;
                    }
                }
                if (headerExists)
                {
                    // -1 means no Document header has been found yet. If several headers qualify,
                    // the last one wins.
                    sourceColumn = -1;
                    for (int column = 0; column < totalColumns; column++)
                    {
                        Excel.Range header = worksheet.Cells[firstRow, firstColumn + column] as Excel.Range;
                        string value = header != null && header.Value2 != null ? Convert.ToString(header.Value2, CultureInfo.CurrentCulture).Trim() : string.Empty;
                        if (AuditTaskTypeRegistry.IsDocumentHeader(value))
                        {
                            sourceColumn = column;
                        }
                        else if (string.IsNullOrWhiteSpace(value) && column != 0)
                        {
                            // A blank header is allowed only in the first column, which can then
                            // become the Document column.
                            throw new InvalidOperationException("Each selected invoice field column needs a header.");
                        }
                    }
                    Excel.Range firstHeader = worksheet.Cells[firstRow, firstColumn] as Excel.Range;
                    // When the Document header sits in a later column, the first column must still
                    // carry a header of its own.
                    if (sourceColumn > 0 && (firstHeader == null || firstHeader.Value2 == null || string.IsNullOrWhiteSpace(Convert.ToString(firstHeader.Value2, CultureInfo.CurrentCulture))))
                    {
                        throw new InvalidOperationException("Each selected invoice field column needs a header.");
                    }
                    // No Document header was found. A blank first cell becomes the Document
                    // column; otherwise a Document column is appended just right of the selection.
                    // For example, five field headers in B:F give sourceColumn 5 and width 6, with
                    // the new header in G.
                    if (sourceColumn < 0)
                    {
                        Excel.Range firstCell = worksheet.Cells[firstRow, firstColumn] as Excel.Range;
                        if (firstCell == null || firstCell.Value2 == null || string.IsNullOrWhiteSpace(Convert.ToString(firstCell.Value2, CultureInfo.CurrentCulture)))
                        {
                            sourceColumn = 0;
                        }
                        else if (totalColumns < 20)
                        {
                            // The appended column must be empty in the header row, or an existing
                            // header there would be overwritten.
                            Excel.Range nextHeader = worksheet.Cells[firstRow, firstColumn + totalColumns] as Excel.Range;
                            if (nextHeader != null && nextHeader.Value2 != null)
                            {
                                throw new InvalidOperationException("The next column already contains a header. Select it or choose a blank output area.");
                            }
                            sourceColumn = totalColumns++;
                        }
                        else
                        {
                            throw new InvalidOperationException("Select at most 19 invoice field columns so a Document column can be added.");
                        }
                    }
                    // At least the Document column plus one field column is required. A lone
                    // Document header cell has width 1 and is rejected, while a lone field header
                    // gets a Document column appended and reaches width 2.
                    if (totalColumns < 2)
                    {
                        throw new InvalidOperationException("Select at least one invoice field header.");
                    }
                }
                else
                {
                    // A blank anchor row ignores the selection's width and uses the template width
                    // (13 for invoices, otherwise 20). Headers are then written fresh.
                    totalColumns = invoiceTemplate ? InvoiceOutputHeaders.Length : 20;
                }
            }
            else
            {
            // The sheet name uses the first 8 characters of the task id, or of a new GUID when the
            // id is blank. A numbered suffix is tried while the name is taken, for example
            // "Autopilot abcd1234 2", up to 999.
            string taskReference = string.IsNullOrWhiteSpace(task.TaskId) ? Guid.NewGuid().ToString("N") : task.TaskId;
            string baseName = (invoiceTemplate ? "Invoices " : "Autopilot ") + taskReference.Substring(0, Math.Min(8, taskReference.Length));
            string sheetName = baseName;
            for (int suffix = 2; SheetNameExists(workbook, sheetName); suffix++)
            {
                if (suffix > 999) { throw new InvalidOperationException("Could not find an unused Autopilot worksheet name."); }
                sheetName = baseName + " " + suffix.ToString(CultureInfo.InvariantCulture);
            }
            worksheet = workbook.Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing) as Excel.Worksheet;
            if (worksheet == null) { throw new InvalidOperationException("Excel could not create the Autopilot worksheet."); }
            worksheet.Name = sheetName;
            }
            // Both the last column and the last row (header plus one row per document) must fit
            // inside the sheet's grid.
            if (firstColumn + totalColumns - 1 > worksheet.Columns.Count || firstRow + documents.Count > worksheet.Rows.Count)
            {
                throw new InvalidOperationException("The selected anchor leaves too little room for the output table.");
            }
            // Every data cell must be empty. The header row is checked only when it was blank,
            // because existing headers are kept.
            for (int rowOffset = headerExists ? 1 : 0; rowOffset <= documents.Count; rowOffset++)
            {
                for (int column = 0; column < totalColumns; column++)
                {
                    Excel.Range occupied = worksheet.Cells[firstRow + rowOffset, firstColumn + column] as Excel.Range;
                    if (occupied != null && occupied.Value2 != null)
                    {
                        throw new InvalidOperationException("The output area contains existing values. Select a blank area or a different worksheet.");
                    }
                }
            }

            // With existing headers, the Document label is written only when the Document column's
            // header cell is blank. That covers the appended column and the blank-first-cell case.
            if (headerExists)
            {
                Excel.Range selectedSourceHeader = worksheet.Cells[firstRow, firstColumn + sourceColumn] as Excel.Range;
                if (selectedSourceHeader.Value2 == null)
                {
                    selectedSourceHeader.Value2 = UiLocalization.T("Document", "Dokument", "Document");
                }
            }
            // On a fresh header row, generic tables leave the 19 headers after Document blank, for
            // the agent to propose.
            if (!headerExists)
            {
                (worksheet.Cells[firstRow, firstColumn] as Excel.Range).Value2 = UiLocalization.T("Document", "Dokument", "Document");
                if (invoiceTemplate)
                {
                    for (int column = 1; column < InvoiceOutputHeaders.Length; column++)
                    {
                        (worksheet.Cells[firstRow, firstColumn + column] as Excel.Range).Value2 = InvoiceOutputHeaders[column];
                    }
                }
            }
            for (int index = 0; index < documents.Count; index++)
            {
                DocumentEntry document = documents[index];
                // The file name comes from OriginalPath and falls back to DisplayName. A null
                // document gives an empty cell, but its row is still kept.
                string fileName = document == null ? string.Empty : Path.GetFileName(document.OriginalPath ?? string.Empty);
                if (string.IsNullOrWhiteSpace(fileName)) { fileName = document == null ? string.Empty : document.DisplayName; }
                (worksheet.Cells[firstRow + index + 1, firstColumn + sourceColumn] as Excel.Range).Value2 = fileName ?? string.Empty;
            }

            Excel.Range headerStart = worksheet.Cells[firstRow, firstColumn] as Excel.Range;
            Excel.Range headerEnd = worksheet.Cells[firstRow, firstColumn + totalColumns - 1] as Excel.Range;
            Excel.Range lastCell = worksheet.Cells[firstRow + documents.Count, firstColumn + totalColumns - 1] as Excel.Range;
            // The column width is set only on newly created sheets, so a user's existing layout
            // stays unchanged.
            if (selectedTarget == null)
            {
                (worksheet.Columns[firstColumn + sourceColumn, Type.Missing] as Excel.Range).ColumnWidth = 36;
            }
            if (!headerExists)
            {
                worksheet.get_Range(headerStart, headerEnd).Font.Bold = true;
            }
            // The address is relative A1 style without $ signs. It spans from the header cell to
            // the last data row.
            string address = worksheet.get_Range(headerStart, lastCell).get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            ExcelAgentSelectedRangeSnapshot capture = ExcelAgentToolService.CaptureNamedRange(ExcelAgentRuntimeBridge.GetExcelApplication(), worksheet.Name, address, false);
            // The range includes the header row, yet the check expects exactly one snapshot row
            // per document.
            if (capture == null || capture.Rows.Count != documents.Count) { throw new InvalidOperationException("Could not capture the new Autopilot output table."); }
            // The output mode and note travel with the snapshot. The note tells the agent how to
            // fill the table: keep headers fixed for invoices, or propose headers for generic
            // tables.
            capture.OutputMode = "generated_document_table";
            capture.OutputNote = invoiceTemplate
                ? "The Document column identifies each source. Existing headers are fixed. Fill empty invoice field cells on each matching document row; do not change headers or document names."
                : "The first column identifies each document. Propose useful field headers and extracted values on matching document rows.";

            AuditTask currentTask;
            // The new target is saved to the store first. It is copied onto the in-memory task
            // only after the save succeeds.
            if (!WorkProgramStore.TryGetTask(workbook, task.TaskId, out currentTask))
            {
                throw new InvalidOperationException("Could not update the Autopilot task target.");
            }
            currentTask.WorksheetName = worksheet.Name;
            currentTask.RangeAddress = address;
            if (!WorkProgramStore.Save(workbook, currentTask))
            {
                throw new InvalidOperationException("Could not save the Autopilot output target.");
            }
            // The in-memory task is updated too, so AuditTaskRunRequest.FromTask sees the new
            // location.
            task.WorksheetName = worksheet.Name;
            task.RangeAddress = address;
            return capture;
        }

        private static bool SheetNameExists(Excel.Workbook workbook, string name)
        {
            foreach (object sheet in workbook.Worksheets)
            {
                // The cast assumes every entry in Worksheets is a Worksheet. Names are compared
                // case-insensitively.
                if (string.Equals(((Excel.Worksheet)sheet).Name, name, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// For sheet-scoped tasks, picks loaded documents whose filenames appear on the task's range, plus the
        /// task's saved <see cref="AuditTask.DocumentPaths"/>; invoice extraction falls back to all loaded
        /// documents when nothing matches. For tasks that run on all loaded documents, uses every loaded
        /// document. Otherwise resolves the saved paths against loaded documents; saved paths that are no
        /// longer loaded are skipped.
        /// </summary>
        private static DocumentResolveResult ResolveDocuments(ImageViewerControl viewer, AuditTask task, AuditTaskTypeDefinition taskType, ExcelAgentSelectedRangeSnapshot capturedRange)
        {
            DocumentResolveResult result = new DocumentResolveResult();
            List<DocumentEntry> all = new List<DocumentEntry>();

            // Null entries from the document manager are skipped; the viewer's order is kept.
            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(i);
                if (doc != null) { all.Add(doc); }
            }

            // A null path list is treated as empty, and blank paths are dropped.
            List<string> savedPaths = (task.DocumentPaths ?? new List<string>())
                .Where(delegate(string p) { return !string.IsNullOrWhiteSpace(p); })
                .ToList();

            // Sheet-documents mode: filenames on the selected range pick documents; the user's
            // selected documents are added in addition.
            if (taskType != null && taskType.UsesSheetDocumentScope)
            {
                ExcelAgentSelectedRangeSnapshot refreshed = null;
                // A live re-read of the named range takes priority. If the peek fails or yields
                // null, the snapshot captured at task start is used.
                if (AuditTaskDocumentResolver.TryPeekNamedRange(taskType, task != null ? task.WorksheetName : null, task != null ? task.RangeAddress : null, out refreshed)
                    && refreshed != null)
                {
                    // Re-read filenames at run time so edits to any row (or rows added below) are picked up.
                }
                else
                {
                    refreshed = capturedRange;
                }

                foreach (DocumentEntry d in AuditTaskDocumentResolver.MatchFromFrozenRange(all, refreshed))
                {
                    result.Documents.Add(d);
                    result.SheetMatchedNames.Add(AuditTaskDocumentResolver.DisplayNameOf(d));
                }
                // Saved-path matches are appended without duplicating sheet matches. A name counts
                // as extra only when it is not already among the sheet-matched or extra names
                // (case-insensitive), so a document found both ways appears once, under sheet
                // matches.
                foreach (DocumentEntry d in AuditTaskDocumentResolver.MatchFromPaths(all, savedPaths))
                {
                    if (!result.Documents.Contains(d)) { result.Documents.Add(d); }
                    string name = AuditTaskDocumentResolver.DisplayNameOf(d);
                    if (!result.SheetMatchedNames.Any(delegate(string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); })
                        && !result.ExtraNames.Any(delegate(string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); }))
                    {
                        result.ExtraNames.Add(name);
                    }
                }

                // With nothing matched, invoice extraction falls back to every loaded document.
                // Other sheet-scoped types return empty, and the task fails.
                if (result.Documents.Count == 0 && taskType != null && string.Equals(taskType.Key, "invoice_extraction", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (DocumentEntry doc in all)
                    {
                        result.Documents.Add(doc);
                    }
                }

                return result;
            }

            // Saved paths are ignored in this mode, and no names are recorded.
            if (task.UsesAllLoadedDocuments)
            {
                foreach (DocumentEntry doc in all) { result.Documents.Add(doc); }
                return result;
            }

            // Only loaded documents matching saved paths are used. Both name lists stay empty.
            foreach (DocumentEntry doc in AuditTaskDocumentResolver.MatchFromPaths(all, savedPaths))
            {
                result.Documents.Add(doc);
            }
            return result;
        }

        private static void Report(IProgress<TaskRunnerProgress> progress, AuditTask task, int index, int total, string message)
        {
            if (progress == null) { return; }
            // Wraps one task's progress text with the task identity, its 0-based index and the
            // batch total.
            progress.Report(new TaskRunnerProgress
            {
                TaskId = task != null ? task.TaskId : null,
                TaskTitle = task != null ? task.DisplayTitle : null,
                Index = index,
                Total = total,
                Message = message
            });
        }

        private static void ReportDirect(IProgress<string> progress, string message)
        {
            if (progress != null) { progress.Report(message); }
        }

        private sealed class DocumentResolveResult
        {
            /// <summary>
            /// The lists are created here and have private setters, so callers add items without
            /// null checks and the list instances never change.
            /// </summary>
            public DocumentResolveResult()
            {
                Documents = new List<DocumentEntry>();
                SheetMatchedNames = new List<string>();
                ExtraNames = new List<string>();
            }

            public List<DocumentEntry> Documents { get; private set; }

            public List<string> SheetMatchedNames { get; private set; }

            public List<string> ExtraNames { get; private set; }
        }

        /// <summary>
        /// Carries the capture's success flag, snapshot and error text out of the UI-thread
        /// delegate as one value.
        /// </summary>
        private sealed class RangeCaptureResult
        {
            public bool Ok { get; set; }

            public ExcelAgentSelectedRangeSnapshot Snapshot { get; set; }

            public string Error { get; set; }
        }
    }
}
