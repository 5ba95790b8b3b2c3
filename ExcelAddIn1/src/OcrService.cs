/*
 * Turns a rectangle chosen on a page image into Excel output, either recognised text (optionally a
 * SUM formula) or a table. HandleOcrAndExcelFlowAsync picks the text or table route from the
 * endpoint string. Both routes read Excel's active cell first, crop the bitmap, save it as a
 * temporary PNG, send it to the OCR worker, write the answer through ExcelService and delete the
 * PNG in a finally block. For a PDF page with usable embedded text, the table route can skip the
 * image entirely: it groups words into rows by vertical center and into columns by horizontal
 * gaps. The remaining public methods forward document-initialisation and status calls to the
 * worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ExcelAddIn1
{
    /// <summary>
    /// Owns the OCR worker, which Dispose disposes, but only uses the ExcelService it is given and
    /// never disposes it.
    /// </summary>
    public class OcrService : IDisposable
    {
        /// <summary>
        /// Backend client that every OCR, table and initialisation call goes through.
        /// </summary>
        private readonly OcrWorker _ocrWorker;
        private readonly ExcelService _excelService;

        /// <summary>
        /// Both dependencies are required; a null one throws at construction rather than on the
        /// first snip.
        /// </summary>
        public OcrService(OcrWorker ocrWorker, ExcelService excelService)
        {
            _ocrWorker = ocrWorker ?? throw new ArgumentNullException(nameof(ocrWorker));
            _excelService = excelService ?? throw new ArgumentNullException(nameof(excelService));
        }

        /// <summary>
        /// Failures come back as an OcrResult with Success false instead of being thrown; a null
        /// source image is the one case that throws. When sumMode is set, numbers found in the text
        /// become a formula instead of raw text.
        /// </summary>
        public async Task<OcrResult> ProcessTextOcrAsync(
            Bitmap sourceImage,
            Rectangle selection,
            string endpoint,
            int page,
            string filePath,
            Color? overrideColor = null,
            bool applyCellColor = false,
            bool sumMode = false,
            DocumentEntry document = null,
            CancellationToken cancellationToken = default)
        {
            if (sourceImage == null) throw new ArgumentNullException(nameof(sourceImage));

            // The target cell is captured once, before the backend await, so the result goes into
            // the cell that was active when the snip started even if the selection moves while
            // waiting.
            var targetCell = Globals.ThisAddIn.Application?.ActiveCell;
            if (targetCell == null)
            {
                return new OcrResult
                {
                    Success = false,
                    ErrorMessage = "No active cell selected to receive OCR output.",
                };
            }

            // sw times the whole call for the log; swImage times the phases, which are derived by
            // subtraction below.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string tempFile = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The cropped bitmap is disposed when this block ends; the PNG written from it
                // lives on until TryDeleteTemp in the finally block.
                using (var cropped = CropSelection(sourceImage, selection))
                {
                    var swImage = System.Diagnostics.Stopwatch.StartNew();
                    tempFile = SaveTempPng(cropped);
                    long savePngMs = swImage.ElapsedMilliseconds;

                    string ocrText = await _ocrWorker.SendAsync(tempFile, endpoint);
                    // Phases come from one stopwatch: if the PNG is saved at 40 ms and the backend
                    // returns at 540 ms, backendMs is 500; if the write ends at 600 ms,
                    // writeTailMs is 60.
                    long backendMs = swImage.ElapsedMilliseconds - savePngMs;
                    // Checked after the backend call so that a cancelled snip never writes into
                    // the sheet, even though the request itself was already sent.
                    cancellationToken.ThrowIfCancellationRequested();

                    string output = ocrText;
                    string sumFormula = null;
                    // On success the formula becomes both the cell text and the sumFormula
                    // argument; when no numbers are found a placeholder is written and sumFormula
                    // stays null.
                    if (sumMode)
                    {
                        if (Utils.TryBuildSumFormula(ocrText, out var formula))
                        {
                            sumFormula = formula;
                            output = formula;
                        }
                        else
                        {
                            output = "[No numbers detected]";
                        }
                    }

                    // An explicit colour wins; otherwise ExcelService chooses one for the target
                    // cell.
                    var color = overrideColor ?? _excelService.GetColorForCell(targetCell);
                    cancellationToken.ThrowIfCancellationRequested();
                    _excelService.WriteOcrResult(targetCell, output, selection, color, page, filePath, applyCellColor, sumFormula);
                    long writeTailMs = swImage.ElapsedMilliseconds - savePngMs - backendMs;
                    CysaFenDebugLog.LogTiming(
                        "Snip",
                        "ProcessTextOcrAsync",
                        sw.ElapsedMilliseconds,
                        $"path=image_ocr page={page} endpoint={endpoint} savePngMs={savePngMs} backendMs={backendMs} writeTailMs={writeTailMs} imagePhasesMs={swImage.ElapsedMilliseconds} chars={output?.Length ?? 0}");

                    return new OcrResult
                    {
                        Success = true,
                        Text = output,
                        CellColor = color,
                        TargetCell = targetCell,
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception lands here, including OperationCanceledException from the
                // cancellation checks and the ArgumentException from CropSelection for a selection
                // outside the image; all of them turn into a failed result.
                CysaFenDebugLog.LogTiming(
                    "Snip",
                    "ProcessTextOcrAsync failed",
                    sw.ElapsedMilliseconds,
                    $"{endpoint} {ex.GetType().Name}: {ex.Message}");
                return new OcrResult
                {
                    Success = false,
                    ErrorMessage = "OCR Error: " + ex.Message,
                };
            }
            finally
            {
                // tempFile is still null if the failure came before the PNG was saved, and
                // TryDeleteTemp ignores that case.
                TryDeleteTemp(tempFile);
            }
        }

        /// <summary>
        /// Tries the PDF's own text first and falls back to image OCR; either way the table goes
        /// through the same overwrite prompt, write and optional header colouring. The skip and
        /// extend counts are passed through to ExcelService unchanged.
        /// </summary>
        public async Task<OcrResult> ProcessTableDetectionAsync(
            Bitmap sourceImage,
            Rectangle selection,
            string endpoint,
            int page,
            string filePath,
            Color? overrideColor = null,
            bool applyCellColor = false,
            DocumentEntry document = null,
            CancellationToken cancellationToken = default,
            int skipOverwritePromptWithinPriorTableRows = 0,
            int skipOverwritePromptWithinPriorTableColumns = 0,
            int extendClearPriorRows = 0,
            int extendClearPriorColumns = 0)
        {
            if (sourceImage == null) throw new ArgumentNullException(nameof(sourceImage));

            var targetCell = Globals.ThisAddIn.Application?.ActiveCell;
            if (targetCell == null)
            {
                return new OcrResult
                {
                    Success = false,
                    ErrorMessage = "No active cell selected to receive OCR output.",
                };
            }

            string tempFile = null;
            var swTable = System.Diagnostics.Stopwatch.StartNew();
            // Records which exit was taken; the finally block logs it once, whether the method
            // returned normally, was cancelled at the prompt or threw.
            string tableLog = "no_match";
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The native-text path needs all of these: no force_ocr flag in the endpoint, a
                // PDF document with embedded text, and reliable word gaps on this page. A null
                // document fails the first document test, because the null-conditional gives null
                // and null is not equal to true.
                if (!ShouldForceOcr(endpoint)
                    && document?.IsPdf == true
                    && document.HasEmbeddedText
                    && document.HasReliableWordGaps(page))
                {
                    // A null table means the words under the selection could not be turned into a
                    // table, so control drops through to image OCR below rather than failing.
                    var pdfTable = TryBuildPdfTableForSelection(document.GetEmbeddedTextData(page), selection);
                    if (pdfTable != null)
                    {
                        var colorPdf = overrideColor ?? _excelService.GetColorForCell(targetCell);
                        cancellationToken.ThrowIfCancellationRequested();
                        // When the user declines to overwrite, nothing is written and the result
                        // reports failure.
                        if (!_excelService.ConfirmTableOverwriteIfNeeded(
                                targetCell,
                                pdfTable,
                                "CysaFen table snip result",
                                skipOverwritePromptWithinPriorTableRows,
                                skipOverwritePromptWithinPriorTableColumns))
                        {
                            tableLog = "pdf_table_cancel";
                            return new OcrResult
                            {
                                Success = false,
                                ErrorMessage = "Table overwrite cancelled.",
                            };
                        }
                        _excelService.WriteTableData(
                            targetCell,
                            pdfTable,
                            selection,
                            colorPdf,
                            page,
                            filePath,
                            endpoint,
                            extendClearPriorRows: extendClearPriorRows,
                            extendClearPriorColumns: extendClearPriorColumns);
                        // Header colouring runs only after the data has been written, and only
                        // when it is requested.
                        if (applyCellColor)
                        {
                            _excelService.ApplyTableHeaderCellColor(targetCell, pdfTable, colorPdf);
                        }

                        tableLog = "pdf_table_ok";
                        return new OcrResult
                        {
                            Success = true,
                            TableResult = pdfTable,
                            CellColor = colorPdf,
                            TargetCell = targetCell,
                        };
                    }
                }

                // Image fallback: cropping may throw for an empty selection, which the catch below
                // reports as a table detection error.
                using (var cropped = CropSelection(sourceImage, selection))
                {
                    tempFile = SaveTempPng(cropped);
                    // The PDF-native path gives WriteTableData an object with tables_found and
                    // tables keys in place of this backend result.
                    var tableData = await _ocrWorker.SendTableDetectionAsync(tempFile, endpoint);
                    cancellationToken.ThrowIfCancellationRequested();

                    var color = overrideColor ?? _excelService.GetColorForCell(targetCell);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!_excelService.ConfirmTableOverwriteIfNeeded(
                            targetCell,
                            tableData,
                            "CysaFen table snip result",
                            skipOverwritePromptWithinPriorTableRows,
                            skipOverwritePromptWithinPriorTableColumns))
                    {
                        tableLog = "image_table_cancel";
                        return new OcrResult
                        {
                            Success = false,
                            ErrorMessage = "Table overwrite cancelled.",
                        };
                    }
                    _excelService.WriteTableData(
                        targetCell,
                        tableData,
                        selection,
                        color,
                        page,
                        filePath,
                        endpoint,
                        extendClearPriorRows: extendClearPriorRows,
                        extendClearPriorColumns: extendClearPriorColumns);
                    if (applyCellColor)
                    {
                        _excelService.ApplyTableHeaderCellColor(targetCell, tableData, color);
                    }

                    tableLog = "image_table_ok";
                    return new OcrResult
                    {
                        Success = true,
                        TableResult = tableData,
                        CellColor = color,
                        TargetCell = targetCell,
                    };
                }
            }
            catch (Exception ex)
            {
                // The exception type goes into the log tag and the message goes into the result.
                tableLog = "error:" + ex.GetType().Name;
                return new OcrResult
                {
                    Success = false,
                    ErrorMessage = "Table detection error: " + ex.Message,
                };
            }
            finally
            {
                // Runs for every exit, so each call produces exactly one timing line plus cleanup
                // of the PNG, if one was written.
                CysaFenDebugLog.LogTiming(
                    "Snip",
                    "ProcessTableDetectionAsync",
                    swTable.ElapsedMilliseconds,
                    $"{tableLog} page={page} endpoint={endpoint}");
                TryDeleteTemp(tempFile);
            }
        }

        /// <summary>
        /// Routes on the endpoint text: any endpoint containing detect_table, in any case, goes to
        /// table detection. For example "/detect_table?force_ocr=1" takes the table route and also
        /// bypasses the PDF-native path. "/ocr", an empty endpoint or a null endpoint takes the
        /// text route, where sumMode applies; table detection ignores sumMode.
        /// </summary>
        public async Task<OcrResult> HandleOcrAndExcelFlowAsync(
            Bitmap sourceImage,
            Rectangle selection,
            string endpoint,
            int page,
            string filePath,
            Color? overrideColor = null,
            bool applyCellColor = false,
            bool sumMode = false,
            DocumentEntry document = null,
            CancellationToken cancellationToken = default,
            int skipOverwritePromptWithinPriorTableRows = 0,
            int skipOverwritePromptWithinPriorTableColumns = 0,
            int extendClearPriorRows = 0,
            int extendClearPriorColumns = 0)
        {
            if (!string.IsNullOrWhiteSpace(endpoint)
                && (endpoint == "/detect_table" || endpoint.IndexOf("detect_table", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return await ProcessTableDetectionAsync(
                    sourceImage,
                    selection,
                    endpoint,
                    page,
                    filePath,
                    overrideColor,
                    applyCellColor,
                    document,
                    cancellationToken,
                    skipOverwritePromptWithinPriorTableRows,
                    skipOverwritePromptWithinPriorTableColumns,
                    extendClearPriorRows,
                    extendClearPriorColumns);
            }

            return await ProcessTextOcrAsync(
                sourceImage,
                selection,
                endpoint,
                page,
                filePath,
                overrideColor,
                applyCellColor,
                sumMode,
                document,
                cancellationToken);
        }

        /// <summary>
        /// A case-insensitive substring test for force_ocr=1 or force_ocr=true anywhere in the
        /// endpoint. A missing flag or force_ocr=0 leaves the native-text table path available.
        /// </summary>
        private static bool ShouldForceOcr(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return false;
            }

            return endpoint.IndexOf("force_ocr=1", StringComparison.OrdinalIgnoreCase) >= 0
                || endpoint.IndexOf("force_ocr=true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only elements typed pdf or embedded, in any case, count as native text; a null or blank
        /// type does not.
        /// </summary>
        private static bool IsPdfNativeTextElementType(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                return false;
            }

            return type.Equals("pdf", StringComparison.OrdinalIgnoreCase)
                || type.Equals("embedded", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One gap-separated run of words in a row; only its center is used, as a candidate column
        /// position.
        /// </summary>
        private sealed class SplitCell
        {
            public float CenterX { get; set; }

            public string Text { get; set; }
        }

        /// <summary>
        /// Rebuilds a table from a page's embedded text. Any null return tells the caller to fall
        /// back to image OCR. Word boxes are compared directly with the selection rectangle, so the
        /// two are taken to share one coordinate space.
        /// </summary>
        private static JsonNode TryBuildPdfTableForSelection(OcrData ocrData, Rectangle selection)
        {
            if (ocrData?.TextElements == null || ocrData.TextElements.Count == 0)
            {
                return null;
            }

            // A word is kept when its box center lies inside the selection, edges included, so a
            // word cut by the selection edge counts only if its middle is inside.
            var selectedWords = ocrData.TextElements
                .Where(e => e != null && e.Bbox != null && !string.IsNullOrWhiteSpace(e.Text))
                .Select(e =>
                {
                    var (minX, maxX, minY, maxY) = e.Bbox.GetBounds();
                    float cx = (minX + maxX) / 2f;
                    float cy = (minY + maxY) / 2f;
                    return new SelectedWord
                    {
                        Element = e,
                        MinX = minX,
                        MaxX = maxX,
                        MinY = minY,
                        MaxY = maxY,
                        Cx = cx,
                        Cy = cy,
                        Width = maxX - minX,
                        Height = maxY - minY,
                    };
                })
                .Where(x => x.Cx >= selection.Left && x.Cx <= selection.Right && x.Cy >= selection.Top && x.Cy <= selection.Bottom)
                .ToList();

            if (selectedWords.Count == 0)
            {
                return null;
            }

            // Only native PDF text elements qualify; anything else falls back to image OCR.
            if (!selectedWords.All(x => IsPdfNativeTextElementType(x.Element.Type)))
            {
                return null;
            }

            // Zero heights are dropped before taking the median; if none remain the median is 0
            // and the tolerance falls to its 8-unit floor. For example, a median height of 20
            // gives a tolerance of max(8, 14) = 14.
            float medianWordH = Median(selectedWords.Select(s => s.Height).Where(h => h > 0f).ToList());
            float rowTol = Math.Max(8f, medianWordH * 0.7f);

            // Sorting top to bottom lets a single pass form rows, because each new row starts at
            // the first word too far below the current one.
            var ordered = selectedWords
                .OrderBy(s => s.Cy)
                .ThenBy(s => s.Cx)
                .ToList();

            // Keep true horizontal groups only.
            var rows = new List<List<SelectedWord>>();
            List<SelectedWord> currentRow = null;
            float currentRowCy = 0f;
            foreach (var word in ordered)
            {
                if (currentRow == null || currentRow.Count == 0)
                {
                    currentRow = new List<SelectedWord> { word };
                    rows.Add(currentRow);
                    currentRowCy = word.Cy;
                    continue;
                }

                // A word joins the row when it is within the tolerance of the row's running mean
                // center. For example, words at 100 and 104 give a mean of 102; a word at 115 with
                // tolerance 14 joins (difference 13) and moves the mean to (102*2+115)/3 = 106.33,
                // while a word at 120 would start a new row.
                if (Math.Abs(word.Cy - currentRowCy) <= rowTol)
                {
                    currentRow.Add(word);
                    currentRowCy = ((currentRowCy * (currentRow.Count - 1)) + word.Cy) / currentRow.Count;
                }
                else
                {
                    currentRow = new List<SelectedWord> { word };
                    rows.Add(currentRow);
                    currentRowCy = word.Cy;
                }
            }

            if (rows.Count == 0)
            {
                return null;
            }

            // Zero widths are dropped as for heights. A median width of 30 gives a gap threshold
            // of max(12, 45) = 45, the distance that separates two cells.
            float medianWordW = Median(selectedWords.Select(s => s.Width).Where(w => w > 0f).ToList());
            float colGapThreshold = Math.Max(12f, medianWordW * 1.5f);

            // Build a master column-center template from the best-split row.
            List<float> colCenters = null;
            int bestColCount = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                var cells = SplitRowIntoCells(rows[i], colGapThreshold);
                if (cells == null || cells.Count == 0)
                {
                    continue;
                }

                // The row that splits into the most cells supplies the column centers for every
                // row. Because the test is strictly greater, the topmost row wins a tie.
                if (cells.Count > bestColCount)
                {
                    bestColCount = cells.Count;
                    colCenters = cells
                        .OrderBy(c => c.CenterX)
                        .Select(c => c.CenterX)
                        .ToList();
                }
            }

            if (colCenters == null || colCenters.Count == 0)
            {
                return null;
            }

            int colCount = colCenters.Count;
            if (colCount <= 0)
            {
                return null;
            }

            // Column boundaries from adjacent centers.
            float[] bounds = new float[colCount + 1];
            // Each column owns the half-open span between midpoints of adjacent centers. For
            // example, centers 50, 150 and 300 give bounds -inf, 100, 225, +inf, so a word
            // centered at 120 falls in the second column; the infinite ends catch words left or
            // right of every center.
            bounds[0] = float.NegativeInfinity;
            for (int i = 1; i < colCount; i++)
            {
                bounds[i] = (colCenters[i - 1] + colCenters[i]) / 2f;
            }
            bounds[colCount] = float.PositiveInfinity;

            var normalizedRows = new List<List<string>>();
            foreach (var row in rows)
            {
                var rowBuckets = new List<List<SelectedWord>>(colCount);
                for (int i = 0; i < colCount; i++)
                {
                    rowBuckets.Add(new List<SelectedWord>());
                }

                // Every word is placed by its own center against the shared bounds, not by its
                // row's own split, so rows with fewer cells still line up under the template
                // columns.
                foreach (var word in row.OrderBy(w => w.MinX).ToList())
                {
                    int c = 0;
                    float centerX = word.Cx;
                    for (int i = 0; i < colCount; i++)
                    {
                        if (centerX >= bounds[i] && centerX < bounds[i + 1])
                        {
                            c = i;
                            break;
                        }
                    }
                    rowBuckets[c].Add(word);
                }

                // An empty column becomes an empty string, so every row has exactly colCount
                // entries.
                var normalizedRow = new List<string>(colCount);
                for (int c = 0; c < colCount; c++)
                {
                    var cellWords = rowBuckets[c];
                    if (cellWords.Count == 0)
                    {
                        normalizedRow.Add(string.Empty);
                        continue;
                    }

                    var orderedCellWords = cellWords.OrderBy(w => w.MinX).ToList();
                    // Words in one cell are ordered left to right and joined with single spaces;
                    // blank texts are dropped.
                    string text = string.Join(" ", orderedCellWords
                        .Select(w => (w.Element.Text ?? string.Empty).Trim())
                        .Where(t => !string.IsNullOrWhiteSpace(t))).Trim();
                    normalizedRow.Add(text);
                }

                normalizedRows.Add(normalizedRow);
            }

            if (normalizedRows.Count == 0)
            {
                return null;
            }

            // Headers are left empty; the grid goes under data as one object per row.
            var table = new JsonObject
            {
                ["rows"] = normalizedRows.Count,
                ["columns"] = colCount,
                ["headers"] = new JsonArray()
            };

            var data = new JsonArray();
            for (int r = 0; r < normalizedRows.Count; r++)
            {
                var row = new JsonObject();
                for (int c = 0; c < colCount; c++)
                {
                    string cell = c < normalizedRows[r].Count ? (normalizedRows[r][c] ?? string.Empty) : string.Empty;
                    // Column keys are 1-based: three columns give C1, C2 and C3.
                    row[$"C{c + 1}"] = cell;
                }
                data.Add(row);
            }
            table["data"] = data;

            // Always wraps exactly one table, with tables_found set to 1.
            return new JsonObject
            {
                ["tables_found"] = 1,
                ["tables"] = new JsonArray { table }
            };
        }

        /// <summary>
        /// Walks a row left to right and starts a new cell when the gap between a word's left edge
        /// and the current cell's right edge is greater than the threshold. With threshold 45 and a
        /// cell ending at x = 200, a word starting at 260 (gap 60) opens a new cell, while one
        /// starting at 230 (gap 30) merges; overlapping words give a negative gap and always merge.
        /// </summary>
        private static List<SplitCell> SplitRowIntoCells(List<SelectedWord> row, float colGapThreshold)
        {
            var cells = new List<SplitCell>();
            if (row == null || row.Count == 0)
            {
                return cells;
            }

            var ordered = row.OrderBy(x => x.MinX).ToList();
            if (ordered.Count == 0)
            {
                return cells;
            }

            var first = ordered[0];
            string currCell = (first.Element.Text ?? string.Empty).Trim();
            float currCellXMin = first.MinX;
            float currCellXMax = first.MaxX;

            for (int w = 1; w < ordered.Count; w++)
            {
                var word = ordered[w];
                float gap = word.MinX - currCellXMax;
                string txt = (word.Element.Text ?? string.Empty).Trim();

                if (gap > colGapThreshold)
                {
                    cells.Add(new SplitCell
                    {
                        CenterX = (currCellXMin + currCellXMax) / 2f,
                        Text = currCell
                    });
                    currCell = txt;
                    currCellXMin = word.MinX;
                    currCellXMax = word.MaxX;
                }
                else
                {
                    // A word with blank text still widens the cell below but adds no text.
                    if (!string.IsNullOrEmpty(txt))
                    {
                        if (currCell.Length > 0)
                        {
                            currCell += " ";
                        }
                        currCell += txt;
                    }
                    // The right edge only grows, so a narrower word nested inside the cell cannot
                    // pull it back left.
                    currCellXMax = Math.Max(currCellXMax, word.MaxX);
                }
            }

            // The last cell is closed after the loop, so a non-empty row always yields at least
            // one cell.
            cells.Add(new SplitCell
            {
                CenterX = (currCellXMin + currCellXMax) / 2f,
                Text = currCell
            });

            return cells;
        }

        /// <summary>
        /// Sorts the list it is given in place; callers pass freshly built lists. An even count
        /// averages the middle pair, so [10, 20, 30, 40] gives 25; an empty or null list gives 0.
        /// </summary>
        private static float Median(List<float> values)
        {
            if (values == null || values.Count == 0)
            {
                return 0f;
            }

            values.Sort();
            int mid = values.Count / 2;
            if (values.Count % 2 == 1)
            {
                return values[mid];
            }
            return (values[mid - 1] + values[mid]) / 2f;
        }

        /// <summary>
        /// Clips the selection to the image first. For example, (-10, -10, 50, 50) on a 100x100
        /// image becomes (0, 0, 40, 40). A selection with no overlap throws. The caller must
        /// dispose the returned bitmap.
        /// </summary>
        private Bitmap CropSelection(Bitmap sourceImage, Rectangle selection)
        {
            var clipped = selection;
            clipped.Intersect(new Rectangle(Point.Empty, sourceImage.Size));
            if (clipped.Width <= 0 || clipped.Height <= 0)
            {
                throw new ArgumentException("Selection rectangle is invalid or outside image bounds.");
            }

            var cropped = new Bitmap(clipped.Width, clipped.Height);
            using (var g = Graphics.FromImage(cropped))
            {
                g.DrawImage(
                    sourceImage,
                    new Rectangle(0, 0, cropped.Width, cropped.Height),
                    clipped,
                    GraphicsUnit.Pixel);
            }

            return cropped;
        }

        /// <summary>
        /// A GUID in the name keeps concurrent snips from sharing a file; deleting it is left to
        /// the caller.
        /// </summary>
        private string SaveTempPng(Bitmap bmp)
        {
            var tempFile = Path.Combine(Path.GetTempPath(), $"snip_{Guid.NewGuid():N}.png");
            bmp.Save(tempFile, ImageFormat.Png);
            return tempFile;
        }

        /// <summary>
        /// Swallows every error so that a locked or already-removed file can never throw out of a
        /// finally block.
        /// </summary>
        private void TryDeleteTemp(string tempFile)
        {
            try
            {
                if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// This and the following initialisation and job methods forward their arguments to the
        /// worker unchanged and return its JSON as is.
        /// </summary>
        public async Task<JsonNode> InitializeImageAsync(string imagePath)
        {
            return await _ocrWorker.InitializeImageAsync(imagePath);
        }

        public async Task<JsonNode> InitializeDocumentImageAsync(string imagePath)
        {
            return await _ocrWorker.InitializeDocumentImageAsync(imagePath);
        }

        /// <summary>
        /// Background image OCR is started unless the caller turns it off.
        /// </summary>
        public async Task<JsonNode> InitializePdfAsync(string documentPath, bool startBackgroundImageOcr = true)
        {
            return await _ocrWorker.InitializePdfAsync(documentPath, startBackgroundImageOcr);
        }

        public async Task<JsonNode> InitializePdfPagesAsync(string documentPath, int startPage, int count)
        {
            return await _ocrWorker.InitializePdfPagesAsync(documentPath, startPage, count);
        }

        /// <summary>
        /// Without arguments the job starts at page 1, passes a null count and leaves image OCR
        /// off.
        /// </summary>
        public async Task<JsonNode> StartDocumentInitAsync(string documentPath, int startPage = 1, int? count = null, bool includeImageOcr = false)
        {
            return await _ocrWorker.StartDocumentInitAsync(documentPath, startPage, count, includeImageOcr);
        }

        /// <summary>
        /// Waits up to timeoutMs, 1000 by default, by passing the timeout on to the worker.
        /// </summary>
        public async Task<JsonNode> GetNextInitializedPageAsync(string jobId, int timeoutMs = 1000)
        {
            return await _ocrWorker.GetNextInitializedPageAsync(jobId, timeoutMs);
        }

        public async Task<JsonNode> GetDocumentInitStatusAsync(string jobId)
        {
            return await _ocrWorker.GetDocumentInitStatusAsync(jobId);
        }

        public async Task<JsonNode> CancelDocumentInitAsync(string jobId)
        {
            return await _ocrWorker.CancelDocumentInitAsync(jobId);
        }

        public async Task<JsonNode> InitializeImagesInPdfAsync(string documentPath, bool processImages = true)
        {
            return await _ocrWorker.InitializeImagesInPdfAsync(documentPath, processImages);
        }

        public async Task<JsonNode> StartPdfImageOcrAsync(string documentPath)
        {
            return await _ocrWorker.StartPdfImageOcrAsync(documentPath);
        }

        /// <summary>
        /// A response that is not a JSON object leaves every field null. Each integer is read in
        /// its own try block, so a missing or non-integer value nulls only that field instead of
        /// failing the whole status.
        /// </summary>
        public async Task<PdfOcrStatus> GetPdfOcrStatusAsync(string documentPath)
        {
            var raw = await _ocrWorker.GetPdfOcrStatusAsync(documentPath) as JsonObject;
            var status = new PdfOcrStatus
            {
                Status = raw?["status"]?.ToString(),
                Stage = raw?["stage"]?.ToString(),
                Error = raw?["error"]?.ToString(),
            };
            try { status.ProcessedPages = raw?["processed_pages"]?.GetValue<int>(); } catch { }
            try { status.CurrentPage = raw?["current_page"]?.GetValue<int>(); } catch { }
            try { status.TotalPages = raw?["total_pages"]?.GetValue<int>(); } catch { }
            try { status.ProcessedImages = raw?["processed_images"]?.GetValue<int>(); } catch { }
            try { status.TotalImages = raw?["total_images"]?.GetValue<int>(); } catch { }
            return status;
        }

        /// <summary>
        /// Disposes only the worker; the ExcelService is left alone.
        /// </summary>
        public void Dispose()
        {
            _ocrWorker?.Dispose();
        }

        /// <summary>
        /// Bounds and center of one embedded word, computed once; Width and Height feed the
        /// medians, and Cx and Cy drive row and column placement.
        /// </summary>
        private sealed class SelectedWord
        {
            public TextElement Element { get; set; }
            public float MinX { get; set; }
            public float MaxX { get; set; }
            public float MinY { get; set; }
            public float MaxY { get; set; }
            public float Cx { get; set; }
            public float Cy { get; set; }
            public float Width { get; set; }
            public float Height { get; set; }
        }
    }

    public sealed class PdfOcrStatus
    {
        public string Status { get; set; }
        public string Stage { get; set; }
        public int? ProcessedPages { get; set; }
        public int? CurrentPage { get; set; }
        public int? TotalPages { get; set; }
        public int? ProcessedImages { get; set; }
        public int? TotalImages { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// True only for the extracting_text, queued and processing statuses, in any case; a null
        /// or any other status counts as not active.
        /// </summary>
        public bool IsActive =>
            string.Equals(Status, "extracting_text", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Status, "queued", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Status, "processing", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On failure only Success and ErrorMessage are set. The text route fills Text and the table
    /// route fills TableResult; both set CellColor and TargetCell.
    /// </summary>
    public class OcrResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string Text { get; set; }
        public JsonNode TableResult { get; set; }
        public Color CellColor { get; set; }
        public Range TargetCell { get; set; }
    }
}
