/*
 * Applies an agent run's proposals to an Excel workbook and to the documents loaded in the viewer.
 * Write and snip proposals are grouped per worksheet and cell, sorted, and handled one cell at a
 * time. For each cell, a value is chosen from the write proposal or from a marker or sum snip, and
 * may be held back for human review or stopped by an overwrite check. Old links and highlights for
 * the cell are then cleared, and each snip becomes a document highlight tied to one shared cell
 * link. Screen updating, events and calculation are switched off for the loop and restored
 * afterwards, and the viewer is refreshed last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Rectangle = System.Drawing.Rectangle;

namespace ExcelAddIn1
{
    internal sealed class ExcelAgentCommitService
    {
        /// <summary>
        /// Shared helper used for overwrite prompts, cell colouring and cell links during a commit.
        /// </summary>
        private readonly ExcelService _excelService = new ExcelService();

        public ExcelAgentCommitResult Commit(ImageViewerControl viewer, ExcelAgentRunResult runResult)
        {
            return Commit(viewer, runResult, null, false);
        }

        public ExcelAgentCommitResult Commit(ImageViewerControl viewer, ExcelAgentRunResult runResult, bool skipOverwritePrompts)
        {
            return Commit(viewer, runResult, null, skipOverwritePrompts);
        }

        /// <summary>
        /// Main entry; the shorter overloads pass a null workbook, which falls back to the active
        /// workbook of the running Excel application and throws when none is open.
        /// </summary>
        public ExcelAgentCommitResult Commit(ImageViewerControl viewer, ExcelAgentRunResult runResult, Workbook workbook, bool skipOverwritePrompts)
        {
            if (viewer == null)
            {
                throw new ArgumentNullException(nameof(viewer));
            }

            if (runResult == null)
            {
                throw new ArgumentNullException(nameof(runResult));
            }

            if (workbook == null)
            {
                var app = ExcelAgentRuntimeBridge.GetExcelApplication();
                workbook = app?.ActiveWorkbook;
            }

            if (workbook == null)
            {
                throw new InvalidOperationException("No active workbook is open.");
            }

            var result = new ExcelAgentCommitResult();
            var task = runResult.TaskType;
            // Evidence-only tasks record snips as evidence without writing any cell value.
            var evidenceOnly = task.IsEvidenceOnly;
            // Evidence-only tasks drop write proposals, so their groups hold only snips. Sorting
            // uses plain string order, so on one sheet "A10" is handled before "A2".
            var targets = BuildTargetGroups(runResult, evidenceOnly)
                .OrderBy(g => g.WorksheetName)
                .ThenBy(g => g.CellAddress)
                .ToList();

            Microsoft.Office.Interop.Excel.Application excelApplication = null;
            // Each saved flag records that both reading and changing the setting succeeded; the
            // finally block restores only settings whose flag is set, so a failed read never
            // writes a default back over the user's setting.
            var appStateSaved = false;
            var originalScreenUpdating = true;
            var originalEnableEvents = true;
            var eventStateSaved = false;
            var calcStateSaved = false;
            var originalCalculation = XlCalculation.xlCalculationAutomatic;
            try
            {
                // Reading Application through COM can fail; the commit then proceeds without
                // changing any application setting.
                try
                {
                    excelApplication = workbook.Application;
                }
                catch
                {
                    excelApplication = null;
                }

                if (excelApplication != null)
                {
                    try
                    {
                        originalScreenUpdating = excelApplication.ScreenUpdating;
                        excelApplication.ScreenUpdating = false;
                        appStateSaved = true;
                    }
                    catch
                    {
                    }

                    try
                    {
                        originalEnableEvents = excelApplication.EnableEvents;
                        excelApplication.EnableEvents = false;
                        eventStateSaved = true;
                    }
                    catch
                    {
                    }

                    // Each committed cell formula makes Excel recalculate the
                    // whole workbook; with a large extraction-column workbook
                    // that recalculation, not the edit itself, is what drives
                    // the Autopilot host process toward out-of-memory on big
                    // invoices. Pin calculation to manual for the commit and
                    // restore it afterwards so recalculation runs once, and
                    // natively, instead of once per cell.
                    try
                    {
                        originalCalculation = excelApplication.Calculation;
                        excelApplication.Calculation = XlCalculation.xlCalculationManual;
                        calcStateSaved = true;
                    }
                    catch
                    {
                    }
                }

                CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture, "Commit start targets={0} writes={1} snips={2}", targets.Count, runResult.WriteProposals?.Count ?? 0, runResult.SnipProposals?.Count ?? 0));

                var processed = 0;
                foreach (var target in targets)
                {
                    processed++;
                    Worksheet worksheet = null;
                    Range cell = null;
                    try
                    {
                        // A missing sheet or an address Excel rejects skips only this target and
                        // records a message; the loop carries on.
                        worksheet = ResolveWorksheet(workbook, target.WorksheetName);
                        if (worksheet == null)
                        {
                            result.SkippedTargets++;
                            result.Messages.Add(string.Format(CultureInfo.InvariantCulture, "Skipped {0}!{1}: worksheet not found.", target.WorksheetName, target.CellAddress));
                            continue;
                        }

                        cell = ResolveCell(worksheet, target.CellAddress);
                        if (cell == null)
                        {
                            result.SkippedTargets++;
                            result.Messages.Add(string.Format(CultureInfo.InvariantCulture, "Skipped {0}!{1}: cell not found.", target.WorksheetName, target.CellAddress));
                            continue;
                        }

                        // Sum and marker snips can produce their own cell content: a marker gives
                        // a fixed symbol and a sum gives a formula built from the snips' matched
                        // text. Evidence-only tasks never compute it.
                        var snipType = AgentSnipTypes.ResolveDominant(target.SnipProposals);
                        var sumSnip = string.Equals(snipType, "sum", StringComparison.Ordinal);
                        var markerSnip = AgentSnipTypes.IsMarker(snipType);
                        bool snipCellIsFormula = false;
                        string snipCellValue = null;
                        if (!evidenceOnly && (sumSnip || markerSnip))
                        {
                            snipCellValue = BuildSnipTypeCellValue(snipType, target.SnipProposals, out snipCellIsFormula);
                        }

                        var writeValueIsReal = target.WriteProposal != null
                                               && !string.IsNullOrWhiteSpace(target.WriteProposal.Value);
                        // A sum snip's formula always takes the cell once it could be built; a
                        // marker takes the cell only when there is no non-blank write value.
                        // Example: a tick snip alongside a write value of "120.00" writes
                        // "120.00", while a tick snip with no write proposal writes the check
                        // mark.
                        var snipTypeConsumesCell = snipCellValue != null && (sumSnip || (markerSnip && !writeValueIsReal));
                        string needsHumanReason = null;
                        // For document_table tasks, row 1 is never routed to review, so a header
                        // cell is written even when its proposal would otherwise be held back.
                        var headerRowSkip = string.Equals(task.Key, "document_table", StringComparison.OrdinalIgnoreCase)
                                            && cell.Row == 1;
                        // Review routing applies only to cells whose content comes from a write
                        // proposal. When the task requires evidence snips, a write whose
                        // contextual support was not validated passes that requirement to the
                        // router along with the snip count.
                        var routeToReview = !evidenceOnly
                                            && !headerRowSkip
                                            && !snipTypeConsumesCell
                                            && target.WriteProposal != null
                                            && AgentConfidenceRouter.ShouldRouteToHuman(
                                                target.WriteProposal,
                                                target.SnipProposals.Count,
                                                task.RequireEvidenceSnipsForWrites && !target.WriteProposal.ContextualSupportValidated,
                                                out needsHumanReason);

                        // A held-back cell gets no value, but its snips below are still laid down,
                        // in the error colour with the review reason in their notes.
                        if (routeToReview)
                        {
                            result.NeedsHumanCells.Add(target.WorksheetName + "!" + target.CellAddress);
                            result.Messages.Add(string.Format(CultureInfo.InvariantCulture, "Held back {0}!{1} for review: {2}", target.WorksheetName, target.CellAddress, needsHumanReason));
                        }

                        string valueToWrite = null;
                        // Order of choice: consumed snip content first, then the write proposal,
                        // where a null value becomes an empty string and formula mode is switched
                        // off. With no write proposal, the snip type's own content is used, which
                        // is null for types other than error, tick and sum.
                        if (!routeToReview)
                        {
                            if (snipTypeConsumesCell)
                            {
                                valueToWrite = snipCellValue;
                            }
                            else if (target.WriteProposal != null)
                            {
                                valueToWrite = target.WriteProposal.Value ?? string.Empty;
                                snipCellIsFormula = false;
                            }
                            else if (!evidenceOnly)
                            {
                                valueToWrite = BuildSnipTypeCellValue(snipType, target.SnipProposals, out snipCellIsFormula);
                            }
                        }

                        // Overwrite checks run only when the cell text differs from the proposal
                        // after trimming, so committing the same value again never prompts.
                        if (valueToWrite != null && !CellAlreadyHasValue(cell, valueToWrite))
                        {
                            // Invoice extraction never replaces a non-blank cell; the continue
                            // also skips the snips and highlights for that cell.
                            if (string.Equals(task.Key, "invoice_extraction", StringComparison.OrdinalIgnoreCase)
                                && cell.Value2 != null
                                && !string.IsNullOrWhiteSpace(Convert.ToString(cell.Value2, CultureInfo.CurrentCulture)))
                            {
                                result.SkippedTargets++;
                                result.Messages.Add(string.Format(CultureInfo.InvariantCulture, "Skipped {0}!{1}: existing invoice value preserved.", target.WorksheetName, target.CellAddress));
                                continue;
                            }

                            // Otherwise the user is asked unless prompts are suppressed; declining
                            // skips both the write and this cell's snips.
                            if (!skipOverwritePrompts
                                && !_excelService.ConfirmOverwriteIfNeeded(cell, "AI agent suggestion"))
                            {
                                result.SkippedTargets++;
                                result.Messages.Add(string.Format(CultureInfo.InvariantCulture, "Skipped {0}!{1}: overwrite declined.", target.WorksheetName, target.CellAddress));
                                continue;
                            }
                        }

                        // Also reached when the value equals the current one; the value is written
                        // again and counted.
                        if (valueToWrite != null)
                        {
                            WriteCellValue(cell, valueToWrite, snipCellIsFormula);
                            result.CellsWritten++;
                        }

                        var workbookPath = GetWorkbookPath(worksheet);
                        // Old highlights, cell links, comment and hyperlinks are cleared only when
                        // new snips arrive or a write was marked corrected, so a plain write keeps
                        // the cell's existing evidence.
                        if (target.SnipProposals.Count > 0
                            || (target.WriteProposal != null && string.Equals(target.WriteProposal.Disposition, "corrected", StringComparison.OrdinalIgnoreCase)))
                        {
                            RemoveHighlightsForCell(viewer.DocumentManager, workbookPath, worksheet.Name, target.CellAddress);
                            RemoveExistingCommentAndHyperlinks(cell);
                        }

                        // Review cells use the error colour whatever the snip type; otherwise the
                        // colour follows the dominant snip type.
                        var snipColor = routeToReview ? SnipColors.Error : AgentSnipTypes.ResolveColor(snipType);
                        var isMarker = AgentSnipTypes.IsMarker(snipType);
                        var isSum = string.Equals(snipType, "sum", StringComparison.Ordinal);
                        // The first usable snip colours the cell and creates the cell link; later
                        // snips for the same cell only add highlights that reuse that link's
                        // SnipId and anchor.
                        var sharedCellLinkApplied = false;
                        CysaFenCellLink sharedCellLink = null;
                        // The endpoint is resolved once for this snip's type
                        // and used for the shared cell link and every
                        // per-document highlight.
                        var snipEndpointKey = AgentSnipTypes.ResolveEndpoint(snipType, task.SnipEndpoint);
                        // Committed agent snips carry who produced them (the
                        // task's audit identity) and which task minted them.
                        var snipExtractedBy = CysaFenUserIdentity.FormatAiExtractedBy(task.ExtractedBySource);
                        var snipTaskId = runResult.TaskId;

                        foreach (var snip in target.SnipProposals)
                        {
                            var document = ResolveDocument(viewer.DocumentManager, snip.DocumentPath);
                            if (document == null)
                            {
                                result.Messages.Add("Could not find loaded document for snip: " + (snip.DocumentPath ?? string.Empty));
                                continue;
                            }

                            // Snips whose document is not loaded, or whose box converts to an
                            // empty rectangle, are skipped before the cell link is made. A target
                            // whose snips are all unusable therefore gets no link and no colour.
                            var bounds = snip.BoundingBox != null ? snip.BoundingBox.ToRectangle() : Rectangle.Empty;
                            if (bounds == Rectangle.Empty)
                            {
                                continue;
                            }

                            // Each snip gets its own note, since the reason and matched text
                            // prefer the snip's fields over the write proposal's.
                            var itemNote = BuildAgentNote(target.WriteProposal, snip, routeToReview ? needsHumanReason : null);

                            if (!sharedCellLinkApplied)
                            {
                                _excelService.ApplySnipCellColor(cell, snipColor);
                                if (isMarker)
                                {
                                    // Marker types also get status formatting on top of the fill
                                    // colour.
                                    _excelService.ApplyStatusSnipCellFormatting(cell, snipColor);
                                }

                                sharedCellLink = _excelService.AddOrUpdateCellLink(cell, bounds, snipColor, snip.Page, document.OriginalPath, itemNote, snipEndpointKey, extractedBy: snipExtractedBy, taskId: snipTaskId);
                                sharedCellLinkApplied = true;
                            }

                            // Each per-document snip becomes a highlight that
                            // mirrors the shared cell link's SnipId and anchor
                            // and carries the TaskId of the run.
                            document.Highlights.Add(new HighlightEntry
                            {
                                Page = snip.Page,
                                Rect = bounds,
                                Color = snipColor,
                                WorkbookPath = workbookPath,
                                WorksheetName = worksheet.Name,
                                CellAddress = target.CellAddress,
                                SnipId = sharedCellLink?.SnipId,
                                AnchorName = sharedCellLink != null ? CysaFenCellLinkService.BuildAnchorName(sharedCellLink.SnipId) : null,
                                SnipEndpoint = snipEndpointKey,
                                IsSumSnip = isSum,
                                Note = itemNote,
                                ExtractedBy = sharedCellLink?.ExtractedBy ?? snipExtractedBy,
                                TaskId = snipTaskId
                            });
                            result.SnipsCreated++;
                        }

                        // Progress is logged for the first target, the last, and every tenth; with
                        // 25 targets that is at 1, 10, 20 and 25.
                        if (processed == 1 || processed == targets.Count || (processed % 10) == 0)
                        {
                            CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture, "Commit progress {0}/{1} cellsWritten={2} snips={3} last={4}!{5}", processed, targets.Count, result.CellsWritten, result.SnipsCreated, target.WorksheetName ?? string.Empty, target.CellAddress ?? string.Empty));
                        }

                        continue;

                    }
                    catch (OutOfMemoryException)
                    {
                        // Out-of-memory is logged with the position reached and rethrown; the
                        // outer finally still restores the application settings.
                        CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture, "Commit OOM at {0}/{1} cellsWritten={2} snips={3} last={4}!{5}", processed, targets.Count, result.CellsWritten, result.SnipsCreated, target.WorksheetName ?? string.Empty, target.CellAddress ?? string.Empty));
                        throw;
                    }
                    finally
                    {
                        // Each resolved cell's COM reference is released when its target finishes,
                        // whether it was written, skipped or failed.
                        if (cell != null)
                        {
                            try { Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
            }
            finally
            {
                if (excelApplication != null)
                {
                    // Settings are restored in the reverse order they were changed: calculation,
                    // then events, then screen updating.
                    if (calcStateSaved)
                    {
                        try { excelApplication.Calculation = originalCalculation; } catch { }
                    }

                    if (eventStateSaved)
                    {
                        try { excelApplication.EnableEvents = originalEnableEvents; } catch { }
                    }

                    if (appStateSaved)
                    {
                        try { excelApplication.ScreenUpdating = originalScreenUpdating; } catch { }
                    }
                }
            }

            // The viewer is refreshed after the settings are restored, with each call guarded on
            // its own so one failure does not stop the others or lose the result.
            try { viewer.RefreshAfterDocumentMutation(); } catch { }
            try { viewer.RequestHighlightGeometryRefresh(); } catch { }
            try { viewer.Invalidate(); } catch { }

            return result;
        }

        /// <summary>
        /// Maps a snip type to cell content: error gives "X", tick gives a check mark, sum gives a
        /// formula, and anything else gives null. For sum, the non-blank MatchedText values are
        /// joined one per line and handed to Utils.TryBuildSumFormula. If no formula can be built
        /// the result is null, and isFormula is true only for a built sum.
        /// </summary>
        private static string BuildSnipTypeCellValue(string snipType, List<ExcelAgentSnipProposal> snipProposals, out bool isFormula)
        {
            isFormula = false;
            switch (AgentSnipTypes.Normalize(snipType))
            {
                case "error":
                    return "X";
                case "tick":
                    return "✓";
                case "sum":
                    break;
                default:
                    return null;
            }

            string formula;
            if (!Utils.TryBuildSumFormula(string.Join(Environment.NewLine, (snipProposals ?? new List<ExcelAgentSnipProposal>())
                .Where(proposal => proposal != null && !string.IsNullOrWhiteSpace(proposal.MatchedText))
                .Select(proposal => proposal.MatchedText)), out formula))
            {
                return null;
            }

            isFormula = true;
            return formula;
        }

        /// <summary>
        /// Formulas are tried first; if Excel rejects the formula, the same text is written as a
        /// plain value instead, so the proposal is never dropped.
        /// </summary>
        private static void WriteCellValue(Range cell, string value, bool isFormula)
        {
            if (isFormula)
            {
                try
                {
                    cell.Formula = value;
                    return;
                }
                catch
                {
                }
            }

            cell.Value2 = value ?? string.Empty;
        }

        /// <summary>
        /// Keys combine sheet and cell case-insensitively, so "Sheet1|a1" and "sheet1|A1" merge and
        /// keep the casing seen first. Write proposals are grouped first: a later write for the
        /// same cell replaces an earlier one, while snips for a cell accumulate in list order.
        /// </summary>
        private static List<ExcelAgentTargetGroup> BuildTargetGroups(ExcelAgentRunResult runResult, bool ignoreWrites = false)
        {
            var groups = new Dictionary<string, ExcelAgentTargetGroup>(StringComparer.OrdinalIgnoreCase);

            if (!ignoreWrites)
            {
                foreach (var proposal in runResult.WriteProposals)
                {
                    var group = GetOrCreateGroup(groups, proposal.WorksheetName, proposal.CellAddress);
                    group.WriteProposal = proposal;
                }
            }

            foreach (var proposal in runResult.SnipProposals)
            {
                var group = GetOrCreateGroup(groups, proposal.WorksheetName, proposal.CellAddress);
                group.SnipProposals.Add(proposal);
            }

            return groups.Values.ToList();
        }

        private static ExcelAgentTargetGroup GetOrCreateGroup(Dictionary<string, ExcelAgentTargetGroup> groups, string worksheetName, string cellAddress)
        {
            // Null parts become empty, so proposals with no sheet or cell still form a group,
            // which ResolveWorksheet or ResolveCell then rejects.
            var key = (worksheetName ?? string.Empty) + "|" + (cellAddress ?? string.Empty);
            ExcelAgentTargetGroup group;
            if (!groups.TryGetValue(key, out group))
            {
                group = new ExcelAgentTargetGroup
                {
                    WorksheetName = worksheetName ?? string.Empty,
                    CellAddress = cellAddress ?? string.Empty
                };
                groups[key] = group;
            }

            return group;
        }

        private static Worksheet ResolveWorksheet(Workbook workbook, string worksheetName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(worksheetName))
            {
                return null;
            }

            // Names match without regard to case, and the first matching sheet wins.
            foreach (Worksheet worksheet in workbook.Worksheets)
            {
                var name = worksheet?.Name ?? string.Empty;
                if (string.Equals(name, worksheetName, StringComparison.OrdinalIgnoreCase))
                {
                    return worksheet;
                }
            }

            return null;
        }

        private static Range ResolveCell(Worksheet worksheet, string cellAddress)
        {
            if (worksheet == null || string.IsNullOrWhiteSpace(cellAddress))
            {
                return null;
            }

            try
            {
                // Range accepts any address Excel understands; one it rejects throws and becomes
                // null.
                return worksheet.Range[cellAddress];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares the current cell text with the proposal after trimming, ordinally. Numbers are
        /// turned to text with the current culture, so 12.5 reads as "12,5" under a comma-decimal
        /// culture and does not equal a proposed "12.5". Any COM failure counts as different.
        /// </summary>
        private static bool CellAlreadyHasValue(Range cell, string value)
        {
            try
            {
                var existing = Convert.ToString(cell.Value2, CultureInfo.CurrentCulture) ?? string.Empty;
                var proposed = value ?? string.Empty;
                return string.Equals(existing.Trim(), proposed.Trim(), StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the cell's link entries, then its comment, then its hyperlinks; each step is
        /// guarded separately so one failure does not stop the rest.
        /// </summary>
        private static void RemoveExistingCommentAndHyperlinks(Range cell)
        {
            if (cell == null)
            {
                return;
            }

            try
            {
                CysaFenCellLinkService.Instance.RemoveByCell(cell, true);
            }
            catch
            {
            }

            try
            {
                if (cell.Comment != null)
                {
                    cell.Comment.Delete();
                }
            }
            catch
            {
            }

            try
            {
                if (cell.Hyperlinks != null && cell.Hyperlinks.Count > 0)
                {
                    cell.Hyperlinks.Delete();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the note lines in a fixed order: review reason and suggested value (only when
        /// held back), then the reason, the matched text, and finally confidence. The reason
        /// prefers the snip over the write proposal, while confidence prefers the write proposal. A
        /// confidence of 0.87 prints as "Confidence: 87 %" in the invariant culture.
        /// </summary>
        private static string BuildAgentNote(ExcelAgentWriteProposal writeProposal, ExcelAgentSnipProposal snipProposal, string needsHumanReason)
        {
            var reason = snipProposal?.Reason;
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = writeProposal?.Reason;
            }

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(needsHumanReason))
            {
                parts.Add(UiLocalization.T("Needs human: ", "Pruefung noetig: ", "Menselijke controle: ") + needsHumanReason.Trim());
                if (writeProposal != null && !string.IsNullOrWhiteSpace(writeProposal.Value))
                {
                    parts.Add(UiLocalization.T("Suggested value: ", "Vorschlagswert: ", "Voorgestelde waarde: ") + writeProposal.Value.Trim());
                }
            }

            if (!string.IsNullOrWhiteSpace(reason))
            {
                parts.Add(reason.Trim());
            }

            if (snipProposal != null && !string.IsNullOrWhiteSpace(snipProposal.MatchedText))
            {
                parts.Add("Matched text: \"" + snipProposal.MatchedText.Trim() + "\"");
            }

            if (writeProposal != null && writeProposal.Confidence > 0)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "Confidence: {0:P0}", writeProposal.Confidence));
            }
            else if (snipProposal != null && snipProposal.Confidence > 0)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "Confidence: {0:P0}", snipProposal.Confidence));
            }

            return string.Join(Environment.NewLine, parts);
        }

        /// <summary>
        /// Prefers the workbook's full path, falling back to its name; any failure yields an empty
        /// string, which RemoveHighlightsForCell then matches against highlights that have no
        /// workbook path.
        /// </summary>
        private static string GetWorkbookPath(Worksheet worksheet)
        {
            if (worksheet == null)
            {
                return string.Empty;
            }

            try
            {
                var workbook = worksheet.Parent as Workbook;
                if (workbook == null)
                {
                    return string.Empty;
                }

                return workbook.FullName ?? workbook.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each loaded document is tested in turn against three rules: the full original path, then
        /// the display name, then the file-name part of the given path against the display name.
        /// The first document meeting any rule is returned. Example: "scans\a.pdf" matches a
        /// document shown as "a.pdf".
        /// </summary>
        private static DocumentEntry ResolveDocument(DocumentManager documentManager, string documentPath)
        {
            if (documentManager == null || string.IsNullOrWhiteSpace(documentPath))
            {
                return null;
            }

            var fileName = Path.GetFileName(documentPath);

            for (var index = 0; index < documentManager.Count; index++)
            {
                var document = documentManager.GetDocument(index);
                if (document == null)
                {
                    continue;
                }

                if (string.Equals(document.OriginalPath ?? string.Empty, documentPath, StringComparison.OrdinalIgnoreCase))
                {
                    return document;
                }

                if (string.Equals(document.DisplayName ?? string.Empty, documentPath, StringComparison.OrdinalIgnoreCase))
                {
                    return document;
                }

                if (!string.IsNullOrWhiteSpace(fileName)
                    && string.Equals(document.DisplayName ?? string.Empty, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return document;
                }
            }

            return null;
        }

        private static void RemoveHighlightsForCell(DocumentManager documentManager, string workbookPath, string worksheetName, string cellAddress)
        {
            if (documentManager == null || string.IsNullOrWhiteSpace(cellAddress))
            {
                return;
            }

            var normalizedWorkbookPath = NormalizeWorkbookPath(workbookPath);
            var normalizedWorksheetName = worksheetName ?? string.Empty;
            var normalizedCellAddress = cellAddress ?? string.Empty;

            for (var documentIndex = 0; documentIndex < documentManager.Count; documentIndex++)
            {
                var document = documentManager.GetDocument(documentIndex);
                if (document == null || document.Highlights == null || document.Highlights.Count == 0)
                {
                    continue;
                }

                // Walks each list backwards so RemoveAt does not shift entries that are still to
                // be checked.
                for (var highlightIndex = document.Highlights.Count - 1; highlightIndex >= 0; highlightIndex--)
                {
                    var highlight = document.Highlights[highlightIndex];
                    if (highlight == null)
                    {
                        continue;
                    }

                    // A highlight is removed only when workbook path, sheet and cell all match
                    // without regard to case; paths are normalized on both sides first.
                    if (!string.Equals(NormalizeWorkbookPath(highlight.WorkbookPath), normalizedWorkbookPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!string.Equals(highlight.WorksheetName ?? string.Empty, normalizedWorksheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!string.Equals(highlight.CellAddress ?? string.Empty, normalizedCellAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    document.Highlights.RemoveAt(highlightIndex);
                }
            }
        }

        /// <summary>
        /// Resolves relative paths against the current directory so different spellings of one file
        /// compare equal; a path GetFullPath rejects is compared in trimmed form.
        /// </summary>
        private static string NormalizeWorkbookPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Collects everything proposed for one worksheet cell: at most one write and any number of
        /// snips.
        /// </summary>
        private sealed class ExcelAgentTargetGroup
        {
            public string WorksheetName { get; set; }
            public string CellAddress { get; set; }
            public ExcelAgentWriteProposal WriteProposal { get; set; }
            public List<ExcelAgentSnipProposal> SnipProposals { get; private set; }

            public ExcelAgentTargetGroup()
            {
                SnipProposals = new List<ExcelAgentSnipProposal>();
            }
        }
    }
}
