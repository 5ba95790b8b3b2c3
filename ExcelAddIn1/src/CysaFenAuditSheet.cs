using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// The workbook's document trail: one row per document imported into or removed from the
    /// workbook, kept on a very hidden sheet beside the other CysaFen metadata sheets. Logging
    /// never throws; a failure is written to the diagnostic log.
    /// </summary>
    internal static class CysaFenAuditSheet
    {
        private const string SheetName = "_cysafen_audit";
        private static readonly string[] Headers =
        {
            "timestamp_utc", "action", "user", "document", "original_path", "type", "pages"
        };

        public static void LogImportedDocuments(Excel.Workbook workbook, IEnumerable<DocumentAuditInfo> documents)
        {
            Append(workbook, "Imported", documents);
        }

        public static void LogDeletedDocuments(Excel.Workbook workbook, IEnumerable<DocumentAuditInfo> documents)
        {
            Append(workbook, "Removed", documents);
        }

        private static void Append(Excel.Workbook workbook, string action, IEnumerable<DocumentAuditInfo> documents)
        {
            if (workbook == null || documents == null)
            {
                return;
            }

            Excel.Worksheet sheet = null;
            try
            {
                sheet = GetOrCreateSheet(workbook);
                int row = NextRow(sheet);
                string timestamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                string user = CysaFenUserIdentity.GetCurrentUserLabel();
                foreach (var info in documents)
                {
                    if (info == null)
                    {
                        continue;
                    }

                    SetCellValue(sheet, row, 1, timestamp);
                    SetCellValue(sheet, row, 2, action);
                    SetCellValue(sheet, row, 3, user ?? string.Empty);
                    SetCellValue(sheet, row, 4, info.DisplayName);
                    SetCellValue(sheet, row, 5, info.OriginalPath);
                    SetCellValue(sheet, row, 6, info.Type.ToString());
                    SetCellValue(sheet, row, 7, info.PageCount);
                    row++;
                }
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogException("AuditSheet", ex, action + " log");
            }
            finally
            {
                Release(sheet);
            }
        }

        private static Excel.Worksheet GetOrCreateSheet(Excel.Workbook workbook)
        {
            Excel.Worksheet sheet = null;
            foreach (Excel.Worksheet candidate in workbook.Worksheets)
            {
                if (string.Equals(candidate.Name, SheetName, StringComparison.OrdinalIgnoreCase))
                {
                    sheet = candidate;
                    break;
                }
            }

            if (sheet == null)
            {
                // Adding a sheet activates it, so the user's sheet is activated again afterwards.
                var previous = workbook.ActiveSheet as Excel.Worksheet;
                sheet = (Excel.Worksheet)workbook.Worksheets.Add();
                try { previous?.Activate(); }
                catch { }
                sheet.Name = SheetName;
                for (int column = 0; column < Headers.Length; column++)
                {
                    SetCellValue(sheet, 1, column + 1, Headers[column]);
                }
            }

            sheet.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
            return sheet;
        }

        private static int NextRow(Excel.Worksheet sheet)
        {
            try
            {
                // The header row keeps the used range starting at row 1, so its row count is the
                // last used row.
                int used = sheet.UsedRange?.Rows?.Count ?? 1;
                return Math.Max(2, used + 1);
            }
            catch
            {
                return 2;
            }
        }

        private static void SetCellValue(Excel.Worksheet sheet, int row, int column, object value)
        {
            Excel.Range cell = null;
            try
            {
                cell = sheet.Cells[row, column] as Excel.Range;
                if (cell != null)
                {
                    cell.Value2 = value;
                }
            }
            finally
            {
                Release(cell);
            }
        }

        private static void Release(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try { Marshal.ReleaseComObject(comObject); }
            catch { }
        }
    }
}
