// Stand-in for Excel's Range and Areas (Microsoft.Office.Interop.Excel.Range): 1-based Cells[r,c],
// Rows/Columns collections, multi-area ranges, Value2 (numbers as double, object[,] for blocks),
// Formula, Text, addresses, comments, formats, Delete with shift, Select/Activate raising events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Range : IEnumerable
    {
        internal enum Kind { Cells, Rows, Columns }

        private readonly List<CellRect> _areas;
        private readonly Kind _kind;

        internal Range(Worksheet sheet, List<CellRect> areas, Kind kind = Kind.Cells)
        {
            Worksheet = sheet;
            _areas = areas;
            _kind = kind;
        }

        internal CellRect FirstArea => _areas[0];

        public Worksheet Worksheet { get; }
        public object Parent => Worksheet;
        public Application Application => Worksheet.Application;

        public int Row => FirstArea.R1;
        public int Column => FirstArea.C1;

        public Range Cells => new Range(Worksheet, _areas, Kind.Cells);
        public Range Rows => new Range(Worksheet, _areas, Kind.Rows);
        public Range Columns => new Range(Worksheet, _areas, Kind.Columns);
        public Range EntireRow => new Range(Worksheet, _areas.Select(a => new CellRect(a.R1, 1, a.R2, RangeAddress.MaxCols)).ToList());
        public Areas Areas => new Areas(_areas.Select(a => new Range(Worksheet, new List<CellRect> { a })).ToList());

        /// <summary>Rows for a Rows collection, columns for a Columns collection, else cells.</summary>
        public int Count => (int)Math.Min(int.MaxValue, CountLong());
        public object CountLarge => CountLong();

        private long CountLong()
        {
            switch (_kind)
            {
                case Kind.Rows: return FirstArea.Rows;
                case Kind.Columns: return FirstArea.Cols;
                default: return _areas.Sum(a => (long)a.Rows * a.Cols);
            }
        }

        private static bool IsMissing(object o) => o == null || o == Type.Missing;

        /// <summary>Cells[r, c] relative to the top-left (1-based); with one index, the n-th row,
        /// column or cell (row by row).</summary>
        public object this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                CellRect a = FirstArea;
                int i = Convert.ToInt32(RowIndex, CultureInfo.InvariantCulture);
                if (IsMissing(ColumnIndex))
                {
                    switch (_kind)
                    {
                        case Kind.Rows: return Sub(new CellRect(a.R1 + i - 1, a.C1, a.R1 + i - 1, a.C2));
                        case Kind.Columns: return Sub(new CellRect(a.R1, a.C1 + i - 1, a.R2, a.C1 + i - 1));
                        default:
                            int r = a.R1 + (i - 1) / a.Cols, c = a.C1 + (i - 1) % a.Cols;
                            return Sub(new CellRect(r, c, r, c));
                    }
                }
                int col = ColumnIndex is string letters && RangeAddress.TryParseArea(letters + "1", out CellRect lr)
                    ? lr.C1 : Convert.ToInt32(ColumnIndex, CultureInfo.InvariantCulture);
                int row = a.R1 + i - 1, column = a.C1 + col - 1;
                return Sub(new CellRect(row, column, row, column));
            }
        }

        private Range Sub(CellRect rect)
        {
            if (rect.R1 < 1 || rect.C1 < 1 || rect.R2 > RangeAddress.MaxRows || rect.C2 > RangeAddress.MaxCols)
                throw new ArgumentOutOfRangeException("index");
            return new Range(Worksheet, new List<CellRect> { rect });
        }

        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int dr = IsMissing(RowOffset) ? 0 : Convert.ToInt32(RowOffset), dc = IsMissing(ColumnOffset) ? 0 : Convert.ToInt32(ColumnOffset);
            return new Range(Worksheet, _areas.Select(a => Check(new CellRect(a.R1 + dr, a.C1 + dc, a.R2 + dr, a.C2 + dc))).ToList());
        }

        public Range get_Resize(object RowSize = null, object ColumnSize = null)
        {
            CellRect a = FirstArea;
            int rows = IsMissing(RowSize) ? a.Rows : Convert.ToInt32(RowSize), cols = IsMissing(ColumnSize) ? a.Cols : Convert.ToInt32(ColumnSize);
            return new Range(Worksheet, new List<CellRect> { Check(new CellRect(a.R1, a.C1, a.R1 + rows - 1, a.C1 + cols - 1)) });
        }

        public ResizeIndexer Resize => new ResizeIndexer(this);

        private static CellRect Check(CellRect r)
        {
            if (r.R1 < 1 || r.C1 < 1 || r.R2 > RangeAddress.MaxRows || r.C2 > RangeAddress.MaxCols)
                throw new ArgumentOutOfRangeException("offset");
            return r;
        }

        // ---- addresses ----

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null,
            XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            // ReferenceStyle and RelativeTo are ignored here, so xlR1C1 still gives an A1 address.
            // Excel returns R1C1 text, such as R1C1:R2C3 for A1:C2.
            bool rowAbs = !(RowAbsolute is bool ra) || ra, colAbs = !(ColumnAbsolute is bool ca) || ca;
            string text = string.Join(",", _areas.Select(a => RangeAddress.Format(a, rowAbs, colAbs)));
            if (External is bool ext && ext)
                text = "[" + Worksheet.Workbook.Name + "]" + Worksheet.Name + "!" + text;
            return text;
        }

        public AddressIndexer Address => new AddressIndexer(this);

        // ---- values ----

        private bool IsSingleCell => _areas.Count == 1 && FirstArea.Rows == 1 && FirstArea.Cols == 1;

        /// <summary>Scalar for one cell, else a 1-based object[,] of the first area. Numbers are doubles.</summary>
        public object Value2
        {
            get => Read(c => c?.Value ?? FormulaResult(c));
            // Text written through Value2 stays text in this stub, whereas Excel turns text such
            // as "12" into the number 12. Here only the Formula setter parses numbers.
            set => Write(value, false);
        }

        /// <summary>The formula (`=...`) or the constant as text; writing a non-`=` text stores a value.</summary>
        public object Formula
        {
            get => Read(c => c == null ? string.Empty : c.Formula ?? FormatInvariant(c.Value));
            set => Write(value, true);
        }

        /// <summary>The displayed text of the first cell, using its NumberFormat.</summary>
        public object Text
        {
            get
            {
                // Only the first cell is read, whereas Excel gives null for a block whose cells
                // show different text.
                Cell c = Worksheet.GetCell(Row, Column, false);
                object v = c?.Value ?? FormulaResult(c);
                return CellText.Format(v, c?.Style != null && c.Style.TryGetValue("NumberFormat", out object f) ? f as string : null);
            }
        }

        public object NumberFormat
        {
            get => GetStyle("NumberFormat", "General");
            set => SetStyle("NumberFormat", value);
        }

        private object FormulaResult(Cell c)
        {
            if (c?.Formula == null)
                return null;
            object result = FormulaEvaluator.Evaluate(Worksheet, c);
            return result is string s && s.StartsWith("#") && c.Cached != null ? c.Cached : result;
        }

        private object Read(Func<Cell, object> read)
        {
            if (IsSingleCell)
                return read(Worksheet.GetCell(Row, Column, false));
            CellRect a = FirstArea;
            var result = (object[,])Array.CreateInstance(typeof(object), new[] { a.Rows, a.Cols }, new[] { 1, 1 });
            for (int r = 0; r < a.Rows; r++)
                for (int c = 0; c < a.Cols; c++)
                    result[r + 1, c + 1] = read(Worksheet.GetCell(a.R1 + r, a.C1 + c, false));
            return result;
        }

        private void Write(object value, bool asFormula)
        {
            if (value is Array array && array.Rank <= 2)
            {
                CellRect a = FirstArea;
                int rows = array.Rank == 2 ? array.GetLength(0) : 1, cols = array.Rank == 2 ? array.GetLength(1) : array.Length;
                // Cells beyond the array's size are left as they were, whereas Excel fills them
                // with #N/A. A one-dimensional array goes only into the first row, while Excel
                // repeats it down every row of the range.
                for (int r = 0; r < Math.Min(rows, a.Rows); r++)
                    for (int c = 0; c < Math.Min(cols, a.Cols); c++)
                    {
                        object v = array.Rank == 2
                            ? array.GetValue(array.GetLowerBound(0) + r, array.GetLowerBound(1) + c)
                            : array.GetValue(array.GetLowerBound(0) + c);
                        Store(Worksheet.GetCell(a.R1 + r, a.C1 + c, true), v, asFormula);
                    }
            }
            else if (Normalize(value, asFormula) == null)
            {
                foreach (Cell c in StoredCells())
                    Store(c, null, asFormula);
            }
            else
            {
                foreach (CellRect a in _areas)
                    foreach (var p in Worksheet.Enumerate(a))
                        Store(Worksheet.GetCell(p.Key, p.Value, true), value, asFormula);
            }
            Changed();
        }

        private static void Store(Cell cell, object value, bool asFormula)
        {
            // A leading apostrophe marks text, as when typed in Excel, and is not part of the value.
            if (value is string quoted && quoted.Length > 0 && quoted[0] == '\'')
                value = quoted.Substring(1);
            if (value is string s && s.Length > 1 && s[0] == '=')
            {
                cell.Formula = s;
                cell.Value = null;
                cell.Cached = null;
                return;
            }
            cell.Formula = null;
            cell.Value = Normalize(value, asFormula);
        }

        /// <summary>Numbers become doubles, dates OLE automation dates, empty text nothing.</summary>
        internal static object Normalize(object value, bool parseText)
        {
            switch (value)
            {
                case null: return null;
                case string s:
                    if (s.Length == 0) return null;
                    if (parseText && double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double d)) return d;
                    return s;
                case bool b: return b;
                case DateTime dt: return dt.ToOADate();
                case Enum e: return Convert.ToDouble(e, CultureInfo.InvariantCulture);
                case double _: case float _: case decimal _: case int _: case long _: case short _: case byte _:
                case uint _: case ulong _: case ushort _: case sbyte _:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                default:
                    return value == Type.Missing || value is DBNull ? null : Convert.ToString(value, CultureInfo.CurrentCulture);
            }
        }

        private static string FormatInvariant(object v) =>
            v == null ? string.Empty : v is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(v, CultureInfo.InvariantCulture);

        private void Changed()
        {
            Worksheet.Workbook.Saved = false;
            Application.RaiseSheetChange(Worksheet, this);
        }

        public object Clear()
        {
            foreach (Cell c in StoredCells().ToList())
                Worksheet.RemoveCell(c);
            Changed();
            return null;
        }

        public object ClearContents()
        {
            foreach (Cell c in StoredCells().ToList())
            {
                c.Value = null;
                c.Formula = null;
            }
            Changed();
            return null;
        }

        /// <summary>Deletes the cells; the cells below move up (xlShiftUp, or whole rows) or those right move left.</summary>
        public object Delete(object Shift = null)
        {
            CellRect a = FirstArea;
            bool up = Shift is XlDeleteShiftDirection dir
                ? dir == XlDeleteShiftDirection.xlShiftUp
                : !(a.R1 == 1 && a.R2 == RangeAddress.MaxRows) && (a.C1 == 1 && a.C2 == RangeAddress.MaxCols || a.Cols >= a.Rows);
            Worksheet.DeleteShift(a, up);
            Application.RaiseSheetChange(Worksheet, this);
            return null;
        }

        // ---- comments ----

        public Comment Comment => Worksheet.GetCell(Row, Column, false)?.Comment;

        /// <summary>Adds a comment to the first cell; throws when it already has one, as Excel does.</summary>
        public Comment AddComment(object Text = null)
        {
            Cell cell = Worksheet.GetCell(Row, Column, true);
            if (cell.Comment != null)
                throw new InvalidOperationException("The cell already has a comment.");
            cell.Comment = new Comment(Worksheet, cell, Convert.ToString(Text, CultureInfo.CurrentCulture));
            Worksheet.Workbook.Saved = false;
            return cell.Comment;
        }

        public void ClearComments()
        {
            foreach (Cell c in StoredCells())
                c.Comment = null;
            Worksheet.Workbook.Saved = false;
        }

        // ---- formats ----

        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);
        public Hyperlinks Hyperlinks => new Hyperlinks(this);
        public object HorizontalAlignment { get => GetStyle("HorizontalAlignment", XlHAlign.xlHAlignGeneral); set => SetStyle("HorizontalAlignment", value); }
        public object VerticalAlignment { get => GetStyle("VerticalAlignment", XlVAlign.xlVAlignBottom); set => SetStyle("VerticalAlignment", value); }
        public object WrapText { get => GetStyle("WrapText", false); set => SetStyle("WrapText", value); }
        public object ShrinkToFit { get => GetStyle("ShrinkToFit", false); set => SetStyle("ShrinkToFit", value); }

        public object ColumnWidth
        {
            // Gives the first column's width, whereas Excel gives null when the widths of the
            // range's columns differ.
            get => Worksheet.ColumnWidths.TryGetValue(Column, out double w) ? w : 8.43;
            set
            {
                foreach (CellRect a in _areas)
                    for (int c = a.C1; c <= a.C2; c++)
                        Worksheet.ColumnWidths[c] = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Does nothing in this stub, whereas Excel resizes the columns or rows to fit their
        /// contents.
        /// </summary>
        public object AutoFit() => null;

        /// <summary>
        /// Style properties such as NumberFormat read only the first cell, whereas Excel gives null
        /// when the range's cells differ in that setting.
        /// </summary>
        internal object GetStyle(string key, object fallback)
        {
            Cell c = Worksheet.GetCell(Row, Column, false);
            return c?.Style != null && c.Style.TryGetValue(key, out object v) ? v : fallback;
        }

        internal void SetStyle(string key, object value)
        {
            if (value == null)
            {
                foreach (Cell c in StoredCells())
                    c.Style?.Remove(key);
                return;
            }
            foreach (CellRect a in _areas)
                foreach (var p in Worksheet.Enumerate(a))
                {
                    Cell c = Worksheet.GetCell(p.Key, p.Value, true);
                    (c.Style ?? (c.Style = new Dictionary<string, object>()))[key] = value;
                }
        }

        // ---- selection ----

        /// <summary>Makes this the selection of its sheet (activating sheet and workbook) and raises SheetSelectionChange.</summary>
        public object Select()
        {
            // This stub activates the sheet first, so Select works on a sheet that is not active.
            // Excel's Select fails in that case.
            Worksheet.Activate();
            Worksheet.SelectionRange = this;
            Worksheet.ActiveCellRange = Sub(new CellRect(Row, Column, Row, Column));
            Application.RaiseSelectionChange(Worksheet, this);
            return null;
        }

        /// <summary>Inside the current selection only moves the active cell; otherwise selects.</summary>
        public object Activate()
        {
            Range selection = Worksheet.SelectionRange;
            if (IsSingleCell && ReferenceEquals(Application.ActiveSheet, Worksheet)
                && selection._areas.Any(a => a.Contains(Row, Column)))
            {
                Worksheet.ActiveCellRange = this;
                return null;
            }
            return Select();
        }

        /// <summary>The block of non-empty cells connected to the first cell.</summary>
        public Range CurrentRegion
        {
            get
            {
                int r1 = Row, c1 = Column, r2 = Row, c2 = Column;
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    var ring = new CellRect(Math.Max(1, r1 - 1), Math.Max(1, c1 - 1),
                        Math.Min(RangeAddress.MaxRows, r2 + 1), Math.Min(RangeAddress.MaxCols, c2 + 1));
                    foreach (Cell c in Worksheet.StoredCells(ring))
                    {
                        if (!c.HasContent || (c.Row >= r1 && c.Row <= r2 && c.Col >= c1 && c.Col <= c2))
                            continue;
                        r1 = Math.Min(r1, c.Row); r2 = Math.Max(r2, c.Row);
                        c1 = Math.Min(c1, c.Col); c2 = Math.Max(c2, c.Col);
                        grew = true;
                    }
                }
                return new Range(Worksheet, new List<CellRect> { new CellRect(r1, c1, r2, c2) });
            }
        }

        // ---- enumeration and helpers ----

        public IEnumerator GetEnumerator()
        {
            foreach (CellRect a in _kind == Kind.Cells ? _areas : new List<CellRect> { FirstArea })
            {
                if (_kind == Kind.Rows)
                    for (int r = a.R1; r <= a.R2; r++) yield return Sub(new CellRect(r, a.C1, r, a.C2));
                else if (_kind == Kind.Columns)
                    for (int c = a.C1; c <= a.C2; c++) yield return Sub(new CellRect(a.R1, c, a.R2, c));
                else
                    foreach (var p in Worksheet.Enumerate(a)) yield return Sub(new CellRect(p.Key, p.Value, p.Key, p.Value));
            }
        }

        internal IEnumerable<Cell> StoredCells() => _areas.SelectMany(a => Worksheet.StoredCells(a));
        internal IEnumerable<Cell> CellsWithContent() => StoredCells().Where(c => c.HasContent && !(c.Value is string s && s.Length == 0));

        internal static Range IntersectOf(Range a, Range b)
        {
            if (a == null || b == null || !ReferenceEquals(a.Worksheet, b.Worksheet))
                return null;
            var areas = new List<CellRect>();
            foreach (CellRect x in a._areas)
                foreach (CellRect y in b._areas)
                {
                    CellRect? i = x.Intersect(y);
                    if (i.HasValue)
                        areas.Add(i.Value);
                }
            return areas.Count == 0 ? null : new Range(a.Worksheet, areas);
        }
    }

    public class Areas : IEnumerable
    {
        private readonly List<Range> _items;
        internal Areas(List<Range> items) { _items = items; }
        public int Count => _items.Count;
        public Range this[int Index] => _items[Index - 1];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Gives `range.Address[false, false, XlReferenceStyle.xlA1]`.</summary>
    public struct AddressIndexer
    {
        private readonly Range _range;
        internal AddressIndexer(Range range) { _range = range; }
        public string this[object RowAbsolute, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1,
            object External = null, object RelativeTo = null] => _range.get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);
        public static implicit operator string(AddressIndexer a) => a._range.get_Address();
        public override string ToString() => _range.get_Address();
    }

    /// <summary>Gives `range.Resize[rows, cols]`.</summary>
    public struct ResizeIndexer
    {
        private readonly Range _range;
        internal ResizeIndexer(Range range) { _range = range; }
        public Range this[object RowSize, object ColumnSize = null] => _range.get_Resize(RowSize, ColumnSize);
    }

    /// <summary>Excel's displayed text for a value under a number format (General, 0.00, #,##0, 0%, dates).</summary>
    internal static class CellText
    {
        public static string Format(object value, string numberFormat)
        {
            switch (value)
            {
                case null: return string.Empty;
                case bool b: return b ? "TRUE" : "FALSE";
                case double d: return FormatNumber(d, numberFormat);
                default: return Convert.ToString(value, CultureInfo.CurrentCulture);
            }
        }

        private static string FormatNumber(double d, string format)
        {
            if (string.IsNullOrWhiteSpace(format) || format == "General" || format == "@")
                return Math.Abs(d) >= 1e11 || (d != 0 && Math.Abs(d) < 1e-9)
                    ? d.ToString("0.#####E+00", CultureInfo.CurrentCulture)
                    : Math.Round(d, 10).ToString("0.##########", CultureInfo.CurrentCulture);
            string f = format.Split(';')[0].Replace("\"", "").Replace("\\", "");
            string lower = f.ToLowerInvariant();
            // A time-only format such as h:mm, with no d or y, skips this branch and is applied as
            // a number format, whereas Excel shows it as a time.
            if ((lower.Contains("d") || lower.Contains("y")) && d > -657435 && d < 2958466)
            {
                // Excel's m/mm next to d or y is a month; .NET wants M.
                string net = lower.Replace("m", "M").Replace("hh:MM", "HH:mm").Replace("h:MM", "H:mm").Replace(":ss", ":ss");
                try { return DateTime.FromOADate(d).ToString(net, CultureInfo.CurrentCulture); }
                catch (FormatException) { return d.ToString(CultureInfo.CurrentCulture); }
            }
            try { return d.ToString(f, CultureInfo.CurrentCulture); }
            catch (FormatException) { return d.ToString(CultureInfo.CurrentCulture); }
        }
    }
}
