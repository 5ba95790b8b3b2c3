using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Docnet.Core.Models;

namespace ExcelAddIn1
{
    /// <summary>
    /// One loaded document: its paths, rendered pages, highlights and the text known for each
    /// page. Pages are numbered from 1 (display order); Pages[i] is display page i + 1 and
    /// PageSourceNumbers[i] the page it comes from in the file. DocumentManager fills and
    /// disposes it.
    /// </summary>
    public sealed class DocumentEntry
    {
        /// <summary>Alpha 100 yellow, the colour ImageViewerSearchController recognises as a search hit.</summary>
        private static readonly Color SearchHighlightColor = Color.FromArgb(100, Color.Yellow);

        private readonly object _pageDataLock = new object();
        private readonly Dictionary<int, bool> _pageWordGapReliability = new Dictionary<int, bool>();
        private readonly List<MultiDocExtractRegion> _multiDocExtractRegions = new List<MultiDocExtractRegion>();

        /// <param name="originalPath">The file the user opened.</param>
        /// <param name="workingPath">The file that is read: the original, or a PDF converted from it.</param>
        /// <param name="ownsWorkingPath">True when the working file is a temporary copy that is deleted with the entry.</param>
        public DocumentEntry(string originalPath, string workingPath, bool ownsWorkingPath, DocumentType type)
        {
            OriginalPath = originalPath;
            WorkingPath = workingPath;
            OwnsWorkingPath = ownsWorkingPath;
            Type = type;
        }

        public string OriginalPath { get; }
        public string WorkingPath { get; }
        public bool OwnsWorkingPath { get; }
        public DocumentType Type { get; }
        public bool IsPdf => Type == DocumentType.Pdf;

        /// <summary>File name of the original path (of the working path when there is none).</summary>
        public string DisplayName => SafeFileName(OriginalPath) ?? SafeFileName(WorkingPath) ?? string.Empty;

        /// <summary>The path shown to the user: the original file, not a converted working copy.</summary>
        public string DisplayPath => string.IsNullOrWhiteSpace(OriginalPath) ? WorkingPath : OriginalPath;

        /// <summary>Identifies the document across lists and sessions: the full original path.</summary>
        public string StableKey
        {
            get
            {
                string path = DisplayPath;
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
                    return path;
                }
            }
        }

        public int PageCount { get; set; }
        public List<Bitmap> Pages { get; } = new List<Bitmap>();
        public List<int> PageSourceNumbers { get; } = new List<int>();

        /// <summary>Guards Pages while PDF pages are rendered off the UI thread.</summary>
        public object PdfPageBitmapLock { get; } = new object();

        public List<HighlightEntry> Highlights { get; } = new List<HighlightEntry>();

        public Dictionary<int, OcrData> PageOcrData { get; } = new Dictionary<int, OcrData>();
        public Dictionary<int, OcrData> PageEmbeddedTextData { get; } = new Dictionary<int, OcrData>();
        public Dictionary<int, List<Character>> PageCharacters { get; } = new Dictionary<int, List<Character>>();

        public bool HasEmbeddedText { get; set; }
        public bool ImagesInitialized { get; set; }
        public bool PdfInitialized { get; set; }
        public bool FindSumsPreparedWithImageOcr { get; set; }
        public bool FindSumsPreparedWithoutImageOcr { get; set; }

        public IReadOnlyList<MultiDocExtractRegion> MultiDocExtractRegions => _multiDocExtractRegions;

        /// <summary>Replaces the regions kept on this document; null clears them.</summary>
        public void SetMultiDocExtractRegions(IEnumerable<MultiDocExtractRegion> regions)
        {
            _multiDocExtractRegions.Clear();
            if (regions != null)
            {
                _multiDocExtractRegions.AddRange(regions.Where(r => r != null));
            }
        }

        public OcrData GetOcrData(int page) => Get(PageOcrData, page);

        /// <summary>Stores the OCR result of a display page; null removes it.</summary>
        public void SetOcrData(int page, OcrData ocrData) => Set(PageOcrData, page, ocrData);

        public OcrData GetEmbeddedTextData(int page) => Get(PageEmbeddedTextData, page);

        /// <summary>Stores the text embedded in a PDF page; null removes it.</summary>
        public void SetEmbeddedTextData(int page, OcrData embeddedText) => Set(PageEmbeddedTextData, page, embeddedText);

        public void ClearEmbeddedTextData() => Clear(PageEmbeddedTextData);

        /// <summary>The PDF glyphs of a display page, or null when none were read.</summary>
        public List<Character> GetCharacters(int page) => Get(PageCharacters, page);

        public void SetCharacterData(int page, List<Character> characters) => Set(PageCharacters, page, characters);

        public void ClearCharacterData() => Clear(PageCharacters);

        /// <summary>
        /// Whether the text of a page keeps the spaces between words. A page counts as reliable
        /// until it is marked otherwise.
        /// </summary>
        public bool HasReliableWordGaps(int page)
        {
            lock (_pageDataLock)
            {
                return !_pageWordGapReliability.TryGetValue(page, out bool reliable) || reliable;
            }
        }

        public void MarkPageWordGapsReliable(int page, bool reliable)
        {
            lock (_pageDataLock)
            {
                _pageWordGapReliability[page] = reliable;
            }
        }

        public void ClearWordGapReliability() => Clear(_pageWordGapReliability);

        /// <summary>
        /// Finds <paramref name="text"/> (whitespace collapsed) in the text of every page: the OCR
        /// result where the page has one, else its embedded PDF text. Results run from
        /// <paramref name="startPage"/> to the last page and then wrap round to the first, in
        /// page order; text with a space is also matched across neighbouring words on a line.
        /// </summary>
        public List<SearchResult> Search(string text, bool caseSensitive, int startPage)
        {
            var results = new List<SearchResult>();
            string normalizedSearch = SearchTextNormalize.Whitespace(text);
            if (normalizedSearch.Length == 0)
            {
                return results;
            }

            StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            bool isPhrase = normalizedSearch.IndexOf(' ') >= 0;

            List<int> pages;
            lock (_pageDataLock)
            {
                pages = PageOcrData.Keys.Union(PageEmbeddedTextData.Keys).OrderBy(p => p).ToList();
            }

            foreach (int page in pages.Where(p => p >= startPage).Concat(pages.Where(p => p < startPage)))
            {
                OcrData pageText = GetOcrData(page);
                if (!HasText(pageText))
                {
                    pageText = GetEmbeddedTextData(page);
                }

                if (!HasText(pageText))
                {
                    continue;
                }

                lock (pageText)
                {
                    pageText.EnsureSearchIndexFresh(IsPdf);
                    pageText.SearchIndex?.AppendMatches(page, normalizedSearch, comparison, isPhrase, results);
                }
            }

            return results;
        }

        /// <summary>
        /// Adds a search highlight for each result on <paramref name="page"/>, boxing only the
        /// matched characters where their position is known and the whole text element otherwise.
        /// </summary>
        public void AddSearchHighlights(IEnumerable<SearchResult> results, int page)
        {
            if (results == null)
            {
                return;
            }

            foreach (SearchResult result in results)
            {
                if (result?.TextElement?.Bbox == null || result.PageIndex != page)
                {
                    continue;
                }

                Rectangle rect;
                Rectangle? partial = result.TextElement.GetPartialBoundingBox(result.MatchStartIndex, result.MatchLength);
                if (partial.HasValue)
                {
                    rect = partial.Value;
                }
                else
                {
                    var (x1, _, y1, _) = result.TextElement.Bbox.GetBounds();
                    rect = new Rectangle(
                        (int)x1,
                        (int)y1,
                        (int)result.TextElement.GetWidth(),
                        (int)result.TextElement.GetHeight());
                }

                Highlights.Add(new HighlightEntry
                {
                    Page = page,
                    Rect = rect,
                    Color = SearchHighlightColor,
                    IsSearchHighlight = true
                });
            }
        }

        public void ClearSearchHighlights()
        {
            Highlights.RemoveAll(h => h != null && h.IsSearchHighlight);
        }

        private static bool HasText(OcrData data)
        {
            return data?.TextElements != null && data.TextElements.Count > 0;
        }

        private T Get<T>(Dictionary<int, T> pages, int page) where T : class
        {
            lock (_pageDataLock)
            {
                return pages.TryGetValue(page, out T value) ? value : null;
            }
        }

        private void Set<T>(Dictionary<int, T> pages, int page, T value) where T : class
        {
            lock (_pageDataLock)
            {
                if (value == null)
                {
                    pages.Remove(page);
                }
                else
                {
                    pages[page] = value;
                }
            }
        }

        private void Clear<TValue>(Dictionary<int, TValue> pages)
        {
            lock (_pageDataLock)
            {
                pages.Clear();
            }
        }

        private static string SafeFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return Path.GetFileName(path);
            }
            catch (ArgumentException)
            {
                return path;
            }
        }
    }
}
