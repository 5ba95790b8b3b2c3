// Stand-in for Excel's worksheet, cell storage, comments, addresses and formats
// (Microsoft.Office.Interop.Excel.Worksheet, Comments, Comment, Font, Interior, Hyperlinks).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A rectangle of cells, 1-based and inclusive.</summary>
    internal struct CellRect
    {
        public readonly int R1, C1, R2, C2;
        public CellRect(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2);
            C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2);
        }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public CellRect? Intersect(CellRect o)
        {
            int r1 = Math.Max(R1, o.R1), r2 = Math.Min(R2, o.R2), c1 = Math.Max(C1, o.C1), c2 = Math.Min(C2, o.C2);
            return r1 <= r2 && c1 <= c2 ? new CellRect(r1, c1, r2, c2) : (CellRect?)null;
        }
    }

    /// <summary>One stored cell: value (null, double, string or bool), formula, comment and formats.</summary>
    internal sealed class Cell
    {
        public int Row, Col;
        public object Value;
        public string Formula;
        public object Cached;
        public Comment Comment;
        public Dictionary<string, object> Style;
        public bool HasContent => Value != null || Formula != null;
    }

    internal static class RangeAddress
    {
        public const int MaxRows = 1048576;
        public const int MaxCols = 16384;

        public static string ColumnName(int col)
        {
            var sb = new StringBuilder();
            for (; col > 0; col = (col - 1) / 26)
                sb.Insert(0, (char)('A' + (col - 1) % 26));
            return sb.ToString();
        }

        public static string Format(CellRect r, bool rowAbs, bool colAbs)
        {
            string ra = rowAbs ? "$" : "", ca = colAbs ? "$" : "";
            if (r.C1 == 1 && r.C2 == MaxCols)
                return ra + r.R1 + ":" + ra + r.R2;
            if (r.R1 == 1 && r.R2 == MaxRows)
                return ca + ColumnName(r.C1) + ":" + ca + ColumnName(r.C2);
            string first = ca + ColumnName(r.C1) + ra + r.R1;
            return r.R1 == r.R2 && r.C1 == r.C2 ? first : first + ":" + ca + ColumnName(r.C2) + ra + r.R2;
        }

        public static string QuoteSheetName(string name) => "'" + (name ?? string.Empty).Replace("'", "''") + "'";

        public static string UnquoteSheetName(string text)
        {
            text = (text ?? string.Empty).Trim();
            int close = text.IndexOf(']');
            if (text.StartsWith("[") && close > 0)
                text = text.Substring(close + 1);
            if (text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'')
                text = text.Substring(1, text.Length - 2).Replace("''", "'");
            return text;
        }

        /// <summary>Parses `B4`, `$B$4`, `A1:D10`, `A:C` or `3:5` (no sheet part).</summary>
        public static bool TryParseArea(string text, out CellRect rect)
        {
            rect = default;
            string[] parts = (text ?? string.Empty).Replace("$", "").Trim().Split(':');
            if (parts.Length < 1 || parts.Length > 2)
                return false;
            if (!TryParseRef(parts[0], out int r1, out int c1))
                return false;
            int r2 = r1, c2 = c1;
            if (parts.Length == 2 && !TryParseRef(parts[1], out r2, out c2))
                return false;
            if (r1 == 0 || r2 == 0) { if (r1 != r2) return false; r1 = 1; r2 = MaxRows; }
            if (c1 == 0 || c2 == 0) { if (c1 != c2) return false; c1 = 1; c2 = MaxCols; }
            rect = new CellRect(r1, c1, r2, c2);
            return true;
        }

        /// <summary>A cell reference, a bare column (row 0) or a bare row (column 0).</summary>
        private static bool TryParseRef(string s, out int row, out int col)
        {
            row = 0; col = 0;
            int i = 0;
            while (i < s.Length && i < 4 && char.IsLetter(s[i]))
                col = col * 26 + (char.ToUpperInvariant(s[i++]) - 'A' + 1);
            if (i < s.Length && !int.TryParse(s.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out row))
                return false;
            return s.Length > 0 && col <= MaxCols && row <= MaxRows && (col > 0 || row > 0);
        }
    }

    public interface _Worksheet
    {
        string Name { get; set; }
        object Parent { get; }
        Range Cells { get; }
        void Activate();
        Range get_Range(object Cell1, object Cell2 = null);
    }

    public class Worksheet : _Worksheet
    {
        private readonly Dictionary<long, Cell> _cells = new Dictionary<long, Cell>();
        private string _name;
        private XlSheetVisibility _visible = XlSheetVisibility.xlSheetVisible;

        internal Worksheet(Workbook workbook, string name, string codeName)
        {
            Workbook = workbook;
            _name = name;
            CodeName = codeName;
            SelectionRange = new Range(this, new List<CellRect> { new CellRect(1, 1, 1, 1) });
            ActiveCellRange = SelectionRange;
        }

        internal Workbook Workbook { get; }
        internal Range SelectionRange { get; set; }
        internal Range ActiveCellRange { get; set; }
        internal Dictionary<int, double> ColumnWidths { get; } = new Dictionary<int, double>();

        public string CodeName { get; internal set; }
        public object Parent => Workbook;
        public Application Application => Workbook.Application;
        public int Index => Workbook.SheetList.IndexOf(this) + 1;

        public string Name
        {
            get => _name;
            set
            {
                string name = value ?? string.Empty;
                // Excel also rejects a sheet name that begins or ends with an apostrophe, and this
                // stub lets such a name through.
                if (name.Length == 0 || name.Length > 31 || name.IndexOfAny(new[] { '[', ']', ':', '*', '?', '/', '\\' }) >= 0)
                    throw new ArgumentException("Invalid sheet name: " + name);
                Worksheet other = Workbook.FindSheet(name);
                if (other != null && !ReferenceEquals(other, this))
                    throw new ArgumentException("A sheet named " + name + " already exists.");
                _name = name;
                Workbook.Saved = false;
            }
        }

        public XlSheetVisibility Visible
        {
            get => _visible;
            set
            {
                if (value != XlSheetVisibility.xlSheetVisible
                    && !Workbook.SheetList.Any(s => !ReferenceEquals(s, this) && s.Visible == XlSheetVisibility.xlSheetVisible))
                    throw new InvalidOperationException("A workbook must keep at least one visible sheet.");
                _visible = value;
                if (value != XlSheetVisibility.xlSheetVisible && ReferenceEquals(Workbook.ActiveSheet, this))
                    Workbook.SetActiveSheet(Workbook.SheetList.First(s => s.Visible == XlSheetVisibility.xlSheetVisible));
            }
        }

        internal void SetVisibleRaw(XlSheetVisibility value) => _visible = value;

        public Range Cells => Whole(Excel.Range.Kind.Cells);
        public Range Rows => Whole(Excel.Range.Kind.Rows);
        public Range Columns => Whole(Excel.Range.Kind.Columns);
        public Comments Comments => new Comments(this);
        public RangeIndexer Range => new RangeIndexer(this);

        private Range Whole(Excel.Range.Kind kind) =>
            new Range(this, new List<CellRect> { new CellRect(1, 1, RangeAddress.MaxRows, RangeAddress.MaxCols) }, kind);

        /// <summary>The block from the first to the last cell holding a value, formula or comment (A1 when empty).</summary>
        public Range UsedRange
        {
            get
            {
                // Cell formats kept in Style are not counted here, whereas Excel's UsedRange also
                // takes in cells that only carry formatting.
                var used = _cells.Values.Where(c => c.HasContent || c.Comment != null).ToList();
                CellRect rect = used.Count == 0
                    ? new CellRect(1, 1, 1, 1)
                    : new CellRect(used.Min(c => c.Row), used.Min(c => c.Col), used.Max(c => c.Row), used.Max(c => c.Col));
                return new Range(this, new List<CellRect> { rect });
            }
        }

        /// <summary>`A1`, `A1:C5`, `A1,C3:D4`, a defined name, or the block between two cells/ranges.</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            if (Cell2 != null && Cell2 != Type.Missing)
            {
                CellRect a = ToRect(Cell1), b = ToRect(Cell2);
                return new Range(this, new List<CellRect>
                {
                    new CellRect(Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2))
                });
            }
            if (Cell1 is Range r)
                return r;
            string text = Convert.ToString(Cell1, CultureInfo.InvariantCulture) ?? string.Empty;
            var areas = new List<CellRect>();
            foreach (string part in text.Split(','))
            {
                string local = part;
                // The sheet part before '!' is dropped, and the address is read on this sheet
                // whatever sheet it names; Excel raises an error when a worksheet's Range is given
                // an address on another sheet.
                int bang = local.LastIndexOf('!');
                if (bang > 0)
                    local = local.Substring(bang + 1);
                if (RangeAddress.TryParseArea(local, out CellRect rect))
                {
                    areas.Add(rect);
                    continue;
                }
                DefinedName name = Workbook.Names.Cast<DefinedName>().FirstOrDefault(n => string.Equals(n.Name, part.Trim(), StringComparison.OrdinalIgnoreCase));
                if (name != null && ReferenceEquals(name.Sheet, this) && name.Target.HasValue)
                {
                    areas.Add(name.Target.Value);
                    continue;
                }
                throw new ArgumentException("Bad range reference: " + text);
            }
            return new Range(this, areas);
        }

        private CellRect ToRect(object cell)
        {
            if (cell is Range r)
                return r.FirstArea;
            return get_Range(cell).FirstArea;
        }

        public void Activate() => Workbook.SetActiveSheet(this);

        public object Select(object Replace = null)
        {
            // Replace is ignored, so a false value does not extend a multi-sheet selection as it
            // does in Excel. Selecting here only activates the sheet.
            Activate();
            return null;
        }

        /// <summary>Copies the sheet's cells into a new sheet named "Name (2)" (or the next free number)
        /// before or after the given sheet, raises WorkbookNewSheet and activates the copy.</summary>
        public void Copy(object Before = null, object After = null)
        {
            int number = 2;
            while (Workbook.FindSheet(Name + " (" + number + ")") != null) number++;
            // With neither Before nor After, the copy lands right after this sheet in the same
            // workbook, while Excel puts it into a new workbook.
            int index = After is Worksheet after ? Workbook.SheetList.IndexOf(after) + 1
                : Before is Worksheet before ? Workbook.SheetList.IndexOf(before) : Workbook.SheetList.IndexOf(this) + 1;
            Worksheet copy = Workbook.AddSheetInternal(Name + " (" + number + ")", null, index);
            // Only values, formulas, cached results and styles are carried over; comments and
            // column widths are not, unlike Excel, which copies them with the sheet.
            foreach (var pair in _cells)
                copy._cells[pair.Key] = new Cell { Row = pair.Value.Row, Col = pair.Value.Col, Value = pair.Value.Value, Formula = pair.Value.Formula, Cached = pair.Value.Cached, Style = pair.Value.Style == null ? null : new Dictionary<string, object>(pair.Value.Style) };
            Workbook.Saved = false;
            Application.RaiseNewSheet(Workbook, copy);
            Workbook.SetActiveSheet(copy);
        }

        /// <summary>Raises SheetBeforeDelete and removes the sheet; the last visible sheet cannot go.</summary>
        public void Delete()
        {
            if (!Workbook.SheetList.Contains(this))
                return;
            if (_visible == XlSheetVisibility.xlSheetVisible
                && !Workbook.SheetList.Any(s => !ReferenceEquals(s, this) && s.Visible == XlSheetVisibility.xlSheetVisible))
                throw new InvalidOperationException("A workbook must keep at least one visible sheet.");
            // No confirmation prompt is shown, whereas Excel asks before deleting a sheet unless
            // Application.DisplayAlerts is False.
            Application.RaiseSheetBeforeDelete(this);
            Workbook.RemoveSheet(this);
            Workbook.Saved = false;
        }

        private static long Key(int row, int col) => ((long)row << 15) | (uint)col;

        internal Cell GetCell(int row, int col, bool create)
        {
            if (_cells.TryGetValue(Key(row, col), out Cell cell) || !create)
                return cell;
            cell = new Cell { Row = row, Col = col };
            _cells[Key(row, col)] = cell;
            return cell;
        }

        internal IEnumerable<Cell> StoredCells(CellRect rect) =>
            (long)rect.Rows * rect.Cols <= _cells.Count
                ? Enumerate(rect).Select(p => GetCell(p.Key, p.Value, false)).Where(c => c != null)
                : _cells.Values.Where(c => rect.Contains(c.Row, c.Col)).OrderBy(c => c.Row).ThenBy(c => c.Col).ToList();

        internal static IEnumerable<KeyValuePair<int, int>> Enumerate(CellRect rect)
        {
            for (int r = rect.R1; r <= rect.R2; r++)
                for (int c = rect.C1; c <= rect.C2; c++)
                    yield return new KeyValuePair<int, int>(r, c);
        }

        internal IEnumerable<Cell> AllCells => _cells.Values;

        internal void RemoveCell(Cell cell) => _cells.Remove(Key(cell.Row, cell.Col));

        /// <summary>Deletes the block and moves the cells below it up (or those right of it left).</summary>
        internal void DeleteShift(CellRect rect, bool up)
        {
            foreach (Cell c in StoredCells(rect).ToList())
                RemoveCell(c);
            List<Cell> moving = _cells.Values
                .Where(c => up ? c.Row > rect.R2 && c.Col >= rect.C1 && c.Col <= rect.C2
                               : c.Col > rect.C2 && c.Row >= rect.R1 && c.Row <= rect.R2)
                .OrderBy(c => up ? c.Row : c.Col).ToList();
            foreach (Cell c in moving)
            {
                RemoveCell(c);
                if (up) c.Row -= rect.Rows; else c.Col -= rect.Cols;
                _cells[Key(c.Row, c.Col)] = c;
            }
            // Defined names move only for an upward shift, and formulas in other cells keep their
            // old references; Excel adjusts both names and formula references for either
            // direction.
            if (up)
                Workbook.Names.ShiftUp(this, rect.R1, rect.R2, rect.C1, rect.C2);
            Workbook.Saved = false;
        }
    }

    /// <summary>Gives `worksheet.Range["A1"]` and `worksheet.Range["A1", "C5"]`.</summary>
    public struct RangeIndexer
    {
        private readonly Worksheet _sheet;
        internal RangeIndexer(Worksheet sheet) { _sheet = sheet; }
        public Range this[object Cell1, object Cell2 = null] => _sheet.get_Range(Cell1, Cell2);
    }

    /// <summary>The sheet's comments in row order, read live (deleting one shifts the later indexes).</summary>
    public class Comments : IEnumerable
    {
        private readonly Worksheet _sheet;

        internal Comments(Worksheet sheet) { _sheet = sheet; }

        private List<Comment> Items => _sheet.AllCells.Where(c => c.Comment != null).OrderBy(c => c.Row).ThenBy(c => c.Col)
            .Select(c => c.Comment).ToList();

        public int Count => Items.Count;
        public Comment Item(int Index) => Items[Index - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class Comment
    {
        private readonly Worksheet _sheet;
        private readonly Cell _cell;
        private string _text;

        internal Comment(Worksheet sheet, Cell cell, string text)
        {
            _sheet = sheet;
            _cell = cell;
            _text = text ?? string.Empty;
        }

        /// <summary>
        /// Author can be set here and defaults to the operating-system login name, while in Excel
        /// Comment.Author is read-only.
        /// </summary>
        public string Author { get; set; } = Environment.UserName;

        /// <summary>The cell the comment sits on.</summary>
        public object Parent => new Range(_sheet, new List<CellRect> { new CellRect(_cell.Row, _cell.Col, _cell.Row, _cell.Col) });

        /// <summary>Returns the text; with Text given, replaces it (or inserts it at Start).</summary>
        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            if (Text is string s)
            {
                if (Start == null || Start == Type.Missing)
                    _text = s;
                else
                {
                    int at = Math.Max(0, Math.Min(_text.Length, Convert.ToInt32(Start) - 1));
                    bool overwrite = Overwrite is bool o && o;
                    _text = _text.Substring(0, at) + s + (overwrite ? _text.Substring(Math.Min(_text.Length, at + s.Length)) : _text.Substring(at));
                }
                _sheet.Workbook.Saved = false;
            }
            return _text;
        }

        public void Delete()
        {
            if (ReferenceEquals(_cell.Comment, this))
                _cell.Comment = null;
            _sheet.Workbook.Saved = false;
        }
    }

    /// <summary>Per-cell format values kept under a key; reads come from the first cell.</summary>
    public abstract class FormatPart
    {
        private readonly Range _range;
        private readonly string _prefix;
        internal FormatPart(Range range, string prefix) { _range = range; _prefix = prefix; }
        protected object Get(string key, object fallback) => _range.GetStyle(_prefix + key, fallback);
        protected void Set(string key, object value) => _range.SetStyle(_prefix + key, value);
    }

    public class Font : FormatPart
    {
        internal Font(Range range) : base(range, "Font.") { }
        public object Bold { get => Get("Bold", false); set => Set("Bold", value); }
        /// <summary>OLE BGR colour as a double.</summary>
        public object Color { get => Get("Color", 0d); set => Set("Color", Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
    }

    public class Interior : FormatPart
    {
        internal Interior(Range range) : base(range, "Interior.") { }

        /// <summary>OLE BGR colour as a double; white (16777215) when there is no fill.</summary>
        public object Color
        {
            get => Get("Color", 16777215d);
            set { Set("Color", Convert.ToDouble(value, CultureInfo.InvariantCulture)); Set("ColorIndex", null); }
        }

        public object ColorIndex
        {
            get => Get("Color", null) == null ? (object)(int)XlColorIndex.xlColorIndexNone : Get("ColorIndex", 0);
            set
            {
                if (value != null && Convert.ToInt32(value, CultureInfo.InvariantCulture) == (int)XlColorIndex.xlColorIndexNone)
                    Set("Color", null);
                Set("ColorIndex", value);
            }
        }
    }

    public class Hyperlinks : IEnumerable
    {
        private readonly Range _range;
        internal Hyperlinks(Range range) { _range = range; }
        private IEnumerable<Cell> Linked => _range.StoredCells().Where(c => c.Style != null && c.Style.ContainsKey("Hyperlink"));
        public int Count => Linked.Count();
        public void Delete() { foreach (Cell c in Linked.ToList()) c.Style.Remove("Hyperlink"); }
        /// <summary>
        /// Enumeration yields the raw stored values, not the Hyperlink objects that Excel's
        /// Hyperlinks collection gives.
        /// </summary>
        public IEnumerator GetEnumerator() => Linked.Select(c => c.Style["Hyperlink"]).ToList().GetEnumerator();
    }
}
