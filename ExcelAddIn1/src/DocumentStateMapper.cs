/*
 * Converts between live document objects and a serializable workbook state snapshot, and adds path
 * and A1 cell-address helpers plus immutable record types for document references. Capture walks
 * each live DocumentEntry. It reuses a previous snapshot's document id when any original or
 * working path matches, records workbook-relative paths and a SHA-256 of the original file, and
 * copies kept pages, non-search highlights (keeping review data by SnipId) and multi-document
 * regions. Apply goes the other way: it resolves each snapshot document to a path, finds it in the
 * DocumentManager, applies kept pages, adds any missing table anchors and replaces the highlights.
 * Documents must already be loaded in the manager before Apply; GetDocumentPaths and
 * ResolveDocumentPath give the paths to open first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ExcelAddIn1
{
    /// <summary>
    /// Converts live <see cref="DocumentEntry"/> objects to/from the
    /// <see cref="CysaFenWorkbookState"/> snapshot. This is the only layer
    /// that may bridge the two representations, so the migration can move the
    /// persistence boundary without rewriting detection/task code.
    /// </summary>
    public sealed class DocumentStateMapper
    {
        /// <summary>
        /// Builds a new snapshot from the live documents; previousState supplies the creation time,
        /// document-pack settings, stable document ids and review data, so passing the last saved
        /// state keeps those values across saves. The live HighlightEntry objects are changed along
        /// the way: they get a SnipId, an anchor name and a workbook path where these were missing.
        /// </summary>
        public CysaFenWorkbookState Capture(
            IEnumerable<DocumentEntry> documents,
            int currentDocumentIndex,
            int currentPage,
            string workbookFullName = null,
            CysaFenWorkbookState previousState = null)
        {
            // CreatedUtc is carried over from previousState while UpdatedUtc is always now, both
            // in the round-trip "O" format. The indices are clamped: a document index of -1
            // becomes 0 and a page of 0 becomes 1, because pages here are 1-based.
            var state = new CysaFenWorkbookState
            {
                SchemaVersionValue = "2.0",
                CreatedUtc = previousState?.CreatedUtc ?? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                UpdatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                CurrentDocumentIndex = Math.Max(0, currentDocumentIndex),
                CurrentPage = Math.Max(1, currentPage),
                DocumentPackMode = previousState?.DocumentPackMode ?? false,
                DocumentPackFolder = previousState?.DocumentPackFolder
            };

            // A null document list still yields a valid, empty snapshot with the header fields
            // set.
            if (documents == null)
            {
                return state;
            }

            foreach (DocumentEntry document in documents)
            {
                if (document == null)
                {
                    continue;
                }

                // A document keeps its old id if any pairing of its original or working path with
                // a previous document's original or working path matches. This covers a document
                // whose working copy became the recorded original, or the reverse. The first match
                // wins; when none matches, a new 32-hex-digit GUID is issued.
                string existingDocumentId = previousState?.Documents?.FirstOrDefault(d =>
                    d != null && (PathsEqual(d.OriginalPath, document.OriginalPath) ||
                                  PathsEqual(d.WorkingPath, document.WorkingPath) ||
                                  PathsEqual(d.OriginalPath, document.WorkingPath) ||
                                  PathsEqual(d.WorkingPath, document.OriginalPath)))?.DocumentId;

                // Relative paths are stored next to the absolute ones so ResolveDocumentPath can
                // find the files after the workbook folder moves. The hash is taken from the
                // original file, not the working copy, and is null when that file is missing or
                // unreadable.
                var documentState = new CysaFenDocumentState
                {
                    DocumentId = string.IsNullOrWhiteSpace(existingDocumentId)
                        ? Guid.NewGuid().ToString("N")
                        : existingDocumentId,
                    OriginalPath = document.OriginalPath,
                    RelativeOriginalPath = MakeRelativeToWorkbook(workbookFullName, document.OriginalPath),
                    WorkingPath = document.WorkingPath,
                    RelativeWorkingPath = MakeRelativeToWorkbook(workbookFullName, document.WorkingPath),
                    OwnsWorkingPath = document.OwnsWorkingPath,
                    Type = document.Type,
                    PageCount = document.PageCount,
                    TemplateId = "default_template",
                    TemplateVersion = "v1",
                    SourceSha256 = ComputeFileSha256(document.OriginalPath)
                };

                // Maps each displayed page to its source page number, bounded by both PageCount
                // and the list length; a non-positive entry falls back to the 1-based position.
                // Example: PageSourceNumbers [3, 0, 7] with PageCount 2 gives [3, 2].
                if (document.PageSourceNumbers != null && document.PageSourceNumbers.Count > 0)
                {
                    for (int i = 0; i < document.PageCount && i < document.PageSourceNumbers.Count; i++)
                    {
                        int sourcePage = document.PageSourceNumbers[i];
                        documentState.KeptPageNumbers.Add(sourcePage > 0 ? sourcePage : i + 1);
                    }
                }

                if (document.Highlights != null)
                {
                    foreach (HighlightEntry highlight in document.Highlights)
                    {
                        // Search highlights are transient and are never persisted.
                        if (highlight == null || highlight.IsSearchHighlight)
                        {
                            continue;
                        }

                        // The SnipId must exist before the next step, because the anchor name is
                        // built from it and review data is matched by it.
                        highlight.EnsureSnipId();
                        if (highlight.HasLinkedCell &&
                            !highlight.IsTableCellReferenceOverlay &&
                            string.IsNullOrWhiteSpace(highlight.AnchorName))
                        {
                            highlight.AnchorName = CysaFenCellLinkService.BuildAnchorName(highlight.SnipId);
                        }

                        // Table cell-reference overlays never carry an anchor name, even if one
                        // was set earlier; the visible table snip holds the anchor instead.
                        if (highlight.IsTableCellReferenceOverlay)
                        {
                            highlight.AnchorName = null;
                        }
                        if (string.IsNullOrWhiteSpace(highlight.WorkbookPath))
                        {
                            highlight.WorkbookPath = workbookFullName;
                        }

                        var snapshot = CysaFenHighlightState.FromHighlightEntry(highlight);
                        // Must run after FromHighlightEntry so that the carried-over review fields
                        // overwrite whatever the live entry produced.
                        PreserveReviewFromPrevious(snapshot, previousState);
                        documentState.Highlights.Add(snapshot);
                    }
                }

                if (document.MultiDocExtractRegions != null)
                {
                    foreach (MultiDocExtractRegion region in document.MultiDocExtractRegions)
                    {
                        if (region == null)
                        {
                            continue;
                        }

                        // Regions are copied field by field, with the normalized rectangle
                        // flattened to X, Y, Width and Height.
                        documentState.MultiDocExtractRegions.Add(new CysaFenMultiDocRegionState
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

                state.Documents.Add(documentState);
            }

            return state;
        }

        /// <summary>
        /// Replays a snapshot onto live documents: for each document in the
        /// snapshot, find its counterpart in the manager, apply its kept
        /// pages, and replace its highlight set with the snapshot's.
        /// </summary>
        public void Apply(
            CysaFenWorkbookState snapshot,
            DocumentManager documentManager,
            string workbookFullName = null)
        {
            // Nothing happens when the manager has no documents, because a snapshot entry can only
            // be applied to a document that is already loaded.
            if (snapshot?.Documents == null || documentManager == null || documentManager.Count == 0)
            {
                return;
            }

            foreach (CysaFenDocumentState documentState in snapshot.Documents)
            {
                if (documentState == null)
                {
                    continue;
                }

                // The lookup uses the resolved path, which may point at a file that does not
                // exist; in that case GetDocumentIndex is expected to return a negative index and
                // the entry is skipped.
                string lookupPath = ResolveDocumentPath(documentState, workbookFullName);
                if (string.IsNullOrWhiteSpace(lookupPath))
                {
                    continue;
                }

                int documentIndex = documentManager.GetDocumentIndex(lookupPath);
                if (documentIndex < 0)
                {
                    continue;
                }

                DocumentEntry document = documentManager.GetDocument(documentIndex);
                if (document == null)
                {
                    continue;
                }

                if (documentState.KeptPageNumbers != null && documentState.KeptPageNumbers.Count > 0)
                {
                    // Kept pages are applied before the highlights are rebuilt. An empty list
                    // leaves the document's current pages as they are.
                    documentManager.ApplyKeptPageNumbers(document, documentState.KeptPageNumbers);
                }

                // This inserts synthetic anchors into the snapshot object itself, so calling Apply
                // also changes the snapshot it was given.
                EnsureVisibleTableAnchors(documentState);

                // The live highlights are replaced, not merged: any highlight not in the snapshot,
                // including search highlights, is gone after this.
                document.Highlights.Clear();
                foreach (CysaFenHighlightState highlightState in documentState.Highlights ?? new List<CysaFenHighlightState>())
                {
                    // Entries without a rectangle cannot be drawn and are dropped.
                    if (highlightState?.Rect == null)
                    {
                        continue;
                    }

                    HighlightEntry highlight = highlightState.ToHighlightEntry();
                    // Restores the note flag for entries saved without it. An entry is treated as
                    // a note when it has note text, no worksheet or cell link, and exactly the
                    // note color (compared by ARGB value).
                    if (!highlight.IsNoteHighlight &&
                        !string.IsNullOrWhiteSpace(highlight.Note) &&
                        string.IsNullOrWhiteSpace(highlight.WorksheetName) &&
                        string.IsNullOrWhiteSpace(highlight.CellAddress) &&
                        highlight.Color.ToArgb() == SnipColors.Note.ToArgb())
                    {
                        highlight.IsNoteHighlight = true;
                    }

                    document.Highlights.Add(highlight);
                }

                // The snapshot's MultiDocExtractRegions are not replayed here;
                // clear any regions left on the live entry.
                document.SetMultiDocExtractRegions(null);
            }
        }

        /// <summary>
        /// Resolved absolute paths the snapshot's documents point at, for
        /// callers that need to open/locate them before <see cref="Apply"/>.
        /// </summary>
        public IList<string> GetDocumentPaths(CysaFenWorkbookState snapshot, string workbookFullName = null)
        {
            // Order follows the snapshot and duplicates are removed case-insensitively, so two
            // entries resolving to the same file yield one path.
            var paths = new List<string>();
            if (snapshot?.Documents == null)
            {
                return paths;
            }

            foreach (CysaFenDocumentState documentState in snapshot.Documents)
            {
                string resolved = ResolveDocumentPath(documentState, workbookFullName);
                if (!string.IsNullOrWhiteSpace(resolved) &&
                    !paths.Any(p => string.Equals(p, resolved, StringComparison.OrdinalIgnoreCase)))
                {
                    paths.Add(resolved);
                }
            }

            return paths;
        }

        /// <summary>
        /// Resolves a snapshot document to an existing absolute path: prefer
        /// the workbook-relative path (works for a moved document pack),
        /// then the absolute paths recorded at save time, then -- if none
        /// exist -- the first candidate.
        /// </summary>
        public static string ResolveDocumentPath(CysaFenDocumentState state, string workbookFullName)
        {
            // The result can be a path to a missing file, because the first candidate is returned
            // when none exists; callers that need the file must check for it. A null state returns
            // null.
            if (state == null)
            {
                return null;
            }

            var candidates = new List<string>();
            string workbookDirectory = null;
            if (!string.IsNullOrWhiteSpace(workbookFullName))
            {
                // GetDirectoryName can throw on malformed names, and this is treated as "no
                // workbook directory", so only the absolute paths are tried.
                try { workbookDirectory = Path.GetDirectoryName(workbookFullName); }
                catch { workbookDirectory = null; }
            }

            if (!string.IsNullOrWhiteSpace(workbookDirectory))
            {
                string relOriginal = ResolveRelative(workbookDirectory, state.RelativeOriginalPath);
                if (!string.IsNullOrWhiteSpace(relOriginal)) candidates.Add(relOriginal);
                string relWorking = ResolveRelative(workbookDirectory, state.RelativeWorkingPath);
                if (!string.IsNullOrWhiteSpace(relWorking)) candidates.Add(relWorking);
            }

            if (!string.IsNullOrWhiteSpace(state.OriginalPath)) candidates.Add(state.OriginalPath);
            if (!string.IsNullOrWhiteSpace(state.WorkingPath)) candidates.Add(state.WorkingPath);

            // File.Exists can throw on some malformed paths; such a candidate is skipped and the
            // next one is tried.
            foreach (string candidate in candidates)
            {
                try
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                    // Ignore invalid candidates and continue fallback resolution.
                }
            }

            return candidates.Count > 0 ? candidates[0] : null;
        }

        private static string ResolveRelative(string workbookDirectory, string relativePath)
        {
            // Forwards to the shared helper so that saving and loading use the same rules for
            // '/'-separated relative paths.
            return DocumentPathIdentity.ResolveRelative(workbookDirectory, relativePath);
        }

        /// <summary>
        /// Produces a '/'-separated path relative to the workbook's folder, or null when either
        /// input is blank or a path cannot be parsed. Example: workbook C:\w\book.xlsx and document
        /// C:\w\docs\a b.pdf give "docs/a b.pdf"; document C:\other\x.pdf gives "../other/x.pdf".
        /// </summary>
        private static string MakeRelativeToWorkbook(string workbookFullName, string absolutePath)
        {
            if (string.IsNullOrWhiteSpace(workbookFullName) ||
                string.IsNullOrWhiteSpace(absolutePath))
            {
                return null;
            }

            string workbookDirectory;
            try { workbookDirectory = Path.GetDirectoryName(workbookFullName); }
            catch { return null; }
            if (string.IsNullOrWhiteSpace(workbookDirectory))
            {
                return null;
            }

            try
            {
                // The trailing separator matters: without it Uri treats the last folder as a file
                // name and computes the relative path from its parent.
                var dirUri = new Uri(AppendDirectorySeparator(workbookDirectory), UriKind.Absolute);
                var fileUri = new Uri(absolutePath, UriKind.Absolute);
                // MakeRelativeUri escapes characters such as spaces as %20; unescaping turns them
                // back into the plain file-name characters that ResolveRelative expects.
                return Uri.UnescapeDataString(dirUri.MakeRelativeUri(fileUri).ToString()).Replace('\\', '/');
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Adds the platform separator only when it is missing, so "C:\w" and "C:\w\" both become
        /// "C:\w\". A blank input is returned as it is.
        /// </summary>
        private static string AppendDirectorySeparator(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? path
                : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Returns the 64-character lowercase hex SHA-256 of the file contents, or null for a blank
        /// or missing path or any read error. The hash is not compared anywhere in this class; it
        /// is only recorded in the snapshot.
        /// </summary>
        private static string ComputeFileSha256(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            try
            {
                using (FileStream stream = File.OpenRead(filePath))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(stream);
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash)
                    {
                        // "x2" writes each byte as two lowercase hex digits, so 32 bytes become 64
                        // characters.
                        sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                    }

                    return sb.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Blank paths never match anything, so two documents without a working path are not
        /// treated as the same document. Full-path normalization makes "C:\w\.\a.pdf" equal to
        /// "c:\W\a.pdf".
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            try
            {
                return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // When GetFullPath throws, it falls back to a trimmed, case-insensitive text
                // comparison.
                return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// VERI-CRT-4 / VERI-HIGH-3: exports often marked table snips with
        /// worksheet name but no cell address and no AnchorName (cells can be written later).
        /// When table-ref overlays exist without a visible overlay, synthesize one from their union,
        /// anchored at the top-left cell address of the overlays where one is known.
        /// </summary>
        internal static void EnsureVisibleTableAnchors(CysaFenDocumentState document)
        {
            // Only overlays with a positive width and height take part; a group whose sheet
            // already has a visible highlight over the union gets no anchor.
            if (document?.Highlights == null || document.Highlights.Count == 0)
            {
                return;
            }

            var overlays = document.Highlights
                .Where(h => h != null &&
                            h.IsTableCellReferenceOverlay &&
                            h.Rect != null && h.Rect.Width > 0 && h.Rect.Height > 0)
                .ToList();
            if (overlays.Count == 0)
            {
                return;
            }

            // Groups by trimmed worksheet name and page, with pages below 1 counted as page 1, so
            // " Sheet1" and "Sheet1" overlays on the same page form one group.
            IEnumerable<IGrouping<(string ws, int page), CysaFenHighlightState>> groups =
                overlays.GroupBy(h => (ws: (h.WorksheetName ?? string.Empty).Trim(), page: Math.Max(1, h.Page)));
            foreach (IGrouping<(string ws, int page), CysaFenHighlightState> group in groups)
            {
                List<CysaFenHighlightState> members = group.ToList();
                CysaFenRectState union = UnionTableRects(members);
                if (union.Width <= 0 || union.Height <= 0)
                {
                    continue;
                }

                // When the group has a non-empty sheet name, an anchor inserted here carries that
                // name, page and union rectangle, so a later call finds it here and does not add a
                // second one.
                if (HasVisibleTableAnchor(document.Highlights, group.Key.ws, group.Key.page, union))
                {
                    continue;
                }

                CysaFenHighlightState basis = members[0];
                // Prefers the smallest row and then the smallest column among parsable addresses;
                // when none parse, it falls back to the first overlay's raw address, which may be
                // null.
                string anchorAddress = TryPickTopLeftCellAddress(members) ?? basis.CellAddress;
                // Despite the name, this is the number of distinct positive row numbers among the
                // overlays. Rows 5, 5 and 6 give 2. When none parse, DefaultIfEmpty supplies a
                // single 0, so the count is 1.
                int minRow = members
                    .Select(h => ParseRow(h.CellAddress))
                    .Where(r => r > 0)
                    .DefaultIfEmpty(0)
                    .Distinct()
                    .Count();
                // Counted the same way from column letters: B5, C5 and B6 give 2 distinct columns,
                // and no parsable address gives 1.
                int minCol = members
                    .Select(h => ParseColumnIndex(h.CellAddress))
                    .Where(c => c > 0)
                    .DefaultIfEmpty(0)
                    .Distinct()
                    .Count();

                string snipId = Guid.NewGuid().ToString("N");
                // The anchor copies its sheet, workbook and endpoint settings from the first
                // overlay. The endpoint falls back to "/detect_table" when neither endpoint on the
                // basis is set, and an anchor name is only assigned when a cell address is known.
                // The boundary list is copied so the anchor does not share the overlay's list.
                var anchor = new CysaFenHighlightState
                {
                    SnipId = snipId,
                    Page = group.Key.page,
                    Rect = union,
                    Color = string.IsNullOrWhiteSpace(basis.Color) ? Utils.ToHex(SnipColors.Table) : basis.Color,
                    SnipEndpoint = FirstNonEmpty(basis.SnipEndpoint, basis.TableSnipEndpoint, "/detect_table"),
                    TableSnipEndpoint = FirstNonEmpty(basis.TableSnipEndpoint, basis.SnipEndpoint, "/detect_table"),
                    WorkbookPath = basis.WorkbookPath,
                    WorksheetName = string.IsNullOrWhiteSpace(group.Key.ws) ? basis.WorksheetName : group.Key.ws,
                    WorksheetCodeName = basis.WorksheetCodeName,
                    CellAddress = anchorAddress,
                    AnchorName = !string.IsNullOrWhiteSpace(anchorAddress)
                        ? CysaFenCellLinkService.BuildAnchorName(snipId)
                        : null,
                    IsTableCellReferenceOverlay = false,
                    LinkedTableRowCount = minRow,
                    LinkedTableColumnCount = minCol,
                    NormalizedColumnBoundaries = basis.NormalizedColumnBoundaries != null
                        ? new List<float>(basis.NormalizedColumnBoundaries)
                        : new List<float>(),
                    NormalizedColumnSeparators = TableColumnSeparatorGeometry.Clone(basis.NormalizedColumnSeparators)
                };
                // Each anchor goes to index 0, so with several groups the anchor added last ends
                // up first.
                document.Highlights.Insert(0, anchor);
            }
        }

        /// <summary>
        /// True when the sheet already has a visible (non-overlay) rect overlapping the union — no synthetic needed.
        /// </summary>
        private static bool HasVisibleTableAnchor(
            IEnumerable<CysaFenHighlightState> highlights,
            string worksheetName,
            int page,
            CysaFenRectState union)
        {
            // The area is computed in long so large pixel rectangles cannot overflow int. Max(1,
            // …) keeps the later half-area comparison meaningful for degenerate unions.
            long unionArea = Math.Max(1, (long)union.Width * union.Height);
            foreach (CysaFenHighlightState h in highlights ?? Enumerable.Empty<CysaFenHighlightState>())
            {
                if (h == null || h.IsTableCellReferenceOverlay || h.Rect == null)
                {
                    continue;
                }

                if (h.Page != page)
                {
                    continue;
                }

                // A highlight on the same sheet counts as soon as it overlaps the union, whatever
                // its size. Names are compared case-insensitively and null counts as empty.
                bool sameSheet = string.Equals(
                    h.WorksheetName ?? string.Empty,
                    worksheetName ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase);
                bool unnamed = string.IsNullOrWhiteSpace(h.WorksheetName) && string.IsNullOrWhiteSpace(h.CellAddress);
                if (sameSheet)
                {
                    if (!RectsOverlapOrContain(h.Rect, union))
                    {
                        continue;
                    }

                    return true;
                }

                if (unnamed)
                {
                    // A highlight with no sheet and no cell counts only if it covers at least half
                    // the union's area and overlaps it. Example: a 100x50 union (area 5000, half
                    // 2500) is covered by an unnamed 60x50 highlight (3000) that overlaps it, but
                    // not by a 40x50 one (2000).
                    long hArea = Math.Max(0, (long)h.Rect.Width * h.Rect.Height);
                    if (hArea >= unionArea / 2 && RectsOverlapOrContain(h.Rect, union))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the bounding box of all the rectangles. Example: (10,10,20,5) and (15,20,10,10)
        /// give X 10, Y 10, Width 20, Height 20. Width and height are at least 1 for any non-empty
        /// input.
        /// </summary>
        private static CysaFenRectState UnionTableRects(IList<CysaFenHighlightState> highlights)
        {
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (CysaFenHighlightState h in highlights)
            {
                CysaFenRectState r = h.Rect;
                minX = Math.Min(minX, r.X);
                minY = Math.Min(minY, r.Y);
                maxX = Math.Max(maxX, r.X + r.Width);
                maxY = Math.Max(maxY, r.Y + r.Height);
            }

            // No input rectangles leaves the sentinels unchanged, so a freshly constructed
            // rectangle is returned.
            if (minX == int.MaxValue)
            {
                return new CysaFenRectState();
            }

            return new CysaFenRectState
            {
                X = minX,
                Y = minY,
                Width = Math.Max(1, maxX - minX),
                Height = Math.Max(1, maxY - minY)
            };
        }

        private static bool RectsOverlapOrContain(CysaFenRectState a, CysaFenRectState b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            // Zero or negative sizes never overlap. System.Drawing's IntersectsWith uses strict
            // comparisons, so rectangles that only share an edge do not count as overlapping.
            System.Drawing.Rectangle ra = a.ToRectangle();
            System.Drawing.Rectangle rb = b.ToRectangle();
            if (ra.Width <= 0 || ra.Height <= 0 || rb.Width <= 0 || rb.Height <= 0)
            {
                return false;
            }

            if (ra.Contains(rb) || rb.Contains(ra))
            {
                return true;
            }

            return ra.IntersectsWith(rb);
        }

        private static string TryPickTopLeftCellAddress(IList<CysaFenHighlightState> overlays)
        {
            string best = null;
            int bestRow = int.MaxValue;
            int bestCol = int.MaxValue;
            foreach (CysaFenHighlightState o in overlays)
            {
                int row = ParseRow(o.CellAddress);
                int col = ParseColumnIndex(o.CellAddress);
                if (row <= 0 || col <= 0)
                {
                    continue;
                }

                if (row < bestRow || (row == bestRow && col < bestCol))
                {
                    bestRow = row;
                    bestCol = col;
                    best = o.CellAddress;
                }
            }

            // Rebuilding the address from the parsed numbers normalizes it, so a lowercase "b3" is
            // returned as "B3".
            if (bestRow != int.MaxValue && bestCol != int.MaxValue)
            {
                return ToA1(bestCol, bestRow);
            }

            return best;
        }

        /// <summary>
        /// Converts a 1-based column and row to an A1 address, or null when either is non-positive.
        /// It is the inverse of ParseColumnIndex and ParseRow: ToA1(28, 12) gives "AB12".
        /// </summary>
        internal static string ToA1(int columnIndex, int row)
        {
            if (columnIndex <= 0 || row <= 0)
            {
                return null;
            }

            var sb = new Stack<char>();
            int n = columnIndex;
            while (n > 0)
            {
                // Decrementing first makes the letters bijective base 26 with no zero digit: 26
                // maps to "Z" and 27 to "AA" rather than "A@" or "BA".
                n--;
                sb.Push((char)('A' + (n % 26)));
                n /= 26;
            }

            // Letters are pushed least significant first, and the stack's ToArray returns them
            // last-pushed first, which is the correct reading order.
            return new string(sb.ToArray()) + row.ToString(CultureInfo.InvariantCulture);
        }

        internal static int ParseRow(string cellAddress)
        {
            if (string.IsNullOrWhiteSpace(cellAddress))
            {
                return 0;
            }

            // Accepts only letters followed by digits after trimming, so "$B$3", "Sheet1!B3" and
            // ranges give 0. A row too large for int also gives 0.
            Match m = Regex.Match(cellAddress.Trim(), @"^[A-Za-z]+(\d+)$");
            if (!m.Success)
            {
                return 0;
            }

            return int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r)
                ? r
                : 0;
        }

        internal static int ParseColumnIndex(string cellAddress)
        {
            if (string.IsNullOrWhiteSpace(cellAddress))
            {
                return 0;
            }

            // Column letters are read as bijective base 26: "AB12" gives 1*26 + 2 = 28.
            Match m = Regex.Match(cellAddress.Trim(), @"^([A-Za-z]+)\d+$");
            if (!m.Success)
            {
                return 0;
            }

            int col = 0;
            string letters = m.Groups[1].Value.ToUpperInvariant();
            for (int i = 0; i < letters.Length; i++)
            {
                char c = letters[i];
                if (c < 'A' || c > 'Z')
                {
                    return 0;
                }

                // Very long letter runs can overflow int silently here; the result is whatever
                // unchecked arithmetic produces.
                col = col * 26 + (c - 'A' + 1);
            }

            return col;
        }

        /// <summary>
        /// Copies review state, comments and missing ExtractedBy or TaskId values from the first
        /// earlier highlight with the same SnipId (case-insensitive), searching all previous
        /// documents. This keeps review data when a snip has moved between documents.
        /// </summary>
        private static void PreserveReviewFromPrevious(CysaFenHighlightState captured, CysaFenWorkbookState previousState)
        {
            if (captured == null || previousState?.Documents == null ||
                string.IsNullOrWhiteSpace(captured.SnipId))
            {
                return;
            }

            foreach (CysaFenDocumentState doc in previousState.Documents)
            {
                if (doc?.Highlights == null)
                {
                    continue;
                }

                foreach (CysaFenHighlightState previous in doc.Highlights)
                {
                    if (previous == null ||
                        !string.Equals(previous.SnipId, captured.SnipId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    captured.IsReviewed = previous.IsReviewed;
                    captured.ReviewedUtc = previous.ReviewedUtc;
                    captured.ReviewedBy = previous.ReviewedBy;
                    // Fills in a review status from the older boolean flag when the previous entry
                    // has none, as decided by FromLegacyReviewed.
                    captured.ReviewStatus = SnipReviewStatus.FromLegacyReviewed(previous.IsReviewed, previous.ReviewStatus);
                    // Each comment is copied into a new object and null comments are dropped, so
                    // the new snapshot shares no comment instances with the previous one.
                    captured.ReviewComments = previous.ReviewComments != null
                        ? previous.ReviewComments.Select(c => c == null ? null : new SnipReviewComment
                        {
                            CommentId = c.CommentId,
                            Author = c.Author,
                            Body = c.Body,
                            CreatedUtc = c.CreatedUtc,
                            Kind = c.Kind
                        }).Where(c => c != null).ToList()
                        : new List<SnipReviewComment>();
                    // ExtractedBy and TaskId are only filled in when the live highlight has none,
                    // so current values take precedence.
                    if (string.IsNullOrWhiteSpace(captured.ExtractedBy))
                    {
                        captured.ExtractedBy = previous.ExtractedBy;
                    }

                    if (string.IsNullOrWhiteSpace(captured.TaskId))
                    {
                        captured.TaskId = previous.TaskId;
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or null when all are blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Shared helpers for comparing, normalizing and resolving document paths.
    /// </summary>
    internal static class DocumentPathIdentity
    {
        /// <summary>
        /// Case-insensitive ordinal comparer for document paths.
        /// </summary>
        internal static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Full path of <paramref name="path"/>; falls back to the trimmed input when it cannot be resolved.
        /// </summary>
        internal static string Normalize(string path)
        {
            // A blank input returns an empty string rather than null, so callers can compare the
            // result without null checks.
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
        /// Resolves a '/'-separated relative path against <paramref name="directory"/>;
        /// null when either part is missing or the path is invalid.
        /// </summary>
        internal static string ResolveRelative(string directory, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }
            try
            {
                // The '/' separators written by MakeRelativeToWorkbook become platform separators,
                // and GetFullPath collapses ".." segments. Example: directory C:\w and
                // "../other/x.pdf" give C:\other\x.pdf.
                return Path.GetFullPath(Path.Combine(directory, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// UNC paths (<c>\\host\share</c>) and drive-letter paths count as absolute.
        /// </summary>
        internal static bool IsAbsolute(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            string text = path.Trim();
            // Beyond the two explicit forms, anything Path.IsPathRooted accepts also counts, which
            // on Windows includes "\folder\a.pdf" and drive-relative "C:a.pdf".
            if (text.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return true;
            }
            if (text.Length >= 3 &&
                char.IsLetter(text[0]) &&
                text[1] == ':' &&
                (text[2] == '\\' || text[2] == '/'))
            {
                return true;
            }

            try
            {
                return Path.IsPathRooted(text);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// An opened file: the original source plus its working copy.
    /// </summary>
    internal sealed class ViewerDocument
    {
        public ViewerDocument(string originalPath, string workingPath)
        {
            // Holds the two paths only; neither is checked or normalized.
            OriginalPath = originalPath;
            WorkingPath = workingPath;
        }

        public string OriginalPath { get; }
        public string WorkingPath { get; }
    }

    /// <summary>
    /// A stored link between a snip and a worksheet cell.
    /// </summary>
    internal sealed class StoredLink
    {
        public StoredLink(string snipId, string worksheetName, string cellAddress, bool isTableOverlay)
        {
            // Only stores the values; validating the cell address and sheet name is left to
            // whoever builds the link.
            SnipId = snipId;
            WorksheetName = worksheetName;
            CellAddress = cellAddress;
            IsTableOverlay = isTableOverlay;
        }

        public string SnipId { get; }
        public string WorksheetName { get; }
        public string CellAddress { get; }
        public bool IsTableOverlay { get; }
    }

    /// <summary>
    /// A stored document together with its links.
    /// </summary>
    internal sealed class StoredDocument
    {
        public StoredDocument(
            string documentId,
            string originalPath,
            string workingPath,
            string relativeOriginalPath,
            string relativeWorkingPath,
            string embeddedSourceId,
            IReadOnlyList<StoredLink> links)
        {
            DocumentId = documentId;
            OriginalPath = originalPath;
            WorkingPath = workingPath;
            RelativeOriginalPath = relativeOriginalPath;
            RelativeWorkingPath = relativeWorkingPath;
            EmbeddedSourceId = embeddedSourceId;
            // A null link list becomes an empty array, so Links is never null.
            Links = links ?? Array.Empty<StoredLink>();
        }

        public string DocumentId { get; }
        public string OriginalPath { get; }
        public string WorkingPath { get; }
        public string RelativeOriginalPath { get; }
        public string RelativeWorkingPath { get; }
        public string EmbeddedSourceId { get; }
        public IReadOnlyList<StoredLink> Links { get; }
    }

    /// <summary>
    /// An embedded source file: its id and original path.
    /// </summary>
    internal sealed class EmbeddedSourceRow
    {
        public EmbeddedSourceRow(string sourceId, string originalPath)
        {
            SourceId = sourceId;
            OriginalPath = originalPath;
        }

        public string SourceId { get; }
        public string OriginalPath { get; }
    }

    /// <summary>
    /// The document paths a task refers to. <see cref="UsesAllLoadedDocuments"/> is true
    /// for a task without paths that was never scoped explicitly.
    /// </summary>
    internal sealed class TaskDocuments
    {
        public TaskDocuments(string taskId, IReadOnlyList<string> paths, bool pathsAreExplicit)
        {
            TaskId = taskId;
            // Null paths become an empty list; blank entries are kept here but ignored by
            // UsesAllLoadedDocuments.
            Paths = paths ?? Array.Empty<string>();
            PathsAreExplicit = pathsAreExplicit;
        }

        public string TaskId { get; }
        public IReadOnlyList<string> Paths { get; }
        public bool PathsAreExplicit { get; }
        /// <summary>
        /// Counts only non-blank paths. Example: paths ["", " "] that were not set explicitly give
        /// true, while the same paths set explicitly give false.
        /// </summary>
        public bool UsesAllLoadedDocuments => UsesAll(Paths.Count(p => !string.IsNullOrWhiteSpace(p)), PathsAreExplicit);

        /// <summary>
        /// A task with no paths applies to all loaded documents unless its paths were set explicitly.
        /// </summary>
        internal static bool UsesAll(int pathCount, bool pathsAreExplicit)
        {
            // An explicit empty list means the task was deliberately scoped to no documents, so it
            // does not fall back to all of them.
            return pathCount == 0 && !pathsAreExplicit;
        }
    }

    /// <summary>
    /// The document and task references of a workbook.
    /// </summary>
    internal sealed class WorkbookDocumentReferences
    {
        public WorkbookDocumentReferences(string workbookDirectory, bool isDocumentPackMode, IReadOnlyList<StoredDocument> documents, IReadOnlyList<TaskDocuments> tasks)
        {
            WorkbookDirectory = workbookDirectory;
            IsDocumentPackMode = isDocumentPackMode;
            // Null lists become empty arrays, so consumers can enumerate Documents and Tasks
            // without null checks.
            Documents = documents ?? Array.Empty<StoredDocument>();
            Tasks = tasks ?? Array.Empty<TaskDocuments>();
        }

        public string WorkbookDirectory { get; }
        public bool IsDocumentPackMode { get; }
        public IReadOnlyList<StoredDocument> Documents { get; }
        public IReadOnlyList<TaskDocuments> Tasks { get; }
    }

    /// <summary>
    /// An undo or redo entry and the document paths it touches.
    /// </summary>
    internal sealed class UndoMention
    {
        public UndoMention(string id, bool isRedo, IReadOnlyCollection<string> documentPaths)
        {
            Id = id;
            IsRedo = isRedo;
            // A null path collection becomes an empty array.
            DocumentPaths = documentPaths ?? Array.Empty<string>();
        }

        public string Id { get; }
        public bool IsRedo { get; }

        public IReadOnlyCollection<string> DocumentPaths { get; }
    }

    /// <summary>
    /// Input for removing documents: removed and kept documents, embedded sources,
    /// paths still in use elsewhere, and the undo history.
    /// </summary>
    internal sealed class DocumentRemovalRequest
    {
        public DocumentRemovalRequest(
            IReadOnlyList<ViewerDocument> removed,
            IReadOnlyList<ViewerDocument> kept,
            IReadOnlyList<EmbeddedSourceRow> embeddedSources,
            IReadOnlyCollection<string> pathsInUseElsewhere,
            IReadOnlyList<UndoMention> undoHistory,
            IReadOnlyCollection<string> droppedSnipIds = null)
        {
            // Every null collection is replaced with an empty array, so consumers can enumerate
            // each property without null checks; droppedSnipIds is optional for callers that
            // remove whole documents only.
            Removed = removed ?? Array.Empty<ViewerDocument>();
            Kept = kept ?? Array.Empty<ViewerDocument>();
            EmbeddedSources = embeddedSources ?? Array.Empty<EmbeddedSourceRow>();
            PathsInUseElsewhere = pathsInUseElsewhere ?? Array.Empty<string>();
            UndoHistory = undoHistory ?? Array.Empty<UndoMention>();
            DroppedSnipIds = droppedSnipIds ?? Array.Empty<string>();
        }

        public IReadOnlyList<ViewerDocument> Removed { get; }
        public IReadOnlyList<ViewerDocument> Kept { get; }
        public IReadOnlyList<EmbeddedSourceRow> EmbeddedSources { get; }
        public IReadOnlyCollection<string> PathsInUseElsewhere { get; }

        public IReadOnlyList<UndoMention> UndoHistory { get; }

        /// <summary>Snips whose highlights went with removed pages of documents that stay.</summary>
        public IReadOnlyCollection<string> DroppedSnipIds { get; }
    }
}
