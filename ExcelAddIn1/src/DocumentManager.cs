/*
 * Keeps the ordered list of loaded documents (images, PDFs, and Word files converted to temporary
 * PDFs) with a path-to-index map. It rasterizes PDF pages on demand through Docnet and fills
 * per-page text from an OCR worker service or from text embedded in the PDF. Loading only counts
 * PDF pages and leaves bitmap slots null until GetOrRenderPage or the strip queue renders them,
 * one at a time through a static gate. OCR work is deduplicated per normalized path in task
 * dictionaries, each behind its own lock: a page-by-page streaming job is tried first, then a bulk
 * request, then OCR of rendered images for pages still without text. Page removal rewrites
 * bitmaps, OCR, characters and highlights together, and PageSourceNumbers maps display pages back
 * to file pages so file reads and worker results land on the right page.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace ExcelAddIn1
{
    public partial class DocumentManager
    {
        /// <summary>
        /// Static, so at most one PDF page is rasterized at a time across all DocumentManager
        /// instances. Both the synchronous render in GetOrRenderPage and the background strip
        /// render pass through it. The page counting in InitializePdfEntry and the character
        /// reading in TryPopulateEmbeddedText open readers without taking it.
        /// </summary>
        private static readonly SemaphoreSlim PdfRasterizeGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The single Docnet library object that every document reader in this class is opened
        /// from.
        /// </summary>
        private static readonly IDocLib PdfLibrary = DocLib.Instance;
        /// <summary>
        /// Passed to every reader opened here, so the page count, rendered width and height, and
        /// pixel buffer all come from the same scale setting.
        /// </summary>
        private static readonly PageDimensions PdfRenderDimensions = new PageDimensions(2.0833333333333335);
        /// <summary>
        /// Extensions loaded as single-page images. Matching already ignores case, and
        /// TryCreateDocumentEntry also lower-cases the extension before the lookup.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"
            };
        /// <summary>
        /// Completed when the last interactive priority scope ends, and null whenever the scope
        /// count is zero.
        /// </summary>
        private TaskCompletionSource<bool> _interactiveOcrPriorityResumeTcs;
        /// <summary>
        /// Number of open interactive scopes; InitializeDocumentsAsync waits before each document
        /// while this is above zero.
        /// </summary>
        private int _interactiveOcrPriorityCount;
        /// <summary>
        /// Optional worker client. The public OCR and initialization methods check it and return
        /// early when it is null, while loading, rendering and embedded-text extraction still work
        /// without it.
        /// </summary>
        private readonly OcrService _ocrService;
        /// <summary>
        /// Display order of loaded documents; GetDocument and the path map both use positions in
        /// this list.
        /// </summary>
        private readonly List<DocumentEntry> _documents = new List<DocumentEntry>();
        /// <summary>
        /// Maps both the stored OriginalPath and its full-path form to a list index. It has to be
        /// rebuilt after any removal because every later index shifts down.
        /// </summary>
        private readonly Dictionary<string, int> _documentIndexByPath =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// At most one pending initialization task per normalized path, so repeated requests share
        /// one run. Completed entries are removed by the run itself or dropped lazily by readers
        /// that find them.
        /// </summary>
        private readonly Dictionary<string, Task> _documentInitializationTasks =
            new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// In-flight page-window loads keyed by path, start page and count; an identical request
        /// while one runs gets the same task back.
        /// </summary>
        private readonly Dictionary<string, Task> _pdfPageWindowTasks =
            new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Task<bool>> _embeddedTextTasks =
            new Dictionary<string, Task<bool>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Docnet raster resolution for PDF pages. Keep this aligned with
        /// <see cref="PdfRenderDimensions"/>; OCR coordinates are scaled by it
        /// (see <see cref="ScaleOcrDataForPdf"/>).
        /// </summary>
        private const int PdfRenderDpi = 150;
        /// <summary>
        /// At or above this page count a PDF counts as large, and InitializeDocumentAsync skips its
        /// full OCR run when the caller asks for deferral.
        /// </summary>
        private const int LargePdfDeferredInitializationPageThreshold = 100;
        /// <summary>
        /// PDF user-space units per inch; divided into PdfRenderDpi it gives the coordinate scale
        /// applied in ScaleOcrDataForPdf.
        /// </summary>
        private const float PdfPointsPerInch = 72f;
        /// <summary>
        /// Smallest allowed distance between a character's vertical center and a line's average
        /// center for the character to join that line; FindMatchingLineIndex uses the larger of
        /// this and 85% of the line height.
        /// </summary>
        private const int TextLineMergeTolerance = 14;
        /// <summary>
        /// When a line has no positive gap between characters, the word-gap threshold is the
        /// average character width times this.
        /// </summary>
        private const float CharacterSpaceMultiplier = 1.25f;
        /// <summary>
        /// A gap of at least this multiple of the wider neighbouring character always becomes a
        /// space.
        /// </summary>
        private const float CharacterPairSpaceMultiplier = 0.9f;
        /// <summary>
        /// A gap that already passes the baseline threshold also becomes a space once it reaches
        /// this fraction of the wider neighbour's width.
        /// </summary>
        private const float CharacterSpaceRatio = 0.35f;
        /// <summary>
        /// Lower bound on the space threshold, as a fraction of the wider neighbour's width, so
        /// narrow lines with tiny gaps still need a real gap.
        /// </summary>
        private const float CharacterBaselineGapRatio = 0.45f;
        /// <summary>
        /// Multiplier on the median gap when a line's gaps are fairly even.
        /// </summary>
        private const float UniformGapMultiplier = 2.1f;
        /// <summary>
        /// How far the threshold moves from the median gap toward the largest gap when the largest
        /// clearly stands out.
        /// </summary>
        private const float WordGapBlendFactor = 0.6f;
        /// <summary>
        /// Fraction of the shorter height that two vertical spans must share for a character that
        /// failed the center test to still join a line.
        /// </summary>
        private const float CharacterLineOverlapRatio = 0.35f;
        /// <summary>
        /// Worker job id of the streaming text job, stored under both the normalized original and
        /// working path, so disposing a document can cancel its job.
        /// </summary>
        private readonly Dictionary<string, string> _documentInitJobIds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _documentInitializationTasks.
        /// </summary>
        private readonly object _documentInitializationLock = new object();
        /// <summary>
        /// Guards _pdfPageWindowTasks.
        /// </summary>
        private readonly object _pdfPageWindowLock = new object();
        private readonly object _embeddedTextLock = new object();
        /// <summary>
        /// Keys are a normalized path plus display page; a successful TryAdd claims the render, so
        /// a second request for the same page is dropped while the first is running.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _stripPdfPageRenderInflight =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _documentInitJobIds.
        /// </summary>
        private readonly object _documentInitJobLock = new object();
        /// <summary>
        /// Guards the interactive scope count and its completion source, which must change
        /// together.
        /// </summary>
        private readonly object _interactiveOcrPriorityLock = new object();

        /// <summary>
        /// Raised synchronously after add, remove and clear operations that changed the list, once
        /// per batch. Page removal inside a document and OCR updates do not raise it.
        /// </summary>
        public event EventHandler DocumentsChanged;

        /// <summary>
        /// Without an OCR service the manager still loads and renders documents, but OCR requests
        /// return without doing anything.
        /// </summary>
        public DocumentManager(OcrService ocrService = null)
        {
            _ocrService = ocrService;
        }

        /// <summary>
        /// Valid indexes for GetDocument run from 0 to Count - 1.
        /// </summary>
        public int Count => _documents.Count;

        /// <summary>
        /// Returns null instead of throwing for an index outside the list.
        /// </summary>
        public DocumentEntry GetDocument(int index)
        {
            if (index < 0 || index >= _documents.Count)
            {
                return null;
            }

            return _documents[index];
        }

        public int GetDocumentIndex(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return -1;
            }

            // A loaded embedded copy is found by its own path too, under the original recorded for it.
            string normalizedPath = NormalizePath(EmbeddedSourceStore.GetRecordedOriginalPath(NormalizePath(path)));
            // The map holds both the raw OriginalPath and its full-path form, and keys compare
            // ignoring case, so either spelling finds the entry; anything else gives -1.
            return _documentIndexByPath.TryGetValue(normalizedPath, out int index)
                ? index
                : -1;
        }

        /// <summary>
        /// Reports whether an unfinished initialization task is registered for the path. A finished
        /// or null task found here is removed from the dictionary as a side effect, so this also
        /// tidies up.
        /// </summary>
        public bool IsDocumentInitializationInProgress(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            string normalizedPath = NormalizePath(path);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return false;
            }

            lock (_documentInitializationLock)
            {
                if (!_documentInitializationTasks.TryGetValue(normalizedPath, out Task task))
                {
                    return false;
                }

                if (task == null || task.IsCompleted)
                {
                    _documentInitializationTasks.Remove(normalizedPath);
                    return false;
                }

                return true;
            }
        }

        public void AddDocument(DocumentEntry document)
        {
            AddDocument(document, notify: true);
        }

        /// <summary>
        /// Appends the entry and records its index under both the raw and full-path form of
        /// OriginalPath. The index is Count - 1 after the Add, the new last position; an entry with
        /// a blank path gets no map key.
        /// </summary>
        private void AddDocument(DocumentEntry document, bool notify)
        {
            _documents.Add(document);
            string normalizedPath = NormalizePath(document.OriginalPath);
            if (!string.IsNullOrWhiteSpace(document.OriginalPath))
            {
                _documentIndexByPath[document.OriginalPath] = _documents.Count - 1;
            }

            if (!string.IsNullOrWhiteSpace(normalizedPath))
            {
                _documentIndexByPath[normalizedPath] = _documents.Count - 1;
            }

            if (notify)
            {
                OnDocumentsChanged();
            }
        }

        /// <summary>
        /// Removes and disposes one entry, then rebuilds the whole path map, because every entry
        /// after it moved down by one.
        /// </summary>
        private bool RemoveDocumentAt(int index, bool notify)
        {
            if (index < 0 || index >= _documents.Count)
            {
                return false;
            }

            DocumentEntry doc = _documents[index];
            _documents.RemoveAt(index);
            // Disposal cancels any worker job and deletes an owned temp file before the map is
            // rebuilt.
            DisposeDocumentEntry(doc);
            RebuildDocumentIndex();

            if (notify)
            {
                OnDocumentsChanged();
            }

            return true;
        }

        /// <summary>
        /// Removes several entries and returns how many went. Out-of-range and duplicate indexes
        /// are ignored, and the change event fires once at the end, only if anything was removed.
        /// </summary>
        public int RemoveDocumentsAt(IEnumerable<int> indexes)
        {
            if (indexes == null || _documents.Count == 0)
            {
                return 0;
            }

            // Indexes go from highest to lowest so an earlier removal never shifts an index still
            // waiting. Example: indexes {1, 3, 3, 9} with five documents become [3, 1]; removing 3
            // first leaves index 1 pointing at the same document.
            var ordered = indexes
                .Where(index => index >= 0 && index < _documents.Count)
                .Distinct()
                .OrderByDescending(index => index)
                .ToList();

            int removed = 0;
            foreach (int index in ordered)
            {
                if (RemoveDocumentAt(index, notify: false))
                {
                    removed++;
                }
            }

            if (removed > 0)
            {
                RebuildDocumentIndex();
                OnDocumentsChanged();
            }

            return removed;
        }

        /// <summary>
        /// Disposes every entry (cancelling its worker job, freeing bitmaps, deleting owned temp
        /// files) before emptying the list and map; the event fires only if something had been
        /// loaded.
        /// </summary>
        public void ClearDocuments()
        {
            bool hadDocuments = _documents.Count > 0;
            foreach (var doc in _documents)
            {
                DisposeDocumentEntry(doc);
            }

            _documents.Clear();
            _documentIndexByPath.Clear();
            if (hadDocuments)
            {
                OnDocumentsChanged();
            }
        }

        /// <summary>
        /// Recomputes the map from list order, skipping null entries and entries without a path. If
        /// two entries share a path, the later index wins.
        /// </summary>
        private void RebuildDocumentIndex()
        {
            _documentIndexByPath.Clear();
            for (int i = 0; i < _documents.Count; i++)
            {
                DocumentEntry doc = _documents[i];
                if (doc == null || string.IsNullOrWhiteSpace(doc.OriginalPath))
                {
                    continue;
                }

                string normalized = NormalizePath(doc.OriginalPath);
                _documentIndexByPath[doc.OriginalPath] = i;
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    _documentIndexByPath[normalized] = i;
                }
            }
        }

        /// <summary>
        /// Works in two passes. The first resolves each input to a full path and keeps only
        /// existing files that are neither loaded already nor repeated in this call, ignoring case.
        /// The second creates entries and adds each without notification. Files that fail to load
        /// are left out of the result, because TryCreateDocumentEntry shows its own message and
        /// returns null. Returns only the newly added entries and raises the change event once if
        /// there are any.
        /// </summary>
        public List<DocumentEntry> LoadDocuments(IEnumerable<string> paths)
        {
            var addedEntries = new List<DocumentEntry>();
            if (paths == null)
            {
                return addedEntries;
            }

            var candidatePaths = new List<string>();
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                string normalized = path.Trim();
                string fullPath;
                try
                {
                    // When GetFullPath rejects the string, the trimmed text is used unchanged and
                    // File.Exists decides whether it is kept.
                    fullPath = Path.GetFullPath(normalized);
                }
                catch
                {
                    fullPath = normalized;
                }

                // Missing files are skipped silently, with none of the message boxes shown for
                // load failures.
                if (!File.Exists(fullPath))
                {
                    continue;
                }

                // Goes through GetDocumentIndex, so an embedded copy whose recorded original is
                // already loaded is also skipped.
                if (GetDocumentIndex(fullPath) >= 0)
                {
                    continue;
                }

                if (!seenPaths.Add(fullPath))
                {
                    continue;
                }

                candidatePaths.Add(fullPath);
            }

            foreach (string path in candidatePaths)
            {
                DocumentEntry entry = TryCreateDocumentEntry(path);
                if (entry != null)
                {
                    AddDocument(entry, notify: false);
                    addedEntries.Add(entry);
                }
            }

            if (addedEntries.Count > 0)
            {
                OnDocumentsChanged();
            }

            return addedEntries;
        }

        private void OnDocumentsChanged()
        {
            DocumentsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cancels any worker job for the entry first, then disposes page bitmaps and empties
        /// pages, highlights, OCR, character and word-gap data. The working file is deleted only
        /// when the entry owns it.
        /// </summary>
        private void DisposeDocumentEntry(DocumentEntry doc)
        {
            CancelDocumentInitialization(doc);

            foreach (Bitmap page in doc.Pages)
            {
                if (page != null)
                {
                    try
                    {
                        page.Dispose();
                    }
                    catch { }
                }
            }

            doc.Pages.Clear();
            doc.Highlights.Clear();
            doc.PageOcrData.Clear();
            doc.ClearCharacterData();
            doc.ClearWordGapReliability();
            doc.HasEmbeddedText = false;

            // Only converted Word documents own their working file; images and PDFs use the user's
            // own file as working path, which must not be deleted.
            if (doc.OwnsWorkingPath && !string.IsNullOrWhiteSpace(doc.WorkingPath))
            {
                TryDeleteTemp(doc.WorkingPath);
            }
        }

        /// <summary>
        /// Chooses a loader by extension. Images are decoded into one cached bitmap, PDFs only have
        /// their pages counted, and .doc/.docx are exported to a temp PDF through Word automation
        /// and then handled as a PDF that owns that file. Every failure path shows a message box
        /// and returns null, so callers only check for null. Each branch logs its elapsed time.
        /// </summary>
        public DocumentEntry TryCreateDocumentEntry(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return null;
            }

            string path = NormalizePath(rawPath);
            // An embedded copy is known under the original path the workbook records for it.
            string originalPath = EmbeddedSourceStore.GetRecordedOriginalPath(path);
            // A path without an extension gives an empty string, which matches no branch and
            // reaches the unsupported-type message.
            string ext = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
            var loadSw = Stopwatch.StartNew();
            string loadName = System.IO.Path.GetFileName(path);

            try
            {
                if (ImageExtensions.Contains(ext))
                {
                    var imageEntry = new DocumentEntry(originalPath, path, ownsWorkingPath: false, type: DocumentType.Image);

                    // ReadWrite sharing lets a file still open in another program be read. The
                    // decoded image is copied into a new Bitmap so the stream and source image can
                    // be released at once; a GDI+ image built from a stream otherwise needs that
                    // stream to stay open.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var image = System.Drawing.Image.FromStream(stream))
                    {
                        imageEntry.Pages.Add(new Bitmap(image));
                        imageEntry.PageCount = 1;
                    }

                    // Gives the single page the source number 1.
                    ResetPageSourceNumbers(imageEntry);
                    CysaFenDebugLog.LogTiming(
                        "DocLoad",
                        "TryCreateDocumentEntry Image",
                        loadSw.ElapsedMilliseconds,
                        loadName);
                    return imageEntry;
                }

                if (string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var pdfEntry = new DocumentEntry(originalPath, path, ownsWorkingPath: false, type: DocumentType.Pdf);
                    // False means the PDF reported no pages; the empty entry is disposed before
                    // the message.
                    if (!InitializePdfEntry(pdfEntry))
                    {
                        DisposeDocumentEntry(pdfEntry);
                        MessageBox.Show($"No pages were found in '{path}'.");
                        CysaFenDebugLog.LogTiming(
                            "DocLoad",
                            "TryCreateDocumentEntry Pdf failed",
                            loadSw.ElapsedMilliseconds,
                            loadName);
                        return null;
                    }

                    CysaFenDebugLog.LogTiming(
                        "DocLoad",
                        "TryCreateDocumentEntry Pdf",
                        loadSw.ElapsedMilliseconds,
                        $"{loadName} pages={pdfEntry.PageCount}");
                    return pdfEntry;
                }

                if (string.Equals(ext, ".doc", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".docx", StringComparison.OrdinalIgnoreCase))
                {
                    // A conversion failure has no entry to clean up yet and reaches the outer
                    // handler, which shows the message.
                    string tempPdf = ConvertDocToPdfTemp(path);
                    // ownsWorkingPath marks the temp PDF for deletion when this entry is disposed.
                    var wordEntry = new DocumentEntry(originalPath, tempPdf, ownsWorkingPath: true, DocumentType.Pdf);
                    bool opened = InitializePdfEntry(wordEntry);
                    try
                    {
                        if (!opened)
                        {
                            DisposeDocumentEntry(wordEntry);
                            MessageBox.Show($"No pages were found in '{path}'.");
                            CysaFenDebugLog.LogTiming(
                                "DocLoad",
                                "TryCreateDocumentEntry OfficeDoc failed",
                                loadSw.ElapsedMilliseconds,
                                loadName);
                            return null;
                        }

                        CysaFenDebugLog.LogTiming(
                            "DocLoad",
                            "TryCreateDocumentEntry OfficeDoc→Pdf",
                            loadSw.ElapsedMilliseconds,
                            $"{loadName} pages={wordEntry.PageCount}");
                        return wordEntry;
                    }
                    catch (Exception ex)
                    {
                        DisposeDocumentEntry(wordEntry);
                        MessageBox.Show($"Could not load '{path}': {ex.Message}");
                        CysaFenDebugLog.LogTiming(
                            "DocLoad",
                            "TryCreateDocumentEntry OfficeDoc exception",
                            loadSw.ElapsedMilliseconds,
                            $"{loadName} {ex.Message}");
                        return null;
                    }
                }

                MessageBox.Show($"Unsupported file type: {path}");
                CysaFenDebugLog.LogTiming(
                    "DocLoad",
                    "TryCreateDocumentEntry unsupported",
                    loadSw.ElapsedMilliseconds,
                    loadName);
                return null;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not load '{path}': {ex.Message}");
                CysaFenDebugLog.LogTiming(
                    "DocLoad",
                    "TryCreateDocumentEntry exception",
                    loadSw.ElapsedMilliseconds,
                    $"{loadName} {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Opens the working file only to read the page count, then pads Pages with null slots and
        /// numbers the pages 1 to N. The bitmaps are rendered later on demand, which keeps loading
        /// fast for long documents.
        /// </summary>
        private bool InitializePdfEntry(DocumentEntry entry)
        {
            using (var docReader = PdfLibrary.GetDocReader(entry.WorkingPath, PdfRenderDimensions))
            {
                entry.PageCount = docReader.GetPageCount();
            }

            if (entry.PageCount <= 0)
            {
                return false;
            }

            EnsurePageListCapacity(entry);
            ResetPageSourceNumbers(entry);

            return true;
        }

        /// <summary>
        /// Opens a fresh Docnet reader for each call and converts the 1-based source page to
        /// Docnet's 0-based index. A page that reports a non-positive width or height yields null
        /// instead of a bitmap.
        /// </summary>
        private Bitmap RenderPdfPage(DocumentEntry entry, int sourcePageNumber)
        {
            using (var docReader = PdfLibrary.GetDocReader(entry.WorkingPath, PdfRenderDimensions))
            using (var pageReader = docReader.GetPageReader(sourcePageNumber - 1))
            {
                int width = pageReader.GetPageWidth();
                int height = pageReader.GetPageHeight();
                if (width <= 0 || height <= 0)
                {
                    return null;
                }

                byte[] rawBytes = pageReader.GetImage();
                return CreateBitmapFromRaw(width, height, rawBytes);
            }
        }

        /// <summary>
        /// Blocks the calling thread until the gate is free. The finally releases the slot even
        /// when Docnet throws, so one failed page cannot stall later renders.
        /// </summary>
        private Bitmap RenderPdfPageWithGate(DocumentEntry entry, int sourcePageNumber)
        {
            PdfRasterizeGate.Wait();
            try
            {
                return RenderPdfPage(entry, sourcePageNumber);
            }
            finally
            {
                PdfRasterizeGate.Release();
            }
        }

        /// <summary>
        /// Makes Pages hold at least PageCount slots, padding with null, and makes
        /// PageSourceNumbers exactly PageCount long. A PageCount of zero or less is first taken
        /// from the number of cached pages.
        /// </summary>
        private void EnsurePageListCapacity(DocumentEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            if (entry.PageCount <= 0)
            {
                entry.PageCount = entry.Pages.Count;
            }

            while (entry.Pages.Count < entry.PageCount)
            {
                entry.Pages.Add(null);
            }

            EnsurePageSourceNumbers(entry);
        }

        /// <summary>
        /// Maps display page i to source page i for every page, discarding any earlier removal
        /// history.
        /// </summary>
        private static void ResetPageSourceNumbers(DocumentEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            entry.PageSourceNumbers.Clear();
            for (int page = 1; page <= entry.PageCount; page++)
            {
                entry.PageSourceNumbers.Add(page);
            }
        }

        /// <summary>
        /// Grows or trims PageSourceNumbers to PageCount. A new entry is numbered by its position
        /// (the entry at index i gets i + 1), and surplus entries are cut from the end.
        /// </summary>
        private static void EnsurePageSourceNumbers(DocumentEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            while (entry.PageSourceNumbers.Count < entry.PageCount)
            {
                entry.PageSourceNumbers.Add(entry.PageSourceNumbers.Count + 1);
            }

            while (entry.PageSourceNumbers.Count > entry.PageCount)
            {
                entry.PageSourceNumbers.RemoveAt(entry.PageSourceNumbers.Count - 1);
            }
        }

        /// <summary>
        /// Translates a 1-based display page into the page number in the working file, which
        /// differs once pages have been removed. Example: after keeping pages 2 and 5 of a file,
        /// PageSourceNumbers is [2, 5] and display page 2 maps to source page 5. Out-of-range
        /// positions and non-positive stored numbers fall back to the display page itself.
        /// </summary>
        private static int GetSourcePageNumber(DocumentEntry entry, int displayPage)
        {
            if (entry == null || displayPage < 1)
            {
                return displayPage;
            }

            EnsurePageSourceNumbers(entry);
            int index = displayPage - 1;
            if (index >= 0 && index < entry.PageSourceNumbers.Count)
            {
                int sourcePage = entry.PageSourceNumbers[index];
                if (sourcePage > 0)
                {
                    return sourcePage;
                }
            }

            return displayPage;
        }

        /// <summary>Cached raster only; does not start Docnet rendering.</summary>
        public bool TryGetCachedPdfPage(DocumentEntry entry, int pageIndex, out Bitmap bmp)
        {
            // Reads the slot under the entry's bitmap lock so a background render storing the page
            // cannot race the read; a page outside the list reports false.
            bmp = null;
            if (entry == null || entry.PageCount == 0 || pageIndex < 1 || pageIndex > entry.PageCount)
            {
                return false;
            }

            EnsurePageListCapacity(entry);
            lock (entry.PdfPageBitmapLock)
            {
                int k = pageIndex - 1;
                if (k < 0 || k >= entry.Pages.Count)
                {
                    return false;
                }

                bmp = entry.Pages[k];
                return bmp != null;
            }
        }

        /// <summary>
        /// Off-UI render for continuous strip; caches bitmap and invalidates <paramref name="invalidateTarget"/> on the UI thread.
        /// </summary>
        public void QueueContinuousStripPdfPageRenderIfNeeded(
            DocumentEntry entry,
            int pageIndex,
            Control invalidateTarget)
        {
            // Returns without work when the page is already cached or a render for the same path
            // and page is in flight. Otherwise it rasterizes on a thread-pool task and stores the
            // bitmap on the UI thread through BeginInvoke when the control has a handle, or
            // directly on the pool thread when it has none. Each route removes the in-flight key
            // when done, so a later call can retry a page whose render failed.
            if (entry == null || !entry.IsPdf || invalidateTarget == null || pageIndex < 1 ||
                pageIndex > entry.PageCount)
            {
                return;
            }

            EnsurePageListCapacity(entry);
            lock (entry.PdfPageBitmapLock)
            {
                int k = pageIndex - 1;
                if (k >= 0 && k < entry.Pages.Count && entry.Pages[k] != null)
                {
                    return;
                }
            }

            string normalizedPath = NormalizePath(entry.WorkingPath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                normalizedPath = NormalizePath(entry.OriginalPath);
            }

            // The working path is preferred for the key, falling back to the original; the key
            // includes the display page.
            string inflightKey = $"{normalizedPath}|{pageIndex}";

            if (!_stripPdfPageRenderInflight.TryAdd(inflightKey, 0))
            {
                return;
            }

            int displayPage = pageIndex;
            DocumentEntry entryRef = entry;
            Control inv = invalidateTarget;
            // The source page is resolved now on the calling thread, from the mapping in effect
            // when the page was queued.
            int sourcePageNumber = GetSourcePageNumber(entry, pageIndex);
            _ = Task.Run(() =>
            {
                Bitmap rendered = null;
                try
                {
                    // A render exception leaves rendered null; the store step is then skipped, but
                    // the control is still invalidated and the key released.
                    rendered = RenderPdfPageWithGate(entryRef, sourcePageNumber);
                }
                catch (Exception)
                {
                }

                try
                {
                    // BeginInvoke needs a created handle; a control that is disposed or has no
                    // handle takes the direct route below instead.
                    if (inv != null && !inv.IsDisposed && inv.IsHandleCreated)
                    {
                        inv.BeginInvoke(
                            new System.Action(() =>
                            {
                                try
                                {
                                    if (rendered != null)
                                    {
                                        lock (entryRef.PdfPageBitmapLock)
                                        {
                                            // Pages may have been removed while the render ran, so
                                            // the display page is checked against the current
                                            // count. An already-filled slot keeps its bitmap and
                                            // the new one is disposed.
                                            EnsurePageListCapacity(entryRef);
                                            if (displayPage < 1 || displayPage > entryRef.PageCount)
                                            {
                                                rendered.Dispose();
                                                rendered = null;
                                            }
                                            else
                                            {
                                                int k = displayPage - 1;
                                                if (entryRef.Pages[k] == null)
                                                {
                                                    entryRef.Pages[k] = rendered;
                                                }
                                                else
                                                {
                                                    rendered.Dispose();
                                                    rendered = null;
                                                }
                                            }
                                        }
                                    }

                                    try
                                    {
                                        if (inv != null && !inv.IsDisposed)
                                        {
                                            inv.Invalidate();
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                finally
                                {
                                    _stripPdfPageRenderInflight.TryRemove(inflightKey, out _);
                                }
                            }));
                    }
                    else
                    {
                        try
                        {
                            if (rendered != null)
                            {
                                // Same store-or-dispose step as the UI route, run on the pool
                                // thread under the same bitmap lock.
                                lock (entryRef.PdfPageBitmapLock)
                                {
                                    EnsurePageListCapacity(entryRef);
                                    if (displayPage < 1 || displayPage > entryRef.PageCount)
                                    {
                                        rendered.Dispose();
                                        rendered = null;
                                    }
                                    else
                                    {
                                        int k = displayPage - 1;
                                        if (entryRef.Pages[k] == null)
                                        {
                                            entryRef.Pages[k] = rendered;
                                        }
                                        else
                                        {
                                            rendered.Dispose();
                                            rendered = null;
                                        }
                                    }
                                }
                            }

                            try
                            {
                                if (inv != null && !inv.IsDisposed)
                                {
                                    inv.Invalidate();
                                }
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            _stripPdfPageRenderInflight.TryRemove(inflightKey, out _);
                        }
                    }
                }
                catch (Exception)
                {
                    // Reached when scheduling or storing throws, for example when BeginInvoke
                    // finds the handle destroyed in between; the key is freed so the page can be
                    // requested again.
                    _stripPdfPageRenderInflight.TryRemove(inflightKey, out _);
                    try { rendered?.Dispose(); } catch { }
                }
            });
        }

        /// <summary>
        /// Clamps the range to the document and the anchor into the range, then queues pages
        /// nearest the anchor first, lower page first on ties. Example: range 3 to 7 with anchor 5
        /// queues 5, 4, 6, 3, 7. Each page gets its own task, so the order decides which tasks
        /// start first, while the static gate still lets only one rasterize at a time.
        /// </summary>
        public void QueueContinuousStripRasterPreloadInRange(
            DocumentEntry entry,
            int firstPage,
            int lastPage,
            int priorityAnchorPage,
            Control invalidateTarget)
        {
            if (entry == null || !entry.IsPdf || invalidateTarget == null || entry.PageCount <= 0)
            {
                return;
            }

            firstPage = Math.Max(1, Math.Min(entry.PageCount, firstPage));
            // lastPage is raised to at least firstPage, so an inverted range shrinks to one page.
            lastPage = Math.Max(firstPage, Math.Min(entry.PageCount, lastPage));
            priorityAnchorPage =
                Math.Max(firstPage, Math.Min(lastPage, priorityAnchorPage));

            var order = new List<int>(capacity: lastPage - firstPage + 1);
            for (int p = firstPage; p <= lastPage; p++)
            {
                order.Add(p);
            }

            order.Sort(
                (a, b) =>
                {
                    int da = Math.Abs(a - priorityAnchorPage);
                    int db = Math.Abs(b - priorityAnchorPage);
                    int c = da.CompareTo(db);
                    return c != 0 ? c : a.CompareTo(b);
                });

            foreach (int pageIndex in order)
            {
                QueueContinuousStripPdfPageRenderIfNeeded(entry, pageIndex, invalidateTarget);
            }
        }

        /// <summary>
        /// Returns the cached bitmap when there is one; otherwise renders the PDF page
        /// synchronously on the calling thread, waiting for the gate, and caches it. The returned
        /// bitmap is the cached one, so callers must not dispose it, and TrimRenderedPdfPagesAround
        /// or page removal may dispose it later.
        /// </summary>
        public Bitmap GetOrRenderPage(DocumentEntry entry, int pageIndex)
        {
            if (entry == null || entry.PageCount == 0)
            {
                return null;
            }

            if (pageIndex < 1 || pageIndex > entry.PageCount)
            {
                return null;
            }

            EnsurePageListCapacity(entry);

            lock (entry.PdfPageBitmapLock)
            {
                Bitmap existing = entry.Pages[pageIndex - 1];
                if (existing != null)
                {
                    return existing;
                }
            }

            // Only PDF pages can be rendered on demand; an image's single page is decoded when the
            // entry is created.
            if (!entry.IsPdf)
            {
                return null;
            }

            try
            {
                // Rendering runs outside the bitmap lock so other pages stay readable while this
                // one rasterizes.
                Bitmap rendered = RenderPdfPageWithGate(entry, GetSourcePageNumber(entry, pageIndex));
                if (rendered == null)
                {
                    return null;
                }

                // Another thread may have cached the page during the render; the bitmap stored
                // first wins and this one is disposed.
                lock (entry.PdfPageBitmapLock)
                {
                    Bitmap again = entry.Pages[pageIndex - 1];
                    if (again != null)
                    {
                        rendered.Dispose();
                        return again;
                    }

                    entry.Pages[pageIndex - 1] = rendered;
                    return rendered;
                }
            }
            catch (Exception ex)
            {
                // Render errors show a message box on whatever thread called, which includes the
                // background OCR fill in PopulateMissingPdfPageOcrAsync.
                MessageBox.Show($"Could not render page {pageIndex} of '{entry.DisplayName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Frees cached PDF bitmaps outside a window around the anchor to bound memory; their slots
        /// become null and are rendered again on next use. Example: anchor 20 with the defaults
        /// keeps pages 18 through 28. Negative ahead or behind counts are treated as zero.
        /// </summary>
        public void TrimRenderedPdfPagesAround(
            DocumentEntry entry,
            int anchorPage,
            int pagesAhead = 8,
            int pagesBehind = 2)
        {
            if (entry?.IsPdf != true || entry.Pages == null || entry.Pages.Count == 0)
            {
                return;
            }

            int keepStart = Math.Max(1, anchorPage - Math.Max(0, pagesBehind));
            int keepEnd = Math.Min(entry.PageCount, anchorPage + Math.Max(0, pagesAhead));

            lock (entry.PdfPageBitmapLock)
            {
                for (int page = 1; page <= entry.Pages.Count; page++)
                {
                    if (page >= keepStart && page <= keepEnd)
                    {
                        continue;
                    }

                    Bitmap bitmap = entry.Pages[page - 1];
                    if (bitmap == null)
                    {
                        continue;
                    }

                    entry.Pages[page - 1] = null;
                    try
                    {
                        bitmap.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Records the job under both normalized paths so disposal finds it through either one; a
        /// later job for the same path overwrites the earlier id.
        /// </summary>
        private void RegisterDocumentInitJob(DocumentEntry doc, string jobId)
        {
            if (doc == null || string.IsNullOrWhiteSpace(jobId))
            {
                return;
            }

            lock (_documentInitJobLock)
            {
                if (!string.IsNullOrWhiteSpace(doc.OriginalPath))
                {
                    _documentInitJobIds[NormalizePath(doc.OriginalPath)] = jobId;
                }

                if (!string.IsNullOrWhiteSpace(doc.WorkingPath))
                {
                    _documentInitJobIds[NormalizePath(doc.WorkingPath)] = jobId;
                }
            }
        }

        /// <summary>
        /// Removes the id only where it still matches, so a newer job registered for the same path
        /// is kept when an older one finishes.
        /// </summary>
        private void UnregisterDocumentInitJob(DocumentEntry doc, string jobId)
        {
            if (doc == null || string.IsNullOrWhiteSpace(jobId))
            {
                return;
            }

            lock (_documentInitJobLock)
            {
                RemoveDocumentInitJobIfMatches(doc.OriginalPath, jobId);
                RemoveDocumentInitJobIfMatches(doc.WorkingPath, jobId);
            }
        }

        private void RemoveDocumentInitJobIfMatches(string path, string jobId)
        {
            string normalized = NormalizePath(path);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (_documentInitJobIds.TryGetValue(normalized, out string existing) &&
                string.Equals(existing, jobId, StringComparison.OrdinalIgnoreCase))
            {
                _documentInitJobIds.Remove(normalized);
            }
        }

        /// <summary>
        /// Collects and removes ids under the lock, then asks the worker to cancel each one outside
        /// it. The cancel tasks are not awaited, so their outcome is ignored, and the set drops the
        /// duplicate when both paths hold the same id.
        /// </summary>
        private void CancelDocumentInitialization(DocumentEntry doc)
        {
            if (doc == null || _ocrService == null)
            {
                return;
            }

            var jobIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_documentInitJobLock)
            {
                CollectAndRemoveDocumentInitJob(doc.OriginalPath, jobIds);
                CollectAndRemoveDocumentInitJob(doc.WorkingPath, jobIds);
            }

            foreach (string jobId in jobIds)
            {
                _ = _ocrService.CancelDocumentInitAsync(jobId);
            }
        }

        private void CollectAndRemoveDocumentInitJob(string path, HashSet<string> jobIds)
        {
            string normalized = NormalizePath(path);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (_documentInitJobIds.TryGetValue(normalized, out string jobId))
            {
                if (!string.IsNullOrWhiteSpace(jobId))
                {
                    jobIds.Add(jobId);
                }

                _documentInitJobIds.Remove(normalized);
            }
        }

        /// <summary>
        /// Starts a hidden Word instance, opens the document read-only and exports it as PDF to a
        /// temp file with a unique GUID name. The finally closes the document without saving and
        /// quits Word even when the export fails, swallowing errors from both steps so the export's
        /// own exception is the one that propagates. Returns the temp path, which the caller's
        /// entry owns.
        /// </summary>
        private string ConvertDocToPdfTemp(string docPath)
        {
            string tempPdf = Path.Combine(
                Path.GetTempPath(),
                $"doc2pdf_{Guid.NewGuid():N}.pdf");

            Word.Application wordApp = null;
            Word.Document wordDoc = null;

            try
            {
                wordApp = new Word.Application();
                wordApp.Visible = false;

                object readOnly = true;
                object missing = Type.Missing;
                object fileName = docPath;

                wordDoc = wordApp.Documents.Open(
                    ref fileName,
                    Type.Missing, // ConfirmConversions
                    ref readOnly,
                    Type.Missing, // AddToRecentFiles
                    Type.Missing, // PasswordDocument
                    Type.Missing, // PasswordTemplate
                    Type.Missing, // Revert
                    Type.Missing, // WritePasswordDocument
                    Type.Missing, // WritePasswordTemplate
                    Type.Missing, // Format
                    Type.Missing, // Encoding
                    missing,      // Visible
                    Type.Missing, // OpenConflictDocument
                    Type.Missing, // OpenAndRepair
                    Type.Missing, // DocumentDirection
                    Type.Missing  // NoEncodingDialog
                );

                wordDoc.ExportAsFixedFormat(
                    OutputFileName: tempPdf,
                    ExportFormat: Word.WdExportFormat.wdExportFormatPDF,
                    OpenAfterExport: false,
                    OptimizeFor: Word.WdExportOptimizeFor.wdExportOptimizeForPrint,
                    Range: Word.WdExportRange.wdExportAllDocument,
                    From: 0,
                    To: 0,
                    Item: Word.WdExportItem.wdExportDocumentContent,
                    IncludeDocProps: true,
                    KeepIRM: true,
                    CreateBookmarks: Word.WdExportCreateBookmarks.wdExportCreateHeadingBookmarks,
                    DocStructureTags: true,
                    BitmapMissingFonts: true,
                    UseISO19005_1: false
                );
            }
            finally
            {
                if (wordDoc != null)
                {
                    try
                    {
                        object saveChanges = false;
                        object originalFormat = Type.Missing;
                        object routeDocument = Type.Missing;
                        // Closed without saving so the source document is never changed; errors
                        // are ignored so Quit still runs.
                        wordDoc.Close(ref saveChanges, ref originalFormat, ref routeDocument);
                    }
                    catch { }
                }

                if (wordApp != null)
                {
                    try
                    {
                        object originalFormat = Type.Missing;
                        object routeDocument = Type.Missing;
                        object saveChanges = Type.Missing;
                        wordApp.Quit(ref saveChanges, ref originalFormat, ref routeDocument);
                    }
                    catch { }
                }
            }

            return tempPdf;
        }

        /// <summary>
        /// Copies Docnet's raw buffer into a premultiplied 32-bit ARGB bitmap in one block. The
        /// single copy expects the buffer to be exactly width × height × 4 bytes with rows packed
        /// end to end, which matches the 4-byte-per-pixel stride of this format.
        /// </summary>
        private static Bitmap CreateBitmapFromRaw(int width, int height, byte[] rawBytes)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            var rect = new Rectangle(0, 0, width, height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                Marshal.Copy(rawBytes, 0, data.Scan0, rawBytes.Length);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return bitmap;
        }

        /// <summary>
        /// Best-effort delete; errors such as a locked file are swallowed, so the file can stay on
        /// disk.
        /// </summary>
        private void TryDeleteTemp(string tempFile)
        {
            try
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch { }
        }

        /// <summary>Writes a temp PNG for OCR of a rasterized PDF page.</summary>
        private static string SaveTempPng(Bitmap bitmap, string prefix)
        {
            // A null bitmap yields null. A blank prefix uses a fixed default stem, and the GUID
            // keeps files from concurrent pages apart. The caller deletes the file afterwards.
            if (bitmap == null)
            {
                return null;
            }

            string stem = string.IsNullOrWhiteSpace(prefix) ? "cysafen-doc" : prefix.Trim();
            string tempFile = Path.Combine(
                Path.GetTempPath(),
                $"{stem}-{Guid.NewGuid():N}.png");
            bitmap.Save(tempFile, ImageFormat.Png);
            return tempFile;
        }

        /// <summary>
        /// Turns a path into its full form for use as a dictionary key. Null becomes an empty
        /// string, whitespace is returned unchanged, and a path that GetFullPath rejects is
        /// returned as given; case is left alone because the dictionaries ignore it.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path ?? string.Empty;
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

        /// <summary>
        /// Takes the preview summary first, then rebuilds each document that has some but not all
        /// pages marked, so only the marked pages remain; dropped highlights are collected into the
        /// summary. Documents with every page marked, and documents with none marked, are left
        /// unchanged here, while the summary still lists the latter in EmptiedDocuments.
        /// </summary>
        public PageRemovalSummary RemovePagesWithoutSnips(bool exceptionsOnly)
        {
            PageRemovalSummary summary = PreviewRemovePagesWithoutSnips(exceptionsOnly);
            if (_documents.Count == 0)
            {
                return summary;
            }

            for (int d = _documents.Count - 1; d >= 0; d--)
            {
                DocumentEntry doc = _documents[d];
                if (doc == null || doc.PageCount <= 0)
                {
                    continue;
                }

                var pagesToKeep = new List<int>();
                for (int page = 1; page <= doc.PageCount; page++)
                {
                    if (HasSnipOnPage(doc, page, exceptionsOnly))
                    {
                        pagesToKeep.Add(page);
                    }
                }

                if (pagesToKeep.Count == doc.PageCount)
                {
                    continue;
                }

                if (pagesToKeep.Count == 0)
                {
                    continue;
                }

                RebuildDocumentPages(doc, pagesToKeep, summary.DroppedHighlights);
            }

            return summary;
        }

        /// <summary>
        /// Counts without changing anything: each page lacking a qualifying highlight adds to
        /// PagesRemoved, and a document left with no pages goes into EmptiedDocuments.
        /// </summary>
        public PageRemovalSummary PreviewRemovePagesWithoutSnips(bool exceptionsOnly)
        {
            var summary = new PageRemovalSummary();
            if (_documents.Count == 0)
            {
                return summary;
            }

            foreach (DocumentEntry doc in _documents)
            {
                if (doc == null || doc.PageCount <= 0)
                {
                    continue;
                }

                int keptPages = 0;
                for (int page = 1; page <= doc.PageCount; page++)
                {
                    if (HasSnipOnPage(doc, page, exceptionsOnly))
                    {
                        keptPages++;
                    }
                }

                if (keptPages == doc.PageCount)
                {
                    continue;
                }

                summary.PagesRemoved += doc.PageCount - keptPages;
                if (keptPages == 0)
                {
                    summary.EmptiedDocuments.Add(doc);
                }
            }

            return summary;
        }

        /// <summary>
        /// Keeps only display pages whose source page number is in keptPageNumbers, so the input is
        /// in file page numbers, not display positions. Example: with PageSourceNumbers [1, 3, 4]
        /// and kept {3, 4}, display pages 2 and 3 survive. Keeping nothing or keeping every page
        /// leaves the document unchanged.
        /// </summary>
        public void ApplyKeptPageNumbers(DocumentEntry doc, IList<int> keptPageNumbers)
        {
            if (doc == null || keptPageNumbers == null || keptPageNumbers.Count == 0)
            {
                return;
            }

            EnsurePageSourceNumbers(doc);
            var sourcePagesToKeep = new List<int>();
            var keptSourcePages = new HashSet<int>(
                keptPageNumbers.Where(page => page > 0));
            for (int displayPage = 1; displayPage <= doc.PageCount; displayPage++)
            {
                int sourcePage = GetSourcePageNumber(doc, displayPage);
                if (keptSourcePages.Contains(sourcePage))
                {
                    sourcePagesToKeep.Add(displayPage);
                }
            }

            if (sourcePagesToKeep.Count == 0 || sourcePagesToKeep.Count == doc.PageCount)
            {
                return;
            }

            RebuildDocumentPages(doc, sourcePagesToKeep);
        }

        /// <summary>
        /// Finds the display position of a source page by linear search. A source page that is no
        /// longer shown is returned clamped to the page count when above it, or unchanged
        /// otherwise. Example: sources [1, 3, 4] and a query for 2 return 2, which shows source
        /// page 3; ApplyPdfPageWindowResult checks for this with GetSourcePageNumber.
        /// </summary>
        public int GetDisplayPageForSourcePage(DocumentEntry doc, int sourcePage)
        {
            if (doc == null || sourcePage < 1)
            {
                return sourcePage;
            }

            EnsurePageSourceNumbers(doc);
            for (int i = 0; i < doc.PageSourceNumbers.Count; i++)
            {
                if (doc.PageSourceNumbers[i] == sourcePage)
                {
                    return i + 1;
                }
            }

            return sourcePage > doc.PageCount
                ? Math.Max(1, Math.Min(sourcePage, doc.PageCount))
                : sourcePage;
        }

        /// <summary>
        /// A page counts as snipped when it holds any highlight other than search results and
        /// table-cell overlays; with exceptionsOnly, only highlights in the error color count.
        /// </summary>
        private static bool HasSnipOnPage(DocumentEntry doc, int page, bool exceptionsOnly)
        {
            if (doc?.Highlights == null)
            {
                return false;
            }

            foreach (HighlightEntry hl in doc.Highlights)
            {
                if (hl == null || hl.IsSearchHighlight || hl.IsTableCellReferenceOverlay)
                {
                    continue;
                }

                if (hl.Page != page)
                {
                    continue;
                }

                if (!exceptionsOnly)
                {
                    return true;
                }

                if (IsExceptionHighlight(hl))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsExceptionHighlight(HighlightEntry hl)
        {
            if (hl == null)
            {
                return false;
            }

            // Compares packed ARGB values, because Color equality also compares names and a named
            // color would not equal the same color built from numbers.
            return hl.Color.ToArgb() == SnipColors.Error.ToArgb();
        }

        /// <summary>
        /// Rewrites every per-page structure so the kept pages become 1 to N. pagesToKeep holds old
        /// display pages and keepBySourcePage maps each to its new position. Both callers pass
        /// ascending lists, which matters because bitmaps are re-added in old order while the other
        /// data uses positions in pagesToKeep. Example: keeping [2, 5] of five pages moves page 5's
        /// bitmap, OCR, characters, embedded text and highlights to page 2 and disposes the bitmaps
        /// of pages 1, 3 and 4.
        /// </summary>
        private static void RebuildDocumentPages(DocumentEntry doc, List<int> pagesToKeep, List<HighlightEntry> droppedHighlights = null)
        {
            if (doc == null || pagesToKeep == null)
            {
                return;
            }

            EnsurePageSourceNumbers(doc);
            // Snapshot taken before any change, because the new mapping is read from the old one.
            List<int> oldPageSourceNumbers = doc.PageSourceNumbers.ToList();
            var keepBySourcePage = new Dictionary<int, int>();
            for (int i = 0; i < pagesToKeep.Count; i++)
            {
                keepBySourcePage[pagesToKeep[i]] = i + 1;
            }

            var newPageSourceNumbers = new List<int>();
            foreach (int pageIndex in pagesToKeep)
            {
                int originalIndex = pageIndex - 1;
                // Records the file page behind each kept page, so later file reads still hit the
                // right page after renumbering.
                newPageSourceNumbers.Add(
                    originalIndex >= 0 && originalIndex < oldPageSourceNumbers.Count
                        ? oldPageSourceNumbers[originalIndex]
                        : pageIndex);
            }

            var oldPages = doc.Pages.ToList();
            doc.Pages.Clear();
            for (int i = 0; i < oldPages.Count; i++)
            {
                int oldPageNumber = i + 1;
                if (keepBySourcePage.ContainsKey(oldPageNumber))
                {
                    doc.Pages.Add(oldPages[i]);
                }
                else
                {
                    // Dropped pages' bitmaps are disposed here because nothing else refers to them
                    // after the list is rebuilt.
                    oldPages[i]?.Dispose();
                }
            }

            // Each per-page dictionary is copied, cleared and refilled, so data of dropped pages
            // disappears and kept pages move to their new number.
            var oldOcrData = new Dictionary<int, OcrData>(doc.PageOcrData);
            doc.PageOcrData.Clear();
            foreach (var kvp in oldOcrData)
            {
                if (keepBySourcePage.TryGetValue(kvp.Key, out int newPage))
                {
                    doc.SetOcrData(newPage, kvp.Value);
                }
            }

            var oldCharacters = new Dictionary<int, List<Character>>(doc.PageCharacters);
            doc.PageCharacters.Clear();
            foreach (var kvp in oldCharacters)
            {
                if (keepBySourcePage.TryGetValue(kvp.Key, out int newPage))
                {
                    doc.PageCharacters[newPage] = kvp.Value;
                }
            }

            var oldEmbeddedData = new Dictionary<int, OcrData>(doc.PageEmbeddedTextData);
            doc.PageEmbeddedTextData.Clear();
            foreach (var kvp in oldEmbeddedData)
            {
                if (keepBySourcePage.TryGetValue(kvp.Key, out int newPage))
                {
                    doc.PageEmbeddedTextData[newPage] = kvp.Value;
                }
            }

            // Walks backwards so RemoveAt does not skip the next highlight; highlights on kept
            // pages are renumbered in place.
            for (int i = doc.Highlights.Count - 1; i >= 0; i--)
            {
                HighlightEntry hl = doc.Highlights[i];
                if (hl == null)
                {
                    continue;
                }

                if (keepBySourcePage.TryGetValue(hl.Page, out int newPage))
                {
                    hl.Page = newPage;
                }
                else
                {
                    droppedHighlights?.Add(hl);
                    doc.Highlights.RemoveAt(i);
                }
            }

            doc.PageCount = pagesToKeep.Count;
            doc.PageSourceNumbers.Clear();
            doc.PageSourceNumbers.AddRange(newPageSourceNumbers);
            // Word-gap reliability is cleared instead of remapped to the new page numbers.
            doc.ClearWordGapReliability();
        }

        /// <summary>
        /// Initializes documents one at a time in list order, waiting before each while any
        /// interactive scope is open so a user's request does not queue behind background work. A
        /// failing document does not stop the loop, because its shared task completes with false
        /// instead of faulting.
        /// </summary>
        public async Task InitializeDocumentsAsync(List<string> documentPaths, bool deferLargePdfInitialization = false)
        {
            if (_ocrService == null || documentPaths == null)
            {
                return;
            }

            foreach (string path in documentPaths)
            {
                await WaitForInteractiveOcrPriorityToClearAsync();
                await EnsureDocumentInitializedAsync(path, deferLargePdfInitialization);
            }
        }

        /// <summary>
        /// Starts initialization if none is running and returns the shared task, which completes
        /// normally even when initialization fails.
        /// </summary>
        public Task WaitForDocumentInitializedAsync(string documentPath)
        {
            return EnsureDocumentInitializedAsync(documentPath);
        }

        /// <summary>
        /// Waits only for a run already in progress and never starts one. Returns true when nothing
        /// is running or the run finished, and false on timeout, a non-positive timeout, or a
        /// failed run. Example: with a 2-second timeout and five seconds of work left, WhenAny
        /// picks the delay and false comes back while the run continues.
        /// </summary>
        public async Task<bool> WaitForExistingDocumentInitializationAsync(string documentPath, TimeSpan timeout)
        {
            if (string.IsNullOrWhiteSpace(documentPath))
            {
                return true;
            }

            string normalizedPath = NormalizePath(documentPath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return true;
            }

            Task existingTask = null;
            lock (_documentInitializationLock)
            {
                if (_documentInitializationTasks.TryGetValue(normalizedPath, out Task task))
                {
                    if (task != null && !task.IsCompleted)
                    {
                        existingTask = task;
                    }
                    else
                    {
                        _documentInitializationTasks.Remove(normalizedPath);
                    }
                }
            }

            if (existingTask == null)
            {
                return true;
            }

            if (timeout <= TimeSpan.Zero ||
                await Task.WhenAny(existingTask, Task.Delay(timeout)).ConfigureAwait(false) != existingTask)
            {
                return false;
            }

            try
            {
                await existingTask.ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogTiming(
                    "DocLoad",
                    "Existing document initialization failed",
                    0L,
                    Path.GetFileName(normalizedPath) + " " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A PDF of 100 pages or more counts as large; images never do.
        /// </summary>
        internal bool ShouldDeferExpensiveBackgroundInitialization(DocumentEntry doc)
        {
            return doc?.IsPdf == true &&
                   doc.PageCount >= LargePdfDeferredInitializationPageThreshold;
        }

        /// <summary>
        /// Fire-and-forget request for OCR of the pages around the anchor, clamped to the document.
        /// Example: anchor 10 of 12 pages with the defaults asks for pages 8 to 12, a count of 5.
        /// </summary>
        public void PrefetchPdfPageWindow(DocumentEntry doc, int anchorPage, int pagesAhead = 5, int pagesBehind = 2)
        {
            if (doc?.IsPdf != true || _ocrService == null || doc.PageCount <= 0)
            {
                return;
            }

            int startPage = Math.Max(1, anchorPage - Math.Max(0, pagesBehind));
            int endPage = Math.Min(doc.PageCount, anchorPage + Math.Max(0, pagesAhead));
            _ = EnsurePdfPageWindowLoadedAsync(doc, startPage, (endPage - startPage) + 1);
        }

        /// <summary>
        /// Clamps the window into the document, returns at once when every page in it already has
        /// usable OCR, and otherwise starts or reuses a load keyed by path, start and count.
        /// Windows that overlap but differ in start or count run as separate loads.
        /// </summary>
        public Task EnsurePdfPageWindowLoadedAsync(DocumentEntry doc, int startPage, int count)
        {
            if (doc?.IsPdf != true || _ocrService == null || doc.PageCount <= 0)
            {
                return Task.CompletedTask;
            }

            startPage = Math.Max(1, Math.Min(doc.PageCount, startPage));
            // count ends between 1 and the pages left from startPage. Example: start 95 and count
            // 10 in a 100-page PDF give a count of 6.
            count = Math.Max(1, Math.Min(count, doc.PageCount - startPage + 1));
            if (HasUsableOcrDataForRange(doc, startPage, count))
            {
                return Task.CompletedTask;
            }

            // The original path is preferred for the key; the working path is used only when the
            // original is blank.
            string normalizedPath = NormalizePath(doc.OriginalPath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                normalizedPath = NormalizePath(doc.WorkingPath);
            }

            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return Task.CompletedTask;
            }

            string key = $"{normalizedPath}|{startPage}|{count}";
            lock (_pdfPageWindowLock)
            {
                if (_pdfPageWindowTasks.TryGetValue(key, out Task existing))
                {
                    if (existing != null && !existing.IsCompleted)
                    {
                        return existing;
                    }

                    _pdfPageWindowTasks.Remove(key);
                }

                // Created and stored while holding the lock so two callers cannot start the same
                // window twice.
                Task task = LoadPdfPageWindowAsync(doc, startPage, count, key);
                _pdfPageWindowTasks[key] = task;
                return task;
            }
        }

        /// <summary>
        /// Asks the worker for the source-page span under the window, places the results through
        /// ApplyPdfPageWindowResult and logs failures instead of throwing, so callers of the shared
        /// task see it finish normally. The finally removes the dictionary entry so a later request
        /// for the same window starts fresh.
        /// </summary>
        private async Task LoadPdfPageWindowAsync(DocumentEntry doc, int startPage, int count, string key)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                if (doc == null || string.IsNullOrWhiteSpace(doc.WorkingPath))
                {
                    return;
                }

                // The worker receives the source pages from the first to the last display page
                // of the window. ApplyPdfPageWindowResult then places each result on the display
                // page of its source page.
                int sourceStartPage = GetSourcePageNumber(doc, startPage);
                // Removed pages inside the window make the source span longer than count. Example:
                // display pages 3 and 4 showing source pages 3 and 7 request five source pages, 3
                // through 7, and results for 4 to 6 are then skipped when applied.
                JsonNode pageResult = await _ocrService.InitializePdfPagesAsync(
                    doc.WorkingPath,
                    sourceStartPage,
                    GetSourcePageNumber(doc, startPage + count - 1) - sourceStartPage + 1).ConfigureAwait(false);
                ApplyPdfPageWindowResult(doc, pageResult, sourceStartPage, doc.OriginalPath, "load PDF page window");
                CysaFenDebugLog.LogTiming(
                    "DocLoad",
                    "LoadPdfPageWindowAsync",
                    sw.ElapsedMilliseconds,
                    $"doc={doc.DisplayName} start={startPage} count={count}");
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogTiming(
                    "DocLoad",
                    "LoadPdfPageWindowAsync failed",
                    sw.ElapsedMilliseconds,
                    $"doc={doc?.DisplayName ?? "?"} start={startPage} count={count} {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                lock (_pdfPageWindowLock)
                {
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        _pdfPageWindowTasks.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// True only when every page in the range has usable OCR. The end is clamped to the page
        /// count, and a non-positive count gives false.
        /// </summary>
        private static bool HasUsableOcrDataForRange(DocumentEntry doc, int startPage, int count)
        {
            if (doc == null || count <= 0)
            {
                return false;
            }

            int endPage = Math.Min(doc.PageCount, startPage + count - 1);
            for (int page = startPage; page <= endPage; page++)
            {
                if (!HasUsableOcrData(doc.GetOcrData(page)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Opens a scope that pauses InitializeDocumentsAsync between documents until every open
        /// scope is disposed. The first scope creates a new completion source and nested scopes
        /// only raise the count. Each returned object must be disposed once; further Dispose calls
        /// on it are ignored.
        /// </summary>
        public IDisposable BeginInteractiveOcrPriority()
        {
            lock (_interactiveOcrPriorityLock)
            {
                if (_interactiveOcrPriorityCount == 0)
                {
                    // Continuations run asynchronously, so waiting initialization loops do not
                    // resume inside the Dispose call that ends the last scope.
                    _interactiveOcrPriorityResumeTcs =
                        new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                _interactiveOcrPriorityCount++;
            }

            return new InteractiveOcrPriorityScope(this);
        }

        /// <summary>
        /// Handle returned by BeginInteractiveOcrPriority; the Interlocked flag lets only the first
        /// Dispose, from any thread, end the scope.
        /// </summary>
        private sealed class InteractiveOcrPriorityScope : IDisposable
        {
            private readonly DocumentManager _owner;
            private int _disposed;

            public InteractiveOcrPriorityScope(DocumentManager owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                _owner?.EndInteractiveOcrPriority();
            }
        }

        /// <summary>
        /// Result of one streaming attempt: pages applied, and whether the attempt counts as
        /// failed. A run can apply some pages and still fail when polling breaks part-way.
        /// </summary>
        private struct StreamPdfOcrCoreResult
        {
            public int PagesLoaded;
            public bool StreamingFailed;
        }

        /// <summary>
        /// Returns a task that completes when all interactive scopes have ended, or a completed
        /// task when none is open.
        /// </summary>
        private Task WaitForInteractiveOcrPriorityToClearAsync()
        {
            lock (_interactiveOcrPriorityLock)
            {
                if (_interactiveOcrPriorityCount <= 0)
                {
                    return Task.CompletedTask;
                }

                return _interactiveOcrPriorityResumeTcs?.Task ?? Task.CompletedTask;
            }
        }

        /// <summary>
        /// Lowers the scope count and, on reaching zero, releases waiters after the lock is left. A
        /// call when the count is already zero does nothing.
        /// </summary>
        private void EndInteractiveOcrPriority()
        {
            TaskCompletionSource<bool> toResume = null;

            lock (_interactiveOcrPriorityLock)
            {
                if (_interactiveOcrPriorityCount <= 0)
                {
                    return;
                }

                _interactiveOcrPriorityCount--;
                if (_interactiveOcrPriorityCount == 0)
                {
                    toResume = _interactiveOcrPriorityResumeTcs;
                    _interactiveOcrPriorityResumeTcs = null;
                }
            }

            toResume?.TrySetResult(true);
        }

        /// <summary>
        /// Returns the running initialization task for the path or starts a new one. The completion
        /// source is registered inside the lock before the run starts, so a caller arriving during
        /// the run gets the same task. The deferral flag of the caller that started the run applies
        /// to everyone sharing it.
        /// </summary>
        private Task EnsureDocumentInitializedAsync(string documentPath, bool deferLargePdfInitialization = false)
        {
            if (_ocrService == null || string.IsNullOrWhiteSpace(documentPath))
            {
                return Task.CompletedTask;
            }

            string normalizedPath = NormalizePath(documentPath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return Task.CompletedTask;
            }

            lock (_documentInitializationLock)
            {
                if (_documentInitializationTasks.TryGetValue(normalizedPath, out Task existingTask))
                {
                    if (existingTask != null && !existingTask.IsCompleted)
                    {
                        return existingTask;
                    }

                    _documentInitializationTasks.Remove(normalizedPath);
                }

                var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _documentInitializationTasks[normalizedPath] = completion.Task;
                // Not awaited here; the run reports through the completion source that callers
                // await.
                _ = RunDocumentInitializationAsync(normalizedPath, completion, deferLargePdfInitialization);
                return completion.Task;
            }
        }

        /// <summary>
        /// Runs initialization and turns any exception into a log entry and a false result, so
        /// awaiting callers never see a fault. The finally removes the dictionary entry only while
        /// it still holds this run's task, leaving a newer run for the same path in place.
        /// </summary>
        private async Task RunDocumentInitializationAsync(string documentPath, TaskCompletionSource<bool> completion, bool deferLargePdfInitialization)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                await InitializeDocumentAsync(documentPath, deferLargePdfInitialization);
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogTiming(
                    "DocLoad",
                    "Document initialization failed",
                    sw.ElapsedMilliseconds,
                    $"{Path.GetFileName(documentPath)} {ex.GetType().Name}: {ex.Message}");
                completion.TrySetResult(false);
            }
            finally
            {
                lock (_documentInitializationLock)
                {
                    if (_documentInitializationTasks.TryGetValue(documentPath, out Task currentTask) &&
                        ReferenceEquals(currentTask, completion.Task))
                    {
                        _documentInitializationTasks.Remove(documentPath);
                    }
                }
            }
        }

        /// <summary>
        /// Looks the document up by path. A single-page image gets one OCR call; a PDF tries
        /// streaming first and falls back to one bulk request. Large PDFs return early when
        /// deferral is requested, before any flag changes. Otherwise PdfInitialized is set and both
        /// Find Sums preparation flags are reset, so the next PrepareFindSumsDataAsync call does
        /// its work again.
        /// </summary>
        private async Task InitializeDocumentAsync(string documentPath, bool deferLargePdfInitialization)
        {
            if (_ocrService == null)
            {
                return;
            }

            try
            {
                int docIndex = GetDocumentIndex(documentPath);
                if (docIndex < 0)
                {
                    return;
                }

                DocumentEntry doc = GetDocument(docIndex);
                if (doc == null)
                {
                    return;
                }

                if (!doc.IsPdf && doc.PageCount == 1)
                {
                    var rawData = await _ocrService.InitializeDocumentImageAsync(documentPath);
                    OcrData ocrData = DeserializeOcrDataResult(
                        rawData,
                        documentPath,
                        "initialize OCR");
                    doc.SetOcrData(1, ocrData);
                }
                else if (doc.IsPdf)
                {
                    if (deferLargePdfInitialization && ShouldDeferExpensiveBackgroundInitialization(doc))
                    {
                        CysaFenDebugLog.LogTiming(
                            "DocLoad",
                            "Deferred large PDF OCR initialization",
                            0,
                            $"{doc.DisplayName} pages={doc.PageCount}");
                        return;
                    }

                    // The bulk request is made only when streaming failed or applied no page; it
                    // asks the worker not to start image OCR in the background.
                    if (!await TryLoadPdfOcrStreamingAsync(doc, "initialize OCR"))
                    {
                        JsonNode ocrResult = await _ocrService.InitializePdfAsync(
                            doc.WorkingPath,
                            startBackgroundImageOcr: false);
                        ApplyPdfOcrResult(doc, ocrResult, documentPath, "initialize OCR");
                    }
                }

                if (doc != null)
                {
                    doc.PdfInitialized = true;
                    doc.FindSumsPreparedWithoutImageOcr = false;
                    doc.FindSumsPreparedWithImageOcr = false;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks the worker to start OCR of images inside the PDF, then polls status until done,
        /// error or timeout, passing each status to the callback. On done it pulls the merged OCR
        /// into the entry; when the worker gives no status at all, it makes one direct image OCR
        /// call instead. All errors are swallowed, so an error or timeout leaves ImagesInitialized
        /// unset.
        /// </summary>
        public async Task InitializePdfImagesWithPollingAsync(
            string documentPath,
            Action<PdfOcrStatus> statusCallback = null,
            int pollIntervalMs = 1200,
            int timeoutMs = 240000)
        {
            if (_ocrService == null || string.IsNullOrWhiteSpace(documentPath))
            {
                return;
            }

            DateTime start = DateTime.UtcNow;
            statusCallback?.Invoke(new PdfOcrStatus { Status = "queued" });

            try
            {
                int docIndex = GetDocumentIndex(documentPath);
                DocumentEntry doc = GetDocument(docIndex);
                // The worker is addressed by the working file, the temp PDF for converted Word
                // documents, falling back to the given path.
                string backendPath = doc?.WorkingPath;
                if (string.IsNullOrWhiteSpace(backendPath))
                {
                    backendPath = documentPath;
                }

                // Ask backend to start background OCR; failures are ignored and status polling continues.
                try
                {
                    await _ocrService.StartPdfImageOcrAsync(backendPath);
                }
                catch
                {
                }

                while (true)
                {
                    var status = await _ocrService.GetPdfOcrStatusAsync(backendPath);
                    if (status == null)
                    {
                        // If backend doesn't implement status endpoint, fallback to immediate image OCR.
                        await InitializeImagesInPdfAsync(documentPath, processImages: true);
                        int idx = GetDocumentIndex(documentPath);
                        DocumentEntry fallbackDoc = GetDocument(idx);
                        if (fallbackDoc != null)
                        {
                            fallbackDoc.ImagesInitialized = true;
                        }
                        statusCallback?.Invoke(new PdfOcrStatus { Status = "done" });
                        return;
                    }

                    statusCallback?.Invoke(status);

                    bool isDone = string.Equals(status.Status, "done", StringComparison.OrdinalIgnoreCase);
                    bool isError = string.Equals(status.Status, "error", StringComparison.OrdinalIgnoreCase);
                    if (isDone)
                    {
                        // Fetch full OCR data after backend OCR is complete.
                        await InitializeImagesInPdfAsync(documentPath, processImages: true);
                        int completedDocIndex = GetDocumentIndex(documentPath);
                        DocumentEntry completedDoc = GetDocument(completedDocIndex);
                        if (completedDoc != null)
                        {
                            completedDoc.ImagesInitialized = true;
                        }
                        break;
                    }

                    if (isError)
                    {
                        break;
                    }

                    // The timeout is checked after each poll, so the last wait can run past it by
                    // one interval plus the poll's duration. With the defaults, polls come about
                    // every 1.2 seconds for up to 240 seconds.
                    if ((DateTime.UtcNow - start).TotalMilliseconds >= timeoutMs)
                    {
                        break;
                    }

                    await Task.Delay(pollIntervalMs);
                }
            }
            catch (Exception)
            {
                // no-op
            }
        }

        /// <summary>
        /// Requests OCR including image content for a loaded PDF, applies the full result, then
        /// OCRs rendered pages that still lack text. With processImages it sets ImagesInitialized
        /// and both preparation flags; without it only the no-image flag. Every failure, including
        /// an error reply from the worker, is swallowed.
        /// </summary>
        public async Task InitializeImagesInPdfAsync(string documentPath, bool processImages = true)
        {
            try
            {
                if (_ocrService == null || string.IsNullOrWhiteSpace(documentPath))
                {
                    return;
                }

                int docIndex = GetDocumentIndex(documentPath);
                if (docIndex < 0)
                {
                    return;
                }

                DocumentEntry doc = GetDocument(docIndex);
                if (doc == null || !doc.IsPdf)
                {
                    return;
                }

                string backendPath = doc.WorkingPath;
                if (string.IsNullOrWhiteSpace(backendPath))
                {
                    backendPath = documentPath;
                }

                JsonNode result = await _ocrService.InitializeImagesInPdfAsync(backendPath, processImages);
                if (result == null)
                {
                    return;
                }

                ApplyPdfOcrResult(doc, result, documentPath, "update PDF image OCR");
                await PopulateMissingPdfPageOcrAsync(doc, "update PDF image OCR");
                if (doc != null)
                {
                    if (processImages)
                    {
                        doc.ImagesInitialized = true;
                        doc.FindSumsPreparedWithImageOcr = true;
                        doc.FindSumsPreparedWithoutImageOcr = true;
                    }
                    else
                    {
                        doc.FindSumsPreparedWithoutImageOcr = true;
                    }
                }
            }
            catch (Exception)
            {
                // no-op
            }
        }

        /// <summary>
        /// Makes sure Find Sums has the text it needs and returns early once the matching flag says
        /// so. With image OCR it re-pulls results when images were already processed, or starts the
        /// polling path otherwise. Without image OCR it loads OCR only when no page has any yet,
        /// then sets the no-image flag.
        /// </summary>
        public async Task PrepareFindSumsDataAsync(DocumentEntry doc, bool includeImageOcr)
        {
            if (doc == null || !doc.IsPdf || string.IsNullOrWhiteSpace(doc.OriginalPath))
            {
                return;
            }

            if (includeImageOcr)
            {
                if (doc.FindSumsPreparedWithImageOcr)
                {
                    return;
                }

                if (doc.ImagesInitialized)
                {
                    await InitializeImagesInPdfAsync(doc.OriginalPath, processImages: true);
                    return;
                }

                await InitializePdfImagesWithPollingAsync(doc.OriginalPath);
                return;
            }

            if (doc.FindSumsPreparedWithoutImageOcr)
            {
                return;
            }

            if (doc.PageOcrData.Count == 0)
            {
                await EnsureOcrDataLoadedAsync(doc, includePdfImageOcr: false);
            }

            doc.FindSumsPreparedWithoutImageOcr = true;
        }

        /// <summary>
        /// Main entry for putting OCR on a document. For a PDF it checks whether the text is
        /// already complete, then waits for a running background initialization, loads directly, or
        /// starts the background run, and finally adds embedded-image OCR when asked. For an image
        /// it loads page 1 if needed and retries pages still without data.
        /// </summary>
        public async Task EnsureOcrDataLoadedAsync(
            DocumentEntry doc,
            bool includePdfImageOcr = false,
            bool prioritizeCurrentRequest = false,
            Action<PdfOcrStatus> pdfStatusCallback = null,
            bool startBackgroundPdfImageOcr = true)
        {
            if (doc == null || _ocrService == null)
            {
                return;
            }

            if (doc.IsPdf)
            {
                // A status callback, or a request not to start background image OCR, selects the
                // synchronous preparation path. There a page counts as done once it has any OCR
                // object, even an empty one, and the rendered-page OCR fallback is turned off.
                bool useDocSyncPdfPreparationPath =
                    pdfStatusCallback != null || !startBackgroundPdfImageOcr;
                bool initialized = useDocSyncPdfPreparationPath
                    ? HasCompletePdfPageData(doc)
                    : HasCompletePdfOcrData(doc);
                if (!initialized)
                {
                    // Joins the existing run instead of starting a competing load, but only for
                    // prioritized requests off the synchronous path while background
                    // initialization is already running for this document.
                    bool waitForExistingDocInit =
                        !useDocSyncPdfPreparationPath &&
                        prioritizeCurrentRequest &&
                        IsDocumentInitializationInProgress(doc.OriginalPath);
                    bool useDirectLoad = useDocSyncPdfPreparationPath;
                    if (waitForExistingDocInit)
                    {
                        Task initTask = EnsureDocumentInitializedAsync(doc.OriginalPath, false);
                        if (pdfStatusCallback != null)
                        {
                            await MonitorPdfOperationProgressAsync(doc, initTask, pdfStatusCallback);
                        }
                        else
                        {
                            await initTask;
                        }
                    }
                    else if (prioritizeCurrentRequest || useDirectLoad)
                    {
                        await LoadPdfOcrDirectAsync(
                            doc,
                            "load PDF OCR",
                            pdfStatusCallback,
                            startBackgroundPdfImageOcr,
                            !useDocSyncPdfPreparationPath);
                    }
                    else
                    {
                        await EnsureDocumentInitializedAsync(doc.OriginalPath, false);
                    }

                    initialized = useDocSyncPdfPreparationPath
                        ? HasCompletePdfPageData(doc)
                        : HasCompletePdfOcrData(doc);
                }
                // Complete text with no image OCR requested, or with images already processed,
                // means nothing is left to do.
                if (initialized)
                {
                    if (!includePdfImageOcr || doc.ImagesInitialized)
                    {
                        return;
                    }
                }

                // Second chance: if the text is still incomplete, one more direct load runs, then
                // embedded-image OCR is applied when requested. Exceptions from this block are
                // swallowed, so the method returns normally even when the worker fails here.
                try
                {
                    if (!initialized)
                    {
                        await LoadPdfOcrDirectAsync(
                            doc,
                            "load PDF OCR",
                            pdfStatusCallback,
                            startBackgroundPdfImageOcr,
                            !useDocSyncPdfPreparationPath);
                        initialized = useDocSyncPdfPreparationPath
                            ? HasCompletePdfPageData(doc)
                            : HasCompletePdfOcrData(doc);
                    }

                    if (includePdfImageOcr && !doc.ImagesInitialized)
                    {
                        // With a status callback, worker status is polled while the image request
                        // runs, so progress shows during the image pass.
                        var imageOcrResult = pdfStatusCallback == null
                            ? await _ocrService.InitializeImagesInPdfAsync(doc.WorkingPath, true)
                            : await ExecutePdfOperationWithProgressAsync(
                                doc,
                                () => _ocrService.InitializeImagesInPdfAsync(doc.WorkingPath, true),
                                pdfStatusCallback);
                        ApplyPdfOcrResult(
                            doc,
                            imageOcrResult,
                            doc.OriginalPath,
                            "load PDF image OCR");
                        await PopulateMissingPdfPageOcrAsync(doc, "load PDF image OCR");
                        doc.ImagesInitialized = true;
                    }
                }
                catch (Exception)
                {
                }

                return;
            }

            // Image path: page 1 already holding text means nothing to do.
            if (HasUsableOcrData(doc.GetOcrData(1)))
            {
                return;
            }

            if (prioritizeCurrentRequest && IsDocumentInitializationInProgress(doc.OriginalPath))
            {
                await EnsureDocumentInitializedAsync(doc.OriginalPath, false);
            }
            else if (prioritizeCurrentRequest)
            {
                await LoadImageOcrDirectAsync(doc, "load OCR data");
            }
            else
            {
                await EnsureDocumentInitializedAsync(doc.OriginalPath, false);
            }

            // Also ensure that each page has OCR data now that the full document info should be available.
            for (int pageIndex = 1; pageIndex <= doc.PageCount; pageIndex++)
            {
                // LoadImageOcrDirectAsync fills page 1 only; an error for any page is ignored and
                // the loop moves on.
                if (doc.GetOcrData(pageIndex) == null)
                {
                    try
                    {
                        await LoadImageOcrDirectAsync(doc, $"load OCR data for page {pageIndex}");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// OCRs an image document's working file in one request and stores the result as page 1;
        /// PDFs are ignored. A null or error reply throws from DeserializeOcrDataResult.
        /// </summary>
        private async Task LoadImageOcrDirectAsync(DocumentEntry doc, string operationLabel)
        {
            if (doc == null || doc.IsPdf)
            {
                return;
            }

            var rawData = await _ocrService.InitializeDocumentImageAsync(doc.WorkingPath);
            OcrData ocrData = DeserializeOcrDataResult(
                rawData,
                doc.OriginalPath,
                operationLabel);

            doc.SetOcrData(1, ocrData);
        }

        /// <summary>
        /// Tries the streaming job first; if it fails or applies nothing, makes one bulk PDF
        /// request, with status polling when a callback is given, and applies it.
        /// allowRenderedImageFallback then renders and OCRs each page still without usable text,
        /// after either route. Errors from the bulk route reach the caller.
        /// </summary>
        private async Task LoadPdfOcrDirectAsync(
            DocumentEntry doc,
            string operationLabel,
            Action<PdfOcrStatus> pdfStatusCallback = null,
            bool startBackgroundImageOcr = true,
            bool allowRenderedImageFallback = false)
        {
            if (doc == null || !doc.IsPdf)
            {
                return;
            }

            bool streamingLoaded = await TryLoadPdfOcrStreamingAsync(
                doc,
                operationLabel,
                pdfStatusCallback);
            if (streamingLoaded)
            {
                if (allowRenderedImageFallback)
                {
                    // Fill only missing pages with rendered OCR.
                    await PopulateMissingPdfPageOcrAsync(doc, operationLabel);
                }

                return;
            }

            var directResult = pdfStatusCallback == null
                ? await _ocrService.InitializePdfAsync(
                    doc.WorkingPath,
                    startBackgroundImageOcr)
                : await ExecutePdfOperationWithProgressAsync(
                    doc,
                    () => _ocrService.InitializePdfAsync(
                        doc.WorkingPath,
                        startBackgroundImageOcr),
                    pdfStatusCallback);
            ApplyPdfOcrResult(
                doc,
                directResult,
                doc.OriginalPath,
                operationLabel,
                pdfStatusCallback);

            if (allowRenderedImageFallback)
            {
                await PopulateMissingPdfPageOcrAsync(doc, operationLabel);
            }
        }

        /// <summary>
        /// Streams text OCR page by page from a worker job. It refuses unless the display pages
        /// show one unbroken run of source pages, because the job is started for a contiguous
        /// source range. The job id is registered so disposal can cancel it, and each returned page
        /// is applied to its display page until the worker reports done. Cancellation or any
        /// polling error cancels the job and reports failure with the pages applied so far; the id
        /// is unregistered in every case.
        /// </summary>
        private async Task<StreamPdfOcrCoreResult> StreamPdfOcrPagesCoreAsync(
            DocumentEntry doc,
            string operationLabel,
            Action<PdfOcrStatus> pdfStatusCallback,
            CancellationToken cancellationToken,
            Action<int, int, int> afterEachPage)
        {
            if (doc == null || !doc.IsPdf || _ocrService == null || string.IsNullOrWhiteSpace(doc.WorkingPath))
            {
                return new StreamPdfOcrCoreResult { PagesLoaded = 0, StreamingFailed = true };
            }

            int firstSourcePage = GetSourcePageNumber(doc, 1);
            int sourceTotalPages = Math.Max(1, doc.PageCount);
            for (int displayPage = 1; displayPage <= doc.PageCount; displayPage++)
            {
                // Example: PageSourceNumbers [2, 3, 4] passes with start 2, while [1, 3, 4] fails
                // at display page 2 because 3 is not 1 + 1.
                if (GetSourcePageNumber(doc, displayPage) != firstSourcePage + displayPage - 1)
                {
                    return new StreamPdfOcrCoreResult { PagesLoaded = 0, StreamingFailed = true };
                }
            }

            JsonNode startNode;
            try
            {
                // Text only; image OCR is left out of the stream.
                startNode = await _ocrService.StartDocumentInitAsync(
                    doc.WorkingPath,
                    startPage: firstSourcePage,
                    count: sourceTotalPages,
                    includeImageOcr: false).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return new StreamPdfOcrCoreResult { PagesLoaded = 0, StreamingFailed = true };
            }

            var startObj = startNode as JsonObject;
            string startErr = startObj?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(startErr))
            {
                return new StreamPdfOcrCoreResult { PagesLoaded = 0, StreamingFailed = true };
            }

            string jobId = startObj?["job_id"]?.ToString();
            if (string.IsNullOrWhiteSpace(jobId))
            {
                return new StreamPdfOcrCoreResult { PagesLoaded = 0, StreamingFailed = true };
            }

            // Registered only once a job id exists; from here the finally guarantees it is
            // unregistered.
            RegisterDocumentInitJob(doc, jobId);

            int totalPages = doc.PageCount;
            try
            {
                // The worker's page total, when present and positive, replaces the local count in
                // progress reports only; a missing or malformed value is ignored.
                var tp = startObj?["total_pages"]?.GetValue<int>();
                if (tp.HasValue && tp.Value > 0)
                {
                    totalPages = tp.Value;
                }
            }
            catch { }

            int loadedPages = 0;
            pdfStatusCallback?.Invoke(new PdfOcrStatus
            {
                Status = "processing",
                Stage = "streaming_pdf_text",
                ProcessedPages = 0,
                CurrentPage = 0,
                TotalPages = totalPages
            });

            try
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var pollNode = await _ocrService.GetNextInitializedPageAsync(jobId, 1000).ConfigureAwait(false);
                    var pollObj = pollNode as JsonObject;
                    // A reply that is not a JSON object is treated as nothing new, and the loop
                    // polls again.
                    if (pollObj == null)
                    {
                        continue;
                    }

                    string pollErr = pollObj["error"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(pollErr))
                    {
                        // An error reply becomes an exception so the shared handler below cancels
                        // the job and reports failure.
                        throw new InvalidOperationException(pollErr);
                    }

                    var pageNode = pollObj["page"];
                    if (pageNode != null)
                    {
                        int sourcePageNumber = 0;
                        try
                        {
                            sourcePageNumber = pollObj["page_number"]?.GetValue<int>() ?? 0;
                        }
                        catch
                        {
                            sourcePageNumber = 0;
                        }

                        // Without a page number, pages are assumed to arrive in order and fill the
                        // next display slot. Pages mapping outside the document are skipped and
                        // not counted.
                        int displayPage = sourcePageNumber > 0
                            ? GetDisplayPageForSourcePage(doc, sourcePageNumber)
                            : loadedPages + 1;
                        if (displayPage >= 1 && displayPage <= doc.PageCount)
                        {
                            ApplySinglePdfPageOcrResult(doc, pageNode, displayPage, doc.OriginalPath, operationLabel);
                            loadedPages++;

                            afterEachPage?.Invoke(displayPage, loadedPages, totalPages);
                            pdfStatusCallback?.Invoke(new PdfOcrStatus
                            {
                                Status = "processing",
                                Stage = "streaming_pdf_text",
                                ProcessedPages = loadedPages,
                                CurrentPage = displayPage,
                                TotalPages = totalPages
                            });
                        }
                    }

                    bool done = false;
                    try
                    {
                        // A page and the done flag can come in the same reply, so the page is
                        // applied before done ends the loop.
                        done = pollObj["done"]?.GetValue<bool>() ?? false;
                    }
                    catch
                    {
                        done = false;
                    }

                    if (done)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                try
                {
                    await _ocrService.CancelDocumentInitAsync(jobId).ConfigureAwait(false);
                }
                catch
                {
                }

                return new StreamPdfOcrCoreResult { PagesLoaded = loadedPages, StreamingFailed = true };
            }
            catch (Exception)
            {
                // Ignore polling errors here. The caller falls back to the bulk path.
                try
                {
                    await _ocrService.CancelDocumentInitAsync(jobId).ConfigureAwait(false);
                }
                catch
                {
                }

                return new StreamPdfOcrCoreResult { PagesLoaded = loadedPages, StreamingFailed = true };
            }
            finally
            {
                UnregisterDocumentInitJob(doc, jobId);
            }

            if (loadedPages > 0)
            {
                // Success needs at least one applied page; PdfInitialized then says whether every
                // page now has usable OCR.
                doc.PdfInitialized = HasCompletePdfOcrData(doc);
                pdfStatusCallback?.Invoke(new PdfOcrStatus
                {
                    Status = "done",
                    Stage = "streaming_pdf_text_done",
                    ProcessedPages = loadedPages,
                    CurrentPage = loadedPages,
                    TotalPages = totalPages
                });
                return new StreamPdfOcrCoreResult { PagesLoaded = loadedPages, StreamingFailed = false };
            }

            return new StreamPdfOcrCoreResult { PagesLoaded = 0, StreamingFailed = true };
        }

        private async Task<bool> TryLoadPdfOcrStreamingAsync(
            DocumentEntry doc,
            string operationLabel,
            Action<PdfOcrStatus> pdfStatusCallback = null)
        {
            var core = await StreamPdfOcrPagesCoreAsync(
                doc,
                operationLabel,
                pdfStatusCallback,
                CancellationToken.None,
                afterEachPage: null).ConfigureAwait(false);
            // No cancellation and no per-page hook; true only when the run finished and applied at
            // least one page.
            return core.PagesLoaded > 0 && !core.StreamingFailed;
        }

        /// <summary>Request the OCR worker stop an in-flight PDF text stream job for this document.</summary>
        public void CancelDocumentOcrInitialization(DocumentEntry doc)
        {
            // Stops only the worker job, the same cancellation disposal performs, without freeing
            // any page data.
            CancelDocumentInitialization(doc);
        }

        /// <summary>
        /// PDF-only: stream worker strip text for snippet search, stopping when cancelled.
        /// </summary>
        public async Task EnsurePdfOcrForSearchProgressiveAsync(
            DocumentEntry doc,
            IProgress<PdfSearchOcrProgress> progress,
            CancellationToken cancellationToken)
        {
            // Reports progress as the number of pages with OCR or embedded text. Images just load
            // OCR and report complete. A PDF already covered reports complete at once; otherwise
            // pages are streamed, then a direct load with rendered-page OCR runs when some page
            // still lacks OCR. Cancellation is checked after each stage and throws
            // OperationCanceledException, and a cancelled stream also cancels its worker job.
            if (doc == null || _ocrService == null)
            {
                return;
            }

            if (!doc.IsPdf)
            {
                await EnsureOcrDataLoadedAsync(doc, false).ConfigureAwait(false);
                int complete = Math.Max(1, doc.PageCount);
                progress?.Report(new PdfSearchOcrProgress
                {
                    LoadedPages = CountPdfPagesWithAnySearchableLayer(doc),
                    TotalPages = complete,
                    Complete = true
                });
                return;
            }

            int totalPages = Math.Max(1, doc.PageCount);
            if (IsPdfSearchTextCoverageComplete(doc))
            {
                progress?.Report(new PdfSearchOcrProgress
                {
                    LoadedPages = CountPdfPagesWithAnySearchableLayer(doc),
                    TotalPages = totalPages,
                    Complete = true
                });
                return;
            }

            int initialLoaded = CountPdfPagesWithAnySearchableLayer(doc);
            progress?.Report(new PdfSearchOcrProgress
            {
                LoadedPages = initialLoaded,
                TotalPages = totalPages,
                Complete = false
            });

            var streamed = await StreamPdfOcrPagesCoreAsync(
                doc,
                "search PDF OCR",
                pdfStatusCallback: null,
                cancellationToken,
                afterEachPage: (displayPage, cumulative, tot) =>
                {
                    progress?.Report(new PdfSearchOcrProgress
                    {
                        LoadedPages = CountPdfPagesWithAnySearchableLayer(doc),
                        TotalPages = tot,
                        Complete = false
                    });
                }).ConfigureAwait(false);

            // The stream's result is not inspected; cancellation throws here, and otherwise
            // HasCompletePdfOcrData decides whether the fallback runs.
            cancellationToken.ThrowIfCancellationRequested();

            // Needs real OCR on every page; embedded text alone does not skip the fallback.
            bool stillIncomplete = !HasCompletePdfOcrData(doc);
            if (stillIncomplete)
            {
                await LoadPdfOcrDirectAsync(
                    doc,
                    "load PDF OCR",
                    pdfStatusCallback: null,
                    startBackgroundImageOcr: true,
                    allowRenderedImageFallback: true).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Set from the actual data, so an incomplete result leaves PdfInitialized false.
            doc.PdfInitialized = HasCompletePdfOcrData(doc);
            progress?.Report(new PdfSearchOcrProgress
            {
                LoadedPages = CountPdfPagesWithAnySearchableLayer(doc),
                TotalPages = totalPages,
                Complete = true
            });
        }

        /// <summary>
        /// Counts pages holding usable OCR or usable embedded text. Without a known page count the
        /// pages cannot be paired, so the larger of the two per-layer counts is returned.
        /// </summary>
        private static int CountPdfPagesWithAnySearchableLayer(DocumentEntry doc)
        {
            if (doc == null || !doc.IsPdf)
            {
                return 0;
            }

            if (doc.PageCount <= 0)
            {
                int ocrTuples = doc.PageOcrData.Values.Count(HasUsableOcrData);
                int embedTuples = doc.PageEmbeddedTextData.Values.Count(HasUsableOcrData);
                return Math.Max(ocrTuples, embedTuples);
            }

            int c = 0;
            for (int p = 1; p <= doc.PageCount; p++)
            {
                if (HasUsableOcrData(doc.GetOcrData(p)) ||
                    HasUsableOcrData(doc.GetEmbeddedTextData(p)))
                {
                    c++;
                }
            }

            return c;
        }

        /// <summary>
        /// Counts pages whose OCR has text elements or full text; without a page count it counts
        /// the usable OCR entries present.
        /// </summary>
        private static int CountPdfPagesWithUsableOcr(DocumentEntry doc)
        {
            if (doc == null || !doc.IsPdf)
            {
                return 0;
            }

            if (doc.PageCount <= 0)
            {
                // Partial state: fall back to raw page list.
                return doc.PageOcrData.Values.Count(HasUsableOcrData);
            }

            int c = 0;
            for (int p = 1; p <= doc.PageCount; p++)
            {
                if (HasUsableOcrData(doc.GetOcrData(p)))
                {
                    c++;
                }
            }

            return c;
        }

        /// <summary>Pages that have OCR or embedded text.</summary>
        public int CountSearchablePdfPages(DocumentEntry doc) =>
            CountPdfPagesWithAnySearchableLayer(doc);

        /// <summary>True when every page has at least one textual layer (OCR and/or embedded).</summary>
        public bool IsPdfTextSearchOcrComplete(DocumentEntry doc) =>
            doc != null && doc.IsPdf && IsPdfSearchTextCoverageComplete(doc);

        /// <summary>
        /// True for non-PDFs and when every page has OCR. Otherwise each page needs OCR or embedded
        /// text. Without a page count, embedded text on any page is enough as long as
        /// HasEmbeddedText is set.
        /// </summary>
        private static bool IsPdfSearchTextCoverageComplete(DocumentEntry doc)
        {
            if (doc == null || !doc.IsPdf)
            {
                return true;
            }

            if (HasCompletePdfOcrData(doc))
            {
                return true;
            }

            if (doc.PageCount <= 0)
            {
                // No OCR snapshot yet; streamed embedded text may already be present.
                if (!HasCompletePdfOcrData(doc))
                {
                    return doc.HasEmbeddedText &&
                           doc.PageEmbeddedTextData.Values.Any(HasUsableOcrData);
                }
            }

            for (int page = 1; page <= doc.PageCount; page++)
            {
                bool hasOcr = HasUsableOcrData(doc.GetOcrData(page));
                bool hasEmbedded = HasUsableOcrData(doc.GetEmbeddedTextData(page));
                if (!hasOcr && !hasEmbedded)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Deserializes one streamed page, rescales it to raster coordinates and stores it on the
        /// display page. Out-of-range pages and null nodes are ignored, but an error field inside
        /// the node throws.
        /// </summary>
        private void ApplySinglePdfPageOcrResult(
            DocumentEntry doc,
            JsonNode pageNode,
            int displayPage,
            string documentPath,
            string operationLabel)
        {
            if (doc == null || pageNode == null || displayPage < 1 || displayPage > doc.PageCount)
            {
                return;
            }

            OcrData ocrData = DeserializeOcrDataResult(pageNode, documentPath, operationLabel);
            ScaleOcrDataForPdf(ocrData);
            doc.SetOcrData(displayPage, ocrData);
        }

        /// <summary>
        /// Starts the operation once, polls status while it runs when a callback is given, then
        /// awaits it so its result or exception reaches the caller.
        /// </summary>
        private async Task<JsonNode> ExecutePdfOperationWithProgressAsync(
            DocumentEntry doc,
            Func<Task<JsonNode>> operation,
            Action<PdfOcrStatus> statusCallback,
            int pollIntervalMs = 500)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            Task<JsonNode> operationTask = operation();
            if (statusCallback != null)
            {
                await MonitorPdfOperationProgressAsync(doc, operationTask, statusCallback, pollIntervalMs);
            }

            return await operationTask;
        }

        /// <summary>
        /// Polls worker status until the operation finishes, passing each non-null status to the
        /// callback. WhenAny lets the loop end as soon as the operation completes, without waiting
        /// out the delay. Status errors are ignored so monitoring never fails the operation.
        /// </summary>
        private async Task MonitorPdfOperationProgressAsync(
            DocumentEntry doc,
            Task operationTask,
            Action<PdfOcrStatus> statusCallback,
            int pollIntervalMs = 500)
        {
            if (doc == null || operationTask == null || statusCallback == null || _ocrService == null)
            {
                return;
            }

            string backendPath = doc.WorkingPath;
            if (string.IsNullOrWhiteSpace(backendPath))
            {
                backendPath = doc.OriginalPath;
            }

            if (string.IsNullOrWhiteSpace(backendPath))
            {
                return;
            }

            while (!operationTask.IsCompleted)
            {
                try
                {
                    PdfOcrStatus status = await _ocrService.GetPdfOcrStatusAsync(backendPath);
                    if (status != null)
                    {
                        statusCallback(status);
                    }
                }
                catch
                {
                }

                Task delayTask = Task.Delay(pollIntervalMs);
                await Task.WhenAny(operationTask, delayTask);
            }
        }

        /// <summary>
        /// Turns one worker reply into OcrData. A null reply, an object with a non-blank error
        /// field, or JSON that fails to parse each throw InvalidOperationException naming the
        /// operation and file. A null deserialization result becomes an empty OcrData.
        /// </summary>
        private static OcrData DeserializeOcrDataResult(JsonNode result, string documentPath, string operationLabel)
        {
            if (result == null)
            {
                throw new InvalidOperationException(
                    $"OCR worker returned no data while trying to {operationLabel} for '{Path.GetFileName(documentPath)}'.");
            }

            string ocrError = (result as JsonObject)?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(ocrError))
            {
                throw new InvalidOperationException(
                    $"Failed to {operationLabel} for '{Path.GetFileName(documentPath)}': {ocrError}");
            }

            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<OcrData>(
                    result.ToJsonString()) ?? new OcrData();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to parse OCR data while trying to {operationLabel} for '{Path.GetFileName(documentPath)}': {ex.Message}",
                    ex);
            }
        }

        /// <summary>
        /// Usable means at least one text element or non-blank full text; an existing but empty
        /// OcrData does not count, whereas HasCompletePdfPageData accepts it.
        /// </summary>
        private static bool HasUsableOcrData(OcrData ocrData)
        {
            return ocrData != null &&
                   ((ocrData.TextElements != null && ocrData.TextElements.Count > 0) ||
                    !string.IsNullOrWhiteSpace(ocrData.FullText));
        }

        /// <summary>
        /// For PDFs one page with OCR or embedded text is enough. For images any page with usable
        /// OCR counts, and page 1 is checked even when PageCount is zero.
        /// </summary>
        internal bool HasSearchReadyOcr(DocumentEntry doc)
        {
            if (doc == null)
            {
                return false;
            }

            if (doc.IsPdf)
            {
                return HasAnyPdfSearchableLayer(doc);
            }

            int pageCount = Math.Max(1, doc.PageCount);
            for (int page = 1; page <= pageCount; page++)
            {
                if (HasUsableOcrData(doc.GetOcrData(page)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True as soon as one page has either layer; without a page count it scans the stored
        /// dictionaries directly.
        /// </summary>
        private static bool HasAnyPdfSearchableLayer(DocumentEntry doc)
        {
            if (doc == null || !doc.IsPdf)
            {
                return false;
            }

            if (doc.PageCount <= 0)
            {
                return doc.PageOcrData.Values.Any(HasUsableOcrData) ||
                       doc.PageEmbeddedTextData.Values.Any(HasUsableOcrData);
            }

            for (int page = 1; page <= doc.PageCount; page++)
            {
                if (HasUsableOcrData(doc.GetOcrData(page)) ||
                    HasUsableOcrData(doc.GetEmbeddedTextData(page)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every page from 1 to PageCount needs usable OCR; without a page count, one usable OCR
        /// entry is enough. Non-PDFs give false.
        /// </summary>
        private static bool HasCompletePdfOcrData(DocumentEntry doc)
        {
            if (doc == null || !doc.IsPdf)
            {
                return false;
            }

            if (doc.PageCount <= 0)
            {
                return doc.PageOcrData.Values.Any(HasUsableOcrData);
            }

            for (int page = 1; page <= doc.PageCount; page++)
            {
                if (!HasUsableOcrData(doc.GetOcrData(page)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Weaker test: each page needs only an OCR object, even one without text, so a page the
        /// worker answered with nothing still counts.
        /// </summary>
        private static bool HasCompletePdfPageData(DocumentEntry doc)
        {
            if (doc == null || !doc.IsPdf)
            {
                return false;
            }

            if (doc.PageCount <= 0)
            {
                return doc.PageOcrData.Values.Any(page => page != null);
            }

            for (int page = 1; page <= doc.PageCount; page++)
            {
                if (doc.GetOcrData(page) == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// For each page without usable OCR, renders the page (cached if present), writes it to a
        /// temp PNG and OCRs it as an image, storing the result on the same display page. The
        /// result skips ScaleOcrDataForPdf because it was read from the rendered bitmap itself.
        /// Pages run one at a time, the PNG is deleted in every case, and a failure keeps whatever
        /// the page already had.
        /// </summary>
        private async Task PopulateMissingPdfPageOcrAsync(DocumentEntry doc, string operationLabel)
        {
            if (doc == null || !doc.IsPdf || _ocrService == null)
            {
                return;
            }

            for (int pageIndex = 1; pageIndex <= doc.PageCount; pageIndex++)
            {
                if (HasUsableOcrData(doc.GetOcrData(pageIndex)))
                {
                    continue;
                }

                Bitmap page = null;
                string tempFile = null;
                try
                {
                    page = GetOrRenderPage(doc, pageIndex);
                    if (page == null)
                    {
                        continue;
                    }

                    tempFile = SaveTempPng(page, $"cysafen-pdf-page-{pageIndex}");
                    JsonNode rawData = await _ocrService.InitializeDocumentImageAsync(tempFile);
                    OcrData ocrData = DeserializeOcrDataResult(
                        rawData,
                        doc.OriginalPath,
                        $"{operationLabel} for rendered page {pageIndex}");
                    doc.SetOcrData(pageIndex, ocrData);
                }
                catch (Exception)
                {
                    // Keep whatever text ingestion already stored for this page.
                }
                finally
                {
                    if (!string.IsNullOrWhiteSpace(tempFile))
                    {
                        TryDeleteTemp(tempFile);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a bulk reply: an array holds one node per source page, and any other node is
        /// treated as a one-page array. Each display page takes the element at its source index, is
        /// rescaled and stored, and a malformed page is skipped. It throws on a null reply, a
        /// worker error, or when no page could be applied, so callers can fall back. PdfInitialized
        /// is set before pages are applied.
        /// </summary>
        private void ApplyPdfOcrResult(DocumentEntry doc, JsonNode result, string documentPath, string operationLabel, Action<PdfOcrStatus> pdfStatusCallback = null)
        {
            if (doc == null)
            {
                return;
            }

            if (result == null)
            {
                throw new InvalidOperationException(
                    $"OCR worker returned no data while trying to {operationLabel} for '{Path.GetFileName(documentPath)}'.");
            }

            string ocrError = (result as JsonObject)?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(ocrError))
            {
                throw new InvalidOperationException(
                    $"Failed to {operationLabel} for '{Path.GetFileName(documentPath)}': {ocrError}");
            }

            doc.PdfInitialized = true;

            JsonArray arr = null;
            if (result is JsonArray jsonArray)
            {
                arr = jsonArray;
            }
            else
            {
                arr = new JsonArray { result };
            }

            int loadedPages = 0;
            if (pdfStatusCallback != null)
            {
                pdfStatusCallback(new PdfOcrStatus
                {
                    Status = "finalizing",
                    Stage = "loading_pdf_text",
                    ProcessedPages = 0,
                    CurrentPage = 0,
                    TotalPages = doc.PageCount
                });
            }

            for (int pageIndex = 1; pageIndex <= doc.PageCount; pageIndex++)
            {
                try
                {
                    // Example: after page 1 of three was removed, display page 1 reads element 1,
                    // which belongs to source page 2.
                    int docPageIndex = GetSourcePageNumber(doc, pageIndex) - 1;
                    if (docPageIndex < 0 || docPageIndex >= arr.Count)
                    {
                        continue;
                    }

                    JsonNode pageNode = arr[docPageIndex];
                    if (pageNode == null)
                    {
                        continue;
                    }

                    OcrData ocrData = DeserializeOcrDataResult(
                        pageNode,
                        documentPath,
                        operationLabel);
                    ScaleOcrDataForPdf(ocrData);

                    doc.SetOcrData(pageIndex, ocrData);
                    loadedPages++;
                    if (pdfStatusCallback != null)
                    {
                        pdfStatusCallback(new PdfOcrStatus
                        {
                            Status = "finalizing",
                            Stage = "loading_pdf_text",
                            ProcessedPages = pageIndex,
                            CurrentPage = pageIndex,
                            TotalPages = doc.PageCount
                        });
                    }
                }
                catch (Exception)
                {
                    // Ignore malformed OCR for one page.
                }
            }

            if (doc.PageCount > 0 && loadedPages == 0)
            {
                throw new InvalidOperationException(
                    $"OCR did not return any page data while trying to {operationLabel} for '{Path.GetFileName(documentPath)}'.");
            }
        }

        /// <summary>
        /// Applies a page-window reply, either an object with a pages array or a bare array. A null
        /// reply, or a missing or empty array, is ignored without error.
        /// </summary>
        private void ApplyPdfPageWindowResult(
            DocumentEntry doc,
            JsonNode result,
            int sourceStartPage,
            string documentPath,
            string operationLabel)
        {
            if (doc == null || result == null)
            {
                return;
            }

            string ocrError = (result as JsonObject)?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(ocrError))
            {
                throw new InvalidOperationException(
                    $"Failed to {operationLabel} for '{Path.GetFileName(documentPath)}': {ocrError}");
            }

            JsonArray arr = null;
            if (result is JsonObject obj)
            {
                arr = obj["pages"] as JsonArray;
            }
            else if (result is JsonArray jsonArray)
            {
                arr = jsonArray;
            }

            if (arr == null || arr.Count == 0)
            {
                return;
            }

            int loadedPages = 0;
            for (int i = 0; i < arr.Count; i++)
            {
                // Page-window results are positional: element i belongs to source page
                // sourceStartPage + i. Removed source pages and elements past the last page are
                // ignored.
                int displayPage = GetDisplayPageForSourcePage(doc, sourceStartPage + i);
                // The round trip drops source pages no longer shown. Example: with sources [1, 3,
                // 4], the element for source 2 maps to display 2, whose source is 3, so it is
                // skipped.
                if (displayPage < 1 || displayPage > doc.PageCount || GetSourcePageNumber(doc, displayPage) != sourceStartPage + i)
                {
                    continue;
                }

                JsonNode pageNode = arr[i];
                if (pageNode == null)
                {
                    continue;
                }

                // A page node with an error field throws here and stops the rest of the window;
                // LoadPdfPageWindowAsync catches and logs it.
                OcrData ocrData = DeserializeOcrDataResult(
                    pageNode,
                    documentPath,
                    operationLabel);
                ScaleOcrDataForPdf(ocrData);
                doc.SetOcrData(displayPage, ocrData);
                loadedPages++;
            }

            if (loadedPages > 0)
            {
                // Recomputed from the data so a partial window leaves PdfInitialized false.
                doc.PdfInitialized = HasCompletePdfOcrData(doc);
            }
        }

        /// <summary>
        /// Multiplies all four corners of each text element by PdfRenderDpi / PdfPointsPerInch =
        /// 150 / 72, about 2.083, so a coordinate of 72 becomes 150 in raster pixels. The object is
        /// changed in place, so each result must be scaled exactly once; scaling twice would move
        /// boxes off the page.
        /// </summary>
        private void ScaleOcrDataForPdf(OcrData ocrData)
        {
            if (ocrData?.TextElements == null || ocrData.TextElements.Count == 0)
            {
                return;
            }

            const float scaleFactor = PdfRenderDpi / PdfPointsPerInch;

            foreach (TextElement element in ocrData.TextElements)
            {
                BoundingBox bbox = element?.Bbox;
                if (bbox == null)
                {
                    continue;
                }

                bbox.X1 *= scaleFactor;
                bbox.Y1 *= scaleFactor;
                bbox.X2 *= scaleFactor;
                bbox.Y2 *= scaleFactor;
                bbox.X3 *= scaleFactor;
                bbox.Y3 *= scaleFactor;
                bbox.X4 *= scaleFactor;
                bbox.Y4 *= scaleFactor;
            }
        }

        /// <summary>
        /// Blocks the caller until the shared extraction task finishes; returns true at once when
        /// embedded text is already present.
        /// </summary>
        internal bool TryEnsureEmbeddedText(DocumentEntry entry)
        {
            if (entry == null || !entry.IsPdf)
            {
                return false;
            }

            if (entry.HasEmbeddedText && entry.PageEmbeddedTextData.Count > 0)
            {
                return true;
            }

            return EnsureEmbeddedTextAsync(entry)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>
        /// Starts or reuses one extraction task per document key. Presence is checked again inside
        /// the lock in case another caller finished extraction between the first check and taking
        /// the lock.
        /// </summary>
        internal Task<bool> EnsureEmbeddedTextAsync(DocumentEntry entry)
        {
            if (entry == null || !entry.IsPdf)
            {
                return Task.FromResult(false);
            }

            if (entry.HasEmbeddedText && entry.PageEmbeddedTextData.Count > 0)
            {
                return Task.FromResult(true);
            }

            string key = GetEmbeddedTextTaskKey(entry);
            if (string.IsNullOrWhiteSpace(key))
            {
                return Task.FromResult(false);
            }

            lock (_embeddedTextLock)
            {
                if (_embeddedTextTasks.TryGetValue(key, out Task<bool> existingTask))
                {
                    if (existingTask != null && !existingTask.IsCompleted)
                    {
                        return existingTask;
                    }

                    _embeddedTextTasks.Remove(key);
                }

                if (entry.HasEmbeddedText && entry.PageEmbeddedTextData.Count > 0)
                {
                    return Task.FromResult(true);
                }

                Task<bool> task = RunEmbeddedTextPopulationAsync(entry, key);
                _embeddedTextTasks[key] = task;
                return task;
            }
        }

        /// <summary>
        /// Starts extraction if needed and waits at most the timeout. On timeout or failure it
        /// reports whether embedded text is present at that moment instead of throwing. A
        /// non-positive timeout still starts extraction but returns false at once.
        /// </summary>
        internal async Task<bool> WaitForEmbeddedTextAsync(DocumentEntry entry, TimeSpan timeout)
        {
            if (entry == null || !entry.IsPdf)
            {
                return false;
            }

            if (entry.HasEmbeddedText && entry.PageEmbeddedTextData.Count > 0)
            {
                return true;
            }

            Task<bool> task = EnsureEmbeddedTextAsync(entry);
            if (timeout <= TimeSpan.Zero)
            {
                return false;
            }

            if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) != task)
            {
                return entry.HasEmbeddedText && entry.PageEmbeddedTextData.Count > 0;
            }

            try
            {
                return await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogTiming(
                    "DocLoad",
                    "Embedded text population failed",
                    0,
                    entry.DisplayName + " " + ex.GetType().Name + ": " + ex.Message);
                return entry.HasEmbeddedText && entry.PageEmbeddedTextData.Count > 0;
            }
        }

        /// <summary>
        /// Runs the Docnet read on the thread pool and logs the outcome; EnsureEmbeddedTextAsync
        /// drops completed dictionary entries it finds, so a later call can run again.
        /// </summary>
        private async Task<bool> RunEmbeddedTextPopulationAsync(DocumentEntry entry, string key)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                bool loaded = await Task.Run(() => TryPopulateEmbeddedText(entry)).ConfigureAwait(false);
                CysaFenDebugLog.LogTiming(
                    "DocLoad",
                    loaded ? "EnsureEmbeddedTextAsync" : "EnsureEmbeddedTextAsync empty",
                    sw.ElapsedMilliseconds,
                    "doc=" + (entry?.DisplayName ?? "?"));
                return loaded;
            }
            finally
            {
                lock (_embeddedTextLock)
                {
                    if (_embeddedTextTasks.TryGetValue(key, out Task<bool> task) &&
                        task != null &&
                        task.IsCompleted)
                    {
                        _embeddedTextTasks.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Full original path, or the working path when the original is blank; a blank result makes
        /// the caller give up.
        /// </summary>
        private static string GetEmbeddedTextTaskKey(DocumentEntry entry)
        {
            if (entry == null)
            {
                return null;
            }

            string normalizedPath = NormalizePath(entry.OriginalPath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                normalizedPath = NormalizePath(entry.WorkingPath);
            }

            return normalizedPath;
        }

        /// <summary>
        /// Reads Docnet characters for each display page's source page, records them with a
        /// word-gap reliability flag, and builds text elements from them. Character and reliability
        /// data are set page by page as reading goes, while embedded text is stored only after
        /// every page has been read. On an exception, or when no page yields text, the collected
        /// data is cleared and HasEmbeddedText becomes false.
        /// </summary>
        private bool TryPopulateEmbeddedText(DocumentEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.WorkingPath))
            {
                return false;
            }

            var embeddedTextData = new Dictionary<int, OcrData>();
            bool foundText = false;
            entry.ClearCharacterData();
            entry.ClearEmbeddedTextData();
            entry.ClearWordGapReliability();

            try
            {
                using (IDocReader docReader = PdfLibrary.GetDocReader(entry.WorkingPath, PdfRenderDimensions))
                {
                    int pageCount = docReader.GetPageCount();
                    for (int displayPage = 1; displayPage <= entry.PageCount; displayPage++)
                    {
                        // The file is read by source page and the text kept under the display
                        // page, so pages that were removed are not read.
                        int pageIndex = GetSourcePageNumber(entry, displayPage) - 1;
                        // Skips display pages whose source page is outside the file, so removed
                        // pages are never read.
                        if (pageIndex < 0 || pageIndex >= pageCount)
                        {
                            continue;
                        }

                        using (IPageReader pageReader = docReader.GetPageReader(pageIndex))
                        {
                            IEnumerable<Character> pageChars = pageReader.GetCharacters();
                            // A null character sequence becomes a null list, which the helpers
                            // below treat as a page without text.
                            List<Character> characters = pageChars?.ToList();
                            entry.SetCharacterData(displayPage, characters);

                            // Computed on the raw characters, whitespace included, before any
                            // filtering.
                            bool pageHasReliableGaps = HasReliableWordGaps(characters);
                            entry.MarkPageWordGapsReliable(displayPage, pageHasReliableGaps);

                            List<TextElement> elements = BuildTextElementsFromCharacters(characters);
                            // A page with no text still keeps its character data and reliability
                            // flag; it is only left out of the embedded text.
                            if (elements.Count == 0)
                            {
                                continue;
                            }

                            var ocrData = new OcrData
                            {
                                TextElements = elements,
                                FullText = string.Join(Environment.NewLine, elements.Select(te => te.Text))
                            };

                            embeddedTextData[displayPage] = ocrData;
                            foundText = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                entry.ClearCharacterData();
                entry.ClearEmbeddedTextData();
                entry.HasEmbeddedText = false;
                return false;
            }

            if (!foundText)
            {
                entry.ClearCharacterData();
                entry.ClearEmbeddedTextData();
                entry.ClearWordGapReliability();
                entry.HasEmbeddedText = false;
                return false;
            }

            foreach (var pair in embeddedTextData)
            {
                entry.SetEmbeddedTextData(pair.Key, pair.Value);
            }

            entry.HasEmbeddedText = true;
            return true;
        }

        /// <summary>
        /// Turns a page's characters into one text element per visual line. Whitespace and control
        /// characters are dropped first, so spaces come only from horizontal gaps. Characters are
        /// grouped into lines, ordered top to bottom and left to right, and each line gets its
        /// text, per-character boxes with null for inferred spaces, and a box around all its
        /// characters.
        /// </summary>
        private static List<TextElement> BuildTextElementsFromCharacters(IReadOnlyList<Character> characters)
        {
            var results = new List<TextElement>();
            if (characters == null || characters.Count == 0)
            {
                return results;
            }

            var ordered = characters
                .Where(c => !char.IsControl(c.Char) && !char.IsWhiteSpace(c.Char))
                .OrderBy(c => c.Box.Bottom)
                .ToList();

            if (ordered.Count == 0)
            {
                return results;
            }

            var groups = GroupCharactersByLine(ordered);
            foreach (var lineGroup in groups.OrderBy(GetLineTop))
            {
                var sorted = lineGroup.OrderBy(c => c.Box.Left).ToList();
                var builder = new StringBuilder();
                var charBoxes = new List<RectangleF?>();
                Character? previous = null;

                // Computed once per line from all its gaps, so the space test adapts to that
                // line's letter spacing.
                float gapThreshold = CalculateEmbeddedGapThreshold(sorted);

                foreach (var current in sorted)
                {
                    if (previous.HasValue)
                    {
                        float previousWidth = Math.Max(
                            1f,
                            Math.Abs(previous.Value.Box.Right - previous.Value.Box.Left));
                        float currentWidth = Math.Max(
                            1f,
                            Math.Abs(current.Box.Right - current.Box.Left));
                        float referenceWidth = Math.Max(previousWidth, currentWidth);
                        // Space test for each neighbouring pair. Example: line threshold 2.8 and
                        // widths 6 and 8 give baselineGap = max(2.8, 3.6) = 3.6 and
                        // absoluteSpaceGap = max(3.6, 7.2) = 7.2; a gap of 5 passes baselineGap
                        // and 5 / 8 = 0.625 is at least 0.35, so a space is added.
                        float baselineGap = Math.Max(gapThreshold, referenceWidth * CharacterBaselineGapRatio);
                        float absoluteSpaceGap = Math.Max(
                            baselineGap,
                            referenceWidth * CharacterPairSpaceMultiplier);
                        float horizontalGap = current.Box.Left - previous.Value.Box.Right;

                        bool shouldInsertSpace = horizontalGap >= absoluteSpaceGap;
                        if (!shouldInsertSpace &&
                            horizontalGap >= baselineGap &&
                            referenceWidth > 0f && horizontalGap / referenceWidth >= CharacterSpaceRatio)
                        {
                            // Keep a small extra tolerance for typographic spacing.
                            shouldInsertSpace = true;
                        }

                        // At most one space in a row and never at the start; its box entry is null
                        // so CharacterBoxes stays one-to-one with the text.
                        if (shouldInsertSpace &&
                            builder.Length > 0 &&
                            builder[builder.Length - 1] != ' ')
                        {
                            builder.Append(' ');
                            charBoxes.Add(null);
                        }
                    }

                    builder.Append(current.Char);
                    charBoxes.Add(CreateCharacterRectangle(current));
                    previous = current;
                }

                string text = builder.ToString().Trim();
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                // Box around every character in the line, inferred spaces excluded.
                BoundingBox bbox = CreateBoundingBoxFromCharacters(sorted);
                if (bbox == null)
                {
                    continue;
                }

                results.Add(new TextElement
                {
                    Text = text,
                    Bbox = bbox,
                    CharacterBoxes = charBoxes,
                    Confidence = 1f,
                    Type = "embedded"
                });
            }

            return results;
        }

        /// <summary>
        /// Decides whether the raw character stream already separates words. Any explicit
        /// whitespace means yes. Otherwise it collects positive gaps between consecutive characters
        /// in stream order and needs at least three, with the largest at least max(4, 1.35 ×
        /// average width) and at least twice the median. Example: gaps [1, 1, 2, 9] with average
        /// width 5: median 2, and 9 passes 6.75 and 4, so yes.
        /// </summary>
        private static bool HasReliableWordGaps(IReadOnlyList<Character> characters)
        {
            if (characters == null || characters.Count == 0)
            {
                return false;
            }

            bool hasExplicitWhitespace = characters.Any(c => char.IsWhiteSpace(c.Char));
            if (hasExplicitWhitespace)
            {
                return true;
            }

            var nonWhitespaceGaps = new List<float>();
            var widths = new List<float>();
            Character? previous = null;

            foreach (Character current in characters)
            {
                if (char.IsWhiteSpace(current.Char))
                {
                    previous = null;
                    continue;
                }

                widths.Add(Math.Max(1f, Math.Abs(current.Box.Right - current.Box.Left)));

                if (previous.HasValue)
                {
                    // Stream order is used, so the jump back at a line break gives a negative gap
                    // and is left out.
                    float gap = current.Box.Left - previous.Value.Box.Right;
                    if (gap > 0f)
                    {
                        nonWhitespaceGaps.Add(gap);
                    }
                }

                previous = current;
            }

            if (nonWhitespaceGaps.Count == 0)
            {
                return false;
            }

            nonWhitespaceGaps.Sort();
            float median = nonWhitespaceGaps[nonWhitespaceGaps.Count / 2];
            float max = nonWhitespaceGaps[nonWhitespaceGaps.Count - 1];
            float averageWidth = widths.Count > 0 ? widths.Average() : 0f;
            float plausibleWordGap = averageWidth > 0f
                ? averageWidth * 1.35f
                : 6f;
            float minimumPlausibleWordGap = Math.Max(4f, plausibleWordGap);

            if (median <= 0f)
            {
                return max >= minimumPlausibleWordGap;
            }

            if (nonWhitespaceGaps.Count < 3)
            {
                return false;
            }

            return max >= minimumPlausibleWordGap && max >= median * 2.0f;
        }

        /// <summary>
        /// Computes a per-line gap above which characters count as separate words. An empty line
        /// returns float.MaxValue, so no space is ever inserted. With no positive gap the threshold
        /// is 1.25 × average width. Otherwise it is built from percentiles of the sorted positive
        /// gaps. The result is never below 2.
        /// </summary>
        private static float CalculateEmbeddedGapThreshold(List<Character> orderedLine)
        {
            if (orderedLine == null || orderedLine.Count == 0)
            {
                return float.MaxValue;
            }

            var gaps = new List<float>();
            Character previous = default;
            bool havePrevious = false;

            foreach (Character current in orderedLine)
            {
                if (havePrevious)
                {
                    float gap = current.Box.Left - previous.Box.Right;
                    if (gap > 0)
                    {
                        gaps.Add(gap);
                    }
                }

                previous = current;
                havePrevious = true;
            }

            if (gaps.Count == 0)
            {
                var widths = orderedLine
                    .Select(c => Math.Max(1, Math.Abs(c.Box.Right - c.Box.Left)))
                    .ToList();
                // Example: widths 4, 6 and 8 average 6, giving 6 × 1.25 = 7.5.
                float avgWidth = widths.Count > 0 ? (float)widths.Average() : 6f;
                return Math.Max(2f, avgWidth * CharacterSpaceMultiplier);
            }

            gaps.Sort();
            float median = GetPercentileValue(gaps, 0.5);
            float q3 = GetPercentileValue(gaps, 0.75);
            float percentile85 = GetPercentileValue(gaps, 0.85);
            float max = Math.Max(percentile85, gaps[gaps.Count - 1]);

            // When the largest gap stands well above the median, blend toward it;
            // otherwise scale the median.
            float candidate;
            // Example: sorted gaps [1, 1, 1, 4] give median 1, q3 1.75 and percentile85 2.65, so max is 4.
            // Since 4 ≥ 1.6, candidate = 1 + 3 * 0.6 = 2.8. With uniform gaps of 2, the result
            // would be 2 * 2.1 = 4.2 instead.
            if (max >= median * 1.6f)
            {
                candidate = median + (max - median) * WordGapBlendFactor;
                candidate = Math.Max(candidate, q3);
            }
            else
            {
                candidate = median * UniformGapMultiplier;
            }

            return Math.Max(2f, candidate);
        }

        /// <summary>
        /// Linear interpolation between the two nearest ranks of an already sorted list. Example:
        /// [1, 1, 1, 4] at 0.75 gives raw 2.25, so 1 + (4 - 1) × 0.25 = 1.75. An empty list gives
        /// 0.
        /// </summary>
        private static float GetPercentileValue(List<float> sortedValues, double percentile)
        {
            if (sortedValues == null || sortedValues.Count == 0)
            {
                return 0f;
            }

            if (percentile <= 0)
            {
                return sortedValues[0];
            }
            if (percentile >= 1)
            {
                return sortedValues[sortedValues.Count - 1];
            }

            double raw = percentile * (sortedValues.Count - 1);
            int lowIndex = (int)Math.Floor(raw);
            int highIndex = (int)Math.Ceiling(raw);

            if (lowIndex == highIndex)
            {
                return sortedValues[lowIndex];
            }

            float weight = (float)(raw - lowIndex);
            return sortedValues[lowIndex] + (sortedValues[highIndex] - sortedValues[lowIndex]) * weight;
        }

        /// <summary>
        /// Axis-aligned box around all characters, written as four corners clockwise from top-left.
        /// Min and Max on each side allow boxes stored with top and bottom, or left and right,
        /// swapped.
        /// </summary>
        private static BoundingBox CreateBoundingBoxFromCharacters(IReadOnlyList<Character> characters)
        {
            if (characters == null || characters.Count == 0)
            {
                return null;
            }

            float left = characters.Min(c => Math.Min(c.Box.Left, c.Box.Right));
            float right = characters.Max(c => Math.Max(c.Box.Left, c.Box.Right));
            float top = characters.Min(c => Math.Min(c.Box.Top, c.Box.Bottom));
            float bottom = characters.Max(c => Math.Max(c.Box.Top, c.Box.Bottom));

            return new BoundingBox
            {
                X1 = left,
                Y1 = top,
                X2 = right,
                Y2 = top,
                X3 = right,
                Y3 = bottom,
                X4 = left,
                Y4 = bottom
            };
        }

        /// <summary>
        /// Same orientation handling for a single character's box.
        /// </summary>
        private static RectangleF CreateCharacterRectangle(Character character)
        {
            float left = Math.Min(character.Box.Left, character.Box.Right);
            float right = Math.Max(character.Box.Left, character.Box.Right);
            float top = Math.Min(character.Box.Top, character.Box.Bottom);
            float bottom = Math.Max(character.Box.Top, character.Box.Bottom);
            return RectangleF.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Greedy single pass in the given order, which callers sort by bottom edge: each character
        /// joins the nearest matching line or starts a new one. Line centers move as characters
        /// join, so the result depends on that order.
        /// </summary>
        private static List<List<Character>> GroupCharactersByLine(List<Character> characters)
        {
            var lines = new List<List<Character>>();
            if (characters == null || characters.Count == 0)
            {
                return lines;
            }

            foreach (Character candidate in characters)
            {
                int lineIndex = FindMatchingLineIndex(lines, candidate);
                if (lineIndex >= 0)
                {
                    lines[lineIndex].Add(candidate);
                }
                else
                {
                    lines.Add(new List<Character> { candidate });
                }
            }

            return lines.OrderBy(GetLineTop).ToList();
        }

        /// <summary>
        /// Returns the line whose average center is nearest the character among lines passing
        /// either test: center distance within max(14, 0.85 × average line height), or enough
        /// vertical overlap. Example: a line of 10-unit-tall characters centered at 100 accepts a
        /// character centered at 112, but one at 120 only if their spans overlap by 35% of the
        /// shorter height. Returns -1 when no line matches.
        /// </summary>
        private static int FindMatchingLineIndex(List<List<Character>> lines, Character candidate)
        {
            if (lines == null || lines.Count == 0)
            {
                return -1;
            }

            int bestIndex = -1;
            float bestCenterDistance = float.MaxValue;

            float candidateCenter = GetCharacterCenter(candidate);
            float candidateTop = Math.Min(candidate.Box.Top, candidate.Box.Bottom);
            float candidateBottom = Math.Max(candidate.Box.Top, candidate.Box.Bottom);
            float candidateHeight = Math.Max(1f, candidateBottom - candidateTop);

            for (int i = 0; i < lines.Count; i++)
            {
                List<Character> line = lines[i];
                if (line == null || line.Count == 0)
                {
                    continue;
                }

                float lineCenter = GetLineCenter(line);
                float lineHeight = GetAverageLineHeight(line);
                float centerThreshold = Math.Max(TextLineMergeTolerance, lineHeight * 0.85f);
                float centerDistance = Math.Abs(candidateCenter - lineCenter);

                if (centerDistance <= centerThreshold)
                {
                    if (centerDistance < bestCenterDistance)
                    {
                        bestCenterDistance = centerDistance;
                        bestIndex = i;
                    }
                    continue;
                }

                // For tiny fragments (e.g. superscripts), rely on overlap fallback.
                if (HasSufficientVerticalOverlap(line, candidateTop, candidateBottom, candidateHeight))
                {
                    if (centerDistance < bestCenterDistance)
                    {
                        bestCenterDistance = centerDistance;
                        bestIndex = i;
                    }
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Midpoint of the vertical span, whichever side is stored as top.
        /// </summary>
        private static float GetCharacterCenter(Character ch)
        {
            float top = Math.Min(ch.Box.Top, ch.Box.Bottom);
            float bottom = Math.Max(ch.Box.Top, ch.Box.Bottom);
            return top + (bottom - top) / 2f;
        }

        /// <summary>
        /// Average of character centers; it moves as characters join, which affects later matches.
        /// </summary>
        private static float GetLineCenter(List<Character> line)
        {
            if (line == null || line.Count == 0)
            {
                return 0f;
            }

            float sum = 0f;
            foreach (Character ch in line)
            {
                sum += GetCharacterCenter(ch);
            }

            return sum / line.Count;
        }

        /// <summary>
        /// Each character counts as at least 1 unit tall, so a line of zero-height glyphs still
        /// gets a positive threshold.
        /// </summary>
        private static float GetAverageLineHeight(List<Character> line)
        {
            if (line == null || line.Count == 0)
            {
                return 1f;
            }

            float sum = 0f;
            foreach (Character ch in line)
            {
                float top = Math.Min(ch.Box.Top, ch.Box.Bottom);
                float bottom = Math.Max(ch.Box.Top, ch.Box.Bottom);
                sum += Math.Max(1f, bottom - top);
            }

            return Math.Max(1f, sum / line.Count);
        }

        private static bool HasSufficientVerticalOverlap(
            List<Character> line,
            float candidateTop,
            float candidateBottom,
            float candidateHeight)
        {
            if (line == null || line.Count == 0)
            {
                return false;
            }

            float lineTop = float.MaxValue;
            float lineBottom = float.MinValue;
            foreach (Character ch in line)
            {
                float t = Math.Min(ch.Box.Top, ch.Box.Bottom);
                float b = Math.Max(ch.Box.Top, ch.Box.Bottom);
                lineTop = Math.Min(lineTop, t);
                lineBottom = Math.Max(lineBottom, b);
            }

            float overlap = Math.Min(lineBottom, candidateBottom) - Math.Max(lineTop, candidateTop);
            if (overlap <= 0f)
            {
                return false;
            }

            float minHeight = Math.Max(
                1f,
                Math.Min(lineBottom - lineTop, candidateHeight));

            return (overlap / minHeight) >= CharacterLineOverlapRatio;
        }

        /// <summary>
        /// Smallest top edge in the line; an empty line sorts last through int.MaxValue.
        /// </summary>
        private static int GetLineTop(List<Character> line)
        {
            if (line == null || line.Count == 0)
            {
                return int.MaxValue;
            }

            return line.Min(c => Math.Min(c.Box.Top, c.Box.Bottom));
        }
    }
}
