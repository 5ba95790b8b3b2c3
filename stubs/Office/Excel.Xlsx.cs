// Stand-in for Excel's file format handling: reads and writes a real .xlsx/.xlsm with
// DocumentFormat.OpenXml (sheets with name, code name and visibility; values and formulas;
// defined names, hidden ones included; cell comments; Custom XML parts with their ids).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomXmlDataProperties;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Microsoft.Office.Interop.Excel
{
    internal static class XlsxIO
    {
        public static void Save(Workbook workbook, string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string temp = Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, "~$" + Guid.NewGuid().ToString("N") + Path.GetExtension(path));
            var type = string.Equals(Path.GetExtension(path), ".xlsm", StringComparison.OrdinalIgnoreCase)
                ? SpreadsheetDocumentType.MacroEnabledWorkbook
                : SpreadsheetDocumentType.Workbook;
            try
            {
                using (SpreadsheetDocument doc = SpreadsheetDocument.Create(temp, type))
                    Write(workbook, doc);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }

        private static void Write(Workbook workbook, SpreadsheetDocument doc)
        {
            WorkbookPart wbPart = doc.AddWorkbookPart();
            wbPart.Workbook = new S.Workbook();
            var sheets = wbPart.Workbook.AppendChild(new S.Sheets());
            var sstPart = wbPart.AddNewPart<SharedStringTablePart>();
            sstPart.SharedStringTable = new S.SharedStringTable();
            var strings = new Dictionary<string, int>(StringComparer.Ordinal);

            uint sheetId = 1;
            foreach (Worksheet sheet in workbook.SheetList)
            {
                var wsPart = wbPart.AddNewPart<WorksheetPart>();
                var sheetData = new S.SheetData();
                // Only values and formulas reach the file; fonts, fills, hyperlinks and column
                // widths held in Style and ColumnWidths are not written, unlike an Excel save,
                // which keeps them.
                foreach (var row in sheet.AllCells.Where(c => c.HasContent).GroupBy(c => c.Row).OrderBy(g => g.Key))
                {
                    var xmlRow = new S.Row { RowIndex = (uint)row.Key };
                    foreach (Cell cell in row.OrderBy(c => c.Col))
                        xmlRow.Append(WriteCell(sheet, cell, sstPart.SharedStringTable, strings));
                    sheetData.Append(xmlRow);
                }
                var xmlSheet = new S.Worksheet();
                xmlSheet.Append(new S.SheetProperties { CodeName = sheet.CodeName });
                xmlSheet.Append(sheetData);
                wsPart.Worksheet = xmlSheet;

                List<Cell> commented = sheet.AllCells.Where(c => c.Comment != null).OrderBy(c => c.Row).ThenBy(c => c.Col).ToList();
                if (commented.Count > 0)
                {
                    var authors = commented.Select(c => c.Comment.Author ?? string.Empty).Distinct().ToList();
                    var list = new S.CommentList();
                    foreach (Cell c in commented)
                        list.Append(new S.Comment(new S.CommentText(new S.Text(c.Comment.Text()) { Space = SpaceProcessingModeValues.Preserve }))
                        {
                            Reference = RangeAddress.ColumnName(c.Col) + c.Row,
                            AuthorId = (uint)authors.IndexOf(c.Comment.Author ?? string.Empty),
                        });
                    var commentsPart = wsPart.AddNewPart<WorksheetCommentsPart>();
                    commentsPart.Comments = new S.Comments(new S.Authors(authors.Select(a => new S.Author(a))), list);
                }

                var xmlSheetRef = new S.Sheet { Name = sheet.Name, SheetId = sheetId++, Id = wbPart.GetIdOfPart(wsPart) };
                if (sheet.Visible == XlSheetVisibility.xlSheetHidden)
                    xmlSheetRef.State = S.SheetStateValues.Hidden;
                else if (sheet.Visible == XlSheetVisibility.xlSheetVeryHidden)
                    xmlSheetRef.State = S.SheetStateValues.VeryHidden;
                sheets.Append(xmlSheetRef);
            }

            List<Name> names = workbook.Names.Cast<Name>().ToList();
            if (names.Count > 0)
            {
                var definedNames = new S.DefinedNames();
                foreach (Name n in names)
                {
                    var dn = new S.DefinedName { Name = n.Name, Text = Convert.ToString(n.RefersTo).TrimStart('=') };
                    if (!n.Visible)
                        dn.Hidden = true;
                    definedNames.Append(dn);
                }
                wbPart.Workbook.Append(definedNames);
            }

            int activeTab = Math.Max(0, workbook.SheetList.IndexOf(workbook.ActiveSheet as Worksheet));
            wbPart.Workbook.InsertBefore(new S.BookViews(new S.WorkbookView { ActiveTab = (uint)activeTab }), sheets);

            foreach (Microsoft.Office.Core.CustomXMLPart part in workbook.CustomXMLParts.All)
            {
                CustomXmlPart xmlPart = wbPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                using (var stream = new MemoryStream(new UTF8Encoding(false).GetBytes(part.XML)))
                    xmlPart.FeedData(stream);
                var props = xmlPart.AddNewPart<CustomXmlPropertiesPart>();
                props.DataStoreItem = new DataStoreItem(new SchemaReferences()) { ItemId = part.Id };
            }
            wbPart.Workbook.Save();
        }

        private static S.Cell WriteCell(Worksheet sheet, Cell cell, S.SharedStringTable sst, Dictionary<string, int> strings)
        {
            var xml = new S.Cell { CellReference = RangeAddress.ColumnName(cell.Col) + cell.Row };
            object value = cell.Value;
            if (cell.Formula != null)
            {
                xml.CellFormula = new S.CellFormula(cell.Formula.Substring(1));
                value = FormulaEvaluator.Evaluate(sheet, cell);
                if (value is string s && s.StartsWith("#") && cell.Cached != null)
                    value = cell.Cached;
                // A formula result that is an error text such as "#DIV/0!" (when there is no
                // cached value) is written as a plain string cell, whereas Excel writes error
                // results with the error cell type.
                if (value is string text)
                {
                    xml.DataType = S.CellValues.String;
                    xml.CellValue = new S.CellValue(text);
                    return xml;
                }
            }
            switch (value)
            {
                case double d:
                    xml.CellValue = new S.CellValue(d.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case bool b:
                    xml.DataType = S.CellValues.Boolean;
                    xml.CellValue = new S.CellValue(b ? "1" : "0");
                    break;
                case string s:
                    if (!strings.TryGetValue(s, out int index))
                    {
                        index = strings.Count;
                        strings[s] = index;
                        sst.Append(new S.SharedStringItem(new S.Text(s) { Space = SpaceProcessingModeValues.Preserve }));
                    }
                    xml.DataType = S.CellValues.SharedString;
                    xml.CellValue = new S.CellValue(index.ToString(CultureInfo.InvariantCulture));
                    break;
            }
            return xml;
        }

        public static void Load(Workbook workbook, string path)
        {
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                WorkbookPart wbPart = doc.WorkbookPart;
                List<string> sst = wbPart.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>()
                    .Select(i => i.InnerText).ToList() ?? new List<string>();
                foreach (S.Sheet xmlSheet in wbPart.Workbook.Sheets.Elements<S.Sheet>())
                {
                    var wsPart = (WorksheetPart)wbPart.GetPartById(xmlSheet.Id);
                    string codeName = wsPart.Worksheet.GetFirstChild<S.SheetProperties>()?.CodeName?.Value;
                    Worksheet sheet = workbook.AddSheetInternal(xmlSheet.Name, string.IsNullOrEmpty(codeName) ? null : codeName);
                    if (xmlSheet.State != null && xmlSheet.State.Value == S.SheetStateValues.Hidden)
                        sheet.SetVisibleRaw(XlSheetVisibility.xlSheetHidden);
                    else if (xmlSheet.State != null && xmlSheet.State.Value == S.SheetStateValues.VeryHidden)
                        sheet.SetVisibleRaw(XlSheetVisibility.xlSheetVeryHidden);

                    // Cell styles in the file are not read, so loaded cells carry no formats.
                    foreach (S.Cell xml in wsPart.Worksheet.Descendants<S.Cell>())
                    {
                        if (xml.CellReference == null || !RangeAddress.TryParseArea(xml.CellReference.Value, out CellRect at))
                            continue;
                        object value = ReadValue(xml, sst);
                        string formula = xml.CellFormula?.Text;
                        if (value == null && string.IsNullOrEmpty(formula))
                            continue;
                        Cell cell = sheet.GetCell(at.R1, at.C1, true);
                        if (!string.IsNullOrEmpty(formula))
                        {
                            cell.Formula = "=" + formula;
                            cell.Cached = value;
                        }
                        else
                            cell.Value = value;
                    }

                    var comments = wsPart.WorksheetCommentsPart?.Comments;
                    if (comments != null)
                    {
                        List<string> authors = comments.Authors?.Elements<S.Author>().Select(a => a.Text).ToList() ?? new List<string>();
                        foreach (S.Comment xml in comments.CommentList?.Elements<S.Comment>() ?? Enumerable.Empty<S.Comment>())
                        {
                            if (!RangeAddress.TryParseArea(xml.Reference?.Value, out CellRect at))
                                continue;
                            Cell cell = sheet.GetCell(at.R1, at.C1, true);
                            cell.Comment = new Comment(sheet, cell, xml.CommentText?.InnerText ?? string.Empty);
                            int author = (int)(xml.AuthorId?.Value ?? 0);
                            if (author < authors.Count)
                                cell.Comment.Author = authors[author];
                        }
                    }
                }

                uint activeTab = wbPart.Workbook.BookViews?.GetFirstChild<S.WorkbookView>()?.ActiveTab?.Value ?? 0;
                Worksheet active = activeTab < workbook.SheetList.Count ? workbook.SheetList[(int)activeTab] : null;
                if (active == null || active.Visible != XlSheetVisibility.xlSheetVisible)
                    active = workbook.SheetList.FirstOrDefault(ws => ws.Visible == XlSheetVisibility.xlSheetVisible);
                if (active != null)
                    workbook.SetActiveSheetRaw(active);

                foreach (S.DefinedName dn in wbPart.Workbook.DefinedNames?.Elements<S.DefinedName>() ?? Enumerable.Empty<S.DefinedName>())
                {
                    // Names scoped to a single sheet are skipped, so such names are lost on load,
                    // unlike Excel, which keeps them.
                    if (dn.LocalSheetId != null || string.IsNullOrEmpty(dn.Name?.Value))
                        continue;
                    workbook.Names.Add(dn.Name.Value, "=" + dn.Text, !(dn.Hidden?.Value ?? false));
                }

                foreach (CustomXmlPart xmlPart in wbPart.CustomXmlParts)
                {
                    string xml;
                    using (var reader = new StreamReader(xmlPart.GetStream(), Encoding.UTF8, true))
                        xml = reader.ReadToEnd();
                    string id = xmlPart.CustomXmlPropertiesPart?.DataStoreItem?.ItemId?.Value;
                    workbook.CustomXMLParts.AddLoaded(xml, id);
                }
            }
        }

        private static object ReadValue(S.Cell xml, List<string> sst)
        {
            string raw = xml.CellValue?.Text;
            S.CellValues type = xml.DataType?.Value ?? S.CellValues.Number;
            if (type == S.CellValues.InlineString)
                return xml.InlineString?.InnerText;
            if (raw == null)
                return null;
            if (type == S.CellValues.SharedString)
                return int.TryParse(raw, out int i) && i < sst.Count ? sst[i] : null;
            if (type == S.CellValues.Boolean)
                return raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
            // Error cells come back as plain strings, whereas Excel reads them as error values.
            if (type == S.CellValues.String || type == S.CellValues.Error)
                return raw;
            if (type == S.CellValues.Date)
                return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) ? (object)dt.ToOADate() : raw;
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (object)d : raw;
        }
    }
}
