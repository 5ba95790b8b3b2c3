/*
 * Connects viewer highlights to cells in open Excel workbooks. HighlightRegion stores a selection
 * and centres the viewer on it, re-posting itself to the UI thread when called from elsewhere.
 * ClearLinkedCell resolves a highlight's workbook, sheet and address to a Range through COM
 * interop, with fallbacks to active or open workbooks, and asks the Excel service to clear it.
 * RemoveHighlightsForCell only drops matching highlight entries from every document. Range
 * references obtained here are released with Marshal.ReleaseComObject.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// Owns selection-driven centering/highlight state, Excel linked-cell clearing,
    /// and highlight registry removals.
    /// </summary>
    internal sealed class ImageViewerStateController
    {
        private readonly IImageViewerStateHost _host;

        public ImageViewerStateController(IImageViewerStateHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Centers the viewer on the supplied image-space selection rectangle and stores it as the current selection.
        /// </summary>
        public void HighlightRegion(Rectangle rect)
        {
            // Calls from other threads are re-posted asynchronously through BeginInvoke and run
            // later on the control's thread.
            if (_host.OwnerControl.InvokeRequired)
            {
                _host.OwnerControl.BeginInvoke(
                    new Action<Rectangle>(HighlightRegion),
                    rect);
                return;
            }

            _host.State.SelectionRect = rect;

            // Integer division gives the centre. For example, a rectangle at (10,20) sized 31x40
            // centres at (25,40).
            _host.ImageViewer.CenterAt(
                new Point(
                    rect.X + rect.Width / 2,
                    rect.Y + rect.Height / 2));

            _host.ImageViewer.Invalidate();
            // Refresh after Invalidate repaints at once instead of waiting for the next paint
            // message.
            _host.ImageViewer.Refresh();
        }

        /// <summary>
        /// Clears the Excel cell snip linked to the given highlight.
        /// </summary>
        public void ClearLinkedCell(HighlightEntry hl)
        {
            if (hl == null || !hl.HasLinkedCell || _host.ExcelService == null)
                return;

            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                // A highlight that cannot be resolved to a range is skipped silently; the range is
                // released in all cases.
                range = ResolveRange(hl);
                if (range != null)
                    _host.ExcelService.ClearCellSnip(range);
            }
            finally
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }
        }

        /// <summary>
        /// Removes every highlight across all documents matching workbook (full path) + worksheet + A1 cell address.
        /// Does not clear Excel cell content or linked configs—registry only.
        /// </summary>
        /// <returns>Number of <see cref="HighlightEntry"/> instances removed.</returns>
        /// <remarks>
        /// Matching is case-insensitive.
        /// </remarks>
        public int RemoveHighlightsForCell(string workbookPath, string worksheetName, string cellAddress)
        {
            // Returns 0 without changes when there are no documents.
            DocumentManager manager = _host.DocumentManager;
            if (manager == null || manager.Count == 0)
                return 0;

            // Both sides go through NormalizeWorkbookPath, so relative and absolute forms of one
            // path can match. Blank and null values all become empty, so a highlight with no
            // workbook matches a blank workbookPath.
            string wb = NormalizeWorkbookPath(workbookPath);
            string ws = worksheetName ?? string.Empty;
            string addr = cellAddress ?? string.Empty;
            int totalRemoved = 0;

            for (int i = 0; i < manager.Count; i++)
            {
                DocumentEntry doc = manager.GetDocument(i);
                if (doc?.Highlights == null || doc.Highlights.Count == 0)
                    continue;

                // Walks backwards so RemoveAt does not shift entries that have not been checked
                // yet.
                for (int j = doc.Highlights.Count - 1; j >= 0; j--)
                {
                    HighlightEntry hl = doc.Highlights[j];
                    if (hl == null)
                        continue;

                    string hlWb = NormalizeWorkbookPath(hl.WorkbookPath);
                    if (!StringsEqual(hlWb, wb))
                        continue;
                    if (!StringsEqual(hl.WorksheetName, ws))
                        continue;
                    if (!StringsEqual(hl.CellAddress, addr))
                        continue;

                    doc.Highlights.RemoveAt(j);
                    totalRemoved++;
                }
            }

            if (totalRemoved > 0)
            {
                try
                {
                    // Repaint errors are ignored so the removal count is still returned.
                    _host.ImageViewer?.Invalidate();
                }
                catch
                {
                }
            }

            return totalRemoved;
        }

        private Microsoft.Office.Interop.Excel.Range ResolveRange(HighlightEntry hl)
        {
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn?.Application;
            if (app == null || hl == null)
                return null;

            Microsoft.Office.Interop.Excel.Workbook wb = null;
            // A named workbook matches by full path or by file name, ignoring case. A workbook
            // that throws while being read is skipped.
            if (!string.IsNullOrWhiteSpace(hl.WorkbookPath))
            {
                foreach (Microsoft.Office.Interop.Excel.Workbook w in app.Workbooks)
                {
                    try
                    {
                        if (string.Equals(w.FullName, hl.WorkbookPath, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(w.Name, hl.WorkbookPath, StringComparison.OrdinalIgnoreCase))
                        {
                            wb = w;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // If no workbook is named, the active workbook is used instead.
            if (wb == null && string.IsNullOrWhiteSpace(hl.WorkbookPath))
            {
                try { wb = app.ActiveWorkbook; } catch { }
            }

            // A named workbook that is not open gives null; the active-workbook fallback applies
            // only when no name is given.
            if (wb == null)
                return null;

            Microsoft.Office.Interop.Excel.Worksheet ws = ResolveWorksheet(wb, hl.WorksheetName);
            // When no workbook is named and the sheet is not in the active workbook, any open
            // workbook with that sheet name is used.
            if (ws == null && string.IsNullOrWhiteSpace(hl.WorkbookPath))
            {
                foreach (Microsoft.Office.Interop.Excel.Workbook w in app.Workbooks)
                {
                    try
                    {
                        ws = ResolveWorksheet(w, hl.WorksheetName);
                        if (ws != null)
                        {
                            wb = w;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // ActiveSheet can be a non-worksheet sheet, in which case the cast yields null and the
            // method returns null.
            if (ws == null && string.IsNullOrWhiteSpace(hl.WorksheetName))
            {
                // When no sheet is named, the active sheet is used. A missing cell address still yields null.
                try { ws = wb.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet; } catch { }
            }

            if (ws == null || string.IsNullOrWhiteSpace(hl.CellAddress))
                return null;

            // The stored table size turns the single address into a block starting at that cell.
            return ResolveRangeOnWorksheet(ws, hl.CellAddress, hl.LinkedTableRowCount, hl.LinkedTableColumnCount);
        }

        private static Microsoft.Office.Interop.Excel.Worksheet ResolveWorksheet(
            Microsoft.Office.Interop.Excel.Workbook wb,
            string worksheetName)
        {
            // A blank name always gives null here, which leaves the blank-name fallbacks to
            // ResolveRange.
            if (wb == null || string.IsNullOrWhiteSpace(worksheetName))
                return null;

            if (!string.IsNullOrWhiteSpace(worksheetName))
            {
                foreach (Microsoft.Office.Interop.Excel.Worksheet w in wb.Worksheets)
                {
                    try
                    {
                        if (string.Equals(w.Name, worksheetName, StringComparison.OrdinalIgnoreCase))
                            return w;
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        private static Microsoft.Office.Interop.Excel.Range ResolveRangeOnWorksheet(
            Microsoft.Office.Interop.Excel.Worksheet ws,
            string cellAddress,
            int linkedTableRowCount,
            int linkedTableColumnCount)
        {
            Microsoft.Office.Interop.Excel.Range baseRange = null;
            try
            {
                baseRange = ws.Range[cellAddress];
                if (baseRange == null)
                    return null;

                // Counts below 1 are treated as 1. For example, "B2" with 3 rows and 2 columns
                // becomes B2:C4.
                int rows = Math.Max(1, linkedTableRowCount);
                int cols = Math.Max(1, linkedTableColumnCount);
                if (rows == 1 && cols == 1)
                    return baseRange;

                Microsoft.Office.Interop.Excel.Range resized = baseRange.Resize[rows, cols];
                // Only the resized range is returned, so the base range is released here.
                try { Marshal.ReleaseComObject(baseRange); } catch { }
                return resized;
            }
            catch
            {
                if (baseRange != null)
                {
                    try { Marshal.ReleaseComObject(baseRange); } catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Null counts as empty and case is ignored.
        /// </summary>
        private static bool StringsEqual(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeWorkbookPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            try
            {
                // GetFullPath resolves a relative path against the process's current directory.
                // Paths it rejects fall back to the trimmed raw text.
                return System.IO.Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }
    }
}
