/*
 * Keeps track of the viewer's open documents and of which document and page are shown, and leaves
 * every control update and drawing step to the host it is given. LoadDocuments adds files,
 * activates the first new one, and then starts a background initialization that is not awaited;
 * when that finishes, it decides again whether search should be enabled. ActivateDocument chooses
 * a page and hands it to DisplayPage, which opens or scrolls the continuous multi-page view and
 * records the page. Two maps carry state between calls: the paths still initializing, and the last
 * page seen for each document key. CaptureState and ApplyPersistedState turn this workspace into
 * workbook state and back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// Owns the document/page workspace lifecycle that previously ran in ImageInputForm.
    /// ImageInputForm remains the visual host; this controller coordinates engine/model state
    /// and delegates concrete UI work back to the host.
    /// </summary>
    internal sealed class ImageViewerDocumentController
    {
        /// <summary>
        /// Every UI and manager call goes through the host, and the host holds the current index,
        /// page, file path and displayed path that this class reads and writes.
        /// </summary>
        private readonly IImageViewerDocumentHost _host;
        /// <summary>
        /// Holds paths whose background initialization has started but not finished. Search stays
        /// off while the current path is in this set and its OCR is not yet search-ready. Paths are
        /// matched without regard to case.
        /// </summary>
        private readonly HashSet<string> _initializingDocs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the last page viewed for each document key (see GetDocKey). ActivateDocument uses
        /// it when it gets no page override. Keys are matched without regard to case.
        /// </summary>
        private readonly Dictionary<string, int> _lastPageByDocPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public ImageViewerDocumentController(IImageViewerDocumentHost host)
        {
            // Fails at construction because every method uses _host without checking it for null.
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Returns true only for a PDF, and only when the automatic asynchronous image OCR setting
        /// is off. A null document gives false.
        /// </summary>
        private bool ShouldShowManualImageOcrButton(DocumentEntry doc)
        {
            return doc?.IsPdf == true && !ExcelAddIn1.Properties.Settings.Default.EnablePdfImageOcrAsync;
        }

        private void UpdateImageOcrButtonVisibility(DocumentEntry doc)
        {
            _host.NavigationPanel?.SetImageOcrButtonVisible(ShouldShowManualImageOcrButton(doc));
        }

        /// <summary>
        /// Adds the documents, moves to the first one that was loaded, and starts initialization
        /// without waiting for it. silentOnEmpty hides the message box when nothing loads;
        /// ApplyPersistedState uses this during a restore.
        /// </summary>
        public void LoadDocuments(IEnumerable<string> paths, bool silentOnEmpty = false)
        {
            // Search is switched off first. UpdateSearchEnabledForCurrent switches it back on,
            // either at once in the empty branch or after initialization ends.
            _host.NavigationPanel?.SetSearchEnabled(false);

            Stopwatch swEnqueue = Stopwatch.StartNew();
            var loaded = _host.DocumentManager.LoadDocuments(paths);
            long msLoad = swEnqueue.ElapsedMilliseconds;

            // Nothing new was loaded. An empty manager resets the whole workspace; otherwise the
            // current document stays and only the selector, page controls and search state are
            // refreshed.
            if (loaded.Count == 0)
            {
                CysaFenDebugLog.LogTiming("DocLoad", "DocumentManager.LoadDocuments", msLoad, $"loaded=0 silent={silentOnEmpty}");
                if (!silentOnEmpty)
                    System.Windows.Forms.MessageBox.Show("No files were selected or they could not be found.");

                if (_host.DocumentManager.Count == 0)
                {
                    ClearDocuments();
                }
                else
                {
                    _host.UpdateDocumentSelector();
                    _host.UpdatePageControls();
                    UpdateSearchEnabledForCurrent();
                }

                return;
            }

            // Takes new documents to be at the end of the manager's list. For example, 3 existing
            // plus 2 loaded gives Count 5, so the first new index is 5 - 2 = 3. Max keeps the
            // index from going negative.
            int firstNewIndex = Math.Max(0, _host.DocumentManager.Count - loaded.Count);

            _host.HighlightManager?.ClearFlash();
            _host.CurrentDocumentIndex = firstNewIndex;
            // Page 1 is only a starting value; ActivateDocument still uses any page remembered for
            // the new document.
            _host.CurrentPage = 1;
            _host.UpdateDocumentSelector();

            swEnqueue.Restart();
            ActivateDocument(_host.CurrentDocumentIndex);
            long msActivate = swEnqueue.ElapsedMilliseconds;
            var firstDoc = loaded.FirstOrDefault();
            CysaFenDebugLog.LogTiming(
                "DocLoad",
                "LoadDocuments + ActivateDocument",
                msLoad + msActivate,
                $"managerMs={msLoad} activateFirstDocMs={msActivate} file={Path.GetFileName(firstDoc?.OriginalPath ?? "")} type={firstDoc?.Type.ToString() ?? "?"} pageCount={firstDoc?.PageCount ?? 0}");

            // Each path is marked as initializing, and gets a remembered page of 1 if it has none,
            // before the async work starts. The marks are therefore in place when
            // UpdateSearchEnabledForCurrent checks them on the next line.
            var pathsToInit = loaded.ConvertAll(d => d.OriginalPath);
            if (pathsToInit.Count > 0)
            {
                foreach (var p in pathsToInit)
                {
                    if (!string.IsNullOrWhiteSpace(p))
                    {
                        _initializingDocs.Add(p);
                        if (!_lastPageByDocPath.ContainsKey(p)) _lastPageByDocPath[p] = 1;
                    }
                }

                UpdateSearchEnabledForCurrent();
                // Not awaited, so LoadDocuments returns at the task's first await. The task's
                // finally block later removes these marks and checks search again.
                RunInitializationAndEnableSearchAsync(pathsToInit);
            }
        }

        /// <summary>
        /// Returns how many documents were removed. Out-of-range and duplicate indexes are dropped,
        /// and the rest are sorted highest first, so removing a later index cannot shift an earlier
        /// one still waiting to be removed.
        /// </summary>
        public int RemoveDocumentsAt(IEnumerable<int> indexes)
        {
            if (_host.DocumentManager == null || indexes == null)
                return 0;

            var distinctIndexes = indexes
                .Where(index => index >= 0 && index < _host.DocumentManager.Count)
                .Distinct()
                .OrderByDescending(index => index)
                .ToList();

            if (distinctIndexes.Count == 0)
                return 0;

            // Before anything is removed, notes whether the active document is being removed and
            // how many removed documents sit before it; the new active index is computed from
            // these.
            int activeIndexBeforeRemove = _host.CurrentDocumentIndex;
            int removedBeforeActive = 0;
            bool removedActiveDocument = false;
            var removedDocKeys = new List<string>();

            foreach (int index in distinctIndexes)
            {
                var doc = _host.DocumentManager.GetDocument(index);
                // Keys are collected now because the entries can no longer be found by index once
                // they are removed.
                string key = GetDocKey(doc);
                if (!string.IsNullOrWhiteSpace(key))
                    removedDocKeys.Add(key);

                if (index == activeIndexBeforeRemove)
                    removedActiveDocument = true;
                else if (index < activeIndexBeforeRemove)
                    removedBeforeActive++;
            }

            int removed = _host.DocumentManager.RemoveDocumentsAt(distinctIndexes);
            if (removed == 0)
                return 0;

            // Forgets the remembered pages of the removed documents, so a document loaded again
            // later starts at page 1.
            foreach (string key in removedDocKeys)
                _lastPageByDocPath.Remove(key);

            if (_host.DocumentManager.Count == 0)
            {
                ResetViewerAfterRemovingAllDocuments();
                return removed;
            }

            if (removedActiveDocument)
            {
                // Removing the displayed document implicitly selects another document.
                // This is a different convention from removing a non-active document: the
                // newly selected document should start from its own first page.
                _host.CurrentPage = 1;
            }

            // Example: active index 4, with indexes 1 and 2 removed, gives 4 - 2 = 2, which is the
            // same document. Removing active index 4 when four documents remain gives Min(4, 3) =
            // 3, the new last document.
            int targetIndex = removedActiveDocument
                ? Math.Min(activeIndexBeforeRemove, _host.DocumentManager.Count - 1)
                : activeIndexBeforeRemove - removedBeforeActive;
            _host.CurrentDocumentIndex = Math.Max(0, Math.Min(targetIndex, _host.DocumentManager.Count - 1));
            _host.UpdateDocumentSelector();
            ActivateDocument(_host.CurrentDocumentIndex);
            return removed;
        }

        /// <summary>
        /// An out-of-range index does nothing. The previous document's page is saved before
        /// switching. The page comes from pageOverride or else the remembered page, and falls back
        /// to 1 when outside 1..PageCount; a page count of 0 is treated as 1.
        /// </summary>
        public void ActivateDocument(int index, int? pageOverride = null)
        {
            if (index < 0 || index >= _host.DocumentManager.Count)
                return;

            var previousDoc = _host.CurrentDocument;
            if (previousDoc != null && _host.CurrentPage > 0)
                SaveLastPage(previousDoc, _host.CurrentPage);

            _host.NavigationPanel?.SetSelectedDocument(index);
            _host.CurrentDocumentIndex = index;
            var doc = _host.DocumentManager.GetDocument(index);
            if (doc == null)
            {
                RefreshAfterMutation();
                return;
            }

            _host.CurrentFilePath = doc.OriginalPath;
            UpdateSearchEnabledForCurrent();
            UpdateImageOcrButtonVisibility(doc);

            int page = pageOverride ?? GetLastPage(doc);
            if (page < 1 || page > Math.Max(1, doc?.PageCount ?? 1))
                page = 1;

            _host.CurrentPage = page;

            // A document with no pages clears the viewer and stops, because there is nothing to
            // highlight or show.
            if (doc.PageCount == 0)
            {
                _host.CurrentPage = 1;
                _host.SetViewerImage(null);
                _host.UpdatePageControls();
                return;
            }

            if (_host.CurrentPage < 1 || _host.CurrentPage > doc.PageCount)
                _host.CurrentPage = 1;

            // Docs can reload page count after activation (e.g. PDF init / reordering), so
            // this guard reasserts a sane stored page before the highlight/display path uses it.
            _host.NavigationPanel?.SyncStoredPageForDocument(index, _host.CurrentPage);

            // The highlight manager gets the page before DisplayPage runs, because DisplayPage can
            // return early without setting it.
            _host.HighlightManager?.SetDocument(doc, _host.CurrentPage);
            DisplayPage(_host.CurrentPage);
        }

        /// <summary>
        /// Resets to no documents: viewer image, manager, index -1, page 1, navigation list,
        /// highlights, remembered pages, continuous view, scroll extent and selection. It leaves
        /// _initializingDocs alone; a running initialization removes its own paths in its finally
        /// block.
        /// </summary>
        public void ClearDocuments()
        {
            if (_host.ImageViewer != null)
                _host.ImageViewer.Image = null;
            _host.DisplayedDocumentPath = null;
            _host.DocumentManager.ClearDocuments();
            _host.CurrentDocumentIndex = -1;
            _host.CurrentFilePath = null;
            _host.CurrentPage = 1;
            _host.NavigationPanel?.ClearDocuments();
            _host.NavigationPanel?.SetImageOcrButtonVisible(false);
            _host.HighlightManager?.ClearFlash();
            _lastPageByDocPath.Clear();
            _host.ExitMultiPageContinuousView();
            if (_host.ScrollPanel != null)
            {
                _host.ScrollPanel.AutoScrollMinSize = Size.Empty;
                _host.ScrollPanel.AutoScrollPosition = Point.Empty;
            }

            _host.State.ResetSelection();
        }

        /// <summary>
        /// Brings the view back in line after the manager's list has changed. If the list is empty
        /// the viewer is blanked. Otherwise the index is clamped: with 3 documents, index 5 becomes
        /// 2 and index -1 becomes 0.
        /// </summary>
        public void RefreshAfterMutation()
        {
            if (_host.DocumentManager == null || _host.DocumentManager.Count == 0)
            {
                if (_host.ImageViewer != null)
                {
                    _host.ImageViewer.Image = null;
                    _host.ImageViewer.Invalidate();
                }
                _host.DisplayedDocumentPath = null;
                _host.CurrentDocumentIndex = -1;
                _host.CurrentPage = 1;
                _host.CurrentFilePath = null;
                _host.NavigationPanel?.ClearDocuments();
                _host.UpdatePageControls();
                return;
            }

            if (_host.CurrentDocumentIndex < 0 || _host.CurrentDocumentIndex >= _host.DocumentManager.Count)
                _host.CurrentDocumentIndex = Math.Max(0, Math.Min(_host.CurrentDocumentIndex, _host.DocumentManager.Count - 1));

            // The shown document's pages may have changed, so its view is rebuilt, not kept.
            _host.DisplayedDocumentPath = null;
            // DisplayedDocumentPath is now null, so DisplayPage's same-document check fails and it
            // enters the continuous view again instead of only scrolling.
            ActivateDocument(_host.CurrentDocumentIndex);
            _host.UpdateDocumentSelector();
        }

        /// <summary>
        /// Gathers the non-null entries in manager order. An index of -1 (no documents) is stored
        /// as 0, and the page is stored as at least 1. previousState is passed through to the
        /// mapper unchanged.
        /// </summary>
        public CysaFenWorkbookState CaptureState(string workbookFullName = null, CysaFenWorkbookState previousState = null)
        {
            var docs = new List<DocumentEntry>();
            if (_host.DocumentManager != null)
            {
                for (int i = 0; i < _host.DocumentManager.Count; i++)
                {
                    var doc = _host.DocumentManager.GetDocument(i);
                    if (doc != null)
                        docs.Add(doc);
                }
            }

            return new DocumentStateMapper().Capture(
                docs,
                Math.Max(0, _host.CurrentDocumentIndex),
                Math.Max(1, _host.CurrentPage),
                workbookFullName,
                previousState);
        }
        /// <summary>Restores the user's workspace from CysaFen workbook state.</summary>
        public void ApplyPersistedState(CysaFenWorkbookState state, Excel.Workbook workbook = null)
        {
            // Missing or empty state clears the workspace and refreshes the selector and page
            // controls.
            if (state == null || state.Documents == null || state.Documents.Count == 0)
            {
                ClearDocuments();
                _host.UpdateDocumentSelector();
                _host.UpdatePageControls();
                return;
            }

            string workbookFullName = null;
            // Reading FullName from the workbook can throw. If it does, the name stays null and
            // the restore goes on without it.
            try { workbookFullName = workbook?.FullName; } catch { }

            var mapper = new DocumentStateMapper();
            // The embedded store is created only when a workbook is given; without it,
            // ResolvePathWithEmbedded returns each original path unchanged.
            var embeddedStore = workbook != null ? new EmbeddedSourceStore() : null;
            var loadPaths = new List<string>();
            foreach (var originalPath in mapper.GetDocumentPaths(state, workbookFullName))
            {
                string resolved = ResolvePathWithEmbedded(workbook, embeddedStore, originalPath);
                // Paths that resolve to the same file, ignoring case, are loaded only once.
                if (!string.IsNullOrWhiteSpace(resolved) && !loadPaths.Any(p => string.Equals(p, resolved, StringComparison.OrdinalIgnoreCase)))
                    loadPaths.Add(resolved);
            }

            // Clearing first leaves only the restored documents in the manager.
            ClearDocuments();
            if (loadPaths.Count == 0)
            {
                _host.UpdateDocumentSelector();
                _host.UpdatePageControls();
                return;
            }

            LoadDocuments(loadPaths, silentOnEmpty: true);
            if (_host.DocumentManager == null || _host.DocumentManager.Count == 0)
            {
                ClearDocuments();
                _host.UpdateDocumentSelector();
                _host.UpdatePageControls();
                return;
            }

            mapper.Apply(state, _host.DocumentManager, workbookFullName);
            // The stored index is clamped to the documents that actually loaded; for example,
            // index 7 with 3 loaded gives 2.
            _host.CurrentDocumentIndex = Math.Max(0, Math.Min(state.CurrentDocumentIndex, _host.DocumentManager.Count - 1));
            int targetPage = Math.Max(1, state.CurrentPage);
            _host.UpdateDocumentSelector();
            ActivateDocument(_host.CurrentDocumentIndex);

            var activeDoc = _host.CurrentDocument;
            if (activeDoc != null)
            {
                // The stored page is capped at the page count. For example, page 12 in a 9-page
                // document gives 9. A document with no pages gives 1, and DisplayPage then does
                // nothing.
                int clampedPage = Math.Max(1, activeDoc.PageCount);
                int restoredPage = Math.Min(targetPage, clampedPage);
                DisplayPage(restoredPage);
                // Set after DisplayPage because DisplayPage can return before it assigns
                // CurrentPage itself, for example when continuous scroll is off.
                _host.CurrentPage = restoredPage;
            }
            else
            {
                DisplayPage(1);
            }

            return;
        }


        /// <summary>
        /// Asks the embedded store for a load path for one original path. An exception, a null or
        /// empty list, or a blank first entry all fall back to originalPath.
        /// </summary>
        private static string ResolvePathWithEmbedded(Excel.Workbook workbook, EmbeddedSourceStore embeddedStore, string originalPath)
        {
            if (string.IsNullOrWhiteSpace(originalPath)) return originalPath;
            if (workbook == null || embeddedStore == null) return originalPath;

            try
            {
                var restoredPaths = embeddedStore.ResolveLoadPathsFromEmbeddedMetadata(workbook, new[] { originalPath });
                if (restoredPaths != null && restoredPaths.Count > 0 && !string.IsNullOrWhiteSpace(restoredPaths[0]))
                    return restoredPaths[0];
            }
            catch
            {
                // ignore and fallback
            }

            return originalPath;
        }
        
        /// <summary>
        /// Returns false only when the manager is null, the path is blank, or the document is not
        /// loaded; otherwise returns true. For the active document, no override changes nothing, an
        /// out-of-range override becomes page 1, and the current page is not redrawn.
        /// </summary>
        public bool TryFocusDocument(string path, int? pageOverride = null)
        {
            if (_host.DocumentManager == null || string.IsNullOrWhiteSpace(path))
                return false;

            int idx = _host.DocumentManager.GetDocumentIndex(path);
            if (idx < 0)
                return false;

            var doc = _host.DocumentManager.GetDocument(idx);
            if (idx == _host.CurrentDocumentIndex)
            {
                if (!pageOverride.HasValue)
                    return true;

                int page = pageOverride.Value;
                if (page < 1 || page > Math.Max(1, doc?.PageCount ?? 1))
                    page = 1;

                // Keep this path aligned with ActivateDocument(): even when the document
                // is already active, the stored page remains part of the navigation contract.
                _host.NavigationPanel?.SyncStoredPageForDocument(idx, page);

                if (page == _host.CurrentPage)
                    return true;

                _host.HighlightManager?.SetDocument(doc, page);
                DisplayPage(page);
                _host.CurrentPage = page;
                return true;
            }

            ActivateDocument(idx, pageOverride);
            _host.CurrentDocumentIndex = idx;
            return true;
        }

        /// <summary>
        /// Initializes the documents, fetches embedded text for PDFs, refreshes the current
        /// document's PdfInitialized flag, and then starts image OCR if the setting is on.
        /// Exceptions are logged, not rethrown. The finally block always removes the initializing
        /// marks and updates search on the panel's thread.
        /// </summary>
        public async Task RunInitializationAndEnableSearchAsync(List<string> documentPaths)
        {
            var swInit = Stopwatch.StartNew();
            try
            {
                await _host.DocumentManager.InitializeDocumentsAsync(documentPaths);
                CysaFenDebugLog.LogTiming("DocLoad", "InitializeDocumentsAsync", swInit.ElapsedMilliseconds, $"docs={documentPaths?.Count ?? 0}");
                await PrefetchEmbeddedTextForOpenDocumentsAsync(documentPaths);

                // The user can switch documents during the awaits, so the flag is set on whichever
                // document is current now, which may not be one that was loaded.
                if (_host.CurrentDocument != null)
                    _host.CurrentDocument.PdfInitialized = _host.DocumentManager.HasSearchReadyOcr(_host.CurrentDocument);

                // Do not wait for the automatic image OCR queue before enabling search.
                // It is not part of the search-critical path and can run concurrently.
                if (ExcelAddIn1.Properties.Settings.Default.EnablePdfImageOcrAsync)
                    _ = RunPdfImageOcrAsync(documentPaths);
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogTiming("DocLoad", "InitializeDocumentsAsync failed", swInit.ElapsedMilliseconds, ex.Message);
            }
            finally
            {
                foreach (var p in documentPaths)
                {
                    if (!string.IsNullOrWhiteSpace(p)) _initializingDocs.Remove(p);
                }

                // BeginInvoke needs a window handle, so the update is skipped when the panel has
                // none; search is then updated at the next activation.
                if (_host.NavigationPanel != null && _host.NavigationPanel.IsHandleCreated)
                {
                    if (_host.NavigationPanel.InvokeRequired)
                        _host.NavigationPanel.BeginInvoke(new Action(() => UpdateSearchEnabledForCurrent()));
                    else
                        UpdateSearchEnabledForCurrent();
                }
            }
        }

        /// <summary>
        /// Works through paths one at a time. It only handles .pdf paths that are still loaded and
        /// are PDFs without embedded text. Each document's exception is swallowed, so one failure
        /// does not stop the others.
        /// </summary>
        private async Task PrefetchEmbeddedTextForOpenDocumentsAsync(List<string> documentPaths)
        {
            if (documentPaths == null || documentPaths.Count == 0 || _host.DocumentManager == null)
                return;

            foreach (var path in documentPaths)
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                var ext = System.IO.Path.GetExtension(path);
                if (!string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    int idx = _host.DocumentManager.GetDocumentIndex(path);
                    if (idx < 0)
                        continue;

                    var doc = _host.DocumentManager.GetDocument(idx);
                    if (doc == null || !doc.IsPdf || doc.HasEmbeddedText)
                        continue;

                    await _host.DocumentManager.EnsureEmbeddedTextAsync(doc);
                }
                catch (Exception)
                {
                }
            }
        }

        private void UpdateSearchEnabledForCurrent()
        {
            var doc = _host.CurrentDocument;
            string path = _host.CurrentDocument?.OriginalPath;

            // Search is always enabled once the OCR engine is ready (text layer or embedded cache).
            // Image OCR is a best-effort background task and can be queued indefinitely when
            // engines are misconfigured; gating Search on it kept users disabled.
            bool searchReady = doc != null && _host.DocumentManager != null && _host.DocumentManager.HasSearchReadyOcr(doc);
            // Search is off only when the current document is still initializing and its OCR is
            // not search-ready. For example, "a.pdf" is disabled while it is in _initializingDocs
            // and becomes enabled once the finally block removes it. No document or a blank path
            // enables search.
            bool searchEnabled = searchReady
                || string.IsNullOrWhiteSpace(path)
                || !_initializingDocs.Contains(path);

            _host.NavigationPanel?.SetSearchEnabled(searchEnabled);
            // The image-OCR button follows the same enabled state as search.
            _host.NavigationPanel?.SetImageOcrButtonEnabled(searchEnabled);
        }
        public void RefreshSearchAvailability()
        {
            UpdateSearchEnabledForCurrent();
        }
        /// <summary>
        /// Keeps only .pdf paths and handles them one after another, skipping documents the manager
        /// says to defer. Each poll sets the loading indicator from status.IsActive, and a null
        /// status counts as inactive. Polling runs every 1200 ms with a 240 000 ms limit per
        /// document. One exception ends the whole loop, and the finally block turns the indicator
        /// off.
        /// </summary>
        private async Task RunPdfImageOcrAsync(List<string> documentPaths)
        {
            var pdfPaths = documentPaths?
                .Where(p => string.Equals(Path.GetExtension(p), ".pdf", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (pdfPaths == null || pdfPaths.Count == 0)
                return;

            _host.NavigationPanel?.SetImageOcrLoading(true);

            try
            {
                foreach (var path in pdfPaths)
                {
                    int idx = _host.DocumentManager.GetDocumentIndex(path);
                    var doc = idx >= 0 ? _host.DocumentManager.GetDocument(idx) : null;
                    if (_host.DocumentManager.ShouldDeferExpensiveBackgroundInitialization(doc))
                    {
                        CysaFenDebugLog.LogTiming(
                            "DocLoad",
                            "Deferred automatic PDF image OCR",
                            0,
                            $"{doc.DisplayName} pages={doc.PageCount}");
                        continue;
                    }

                    await _host.DocumentManager.InitializePdfImagesWithPollingAsync(
                        path,
                        status =>
                        {
                            bool isActive = status?.IsActive ?? false;
                            _host.NavigationPanel?.SetImageOcrLoading(isActive);
                        },
                        pollIntervalMs: 1200,
                        timeoutMs: 240_000);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _host.NavigationPanel?.SetImageOcrLoading(false);
            }
        }


        /// <summary>
        /// Runs image OCR for the current PDF when the user asks. The button is disabled while it
        /// runs. Unlike the automatic path, a "queued" status also keeps the loading indicator on.
        /// The finally block turns the indicator off and enables the button again.
        /// </summary>
        public async Task RunImageOcrForCurrentAsync()
        {
            var doc = _host.CurrentDocument;
            if (doc == null || !doc.IsPdf)
                return;

            _host.NavigationPanel?.SetImageOcrLoading(true);
            _host.NavigationPanel?.SetImageOcrButtonEnabled(false);

            try
            {
                await _host.DocumentManager.InitializePdfImagesWithPollingAsync(
                    doc.OriginalPath,
                    status =>
                    {
                        bool isActive = status?.IsActive == true
                            || string.Equals(status?.Status, "queued", StringComparison.OrdinalIgnoreCase);

                        _host.NavigationPanel?.SetImageOcrLoading(isActive);
                    },
                    pollIntervalMs: 1200,
                    timeoutMs: 240_000);
            }
            catch (Exception)
            {
                // Best-effort manual action; keep the current UI usable.
            }
            finally
            {
                _host.NavigationPanel?.SetImageOcrLoading(false);
                _host.NavigationPanel?.SetImageOcrButtonEnabled(true);
            }
        }

        /// <summary>
        /// Called off the UI thread, it queues itself with BeginInvoke and returns before anything
        /// is shown. It does nothing with no document, a page outside 1..PageCount, or continuous
        /// scroll off. Otherwise there are three outcomes: the same page already shown only records
        /// it, the same document scrolls to the page, and anything else enters the continuous view.
        /// </summary>
        public void DisplayPage(int pageIndex, bool landAtBottom = false)
        {
            if (_host.ScrollPanel != null && _host.ScrollPanel.InvokeRequired)
            {
                _host.ScrollPanel.BeginInvoke(new Action<int, bool>(DisplayPage), pageIndex, landAtBottom);
                return;
            }

            var doc = _host.CurrentDocument;
            if (doc == null)
                return;

            if (pageIndex < 1 || pageIndex > doc.PageCount)
                return;

            if (!_host.UseMultiPageContinuousScroll)
                return;

            var sw = Stopwatch.StartNew();
            // A null or empty displayed path never counts as the same document, so after a reset
            // the view is always rebuilt.
            bool sameDoc = !string.IsNullOrEmpty(_host.DisplayedDocumentPath)
                && string.Equals(_host.DisplayedDocumentPath, doc.OriginalPath, StringComparison.OrdinalIgnoreCase);

            if (sameDoc && pageIndex == _host.CurrentPage && _host.IsContinuousScrollActive)
            {
                SaveLastPage(doc, pageIndex);
                _host.UpdatePageControls();
                return;
            }

            _host.CurrentPage = pageIndex;

            // Document highlights and search highlights are applied for the new page before the
            // view scrolls or is rebuilt.
            _host.HighlightManager?.SetDocument(doc, _host.CurrentPage);
            _host.SearchController?.ApplySearchHighlightsForCurrentPage(doc);
            _host.DisplayedDocumentPath = doc.OriginalPath;

            if (sameDoc && _host.IsContinuousScrollActive)
            {
                _host.ScrollContinuousToPage(pageIndex, landAtBottom);
                SaveLastPage(doc, pageIndex);
                _host.UpdatePageControls();
                CysaFenDebugLog.LogTiming(
                    "Viewer",
                    "DisplayPage continuous scroll",
                    sw.ElapsedMilliseconds,
                    $"page={pageIndex} doc={System.IO.Path.GetFileName(doc.OriginalPath ?? "")}");
                return;
            }

            _host.EnterMultiPageContinuousView(doc, pageIndex, landAtBottom);
            SaveLastPage(doc, pageIndex);
            _host.UpdatePageControls();
            CysaFenDebugLog.LogTiming(
                "Viewer",
                "DisplayPage continuous",
                sw.ElapsedMilliseconds,
                $"page={pageIndex} doc={System.IO.Path.GetFileName(doc.OriginalPath ?? "")}");
        }

        /// <summary>
        /// Like ClearDocuments, but the manager is already empty and remembered pages are kept,
        /// because the removed keys were dropped earlier. It also detaches the highlight manager
        /// from any document.
        /// </summary>
        private void ResetViewerAfterRemovingAllDocuments()
        {
            if (_host.ImageViewer != null)
                _host.ImageViewer.Image = null;
            _host.DisplayedDocumentPath = null;
            _host.CurrentDocumentIndex = -1;
            _host.CurrentPage = 1;
            _host.CurrentFilePath = null;
            _host.NavigationPanel?.ClearDocuments();
            _host.HighlightManager?.ClearFlash();
            _host.HighlightManager?.SetDocument(null, 1);
            _host.ExitMultiPageContinuousView();
            _host.State.ResetSelection();

            if (_host.ScrollPanel != null)
            {
                _host.ScrollPanel.AutoScrollMinSize = Size.Empty;
                _host.ScrollPanel.AutoScrollPosition = Point.Empty;
            }
        }

        /// <summary>
        /// Called after the image-OCR setting changes, to show or hide the manual button for the
        /// current document.
        /// </summary>
        public void ApplyPdfImageOcrSetting()
        {
            UpdateImageOcrButtonVisibility(_host.CurrentDocument);
        }

        /// <summary>
        /// Uses OriginalPath, or DisplayName when the path is blank. Documents with no path but the
        /// same display name therefore share one remembered page.
        /// </summary>
        private string GetDocKey(DocumentEntry doc)
        {
            if (doc == null) return null;
            if (!string.IsNullOrWhiteSpace(doc.OriginalPath)) return doc.OriginalPath;
            return doc.DisplayName;
        }

        /// <summary>
        /// Returns 1 when there is no key, no entry, or a stored value of 0 or less. It does not
        /// check PageCount, so callers must clamp the page.
        /// </summary>
        private int GetLastPage(DocumentEntry doc)
        {
            string key = GetDocKey(doc);
            if (key != null && _lastPageByDocPath.TryGetValue(key, out int page) && page > 0)
                return page;
            return 1;
        }

        private void SaveLastPage(DocumentEntry doc, int page)
        {
            if (doc == null) return;
            string key = GetDocKey(doc);
            if (key == null) return;
            // A page of 0 or less is stored as 1, so GetLastPage never reads back an invalid
            // value.
            if (page <= 0) page = 1;
            _lastPageByDocPath[key] = page;
        }

        public void PersistLastVisitedPage(int page)
        {
            SaveLastPage(_host.CurrentDocument, page);
        }

    }
}
