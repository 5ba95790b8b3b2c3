/*
 * Reads highlight and document state left by an older storage format, from two hidden JSON
 * worksheets and from cell comments carrying "#snip:" markers, and folds it into one
 * CysaFenWorkbookState. TryImport fills a single state object from the document sheet, then the
 * viewer sheet, then the comments, in that order. FindOrAddDocument matches documents by path
 * across all three sources, and MergeHighlight merges highlights that share page, rectangle, sheet
 * and cell, so a highlight found in several sources ends up once. Importing only reads the
 * workbook; RemoveLegacyArtifacts and StripSnipLinesForDocuments are the members that delete
 * sheets or rewrite comments. Every COM object obtained while walking sheets and comments is
 * released in a finally block, and COM errors are swallowed so that one unreadable item is skipped
 * rather than ending the whole pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// Converts the older hidden-sheet JSON and "#snip:" comment markers into a
    /// CysaFenWorkbookState, and removes those artifacts afterwards.
    /// </summary>
    public static class LegacyCysaFenStateImporter
    {
        /// <summary>
        /// Camel-case naming maps JSON keys such as "currentPage" onto the PascalCase properties;
        /// case-insensitive matching is not enabled, so keys in the stored JSON must use exactly
        /// that casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Both sheet names are compared case-insensitively, both by FindSheet and by IsStateSheet.
        /// </summary>
        private const string ViewerSheetName = "CysaFenState";
        private const string DocumentSheetName = "CysaFenDocumentState";

        /// <summary>
        /// Tests the cheap sheet lookups first and scans comments only when neither state sheet
        /// exists. The comment scan only looks for the "#snip:" marker and does not parse it, so
        /// this can return true for a workbook whose comments TryImport cannot turn into
        /// highlights.
        /// </summary>
        public static bool HasLegacyArtifacts(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return false;
            }

            if (FindSheet(workbook, ViewerSheetName) != null || FindSheet(workbook, DocumentSheetName) != null)
            {
                return true;
            }

            return WorkbookHasCysaFenComments(workbook);
        }

        /// <summary>
        /// Returns null when no source produced anything or nothing validates. Both timestamps
        /// start at the current UTC time in round-trip ("O") format, and the document sheet may
        /// then replace CreatedUtc with its stored value.
        /// </summary>
        public static CysaFenWorkbookState TryImport(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return null;
            }

            var state = new CysaFenWorkbookState
            {
                CreatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                UpdatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            };

            // The non-short-circuit |= runs all three importers even after one has succeeded, so
            // every source gets merged into the same state.
            bool imported = false;
            imported |= TryImportDocumentSheet(workbook, state);
            imported |= TryImportViewerSheet(workbook, state);
            imported |= TryImportComments(workbook, state);

            // A source can report success and still add no documents, for example a document sheet
            // whose entries are all null, so the document count is checked as well.
            if (!imported || state.Documents.Count == 0)
            {
                return null;
            }

            // On the first validation failure, highlights that are null, have no rectangle, have a
            // non-positive width or height, or have a blank snip id are dropped, and validation
            // runs once more. A comment rectangle of "5,5,0,10" passes the comment parser because
            // it is not all zeros, but it is removed here because its width is 0.
            if (!state.Validate(out string validationError))
            {
                state.Documents.ForEach(document =>
                {
                    document.Highlights.RemoveAll(highlight =>
                        highlight == null ||
                        highlight.Rect == null ||
                        highlight.Rect.Width <= 0 ||
                        highlight.Rect.Height <= 0 ||
                        string.IsNullOrWhiteSpace(highlight.SnipId));
                });

                // If validation still fails, or the pruning emptied the list, the import is
                // abandoned instead of returning partial state.
                if (!state.Validate(out validationError) || state.Documents.Count == 0)
                {
                    return null;
                }
            }

            return state;
        }

        /// <summary>
        /// Intended to run after a successful import. It deletes both state sheets and then
        /// rewrites every comment outside the state sheets that contains "#snip:".
        /// </summary>
        public static void RemoveLegacyArtifacts(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return;
            }

            // Sheets are deleted before comments are stripped; StripCysaFenComments skips state
            // sheets anyway, so the order does not change which comments are touched.
            DeleteSheet(workbook, ViewerSheetName);
            DeleteSheet(workbook, DocumentSheetName);
            // The match-all predicate means any "#snip:" comment qualifies, and StripCysaFenLines
            // also drops the ", p." header lines, not only the snip lines.
            StripCysaFenComments(
                workbook,
                _ => true,
                StripCysaFenLines);
        }

        /// <summary>
        /// Only comments whose first "#snip:" tip parses as a highlight, and whose image path the
        /// predicate flags, are rewritten. Comments whose tip cannot be parsed are left untouched.
        /// StripLegacySnipLines is passed instead of StripCysaFenLines, so header lines containing
        /// ", p." are kept.
        /// </summary>
        public static void StripSnipLinesForDocuments(Excel.Workbook workbook, Func<string, bool> refersToRemovedDocument)
        {
            if (workbook == null || refersToRemovedDocument == null)
            {
                return;
            }

            StripCysaFenComments(
                workbook,
                text => TryExtractHighlightTip(text, out var tip) &&
                        TryParseHighlightTip(tip, out var imagePath, out _, out _, out _) &&
                        refersToRemovedDocument(imagePath),
                DocumentRemovalPlanner.StripLegacySnipLines);
        }

        /// <summary>
        /// Returns true as soon as the snapshot has a non-empty document list, even if every entry
        /// turns out to be null. Any exception, such as malformed JSON, yields false. Changes
        /// already made to state before the exception stay in place, and the sheet is released in
        /// every case.
        /// </summary>
        private static bool TryImportDocumentSheet(Excel.Workbook workbook, CysaFenWorkbookState state)
        {
            Excel.Worksheet sheet = FindSheet(workbook, DocumentSheetName);
            if (sheet == null)
            {
                return false;
            }

            try
            {
                string json = WorksheetJsonStore.ReadJson(sheet);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return false;
                }

                DocumentStateSnapshot snapshot = JsonSerializer.Deserialize<DocumentStateSnapshot>(json, JsonOptions);
                if (snapshot == null || snapshot.Documents == null || snapshot.Documents.Count == 0)
                {
                    return false;
                }

                // Clamps the stored values: a negative document index becomes 0 and a page below 1
                // becomes 1.
                state.CurrentDocumentIndex = Math.Max(0, snapshot.CurrentDocumentIndex);
                state.CurrentPage = Math.Max(1, snapshot.CurrentPage);
                if (!string.IsNullOrWhiteSpace(snapshot.CreatedUtc))
                {
                    state.CreatedUtc = snapshot.CreatedUtc;
                }

                // The workbook key is the base for the relative paths built in FindOrAddDocument,
                // and it is the fallback WorkbookPath for highlights that carry none.
                string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);

                foreach (DocumentStateDocument source in snapshot.Documents)
                {
                    if (source == null)
                    {
                        continue;
                    }

                    // Both paths are passed so that an entry already added under either its
                    // original or its working path is reused rather than duplicated.
                    CysaFenDocumentState document = FindOrAddDocument(
                        state,
                        source.OriginalPath,
                        source.WorkingPath,
                        workbookKey);

                    // Coalesce keeps the first non-blank value, so if the snapshot lists the same
                    // file twice, the earlier entry's paths and template data win. OwnsWorkingPath
                    // and Type are assigned outright, so the last entry wins for those, and
                    // PageCount keeps the larger count.
                    document.OriginalPath = Coalesce(document.OriginalPath, source.OriginalPath);
                    document.RelativeOriginalPath = Coalesce(document.RelativeOriginalPath, source.RelativeOriginalPath);
                    document.WorkingPath = Coalesce(document.WorkingPath, source.WorkingPath);
                    document.RelativeWorkingPath = Coalesce(document.RelativeWorkingPath, source.RelativeWorkingPath);
                    document.OwnsWorkingPath = source.OwnsWorkingPath;
                    document.Type = source.Type;
                    document.PageCount = Math.Max(document.PageCount, source.PageCount);
                    document.TemplateId = Coalesce(document.TemplateId, source.TemplateId);
                    document.TemplateVersion = Coalesce(document.TemplateVersion, source.TemplateVersion);
                    document.SourceSha256 = Coalesce(document.SourceSha256, source.SourceSha256);
                    // A null highlight list is treated as empty, and highlights without a
                    // rectangle are skipped because MergeHighlight matches on rectangle
                    // coordinates.
                    foreach (DocumentStateHighlight sourceHighlight in source.Highlights ?? new List<DocumentStateHighlight>())
                    {
                        if (sourceHighlight?.Rect == null)
                        {
                            continue;
                        }

                        // A stored snip id is kept so that anchors named after it still resolve;
                        // only a blank id gets a fresh 32-hex GUID.
                        string snipId = string.IsNullOrWhiteSpace(sourceHighlight.SnipId)
                            ? Guid.NewGuid().ToString("N")
                            : sourceHighlight.SnipId;
                        // An anchor name is built here only when a cell address is present.
                        // MergeHighlight can still add one later when HasLinkedCell is true.
                        MergeHighlight(
                            document,
                            new CysaFenHighlightState
                            {
                                SnipId = snipId,
                                Page = Math.Max(1, sourceHighlight.Page),
                                Rect = new CysaFenRectState
                                {
                                    X = sourceHighlight.Rect.X,
                                    Y = sourceHighlight.Rect.Y,
                                    Width = sourceHighlight.Rect.Width,
                                    Height = sourceHighlight.Rect.Height
                                },
                                Color = sourceHighlight.Color,
                                SnipEndpoint = sourceHighlight.SnipEndpoint,
                                IsSumSnip = sourceHighlight.IsSumSnip,
                                WorkbookPath = Coalesce(sourceHighlight.WorkbookPath, workbookKey),
                                WorksheetName = sourceHighlight.WorksheetName,
                                CellAddress = sourceHighlight.CellAddress,
                                AnchorName = !string.IsNullOrWhiteSpace(sourceHighlight.CellAddress)
                                    ? CysaFenCellLinkService.BuildAnchorName(snipId)
                                    : null,
                                Note = sourceHighlight.Note,
                                IsRedaction = sourceHighlight.IsRedaction,
                                ShowNoteOnImage = sourceHighlight.ShowNoteOnImage,
                                NoteTextColor = sourceHighlight.NoteTextColor,
                                NoteBackgroundColor = sourceHighlight.NoteBackgroundColor,
                                NoteFontSize = sourceHighlight.NoteFontSize,
                                IsNoteHighlight = sourceHighlight.IsNoteHighlight,
                                LinkedTableRowCount = sourceHighlight.LinkedTableRowCount,
                                LinkedTableColumnCount = sourceHighlight.LinkedTableColumnCount
                            });
                    }

                    // Regions are appended without any duplicate check. Entries without a
                    // normalized rectangle are skipped, and the page number is copied as stored,
                    // without clamping.
                    foreach (DocumentStateMultiDocRegion region in source.MultiDocExtractRegions ?? new List<DocumentStateMultiDocRegion>())
                    {
                        if (region?.NormalizedRect == null)
                        {
                            continue;
                        }
                        document.MultiDocExtractRegions.Add(new CysaFenMultiDocRegionState
                        {
                            Label = region.Label,
                            Page = region.Page,
                            X = region.NormalizedRect.X,
                            Y = region.NormalizedRect.Y,
                            Width = region.NormalizedRect.Width,
                            Height = region.NormalizedRect.Height,
                            SnipKey = region.SnipKey,
                            Endpoint = region.Endpoint,
                            IsSumMode = region.IsSumMode
                        });
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Release(sheet);
            }
        }

        /// <summary>
        /// Runs after the document sheet on the same state, so it can add documents and highlights
        /// that sheet lacks, and merges into the ones it already created. The same exception and
        /// release handling applies here.
        /// </summary>
        private static bool TryImportViewerSheet(Excel.Workbook workbook, CysaFenWorkbookState state)
        {
            Excel.Worksheet sheet = FindSheet(workbook, ViewerSheetName);
            if (sheet == null)
            {
                return false;
            }

            try
            {
                string json = WorksheetJsonStore.ReadJson(sheet);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return false;
                }

                WorkbookViewState viewState = JsonSerializer.Deserialize<WorkbookViewState>(json, JsonOptions);
                if (viewState == null || viewState.Documents == null || viewState.Documents.Count == 0)
                {
                    return false;
                }

                // Math.Max against the values already set means this sheet can only raise the
                // current document and page. For example, a document-sheet page of 3 and a viewer
                // page of 1 leave the page at 3.
                state.CurrentDocumentIndex = Math.Max(state.CurrentDocumentIndex, viewState.CurrentDocumentIndex);
                state.CurrentPage = Math.Max(state.CurrentPage, viewState.CurrentPage);
                string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);

                foreach (DocumentViewState source in viewState.Documents)
                {
                    if (source == null)
                    {
                        continue;
                    }

                    // Viewer entries carry only an original path; FindOrAddDocument compares it
                    // against both the original and the working path of existing documents.
                    CysaFenDocumentState document = FindOrAddDocument(state, source.OriginalPath, null, workbookKey);
                    document.OriginalPath = Coalesce(document.OriginalPath, source.OriginalPath);
                    document.Type = source.Type;
                    document.PageCount = Math.Max(document.PageCount, source.PageCount);

                    // Kept pages are copied only when the document has none yet, so a list filled
                    // earlier in the import is never extended or replaced.
                    if (source.KeptPageNumbers != null && source.KeptPageNumbers.Count > 0 && document.KeptPageNumbers.Count == 0)
                    {
                        document.KeptPageNumbers.AddRange(source.KeptPageNumbers);
                    }

                    foreach (HighlightViewState sourceHighlight in source.Highlights ?? new List<HighlightViewState>())
                    {
                        if (sourceHighlight?.Rect == null)
                        {
                            continue;
                        }

                        // The viewer format has no snip ids, so each highlight gets a new GUID.
                        // Duplicates are still caught, because MergeHighlight matches on page,
                        // rectangle, sheet and cell, not on id.
                        string snipId = Guid.NewGuid().ToString("N");
                        MergeHighlight(
                            document,
                            new CysaFenHighlightState
                            {
                                SnipId = snipId,
                                Page = Math.Max(1, sourceHighlight.Page),
                                Rect = new CysaFenRectState
                                {
                                    X = sourceHighlight.Rect.X,
                                    Y = sourceHighlight.Rect.Y,
                                    Width = sourceHighlight.Rect.Width,
                                    Height = sourceHighlight.Rect.Height
                                },
                                Color = sourceHighlight.Color,
                                SnipEndpoint = sourceHighlight.SnipEndpoint,
                                IsSumSnip = sourceHighlight.IsSumSnip,
                                WorkbookPath = Coalesce(sourceHighlight.WorkbookPath, workbookKey),
                                WorksheetName = sourceHighlight.WorksheetName,
                                CellAddress = sourceHighlight.CellAddress,
                                AnchorName = !string.IsNullOrWhiteSpace(sourceHighlight.CellAddress)
                                    ? CysaFenCellLinkService.BuildAnchorName(snipId)
                                    : null,
                                Note = sourceHighlight.Note,
                                IsRedaction = sourceHighlight.IsRedaction,
                                ShowNoteOnImage = sourceHighlight.ShowNoteOnImage,
                                NoteTextColor = sourceHighlight.NoteTextColor,
                                NoteBackgroundColor = sourceHighlight.NoteBackgroundColor,
                                NoteFontSize = sourceHighlight.NoteFontSize,
                                IsNoteHighlight = sourceHighlight.IsNoteHighlight,
                                IsTableCellReferenceOverlay = sourceHighlight.IsTableCellReferenceOverlay,
                                LinkedTableRowCount = sourceHighlight.LinkedTableRowCount,
                                LinkedTableColumnCount = sourceHighlight.LinkedTableColumnCount
                            });
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Release(sheet);
            }
        }

        /// <summary>
        /// Walks every worksheet except the state sheets and turns each comment with a parseable
        /// "#snip:highlight:" tip into a highlight linked to that comment's cell. An exception on
        /// one sheet abandons the rest of that sheet but moves on to the next.
        /// </summary>
        private static bool TryImportComments(Excel.Workbook workbook, CysaFenWorkbookState state)
        {
            if (workbook == null)
            {
                return false;
            }

            bool imported = false;
            string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);

            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                Excel.Comments comments = null;

                try
                {
                    if (IsStateSheet(sheet?.Name))
                    {
                        continue;
                    }

                    comments = sheet.Comments;
                    int count = comments != null ? comments.Count : 0;
                    // Excel's Comments collection is 1-based, so indexing runs from 1 to Count
                    // inclusive.
                    for (int i = 1; i <= count; i++)
                    {
                        Excel.Comment comment = null;
                        Excel.Range range = null;

                        try
                        {
                            comment = comments.Item(i);
                            // A comment's Parent is the Range it is attached to, and that range
                            // supplies the linked cell address.
                            range = comment != null ? comment.Parent as Excel.Range : null;

                            string text = null;
                            try
                            {
                                // If reading the text throws, text stays null and the comment is
                                // skipped by the check below.
                                text = comment != null ? comment.Text(Type.Missing, Type.Missing, Type.Missing) : null;
                            }
                            catch
                            {
                            }

                            if (string.IsNullOrWhiteSpace(text) || range == null)
                            {
                                continue;
                            }

                            if (!TryExtractHighlightTip(text, out string tip))
                            {
                                continue;
                            }

                            // Tips without a usable image path or a non-empty rectangle are
                            // skipped; the page defaults to 1 and the color to a fixed default
                            // when they are missing.
                            if (!TryParseHighlightTip(tip, out string imagePath, out int page, out Rectangle rect, out Color highlightColor))
                            {
                                continue;
                            }

                            string address = null;
                            try
                            {
                                // With both absolute flags false, the address comes back in
                                // relative A1 form, such as "B7" rather than "$B$7".
                                address = range.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                            }
                            catch
                            {
                            }

                            string note = ExtractHumanNote(text);
                            string tableSnipEndpoint = null;
                            float[] normalizedBoundaries = null;
                            // The return value is ignored: when no table metadata is present, the
                            // out values stay null and the highlight gets no table endpoint and an
                            // empty boundary list. The one endpoint fills both SnipEndpoint and
                            // TableSnipEndpoint.
                            SnipTableCommentMetadata.TryExtractFromComment(text, out tableSnipEndpoint, out normalizedBoundaries);
                            CysaFenDocumentState document = FindOrAddDocument(state, imagePath, null, workbookKey);
                            string snipId = Guid.NewGuid().ToString("N");
                            MergeHighlight(
                                document,
                                new CysaFenHighlightState
                                {
                                    SnipId = snipId,
                                    Page = page,
                                    Rect = CysaFenRectState.FromRectangle(rect),
                                    Color = Utils.ToHex(highlightColor),
                                    SnipEndpoint = tableSnipEndpoint,
                                    TableSnipEndpoint = tableSnipEndpoint,
                                    NormalizedColumnBoundaries = normalizedBoundaries != null ? normalizedBoundaries.ToList() : new List<float>(),
                                    WorkbookPath = workbookKey,
                                    WorksheetName = sheet.Name,
                                    CellAddress = address,
                                    AnchorName = CysaFenCellLinkService.BuildAnchorName(snipId),
                                    Note = note
                                });
                            // Success is reported per merged highlight, so a workbook whose
                            // comments all fail to parse returns false.
                            imported = true;
                        }
                        finally
                        {
                            Release(range);
                            Release(comment);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    Release(comments);
                    Release(sheet);
                }
            }

            return imported;
        }

        /// <summary>
        /// Rewrites or deletes comments that contain "#snip:" and satisfy the matches predicate,
        /// using strip to produce the new text. State sheets are skipped, and errors are swallowed
        /// per comment and per sheet.
        /// </summary>
        private static void StripCysaFenComments(
            Excel.Workbook workbook,
            Func<string, bool> matches,
            Func<string, string> strip)
        {
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                Excel.Comments comments = null;

                try
                {
                    if (IsStateSheet(sheet?.Name))
                    {
                        continue;
                    }

                    comments = sheet.Comments;
                    int count = comments != null ? comments.Count : 0;
                    // Iterates from Count down to 1 because ClearComments removes a comment from
                    // the collection and shifts the items after it down. With 3 comments, clearing
                    // item 2 moves item 3 into slot 2, and walking backwards has already visited
                    // that slot, so no comment is skipped.
                    for (int i = count; i >= 1; i--)
                    {
                        Excel.Comment comment = null;
                        Excel.Range range = null;

                        try
                        {
                            comment = comments.Item(i);
                            range = comment != null ? comment.Parent as Excel.Range : null;

                            string text = null;
                            try
                            {
                                text = comment != null
                                    ? comment.Text(Type.Missing, Type.Missing, Type.Missing)
                                    : null;
                            }
                            catch
                            {
                            }

                            if (string.IsNullOrWhiteSpace(text))
                            {
                                continue;
                            }

                            // The cheap substring test runs first so the caller's predicate only
                            // sees comments that contain the marker at all.
                            if (text.IndexOf("#snip:", StringComparison.OrdinalIgnoreCase) < 0 || !matches(text))
                            {
                                continue;
                            }

                            string cleaned = strip(text);
                            // If nothing remains after stripping, the whole comment is removed
                            // rather than left empty.
                            if (string.IsNullOrWhiteSpace(cleaned))
                            {
                                try
                                {
                                    range?.ClearComments();
                                    continue;
                                }
                                catch
                                {
                                    continue;
                                }
                            }

                            try
                            {
                                // The text is replaced in place; if that call throws, the fallback
                                // below clears the comment and recreates it with the cleaned text.
                                comment.Text(cleaned);
                            }
                            catch
                            {
                                try
                                {
                                    range?.ClearComments();
                                    range?.AddComment(cleaned);
                                }
                                catch
                                {
                                }
                            }
                        }
                        finally
                        {
                            Release(range);
                            Release(comment);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    Release(comments);
                    Release(sheet);
                }
            }
        }

        /// <summary>
        /// Removes snip lines through StripLegacySnipLines, then drops every line containing ",
        /// p.", joins what remains with the platform newline and trims the result. If the snip pass
        /// leaves "Invoice.pdf, p. 2" and "Check total", the result is "Check total". Unlike
        /// ExtractHumanNote, this drops every line containing ", p.", not only the first.
        /// </summary>
        private static string StripCysaFenLines(string text)
        {
            string snipStripped = DocumentRemovalPlanner.StripLegacySnipLines(text);
            // An empty result goes straight back, and StripCysaFenComments then deletes the
            // comment.
            if (snipStripped.Length == 0)
            {
                return snipStripped;
            }

            var filtered = new List<string>();
            using (var reader = new StringReader(snipStripped))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.TrimStart();
                    if (trimmed.IndexOf(", p.", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    filtered.Add(line);
                }
            }

            return string.Join(Environment.NewLine, filtered).Trim();
        }

        /// <summary>
        /// Returns true at the first comment outside the state sheets that contains "#snip:".
        /// Returning from inside the try still runs the finally blocks, so the comment, the
        /// collection and the sheet are released.
        /// </summary>
        private static bool WorkbookHasCysaFenComments(Excel.Workbook workbook)
        {
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                Excel.Comments comments = null;

                try
                {
                    if (IsStateSheet(sheet?.Name))
                    {
                        continue;
                    }

                    comments = sheet.Comments;
                    int count = comments != null ? comments.Count : 0;
                    for (int i = 1; i <= count; i++)
                    {
                        Excel.Comment comment = null;

                        try
                        {
                            comment = comments.Item(i);
                            string text = null;

                            try
                            {
                                text = comment != null ? comment.Text(Type.Missing, Type.Missing, Type.Missing) : null;
                            }
                            catch
                            {
                            }

                            if (!string.IsNullOrWhiteSpace(text) &&
                                text.IndexOf("#snip:", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                        finally
                        {
                            Release(comment);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    Release(comments);
                    Release(sheet);
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for an existing document whose original or working path equals either given path.
        /// PathsEqual is false for blank values, so a null working path never matches anything. A
        /// new document gets a fresh GUID id and paths relative to the workbook's folder.
        /// </summary>
        private static CysaFenDocumentState FindOrAddDocument(CysaFenWorkbookState state, string originalPath, string workingPath, string workbookKey)
        {
            CysaFenDocumentState existing = state.Documents.FirstOrDefault(d =>
                PathsEqual(d.OriginalPath, originalPath) ||
                PathsEqual(d.WorkingPath, originalPath) ||
                PathsEqual(d.OriginalPath, workingPath) ||
                PathsEqual(d.WorkingPath, workingPath));

            if (existing != null)
            {
                return existing;
            }

            var document = new CysaFenDocumentState
            {
                DocumentId = Guid.NewGuid().ToString("N"),
                OriginalPath = originalPath,
                WorkingPath = workingPath,
                RelativeOriginalPath = MakeRelative(workbookKey, originalPath),
                RelativeWorkingPath = MakeRelative(workbookKey, workingPath)
            };

            state.Documents.Add(document);
            return document;
        }

        /// <summary>
        /// Two highlights are the same if their pages match, all four rectangle values match
        /// exactly, and their sheet and cell match case-insensitively, with null treated as empty.
        /// On a match, the existing highlight keeps its snip id and non-blank fields, fills only
        /// its blank fields from the incoming one, and ORs the boolean flags. For example, a
        /// comment and the viewer sheet both describing page 2 at (10,20,30,40) on Sheet1!B7 end up
        /// as one highlight.
        /// </summary>
        private static void MergeHighlight(CysaFenDocumentState document, CysaFenHighlightState incoming)
        {
            if (document == null || incoming == null)
            {
                return;
            }

            // A blank id is replaced first, because the anchor name below is derived from the snip
            // id.
            if (string.IsNullOrWhiteSpace(incoming.SnipId))
            {
                incoming.SnipId = Guid.NewGuid().ToString("N");
            }

            if (incoming.HasLinkedCell && string.IsNullOrWhiteSpace(incoming.AnchorName))
            {
                incoming.AnchorName = CysaFenCellLinkService.BuildAnchorName(incoming.SnipId);
            }

            CysaFenHighlightState existing = document.Highlights.FirstOrDefault(h =>
                h != null &&
                h.Page == incoming.Page &&
                h.Rect != null &&
                incoming.Rect != null &&
                h.Rect.X == incoming.Rect.X &&
                h.Rect.Y == incoming.Rect.Y &&
                h.Rect.Width == incoming.Rect.Width &&
                h.Rect.Height == incoming.Rect.Height &&
                string.Equals(h.WorksheetName ?? string.Empty, incoming.WorksheetName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(h.CellAddress ?? string.Empty, incoming.CellAddress ?? string.Empty, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                document.Highlights.Add(incoming);
                return;
            }

            if (string.IsNullOrWhiteSpace(existing.SnipEndpoint))
            {
                existing.SnipEndpoint = incoming.SnipEndpoint;
            }

            if (string.IsNullOrWhiteSpace(existing.TableSnipEndpoint))
            {
                existing.TableSnipEndpoint = incoming.TableSnipEndpoint;
            }

            // Boundaries are copied only when the existing list is null or empty. The incoming
            // list is assigned by reference, not copied.
            if (existing.NormalizedColumnBoundaries == null || existing.NormalizedColumnBoundaries.Count == 0)
            {
                if (incoming.NormalizedColumnBoundaries != null && incoming.NormalizedColumnBoundaries.Count > 0)
                {
                    existing.NormalizedColumnBoundaries = incoming.NormalizedColumnBoundaries;
                }
            }

            if (string.IsNullOrWhiteSpace(existing.Note))
            {
                existing.Note = incoming.Note;
            }

            if (string.IsNullOrWhiteSpace(existing.CellAddress))
            {
                existing.CellAddress = incoming.CellAddress;
            }

            if (string.IsNullOrWhiteSpace(existing.WorksheetName))
            {
                existing.WorksheetName = incoming.WorksheetName;
            }

            // The existing highlight may have just gained a cell address from the incoming one, so
            // its anchor name is re-derived from its own snip id.
            if (string.IsNullOrWhiteSpace(existing.AnchorName) && existing.HasLinkedCell)
            {
                existing.AnchorName = CysaFenCellLinkService.BuildAnchorName(existing.SnipId);
            }

            // Zero or negative row and column counts count as unset and are replaced by the
            // incoming counts.
            if (existing.LinkedTableRowCount <= 0)
            {
                existing.LinkedTableRowCount = incoming.LinkedTableRowCount;
            }

            if (existing.LinkedTableColumnCount <= 0)
            {
                existing.LinkedTableColumnCount = incoming.LinkedTableColumnCount;
            }

            // Flags only ever turn on during a merge: if either source marks the highlight, the
            // merged highlight keeps the mark.
            existing.IsTableCellReferenceOverlay = existing.IsTableCellReferenceOverlay || incoming.IsTableCellReferenceOverlay;
            existing.IsNoteHighlight = existing.IsNoteHighlight || incoming.IsNoteHighlight;
            existing.IsRedaction = existing.IsRedaction || incoming.IsRedaction;
            existing.IsSumSnip = existing.IsSumSnip || incoming.IsSumSnip;
        }

        /// <summary>
        /// Collects the trimmed, non-blank lines that come before the first "#snip:" or
        /// "#snipTable:" line, skipping only the first line containing ", p.". For example,
        /// "Report.pdf, p. 3", "  Verify tax  " and then a "#snip:" line yield "Verify tax".
        /// Returns null when no lines are left.
        /// </summary>
        private static string ExtractHumanNote(string commentText)
        {
            if (string.IsNullOrWhiteSpace(commentText))
            {
                return null;
            }

            var lines = new List<string>();
            using (var reader = new StringReader(commentText))
            {
                string line;
                bool seenHeader = false;

                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();

                    if (trimmed.StartsWith("#snip:", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    // This check is needed on its own: "#snipTable:" has a "T" where "#snip:" has
                    // its colon, so the previous test does not catch it.
                    if (trimmed.StartsWith("#snipTable:", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    if (!seenHeader && trimmed.IndexOf(", p.", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        seenHeader = true;
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(trimmed))
                    {
                        lines.Add(trimmed);
                    }
                }
            }

            return lines.Count == 0 ? null : string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Takes the text after the first "#snip:" anywhere in the comment, case-insensitively,
        /// trims it, and cuts it at the first line break. It succeeds only if that text starts with
        /// "highlight:", so a non-highlight first marker fails even when a later one would match.
        /// For example, "#snip: highlight:C:\a.png|2|10,20,30,40" gives the tip
        /// "highlight:C:\a.png|2|10,20,30,40".
        /// </summary>
        private static bool TryExtractHighlightTip(string commentText, out string tip)
        {
            tip = null;

            if (string.IsNullOrWhiteSpace(commentText))
            {
                return false;
            }

            const string marker = "#snip:";
            int markerIndex = commentText.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                return false;
            }

            string tail = commentText.Substring(markerIndex + marker.Length).Trim();
            int lineBreak = tail.IndexOfAny(new[] { '\r', '\n' });
            if (lineBreak >= 0)
            {
                tail = tail.Substring(0, lineBreak).Trim();
            }

            if (!tail.StartsWith("highlight:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            tip = tail;
            return true;
        }

        /// <summary>
        /// Splits the payload on '|' into image path, optional page, rectangle "x,y,w,h" and
        /// optional color. "highlight:C:\d.png|3|10,20,30,40" gives page 3 and rectangle
        /// (10,20,30,40), with the color read from the fourth field.
        /// "highlight:C:\d.png|10,20,30,40" has no page field, because the second field contains a
        /// comma, so the page stays 1 and the color is read from the third field.
        /// </summary>
        private static bool TryParseHighlightTip(
            string tip,
            out string imagePath,
            out int page,
            out Rectangle rect,
            out Color highlightColor)
        {
            imagePath = null;
            page = 1;
            rect = Rectangle.Empty;
            // Default color, used whenever the tip has no color field or it fails to parse.
            highlightColor = Color.FromArgb(255, 214, 102);

            if (string.IsNullOrWhiteSpace(tip) ||
                !tip.StartsWith("highlight:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string payload = tip.Substring("highlight:".Length);
            string[] parts = payload.Split('|');
            if (parts.Length < 1)
            {
                return false;
            }

            imagePath = parts[0];

            // next indexes the rectangle field: it is 1 when the page is absent and 2 when the
            // page is present, and the color field always follows it.
            int next = 1;
            if (parts.Length > 1 && !parts[1].Contains(",") && int.TryParse(parts[1], out int parsedPage))
            {
                page = Math.Max(1, parsedPage);
                next = 2;
            }

            if (parts.Length > next)
            {
                // Trailing slashes after the rectangle are tolerated. The rectangle is kept only
                // if all four integers parse.
                string[] rectParts = parts[next].TrimEnd('/').Split(',');
                if (rectParts.Length == 4 &&
                    int.TryParse(rectParts[0], out int x) &&
                    int.TryParse(rectParts[1], out int y) &&
                    int.TryParse(rectParts[2], out int width) &&
                    int.TryParse(rectParts[3], out int height))
                {
                    rect = new Rectangle(x, y, width, height);
                }
            }

            int colorIndex = next + 1;
            if (parts.Length > colorIndex && Utils.TryParseHex(parts[colorIndex], out Color parsedColor))
            {
                highlightColor = parsedColor;
            }

            // Success needs a non-blank path and a rectangle other than Rectangle.Empty, so
            // "0,0,0,0" fails just as an unparseable rectangle does.
            return !string.IsNullOrWhiteSpace(imagePath) && rect != Rectangle.Empty;
        }

        /// <summary>
        /// Returns the first worksheet whose name matches, case-insensitively, as a live COM object
        /// that the caller must pass to Release.
        /// </summary>
        private static Excel.Worksheet FindSheet(Excel.Workbook workbook, string name)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                try
                {
                    if (string.Equals(sheet?.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return sheet;
                    }
                }
                catch
                {
                    Release(sheet);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns Excel's DisplayAlerts off so that deleting the sheet raises no confirmation
        /// prompt, then restores the previous value. Each step is wrapped separately, so a failed
        /// delete still restores the setting; if the setting cannot be read, true is restored.
        /// </summary>
        private static void DeleteSheet(Excel.Workbook workbook, string name)
        {
            Excel.Worksheet sheet = FindSheet(workbook, name);
            if (sheet == null)
            {
                return;
            }

            try
            {
                bool previousDisplayAlerts = true;
                try { previousDisplayAlerts = workbook.Application.DisplayAlerts; } catch { }
                try { workbook.Application.DisplayAlerts = false; } catch { }
                try { sheet.Delete(); } catch { }
                try { workbook.Application.DisplayAlerts = previousDisplayAlerts; } catch { }
            }
            finally
            {
                Release(sheet);
            }
        }

        /// <summary>
        /// Besides the two legacy state sheets, "_embedded_sources" and "_embedded_payloads" are
        /// excluded, so the comment scans, imports and strips never touch their comments.
        /// </summary>
        private static bool IsStateSheet(string name)
        {
            return string.Equals(name, ViewerSheetName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, DocumentSheetName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "_embedded_sources", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "_embedded_payloads", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whitespace-only counts as blank, so a "   " primary value yields the secondary one.
        /// </summary>
        private static string Coalesce(string primary, string secondary)
        {
            return string.IsNullOrWhiteSpace(primary) ? secondary : primary;
        }

        /// <summary>
        /// Both paths go through GetFullPath, which resolves relative paths against the current
        /// directory and collapses ".." segments, and are then compared case-insensitively. If
        /// either path cannot be normalized, the trimmed raw strings are compared instead.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            try
            {
                string leftFull = Path.GetFullPath(left);
                string rightFull = Path.GetFullPath(right);
                return string.Equals(leftFull, rightFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns the path relative to the workbook's folder with forward slashes, or null when
        /// either input is blank, the workbook name has no folder, or the target is not an absolute
        /// URI.
        /// </summary>
        private static string MakeRelative(string workbookFullName, string absolutePath)
        {
            if (string.IsNullOrWhiteSpace(workbookFullName) || string.IsNullOrWhiteSpace(absolutePath))
            {
                return null;
            }

            try
            {
                string dir = Path.GetDirectoryName(workbookFullName);
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return null;
                }

                // The trailing separator makes Uri treat the base as a folder. Without it,
                // C:\Books would lose its last segment as if it were a file name, and
                // C:\Books\docs\x.pdf would come out as "Books/docs/x.pdf" instead of
                // "docs/x.pdf".
                var baseUri = new Uri(dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar);
                var targetUri = new Uri(absolutePath, UriKind.Absolute);
                // MakeRelativeUri percent-escapes characters such as spaces ("x%20y.pdf"), so the
                // result is unescaped back to "x y.pdf" before any backslashes become forward
                // slashes.
                return Uri.UnescapeDataString(baseUri.MakeRelativeUri(targetUri).ToString()).Replace('\\', '/');
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decrements the runtime callable wrapper's reference count. Nulls are ignored and
        /// exceptions are swallowed, so a failed release never escapes the finally blocks that call
        /// this.
        /// </summary>
        private static void Release(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Root object of the document-sheet JSON. The importer reads its Documents,
    /// CurrentDocumentIndex, CurrentPage and CreatedUtc.
    /// </summary>
    public sealed class DocumentStateSnapshot
    {
        public string SchemaVersion { get; set; } = "1.1";

        public string CreatedUtc { get; set; }

        /// <summary>
        /// Clamped to at least 0 on import.
        /// </summary>
        public int CurrentDocumentIndex { get; set; }

        /// <summary>
        /// Clamped to at least 1 on import.
        /// </summary>
        public int CurrentPage { get; set; }

        /// <summary>
        /// The initializer only applies when the key is missing; an explicit JSON null still
        /// produces null, which TryImportDocumentSheet checks for.
        /// </summary>
        public List<DocumentStateDocument> Documents { get; set; } = new List<DocumentStateDocument>();
    }
}
