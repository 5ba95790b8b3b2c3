/*
 * Builds per-page indexes over OCR text elements and appends search hits to a shared result list.
 * OcrPageSearchIndex.Build puts a page's elements into one of two shapes. For non-PDF documents it
 * makes one unified layer. For PDFs it makes separate pdf/embedded, image and remaining layers,
 * each a SearchLayerIndex. A layer first reports each element whose own text contains the search
 * string. For phrase searches it then scans lines assembled from geometrically adjacent elements,
 * so a match spanning several elements comes back as a synthetic element with a merged box. Line
 * text is built from whitespace-collapsed tokens joined by single spaces, so a search string with
 * other spacing will not hit a line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ExcelAddIn1
{
    internal static class SearchTextNormalize
    {
        /// <summary>
        /// Trims the text and collapses each run of whitespace (spaces, tabs, newlines) to one
        /// space. Null, empty or all-whitespace input yields an empty string. Example: "  a\t\n b "
        /// becomes "a b".
        /// </summary>
        internal static string Whitespace(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return Regex.Replace(text.Trim(), "\\s+", " ");
        }
    }

    /// <summary>
    /// Either Unified (non-PDF pages) or the three PDF layers are set, never both. A layer with no
    /// elements is null.
    /// </summary>
    internal sealed class OcrPageSearchIndex
    {
        /// <summary>
        /// Number of non-null elements the index was built from, 0 when the page had no OCR
        /// elements.
        /// </summary>
        public readonly int SourceElementCount;
        public readonly SearchLayerIndex Unified;
        public readonly SearchLayerIndex Pdf;
        public readonly SearchLayerIndex Image;
        public readonly SearchLayerIndex Other;

        private OcrPageSearchIndex(
            int sourceElementCount,
            SearchLayerIndex unified,
            SearchLayerIndex pdf,
            SearchLayerIndex image,
            SearchLayerIndex other)
        {
            SourceElementCount = sourceElementCount;
            Unified = unified;
            Pdf = pdf;
            Image = image;
            Other = other;
        }

        public static OcrPageSearchIndex Build(OcrData ocr, bool documentIsPdf)
        {
            if (ocr?.TextElements == null || ocr.TextElements.Count == 0)
            {
                return new OcrPageSearchIndex(0, null, null, null, null);
            }

            // Null entries are dropped here, so the count and every layer cover only real
            // elements.
            var allElements = ocr.TextElements.Where(e => e != null).ToList();
            int count = allElements.Count;

            if (!documentIsPdf)
            {
                var pageUnified = SearchLayerIndex.Build(allElements);
                return new OcrPageSearchIndex(count, pageUnified, null, null, null);
            }

            // Each element lands in exactly one layer: pdf/embedded types, image type, or
            // everything else including null or unrecognized types. Lines are built inside one
            // layer, so a phrase is never stitched across text from different layers.
            var pdfElements = allElements.Where(IsPdfElementType).ToList();
            var imageElements = allElements.Where(IsImageElementType).ToList();
            var otherElements = allElements.Where(e => !IsPdfElementType(e) && !IsImageElementType(e)).ToList();

            return new OcrPageSearchIndex(
                count,
                null,
                SearchLayerIndex.Build(pdfElements),
                SearchLayerIndex.Build(imageElements),
                SearchLayerIndex.Build(otherElements));
        }

        /// <summary>
        /// An empty search adds nothing. When Unified exists only it is searched. Otherwise the
        /// PDF, image and other layers are searched in that order, so results arrive grouped by
        /// layer.
        /// </summary>
        public void AppendMatches(
            int pageIndex,
            string normalizedSearch,
            StringComparison comparison,
            bool isPhrase,
            List<SearchResult> results)
        {
            if (string.IsNullOrEmpty(normalizedSearch))
            {
                return;
            }

            if (Unified != null)
            {
                Unified.AppendMatches(pageIndex, normalizedSearch, comparison, isPhrase, results);
                return;
            }

            Pdf?.AppendMatches(pageIndex, normalizedSearch, comparison, isPhrase, results);
            Image?.AppendMatches(pageIndex, normalizedSearch, comparison, isPhrase, results);
            Other?.AppendMatches(pageIndex, normalizedSearch, comparison, isPhrase, results);
        }

        /// <summary>
        /// Type is trimmed and compared case-insensitively, so "PDF " and "Embedded" both count as
        /// PDF text.
        /// </summary>
        private static bool IsPdfElementType(TextElement element)
        {
            string type = (element?.Type ?? string.Empty).Trim();
            return type.Equals("pdf", StringComparison.OrdinalIgnoreCase)
                || type.Equals("embedded", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsImageElementType(TextElement element)
        {
            string type = (element?.Type ?? string.Empty).Trim();
            return type.Equals("image", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Read-only index over one layer: a normalized token per element, in element order, plus the
    /// lines built from them with a per-character map back to element indices.
    /// </summary>
    internal sealed class SearchLayerIndex
    {
        private readonly IReadOnlyList<TextElement> _elements;
        private readonly string[] _normalizedTokens;
        private readonly IReadOnlyList<LineSearchCache> _lines;

        private SearchLayerIndex(
            IReadOnlyList<TextElement> elements,
            string[] normalizedTokens,
            IReadOnlyList<LineSearchCache> lines)
        {
            _elements = elements;
            _normalizedTokens = normalizedTokens;
            _lines = lines;
        }

        /// <summary>
        /// Returns null for a null or empty list, which callers treat as an absent layer. Elements
        /// with null text get an empty token so that token indices stay aligned with element
        /// indices, which the line character map relies on.
        /// </summary>
        public static SearchLayerIndex Build(IReadOnlyList<TextElement> elements)
        {
            if (elements == null || elements.Count == 0)
            {
                return null;
            }

            int n = elements.Count;
            string[] normTokens = new string[n];
            for (int i = 0; i < n; i++)
            {
                TextElement e = elements[i];
                normTokens[i] = e?.Text == null ? string.Empty : SearchTextNormalize.Whitespace(e.Text);
            }

            List<LineSearchCache> lines = BuildLines(elements, normTokens);
            return new SearchLayerIndex(elements, normTokens, lines);
        }

        public void AppendMatches(
            int pageIndex,
            string normalizedSearch,
            StringComparison comparison,
            bool isPhrase,
            List<SearchResult> results)
        {
            if (_elements.Count == 0)
            {
                return;
            }

            // First pass: each element whose raw text contains the search gets one result, for its
            // first occurrence only, with the offset inside that element's text.
            for (int e = 0; e < _elements.Count; e++)
            {
                TextElement element = _elements[e];
                if (element?.Text == null)
                {
                    continue;
                }

                int idx = element.Text.IndexOf(normalizedSearch, comparison);
                if (idx >= 0)
                {
                    results.Add(new SearchResult
                    {
                        PageIndex = pageIndex,
                        TextElement = element,
                        MatchedText = element.Text,
                        MatchStartIndex = idx,
                        MatchLength = normalizedSearch.Length
                    });
                }
            }

            // Cross-element matching runs only for phrase searches and only when the layer
            // produced lines.
            if (!isPhrase || _lines == null || _lines.Count == 0)
            {
                return;
            }

            int len = normalizedSearch.Length;
            // The word count bounds how many elements one hit may span: min(10, words + 3). A
            // one-word search allows 4; seven or more words cap at 10.
            int phraseWordSkipBudget = normalizedSearch.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
            int maxDistinctCellsInPhrase = Math.Max(2, Math.Min(10, phraseWordSkipBudget + 3));

            foreach (LineSearchCache line in _lines)
            {
                if (string.IsNullOrEmpty(line.Text) || line.Text.Length < len)
                {
                    continue;
                }

                int lineScan = 0;
                // After an accepted hit, scanning resumes past its end, so hits within a line
                // don't overlap. A hit spanning too many elements advances only one character, so
                // a later overlapping occurrence is still tried.
                while (lineScan <= line.Text.Length - len)
                {
                    int hit = line.Text.IndexOf(normalizedSearch, lineScan, comparison);
                    if (hit < 0)
                    {
                        break;
                    }

                    int distinctCells = CountDistinctElementsInRange(line, hit, len);
                    if (distinctCells > maxDistinctCellsInPhrase)
                    {
                        lineScan = hit + 1;
                        continue;
                    }

                    // A hit lying inside a single element is added only when that element's raw
                    // text did not already match in the first pass, which avoids duplicate
                    // results.
                    if (TryCreatePhraseResultFromLineHit(line, _elements, normalizedSearch, comparison, hit, pageIndex, out SearchResult sr))
                    {
                        results.Add(sr);
                    }

                    lineScan = hit + Math.Max(1, len);
                }
            }
        }

        /// <summary>
        /// Counts distinct element indices under the hit's characters and ignores the -1 entries of
        /// joining spaces. Example: a hit "ab cd" where "ab" is element 3 and "cd" is element 4
        /// gives 2. The end is clamped to the map length.
        /// </summary>
        private static int CountDistinctElementsInRange(LineSearchCache line, int hit, int len)
        {
            var set = new HashSet<int>();
            int lineEnd = Math.Min(hit + len, line.CharElement.Length);
            for (int c = hit; c < lineEnd; c++)
            {
                int ie = line.CharElement[c];
                if (ie >= 0)
                {
                    set.Add(ie);
                }
            }

            return set.Count;
        }

        /// <summary>
        /// Groups consecutive elements, in list order, into lines. An element with null text is
        /// skipped without breaking the current line. One without a bounding box ends the current
        /// line and is itself left out. A new line starts whenever IsLikelySameLine rejects the
        /// previous kept element and the current one. Only adjacent pairs are compared, so lines
        /// follow element order, not page geometry.
        /// </summary>
        private static List<LineSearchCache> BuildLines(
            IReadOnlyList<TextElement> elements,
            string[] normTokens)
        {
            var lines = new List<LineSearchCache>();
            var entryIndices = new List<int>();
            TextElement prevGeomKeeper = null;

            for (int i = 0; i < elements.Count; i++)
            {
                TextElement el = elements[i];
                if (el?.Text == null)
                {
                    continue;
                }

                if (el.Bbox == null)
                {
                    FlushLine(elements, normTokens, entryIndices, lines);
                    entryIndices.Clear();
                    prevGeomKeeper = null;
                    continue;
                }

                if (prevGeomKeeper != null && !IsLikelySameLine(prevGeomKeeper, el))
                {
                    FlushLine(elements, normTokens, entryIndices, lines);
                    entryIndices.Clear();
                }

                entryIndices.Add(i);
                prevGeomKeeper = el;
            }

            // Flushes the last open line, which the loop never closes on its own.
            FlushLine(elements, normTokens, entryIndices, lines);
            return lines;
        }

        /// <summary>
        /// Joins the line's non-blank tokens with single spaces into the line text. For each
        /// character it records the source element index, and -1 for each inserted space, so
        /// CharElement always has Text's length. A line whose tokens are all blank is not added.
        /// </summary>
        private static void FlushLine(
            IReadOnlyList<TextElement> elements,
            string[] normTokens,
            List<int> indices,
            List<LineSearchCache> lines)
        {
            if (indices == null || indices.Count == 0)
            {
                return;
            }

            var sb = new System.Text.StringBuilder();
            var charMap = new List<int>();
            foreach (int ei in indices)
            {
                string t = normTokens[ei];
                if (string.IsNullOrWhiteSpace(t))
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(' ');
                    charMap.Add(-1);
                }

                foreach (char ch in t)
                {
                    sb.Append(ch);
                    charMap.Add(ei);
                }
            }

            if (sb.Length == 0)
            {
                return;
            }

            lines.Add(new LineSearchCache
            {
                Text = sb.ToString(),
                CharElement = charMap.ToArray()
            });
        }

        /// <summary>
        /// Turns a line hit into a result. It re-checks the bounds and that the window equals the
        /// search under the given comparison. It then splits the window into slices, each a maximal
        /// run of characters from one element, skipping joining spaces.
        /// </summary>
        private static bool TryCreatePhraseResultFromLineHit(
            LineSearchCache line,
            IReadOnlyList<TextElement> elements,
            string normalizedSearch,
            StringComparison comparison,
            int hit,
            int pageIndex,
            out SearchResult sr)
        {
            sr = null;
            int len = normalizedSearch.Length;
            if (hit < 0 || hit + len > line.Text.Length)
            {
                return false;
            }

            string window = line.Text.Substring(hit, len);
            if (!string.Equals(window, normalizedSearch, comparison))
            {
                return false;
            }

            var slices = new List<(int elementIndex, int whiteLeft, int whiteRightExclusive)>();
            int p = hit;
            while (p < hit + len)
            {
                if (line.CharElement[p] < 0)
                {
                    p++;
                    continue;
                }

                int ie = line.CharElement[p];
                int sliceStart = p;
                while (p < hit + len && line.CharElement[p] == ie)
                {
                    p++;
                }

                slices.Add((ie, sliceStart, p));
            }

            if (slices.Count == 0)
            {
                return false;
            }

            if (slices.Count == 1)
            {
                int idx = slices[0].elementIndex;
                TextElement src = elements[idx];
                if (src?.Text == null)
                {
                    return false;
                }

                if (src.Text.IndexOf(normalizedSearch, comparison) >= 0)
                {
                    return false;
                }

                // The new element holds only the search text but reuses the source's whole box, so
                // the highlight covers the entire source element.
                sr = new SearchResult
                {
                    PageIndex = pageIndex,
                    TextElement = new TextElement
                    {
                        Text = normalizedSearch,
                        Bbox = src.Bbox,
                        Confidence = src.Confidence,
                        Type = src.Type
                    },
                    MatchedText = normalizedSearch,
                    MatchStartIndex = 0,
                    MatchLength = normalizedSearch.Length
                };
                return true;
            }

            // The result box is the union of every slice's box; any slice without a box rejects
            // the hit. Confidence and type come from the first slice's element.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            TextElement keeper = null;

            foreach (var slice in slices)
            {
                TextElement el = elements[slice.elementIndex];
                if (el?.Bbox == null)
                {
                    return false;
                }

                keeper = keeper ?? el;
                var (x1, x2, y1, y2) = el.Bbox.GetBounds();
                minX = Math.Min(minX, x1);
                minY = Math.Min(minY, y1);
                maxX = Math.Max(maxX, x2);
                maxY = Math.Max(maxY, y2);
            }

            string matchedText = line.Text.Substring(hit, len);
            // The union is written as a quad in corner order (minX,minY), (maxX,minY),
            // (maxX,maxY), (minX,maxY).
            var syntheticElement = new TextElement
            {
                Text = matchedText,
                Bbox = new BoundingBox
                {
                    X1 = minX,
                    Y1 = minY,
                    X2 = maxX,
                    Y2 = minY,
                    X3 = maxX,
                    Y3 = maxY,
                    X4 = minX,
                    Y4 = maxY
                },
                Confidence = keeper?.Confidence ?? 0f,
                Type = keeper?.Type
            };

            // MatchStartIndex is 0 because the synthetic element's text is exactly the matched
            // window.
            sr = new SearchResult
            {
                PageIndex = pageIndex,
                TextElement = syntheticElement,
                MatchedText = matchedText,
                MatchStartIndex = 0,
                MatchLength = normalizedSearch.Length
            };
            return true;
        }

        /// <summary>
        /// Heights are floored at 1. Boxes share a line when their vertical overlap is at least 55%
        /// of the shorter height. The right box must also start no more than max(12, 2.5 × shorter
        /// height) after the left ends, and must not end more than max(6, shorter height) before
        /// the left starts. Example: heights 10 and 12 need overlap ≥ 5.5, allow a gap up to 25 and
        /// allow a backward reach of 10.
        /// </summary>
        private static bool IsLikelySameLine(TextElement left, TextElement right)
        {
            if (left?.Bbox == null || right?.Bbox == null)
            {
                return false;
            }

            var (lx1, lx2, ly1, ly2) = left.Bbox.GetBounds();
            var (rx1, rx2, ry1, ry2) = right.Bbox.GetBounds();

            float leftH = Math.Max(1f, ly2 - ly1);
            float rightH = Math.Max(1f, ry2 - ry1);
            float vOverlap = Math.Max(0f, Math.Min(ly2, ry2) - Math.Max(ly1, ry1));
            float overlapNeeded = Math.Min(leftH, rightH) * 0.55f;
            if (vOverlap < overlapNeeded)
            {
                return false;
            }

            float hGap = rx1 - lx2;
            float maxGap = Math.Max(12f, Math.Min(leftH, rightH) * 2.5f);
            if (hGap > maxGap)
            {
                return false;
            }

            if (rx2 < lx1 - Math.Max(6f, Math.Min(leftH, rightH)))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// One assembled line of a layer; FlushLine fills Text and CharElement together.
    /// </summary>
    internal sealed class LineSearchCache
    {
        public string Text { get; set; }

        /// <summary>Maps each string index to source element index, or -1 if the character is a synthetic space between elements.</summary>
        public int[] CharElement { get; set; }
    }

    public sealed class PdfSearchOcrProgress
    {
        public int LoadedPages { get; set; }
        public int TotalPages { get; set; }
        public bool Complete { get; set; }
    }
}
