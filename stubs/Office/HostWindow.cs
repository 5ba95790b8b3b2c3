// Stand-in for Excel's main window: a plain WinForms form over the Excel stand-in, kept plain. It
// shows the add-in's ribbon tabs (buttons, toggle buttons, split buttons), the active sheet as a
// grid, the sheet tabs, the add-in's custom task panes docked at the side and the cell context menu
// (CommandBars["Cell"]). Clicks, selections, edits, sheet tabs and File Open/Save go through the
// stand-in's own members (PerformClick, Range.Select, Range.Formula, Worksheet.Activate,
// Workbooks.Open, Save/SaveAs), so the add-in's handlers run as they would under Excel.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Tools.Ribbon;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class HostWindow : Form
    {
        private const int GroupTop = 16, GroupInner = 72;
        private readonly Excel.Application _app;
        private readonly ApplicationFactory _factory;
        private readonly TabControl _ribbonTabs = new TabControl { Dock = DockStyle.Top, Height = 142 };
        private readonly List<Action> _ribbonUpdates = new List<Action>();
        private readonly DataGridView _grid = new DataGridView();
        private readonly ToolStrip _sheetTabs = new ToolStrip { Dock = DockStyle.Bottom, GripStyle = ToolStripGripStyle.Hidden };
        private readonly Panel _body = new Panel { Dock = DockStyle.Fill };
        private readonly Dictionary<CustomTaskPane, Control[]> _panes = new Dictionary<CustomTaskPane, Control[]>();
        private readonly ContextMenuStrip _cellMenu = new ContextMenuStrip();
        private readonly ToolTip _tips = new ToolTip();
        /// <summary>
        /// The window picks up the active workbook, sheet, sheet tabs and add-in selection by
        /// polling every half second. A change the add-in makes outside the window's own actions
        /// can therefore show up to that late, where Excel shows it at once.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 500 };
        private System.Drawing.Font _bold;
        private Excel.Worksheet _sheet;
        private string _tabsKey, _shownSelection;
        private bool _selectionPending, _showingSelection;
        private int _editRow = -1, _editCol = -1;

        /// <summary>The window for an add-in started with AddInBase.Start on an ApplicationFactory.</summary>
        public HostWindow(AddInBase addIn)
        {
            _factory = (ApplicationFactory)addIn.HostFactory;
            _app = _factory.Application;
            Text = "Excel";
            Size = new Size(1280, 820);

            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&New", null, (s, e) => { _app.Workbooks.Add(); SyncView(); });
            file.DropDownItems.Add("&Open...", null, (s, e) => OpenWorkbook());
            file.DropDownItems.Add("&Save", null, (s, e) => SaveWorkbook(_app.ActiveWorkbook, false));
            file.DropDownItems.Add("Save &As...", null, (s, e) => SaveWorkbook(_app.ActiveWorkbook, true));
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            var windows = new ToolStripMenuItem("&Window");
            windows.DropDownItems.Add("-");
            windows.DropDownOpening += (s, e) =>
            {
                windows.DropDownItems.Clear();
                foreach (Excel.Workbook wb in _app.Workbooks)
                    windows.DropDownItems.Add(new ToolStripMenuItem(wb.Name, null, (s2, e2) => { wb.Activate(); SyncView(); })
                    { Checked = ReferenceEquals(wb, _app.ActiveWorkbook) });
            };
            var menu = new MenuStrip { Dock = DockStyle.Top };
            menu.Items.AddRange(new ToolStripItem[] { file, windows });

            SetUpGrid();
            var sheetArea = new Panel { Dock = DockStyle.Fill };
            sheetArea.Controls.Add(_grid);
            sheetArea.Controls.Add(_sheetTabs);
            _body.Controls.Add(sheetArea);
            Controls.Add(_body);
            Controls.Add(_ribbonTabs);
            Controls.Add(menu);
            MainMenuStrip = menu;

            foreach (RibbonBase ribbon in addIn.Ribbons.OfType<RibbonBase>())
            {
                ribbon.Invalidated += (s, e) => OnUi(() => { _ribbonUpdates.ForEach(a => a()); LayOutRibbon(); });
                foreach (RibbonTab tab in ribbon.Tabs.Where(t => t.Visible))
                {
                    var page = new TabPage(tab.Label ?? tab.Name) { AutoScroll = true };
                    foreach (RibbonGroup group in tab.Groups)
                        page.Controls.Add(BuildGroup(group));
                    _ribbonTabs.TabPages.Add(page);
                }
            }
            LayOutRibbon();

            _body.Resize += (s, e) => _panes.Keys.ToList().ForEach(ShowPane);
            CustomTaskPaneCollection panes = _factory.CustomTaskPanes;
            if (panes != null)
            {
                panes.PaneAdded += (s, e) => OnUi(() => AddPane(e.Pane));
                panes.PaneRemoved += (s, e) => OnUi(() => RemovePane(e.Pane));
                foreach (CustomTaskPane pane in panes)
                    AddPane(pane);
            }

            _app.WindowCreated += wb => OnUi(AdoptWindows);
            _app.SheetChange += (sh, target) => OnUi(() => { if (ReferenceEquals(sh, _sheet)) { Grow(_sheet.UsedRange); _grid.Invalidate(); } });
            _timer.Tick += (s, e) => SyncView();
            _timer.Start();
            SyncView();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _app.Hwnd = Handle.ToInt32();
            AdoptWindows();
        }

        /// <summary>Takes each workbook window's hidden control in as a child of this window, so a
        /// form the add-in shows with that window's Hwnd as owner is owned by this window.</summary>
        private void AdoptWindows()
        {
            foreach (Excel.Workbook wb in _app.Workbooks)
                if (IsHandleCreated && wb.Window != null && wb.Window.Control.Parent == null)
                    Controls.Add(wb.Window.Control);
        }

        /// <summary>Closes every workbook as Excel does on exit (WorkbookBeforeClose, a save prompt);
        /// a cancelled close keeps the window open.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            foreach (Excel.Workbook wb in _app.Workbooks)
            {
                if (!wb.Saved)
                {
                    DialogResult answer = MessageBox.Show(this, "Save changes to " + wb.Name + "?", "Excel",
                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (answer == DialogResult.Cancel || answer == DialogResult.Yes && !SaveWorkbook(wb, false))
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                wb.Close(false);
                if (_app.Workbooks.Cast<Excel.Workbook>().Contains(wb))
                {
                    e.Cancel = true;
                    SyncView();
                    return;
                }
            }
            _timer.Stop();
            base.OnFormClosing(e);
        }

        private void OnUi(Action action)
        {
            if (IsDisposed || Disposing)
                return;
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        // ---- ribbon ----

        private Control BuildGroup(RibbonGroup group)
        {
            var box = new GroupBox { Tag = group };
            foreach (RibbonControl item in group.Items)
                box.Controls.Add(BuildControl(item));
            Watch(group, () => { box.Text = group.Label; box.Visible = group.Visible; });
            return box;
        }

        private Control BuildControl(RibbonControl rc)
        {
            ButtonBase button = rc is RibbonToggleButton
                ? new CheckBox { Appearance = Appearance.Button, AutoCheck = false, TextAlign = ContentAlignment.MiddleCenter }
                : (ButtonBase)new Button();
            button.Tag = rc;
            button.ImageAlign = ContentAlignment.MiddleCenter;
            if (rc is RibbonSplitButton split)
                button.MouseClick += (s, e) =>
                {
                    if (e.X >= button.Width - 18)
                        ShowSplitItems(split, button);
                    else
                        split.PerformClick();
                };
            else
                button.Click += (s, e) => rc.PerformClick();
            Watch(rc, () =>
            {
                bool large = rc.ControlSize == RibbonControlSize.RibbonControlSizeLarge;
                // The label shows even where ShowLabel is off: the add-in's missing art is blank here.
                button.Text = rc.Label + (rc is RibbonSplitButton ? " \u25BE" : "");
                Image old = button.Image;
                button.Image = Scaled(rc.Image, large ? 32 : 16);
                old?.Dispose();
                button.TextImageRelation = large ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText;
                button.Enabled = rc.Enabled;
                button.Visible = rc.Visible;
                if (button is CheckBox box)
                {
                    box.Checked = ((RibbonToggleButton)rc).Checked;
                    box.BackColor = box.Checked ? Color.FromArgb(198, 217, 240) : SystemColors.Control;
                }
                _tips.SetToolTip(button, rc.SuperTip ?? rc.ScreenTip);
            });
            return button;
        }

        private void Watch(RibbonControl rc, Action update)
        {
            update();
            _ribbonUpdates.Add(update);
            rc.PropertyChanged += (s, e) => OnUi(() => { update(); LayOutRibbon(); });
        }

        private void ShowSplitItems(RibbonSplitButton split, Control button)
        {
            var items = new ContextMenuStrip();
            foreach (RibbonControl item in split.Items.Where(i => i.Visible))
                items.Items.Add(new ToolStripMenuItem(item.Label, Scaled(item.Image, 16), (s, e) => item.PerformClick())
                {
                    Enabled = item.Enabled,
                    Checked = item is RibbonToggleButton t && t.Checked,
                });
            items.Show(button, new Point(0, button.Height));
        }

        private static Image Scaled(Image image, int size)
        {
            if (image == null)
                return null;
            try { return new Bitmap(image, size, size); }
            catch (ArgumentException) { return null; }
        }

        /// <summary>Lays the groups out side by side: a large control takes a column, regular ones stack in threes.</summary>
        private void LayOutRibbon()
        {
            foreach (TabPage page in _ribbonTabs.TabPages)
            {
                int x = 2;
                foreach (GroupBox box in page.Controls.OfType<GroupBox>())
                {
                    if (!((RibbonGroup)box.Tag).Visible)
                        continue;
                    int cx = 6, cy = GroupTop, column = 0;
                    foreach (Control c in box.Controls)
                    {
                        var rc = (RibbonControl)c.Tag;
                        if (!rc.Visible)
                            continue;
                        bool large = rc.ControlSize == RibbonControlSize.RibbonControlSizeLarge;
                        Size size = c.GetPreferredSize(Size.Empty);
                        int height = large ? GroupInner : Math.Min(size.Height, GroupInner / 3);
                        if (large || cy + height > GroupTop + GroupInner)
                        {
                            cx += column;
                            column = 0;
                            cy = GroupTop;
                        }
                        c.Bounds = new Rectangle(cx, cy, large ? Math.Max(48, Math.Min(size.Width, 64)) : size.Width, height);
                        column = Math.Max(column, c.Width + 2);
                        cy += height;
                    }
                    int width = Math.Max(cx + column + 4, TextRenderer.MeasureText(box.Text ?? "", box.Font).Width + 16);
                    box.Bounds = new Rectangle(x - page.HorizontalScroll.Value, 0, width, GroupTop + GroupInner + 6);
                    x += width + 4;
                }
            }
        }

        // ---- task panes ----

        private void AddPane(CustomTaskPane pane)
        {
            if (_panes.ContainsKey(pane))
                return;
            var title = new Label { Text = pane.Title, Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
            var close = new Button { Text = "\u00D7", Dock = DockStyle.Right, Width = 24, FlatStyle = FlatStyle.Flat };
            close.Click += (s, e) => pane.Visible = false;
            title.Controls.Add(close);
            var host = new Panel();
            pane.Control.Dock = DockStyle.Fill;
            host.Controls.Add(pane.Control);
            host.Controls.Add(title);
            var splitter = new Splitter();
            splitter.SplitterMoved += (s, e) =>
            {
                if (host.Dock == DockStyle.Left || host.Dock == DockStyle.Right) pane.Width = host.Width; else pane.Height = host.Height;
            };
            _body.Controls.Add(splitter);
            _body.Controls.Add(host);
            _panes[pane] = new Control[] { host, splitter };
            EventHandler changed = (s, e) => OnUi(() => ShowPane(pane));
            pane.VisibleChanged += changed;
            pane.SizeChanged += changed;
            pane.DockPositionChanged += changed;
            ShowPane(pane);
        }

        private void ShowPane(CustomTaskPane pane)
        {
            if (!_panes.TryGetValue(pane, out Control[] parts))
                return;
            Control host = parts[0];
            switch (pane.DockPosition)
            {
                case MsoCTPDockPosition.msoCTPDockPositionLeft: host.Dock = DockStyle.Left; break;
                case MsoCTPDockPosition.msoCTPDockPositionTop: host.Dock = DockStyle.Top; break;
                case MsoCTPDockPosition.msoCTPDockPositionBottom: host.Dock = DockStyle.Bottom; break;
                default: host.Dock = DockStyle.Right; break;
            }
            parts[1].Dock = host.Dock;
            // As in Excel, a pane gets no more room than the window leaves beside the sheet.
            if (host.Dock == DockStyle.Left || host.Dock == DockStyle.Right)
                host.Width = Math.Max(50, Math.Min(pane.Width, _body.ClientSize.Width - 250));
            else
                host.Height = Math.Max(50, Math.Min(pane.Height, _body.ClientSize.Height - 150));
            // A pane made for one workbook window shows only while that window is active.
            bool visible = pane.Visible && (pane.Window == null || ReferenceEquals(pane.Window, _app.ActiveWindow));
            host.Visible = parts[1].Visible = visible;
        }

        private void RemovePane(CustomTaskPane pane)
        {
            if (!_panes.TryGetValue(pane, out Control[] parts))
                return;
            _panes.Remove(pane);
            parts[0].Controls.Remove(pane.Control);
            foreach (Control c in parts)
            {
                _body.Controls.Remove(c);
                c.Dispose();
            }
        }

        // ---- sheet grid ----

        private void SetUpGrid()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.VirtualMode = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            _grid.RowHeadersWidth = 56;
            _grid.ShowCellToolTips = false;
            _grid.BackgroundColor = SystemColors.Window;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(198, 217, 240);
            _grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            _bold = new System.Drawing.Font(_grid.Font, FontStyle.Bold);
            // The grid starts at 200 rows and 30 columns and grows only past the used range (plus
            // 20 rows and 2 columns), unlike Excel, whose sheet always shows 1,048,576 rows by
            // 16,384 columns to scroll through.
            Grow(200, 30);

            _grid.CellValueNeeded += (s, e) =>
            {
                Excel.Cell cell = _sheet?.GetCell(e.RowIndex + 1, e.ColumnIndex + 1, false);
                if (cell == null)
                    return;
                Excel.Range range = CellRange(e.RowIndex, e.ColumnIndex);
                e.Value = e.RowIndex == _editRow && e.ColumnIndex == _editCol ? range.Formula : range.Text;
            };
            _grid.CellBeginEdit += (s, e) => { _editRow = e.RowIndex; _editCol = e.ColumnIndex; };
            _grid.CellEndEdit += (s, e) => { _editRow = _editCol = -1; };
            // An edit writes through Range.Formula (numbers parsed, `=` starts a formula): SheetChange.
            _grid.CellValuePushed += (s, e) =>
            {
                Excel.Range range = _sheet == null ? null : CellRange(e.RowIndex, e.ColumnIndex);
                string text = Convert.ToString(e.Value) ?? "";
                if (range != null && text != (string)range.Formula)
                    range.Formula = text;
            };
            _grid.CellFormatting += (s, e) => FormatCell(e);
            _grid.CellPainting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || _sheet?.GetCell(e.RowIndex + 1, e.ColumnIndex + 1, false)?.Comment == null)
                    return;
                e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
                Rectangle b = e.CellBounds;
                e.Graphics.FillPolygon(Brushes.Red, new[] { new Point(b.Right - 7, b.Top + 1), new Point(b.Right - 1, b.Top + 1), new Point(b.Right - 1, b.Top + 7) });
                e.Handled = true;
            };
            _grid.CellMouseEnter += (s, e) =>
            {
                Excel.Comment comment = e.RowIndex < 0 || e.ColumnIndex < 0 ? null : _sheet?.GetCell(e.RowIndex + 1, e.ColumnIndex + 1, false)?.Comment;
                _tips.SetToolTip(_grid, comment?.Text());
            };

            // Selecting raises SheetSelectionChange through Range.Select; a mouse drag selects once, on release.
            _grid.SelectionChanged += (s, e) =>
            {
                if (_showingSelection)
                    return;
                _selectionPending = true;
                if (Control.MouseButtons == MouseButtons.None)
                    PushSelection();
            };
            _grid.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    DataGridView.HitTestInfo hit = _grid.HitTest(e.X, e.Y);
                    if (hit.RowIndex >= 0 && hit.ColumnIndex >= 0 && !_grid[hit.ColumnIndex, hit.RowIndex].Selected)
                        _grid.CurrentCell = _grid[hit.ColumnIndex, hit.RowIndex];
                }
                if (_selectionPending)
                    PushSelection();
                if (e.Button == MouseButtons.Right)
                    ShowCellMenu(e.Location);
            };
            _grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete && _sheet != null && !_grid.IsCurrentCellInEditMode)
                {
                    (_sheet.Application.Selection as Excel.Range)?.ClearContents();
                    e.Handled = true;
                }
            };
        }

        private Excel.Range CellRange(int row, int col) => (Excel.Range)_sheet.Cells[row + 1, col + 1];

        private void FormatCell(DataGridViewCellFormattingEventArgs e)
        {
            Excel.Cell cell = _sheet?.GetCell(e.RowIndex + 1, e.ColumnIndex + 1, false);
            if (cell == null)
                return;
            // Only right alignment for numbers, fill colour, font colour and bold are drawn from a
            // cell's format. Other formatting Excel displays, such as italics, underline, borders,
            // font size or other alignments, is not shown here.
            if (cell.Value is double || cell.Formula != null && CellRange(e.RowIndex, e.ColumnIndex).Value2 is double)
                e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            if (cell.Style == null)
                return;
            if (cell.Style.TryGetValue("Interior.Color", out object back) && back != null)
                e.CellStyle.BackColor = ColorTranslator.FromOle(Convert.ToInt32(back));
            if (cell.Style.TryGetValue("Font.Color", out object fore) && fore != null)
                e.CellStyle.ForeColor = ColorTranslator.FromOle(Convert.ToInt32(fore));
            if (cell.Style.TryGetValue("Font.Bold", out object bold) && bold != null && Convert.ToBoolean(bold))
                e.CellStyle.Font = _bold;
        }

        /// <summary>Makes the grid at least this big (Excel's sheet has no end; the grid shows the used part and more).</summary>
        private void Grow(int rows, int cols)
        {
            for (int c = _grid.ColumnCount; c < cols; c++)
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Excel.RangeAddress.ColumnName(c + 1), Width = 80, SortMode = DataGridViewColumnSortMode.NotSortable });
            }
            if (_grid.RowCount >= rows)
                return;
            int first = _grid.RowCount;
            _grid.RowCount = rows;
            for (int r = first; r < rows; r++)
                _grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
        }

        private void Grow(Excel.Range range)
        {
            int rows = range.Row + range.Rows.Count - 1, cols = range.Column + range.Columns.Count - 1;
            Grow(rows > _grid.RowCount ? rows + 20 : 0, cols > _grid.ColumnCount ? cols + 2 : 0);
        }

        private void PushSelection()
        {
            _selectionPending = false;
            if (_sheet == null || _grid.SelectedCells.Count == 0)
                return;
            List<DataGridViewCell> cells = _grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            Excel.Range range = _sheet.get_Range(Address(cells.Min(c => c.RowIndex), cells.Min(c => c.ColumnIndex),
                cells.Max(c => c.RowIndex), cells.Max(c => c.ColumnIndex)));
            string address = range.get_Address(false, false);
            if (address == _shownSelection)
                return;
            _shownSelection = address;
            range.Select();
            DataGridViewCell current = _grid.CurrentCell;
            if (current != null && current.Selected)
                CellRange(current.RowIndex, current.ColumnIndex).Activate();
        }

        private static string Address(int r1, int c1, int r2, int c2) =>
            Excel.RangeAddress.Format(new Excel.CellRect(r1 + 1, c1 + 1, r2 + 1, c2 + 1), false, false);

        /// <summary>Follows a selection the add-in made (Range.Select / Activate) in the grid.</summary>
        private void ShowSelection()
        {
            if (!(_sheet.Application.Selection is Excel.Range selection) || !ReferenceEquals(selection.Worksheet, _sheet))
                return;
            string address = selection.get_Address(false, false);
            if (address == _shownSelection || _selectionPending || Control.MouseButtons != MouseButtons.None || _grid.IsCurrentCellInEditMode)
                return;
            _showingSelection = true;
            try
            {
                Excel.Range active = _sheet.Application.ActiveCell;
                Grow(active);
                _grid.CurrentCell = _grid[active.Column - 1, active.Row - 1];
                // The grid is grown only to reach the active cell, and each area is clipped to the
                // grid's current rows and columns. Part of a selection lying beyond them is not
                // highlighted, whereas Excel highlights the whole selection.
                foreach (Excel.Range area in selection.Areas)
                    for (int r = area.Row; r < area.Row + area.Rows.Count && r <= _grid.RowCount; r++)
                        for (int c = area.Column; c < area.Column + area.Columns.Count && c <= _grid.ColumnCount; c++)
                            _grid[c - 1, r - 1].Selected = true;
                _shownSelection = address;
            }
            finally { _showingSelection = false; }
        }

        private void ShowCellMenu(Point at)
        {
            _cellMenu.Items.Clear();
            AddMenuItems(_cellMenu.Items, _app.CommandBars["Cell"].Controls);
            if (_cellMenu.Items.Count > 0)
                _cellMenu.Show(_grid, at);
        }

        private static void AddMenuItems(ToolStripItemCollection items, CommandBarControls controls)
        {
            foreach (CommandBarControl control in controls)
            {
                if (!control.Visible)
                    continue;
                if (control.BeginGroup && items.Count > 0)
                    items.Add(new ToolStripSeparator());
                var item = new ToolStripMenuItem(control.Caption) { Enabled = control.Enabled, ToolTipText = control.TooltipText };
                if (control is CommandBarPopup popup)
                    AddMenuItems(item.DropDownItems, popup.Controls);
                else if (control is CommandBarButton button)
                    item.Click += (s, e) => button.PerformClick();
                items.Add(item);
            }
        }

        // ---- workbook, sheet tabs, files ----

        /// <summary>Follows the active workbook and sheet, their sheet tabs and selection, and repaints
        /// the grid for formats the add-in wrote (run by the timer and after the window's own actions).</summary>
        private void SyncView()
        {
            Excel.Workbook wb = _app.ActiveWorkbook;
            Text = (wb == null ? "" : wb.Name + " - ") + "Excel (stand-in)";
            var sheet = _app.ActiveSheet as Excel.Worksheet;
            if (!ReferenceEquals(sheet, _sheet))
            {
                _grid.CancelEdit();
                _grid.EndEdit();
                _sheet = sheet;
                _shownSelection = null;
                if (sheet != null)
                    Grow(sheet.UsedRange);
                _panes.Keys.ToList().ForEach(ShowPane);
            }
            string key = wb == null ? "" : string.Join("\n", wb.SheetList.Where(s => s.Visible == Excel.XlSheetVisibility.xlSheetVisible)
                .Select(s => s.Name + (ReferenceEquals(s, sheet) ? "*" : "")));
            if (key != _tabsKey)
            {
                _tabsKey = key;
                _sheetTabs.Items.Clear();
                if (wb != null)
                    foreach (Excel.Worksheet s in wb.SheetList.Where(s => s.Visible == Excel.XlSheetVisibility.xlSheetVisible))
                        _sheetTabs.Items.Add(new ToolStripButton(s.Name, null, (o, e) => { s.Activate(); SyncView(); })
                        { Checked = ReferenceEquals(s, sheet) });
            }
            if (_sheet != null)
                ShowSelection();
            _grid.Invalidate();
        }

        private void OpenWorkbook()
        {
            // The Open dialog offers only .xlsx and .xlsm files, plus all files, while Excel's
            // Open dialog lists many more workbook and text formats.
            using (var dialog = new OpenFileDialog { Filter = "Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    _app.Workbooks.Open(dialog.FileName);
            }
            SyncView();
        }

        /// <summary>Save (Save As for a workbook never saved) through the stand-in, so
        /// WorkbookBeforeSave / AfterSave run; false when the user cancelled the dialog.</summary>
        private bool SaveWorkbook(Excel.Workbook wb, bool saveAs)
        {
            if (wb == null)
                return false;
            if (!saveAs && !string.IsNullOrEmpty(wb.Path))
            {
                wb.Save();
                return true;
            }
            // Save As offers only the .xlsx and .xlsm formats, while Excel's Save As dialog also
            // offers formats such as .xls, .xlsb and .csv.
            using (var dialog = new SaveFileDialog
            {
                Filter = "Excel workbook (*.xlsx)|*.xlsx|Excel macro-enabled workbook (*.xlsm)|*.xlsm",
                DefaultExt = "xlsx",
                FileName = wb.Name,
            })
            {
                if (!string.IsNullOrEmpty(wb.Path))
                    dialog.InitialDirectory = wb.Path;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return false;
                wb.SaveAsFromUi(dialog.FileName);
            }
            SyncView();
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _bold?.Dispose();
                _tips.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
