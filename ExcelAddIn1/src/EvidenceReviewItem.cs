/*
 * Builds the sorted list of evidence snips shown in the review grid for one workbook.
 * BuildForWorkbook first turns every stored cell link for the workbook key into a row, merging in
 * the cached highlight that has the same snip id. It then adds rows for note and redaction
 * highlights in the cached document state whose snip id no earlier row used. Both passes share a
 * case-insensitive seen set and run through ApplyTaskTitle. ClassifyCutType and LooksHeldBack
 * derive the type label and the attention flag from highlight flags, endpoints, colour and note
 * text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// One row in the evidence review grid. Built by joining the persisted
    /// link store with the latest cached workbook state.
    /// </summary>
    public sealed class EvidenceReviewItem
    {
        /// <summary>
        /// Join key between links and cached highlights; every lookup and the seen set in this
        /// class compare it ignoring case.
        /// </summary>
        public string SnipId { get; set; }
        /// <summary>
        /// True only when the derived status counts as accepted; the final sort puts rows where
        /// this is false first.
        /// </summary>
        public bool IsReviewed { get; set; }
        /// <summary>
        /// Both factory methods overwrite this default with the status they derive.
        /// </summary>
        public string ReviewStatus { get; set; } = "Open";
        public DateTime? ReviewedUtc { get; set; }
        public string ReviewedBy { get; set; }
        public string ExtractedBy { get; set; }
        public string LatestComment { get; set; }
        public string CutType { get; set; }
        public string SheetName { get; set; }
        public string CellAddress { get; set; }
        public string DocumentPath { get; set; }
        public string DocumentName { get; set; }
        public int Page { get; set; }
        /// <summary>
        /// Stays Empty for a standalone highlight that carries no rectangle.
        /// </summary>
        public Rectangle Rect { get; set; } = Rectangle.Empty;
        public Color Color { get; set; }
        /// <summary>
        /// HasLinkedCell and IsStandalone are always opposite: link rows are true/false and
        /// standalone rows are false/true.
        /// </summary>
        public bool HasLinkedCell { get; set; }
        public bool IsStandalone { get; set; }
        /// <summary>Stable task id (empty for manual snips / older workbooks).</summary>
        public string TaskId { get; set; }
        /// <summary>Current work program text for <see cref="TaskId"/>, or "Manual" when unlinked.</summary>
        public string TaskTitle { get; set; }

        /// <summary>
        /// Set when the colour equals the error snip colour or the note contains a held-back
        /// phrase; within each reviewed group these rows sort first.
        /// </summary>
        public bool NeedsAttention { get; set; }

        /// <summary>
        /// Returns an empty list for a null workbook; otherwise returns link rows plus standalone
        /// note/redaction rows, sorted for display.
        /// </summary>
        public static IList<EvidenceReviewItem> BuildForWorkbook(Excel.Workbook workbook)
        {
            var list = new List<EvidenceReviewItem>();
            if (workbook == null)
            {
                return list;
            }

            // The same key drives the work program, link and cached-state lookups, so all rows
            // come from one workbook's data.
            string key = CysaFenCellLinkService.GetWorkbookKey(workbook);
            Dictionary<string, string> taskTitles = BuildTaskTitleIndex(key);
            var links = CysaFenCellLinkService.Instance.GetLinksForWorkbook(key) ??
                        new List<CysaFenCellLink>();
            var state = CysaFenCellLinkService.Instance.GetCachedState(key);
            // Built once so each link finds its highlight by dictionary lookup instead of scanning
            // every document.
            var highlightBySnipId = IndexHighlightsBySnipId(state);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var link in links)
            {
                if (link == null || string.IsNullOrWhiteSpace(link.SnipId))
                {
                    continue;
                }

                // Table cell reference overlays are skipped in both passes and never become review
                // rows.
                if (link.IsTableCellReferenceOverlay)
                {
                    continue;
                }

                // The highlight stays null when the cache has none; FromLink then falls back to
                // the link's own fields.
                highlightBySnipId.TryGetValue(link.SnipId, out var highlight);
                var item = FromLink(link, highlight);
                ApplyTaskTitle(item, taskTitles);
                list.Add(item);
                seen.Add(link.SnipId);
            }

            // Standalone note / redaction snip anchors without a worksheet cell link.
            if (state?.Documents != null)
            {
                foreach (var doc in state.Documents)
                {
                    if (doc?.Highlights == null)
                    {
                        continue;
                    }

                    // The original document path is preferred; the working path is used only when
                    // the original is blank.
                    string docPath = !string.IsNullOrWhiteSpace(doc.OriginalPath)
                        ? doc.OriginalPath
                        : doc.WorkingPath;

                    foreach (var hl in doc.Highlights)
                    {
                        if (hl == null || string.IsNullOrWhiteSpace(hl.SnipId))
                        {
                            continue;
                        }

                        if (hl.IsTableCellReferenceOverlay)
                        {
                            continue;
                        }

                        // Skips snips already listed, so a highlight that has a cell link does not
                        // also appear as a standalone row.
                        if (seen.Contains(hl.SnipId))
                        {
                            continue;
                        }

                        // Only notes and redactions get standalone rows; other unlinked highlights
                        // are left out of the grid.
                        if (!hl.IsNoteHighlight && !hl.IsRedaction)
                        {
                            continue;
                        }

                        var item = FromStandaloneHighlight(hl, docPath);
                        ApplyTaskTitle(item, taskTitles);
                        list.Add(item);
                        seen.Add(hl.SnipId);
                    }
                }
            }

            // Sort keys in order: unreviewed before reviewed, attention rows first, then task
            // title, document name, page, sheet and cell. For example, an unreviewed row on page 9
            // comes before a reviewed row on page 1.
            return list
                .OrderBy(i => i.IsReviewed)
                .ThenByDescending(i => i.NeedsAttention)
                .ThenBy(i => i.TaskTitle ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.DocumentName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Page)
                .ThenBy(i => i.SheetName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.CellAddress ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Maps task id to display title, ignoring case; a repeated id keeps the last title. If
        /// reading the work program throws, the entries added before the failure are kept.
        /// </summary>
        private static Dictionary<string, string> BuildTaskTitleIndex(string workbookKey)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (AuditTask task in CysaFenCellLinkService.Instance.GetWorkProgram(workbookKey))
                {
                    if (task == null || string.IsNullOrWhiteSpace(task.TaskId))
                    {
                        continue;
                    }

                    map[task.TaskId] = task.DisplayTitle;
                }
            }
            catch
            {
                // Review grid still loads without names; orphan ids get a removed-task label.
            }

            return map;
        }

        /// <summary>
        /// Sets exactly one of three labels: the localized "Manual" for a blank task id, the task's
        /// title when the index has a non-blank one, or the localized "Removed task" for an id the
        /// index cannot name.
        /// </summary>
        private static void ApplyTaskTitle(EvidenceReviewItem item, Dictionary<string, string> taskTitles)
        {
            if (item == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(item.TaskId))
            {
                item.TaskTitle = UiLocalization.T("Manual", "Manuell", "Handmatig");
                return;
            }

            if (taskTitles != null && taskTitles.TryGetValue(item.TaskId, out string title) &&
                !string.IsNullOrWhiteSpace(title))
            {
                item.TaskTitle = title;
                return;
            }

            item.TaskTitle = UiLocalization.T("Removed task", "Entfernte Aufgabe", "Verwijderde taak");
        }

        /// <summary>
        /// Merges one link with its optional cached highlight. A highlight value wins whenever it
        /// is non-null, or non-blank where FirstNonEmpty is used, and the link value is the
        /// fallback.
        /// </summary>
        private static EvidenceReviewItem FromLink(CysaFenCellLink link, CysaFenHighlightState highlight)
        {
            Color color = link.Color;
            // The link colour is kept unless the highlight's hex colour parses.
            if (highlight != null && Utils.TryParseHex(highlight.Color, out var parsed))
            {
                color = parsed;
            }

            bool isSum = highlight?.IsSumSnip == true;
            bool isRedaction = highlight?.IsRedaction == true;
            bool isNote = highlight?.IsNoteHighlight == true;
            // The endpoint comes from the highlight's table endpoint if that is non-blank.
            // Otherwise it is the first non-null of the highlight's snip endpoint, the link's
            // table endpoint and the link's snip endpoint.
            string endpoint = string.IsNullOrWhiteSpace(highlight?.TableSnipEndpoint)
                ? highlight?.SnipEndpoint ?? link.TableSnipEndpoint ?? link.SnipEndpoint
                : highlight.TableSnipEndpoint;
            string reviewStatus = SnipReviewStatus.FromLegacyReviewed(
                highlight?.IsReviewed ?? link.IsReviewed,
                highlight?.ReviewStatus ?? link.ReviewStatus);
            // The whole comment list is taken from one source; the highlight's list and the link's
            // list are not merged.
            var comments = highlight?.ReviewComments ?? link.ReviewComments;
            string note = FirstNonEmpty(highlight?.Note, link.Note);

            return new EvidenceReviewItem
            {
                TaskId = FirstNonEmpty(highlight?.TaskId, link.TaskId),
                NeedsAttention = Utils.ColorsEqual(color, SnipColors.Error) || LooksHeldBack(note),
                SnipId = link.SnipId,
                IsReviewed = SnipReviewStatus.IsAccepted(reviewStatus),
                ReviewedUtc = highlight?.ReviewedUtc ?? link.ReviewedUtc,
                ReviewedBy = FirstNonEmpty(highlight?.ReviewedBy, link.ReviewedBy),
                ExtractedBy = FirstNonEmpty(highlight?.ExtractedBy, link.ExtractedBy),
                ReviewStatus = reviewStatus,
                LatestComment = SnipReviewComment.FormatLatest(comments),
                CutType = ClassifyCutType(isSum, isRedaction, isNote, endpoint, color,
                    link.LinkedTableRowCount, link.LinkedTableColumnCount,
                    link.TableSnipEndpoint),
                SheetName = link.WorksheetName ?? string.Empty,
                CellAddress = link.CellAddress ?? string.Empty,
                DocumentPath = link.DocumentPath ?? string.Empty,
                DocumentName = SafeFileName(link.DocumentPath),
                Page = Math.Max(1, link.Page),
                Rect = link.Rect,
                Color = color,
                HasLinkedCell = true,
                IsStandalone = false
            };
        }

        /// <summary>
        /// Builds a row from a highlight that has no cell link, so sheet and cell stay empty. The
        /// colour falls back to gray when the hex value does not parse.
        /// </summary>
        private static EvidenceReviewItem FromStandaloneHighlight(
            CysaFenHighlightState highlight,
            string documentPath)
        {
            Color color = Utils.TryParseHex(highlight.Color, out var parsed)
                ? parsed
                : Color.Gray;
            string reviewStatus = SnipReviewStatus.FromLegacyReviewed(highlight.IsReviewed,
                highlight.ReviewStatus);
            var comments = highlight.ReviewComments;

            return new EvidenceReviewItem
            {
                TaskId = highlight.TaskId ?? string.Empty,
                NeedsAttention = Utils.ColorsEqual(color, SnipColors.Error) || LooksHeldBack(highlight.Note),
                SnipId = highlight.SnipId,
                IsReviewed = SnipReviewStatus.IsAccepted(reviewStatus),
                ReviewedUtc = highlight.ReviewedUtc,
                ReviewedBy = highlight.ReviewedBy ?? string.Empty,
                ExtractedBy = highlight.ExtractedBy ?? string.Empty,
                ReviewStatus = reviewStatus,
                LatestComment = SnipReviewComment.FormatLatest(comments),
                    CutType = ClassifyCutType(highlight.IsSumSnip, highlight.IsRedaction,
                        highlight.IsNoteHighlight,
                        highlight.TableSnipEndpoint ?? highlight.SnipEndpoint, color,
                        highlight.LinkedTableRowCount, highlight.LinkedTableColumnCount,
                        highlight.TableSnipEndpoint),
                SheetName = string.Empty,
                CellAddress = string.Empty,
                DocumentPath = documentPath ?? string.Empty,
                DocumentName = SafeFileName(documentPath),
                Page = Math.Max(1, highlight.Page),
                Rect = highlight.Rect != null ? highlight.Rect.ToRectangle() : Rectangle.Empty,
                Color = color,
                HasLinkedCell = false,
                IsStandalone = true
            };
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. Redaction, note and sum flags come
        /// first, then table evidence, then colour, with "text" as the default. For example, a
        /// redaction that is also a sum gives "redact", and a snip with three linked table rows
        /// gives "table" even if it has the error colour.
        /// </summary>
        internal static string ClassifyCutType(
            bool isSum,
            bool isRedaction,
            bool isNote,
            string endpoint,
            Color color,
            int linkedTableRowCount,
            int linkedTableColumnCount,
            string tableSnipEndpoint)
        {
            if (isRedaction)
            {
                return "redact";
            }

            if (isNote)
            {
                return "note";
            }

            if (isSum)
            {
                return "sum";
            }

            // Both endpoints are trimmed and lower-cased, so the "detect_table" test is a
            // case-insensitive substring match.
            string normalizedEndpoint = (endpoint ?? string.Empty).Trim().ToLowerInvariant();
            string normalizedTableEndpoint = (tableSnipEndpoint ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedEndpoint.IndexOf("detect_table", StringComparison.Ordinal) >= 0 ||
                normalizedTableEndpoint.IndexOf("detect_table", StringComparison.Ordinal) >= 0 ||
                linkedTableRowCount > 0 || linkedTableColumnCount > 0)
            {
                return "table";
            }

            if (Utils.ColorsEqual(color, SnipColors.Error))
            {
                return "error";
            }

            if (Utils.ColorsEqual(color, SnipColors.Tick))
            {
                return "tick";
            }

            return "text";
        }

        /// <summary>
        /// Walks documents and their highlights in order. The first highlight seen for a snip id is
        /// kept, and later duplicates, even in other documents, are ignored.
        /// </summary>
        private static Dictionary<string, CysaFenHighlightState> IndexHighlightsBySnipId(
            CysaFenWorkbookState state)
        {
            var map = new Dictionary<string, CysaFenHighlightState>(StringComparer.OrdinalIgnoreCase);
            if (state?.Documents == null)
            {
                return map;
            }

            foreach (var doc in state.Documents)
            {
                if (doc?.Highlights == null)
                {
                    continue;
                }

                foreach (var hl in doc.Highlights)
                {
                    if (hl == null || string.IsNullOrWhiteSpace(hl.SnipId))
                    {
                        continue;
                    }

                    if (!map.ContainsKey(hl.SnipId))
                    {
                        map[hl.SnipId] = hl;
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Case-insensitive substring test for three held-back marker phrases, one in each UI
        /// language; a blank note is never held back.
        /// </summary>
        private static bool LooksHeldBack(string note)
        {
            return !string.IsNullOrWhiteSpace(note) &&
                   (note.IndexOf("Needs human", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    note.IndexOf("Pruefung noetig", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    note.IndexOf("Menselijke controle", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed. Returns an empty string
        /// when every value is blank or the array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            foreach (string v in values)
            {
                if (!string.IsNullOrWhiteSpace(v))
                {
                    return v.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the file name part of a path, an empty string for a blank path, or the raw path
        /// if Path.GetFileName throws.
        /// </summary>
        private static string SafeFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFileName(path) ?? path;
            }
            catch
            {
                return path;
            }
        }
    }
}
