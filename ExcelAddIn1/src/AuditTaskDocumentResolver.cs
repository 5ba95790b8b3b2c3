/*
 * Decides which documents loaded in the viewer belong to an audit task by comparing text tokens
 * with each document's display name, original path and working path. ResolveForTask gathers the
 * loaded documents. For sheet-scoped task types it matches tokens read from the task's mapped
 * worksheet range, falling back to the captured range, and then adds the task's document paths.
 * Other tasks take every loaded document or only the path matches. IsSameDocument tries exact
 * name, file name and base name equality, and for id-like tokens a boundary-aware search inside
 * the file name. TrySeedTaskRangeFromExcel fills a task's blank worksheet and range from the
 * active sheet so a later peek has an address to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ExcelAddIn1
{
    /// <summary>
    /// Resolves which loaded documents belong to an <see cref="AuditTask"/>.
    /// </summary>
    internal static class AuditTaskDocumentResolver
    {
        /// <summary>
        /// Separators that split one cell into several tokens, so a cell holding "A; B | C" yields
        /// three tokens. Newline, carriage return and tab are included so multi-line cells split
        /// too.
        /// </summary>
        private static readonly char[] MultiValueSeparators = new[] { ';', ',', '|', '\n', '\r', '\t' };
        /// <summary>
        /// A four-digit group joined by a dash, underscore or slash to at least two more digits, as
        /// a whole word, such as "2024-15" or "2024/007".
        /// </summary>
        private static readonly Regex InvoiceLikeId = new Regex(
            @"\b\d{4}[-_/]\d{2,}\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// "PO" with an optional dash or underscore and then digits, in any case, such as "po-17"
        /// or "PO123".
        /// </summary>
        private static readonly Regex PoLikeId = new Regex(
            @"\bPO[-_]?\d+\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Same shape as the PO pattern but with a "GRN" prefix, such as "GRN321" or "grn_8".
        /// </summary>
        private static readonly Regex GrnLikeId = new Regex(
            @"\bGRN[-_]?\d+\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Result of ResolveForTask. Documents holds each matched document once. SheetMatchedNames
        /// lists names found through the worksheet range, and ExtraNames lists names reached only
        /// through task paths. Both name lists stay empty for tasks that are not sheet-scoped.
        /// </summary>
        internal sealed class TaskDocumentScope
        {
            public List<DocumentEntry> Documents { get; } = new List<DocumentEntry>();
            public List<string> SheetMatchedNames { get; } = new List<string>();
            public List<string> ExtraNames { get; } = new List<string>();
        }

        /// <summary>
        /// True when the document identified by <paramref name="pathOrToken"/>
        /// matches this document's original path or working cache path.
        /// </summary>
        public static bool IsSameDocument(DocumentEntry document, string pathOrToken)
        {
            // A null document or a blank token never matches.
            if (document == null || string.IsNullOrWhiteSpace(pathOrToken))
            {
                return false;
            }

            // Surrounding quotes are stripped first, so a cell holding "report.pdf" in quotes
            // compares as report.pdf.
            string needle = NormalizeToken(pathOrToken);
            if (string.IsNullOrWhiteSpace(needle))
            {
                return false;
            }

            // Fast path: trimmed, case-insensitive whole-string equality with any of the three
            // stored names.
            if (NamesEqual(document.OriginalPath, needle) || NamesEqual(document.WorkingPath, needle) || NamesEqual(document.DisplayName, needle))
            {
                return true;
            }

            string needleFileName;
            string needleBase;
            // Reduces the needle to its last path segment and that segment without its extension.
            // For example, C:\in\Inv 12.pdf gives "Inv 12.pdf" and "Inv 12".
            TrySplitFileName(needle, out needleFileName, out needleBase);

            // Candidates are tried in order: display name, original path, working path, then the
            // file names of both paths.
            foreach (string candidate in EnumerateDocumentNameCandidates(document))
            {
                if (NamesEqual(candidate, needle))
                {
                    return true;
                }

                string candidateFileName;
                string candidateBase;
                TrySplitFileName(candidate, out candidateFileName, out candidateBase);

                // File-name equality lets a token written with another folder still match, for
                // example D:\x\a.pdf against a stored C:\y\a.pdf.
                if (!string.IsNullOrWhiteSpace(needleFileName) && NamesEqual(candidateFileName, needleFileName))
                {
                    return true;
                }

                // Base-name equality ignores extensions, so a token "a.xlsx" matches a document
                // stored as "a.pdf".
                if (!string.IsNullOrWhiteSpace(needleBase) && NamesEqual(candidateBase, needleBase))
                {
                    return true;
                }

                // Lets a bare token with no extension, such as invoice_12, match a candidate
                // invoice_12.pdf.
                if (!string.IsNullOrWhiteSpace(candidateBase) && NamesEqual(candidateBase, needle))
                {
                    return true;
                }

                // Matrix / list tokens: case_0054, GRN321, INV2026-120, AA005, …
                // These often appear in extracted text but not in the stored file name.
                if (TokenLooksLikeDocumentId(needle))
                {
                    // The search runs over the file-name part of the candidate, so folder names in
                    // a path cannot produce a hit.
                    string candidateHay = candidateFileName ?? candidate;
                    if (CandidateContainsIdToken(candidateHay, needle))
                    {
                        return true;
                    }
                }
            }

            // No candidate matched under any rule.
            return false;
        }

        /// <summary>
        /// Returns the same split tokens as EnumerateMatchTokens, not whole cell values.
        /// </summary>
        public static IEnumerable<string> EnumerateCellValues(ExcelAgentSelectedRangeSnapshot capturedRange)
        {
            return EnumerateMatchTokens(capturedRange);
        }

        /// <summary>
        /// Raw cell tokens from a frozen Excel range, including multi-value cells
        /// split on common separators (for example <c>case_0054; CAP CO-00481</c>
        /// becomes <c>case_0054</c> and <c>CAP CO-00481</c>).
        /// </summary>
        public static IEnumerable<string> EnumerateMatchTokens(ExcelAgentSelectedRangeSnapshot capturedRange)
        {
            // A null range, or a range with no rows, yields no tokens.
            if (capturedRange == null || capturedRange.Rows == null)
            {
                yield break;
            }

            foreach (ExcelAgentSelectedRow row in capturedRange.Rows)
            {
                if (row == null || row.Cells == null)
                {
                    continue;
                }

                foreach (ExcelAgentSelectedCell cell in row.Cells)
                {
                    // Null rows, null cells and blank cells contribute nothing.
                    if (cell == null || string.IsNullOrWhiteSpace(cell.Value))
                    {
                        continue;
                    }

                    foreach (string token in SplitCellTokens(cell.Value))
                    {
                        yield return token;
                    }
                }
            }
        }

        /// <summary>
        /// Tests every token against every loaded document, so one token can add several documents.
        /// Each document appears once, in the order in which a token first matched it.
        /// </summary>
        public static List<DocumentEntry> MatchFromFrozenRange(
            IEnumerable<DocumentEntry> loadedDocuments,
            ExcelAgentSelectedRangeSnapshot capturedRange)
        {
            // A null sequence becomes empty and null entries are dropped, so IsSameDocument never
            // sees a null document here.
            List<DocumentEntry> loaded = (loadedDocuments ?? Enumerable.Empty<DocumentEntry>()).Where(d => d != null).ToList();
            var matches = new List<DocumentEntry>();

            foreach (string token in EnumerateMatchTokens(capturedRange))
            {
                foreach (DocumentEntry document in loaded)
                {
                    // The Contains check keeps a document matched by several tokens from being
                    // added twice.
                    if (IsSameDocument(document, token) && !matches.Contains(document))
                    {
                        matches.Add(document);
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// Unlike MatchFromFrozenRange, each path adds at most one document: the first loaded
        /// document that matches it.
        /// </summary>
        public static List<DocumentEntry> MatchFromPaths(
            IEnumerable<DocumentEntry> loadedDocuments,
            IEnumerable<string> paths)
        {
            List<DocumentEntry> loaded = (loadedDocuments ?? Enumerable.Empty<DocumentEntry>()).Where(d => d != null).ToList();
            var matches = new List<DocumentEntry>();

            foreach (string path in paths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // Later loaded documents that match the same path are ignored.
                DocumentEntry document = loaded.FirstOrDefault(d => IsSameDocument(d, path));
                if (document != null && !matches.Contains(document))
                {
                    matches.Add(document);
                }
            }

            return matches;
        }

        /// <summary>
        /// Throws ArgumentNullException when the viewer or its DocumentManager is null; a null task
        /// or task type is allowed.
        /// </summary>
        public static TaskDocumentScope ResolveForTask(
            ImageViewerControl viewer,
            AuditTask task,
            AuditTaskTypeDefinition taskType,
            ExcelAgentSelectedRangeSnapshot capturedRange)
        {
            if (viewer == null || viewer.DocumentManager == null)
            {
                throw new ArgumentNullException(nameof(viewer));
            }

            var scope = new TaskDocumentScope();
            var loaded = new List<DocumentEntry>();
            // Copies the viewer's documents by index and skips null slots.
            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                DocumentEntry document = viewer.DocumentManager.GetDocument(i);
                if (document != null)
                {
                    loaded.Add(document);
                }
            }

            // A null task gives an empty path list, and blank paths are dropped before any
            // matching.
            var paths = (task?.DocumentPaths ?? new List<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToList();

            if (taskType != null && taskType.UsesSheetDocumentScope)
            {
                ExcelAgentSelectedRangeSnapshot frozenRange;
                // The task's own mapping is read fresh. If the task has no address, Excel is
                // unreachable or the read fails, the caller's captured range is used instead. A
                // null captured range then yields no sheet matches.
                if (!TryPeekNamedRange(taskType, task?.WorksheetName, task?.RangeAddress, out frozenRange) || frozenRange == null)
                {
                    frozenRange = capturedRange;
                }

                foreach (DocumentEntry document in MatchFromFrozenRange(loaded, frozenRange))
                {
                    scope.Documents.Add(document);
                    scope.SheetMatchedNames.Add(DisplayNameOf(document));
                }

                // Task paths add documents the sheet did not find. A name already in either list
                // is not listed again. The comparison is by display name, ignoring case, so two
                // distinct documents with the same name are listed once.
                foreach (DocumentEntry document in MatchFromPaths(loaded, paths))
                {
                    if (!scope.Documents.Contains(document))
                    {
                        scope.Documents.Add(document);
                    }

                    string displayName = DisplayNameOf(document);
                    if (!scope.SheetMatchedNames.Any(item => string.Equals(item, displayName, StringComparison.OrdinalIgnoreCase))
                        && !scope.ExtraNames.Any(item => string.Equals(item, displayName, StringComparison.OrdinalIgnoreCase)))
                    {
                        scope.ExtraNames.Add(displayName);
                    }
                }

                // Sheet-scoped task types return here and never take the all-documents branch,
                // even when UsesAllLoadedDocuments is set.
                return scope;
            }

            // With no task, or a task flagged to use all documents, every loaded document is in
            // scope.
            if (task == null || task.UsesAllLoadedDocuments)
            {
                scope.Documents.AddRange(loaded);
                return scope;
            }

            // Otherwise only documents matched by the task's paths are in scope.
            scope.Documents.AddRange(MatchFromPaths(loaded, paths));
            return scope;
        }

        /// <summary>
        /// Returns the display name, else the file name of the original path, else the raw original
        /// path if GetFileName throws. A null document gives null.
        /// </summary>
        public static string DisplayNameOf(DocumentEntry document)
        {
            if (document == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(document.DisplayName))
            {
                return document.DisplayName;
            }

            try
            {
                return Path.GetFileName(document.OriginalPath);
            }
            catch
            {
                return document.OriginalPath;
            }
        }

        /// <summary>
        /// Reads the task's mapped worksheet range without changing the active cell or selection.
        /// </summary>
        public static bool TryPeekNamedRange(
            AuditTaskTypeDefinition taskType,
            string worksheetName,
            string rangeAddress,
            out ExcelAgentSelectedRangeSnapshot snapshot)
        {
            // Both the worksheet name and the address are required. A blank value returns false
            // without touching Excel.
            snapshot = null;
            if (string.IsNullOrWhiteSpace(worksheetName) || string.IsNullOrWhiteSpace(rangeAddress))
            {
                return false;
            }

            // Without an Excel application there is nothing to read.
            Microsoft.Office.Interop.Excel.Application excel = ExcelAgentRuntimeBridge.GetExcelApplication();
            if (excel == null)
            {
                return false;
            }

            try
            {
                // expandToFilledRegion is false so a peek reads the mapped range as it stands.
                snapshot = ExcelAgentToolService.CaptureNamedRange(
                    excel,
                    worksheetName.Trim(),
                    rangeAddress.Trim(),
                    expandToFilledRegion: false);
                // Any exception from the capture is swallowed and reported as false, so
                // ResolveForTask falls back to the captured range instead of failing.
                return snapshot != null;
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// When a task has no mapped range yet, adopts the active sheet / used range unobtrusively.
        /// </summary>
        public static void TrySeedTaskRangeFromExcel(AuditTask task)
        {
            // Only blank fields are filled, so a task that already has both a worksheet and a
            // range is left unchanged.
            if (task == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(task.WorksheetName) && !string.IsNullOrWhiteSpace(task.RangeAddress))
            {
                return;
            }

            try
            {
                Microsoft.Office.Interop.Excel.Application excel = ExcelAgentRuntimeBridge.GetExcelApplication();
                // A chart sheet or other non-worksheet fails the cast, and then nothing is seeded.
                Microsoft.Office.Interop.Excel.Worksheet sheet = excel != null ? excel.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet : null;
                if (sheet == null)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(task.WorksheetName))
                {
                    // The sheet name is set even when the used range cannot be read, so a task can
                    // end up with a worksheet but no address.
                    task.WorksheetName = sheet.Name;
                }

                if (string.IsNullOrWhiteSpace(task.RangeAddress))
                {
                    // Reading UsedRange can throw; that case is treated as having no range.
                    Microsoft.Office.Interop.Excel.Range used = null;
                    try
                    {
                        used = sheet.UsedRange;
                    }
                    catch
                    {
                        used = null;
                    }

                    if (used != null)
                    {
                        // Stores a relative A1 address without dollar signs, such as A1:F40.
                        task.RangeAddress = used.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
                    }
                }
            }
            catch
            {
                // Best-effort only.
            }
        }

        /// <summary>
        /// Yields the trimmed full strings first, then the file names of both paths. The same text
        /// can appear more than once, for example when the display name equals the file name.
        /// GetFileName errors are suppressed so one bad path does not stop the enumeration.
        /// </summary>
        private static IEnumerable<string> EnumerateDocumentNameCandidates(DocumentEntry document)
        {
            if (document == null)
            {
                yield break;
            }

            if (!string.IsNullOrWhiteSpace(document.DisplayName))
            {
                yield return document.DisplayName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(document.OriginalPath))
            {
                yield return document.OriginalPath.Trim();
            }

            if (!string.IsNullOrWhiteSpace(document.WorkingPath))
            {
                yield return document.WorkingPath.Trim();
            }

            string originalFile = null;
            string workingFile = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(document.OriginalPath))
                {
                    originalFile = Path.GetFileName(document.OriginalPath);
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(document.WorkingPath))
                {
                    workingFile = Path.GetFileName(document.WorkingPath);
                }
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(originalFile))
            {
                yield return originalFile;
            }

            if (!string.IsNullOrWhiteSpace(workingFile))
            {
                yield return workingFile;
            }
        }

        /// <summary>
        /// Unquotes the whole value, then splits it and unquotes each piece. For a value holding
        /// "A" in double quotes, a semicolon and 'B' in single quotes, the outer ends differ so
        /// nothing is stripped at first; the pieces then become A and B.
        /// </summary>
        private static IEnumerable<string> SplitCellTokens(string raw)
        {
            string normalized = NormalizeToken(raw);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                yield break;
            }

            if (normalized.IndexOfAny(MultiValueSeparators) < 0)
            {
                yield return normalized;
                yield break;
            }

            foreach (string part in normalized.Split(MultiValueSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                string piece = NormalizeToken(part);
                if (!string.IsNullOrWhiteSpace(piece))
                {
                    yield return piece;
                }
            }
        }

        /// <summary>
        /// Trims, removes one matching pair of surrounding double or single quotes, then trims
        /// again. Only one pair is removed, so nested quotes keep the inner pair. Blank input gives
        /// an empty string.
        /// </summary>
        private static string NormalizeToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string text = value.Trim();
            if (text.Length >= 2)
            {
                char first = text[0];
                char last = text[text.Length - 1];
                if ((first == '"' && last == '"') || (first == '\'' && last == '\''))
                {
                    text = text.Substring(1, text.Length - 2).Trim();
                }
            }

            return text;
        }

        /// <summary>
        /// If the path functions throw, for example on invalid path characters, both outputs fall
        /// back to the trimmed value, so the base name keeps any extension.
        /// </summary>
        private static void TrySplitFileName(string value, out string fileName, out string baseName)
        {
            fileName = null;
            baseName = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            try
            {
                fileName = Path.GetFileName(value.Trim());
                baseName = Path.GetFileNameWithoutExtension(fileName);
            }
            catch
            {
                fileName = value.Trim();
                baseName = fileName;
            }
        }

        /// <summary>
        /// A blank value on either side never counts as equal, so two empty names do not match.
        /// </summary>
        private static bool NamesEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when <paramref name="token"/> looks like a document identifier
        /// worth testing against a filename substring (for example <c>case_0054</c>,
        /// <c>GRN321</c>, <c>AA005</c>, <c>INV2026-120</c>).
        /// </summary>
        private static bool TokenLooksLikeDocumentId(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            // Ignore short labels / currency fragments / generic row titles.
            if (token.Length < 4)
            {
                // Tokens shorter than four characters never use the substring search.
                return false;
            }

            // Runs of at least four digits joined only by dashes, underscores or slashes, such as
            // 2024-0017.
            if (LooksLikeNumericId(token))
            {
                return true;
            }

            // Any PO, GRN or invoice-style fragment anywhere in the token qualifies.
            if (PoLikeId.IsMatch(token) || GrnLikeId.IsMatch(token) || InvoiceLikeId.IsMatch(token))
            {
                return true;
            }

            // Matrix ids often include underscores, dots, or mixed alnum (case_0054, AA005).
            if (token.IndexOf('.') >= 0 || token.IndexOf('_') >= 0)
            {
                // Any dot or underscore qualifies, so file-name-like tokens such as report.pdf
                // also qualify.
                return true;
            }

            // Mixed letters and digits, such as AA005, qualify. A plain word such as Total has no
            // digit and returns false.
            return token.Any(char.IsLetter) && token.Any(char.IsDigit);
        }

        /// <summary>
        /// Needs at least four digits and nothing but digits, dashes, underscores or slashes.
        /// "12-34" qualifies, but "123" and "12a34" do not.
        /// </summary>
        private static bool LooksLikeNumericId(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            int digitCount = token.Count(char.IsDigit);
            if (digitCount < 4)
            {
                return false;
            }

            return token.All(ch => char.IsDigit(ch) || ch == '-' || ch == '_' || ch == '/');
        }

        /// <summary>
        /// Looks for the token as a whole unit inside the candidate's base name. Checks run in
        /// order: exact segment, punctuation-free segment, then a word-boundary substring search.
        /// </summary>
        private static bool CandidateContainsIdToken(string candidate, string token)
        {
            if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            string haystack = candidate;
            try
            {
                // The extension is removed so a token cannot match against it.
                haystack = Path.GetFileNameWithoutExtension(candidate) ?? candidate;
            }
            catch
            {
                haystack = candidate;
            }

            // Cheap rejection: if neither the raw nor the punctuation-free substring is present,
            // none of the checks below can succeed.
            string compactToken = CompactId(token);
            // The token is kept only if the raw token or its punctuation-free form occurs in the
            // haystack.
            if (haystack.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0
                && (compactToken.Length == 0 || CompactId(haystack).IndexOf(compactToken, StringComparison.OrdinalIgnoreCase) < 0))
            {
                return false;
            }

            // Prefer token-boundary splits on underscores / dots / spaces so "case_0054"
            // still matches if normalization shifts internal characters.
            string[] segments = haystack.Split(new[] { '_', '.', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Segments come from splitting on underscores, dots, spaces and slashes. A segment
            // equal to the token matches.
            foreach (string segment in segments)
            {
                if (string.Equals(segment, token, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Compares punctuation-free forms, so a token GRN-321 matches a segment GRN321 because
            // both become GRN321.
            string loose = CompactId(token);
            foreach (string segment in segments)
            {
                if (string.Equals(CompactId(segment), loose, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Scans every occurrence for word boundaries. For haystack Scan_case_0054 and token
            // case_0054, the hit at index 5 has '_' before it and ends at the string end, so it
            // matches.
            int index = 0;
            while (index < haystack.Length)
            {
                int hit = haystack.IndexOf(token, index, StringComparison.OrdinalIgnoreCase);
                if (hit < 0)
                {
                    break;
                }

                bool leftBoundary = hit == 0 || !char.IsLetterOrDigit(haystack[hit - 1]);
                int end = hit + token.Length;
                bool rightBoundary = end >= haystack.Length || !char.IsLetterOrDigit(haystack[end]);
                if (leftBoundary && rightBoundary)
                {
                    return true;
                }

                // Advances by one character so overlapping occurrences are also tried.
                index = hit + 1;
            }

            // A token found only inside a longer alphanumeric run is rejected. For example, AA005
            // in AA0051 fails because '1' follows the hit.
            return false;
        }

        /// <summary>
        /// Keeps only letters and digits, so INV-2026/120 becomes INV2026120.
        /// </summary>
        private static string CompactId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value.Where(ch => char.IsLetterOrDigit(ch)).ToArray());
        }
    }
}
