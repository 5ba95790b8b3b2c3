/*
 * Reads JSON text kept in column A of a worksheet, either in one cell or split across consecutive
 * rows. Each cell is fetched through GetCellString, which releases its Range wrapper. The used
 * range is released once reading ends.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    internal static class WorksheetJsonStore
    {
        /// <summary>
        /// Reads CysaFen JSON from worksheet cells.
        /// Concatenates column A in rows 1..N until an empty cell; backward compatible with legacy single-cell JSON.
        /// </summary>
        public static string ReadJson(Excel.Worksheet sheet)
        {
            if (sheet == null) { return null; }
            Excel.Range usedRange = null;
            try
            {
                usedRange = sheet.UsedRange;
                // The row count of UsedRange caps how far the read continues, with a floor of 1.
                int maxRow = Math.Max(1, usedRange?.Rows?.Count ?? 1);
                string firstChunk = GetCellString(sheet, 1);
                // A blank first cell means no stored JSON, so the result is null.
                if (string.IsNullOrWhiteSpace(firstChunk))
                {
                    return null;
                }

                string secondChunk = maxRow >= 2 ? GetCellString(sheet, 2) : null;
                if (string.IsNullOrEmpty(secondChunk))
                {
                    // With no second chunk the first cell stands alone. Text of 32767 characters
                    // or more is returned as null.
                    return firstChunk.Length < 32767 ? firstChunk : null;
                }

                StringBuilder builder = new StringBuilder(firstChunk);
                for (int row = 2; row <= maxRow; row++)
                {
                    string chunk = GetCellString(sheet, row);
                    // Reading stops at the first empty cell below row 1, so a gap ends the JSON
                    // there. The joined text has no length limit.
                    if (string.IsNullOrEmpty(chunk)) { break; }
                    builder.Append(chunk);
                }

                return builder.ToString();
            }
            finally
            {
                if (usedRange != null)
                {
                    try { Marshal.ReleaseComObject(usedRange); } catch { }
                }
            }
        }

        private static string GetCellString(Excel.Worksheet sheet, int row)
        {
            Excel.Range cell = null;
            try
            {
                cell = (sheet.Cells[row, 1] as Excel.Range);
                object raw = cell != null ? cell.Value2 : null;
                // Convert.ToString turns a null Value2 into an empty string, which callers treat
                // as the end of the data.
                return Convert.ToString(raw);
            }
            catch
            {
                // Any COM failure becomes null, which the caller treats the same as an empty cell.
                return null;
            }
            finally
            {
                if (cell != null)
                {
                    try { Marshal.ReleaseComObject(cell); } catch { }
                }
            }
        }
    }
}
