/*
 * Writes snip, table and Find Sums results into Excel cells through COM interop, and asks before
 * overwriting cells that already hold data when the overwrite-confirmation setting is on. Table
 * results arrive as a JSON node; TryGetTableWriteDimensions turns its first table into a row and
 * column count, and the overwrite prompts, the clearing step, the header fill and WriteTableData
 * all use that count to size the block. Values are parsed into numbers, dates or protected text
 * before they are written, and each written cell can be tied back to its source rectangle through
 * the cell link service. Two static depth counters are raised around every programmatic write so
 * that other code can tell these writes apart from the user's own edits. Each COM object the code
 * fetches is released in a finally block, and most formatting calls swallow their own errors so
 * that a rejected property does not stop the data write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.Json.Nodes;

namespace ExcelAddIn1
{
    public class ExcelService
    {
        /// <summary>
        /// Per-instance cache handed to the deterministic colour helper, so repeated colour lookups
        /// for the same cell key can reuse an earlier result within this service instance.
        /// </summary>
        private readonly Dictionary<string, Color> _cellColorCache = new Dictionary<string, Color>();
        /// <summary>
        /// Static nesting counters shared by every instance. Begin and End calls may nest (for
        /// example, WriteOcrResult begins a snip write and then calls WriteSnipValue), so a depth
        /// is kept instead of a flag, and the write counts as active while the depth is above zero.
        /// </summary>
        private static int _programmaticTableWriteDepth;
        private static int _programmaticSnipWriteDepth;

        /// <summary>
        /// True while any WriteTableData call is still running, including a nested one.
        /// </summary>
        internal static bool IsProgrammaticTableWriteActive => _programmaticTableWriteDepth > 0;

        /// <summary>
        /// True while at least one Begin has not yet been matched by an End.
        /// </summary>
        internal static bool IsProgrammaticSnipWriteActive => _programmaticSnipWriteDepth > 0;

        /// <summary>
        /// Every call must be paired with EndProgrammaticSnipWrite in a finally block, or the
        /// counter stays raised and later user edits would look programmatic.
        /// </summary>
        internal static void BeginProgrammaticSnipWrite()
        {
            _programmaticSnipWriteDepth++;
        }

        /// <summary>
        /// Clamped at zero, so an extra End cannot push the depth negative and hide the next Begin.
        /// </summary>
        internal static void EndProgrammaticSnipWrite()
        {
            if (_programmaticSnipWriteDepth > 0)
                _programmaticSnipWriteDepth--;
        }

        /// <summary>
        /// Returns true when the write may go ahead: the setting is off, the cell is empty by
        /// TryGetCellExistingContent's rules, or the user picks Yes. A null cell throws before the
        /// setting is read.
        /// </summary>
        public bool ConfirmOverwriteIfNeeded(Microsoft.Office.Interop.Excel.Range cell, string incomingLabel = "CysaFen snip result")
        {
            if (cell == null)
                throw new ArgumentNullException(nameof(cell));

            if (!Properties.Settings.Default.ConfirmOverwriteBeforeSnipWrite)
                return true;

            // Empty cells skip the prompt. So do whitespace-only text and cells whose value and
            // formula cannot be read.
            if (!TryGetCellExistingContent(cell, out var existingText))
                return true;

            var cellAddress = GetCellAddress(cell, "[selected cell]");
            return ShowOverwritePrompt(cellAddress, existingText, incomingLabel, "Overwrite Cell?", $"Cell {cellAddress} already contains data.");
        }

        /// <summary>
        /// Checks the whole block a table snip will fill, not just the anchor. The optional skip
        /// sizes describe a top-left region, typically a table written earlier at the same anchor,
        /// whose cells are not counted as existing data. If the user re-snips a 3x2 table into 5x4,
        /// only cells outside rows 0-2 by columns 0-1 are checked.
        /// </summary>
        public bool ConfirmTableOverwriteIfNeeded(Microsoft.Office.Interop.Excel.Range targetCell, JsonNode tableResult, string incomingLabel = "CysaFen table snip result", int skipOverwritePromptWithinPriorTableRows = 0, int skipOverwritePromptWithinPriorTableColumns = 0)
        {
            if (targetCell == null)
                throw new ArgumentNullException(nameof(targetCell));

            if (!Properties.Settings.Default.ConfirmOverwriteBeforeSnipWrite)
                return true;

            // A false return means tableResult was null. In that case the anchor cell alone is
            // checked, using the single-cell rules.
            if (!TryGetTableWriteDimensions(tableResult, out var rowCount, out var columnCount))
                return ConfirmOverwriteIfNeeded(targetCell, incomingLabel);

            rowCount = Math.Max(1, rowCount);
            columnCount = Math.Max(1, columnCount);
            int skipRows = Math.Max(0, skipOverwritePromptWithinPriorTableRows);
            int skipCols = Math.Max(0, skipOverwritePromptWithinPriorTableColumns);
            // The skip region applies only when both sizes are positive. A row-only or column-only
            // value skips nothing.
            bool skipRegionActive = skipRows > 0 && skipCols > 0;

            Microsoft.Office.Interop.Excel.Worksheet targetSheet = null;
            try
            {
                targetSheet = targetCell.Worksheet;
                if (targetSheet == null)
                    return true;

                int startRow = targetCell.Row;
                int startColumn = targetCell.Column;
                string firstExistingAddress = null;
                string firstExistingText = null;

                Microsoft.Office.Interop.Excel.Range candidateRange = null;
                try
                {
                    // The outer condition stops the row loop once a cell with content is found.
                    // The break below only leaves the column loop, so the scan runs row by row and
                    // reports the first filled cell in that order.
                    for (int rowOffset = 0; rowOffset < rowCount && firstExistingAddress == null; rowOffset++)
                    {
                        for (int colOffset = 0; colOffset < columnCount; colOffset++)
                        {
                            if (skipRegionActive && rowOffset < skipRows && colOffset < skipCols)
                                continue;

                            try
                            {
                                // Each candidate cell is a separate COM object. The finally below
                                // releases it and clears the variable on every pass, including the
                                // one that breaks.
                                candidateRange = targetSheet.Cells[startRow + rowOffset, startColumn + colOffset] as Microsoft.Office.Interop.Excel.Range;
                                if (candidateRange != null && TryGetCellExistingContent(candidateRange, out firstExistingText))
                                {
                                    firstExistingAddress = GetCellAddress(candidateRange, "[selected cell]");
                                    break;
                                }
                            }
                            finally
                            {
                                if (candidateRange != null)
                                {
                                    try { Marshal.ReleaseComObject(candidateRange); } catch { }
                                    candidateRange = null;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (candidateRange != null)
                    {
                        try { Marshal.ReleaseComObject(candidateRange); } catch { }
                    }
                }

                // No filled cell in the block, so the write goes ahead without a prompt.
                if (string.IsNullOrWhiteSpace(firstExistingAddress))
                    return true;

                var anchorAddress = GetCellAddress(targetCell, "[selected cell]");
                // The prompt shows the full block size. For example, a 5-row by 3-column result
                // (header plus four data rows) reports 15 cells, even when some of them fall
                // inside the skipped region.
                int cellCount = rowCount * columnCount;
                var firstLine = $"This table snip will write to {cellCount} cell(s) starting at {anchorAddress}." + Environment.NewLine + Environment.NewLine +
                                "At least one destination cell already contains data.";

                return ShowOverwritePrompt(firstExistingAddress, firstExistingText, incomingLabel, "Overwrite Cells?", firstLine);
            }
            catch
            {
                return true;
            }
            finally
            {
                if (targetSheet != null)
                {
                    try { Marshal.ReleaseComObject(targetSheet); } catch { }
                }
            }
        }

        /// <summary>Overwrite prompt for a fixed <paramref name="rowCount"/> by <paramref name="columnCount"/> rectangle.</summary>
        public static bool ConfirmRectangleOverwriteIfNeeded(
            Microsoft.Office.Interop.Excel.Range anchorCell,
            int rowCount,
            int columnCount,
            string incomingLabel = "multi-document extract results")
        {
            if (anchorCell == null)
                throw new ArgumentNullException(nameof(anchorCell));

            if (!Properties.Settings.Default.ConfirmOverwriteBeforeSnipWrite)
                return true;

            rowCount = Math.Max(1, rowCount);
            columnCount = Math.Max(1, columnCount);

            Microsoft.Office.Interop.Excel.Worksheet targetSheet = null;
            try
            {
                targetSheet = anchorCell.Worksheet;
                if (targetSheet == null)
                    return true;

                int startRow = anchorCell.Row;
                int startColumn = anchorCell.Column;
                string firstExistingAddress = null;
                string firstExistingText = null;

                Microsoft.Office.Interop.Excel.Range candidateRange = null;
                try
                {
                    for (int rowOffset = 0; rowOffset < rowCount && firstExistingAddress == null; rowOffset++)
                    {
                        for (int colOffset = 0; colOffset < columnCount; colOffset++)
                        {
                            try
                            {
                                candidateRange = targetSheet.Cells[startRow + rowOffset, startColumn + colOffset] as Microsoft.Office.Interop.Excel.Range;
                                if (candidateRange != null && TryGetCellExistingContent(candidateRange, out firstExistingText))
                                {
                                    firstExistingAddress = GetCellAddress(candidateRange, "[selected cell]");
                                    break;
                                }
                            }
                            finally
                            {
                                if (candidateRange != null)
                                {
                                    try { Marshal.ReleaseComObject(candidateRange); } catch { }
                                    candidateRange = null;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (candidateRange != null)
                    {
                        try { Marshal.ReleaseComObject(candidateRange); } catch { }
                    }
                }

                if (string.IsNullOrWhiteSpace(firstExistingAddress))
                    return true;

                var anchorAddress = GetCellAddress(anchorCell, "[selected cell]");
                int cellCount = rowCount * columnCount;
                var firstLine = $"This export will write to {cellCount} cell(s) starting at {anchorAddress}." + Environment.NewLine + Environment.NewLine +
                                "At least one destination cell already contains data.";

                return ShowOverwritePrompt(firstExistingAddress, firstExistingText, incomingLabel, "Overwrite Cells?", firstLine);
            }
            catch
            {
                return true;
            }
            finally
            {
                if (targetSheet != null)
                {
                    try { Marshal.ReleaseComObject(targetSheet); } catch { }
                }
            }
        }

        /// <summary>
        /// Works out the block a table write would cover. It returns false only for a null node. An
        /// error result, a zero table count or an empty table list returns true with a 1x1 block,
        /// because WriteTableData writes only a status message into the anchor in those cases.
        /// Example: data has 4 rows, columns is 3, and headers holds 3 real names, giving 5 rows by
        /// 3 columns. With 4 header names the block is 5 by 4.
        /// </summary>
        internal static bool TryGetTableWriteDimensions(JsonNode tableResult, out int rowCount, out int columnCount)
        {
            rowCount = 1;
            columnCount = 1;

            if (tableResult == null)
                return false;

            if (tableResult["error"] != null)
                return true;

            int tablesFound = tableResult["tables_found"]?.GetValue<int>() ?? 0;
            if (tablesFound == 0)
                return true;

            var tables = tableResult["tables"]?.AsArray();
            if (tables == null || tables.Count == 0)
                return true;

            var firstTable = tables[0];
            var headers = firstTable?["headers"]?.AsArray();
            var data = firstTable?["data"]?.AsArray();
            int declaredRows = firstTable?["rows"]?.GetValue<int>() ?? 0;
            int declaredColumns = firstTable?["columns"]?.GetValue<int>() ?? 0;
            bool syntheticHeaders = firstTable?["synthetic_headers"]?.GetValue<bool>() ?? false;

            // The length of the data array wins over the declared row count. The declared count is
            // used only when the array is missing or empty, and a negative declared count becomes
            // zero.
            int resolvedDataRows = data?.Count ?? 0;
            if (resolvedDataRows <= 0)
                resolvedDataRows = declaredRows;
            if (resolvedDataRows < 0)
                resolvedDataRows = 0;

            // With no rows or no declared columns, the result is written as a single-cell message,
            // so the 1x1 default stands.
            if (resolvedDataRows == 0 || declaredColumns == 0)
                return true;

            // Synthetic headers are not written to the sheet, so they add no row and do not widen
            // the block.
            bool writesHeaderRow = headers != null && headers.Count > 0 && !syntheticHeaders;
            rowCount = resolvedDataRows + (writesHeaderRow ? 1 : 0);
            columnCount = Math.Max(declaredColumns, writesHeaderRow ? headers.Count : 0);

            rowCount = Math.Max(1, rowCount);
            columnCount = Math.Max(1, columnCount);
            return true;
        }

        /// <summary>
        /// Clears an existing rectangle before a table is written into it. Range.Clear removes
        /// formats as well as values, so leftover bold, fills or number formats from an earlier,
        /// larger table do not remain. Non-positive sizes or positions return at once, because they
        /// would address cells outside the sheet.
        /// </summary>
        private static void ClearTableDestinationBlock(Microsoft.Office.Interop.Excel.Worksheet ws, int topRow, int leftCol, int rowCount, int columnCount)
        {
            if (ws == null || rowCount <= 0 || columnCount <= 0 || topRow <= 0 || leftCol <= 0)
                return;

            Microsoft.Office.Interop.Excel.Range cell1 = null;
            Microsoft.Office.Interop.Excel.Range cell2 = null;
            Microsoft.Office.Interop.Excel.Range range = null;

            try
            {
                cell1 = (Microsoft.Office.Interop.Excel.Range)ws.Cells[topRow, leftCol];
                // Bottom-right corner is inclusive. A 3x2 block from B2 ends at C4, which is row
                // 2+3-1 and column 2+2-1.
                cell2 = (Microsoft.Office.Interop.Excel.Range)ws.Cells[topRow + rowCount - 1, leftCol + columnCount - 1];
                range = ws.get_Range(cell1, cell2);
                range.Clear();
            }
            catch
            {
                // Ignore clear failures and let the subsequent writes proceed best-effort.
            }
            finally
            {
                // The range is released first, then the two corner cells, in reverse order of
                // creation. Each release swallows its own error so the others still run.
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }

                if (cell2 != null)
                {
                    try { Marshal.ReleaseComObject(cell2); } catch { }
                }

                if (cell1 != null)
                {
                    try { Marshal.ReleaseComObject(cell1); } catch { }
                }
            }
        }

        /// <summary>
        /// Decides whether a cell counts as already holding data and returns a trimmed preview of
        /// that data. Text that trims to nothing counts as empty. Any non-text value counts as
        /// content, including zero, booleans and error codes. If there is no value, a non-blank
        /// formula still counts, so a formula that returns "" is seen as filled.
        /// </summary>
        private static bool TryGetCellExistingContent(Microsoft.Office.Interop.Excel.Range cell, out string existingText)
        {
            existingText = string.Empty;
            if (cell == null)
                return false;

            bool hasContent = false;
            try
            {
                object rawValue = null;
                // A failed Value2 read leaves rawValue null, and the formula check below then
                // decides.
                try { rawValue = cell.Value2; } catch { }

                if (rawValue is string textValue)
                {
                    existingText = textValue.Trim();
                    hasContent = !string.IsNullOrWhiteSpace(existingText);
                }
                else if (rawValue != null)
                {
                    // Numbers and dates are formatted with the current culture so the preview
                    // looks as the user expects. A date appears as its serial number here, because
                    // Value2 returns dates as doubles.
                    existingText = Convert.ToString(rawValue, CultureInfo.CurrentCulture) ?? string.Empty;
                    hasContent = true;
                }

                if (!hasContent)
                {
                    string formula = null;
                    try { formula = Convert.ToString(cell.Formula, CultureInfo.CurrentCulture); } catch { }
                    if (!string.IsNullOrWhiteSpace(formula))
                    {
                        existingText = formula.Trim();
                        hasContent = true;
                    }
                }
            }
            catch
            {
                // Any other failure reports the cell as empty, so the caller's write goes ahead
                // without a prompt.
                return false;
            }

            return hasContent;
        }

        /// <summary>
        /// Bolds one row of the given width, starting at leftCol. Failures are ignored because the
        /// data is already written by the time this runs.
        /// </summary>
        private static void ApplyFirstTableRowBold(Microsoft.Office.Interop.Excel.Worksheet ws, int row, int leftCol, int columnCount)
        {
            if (ws == null || row <= 0 || leftCol <= 0 || columnCount <= 0)
                return;

            Microsoft.Office.Interop.Excel.Range cell1 = null;
            Microsoft.Office.Interop.Excel.Range cell2 = null;
            Microsoft.Office.Interop.Excel.Range range = null;

            try
            {
                cell1 = (Microsoft.Office.Interop.Excel.Range)ws.Cells[row, leftCol];
                cell2 = (Microsoft.Office.Interop.Excel.Range)ws.Cells[row, leftCol + columnCount - 1];
                range = ws.get_Range(cell1, cell2);
                range.Font.Bold = true;
            }
            catch
            {
                // Ignore formatting failures; data write already succeeded.
            }
            finally
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }

                if (cell2 != null)
                {
                    try { Marshal.ReleaseComObject(cell2); } catch { }
                }

                if (cell1 != null)
                {
                    try { Marshal.ReleaseComObject(cell1); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns a relative A1 address such as "B3" rather than "$B$3" for display. If the COM
        /// call throws or returns null, the fallback text is used instead.
        /// </summary>
        private static string GetCellAddress(Microsoft.Office.Interop.Excel.Range cell, string fallback)
        {
            string address = fallback;
            try
            {
                address = cell.get_Address(
                    false, false,
                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                    Type.Missing, Type.Missing) ?? fallback;
            }
            catch
            {
            }
            return address;
        }

        /// <summary>
        /// Builds and shows the Yes/No overwrite dialog. The preview of the existing value is
        /// capped at 140 characters: a 200-character value is cut to its first 137 characters plus
        /// "...". The default button is No, so pressing Enter keeps the existing data.
        /// </summary>
        private static bool ShowOverwritePrompt(string cellAddress, string existingText, string incomingLabel, string title, string firstLine)
        {
            string previewExisting = existingText ?? string.Empty;
            if (previewExisting.Length > 140)
                previewExisting = previewExisting.Substring(0, 137) + "...";

            // A blank label falls back to the generic snip-result wording so the question still
            // reads as a sentence.
            var detailLabel = string.IsNullOrWhiteSpace(incomingLabel) ? "CysaFen snip result" : incomingLabel.Trim();
            var prompt =
                firstLine + Environment.NewLine + Environment.NewLine +
                $"First existing value ({cellAddress}):{Environment.NewLine}{previewExisting}" + Environment.NewLine + Environment.NewLine +
                $"Do you want to overwrite it with the new {detailLabel}?";

            return MessageBox.Show(
                prompt,
                title,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// Writes one snip value. Whitespace-only or null text is replaced by emptyFallback, or by
        /// an empty string if there is none. The text is then converted by CoerceSnipValueForExcel,
        /// the cell's leftover snip formatting is reset, the suggested number format is applied,
        /// and only then is the value set.
        /// </summary>
        internal static void WriteSnipValue(Microsoft.Office.Interop.Excel.Range cell, string text, string emptyFallback = null)
        {
            if (cell == null)
                throw new ArgumentNullException(nameof(cell));

            var resolvedText = !string.IsNullOrWhiteSpace(text)
                ? text.Trim()
                : emptyFallback ?? string.Empty;

            var snipValue = CoerceSnipValueForExcel(resolvedText, out var numberFormat);
            // Reset runs before the number format is applied, so earlier wrap, alignment, bold,
            // font colour and fill do not carry over onto the new value.
            ResetSingleCellSnipFormatting(cell);
            if (!string.IsNullOrWhiteSpace(numberFormat))
            {
                try
                {
                    // Set before Value2, so the value is shown in the matching format as soon as
                    // it is written. A rejected format is ignored and the value is written anyway.
                    cell.NumberFormat = numberFormat;
                }
                catch
                {
                }
            }

            cell.Value2 = snipValue;
            // The row height is refitted after the write so the new content is fully visible. A
            // failure here does not undo the write.
            try { cell.EntireRow.AutoFit(); } catch { }
        }

        /// <summary>
        /// Puts the cell back to plain defaults: no wrap or shrink, general horizontal and bottom
        /// vertical alignment, regular black font and no fill. Each property is set in its own try
        /// block so a rejection does not skip the rest.
        /// </summary>
        private static void ResetSingleCellSnipFormatting(Microsoft.Office.Interop.Excel.Range cell)
        {
            if (cell == null)
                return;

            try { cell.WrapText = false; } catch { }
            try { cell.ShrinkToFit = false; } catch { }
            try { cell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignGeneral; } catch { }
            try { cell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignBottom; } catch { }
            try { cell.Font.Bold = false; } catch { }
            try { cell.Font.Color = ColorTranslator.ToOle(System.Drawing.Color.Black); } catch { }
            try { cell.Interior.ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexNone; } catch { }
        }

        /// <summary>
        /// Turns text into the value Excel should store, and tells the caller which number format
        /// to use. The checks run in order: number, then date, then formula-like text. "42" becomes
        /// 42.0 with format "0", and "3.14" becomes 3.14 with "0.###############". A date token
        /// becomes the date helper's value and format. "=SUM(A1)" becomes "'=SUM(A1)", which Excel
        /// stores as literal text. Anything else is returned trimmed with no format.
        /// </summary>
        private static object CoerceSnipValueForExcel(string text, out string numberFormat)
        {
            numberFormat = null;

            // Whitespace-only input is returned as-is, and null becomes an empty string, with no
            // format.
            if (string.IsNullOrWhiteSpace(text))
                return text ?? string.Empty;

            var trimmed = text.Trim();

            var numericValue = Utils.TryParseNumberToken(trimmed);
            // NaN and infinity are rejected because Excel cannot store them as cell numbers, so
            // such tokens fall through to the date and text checks.
            if (numericValue.HasValue && !double.IsNaN(numericValue.Value) && !double.IsInfinity(numericValue.Value))
            {
                var value = numericValue.Value;
                // The "0" format keeps whole numbers free of decimal places. The long
                // optional-digit format shows up to 15 decimals without padding zeros, so 2.5
                // displays as 2.5.
                numberFormat = IsEffectivelyInteger(value) ? "0" : "0.###############";
                return value;
            }

            var dateValue = Utils.TryParseDateToken(trimmed);
            if (dateValue.HasValue)
            {
                numberFormat = Utils.GetExcelDateNumberFormat(dateValue.Value);
                return dateValue.Value;
            }

            // Numbers such as "-5" have already returned above, so this only catches non-numeric
            // text starting with =, +, - or @, such as "-n/a". The leading apostrophe stops Excel
            // from reading that text as a formula.
            if (StartsWithFormulaPrefix(trimmed))
                return "'" + trimmed;

            return trimmed;
        }

        /// <summary>
        /// These are the leading characters Excel treats as the start of a formula when a value is
        /// typed or assigned.
        /// </summary>
        private static bool StartsWithFormulaPrefix(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            char first = text[0];
            return first == '=' || first == '+' || first == '-' || first == '@';
        }

        /// <summary>
        /// Writes a real formula into a cell. It is used for Find Sums term cells, where the table
        /// pass earlier stored the same text with an apostrophe prefix. An empty formula leaves the
        /// cell unchanged, and a formula Excel rejects is ignored. The snip-write counter is raised
        /// around the write like every other programmatic write.
        /// </summary>
        private static void WriteTermFormula(Microsoft.Office.Interop.Excel.Range cell, string formula)
        {
            if (cell == null || string.IsNullOrEmpty(formula))
                return;

            BeginProgrammaticSnipWrite();
            try { cell.Formula = formula; } catch { }
            finally { EndProgrammaticSnipWrite(); }
        }

        /// <summary>
        /// Uses a 1e-10 tolerance, so floating-point noise such as 3.00000000001 still gets the
        /// whole-number format.
        /// </summary>
        private static bool IsEffectivelyInteger(double value)
        {
            return Math.Abs(value - Math.Round(value)) < 0.0000000001d;
        }

        /// <summary>
        /// Applies the per-cell formats collected while a table was built. Array index [r, c] maps
        /// to sheet cell (startRow + r, startCol + c). Null or blank entries keep the general
        /// format. Each format costs its own COM call, and a failed call skips only that cell.
        /// </summary>
        private static void ApplyTableCellNumberFormats(Microsoft.Office.Interop.Excel.Worksheet ws, int startRow, int startCol, string[,] cellNumberFormats)
        {
            if (ws == null || cellNumberFormats == null)
                return;

            int rowCount = cellNumberFormats.GetLength(0);
            int colCount = cellNumberFormats.GetLength(1);
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    var numberFormat = cellNumberFormats[r, c];
                    if (string.IsNullOrWhiteSpace(numberFormat))
                        continue;

                    try
                    {
                        var destCell = ws.Cells[startRow + r, startCol + c] as Microsoft.Office.Interop.Excel.Range;
                        if (destCell != null)
                            destCell.NumberFormat = numberFormat;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Writes a single OCR snip into a cell. The cell's state is captured for undo before
        /// anything changes. The text is then written, or "[No text detected]" when it is blank. A
        /// formula override, if given, replaces the written value. The cell is coloured if asked,
        /// and finally linked to its source rectangle, page and file. The whole write runs inside
        /// one programmatic snip-write scope.
        /// </summary>
        public void WriteOcrResult(Microsoft.Office.Interop.Excel.Range cell, string text, Rectangle sourceRect, Color color, int page, string filePath, bool applyCellColor = false, string formulaOverride = null)
        {
            if (cell == null)
                throw new ArgumentNullException(nameof(cell));

            // Captured before the programmatic scope opens and before any write, so undo restores
            // the cell as the user left it.
            CysaFenSnipUndoService.CaptureCell(cell);

            BeginProgrammaticSnipWrite();
            try
            {
                WriteSnipValue(cell, text, "[No text detected]");
                if (!string.IsNullOrWhiteSpace(formulaOverride))
                {
                    // The parsed value has already been written, so if Excel rejects the override
                    // formula, the snip text stays in the cell.
                    try { cell.Formula = formulaOverride; } catch { }
                }

                if (applyCellColor)
                {
                    ApplySnipCellColor(cell, color);
                }

                AddOrUpdateCellLink(cell, sourceRect, color, page, filePath);
            }
            finally
            {
                EndProgrammaticSnipWrite();
            }
        }

        /// <summary>
        /// Writes the first table of a table-detection result at targetCell. An optional header row
        /// is written first, then the data rows as one block. The block is sized by
        /// TryGetTableWriteDimensions and enlarged to cover any earlier table at the same anchor,
        /// then captured for undo and cleared before writing. Returns false, after writing a
        /// bracketed status message into the anchor, when the result is an error, holds no table or
        /// holds an empty table. Also returns false when linking or processing fails. Both
        /// programmatic counters stay raised for the whole call.
        /// </summary>
        public bool WriteTableData(
            Microsoft.Office.Interop.Excel.Range targetCell,
            JsonNode tableResult,
            Rectangle sourceRect,
            Color color,
            int page,
            string filePath,
            string snipEndpoint = null,
            IReadOnlyList<float> normalizedColumnBoundaries = null,
            int extendClearPriorRows = 0,
            int extendClearPriorColumns = 0,
            IReadOnlyList<TableColumnSeparator> normalizedColumnSeparators = null,
            string existingSnipId = null)
        {
            if (targetCell == null)
                throw new ArgumentNullException(nameof(targetCell));

            _programmaticTableWriteDepth++;
            BeginProgrammaticSnipWrite();
            try
            {
                Microsoft.Office.Interop.Excel.Worksheet ws = targetCell.Worksheet;
                int startRow = targetCell.Row;
                int startCol = targetCell.Column;

                // The 1x1 default covers the null-result case, where only the anchor would be
                // touched.
                int clearRowCount = 1;
                int clearColumnCount = 1;
                if (TryGetTableWriteDimensions(tableResult, out int resolvedRowCount, out int resolvedColumnCount))
                {
                    // The undo capture must cover whatever the caller says an earlier table
                    // occupied, not just the new size. Otherwise undo could not restore cells that
                    // the clear step is about to wipe.
                    clearRowCount = Math.Max(resolvedRowCount, Math.Max(0, extendClearPriorRows));
                    clearColumnCount = Math.Max(resolvedColumnCount, Math.Max(0, extendClearPriorColumns));
                    clearRowCount = Math.Max(1, clearRowCount);
                    clearColumnCount = Math.Max(1, clearColumnCount);
                }

                // A link already stored at the anchor remembers the size of the table written
                // there before. Growing to that size means a smaller re-snip still clears and
                // captures the old table's leftovers. For example, a 10x4 table re-snipped as 6x3
                // clears and captures 10x4.
                if (CysaFenCellLinkService.Instance.TryGetByCell(targetCell, out var existingLink) && existingLink != null)
                {
                    clearRowCount = Math.Max(clearRowCount, existingLink.LinkedTableRowCount);
                    clearColumnCount = Math.Max(clearColumnCount, existingLink.LinkedTableColumnCount);
                }

                // The undo capture runs before any status text or data reaches the sheet, so every
                // return path below can be undone.
                CysaFenSnipUndoService.CaptureBlock(ws, startRow, startCol, clearRowCount, clearColumnCount);

                // A null tableResult throws here and is handled by the general catch below, which
                // writes the error into the anchor cell.
                if (tableResult["error"] != null)
                {
                    targetCell.Value2 = $"[Error: {tableResult["error"]}]";
                    return false;
                }

                int tablesFound = tableResult["tables_found"]?.GetValue<int>() ?? 0;
                if (tablesFound == 0)
                {
                    targetCell.Value2 = "[No tables detected]";
                    return false;
                }

                var tables = tableResult["tables"]?.AsArray();
                if (tables == null || tables.Count == 0)
                {
                    targetCell.Value2 = "[No table data]";
                    return false;
                }

                var firstTable = tables[0];
                var headers = firstTable["headers"]?.AsArray();
                var data = firstTable["data"]?.AsArray();
                int declaredTableRows = firstTable["rows"]?.GetValue<int>() ?? 0;
                int declaredTableColumns = firstTable["columns"]?.GetValue<int>() ?? 0;
                bool syntheticTableHeaders = firstTable["synthetic_headers"]?.GetValue<bool>() ?? false;

                var firstDataRowDisplayIndex = targetCell.Row;
                int resolvedDataRows = data?.Count ?? 0;
                if (resolvedDataRows <= 0)
                    resolvedDataRows = declaredTableRows;
                if (resolvedDataRows < 0)
                    resolvedDataRows = 0;

                // Unlike the size calculation, writing needs a non-empty data array. A table that
                // declares rows but has no data array is reported as empty rather than written as
                // blank cells.
                if (data == null || data.Count == 0 || resolvedDataRows == 0 || declaredTableColumns <= 0)
                {
                    targetCell.Value2 = "[Empty table]";
                    return false;
                }

                // Clearing happens only after the result has passed every check, so the
                // message-only return paths above replace just the anchor's value and leave the
                // rest of the earlier block in place.
                if (TryGetTableWriteDimensions(tableResult, out int clearAfterRows, out int clearAfterCols))
                {
                    int clearRows = Math.Max(Math.Max(clearAfterRows, clearRowCount), Math.Max(0, extendClearPriorRows));
                    int clearCols = Math.Max(Math.Max(clearAfterCols, clearColumnCount), Math.Max(0, extendClearPriorColumns));
                    clearRows = Math.Max(1, clearRows);
                    clearCols = Math.Max(1, clearCols);
                    ClearTableDestinationBlock(ws, targetCell.Row, targetCell.Column, clearRows, clearCols);
                }

                // Write headers if available
                if (headers != null && headers.Count > 0 && !syntheticTableHeaders)
                {
                    // The header row is as wide as the headers array, which may be wider or
                    // narrower than the declared column count used for the data block.
                    var headerRange = ws.get_Range(
                        ws.Cells[startRow, startCol],
                        ws.Cells[startRow, startCol + headers.Count - 1]
                    );

                    // A two-dimensional array lets the whole row be assigned in one COM call
                    // instead of one call per cell.
                    object[,] headerValues = new object[1, headers.Count];
                    for (int i = 0; i < headers.Count; i++)
                    {
                        headerValues[0, i] = headers[i]?.ToString() ?? "";
                    }
                    headerRange.Value2 = headerValues;
                    headerRange.Font.Bold = true; // Make headers bold
                    
                    // Moves the data block down one row so it starts below the header. From here
                    // on, startRow points at the first data row.
                    startRow++; // Move down for data
                }

                // Write data rows using array-based approach for performance
                if (data != null && data.Count > 0)
                {
                    // resolvedDataRows equals data.Count at this point, because an empty data
                    // array returned earlier.
                    var dataRange = ws.get_Range(
                        ws.Cells[startRow, startCol],
                        ws.Cells[startRow + resolvedDataRows - 1, startCol + declaredTableColumns - 1]
                    );

                    object[,] valuesToWrite = new object[resolvedDataRows, declaredTableColumns];
                    string[,] cellNumberFormats = new string[resolvedDataRows, declaredTableColumns];
                    // Maps header names to column positions so that row objects are placed by key.
                    // This works even when the keys come in a different order from the headers.
                    // Keys that match no header are dropped. If two headers share a name, the
                    // later position wins. The map is also built from synthetic headers, which are
                    // used for placement even though they are not written.
                    var headerToColumnIndex = new Dictionary<string, int>();
                    if (headers != null && headers.Count > 0)
                    {
                        for (int i = 0; i < headers.Count; i++)
                        {
                            string headerName = headers[i]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(headerName))
                                headerToColumnIndex[headerName] = i;
                        }
                    }

                    for (int rowIdx = 0; rowIdx < data.Count && rowIdx < resolvedDataRows; rowIdx++)
                    {
                        var row = data[rowIdx]?.AsObject();
                        if (row != null)
                        {
                            if (headerToColumnIndex.Count > 0)
                            {
                                // A key whose header position is at or past the declared column
                                // count is dropped, because the array has no slot for it.
                                foreach (var item in row)
                                {
                                    if (headerToColumnIndex.TryGetValue(item.Key, out int targetColumnIndex) && targetColumnIndex < declaredTableColumns)
                                    {
                                        string rawValue = item.Value?.ToString() ?? "";
                                        valuesToWrite[rowIdx, targetColumnIndex] = CoerceSnipValueForExcel(rawValue, out string numberFormat);
                                        cellNumberFormats[rowIdx, targetColumnIndex] = numberFormat;
                                    }
                                }
                            }
                            else
                            {
                                // Without headers, values are placed by property order, and
                                // properties past the declared column count are dropped. Array
                                // slots that are never filled stay null, so those cells are left
                                // blank.
                                int columnIndex = 0;
                                foreach (var item in row)
                                {
                                    if (columnIndex < declaredTableColumns)
                                    {
                                        string rawValue = item.Value?.ToString() ?? "";
                                        valuesToWrite[rowIdx, columnIndex] = CoerceSnipValueForExcel(rawValue, out string numberFormat);
                                        cellNumberFormats[rowIdx, columnIndex] = numberFormat;
                                        columnIndex++;
                                    }
                                }
                            }
                        }
                    }

                    // All data cells are written in a single COM assignment. The collected number
                    // formats are then applied cell by cell, because each cell can need a
                    // different format.
                    dataRange.Value2 = valuesToWrite;
                    ApplyTableCellNumberFormats(ws, startRow, startCol, cellNumberFormats);
                }

                // The bold span covers the wider of the declared columns and the written header
                // count. With 3 declared columns and 4 real headers, 4 cells are bolded.
                int firstRowColumnSpan = Math.Max(declaredTableColumns, headers != null && !syntheticTableHeaders ? Math.Max(0, headers.Count) : 0);

                // firstDataRowDisplayIndex holds the anchor row, captured before startRow moved.
                // The bolded row is therefore the header row when headers were written, and the
                // first data row otherwise.
                ApplyFirstTableRowBold(ws, firstDataRowDisplayIndex, startCol, firstRowColumnSpan);

                // Only do this when caller provides real image rect.
                if (sourceRect.Width > 0 && sourceRect.Height > 0)
                {
                    int shapeRows = resolvedDataRows + ((headers != null && headers.Count > 0 && !syntheticTableHeaders) ? 1 : 0);
                    int shapeCols = declaredTableColumns;

                    if (AddOrUpdateCellLink(
                        targetCell,
                        sourceRect,
                        color,
                        page,
                        filePath,
                        note: null,
                        snipEndpoint: snipEndpoint,
                        tableSnipEndpoint: snipEndpoint,
                        normalizedColumnBoundaries: normalizedColumnBoundaries,
                        linkedTableRowCount: shapeRows,
                        linkedTableColumnCount: shapeCols,
                        isTableCellReferenceOverlay: false,
                        existingSnipId: existingSnipId,
                        normalizedColumnSeparators: normalizedColumnSeparators) == null)
                    {
                        // AddOrUpdateCellLink already showed an error.
                        return false;
                    }
                }

                return true;
            }
            catch (SnipUndoCaptureException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure leaves its message in the anchor cell and in a dialog, and the
                // call returns false.
                targetCell.Value2 = $"[Error processing table: {ex.Message}]";
                MessageBox.Show($"Error processing table: {ex.Message}", "Table Detection Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                // Both counters are lowered in finally, so an exception cannot leave later user
                // edits flagged as programmatic.
                _programmaticTableWriteDepth--;
                EndProgrammaticSnipWrite();
            }
        }

        // Unified path: internal link state only.
        // normalizedColumnBoundaries is optional and only used for table snips.
        public CysaFenCellLink AddOrUpdateCellLink(
            Microsoft.Office.Interop.Excel.Range targetCell,
            Rectangle realRect,
            Color cellColor,
            int page,
            string filePath,
            string note = null,
            string snipEndpoint = null,
            string tableSnipEndpoint = null,
            IReadOnlyList<float> normalizedColumnBoundaries = null,
            int linkedTableRowCount = 0,
            int linkedTableColumnCount = 0,
            bool isTableCellReferenceOverlay = false,
            string existingSnipId = null,
            string extractedBy = null,
            string taskId = null,
            IReadOnlyList<TableColumnSeparator> normalizedColumnSeparators = null)
        {
            // Creates or updates the link between a cell and its source region through the link
            // service. A null result from the service is treated like an exception. On any
            // failure, the user sees one message box and the method returns null, so callers only
            // need to check for null; they do not need to catch.
            if (targetCell == null)
                throw new ArgumentNullException(nameof(targetCell));

            try
            {
                CysaFenCellLink linkData = CysaFenCellLinkService.Instance.Upsert(
                    targetCell,
                    filePath,
                    page,
                    realRect,
                    cellColor,
                    note,
                    snipEndpoint,
                    tableSnipEndpoint,
                    normalizedColumnBoundaries,
                    linkedTableRowCount,
                    linkedTableColumnCount,
                    isTableCellReferenceOverlay,
                    existingSnipId,
                    extractedBy,
                    taskId,
                    normalizedColumnSeparators);

                if (linkData == null)
                {
                    throw new InvalidOperationException("CysaFen cell link could not be created.");
                }

                return linkData;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not add CysaFen cell link: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Delegates to the deterministic colour helper, passing this instance's cache.
        /// </summary>
        public Color GetColorForCell(Microsoft.Office.Interop.Excel.Range cell)
        {
            return Utils.DeterministicColorForCell(cell, _cellColorCache);
        }

        /// <summary>
        /// Fills the cell with a softened version of the snip colour, using the same 0.78 factor as
        /// the status and header formatting. That way, contrast worked out elsewhere is measured
        /// against the fill actually painted.
        /// </summary>
        public void ApplySnipCellColor(Microsoft.Office.Interop.Excel.Range cell, Color snipColor)
        {
            if (cell == null)
                return;

            try
            {
                // Keep snip results readable; pure PDF highlight colors are too dark to paint behind cell text.
                cell.Interior.Color = ColorTranslator.ToOle(Utils.SoftenForCellFill(snipColor, 0.78f));
            }
            catch
            {
                // Fall back silently if Excel rejects a cell fill.
            }
        }

        /// <summary>
        /// Centres the cell, makes its font bold, and picks a font colour that contrasts with the
        /// softened fill this colour would produce. The fill itself is not set here. Each property
        /// has its own try block so a rejection does not skip the rest.
        /// </summary>
        public void ApplyStatusSnipCellFormatting(Microsoft.Office.Interop.Excel.Range cell, Color backgroundColor)
        {
            if (cell == null)
                return;

            try
            {
                cell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
            }
            catch
            {
            }

            try
            {
                cell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
            }
            catch
            {
            }

            try
            {
                cell.Font.Bold = true;
            }
            catch
            {
            }

            try
            {
                cell.Font.Color = ColorTranslator.ToOle(Utils.GetContrastColor(Utils.SoftenForCellFill(backgroundColor, 0.78f)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Paints the anchor row across the table's width, taken from TryGetTableWriteDimensions,
        /// with the softened snip colour. A null or unreadable result falls back to colouring just
        /// the anchor cell.
        /// </summary>
        public void ApplyTableHeaderCellColor(Microsoft.Office.Interop.Excel.Range targetCell, JsonNode tableResult, Color snipColor)
        {
            if (targetCell == null)
                return;

            int columnSpan = 1;
            try
            {
                if (TryGetTableWriteDimensions(tableResult, out _, out int resolvedColumnCount))
                {
                    columnSpan = Math.Max(1, resolvedColumnCount);
                }
            }
            catch
            {
            }

            Microsoft.Office.Interop.Excel.Worksheet ws = null;
            Microsoft.Office.Interop.Excel.Range startCell = null;
            Microsoft.Office.Interop.Excel.Range endCell = null;
            Microsoft.Office.Interop.Excel.Range rowRange = null;
            try
            {
                ws = targetCell.Worksheet;
                startCell = targetCell;
                endCell = ws.Cells[targetCell.Row, targetCell.Column + columnSpan - 1] as Microsoft.Office.Interop.Excel.Range;
                rowRange = ws.get_Range(startCell, endCell);
                rowRange.Interior.Color = ColorTranslator.ToOle(Utils.SoftenForCellFill(snipColor, 0.78f));
            }
            catch
            {
                // Setting the fill is best-effort formatting; never fail a table write over it.
            }
            finally
            {
                if (rowRange != null)
                {
                    try { Marshal.ReleaseComObject(rowRange); } catch { }
                }
                // startCell is the caller's targetCell and is not released here. endCell is
                // released only when it is a different object from targetCell, so the caller's
                // reference stays usable.
                if (endCell != null && !ReferenceEquals(endCell, targetCell))
                {
                    try { Marshal.ReleaseComObject(endCell); } catch { }
                }
                if (ws != null)
                {
                    try { Marshal.ReleaseComObject(ws); } catch { }
                }
            }
        }

        /// <summary>
        /// Overload without options. The sheet name then falls back to the plain document-based or
        /// "ALL SUMS" naming.
        /// </summary>
        public void WriteAllSumsSheet(Microsoft.Office.Interop.Excel.Workbook workbook, List<SumResult> sums, DocumentEntry document)
        {
            WriteAllSumsSheet(workbook, sums, document, null);
        }

        /// <summary>
        /// Builds a new Find Sums sheet for one document. The rows go through WriteTableData as a
        /// three-column table. Each term cell then gets a live formula, and each sum and term cell
        /// gets a source link, a fill and a document highlight. Nothing is created for an empty
        /// list, or when the user declines the existing-sheet prompt inside BuildFindSumsSheetName.
        /// </summary>
        public void WriteAllSumsSheet(Microsoft.Office.Interop.Excel.Workbook workbook, List<SumResult> sums, DocumentEntry document, FindSumsOptions options)
        {
            if (workbook == null)
                throw new ArgumentNullException(nameof(workbook));
            if (sums == null || sums.Count == 0)
                return;

            Microsoft.Office.Interop.Excel.Worksheet ws = null;
            Microsoft.Office.Interop.Excel.Range targetCell = null;
            Color headerColor = SnipColors.Sum;

            try
            {
                string sheetName = BuildFindSumsSheetName(workbook, document, options);
                if (string.IsNullOrEmpty(sheetName))
                    return;

                // Worksheets.Add inserts the new sheet in the workbook. It is named right away,
                // using the name the prompt resolved.
                ws = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets.Add();
                ws.Name = sheetName;

                var tableResult = new JsonObject();
                var tablesArray = new JsonArray();
                var firstTable = new JsonObject
                {
                    ["headers"] = new JsonArray("Page", "SumValue", "TermText"),
                    ["data"] = new JsonArray()
                };
                var dataRows = (firstTable["data"] as JsonArray)!;
                var termFormulas = new List<string>();

                foreach (var item in sums)
                {
                    string termText;
                    if (item?.TermValues == null || item.TermValues.Count == 0)
                    {
                        termText = string.Empty;
                    }
                    else
                    {
                        // Builds a sum formula from the term values, using the invariant culture
                        // so decimals always use a dot. For terms 10 and 2.5 the text is "=10 +
                        // 2.5". During the table pass this text is stored with an apostrophe
                        // prefix, and WriteTermFormula later turns it into a formula.
                        termText = "=" + string.Join(" + ", item.TermValues.Select(v => v.ToString(CultureInfo.InvariantCulture)));
                    }

                    termFormulas.Add(termText);
                    dataRows.Add(new JsonObject
                    {
                        ["Page"] = item.Page,
                        ["SumValue"] = item.SumValue.ToString(CultureInfo.InvariantCulture),
                        ["TermText"] = termText
                    });
                }

                firstTable["rows"] = dataRows.Count;
                firstTable["columns"] = 3;
                tablesArray.Add(firstTable);
                tableResult["tables"] = tablesArray;
                tableResult["tables_found"] = tablesArray.Count;

                targetCell = ws.Cells[1, 1] as Microsoft.Office.Interop.Excel.Range;
                // An empty rectangle makes WriteTableData skip its own anchor link. Links are
                // added per cell below instead.
                WriteTableData(
                    targetCell,
                    tableResult,
                    sourceRect: Rectangle.Empty,
                    color: headerColor,
                    page: 0,
                    filePath: document.DisplayName
                );

                for (int i = 0; i < sums.Count; i++)
                {
                    var item = sums[i];
                    // Row 1 holds the headers, so sums[i] sits on sheet row 2 + i. SumValue is
                    // column 2 and TermText column 3, following the header order above.
                    int row = 2 + i;

                    Microsoft.Office.Interop.Excel.Range sumCell = null;
                    Microsoft.Office.Interop.Excel.Range termCell = null;

                    try
                    {
                        sumCell = ws.Cells[row, 2] as Microsoft.Office.Interop.Excel.Range;
                        termCell = ws.Cells[row, 3] as Microsoft.Office.Interop.Excel.Range;

                        // termFormulas[i] lines up with sums[i] because both lists were filled in
                        // the same loop order.
                        WriteTermFormula(termCell, termFormulas[i]);

                        if (item.SumRect.HasValue && sumCell != null)
                        {
                            // Links use the document's OriginalPath, while the table's filePath
                            // argument above used its DisplayName.
                            AddOrUpdateCellLink(sumCell, item.SumRect.Value, headerColor, item.Page, document.OriginalPath);
                            ApplySnipCellColor(sumCell, headerColor);
                            AddLinkedFindSumsHighlight(document, sumCell, item.SumRect.Value, item.Page, headerColor);
                        }

                        if (item.TermRect.HasValue && termCell != null)
                        {
                            AddOrUpdateCellLink(termCell, item.TermRect.Value, headerColor, item.Page, document.OriginalPath);
                            ApplySnipCellColor(termCell, headerColor);
                            AddLinkedFindSumsHighlight(document, termCell, item.TermRect.Value, item.Page, headerColor);
                        }
                    }
                    finally
                    {
                        if (sumCell != null) { try { Marshal.ReleaseComObject(sumCell); } catch { } }
                        if (termCell != null) { try { Marshal.ReleaseComObject(termCell); } catch { } }
                    }
                }
            }
            finally
            {
                if (targetCell != null) { try { Marshal.ReleaseComObject(targetCell); } catch { } }
                if (ws != null) { try { Marshal.ReleaseComObject(ws); } catch { } }
            }
        }

        /// <summary>
        /// Same sheet layout as the single-document version, but sums from several documents are
        /// flattened into one table. An extra leading Document column moves SumValue to column 3
        /// and TermText to column 4.
        /// </summary>
        public void WriteAllSumsSheetAcrossDocuments(Microsoft.Office.Interop.Excel.Workbook workbook, IList<FindSumsDocumentResults> documentResults, FindSumsOptions options)
        {
            if (workbook == null)
                throw new ArgumentNullException(nameof(workbook));
            if (documentResults == null || documentResults.Count == 0)
                return;

            // Documents that are null or have no sums, and null sum entries, are skipped. The list
            // index then matches both the termFormulas index and sheet row 2 + i.
            var rows = new List<(DocumentEntry Document, SumResult Sum)>();
            foreach (var dr in documentResults)
            {
                if (dr?.Document == null || dr.Sums == null || dr.Sums.Count == 0)
                    continue;

                foreach (var sum in dr.Sums)
                {
                    if (sum == null)
                        continue;

                    rows.Add((dr.Document, sum));
                }
            }

            if (rows.Count == 0)
                return;

            Microsoft.Office.Interop.Excel.Worksheet ws = null;
            Microsoft.Office.Interop.Excel.Range targetCell = null;
            var headerColor = SnipColors.Sum;

            try
            {
                // Passing a null document makes BuildFindSumsSheetName use the all-documents
                // naming branch.
                string sheetName = BuildFindSumsSheetName(workbook, null, options);
                if (string.IsNullOrEmpty(sheetName))
                    return;

                ws = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets.Add();
                ws.Name = sheetName;

                var tableResult = new JsonObject();
                var tablesArray = new JsonArray();
                var firstTable = new JsonObject
                {
                    ["headers"] = new JsonArray("Document", "Page", "SumValue", "TermText"),
                    ["data"] = new JsonArray()
                };
                var dataRows = (firstTable["data"] as JsonArray)!;
                var termFormulas = new List<string>();

                foreach (var (document, sum) in rows)
                {
                    string termText;
                    if (sum.TermValues == null || sum.TermValues.Count == 0)
                    {
                        termText = string.Empty;
                    }
                    else
                    {
                        termText = "=" + string.Join(" + ", sum.TermValues.Select(v => v.ToString(CultureInfo.InvariantCulture)));
                    }

                    // Short name only (no folder path). Derive from original path when DisplayName is empty.
                    string docLabel = document.DisplayName;
                    if (string.IsNullOrWhiteSpace(docLabel))
                        docLabel = System.IO.Path.GetFileName(document.OriginalPath ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(docLabel))
                        docLabel = "Document";

                    termFormulas.Add(termText);
                    dataRows.Add(new JsonObject
                    {
                        ["Document"] = docLabel,
                        ["Page"] = sum.Page,
                        ["SumValue"] = sum.SumValue.ToString(CultureInfo.InvariantCulture),
                        ["TermText"] = termText
                    });
                }

                firstTable["rows"] = dataRows.Count;
                firstTable["columns"] = 4;
                tablesArray.Add(firstTable);
                tableResult["tables"] = tablesArray;
                tableResult["tables_found"] = tablesArray.Count;

                targetCell = ws.Cells[1, 1] as Microsoft.Office.Interop.Excel.Range;
                WriteTableData(
                    targetCell,
                    tableResult,
                    sourceRect: Rectangle.Empty,
                    color: headerColor,
                    page: 0,
                    filePath: "ALL DOCS"
                );

                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    int rowIndex = 2 + i;

                    Microsoft.Office.Interop.Excel.Range sumCell = null;
                    Microsoft.Office.Interop.Excel.Range termCell = null;

                    try
                    {
                        sumCell = ws.Cells[rowIndex, 3] as Microsoft.Office.Interop.Excel.Range;
                        termCell = ws.Cells[rowIndex, 4] as Microsoft.Office.Interop.Excel.Range;

                        WriteTermFormula(termCell, termFormulas[i]);

                        if (row.Sum.SumRect.HasValue && sumCell != null)
                        {
                            AddOrUpdateCellLink(sumCell, row.Sum.SumRect.Value, headerColor, row.Sum.Page, row.Document.OriginalPath);
                            ApplySnipCellColor(sumCell, headerColor);
                            AddLinkedFindSumsHighlight(row.Document, sumCell, row.Sum.SumRect.Value, row.Sum.Page, headerColor);
                        }

                        if (row.Sum.TermRect.HasValue && termCell != null)
                        {
                            AddOrUpdateCellLink(termCell, row.Sum.TermRect.Value, headerColor, row.Sum.Page, row.Document.OriginalPath);
                            ApplySnipCellColor(termCell, headerColor);
                            AddLinkedFindSumsHighlight(row.Document, termCell, row.Sum.TermRect.Value, row.Sum.Page, headerColor);
                        }
                    }
                    finally
                    {
                        if (sumCell != null) { try { Marshal.ReleaseComObject(sumCell); } catch { } }
                        if (termCell != null) { try { Marshal.ReleaseComObject(termCell); } catch { } }
                    }
                }
            }
            finally
            {
                if (targetCell != null) { try { Marshal.ReleaseComObject(targetCell); } catch { } }
                if (ws != null) { try { Marshal.ReleaseComObject(ws); } catch { } }
            }
        }

        /// <summary>
        /// Picks the sheet name. For all documents, or when no document is given, it uses the
        /// filter prefix alone, capped at Excel's 31-character limit. Otherwise it uses the prefix
        /// plus the document's file name without extension, cleaned and shortened to fit. Example:
        /// prefix "ALL SUMS " (9 characters) leaves 22 characters, so "Quarterly Report Final
        /// Version.pdf" becomes "ALL SUMS Quarterly Report Final". If that sheet exists, the user
        /// is asked: No returns null and nothing is created, Yes moves on to the next free numbered
        /// name.
        /// </summary>
        private static string BuildFindSumsSheetName(Microsoft.Office.Interop.Excel.Workbook workbook, DocumentEntry document, FindSumsOptions options)
        {
            string sheetName;
            if (options?.AllDocuments == true || document == null)
            {
                sheetName = BuildFindSumsSheetPrefix(options);
                if (string.IsNullOrWhiteSpace(sheetName))
                    sheetName = "ALL SUMS ALL DOCS";
                if (sheetName.Length > 31)
                    sheetName = sheetName.Substring(0, 31);
            }
            else
            {
                var baseName = System.IO.Path.GetFileNameWithoutExtension(document.DisplayName ?? string.Empty);
                if (string.IsNullOrWhiteSpace(baseName))
                    baseName = "PDF";

                // Characters that are invalid in file names are removed first.
                // SanitizeWorksheetNamePart then removes the characters Excel forbids in sheet
                // names.
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                    baseName = baseName.Replace(c.ToString(), "");

                baseName = SanitizeWorksheetNamePart(baseName);

                string filterPrefix = BuildFindSumsSheetPrefix(options) + " ";
                // The prefix, including its trailing space, is held to 30 characters so that at
                // least one character of the document name fits under the 31-character limit.
                if (filterPrefix.Length > 30)
                    filterPrefix = filterPrefix.Substring(0, 30);

                int maxDocNameLength = Math.Max(0, 31 - filterPrefix.Length);
                if (baseName.Length > maxDocNameLength && maxDocNameLength > 0)
                    baseName = baseName.Substring(0, maxDocNameLength);

                sheetName = maxDocNameLength == 0
                    ? filterPrefix.Trim()
                    : filterPrefix + baseName;
            }

            Microsoft.Office.Interop.Excel.Worksheet existingSheet = null;
            try
            {
                // Looking up a missing sheet name through Worksheets throws in COM, so the catch
                // is what signals that no such sheet exists.
                existingSheet = workbook.Worksheets[sheetName] as Microsoft.Office.Interop.Excel.Worksheet;
            }
            catch
            {
                existingSheet = null;
            }

            if (existingSheet != null)
            {
                var overwrite = MessageBox.Show(
                    "A Find Sums sheet named '" + sheetName + "' already exists." + Environment.NewLine + Environment.NewLine +
                    "Choose Yes to create a new Find Sums sheet with a different name, or No to cancel.",
                    "Find Sums Sheet Exists",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);

                try { Marshal.ReleaseComObject(existingSheet); } catch { }

                if (overwrite != DialogResult.Yes)
                    return null;

                sheetName = GetNextAvailableSheetName(workbook, sheetName);
            }

            return sheetName;
        }

        /// <summary>
        /// Returns the base name if it is free. Otherwise it tries " (2)" up to " (999)", cutting
        /// the base so each candidate fits 31 characters. For example, "ALL SUMS" becomes "ALL SUMS
        /// (2)". If all of those are taken, it appends the current time as HHmmss.
        /// </summary>
        private static string GetNextAvailableSheetName(Microsoft.Office.Interop.Excel.Workbook workbook, string preferredName)
        {
            if (workbook == null)
                return preferredName ?? "ALL SUMS";

            string baseName = string.IsNullOrWhiteSpace(preferredName) ? "ALL SUMS" : preferredName.Trim();
            if (!WorksheetExists(workbook, baseName))
                return baseName;

            for (int suffix = 2; suffix < 1000; suffix++)
            {
                string suffixText = " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
                // A suffix like " (12)" is 5 characters, so the base is cut to 26. Math.Max keeps
                // at least one base character.
                int maxLength = Math.Max(1, 31 - suffixText.Length);
                string trimmedBase = baseName.Length > maxLength ? baseName.Substring(0, maxLength) : baseName;
                string candidate = trimmedBase + suffixText;
                if (!WorksheetExists(workbook, candidate))
                    return candidate;
            }

            string timestampSuffix = " " + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
            int maxTimestampLength = Math.Max(1, 31 - timestampSuffix.Length);
            string trimmed = baseName.Length > maxTimestampLength ? baseName.Substring(0, maxTimestampLength) : baseName;
            return trimmed + timestampSuffix;
        }

        /// <summary>
        /// Builds the descriptive part of the sheet name. Examples: no options gives "ALL SUMS";
        /// all documents with no target gives "ALL SUMS ALL DOCS"; all documents with target 100
        /// gives "SUMS ALL DOCS V100"; pages {1,2} with target 100 gives "SUMS P1-2 V100".
        /// </summary>
        private static string BuildFindSumsSheetPrefix(FindSumsOptions options)
        {
            if (options?.AllDocuments == true)
            {
                if (!options.TargetValue.HasValue)
                    return "ALL SUMS ALL DOCS";

                return SanitizeWorksheetNamePart("SUMS ALL DOCS " + BuildTargetValueSheetPart(options.TargetValue.Value));
            }

            if (options == null || ((options.PageFilter == null || options.PageFilter.Count == 0) && !options.TargetValue.HasValue))
                return "ALL SUMS";

            var parts = new List<string> { "SUMS" };
            if (options.PageFilter != null && options.PageFilter.Count > 0)
                parts.Add(BuildPageFilterSheetPart(options.PageFilter));
            if (options.TargetValue.HasValue)
                parts.Add(BuildTargetValueSheetPart(options.TargetValue.Value));

            return SanitizeWorksheetNamePart(string.Join(" ", parts));
        }

        /// <summary>
        /// Joins consecutive pages into ranges. Non-positive pages and duplicates are dropped
        /// first. {1,2,3,5,7,8} becomes "P1-3,5,7-8". The result is capped at 12 characters, so
        /// {1,2,3,5,7,8,10,12} becomes "P1-3,5,7-8,1". An empty set after filtering gives "PAGES".
        /// </summary>
        private static string BuildPageFilterSheetPart(ISet<int> pages)
        {
            var orderedPages = pages
                .Where(p => p > 0)
                .Distinct()
                .OrderBy(p => p)
                .ToList();

            if (orderedPages.Count == 0)
                return "PAGES";

            var ranges = new List<string>();
            int rangeStart = orderedPages[0];
            int rangeEnd = rangeStart;

            // Each page either extends the current run when it is exactly one past rangeEnd, or
            // closes the run and starts a new one. The run still open after the loop is added
            // below.
            for (int i = 1; i < orderedPages.Count; i++)
            {
                int page = orderedPages[i];
                if (page == rangeEnd + 1)
                {
                    rangeEnd = page;
                    continue;
                }

                ranges.Add(rangeStart == rangeEnd
                    ? rangeStart.ToString(CultureInfo.InvariantCulture)
                    : $"{rangeStart}-{rangeEnd}");
                rangeStart = rangeEnd = page;
            }

            ranges.Add(rangeStart == rangeEnd
                ? rangeStart.ToString(CultureInfo.InvariantCulture)
                : $"{rangeStart}-{rangeEnd}");

            string pageText = "P" + string.Join(",", ranges);
            return pageText.Length <= 12 ? pageText : pageText.Substring(0, 12);
        }

        private static string BuildTargetValueSheetPart(double value)
        {
            // G10 keeps the text short. 1234.5 gives "V1234.5" and one third gives
            // "V0.3333333333". The invariant culture ensures a dot rather than a comma for
            // decimals.
            string valueText = value.ToString("G10", CultureInfo.InvariantCulture);
            return "V" + SanitizeWorksheetNamePart(valueText);
        }

        /// <summary>
        /// Removes the characters Excel does not allow in sheet names, then trims spaces and
        /// apostrophes from both ends, since Excel also rejects a name that starts or ends with an
        /// apostrophe. The loop repeats because trimming spaces can expose another apostrophe: "'
        /// 'abc' '" becomes "abc". Blank input returns an empty string.
        /// </summary>
        private static string SanitizeWorksheetNamePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            foreach (char invalid in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                value = value.Replace(invalid.ToString(), "");

            value = value.Trim();
            while (value.StartsWith("'", StringComparison.Ordinal) || value.EndsWith("'", StringComparison.Ordinal))
                value = value.Trim('\'').Trim();

            return value;
        }

        /// <summary>
        /// A lookup that throws counts as "not found", the same convention BuildFindSumsSheetName
        /// uses. The fetched sheet is released in finally, whichever way the method exits.
        /// </summary>
        private static bool WorksheetExists(Microsoft.Office.Interop.Excel.Workbook workbook, string worksheetName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(worksheetName))
                return false;

            Microsoft.Office.Interop.Excel.Worksheet existingSheet = null;
            try
            {
                existingSheet = workbook.Worksheets[worksheetName] as Microsoft.Office.Interop.Excel.Worksheet;
                return existingSheet != null;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (existingSheet != null)
                {
                    try { Marshal.ReleaseComObject(existingSheet); } catch { }
                }
            }
        }

        /// <summary>
        /// Adds a highlight to the document that points back to this cell. Workbook path, sheet
        /// name and address are each read in a separate try block, so one failed read does not lose
        /// the others. Older highlights for the same cell are removed first, so re-running Find
        /// Sums replaces entries instead of stacking them. If any of the three values is missing,
        /// no removal happens, but the highlight is still added with whatever values were read.
        /// </summary>
        private static void AddLinkedFindSumsHighlight(
            DocumentEntry document,
            Microsoft.Office.Interop.Excel.Range cell,
            Rectangle rect,
            int page,
            Color color)
        {
            if (document?.Highlights == null || cell == null)
                return;

            string workbookPath = null;
            string worksheetName = null;
            string cellAddress = null;
            try
            {
                workbookPath = (cell.Worksheet?.Parent as Microsoft.Office.Interop.Excel.Workbook)?.FullName;
            }
            catch
            {
            }

            try
            {
                worksheetName = cell.Worksheet?.Name;
            }
            catch
            {
            }

            try
            {
                cellAddress = cell.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(workbookPath) &&
                !string.IsNullOrWhiteSpace(worksheetName) &&
                !string.IsNullOrWhiteSpace(cellAddress))
            {
                RemoveLinkedHighlightsForCell(document, workbookPath, worksheetName, cellAddress);
            }

            document.Highlights.Add(new HighlightEntry
            {
                Page = page,
                Rect = rect,
                Color = color,
                WorkbookPath = workbookPath,
                WorksheetName = worksheetName,
                CellAddress = cellAddress,
                IsSearchHighlight = false
            });
        }

        /// <summary>
        /// Removes every highlight tied to the given workbook, sheet and cell. Paths are normalised
        /// to full paths and compared without regard to case, and null counts as empty.
        /// </summary>
        private static void RemoveLinkedHighlightsForCell(
            DocumentEntry document,
            string workbookPath,
            string worksheetName,
            string cellAddress)
        {
            if (document?.Highlights == null || document.Highlights.Count == 0)
                return;

            string normalizedWorkbook = NormalizeWorkbookPath(workbookPath);
            string sheetName = worksheetName ?? string.Empty;
            string address = cellAddress ?? string.Empty;

            // Walks backwards so that RemoveAt does not shift entries the loop has not reached
            // yet.
            for (int i = document.Highlights.Count - 1; i >= 0; i--)
            {
                var highlight = document.Highlights[i];
                if (highlight == null)
                    continue;

                if (!StringsEqual(NormalizeWorkbookPath(highlight.WorkbookPath), normalizedWorkbook))
                    continue;
                if (!StringsEqual(highlight.WorksheetName, sheetName))
                    continue;
                if (!StringsEqual(highlight.CellAddress, address))
                    continue;

                document.Highlights.RemoveAt(i);
            }
        }

        /// <summary>
        /// Turns relative or oddly written paths into the same full form before comparing. If
        /// GetFullPath throws, for example on invalid characters, the trimmed input is used
        /// instead.
        /// </summary>
        private static string NormalizeWorkbookPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            try
            {
                return System.IO.Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }

        private static bool StringsEqual(string left, string right)
        {
            return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Removes a snip from one cell: its link entry, any comment carrying a snip marker, its
        /// contents and its fill. ClearContents keeps other formatting, so number formats, fonts
        /// and borders stay. Each step swallows its own failure so the later steps still run.
        /// </summary>
        public void ClearCellSnip(Microsoft.Office.Interop.Excel.Range cell)
        {
            if (cell == null)
                return;

            try
            {
                CysaFenCellLinkService.Instance.RemoveByCell(cell);
            }
            catch
            {
            }

            // Remove CysaFen-specific "#snip:" comments
            try
            {
                Microsoft.Office.Interop.Excel.Comment comment = null;
                try { comment = cell.Comment; } catch { }
                if (comment != null)
                {
                    string commentText = null;
                    try { commentText = comment.Text(Type.Missing, Type.Missing, Type.Missing); } catch { }
                    if (!string.IsNullOrWhiteSpace(commentText))
                    {
                        // Only comments that contain one of the snip markers are cleared; other
                        // comments are left alone. The IndexOf checks ignore case.
                        if (commentText.IndexOf("#snip:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            commentText.IndexOf("#snipTable:", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            cell.ClearComments();
                        }
                    }
                }
            }
            catch { }

            // Clear contents and reset fill color without deleting other cell data
            try { cell.ClearContents(); } catch { }
            try { cell.Interior.ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexNone; } catch { }
        }
    }
}
