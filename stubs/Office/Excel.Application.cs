// Stand-in for Microsoft Excel's object model (Microsoft.Office.Interop.Excel): a plain in-memory
// Application / Workbooks / Workbook / Worksheets model with the members the add-in calls. It is not
// Excel: no recalculation engine, no rendering, no COM. A host program creates `new Application()`,
// opens or adds workbooks and drives selection and edits through the same members the add-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }
    public enum XlDeleteShiftDirection { xlShiftToLeft = -4159, xlShiftUp = -4162 }
    public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignGeneral = 1, xlHAlignLeft = -4131, xlHAlignRight = -4152 }
    public enum XlVAlign { xlVAlignBottom = -4107, xlVAlignCenter = -4108, xlVAlignTop = -4160 }
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlSheetVisibility { xlSheetHidden = 0, xlSheetVeryHidden = 2, xlSheetVisible = -1 }
    public enum XlSpecialCellsValue { xlNumbers = 1, xlTextValues = 2, xlLogical = 4, xlErrors = 16 }

    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_SheetBeforeDeleteEventHandler(object Sh);
    public delegate void AppEvents_NewWorkbookEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookDeactivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookNewSheetEventHandler(Workbook Wb, object Sh);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookAfterSaveEventHandler(Workbook Wb, bool Success);
    public delegate void AppEvents_WindowActivateEventHandler(Workbook Wb, Window Wn);

    /// <summary>The Application event source the add-in subscribes to.</summary>
    public interface AppEvents_Event
    {
        event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        event AppEvents_SheetChangeEventHandler SheetChange;
        event AppEvents_SheetActivateEventHandler SheetActivate;
        event AppEvents_SheetBeforeDeleteEventHandler SheetBeforeDelete;
        event AppEvents_NewWorkbookEventHandler NewWorkbook;
        event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        event AppEvents_WorkbookNewSheetEventHandler WorkbookNewSheet;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        event AppEvents_WindowActivateEventHandler WindowActivate;
    }

    public class Application : AppEvents_Event
    {
        private static int _nextHwnd = 0x10000;
        private Workbook _activeWorkbook;

        public Application()
        {
            Workbooks = new Workbooks(this);
            WorksheetFunction = new WorksheetFunction();
            CommandBars = new Microsoft.Office.Core.CommandBars();
            Hwnd = NextHwnd();
        }

        internal static int NextHwnd() => System.Threading.Interlocked.Add(ref _nextHwnd, 16);

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_SheetBeforeDeleteEventHandler SheetBeforeDelete;
        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        public event AppEvents_WorkbookNewSheetEventHandler WorkbookNewSheet;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_WindowActivateEventHandler WindowActivate;

        public Workbooks Workbooks { get; }
        public WorksheetFunction WorksheetFunction { get; }
        public Microsoft.Office.Core.CommandBars CommandBars { get; }
        /// <summary>Called with a new workbook before any event about it, as its window exists in Excel by then.</summary>
        internal Action<Workbook> WindowCreated;
        /// <summary>A made-up window id; a host window may put its own handle here.</summary>
        public int Hwnd { get; set; }
        /// <summary>
        /// UserName starts as the operating system account name, whereas Excel's UserName is the
        /// name set in the Office options.
        /// </summary>
        public string UserName { get; set; } = Environment.UserName;
        /// <summary>
        /// The code in this file only stores Calculation, ScreenUpdating and DisplayAlerts and
        /// never reads them, whereas in Excel they switch recalculation, screen redrawing and
        /// prompts.
        /// </summary>
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public bool ScreenUpdating { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;

        public Workbook ActiveWorkbook => _activeWorkbook;
        public object ActiveSheet => _activeWorkbook?.ActiveSheet;
        public Window ActiveWindow => _activeWorkbook?.Window;
        public object Selection => (_activeWorkbook?.ActiveSheet as Worksheet)?.SelectionRange;
        public Range ActiveCell => (_activeWorkbook?.ActiveSheet as Worksheet)?.ActiveCellRange;

        /// <summary>Resolves `A1`, `A1:C5`, `Sheet2!A1:C5` or `'My Sheet'!B4` (the active sheet when unqualified).</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            string text = Cell1 as string;
            if (Cell1 is Range r1)
                return Cell2 is Range r2 ? r1.Worksheet.get_Range(r1, r2) : r1;
            if (text == null)
                throw new ArgumentException("Cell1");
            Worksheet sheet = ActiveSheet as Worksheet;
            string local = text.TrimStart('=');
            int bang = local.LastIndexOf('!');
            if (bang > 0)
            {
                string sheetName = RangeAddress.UnquoteSheetName(local.Substring(0, bang));
                sheet = _activeWorkbook?.FindSheet(sheetName)
                    ?? Workbooks.Cast<Workbook>().Select(w => w.FindSheet(sheetName)).FirstOrDefault(s => s != null);
                local = local.Substring(bang + 1);
            }
            if (sheet == null)
                throw new ArgumentException("No sheet for range " + text);
            return sheet.get_Range(local, Cell2);
        }

        public Range Intersect(Range Arg1, Range Arg2, params object[] more)
        {
            Range result = Range.IntersectOf(Arg1, Arg2);
            foreach (Range next in (more ?? new object[0]).OfType<Range>())
                result = result == null ? null : Range.IntersectOf(result, next);
            return result;
        }

        public void Quit()
        {
            // Every open workbook is closed without saving and without a prompt, whatever its
            // Saved flag. Excel, with DisplayAlerts on, asks about unsaved workbooks before
            // quitting.
            foreach (Workbook wb in Workbooks.Cast<Workbook>().ToList())
                wb.Close(false);
        }

        internal bool Raising => EnableEvents;

        internal void SetActiveWorkbook(Workbook workbook)
        {
            if (ReferenceEquals(_activeWorkbook, workbook))
                return;
            Workbook previous = _activeWorkbook;
            _activeWorkbook = workbook;
            if (!Raising)
                return;
            if (previous != null && Workbooks.Contains(previous))
                WorkbookDeactivate?.Invoke(previous);
            if (workbook != null)
            {
                WorkbookActivate?.Invoke(workbook);
                WindowActivate?.Invoke(workbook, workbook.Window);
            }
        }

        internal void ForgetWorkbook(Workbook workbook)
        {
            if (!ReferenceEquals(_activeWorkbook, workbook))
                return;
            if (Raising)
                WorkbookDeactivate?.Invoke(workbook);
            _activeWorkbook = null;
            Workbook next = Workbooks.Cast<Workbook>().LastOrDefault();
            if (next != null)
                SetActiveWorkbook(next);
        }

        internal void RaiseSelectionChange(Worksheet sheet, Range target) { if (Raising) SheetSelectionChange?.Invoke(sheet, target); }
        internal void RaiseSheetChange(Worksheet sheet, Range target) { if (Raising) SheetChange?.Invoke(sheet, target); }
        internal void RaiseSheetActivate(Worksheet sheet) { if (Raising) SheetActivate?.Invoke(sheet); }
        internal void RaiseSheetBeforeDelete(Worksheet sheet) { if (Raising) SheetBeforeDelete?.Invoke(sheet); }
        internal void RaiseNewWorkbook(Workbook wb) { if (Raising) NewWorkbook?.Invoke(wb); }
        internal void RaiseWorkbookOpen(Workbook wb) { if (Raising) WorkbookOpen?.Invoke(wb); }
        internal void RaiseNewSheet(Workbook wb, Worksheet sheet) { if (Raising) WorkbookNewSheet?.Invoke(wb, sheet); }

        internal bool RaiseBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (Raising)
                WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }

        internal bool RaiseBeforeSave(Workbook wb, bool saveAsUi)
        {
            bool cancel = false;
            if (Raising)
                WorkbookBeforeSave?.Invoke(wb, saveAsUi, ref cancel);
            return cancel;
        }

        internal void RaiseAfterSave(Workbook wb, bool success) { if (Raising) WorkbookAfterSave?.Invoke(wb, success); }
    }

    public class Workbooks : IEnumerable
    {
        private readonly List<Workbook> _items = new List<Workbook>();
        private int _newCounter;

        internal Workbooks(Application application) { Application = application; }

        public Application Application { get; }
        public int Count => _items.Count;

        public Workbook this[object Index]
        {
            get
            {
                if (Index is string name)
                    return _items.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("No workbook named " + name);
                return _items[Convert.ToInt32(Index) - 1];
            }
        }

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();

        internal bool Contains(Workbook wb) => _items.Contains(wb);
        internal void Remove(Workbook wb) => _items.Remove(wb);

        /// <summary>A new workbook "BookN" with one sheet; raises NewWorkbook and activates it.</summary>
        public Workbook Add(object Template = null)
        {
            // Template is ignored, so the workbook always starts with the one default sheet. Excel
            // builds a new workbook from the template file or sheet type it is given.
            var wb = new Workbook(Application, "Book" + (++_newCounter));
            wb.AddSheetInternal(null, null);
            _items.Add(wb);
            Application.WindowCreated?.Invoke(wb);
            Application.RaiseNewWorkbook(wb);
            Application.SetActiveWorkbook(wb);
            return wb;
        }

        /// <summary>Reads a real .xlsx/.xlsm; raises WorkbookOpen and activates it.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
            object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
            object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            // Only Filename is used: ReadOnly, Password, UpdateLinks, CorruptLoad and the other
            // arguments have no effect here, unlike in Excel.
            string full = System.IO.Path.GetFullPath(Filename);
            Workbook existing = _items.FirstOrDefault(w => string.Equals(w.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Activate();
                return existing;
            }
            var wb = new Workbook(Application, System.IO.Path.GetFileName(full));
            bool events = Application.EnableEvents;
            Application.EnableEvents = false;
            try { XlsxIO.Load(wb, full); }
            finally { Application.EnableEvents = events; }
            wb.SetPath(full);
            wb.Saved = true;
            _items.Add(wb);
            Application.WindowCreated?.Invoke(wb);
            // As in Excel, the opened workbook is already the active one when WorkbookOpen is raised.
            Application.SetActiveWorkbook(wb);
            Application.RaiseWorkbookOpen(wb);
            return wb;
        }
    }

    public interface _Workbook
    {
        string Name { get; }
        string FullName { get; }
        Sheets Worksheets { get; }
        void Activate();
    }

    public class Workbook : _Workbook
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();
        private int _codeNameCounter;
        private int _sheetNameCounter;
        private object _activeSheet;

        internal Workbook(Application application, string name)
        {
            Application = application;
            Name = name;
            FullName = name;
            Path = string.Empty;
            Worksheets = new Sheets(this);
            Names = new Names(this);
            CustomXMLParts = new Microsoft.Office.Core.CustomXMLParts();
            Window = new Window(this);
        }

        public Application Application { get; }
        public object Parent => Application;
        public string Name { get; private set; }
        public string FullName { get; private set; }
        public string Path { get; private set; }
        public bool Saved { get; set; }
        public Sheets Worksheets { get; }
        public Sheets Sheets => Worksheets;
        public Names Names { get; }
        public Microsoft.Office.Core.CustomXMLParts CustomXMLParts { get; }
        public Window Window { get; }
        public object ActiveSheet => _activeSheet;

        internal List<Worksheet> SheetList => _sheets;

        public void Activate() => Application.SetActiveWorkbook(this);

        internal Worksheet FindSheet(string name) =>
            _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        internal void SetPath(string fullPath)
        {
            FullName = fullPath;
            Name = System.IO.Path.GetFileName(fullPath);
            Path = System.IO.Path.GetDirectoryName(fullPath) ?? string.Empty;
        }

        internal Worksheet AddSheetInternal(string name, string codeName, int? index = null)
        {
            if (name == null)
            {
                do { name = "Sheet" + (++_sheetNameCounter); } while (FindSheet(name) != null);
            }
            if (codeName == null)
            {
                do { codeName = "Sheet" + (++_codeNameCounter); } while (_sheets.Any(s => s.CodeName == codeName));
            }
            var sheet = new Worksheet(this, name, codeName);
            if (index.HasValue)
                _sheets.Insert(Math.Max(0, Math.Min(index.Value, _sheets.Count)), sheet);
            else
                _sheets.Add(sheet);
            if (_activeSheet == null)
                _activeSheet = sheet;
            return sheet;
        }

        internal void SetActiveSheetRaw(Worksheet sheet) => _activeSheet = sheet;

        internal void SetActiveSheet(Worksheet sheet)
        {
            if (!ReferenceEquals(Application.ActiveWorkbook, this))
                Application.SetActiveWorkbook(this);
            if (ReferenceEquals(_activeSheet, sheet))
                return;
            _activeSheet = sheet;
            Application.RaiseSheetActivate(sheet);
        }

        internal void RemoveSheet(Worksheet sheet)
        {
            int index = _sheets.IndexOf(sheet);
            _sheets.Remove(sheet);
            Names.DropSheet(sheet);
            if (ReferenceEquals(_activeSheet, sheet))
            {
                _activeSheet = null;
                Worksheet next = _sheets.Skip(Math.Max(0, index - 1)).Concat(_sheets)
                    .FirstOrDefault(s => s.Visible == XlSheetVisibility.xlSheetVisible);
                if (next != null)
                    SetActiveSheet(next);
            }
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(Path))
                throw new InvalidOperationException("Workbook has never been saved; use SaveAs.");
            SaveTo(FullName, false);
        }

        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null,
            object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null,
            object AccessMode = null, object ConflictResolution = null, object AddToMru = null,
            object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            // Only Filename is read: FileFormat, Password, CreateBackup, AccessMode and the other
            // arguments are ignored, whereas Excel applies them to the saved file.
            string target = Filename as string;
            if (string.IsNullOrWhiteSpace(target))
                target = FullName;
            SaveTo(System.IO.Path.GetFullPath(target), true);
        }

        /// <summary>The user's Save As (the host window's File menu): as in Excel, BeforeSave says SaveAsUI.</summary>
        internal void SaveAsFromUi(string path) => SaveTo(System.IO.Path.GetFullPath(path), true, true);

        private void SaveTo(string fullPath, bool saveAs, bool saveAsUi = false)
        {
            if (Application.RaiseBeforeSave(this, saveAsUi))
                return;
            bool ok = false;
            try
            {
                XlsxIO.Save(this, fullPath);
                if (saveAs)
                    SetPath(fullPath);
                Saved = true;
                ok = true;
            }
            finally
            {
                Application.RaiseAfterSave(this, ok);
            }
        }

        /// <summary>Raises WorkbookBeforeClose; unless cancelled, saves when asked and removes the workbook.</summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (Application.RaiseBeforeClose(this))
                return;
            // With SaveChanges omitted, nothing is saved and no prompt appears. In that case Excel
            // asks the user about unsaved changes when alerts are on.
            if (SaveChanges is bool save && save)
            {
                if (Filename is string f && !string.IsNullOrWhiteSpace(f))
                    SaveAs(f);
                else
                    Save();
            }
            Application.Workbooks.Remove(this);
            Application.ForgetWorkbook(this);
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _workbook;

        internal Sheets(Workbook workbook) { _workbook = workbook; }

        public int Count => _workbook.SheetList.Count;
        public object Parent => _workbook;

        /// <summary>1-based index or sheet name; throws when there is no such sheet, as Excel does.</summary>
        public object this[object Index]
        {
            get
            {
                if (Index is string name)
                    return _workbook.FindSheet(name) ?? throw new ArgumentException("No sheet named " + name);
                return _workbook.SheetList[Convert.ToInt32(Index) - 1];
            }
        }

        public IEnumerator GetEnumerator() => _workbook.SheetList.ToList().GetEnumerator();

        /// <summary>Adds a sheet (before the active sheet unless Before/After say otherwise), raises
        /// WorkbookNewSheet and activates it.</summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Count and Type are ignored, so each call adds exactly one worksheet, whereas Excel
            // adds Count sheets of the given type.
            int index;
            if (After is Worksheet after)
                index = _workbook.SheetList.IndexOf(after) + 1;
            else if (Before is Worksheet before)
                index = _workbook.SheetList.IndexOf(before);
            else
                index = Math.Max(0, _workbook.SheetList.IndexOf(_workbook.ActiveSheet as Worksheet));
            Worksheet sheet = _workbook.AddSheetInternal(null, null, index);
            _workbook.Saved = false;
            _workbook.Application.RaiseNewSheet(_workbook, sheet);
            _workbook.SetActiveSheet(sheet);
            return sheet;
        }
    }

    public class Window
    {
        internal Window(Workbook workbook)
        {
            Parent = workbook;
            Hwnd = Control.Handle.ToInt32();
        }

        /// <summary>As in Excel, the window's handle is final from the start: that of a hidden control,
        /// which a host window takes in, so a form shown with this Hwnd as owner is owned by the host window.</summary>
        public int Hwnd { get; }
        internal System.Windows.Forms.Control Control { get; } = new System.Windows.Forms.Control { Visible = false };
        public object Parent { get; }
    }

    public class WorksheetFunction
    {
        /// <summary>Number of non-empty cells in the given ranges or values.</summary>
        public double CountA(object Arg1, params object[] more)
        {
            double count = 0;
            foreach (object arg in new[] { Arg1 }.Concat(more ?? new object[0]))
            {
                if (arg is Range r)
                    count += r.CellsWithContent().Count();
                else if (arg != null && arg != System.Type.Missing)
                    count++;
            }
            return count;
        }
    }

    public class Names : IEnumerable
    {
        private readonly Workbook _workbook;
        private readonly List<DefinedName> _items = new List<DefinedName>();

        internal Names(Workbook workbook) { _workbook = workbook; }

        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();

        /// <summary>Adds or replaces a workbook-level name; RefersTo is a formula like `='Sheet'!$B$4`.</summary>
        public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null,
            object ShortcutKey = null, object Category = null, object NameLocal = null, object RefersToLocal = null,
            object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null)
        {
            // Only Name, NameLocal, RefersTo, RefersToLocal and Visible are read. MacroType,
            // ShortcutKey, Category and the R1C1 forms are ignored, so a name given only through
            // RefersToR1C1 gets an empty formula, where Excel would take the R1C1 text.
            string name = Convert.ToString(Name ?? NameLocal);
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Name");
            object target = RefersTo ?? RefersToLocal;
            string refersTo = target is Range range
                ? "=" + RangeAddress.QuoteSheetName(range.Worksheet.Name) + "!" + range.get_Address(true, true)
                : Convert.ToString(target);
            _items.RemoveAll(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            var created = new DefinedName(_workbook, name, refersTo) { Visible = !(Visible is bool b) || b };
            _items.Add(created);
            _workbook.Saved = false;
            return created;
        }

        /// <summary>Finds a name by text or 1-based index; throws when missing, as Excel does.</summary>
        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            // RefersTo is ignored, so a name cannot be looked up by its formula as Excel allows;
            // only the name text or the 1-based index finds it.
            object key = Index ?? IndexLocal;
            if (key is string s)
                return _items.FirstOrDefault(n => string.Equals(n.Name, s, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("No name " + s);
            return _items[Convert.ToInt32(key) - 1];
        }

        internal void Remove(DefinedName name) => _items.Remove(name);

        internal void DropSheet(Worksheet sheet)
        {
            foreach (DefinedName n in _items.Where(n => ReferenceEquals(n.Sheet, sheet)))
                n.MarkBroken();
        }

        internal void ShiftUp(Worksheet sheet, int firstRow, int lastRow, int firstCol, int lastCol)
        {
            foreach (DefinedName n in _items)
                n.ShiftUp(sheet, firstRow, lastRow, firstCol, lastCol);
        }
    }

    /// <summary>A workbook-level defined name.</summary>
    public interface Name
    {
        string Name { get; }
        bool Visible { get; set; }
        object Parent { get; }
        object RefersTo { get; set; }
        Range RefersToRange { get; }
        void Delete();
    }

    internal sealed class DefinedName : Name
    {
        private readonly Workbook _workbook;
        private string _refersTo;

        internal DefinedName(Workbook workbook, string name, string refersTo)
        {
            _workbook = workbook;
            NameText = name;
            SetRefersTo(refersTo);
        }

        private string NameText { get; }
        public string Name => NameText;
        public bool Visible { get; set; } = true;
        public object Parent => _workbook;

        internal Worksheet Sheet { get; private set; }
        internal CellRect? Target { get; private set; }

        public object RefersTo
        {
            get
            {
                if (Sheet != null && Target.HasValue)
                    return "=" + RangeAddress.QuoteSheetName(Sheet.Name) + "!" + RangeAddress.Format(Target.Value, true, true);
                return _refersTo;
            }
            set => SetRefersTo(Convert.ToString(value));
        }

        /// <summary>The range the name points at; throws when it does not point at cells.</summary>
        public Range RefersToRange
        {
            get
            {
                if (Sheet == null || !Target.HasValue || !_workbook.SheetList.Contains(Sheet))
                    throw new InvalidOperationException("Name does not refer to a range.");
                return new Range(Sheet, new List<CellRect> { Target.Value });
            }
        }

        public void Delete() => _workbook.Names.Remove(this);

        private void SetRefersTo(string refersTo)
        {
            _refersTo = refersTo ?? string.Empty;
            Sheet = null;
            Target = null;
            string text = _refersTo.TrimStart('=');
            int bang = text.LastIndexOf('!');
            if (bang <= 0)
                return;
            Worksheet sheet = _workbook.FindSheet(RangeAddress.UnquoteSheetName(text.Substring(0, bang)));
            if (sheet != null && RangeAddress.TryParseArea(text.Substring(bang + 1), out CellRect rect))
            {
                Sheet = sheet;
                Target = rect;
            }
        }

        internal void MarkBroken()
        {
            _refersTo = "=#REF!";
            Sheet = null;
            Target = null;
        }

        internal void ShiftUp(Worksheet sheet, int firstRow, int lastRow, int firstCol, int lastCol)
        {
            if (!ReferenceEquals(Sheet, sheet) || !Target.HasValue)
                return;
            CellRect t = Target.Value;
            if (t.C1 < firstCol || t.C2 > lastCol)
                return;
            int height = lastRow - firstRow + 1;
            if (t.R1 >= firstRow && t.R2 <= lastRow)
                MarkBroken();
            else if (t.R1 > lastRow)
                Target = new CellRect(t.R1 - height, t.C1, t.R2 - height, t.C2);
        }
    }
}
