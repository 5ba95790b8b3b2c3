/*
 * Runs an incremental text search over every open document and keeps the results, the current
 * match and the page highlights in step with the viewer. HandleSearchTextChangedAsync ends any
 * earlier session and waits out a debounce. It then walks the documents with the origin document
 * first, loading or streaming OCR text where needed. After each document, and on each OCR progress
 * report, it re-runs the whole search through ApplyAggregatedSearchResults. That pass rebuilds the
 * result list, picks the preferred match, decides whether to navigate and repaints the highlights.
 * MoveToNextResult and the highlight methods work on the stored results afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// DocumentManager-backed search session: debounce, tracked streaming OCR cancel, cross-document results, highlights.
    /// </summary>
    internal sealed class ImageViewerSearchController
    {
        /// <summary>
        /// Semi-transparent base colour (alpha 100) for every search hit; IsSearchHighlightColor
        /// compares against this value only.
        /// </summary>
        private static readonly Color SearchHighlightColor = Color.FromArgb(100, Color.Yellow);
        /// <summary>
        /// Stronger colour (alpha 160) given to the one highlight that matches the current result.
        /// </summary>
        private static readonly Color CurrentSearchHighlightColor = Color.FromArgb(160, Color.LimeGreen);
        /// <summary>
        /// Typing delay in milliseconds; a new keystroke within this window cancels the pending
        /// search before it scans anything.
        /// </summary>
        private const int SearchDebounceMilliseconds = 200;

        private readonly IImageViewerSearchHost _host;
        /// <summary>
        /// Document that was current when the session started; -1 means no session origin, and
        /// result picking then falls back to the live current document.
        /// </summary>
        private int _searchOriginDocumentIndex = -1;
        private int _searchOriginPage;
        /// <summary>
        /// Owned by the active session; EndSearchSession cancels and disposes it and sets it to
        /// null, so each session gets a fresh token.
        /// </summary>
        private CancellationTokenSource _searchSessionCts;
        private readonly List<SearchResult> _currentSearchResults = new List<SearchResult>();
        private int _currentSearchResultIndex = -1;
        private string _currentSearchText = string.Empty;

        /// <summary>
        /// Set after the first automatic navigation of a session, which switches
        /// ShouldNavigateToPreferred to its stricter rule.
        /// </summary>
        private bool _searchNavigateAppliedForSession;
        /// <summary>
        /// Path of the PDF whose OCR is streaming now, kept so that ending the session can cancel
        /// that OCR; it is cleared whenever the OCR await finishes.
        /// </summary>
        private string _streamingOcrDocPath;
        /// <summary>
        /// Becomes true once the origin document has been fully prepared and searched; until then,
        /// hits in other documents do not trigger navigation.
        /// </summary>
        private bool _searchOriginPrepComplete;

        public ImageViewerSearchController(IImageViewerSearchHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        private void CancelStreamingOcrForTrackedPath()
        {
            // The field is cleared before the lookup, so a second call does nothing even if the
            // lookup below fails.
            string pathToCancel = _streamingOcrDocPath;
            _streamingOcrDocPath = null;
            if (_host?.DocumentManager == null || string.IsNullOrWhiteSpace(pathToCancel))
                return;

            // The document is found again by path at cancel time; a path no longer open gives a
            // negative index and nothing is cancelled.
            int docIndex = _host.DocumentManager.GetDocumentIndex(pathToCancel);
            if (docIndex < 0)
                return;

            DocumentEntry doc = _host.DocumentManager.GetDocument(docIndex);
            if (doc != null)
                _host.DocumentManager.CancelDocumentOcrInitialization(doc);
        }

        private void EndSearchSession()
        {
            CancelStreamingOcrForTrackedPath();

            // The field is detached first, so later code never sees a cancelled or disposed source
            // as the live session.
            CancellationTokenSource cts = _searchSessionCts;
            _searchSessionCts = null;
            if (cts == null)
                return;

            try
            {
                // Cancelling wakes the pending debounce delay or OCR await in
                // HandleSearchTextChangedAsync, which then returns without touching results.
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            cts.Dispose();
        }

        private void ClearSearchHighlightsOnAllDocuments()
        {
            DocumentManager manager = _host.DocumentManager;
            if (manager == null)
                return;

            for (int i = 0; i < manager.Count; i++)
            {
                DocumentEntry doc = manager.GetDocument(i);
                if (doc != null)
                    doc.ClearSearchHighlights();
            }
        }

        /// <summary>
        /// Yields the origin first, then the rest in order. With count 4 and origin 2 it yields 2,
        /// 0, 1, 3; an out-of-range origin such as -1 yields 0, 1, 2, 3.
        /// </summary>
        private static IEnumerable<int> EnumerateSearchDocumentIndices(int count, int originIndex)
        {
            if (count <= 0)
                yield break;

            if (originIndex >= 0 && originIndex < count)
                yield return originIndex;

            for (int i = 0; i < count; i++)
            {
                if (i != originIndex)
                    yield return i;
            }
        }

        /// <summary>
        /// Searches every document from scratch on each call, case-insensitively. Each hit is
        /// stamped with its document index, so the list is grouped by document index in ascending
        /// order.
        /// </summary>
        private List<SearchResult> CollectSearchResultsAcrossDocuments(string searchText)
        {
            var results = new List<SearchResult>();
            DocumentManager manager = _host.DocumentManager;
            if (manager == null || string.IsNullOrWhiteSpace(searchText))
                return results;

            // Outside a session (origin -1) the viewer's current document and page stand in as the
            // origin.
            int originDoc = _searchOriginDocumentIndex >= 0
                ? _searchOriginDocumentIndex
                : _host.CurrentDocumentIndex;
            int originPage = _searchOriginDocumentIndex >= 0 ? _searchOriginPage : _host.CurrentPage;

            for (int docIndex = 0; docIndex < manager.Count; docIndex++)
            {
                DocumentEntry doc = manager.GetDocument(docIndex);
                if (doc == null)
                    continue;

                // Only the origin document is searched from the origin page; every other document
                // starts at page 0.
                int startPage = (docIndex == originDoc) ? originPage : 0;
                List<SearchResult> docResults = doc.Search(searchText, caseSensitive: false, startPage);
                if (docResults == null || docResults.Count == 0)
                    continue;

                foreach (SearchResult result in docResults)
                {
                    if (result == null)
                        continue;
                    result.DocumentIndex = docIndex;
                    results.Add(result);
                }
            }

            return results;
        }

        /// <summary>
        /// Prefers the first hit on the origin page of the origin document, then the first hit
        /// anywhere in the origin document, else index 0. An empty or null list gives -1.
        /// </summary>
        private int PickPreferredResultIndex(List<SearchResult> results)
        {
            if (results == null || results.Count == 0)
                return -1;

            int originDoc = _searchOriginDocumentIndex >= 0
                ? _searchOriginDocumentIndex
                : _host.CurrentDocumentIndex;
            int originPage = _searchOriginDocumentIndex >= 0 ? _searchOriginPage : _host.CurrentPage;

            for (int i = 0; i < results.Count; i++)
            {
                SearchResult r = results[i];
                if (r != null && r.DocumentIndex == originDoc && r.PageIndex == originPage)
                    return i;
            }

            for (int i = 0; i < results.Count; i++)
            {
                SearchResult r = results[i];
                if (r != null && r.DocumentIndex == originDoc)
                    return i;
            }

            return 0;
        }

        /// <summary>
        /// Before the first navigation of a session, a hit in the origin document navigates at
        /// once, and a hit elsewhere navigates only after the origin document is fully prepared.
        /// After that, it only returns to the origin document when the viewer has moved off it.
        /// </summary>
        private bool ShouldNavigateToPreferred(SearchResult preferred)
        {
            if (preferred == null)
                return false;

            if (!_searchNavigateAppliedForSession)
            {
                if (preferred.DocumentIndex == _searchOriginDocumentIndex)
                    return true;

                return _searchOriginPrepComplete;
            }

            if (_searchOriginDocumentIndex < 0)
                return false;

            return preferred.DocumentIndex == _searchOriginDocumentIndex
                   && _host.CurrentDocumentIndex != _searchOriginDocumentIndex;
        }

        /// <summary>
        /// A hit in another document activates that document at the hit's page; otherwise it only
        /// changes page when needed.
        /// </summary>
        private void NavigateToResult(SearchResult result)
        {
            if (result == null)
                return;

            if (result.DocumentIndex >= 0 && result.DocumentIndex != _host.CurrentDocumentIndex)
            {
                _host.ActivateDocument(result.DocumentIndex, result.PageIndex);
                return;
            }

            if (result.PageIndex != _host.CurrentPage)
                _host.DisplayPage(result.PageIndex);
        }

        /// <summary>
        /// Rebuilds all results for searchText and reports them to the navigation panel with
        /// optional scan progress. Null progress values tell the panel there is no partial scan.
        /// </summary>
        private void ApplyAggregatedSearchResults(
            string searchText,
            CancellationToken token,
            int? scanLoadedPages,
            int? scanTotalPages)
        {
            // A report that arrives after the session was cancelled must not overwrite the results
            // of a newer search.
            if (token.IsCancellationRequested)
                return;

            DocumentManager manager = _host.DocumentManager;
            if (manager == null || manager.Count == 0)
                return;

            List<SearchResult> results = CollectSearchResultsAcrossDocuments(searchText);
            // The full list is replaced on every pass, so a pass during streaming OCR always shows
            // the complete set found so far.
            _currentSearchText = searchText ?? string.Empty;
            _currentSearchResults.Clear();
            _currentSearchResults.AddRange(results);

            _currentSearchResultIndex = PickPreferredResultIndex(_currentSearchResults);

            _host.NavigationPanel?.UpdateSearchResults(
                _currentSearchResults.Count,
                _currentSearchResultIndex,
                searchText,
                scanLoadedPages,
                scanTotalPages);

            // With no hits, highlights are cleared on all documents, not just the current one,
            // because earlier passes may have marked any of them.
            if (_currentSearchResults.Count == 0)
            {
                ClearSearchHighlightsOnAllDocuments();
                _host.ImageViewer?.Invalidate();
                return;
            }

            // Safe to index here because a non-empty list always gets an index of 0 or more from
            // PickPreferredResultIndex.
            SearchResult navigateTarget = _currentSearchResults[_currentSearchResultIndex];
            if (ShouldNavigateToPreferred(navigateTarget))
            {
                NavigateToResult(navigateTarget);
                _searchNavigateAppliedForSession = true;
            }

            ApplySearchHighlightsForCurrentPage(null);
            UpdateCurrentSearchHighlight();

            // The same values are pushed again after navigation and highlighting, so the panel's
            // final update comes after any document switch made above.
            _host.NavigationPanel?.UpdateSearchResults(
                _currentSearchResults.Count,
                _currentSearchResultIndex,
                searchText,
                scanLoadedPages,
                scanTotalPages);
        }

        public async Task HandleSearchTextChangedAsync(string searchText)
        {
            // Every keystroke ends the previous session first, cancelling its debounce and any OCR
            // it was streaming.
            EndSearchSession();
            DocumentManager dm = _host.DocumentManager;
            if (dm == null || dm.Count == 0)
            {
                ClearResults(searchText ?? string.Empty);
                _host.NavigationPanel?.UpdateSearchResults(0, -1, searchText, null, null);
                return;
            }

            if (string.IsNullOrWhiteSpace(searchText))
            {
                ClearSearchHighlightsOnAllDocuments();
                ClearResults(string.Empty);
                _host.NavigationPanel?.UpdateSearchResults(0, -1, string.Empty, null, null);
                _host.ImageViewer.Invalidate();
                return;
            }

            // Text with a trailing space or tab and a space or tab inside it, such as "total due
            // ", is stored but not searched. Text like "total " has no inner space and is still
            // searched.
            bool endsWithWhitespace =
                searchText.Length > 0 && char.IsWhiteSpace(searchText[searchText.Length - 1]);
            bool hasInternalWhitespace =
                searchText.TrimEnd().IndexOf(' ') >= 0 || searchText.TrimEnd().IndexOf('\t') >= 0;
            if (endsWithWhitespace && hasInternalWhitespace)
            {
                _currentSearchText = searchText ?? string.Empty;
                return;
            }

            _searchSessionCts = new CancellationTokenSource();
            CancellationToken token = _searchSessionCts.Token;

            try
            {
                // Debounce: if another change arrives within 200 ms, EndSearchSession cancels this
                // token and the delay throws, ending this call quietly.
                await Task.Delay(SearchDebounceMilliseconds, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (token.IsCancellationRequested)
                return;

            // The origin is captured only after the debounce, so it reflects the page shown when
            // the search actually runs.
            ClearSearchHighlightsOnAllDocuments();
            _searchNavigateAppliedForSession = false;
            _searchOriginDocumentIndex = _host.CurrentDocumentIndex;
            _searchOriginPage = _host.CurrentPage;
            _searchOriginPrepComplete = false;

            try
            {
                foreach (int docIndex in EnumerateSearchDocumentIndices(dm.Count, _searchOriginDocumentIndex))
                {
                    if (token.IsCancellationRequested)
                        return;

                    DocumentEntry doc = dm.GetDocument(docIndex);
                    if (doc == null)
                        continue;

                    // PDFs whose search text is not complete are OCR'd progressively; other
                    // documents are either loaded in full (non-PDF) or already searchable.
                    bool pdfNeedsSearchOcr = doc.IsPdf && !dm.IsPdfTextSearchOcrComplete(doc);

                    if (pdfNeedsSearchOcr)
                    {
                        // At least 1, so the panel never gets a zero total. The seeded loaded
                        // count shows pages already searchable before OCR starts.
                        int totalPages = Math.Max(1, doc.PageCount);
                        int seededLoaded = dm.CountSearchablePdfPages(doc);
                        ApplyAggregatedSearchResults(
                            searchText,
                            token,
                            seededLoaded,
                            totalPages);
                        // Tracked only for the length of the OCR await, so EndSearchSession can
                        // stop this document's OCR.
                        _streamingOcrDocPath = doc.OriginalPath;

                        // Progress<T> posts each report to the synchronization context captured
                        // here. Each report re-runs the full search with the pages OCR'd so far.
                        var progress = new Progress<PdfSearchOcrProgress>(p =>
                        {
                            if (token.IsCancellationRequested)
                                return;
                            // A finished or unknown-size report sends null progress, so the panel
                            // stops showing a partial scan.
                            int? lp = p.Complete || p.TotalPages <= 0 ? (int?)null : p.LoadedPages;
                            int? tp = p.Complete || p.TotalPages <= 0 ? (int?)null : p.TotalPages;
                            ApplyAggregatedSearchResults(
                                searchText,
                                token,
                                lp,
                                tp);
                        });

                        try
                        {
                            await dm.EnsurePdfOcrForSearchProgressiveAsync(doc, progress, token);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        finally
                        {
                            _streamingOcrDocPath = null;
                        }

                        if (token.IsCancellationRequested)
                            return;

                        // The origin document is marked prepared only after its OCR finishes,
                        // which lets ShouldNavigateToPreferred navigate to hits elsewhere.
                        if (docIndex == _searchOriginDocumentIndex)
                            _searchOriginPrepComplete = true;

                        ApplyAggregatedSearchResults(searchText, token, null, null);
                        continue;
                    }

                    if (!doc.IsPdf)
                    {
                        // This call takes no token, so cancellation is checked only once it
                        // completes.
                        await dm.EnsureOcrDataLoadedAsync(doc, false, false, null, true);
                        if (token.IsCancellationRequested)
                            return;
                        if (docIndex == _searchOriginDocumentIndex)
                            _searchOriginPrepComplete = true;
                        ApplyAggregatedSearchResults(searchText, token, null, null);
                        continue;
                    }

                    if (docIndex == _searchOriginDocumentIndex)
                        _searchOriginPrepComplete = true;
                    ApplyAggregatedSearchResults(searchText, token, null, null);
                }
            }
            finally
            {
                // Clears the tracked path on every exit, including early returns on cancellation.
                _streamingOcrDocPath = null;
            }
        }

        public void MoveToNextResult()
        {
            // Stepping through results ends the running session, which also stops any OCR still
            // streaming for it.
            EndSearchSession();
            if (_currentSearchResults == null || _currentSearchResults.Count == 0)
                return;

            // Wraps around. With 3 results, -1 goes to 0, 0 goes to 1, and 2 goes back to 0.
            if (_currentSearchResultIndex < 0 || _currentSearchResultIndex >= _currentSearchResults.Count - 1)
                _currentSearchResultIndex = 0;
            else
                _currentSearchResultIndex++;

            SearchResult result = _currentSearchResults[_currentSearchResultIndex];
            if (result == null)
                return;

            NavigateToResult(result);

            // Centres on the whole text element's bounds, not on the matched substring.
            if (result.TextElement?.Bbox != null)
            {
                var (x1, x2, y1, y2) = result.TextElement.Bbox.GetBounds();
                var rect = new Rectangle(
                    (int)x1,
                    (int)y1,
                    (int)result.TextElement.GetWidth(),
                    (int)result.TextElement.GetHeight());
                _host.HighlightRegion(rect);
            }
            else
            {
                _host.ImageViewer.Invalidate();
            }

            ApplySearchHighlightsForCurrentPage(null);
            _host.NavigationPanel?.UpdateSearchResults(
                _currentSearchResults.Count,
                _currentSearchResultIndex,
                _currentSearchText,
                null,
                null);

            UpdateCurrentSearchHighlight();
        }

        /// <summary>
        /// Highlights are rebuilt from scratch. Results are filtered by the viewer's current
        /// document index, and the current page is passed to AddSearchHighlights.
        /// </summary>
        public void ApplySearchHighlightsForCurrentPage(DocumentEntry docOverride = null)
        {
            DocumentEntry doc = docOverride ?? _host.CurrentDocument;
            if (doc == null)
                return;

            doc.ClearSearchHighlights();

            if (_currentSearchResults == null || _currentSearchResults.Count == 0)
            {
                _host.ImageViewer?.Invalidate();
                return;
            }

            int docIndex = _host.CurrentDocumentIndex;
            var pageResults = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(_currentSearchResults, r => r != null && r.DocumentIndex == docIndex));
            doc.AddSearchHighlights(pageResults, _host.CurrentPage);
            _host.ImageViewer?.Invalidate();
        }

        public void ApplySearchHighlightsForCurrentDocument()
        {
            ApplySearchHighlightsForCurrentPage(null);
        }

        public void UpdateCurrentSearchHighlight()
        {
            DocumentEntry doc = _host.CurrentDocument;
            if (doc == null)
                return;

            // Every search highlight is reset to the base colour first, so at most one stays
            // marked as current.
            foreach (HighlightEntry hl in doc.Highlights)
            {
                if (hl.IsSearchHighlight)
                    hl.Color = SearchHighlightColor;
            }

            if (_currentSearchResults == null || _currentSearchResults.Count == 0)
            {
                _host.ImageViewer.Invalidate();
                return;
            }

            if (_currentSearchResultIndex < 0 || _currentSearchResultIndex >= _currentSearchResults.Count)
            {
                _host.ImageViewer.Invalidate();
                return;
            }

            SearchResult result = _currentSearchResults[_currentSearchResultIndex];
            // No current mark is drawn when the current result lies in another document or has no
            // bounding box.
            if (result == null || result.DocumentIndex != _host.CurrentDocumentIndex || result.TextElement?.Bbox == null)
            {
                _host.ImageViewer.Invalidate();
                return;
            }

            Rectangle resultRect;
            // The matched substring's box is preferred; the whole element's box is the fallback.
            Rectangle? partialBoundingBox = result.TextElement.GetPartialBoundingBox(result.MatchStartIndex, result.MatchLength);
            if (partialBoundingBox.HasValue)
            {
                resultRect = partialBoundingBox.Value;
            }
            else
            {
                var (x1, x2, y1, y2) = result.TextElement.Bbox.GetBounds();
                resultRect = new Rectangle(
                    (int)x1,
                    (int)y1,
                    (int)result.TextElement.GetWidth(),
                    (int)result.TextElement.GetHeight());
            }

            foreach (HighlightEntry hl in doc.Highlights)
            {
                // Only a search highlight on the result's page with exactly this rectangle is
                // recoloured. If none is equal, no highlight is marked current.
                if (hl.IsSearchHighlight && hl.Page == result.PageIndex && hl.Rect == resultRect)
                {
                    hl.Color = CurrentSearchHighlightColor;
                    break;
                }
            }

            _host.ImageViewer.Invalidate();
        }

        public static bool IsSearchHighlightColor(Color color)
        {
            // Compares full ARGB values, so a highlight in the current-match colour returns false.
            return color.ToArgb() == SearchHighlightColor.ToArgb();
        }

        /// <summary>
        /// Resets the session origin along with the results, so the next pass falls back to the
        /// live current document and page.
        /// </summary>
        private void ClearResults(string currentText)
        {
            _currentSearchResults.Clear();
            _currentSearchResultIndex = -1;
            _currentSearchText = currentText;
            _searchOriginDocumentIndex = -1;
            _searchOriginPage = 0;
            _searchNavigateAppliedForSession = false;
            _searchOriginPrepComplete = false;
        }
    }
}
