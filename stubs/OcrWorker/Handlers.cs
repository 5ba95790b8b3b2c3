// Stand-in for the outside OCR worker: the methods the add-in calls (OcrWorker.cs), with their
// parameters and the result fields its callers read. Images are answered in pixels, PDF pages in
// PDF points (DocumentManager.ScaleOcrDataForPdf turns those into pixels).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CysaFen.OcrWorkerStandIn
{
    internal sealed class Handlers
    {
        private readonly ConcurrentDictionary<string, DocumentInitJob> _jobs = new ConcurrentDictionary<string, DocumentInitJob>();
        private readonly ConcurrentDictionary<string, PdfImageOcrRun> _imageRuns = new ConcurrentDictionary<string, PdfImageOcrRun>(StringComparer.Ordinal);

        public JsonNode Call(string method, JsonObject p)
        {
            switch (method)
            {
                case "ocr_easy":
                    return new JsonObject { ["text"] = Ocr.ToText(Ocr.RecognizeImage(Str(p, "image_path"), 6)) };
                case "detect_table_easyocr":
                    return Ocr.BuildTable(Ocr.RecognizeImage(Str(p, "image_path"), 6));
                case "initialize_image":
                    return Ocr.ToOcrData(Ocr.RecognizeImage(Str(p, "image_path"), 6), "image");
                case "initialize_document_image":
                    return Ocr.ToOcrData(Ocr.RecognizeImage(Str(p, "image_path"), 3), "image");
                case "initialize_pdf":
                    return ReadPdfPages(Str(p, "path"), 1, int.MaxValue, false);
                case "initialize_pdf_pages":
                    return new JsonObject
                    {
                        ["pages"] = ReadPdfPages(Str(p, "path"), Int(p, "start_page", 1), Int(p, "count", 1), false)
                    };
                case "start_document_init":
                    return StartDocumentInit(p);
                case "get_next_initialized_page":
                    return GetJob(p).Next(Math.Max(0, Int(p, "timeout_ms", 1000)), () => _jobs.TryRemove(Str(p, "job_id"), out _));
                case "cancel_document_init":
                    if (_jobs.TryRemove(Str(p, "job_id") ?? string.Empty, out DocumentInitJob job))
                    {
                        job.Cancel.Cancel();
                    }

                    return new JsonObject { ["cancelled"] = job != null };
                case "initialize_images_in_pdf":
                    return Bool(p, "process_images", true)
                        ? StartImageRun(Str(p, "path")).Result.Result.DeepClone()
                        : ReadPdfPages(Str(p, "path"), 1, int.MaxValue, false);
                case "start_pdf_image_ocr":
                    return StartImageRun(Str(p, "path")).Status();
                case "pdf_ocr_status":
                    return _imageRuns.TryGetValue(FullPath(Str(p, "path")), out PdfImageOcrRun run)
                        ? run.Status()
                        : new JsonObject { ["status"] = "idle" };
                default:
                    throw new NotSupportedException("Unknown method: " + method);
            }
        }

        /// <summary>
        /// OcrData for pages start..start+count-1 (clipped to the document), from the PDF's own
        /// words; with ocrPagesWithoutText a page with no text layer is rasterised and OCR'd.
        /// </summary>
        private static JsonArray ReadPdfPages(string path, int start, int count, bool ocrPagesWithoutText)
        {
            int total = Ocr.GetPdfPageCount(path);
            start = Math.Max(1, start);
            int last = (int)Math.Min(total, (long)start + Math.Max(1, count) - 1);
            var pages = new JsonArray();
            if (start > last)
            {
                return pages;
            }

            List<List<Word>> words = Ocr.ReadPdfWords(path, start, last);
            for (int i = 0; i < words.Count; i++)
            {
                pages.Add(ToPageData(path, start + i, words[i], ocrPagesWithoutText));
            }

            return pages;
        }

        private static JsonObject ToPageData(string path, int page, List<Word> pdfWords, bool ocrPagesWithoutText)
        {
            if (pdfWords.Count == 0 && ocrPagesWithoutText)
            {
                return Ocr.ToOcrData(Ocr.RecognizePdfPage(path, page), "image");
            }

            return Ocr.ToOcrData(pdfWords, "pdf");
        }

        /// <summary>
        /// {path, start_page, include_image_ocr[, count]} -> {job_id, total_pages}. The pages are
        /// read one at a time in the background and handed out by get_next_initialized_page.
        /// </summary>
        private JsonNode StartDocumentInit(JsonObject p)
        {
            string path = Str(p, "path");
            int total = Ocr.GetPdfPageCount(path);
            int start = Math.Max(1, Int(p, "start_page", 1));
            int last = p["count"] == null ? total : (int)Math.Min(total, (long)start + Math.Max(1, Int(p, "count", 1)) - 1);
            bool includeImageOcr = Bool(p, "include_image_ocr", false);

            var job = new DocumentInitJob();
            string jobId = Guid.NewGuid().ToString("N");
            _jobs[jobId] = job;
            Task.Run(delegate
            {
                try
                {
                    for (int page = start; page <= last && !job.Cancel.IsCancellationRequested; page++)
                    {
                        List<Word> words = Ocr.ReadPdfWords(path, page, page)[0];
                        job.Pages.Add(new JsonObject
                        {
                            ["page"] = ToPageData(path, page, words, includeImageOcr),
                            ["page_number"] = page
                        });
                    }
                }
                catch (Exception ex)
                {
                    job.Error = ex.Message;
                }
                finally
                {
                    job.Pages.CompleteAdding();
                }
            });

            return new JsonObject { ["job_id"] = jobId, ["total_pages"] = Math.Max(0, last - start + 1) };
        }

        private DocumentInitJob GetJob(JsonObject p)
        {
            string jobId = Str(p, "job_id") ?? string.Empty;
            if (!_jobs.TryGetValue(jobId, out DocumentInitJob job))
            {
                throw new KeyNotFoundException("Unknown document init job: " + jobId);
            }

            return job;
        }

        /// <summary>
        /// One background image OCR run per PDF: its text layer first, then every page without
        /// text rasterised and OCR'd. A finished run is reused until the file changes.
        /// </summary>
        private PdfImageOcrRun StartImageRun(string path)
        {
            string key = FullPath(path);
            DateTime stamp = File.Exists(key) ? File.GetLastWriteTimeUtc(key) : DateTime.MinValue;
            PdfImageOcrRun run = _imageRuns.AddOrUpdate(
                key,
                k => new PdfImageOcrRun(k, stamp),
                (k, existing) => existing.Stamp == stamp && existing.State != "error" ? existing : new PdfImageOcrRun(k, stamp));
            run.StartOnce();
            return run;
        }

        private static string FullPath(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFullPath(path);
        }

        private static string Str(JsonObject p, string name)
        {
            return p[name]?.ToString();
        }

        private static int Int(JsonObject p, string name, int fallback)
        {
            return p[name] == null ? fallback : p[name].GetValue<int>();
        }

        private static bool Bool(JsonObject p, string name, bool fallback)
        {
            return p[name] == null ? fallback : p[name].GetValue<bool>();
        }

        private sealed class DocumentInitJob
        {
            public readonly BlockingCollection<JsonObject> Pages = new BlockingCollection<JsonObject>();
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            public volatile string Error;

            /// <summary>
            /// {page, page_number, done}: the next page read, or page null when none came within
            /// the timeout. done is true once every page has been handed out; the job is then
            /// dropped. A failed read answers as an error.
            /// </summary>
            public JsonObject Next(int timeoutMs, Action drop)
            {
                bool taken = Pages.TryTake(out JsonObject item, timeoutMs);
                if (!taken && Pages.IsCompleted && Error != null)
                {
                    drop();
                    throw new InvalidOperationException(Error);
                }

                item = item ?? new JsonObject { ["page"] = null, ["page_number"] = 0 };
                bool done = Pages.IsCompleted && Error == null;
                item["done"] = done;
                if (done)
                {
                    drop();
                }

                return item;
            }
        }

        private sealed class PdfImageOcrRun
        {
            private readonly object _sync = new object();
            private readonly string _path;
            private Task<JsonArray> _task;
            private string _stage = "queued";
            private int _processedPages;
            private int _currentPage;
            private int _totalPages;
            private int _processedImages;
            private int _totalImages;
            private string _error;

            public PdfImageOcrRun(string path, DateTime stamp)
            {
                _path = path;
                Stamp = stamp;
                State = "queued";
            }

            public DateTime Stamp { get; }

            public string State { get; private set; }

            public Task<JsonArray> Result => _task;

            public void StartOnce()
            {
                lock (_sync)
                {
                    if (_task == null)
                    {
                        _task = Task.Run(() => Execute());
                    }
                }
            }

            /// <summary>{status, stage, processed_pages, current_page, total_pages, processed_images, total_images[, error]}.</summary>
            public JsonObject Status()
            {
                lock (_sync)
                {
                    var status = new JsonObject
                    {
                        ["status"] = State,
                        ["stage"] = _stage,
                        ["processed_pages"] = _processedPages,
                        ["current_page"] = _currentPage,
                        ["total_pages"] = _totalPages,
                        ["processed_images"] = _processedImages,
                        ["total_images"] = _totalImages
                    };
                    if (_error != null)
                    {
                        status["error"] = _error;
                    }

                    return status;
                }
            }

            private JsonArray Execute()
            {
                try
                {
                    Set("extracting_text", "extracting_text");
                    int total = Ocr.GetPdfPageCount(_path);
                    List<List<Word>> words = total > 0 ? Ocr.ReadPdfWords(_path, 1, total) : new List<List<Word>>();
                    lock (_sync)
                    {
                        _totalPages = total;
                        _totalImages = words.Count(w => w.Count == 0);
                    }

                    Set("processing", "ocr_images");
                    var pages = new JsonArray();
                    for (int i = 0; i < words.Count; i++)
                    {
                        lock (_sync)
                        {
                            _currentPage = i + 1;
                        }

                        pages.Add(ToPageData(_path, i + 1, words[i], true));
                        lock (_sync)
                        {
                            _processedPages = i + 1;
                            if (words[i].Count == 0)
                            {
                                _processedImages++;
                            }
                        }
                    }

                    Set("done", "done");
                    return pages;
                }
                catch (Exception ex)
                {
                    lock (_sync)
                    {
                        _error = ex.Message;
                    }

                    Set("error", "error");
                    throw;
                }
            }

            private void Set(string state, string stage)
            {
                lock (_sync)
                {
                    State = state;
                    _stage = stage;
                }
            }
        }
    }
}
