/*
 * Builds and drives a docked or floating Excel task pane that lists audit tasks stored in the
 * active workbook, lets the user add, edit, remove, import and sign off tasks, and runs the
 * selected tasks through a TaskRunnerService. Each task list change is written through
 * WorkProgramStore, and RefreshTasks then reloads _tasks and rebuilds the grid, whose rows carry
 * their AuditTask in Tag. A run reports progress into the status label and progress bar while the
 * editing commands are disabled. It releases its run-gate slot and restores the grid when it ends.
 * Background callbacks reach the controls only through SafeUI, and a shared static palette colours
 * the pane, its menus and its editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
namespace ExcelAddIn1
{
    /// <summary>
    /// Task pane user control; construct it with a viewer resolver, and the dock flags decide the
    /// dock button's label and visibility.
    /// </summary>
    public sealed class WorkProgramTaskPaneControl : UserControl
    {
        /// <summary>
        /// Returns the current document viewer on demand, so each run or editor sees whatever
        /// viewer exists at that moment; it is never null after construction.
        /// </summary>
        private readonly Func<ImageViewerControl> _viewerResolver;
        private readonly TaskRunnerService _runner = new TaskRunnerService();
        /// <summary>
        /// Tasks last loaded from the active workbook; grid rows point at these instances through
        /// their Tag, and every refresh clears and refills the list.
        /// </summary>
        private readonly List<AuditTask> _tasks = new List<AuditTask>();
        private readonly bool _showDockButton;
        private readonly bool _isDockedMode;
        /// <summary>
        /// Non-null only while a run is active; RunTasksAsync also treats a non-null value as
        /// "already running" and clears it in its finally block.
        /// </summary>
        private CancellationTokenSource _runCancellation;
        /// <summary>
        /// Set while the grid is being rebuilt or reselected in code, so the selection and
        /// double-click handlers ignore the events those changes raise.
        /// </summary>
        private bool _suppressGridEvents;
        private bool _runInProgress;
        private bool _useDarkTheme = true;
        /// <summary>
        /// Theme settings remembered so a task editor opened later gets the same colours as the
        /// pane.
        /// </summary>
        private Color? _themeBackColor;
        /// <summary>
        /// The one editor window allowed at a time; cleared when that window closes or fails to
        /// show.
        /// </summary>
        private AuditTaskEditForm _activeTaskEditor;

        private TableLayoutPanel _root;
        private Label _statusLabel;
        private SmartTokenMeterControl _smartTokenMeter;
        private ProgressBar _progressBar;
        private DataGridView _grid;
        private FlowLayoutPanel _actionRow;
        private Button _moreActionsButton;
        private ContextMenuStrip _moreActionsMenu;
        private ToolStripMenuItem _moreEditItem;
        private ToolStripMenuItem _moreRemoveItem;
        private ToolStripMenuItem _moreImportItem;
        private ToolStripMenuItem _moreSignOffItem;
        private ContextMenuStrip _taskContextMenu;
        private ToolStripMenuItem _contextRunItem;
        private ToolStripMenuItem _contextEditItem;
        private ToolStripMenuItem _contextRemoveItem;
        private ToolStripMenuItem _contextSignOffItem;
        /// <summary>
        /// Task under the last right-click on a grid cell; null after any other mouse press, which
        /// makes the context menu refuse to open.
        /// </summary>
        private AuditTask _contextTask;
        private Button _addButton;
        private Button _runSelectedButton;
        private Button _stopButton;
        private Button _dockButton;

        public event EventHandler DockModeToggleRequested;

        /// <summary>
        /// Wraps a raw window handle as an IWin32Window so a form can be shown owned by a window
        /// that is not a WinForms form.
        /// </summary>
        private sealed class WindowHandleOwner : IWin32Window
        {
            public WindowHandleOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        /// <summary>
        /// Static palette shared by every instance; ApplyTheme overwrites these fields, and the
        /// menu colour table reads them whenever it is asked.
        /// </summary>
        private static Color SurfaceColor = Color.FromArgb(29, 31, 38);
        private static Color CardColor = Color.FromArgb(40, 43, 51);
        private static Color InputColor = Color.FromArgb(33, 36, 44);
        private static Color TextPrimaryColor = Color.WhiteSmoke;
        private static Color TextMutedColor = Color.FromArgb(162, 169, 180);
        private static Color AccentStrongColor = Color.FromArgb(24, 120, 92);

        /// <summary>
        /// Menu colour table whose overrides return the current static palette values, so a theme
        /// change shows up the next time a menu paints without rebuilding its renderer.
        /// </summary>
        private sealed class TaskContextMenuColorTable : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => CardColor;
            public override Color ImageMarginGradientBegin => CardColor;
            public override Color ImageMarginGradientMiddle => CardColor;
            public override Color ImageMarginGradientEnd => CardColor;
            public override Color MenuItemSelected => AccentStrongColor;
            public override Color MenuItemSelectedGradientBegin => AccentStrongColor;
            public override Color MenuItemSelectedGradientEnd => AccentStrongColor;
            public override Color MenuItemPressedGradientBegin => AccentStrongColor;
            public override Color MenuItemPressedGradientMiddle => AccentStrongColor;
            public override Color MenuItemPressedGradientEnd => AccentStrongColor;
            public override Color MenuItemBorder => AccentStrongColor;
            public override Color SeparatorDark => TextMutedColor;
            public override Color SeparatorLight => CardColor;
        }

        /// <summary>
        /// The dock flags only pick the dock button's label and visibility; the actual dock switch
        /// is left to whoever handles DockModeToggleRequested.
        /// </summary>
        public WorkProgramTaskPaneControl(Func<ImageViewerControl> viewerResolver, bool showDockButton = true, bool isDockedMode = true)
        {
            // A null resolver becomes one that returns null, so RunTasksAsync reports that no
            // documents are loaded instead of throwing.
            _viewerResolver = viewerResolver ?? (() => null);
            _showDockButton = showDockButton;
            _isDockedMode = isDockedMode;
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            Dock = DockStyle.Fill;
            // The UI is built before the theme is applied, so ApplyTheme finds the controls and
            // menus it colours.
            BuildUi();
            ApplyTheme(true);
            // The usage event is static, so this subscription keeps the control reachable until
            // Dispose removes it.
            OpenAiResponsesClient.SmartTokenUsageUpdated += OpenAiResponsesClient_SmartTokenUsageUpdated;
            // Reading tasks and refreshing the meter wait for Load, when the control has a handle
            // and SafeUI can marshal updates to it.
            Load += (s, e) =>
            {
                RefreshTasks();
                RefreshSmartTokenUsageFromServerAsync();
            };
        }

        /// <summary>
        /// Detaches from the static usage event, cancels any run, closes an open editor and
        /// disposes both context menus, which are not children in the control tree. Errors are
        /// swallowed so base.Dispose always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    OpenAiResponsesClient.SmartTokenUsageUpdated -= OpenAiResponsesClient_SmartTokenUsageUpdated;
                    _runCancellation?.Cancel();
                    if (_activeTaskEditor != null && !_activeTaskEditor.IsDisposed)
                        _activeTaskEditor.Close();
                    _moreActionsMenu?.Dispose();
                    _taskContextMenu?.Dispose();
                }
                catch
                {
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Rewrites the shared static palette, where dark mode uses fixed colours and light mode
        /// uses customBackColor or a light grey for the surface, and then recolours the layout
        /// panels, buttons, grid, menus, token meter and any open editor. Controls not yet built
        /// are skipped through null checks.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            _useDarkTheme = useDark;
            _themeBackColor = customBackColor;

            SurfaceColor = useDark ? Color.FromArgb(29, 31, 38) : (customBackColor ?? Color.FromArgb(246, 247, 249));
            CardColor = useDark ? Color.FromArgb(40, 43, 51) : Color.White;
            InputColor = useDark ? Color.FromArgb(33, 36, 44) : Color.White;
            TextPrimaryColor = useDark ? Color.WhiteSmoke : Color.FromArgb(31, 36, 43);
            TextMutedColor = useDark ? Color.FromArgb(162, 169, 180) : Color.FromArgb(105, 113, 125);
            AccentStrongColor = Color.FromArgb(24, 120, 92);

            BackColor = SurfaceColor;
            ForeColor = TextPrimaryColor;

            if (_root != null)
                _root.BackColor = SurfaceColor;

            if (_actionRow != null)
                _actionRow.BackColor = SurfaceColor;

            ApplyControlTheme(_statusLabel);
            // The meter's accent and surface colours follow the theme, while the first colour
            // stays the same in both themes.
            _smartTokenMeter?.ApplyThemeColors(
                Color.FromArgb(147, 228, 198),
                TextMutedColor,
                TextPrimaryColor,
                useDark ? Color.FromArgb(232, 183, 96) : Color.FromArgb(151, 98, 13),
                SurfaceColor);

            ApplyButtonTheme(_addButton);
            ApplyButtonTheme(_runSelectedButton);
            ApplyButtonTheme(_stopButton);
            ApplyButtonTheme(_moreActionsButton);
            ApplyButtonTheme(_dockButton);
            ApplyGridTheme();
            ApplyMenuTheme(_moreActionsMenu);
            ApplyMenuTheme(_taskContextMenu);
            _activeTaskEditor?.ApplyTheme(useDark, customBackColor);
        }
        /// <summary>
        /// Reloads tasks from the active workbook and shows the summary status.
        /// </summary>
        public void RefreshTasks()
        {
            RefreshTasksPreserveStatus(null);
        }

        /// <summary>
        /// Reloads _tasks and rebuilds the grid, then shows statusOverride if it has text, or the
        /// summary otherwise. The grid is rebuilt even when there is no workbook or loading throws,
        /// so stale rows never outlive a failed reload, and the error message then becomes the
        /// status.
        /// </summary>
        private void RefreshTasksPreserveStatus(string statusOverride)
        {
            _tasks.Clear();
            Excel.Workbook workbook = WorkProgramStore.GetActiveWorkbook();
            if (workbook == null)
            {
                BindGrid();
                SetStatus(UiLocalization.T("No active workbook.", "Keine aktive Arbeitsmappe.", "Geen actieve werkmap."));
                return;
            }

            try
            {
                _tasks.AddRange(WorkProgramStore.GetTasks(workbook));
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
                BindGrid();
                return;
            }

            BindGrid();
            if (!string.IsNullOrWhiteSpace(statusOverride))
            {
                SetStatus(statusOverride);
                return;
            }

            UpdateSummaryStatus();
        }

        /// <summary>
        /// Lays out five stacked rows: the action buttons sized to their content, the grid taking
        /// the remaining height, a 12-pixel progress bar, a 44-pixel footer with the status and
        /// token meter, and a 40-pixel row holding the dock button.
        /// </summary>
        private void BuildUi()
        {
            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(10)
            };
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12f));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));

            _actionRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Margin = new Padding(0, 0, 0, 4)
            };

            _addButton = CreateButton(UiLocalization.T("Add task", "Aufgabe", "Taak"),
                (_, __) => AddButton_Click(_, __));
            _runSelectedButton = CreateButton(UiLocalization.T("Run selected", "Auswahl starten", "Selectie starten"),
                (_, __) => RunSelected_Click(_, __));
            _stopButton = CreateButton(UiLocalization.T("Stop", "Stopp", "Stop"),
                (_, __) => Stop_Click(_, __));
            // Stop is hidden until a run starts; ToggleRunningState shows it and enables it.
            _stopButton.Enabled = false;
            _stopButton.Visible = false;

            // The more-actions menu must exist before the grid context menu below, because the
            // context items copy their texts from _moreEditItem, _moreRemoveItem and
            // _moreSignOffItem.
            _moreActionsMenu = CreateMoreActionsMenu();
            _moreActionsButton = CreateButton(UiLocalization.T("More actions…", "Weitere Aktionen…", "Meer acties…"),
                ShowMoreActionsMenu);
            _moreActionsButton.AccessibleName = UiLocalization.T("More actions",
                "Weitere Aktionen", "Meer acties");

            _actionRow.Controls.Add(_addButton);
            _actionRow.Controls.Add(_stopButton);
            _actionRow.Controls.Add(_runSelectedButton);
            _actionRow.Controls.Add(_moreActionsButton);
            // The more-actions label is re-fitted whenever the row's width changes.
            _actionRow.SizeChanged += (s, e) => UpdateMoreActionsButtonWidth();
            UpdateMoreActionsButtonWidth();

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                Font = Font,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                ReadOnly = true,
                BackgroundColor = CardColor,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false
            };
            _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(0, 4, 0, 4);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = UiLocalization.T("Status", "Status", "Status"), FillWeight = 45f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Task", HeaderText = UiLocalization.T("Task", "Aufgabe", "Taak"), FillWeight = 55f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Target", HeaderText = UiLocalization.T("Target", "Ziel", "Doel"), FillWeight = 35f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Evidence", HeaderText = UiLocalization.T("Evidence", "Evidenz", "Bewijs"), FillWeight = 20f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Flags", HeaderText = UiLocalization.T("Flags", "Hinweise", "Signalen"), FillWeight = 26f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastRun", HeaderText = UiLocalization.T("Last run", "Letzter Lauf", "Laatste run"), FillWeight = 30f });

            // Each column is kept at least as wide as its header text plus 20 pixels, so Fill
            // sizing cannot squeeze a header below a readable width.
            foreach (DataGridViewColumn column in _grid.Columns)
                column.MinimumWidth = TextRenderer.MeasureText(column.HeaderText, _grid.Font).Width + 20;
            _grid.CellDoubleClick += Grid_CellDoubleClick;
            _grid.SelectionChanged += Grid_SelectionChanged;
            _grid.MouseDown += Grid_MouseDown;

            _taskContextMenu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Renderer = new ToolStripProfessionalRenderer(new TaskContextMenuColorTable())
            };
            // Run, remove and sign-off act on the grid selection, while edit passes the
            // right-clicked task explicitly.
            _contextRunItem = new ToolStripMenuItem(_runSelectedButton.Text, null,
                (s, e) => RunSelected_Click(s, e));
            _contextEditItem = new ToolStripMenuItem(_moreEditItem.Text, null,
                (s, e) => EditSelectedTask(_contextTask));
            _contextRemoveItem = new ToolStripMenuItem(_moreRemoveItem.Text, null,
                (s, e) => RemoveButton_Click(s, e));
            _contextSignOffItem = new ToolStripMenuItem(_moreSignOffItem.Text, null,
                (s, e) => SignOff_Click(s, e));
            _taskContextMenu.Items.AddRange(new ToolStripItem[]
            {
                _contextRunItem,
                _contextEditItem,
                _contextRemoveItem,
                new ToolStripSeparator(),
                _contextSignOffItem
            });
            _taskContextMenu.Opening += TaskContextMenu_Opening;
            _grid.ContextMenuStrip = _taskContextMenu;

            _progressBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Visible = false
            };

            _statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(0, 0, 8, 0)
            };
            _smartTokenMeter = new SmartTokenMeterControl
            {
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 5, 0, 0)
            };

            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86f));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            footer.Controls.Add(_statusLabel, 0, 0);
            footer.Controls.Add(_smartTokenMeter, 1, 0);

            var dockRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0)
            };
            // The label reflects the current mode, and the click only raises
            // DockModeToggleRequested for the host to act on.
            _dockButton = CreateButton(_isDockedMode
                    ? UiLocalization.T("Undock", "Abdocken", "Loskoppelen")
                    : UiLocalization.T("Dock", "Andocken", "Vastzetten"),
                (s, e) => DockModeToggleRequested?.Invoke(this, EventArgs.Empty));
            _dockButton.Visible = _showDockButton;
            dockRow.Controls.Add(_dockButton);

            _root.Controls.Add(_actionRow, 0, 0);
            _root.Controls.Add(_grid, 0, 1);
            _root.Controls.Add(_progressBar, 0, 2);
            _root.Controls.Add(footer, 0, 3);
            _root.Controls.Add(dockRow, 0, 4);
            Controls.Add(_root);
        }

        /// <summary>
        /// Makes a flat, borderless, auto-sized button at least 28 pixels tall and wires the given
        /// click handler.
        /// </summary>
        private Button CreateButton(string text, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(0, 28),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 4, 4),
                Padding = new Padding(8, 1, 8, 1),
                FlatAppearance = { BorderSize = 0 }
            };
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Builds the overflow menu of Edit, Remove, Import and Sign off, and stores its items so
        /// ToggleRunningState can disable them and the grid context menu can mirror their texts and
        /// enabled state.
        /// </summary>
        private ContextMenuStrip CreateMoreActionsMenu()
        {
            var menu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Renderer = new ToolStripProfessionalRenderer(new TaskContextMenuColorTable())
            };
            _moreEditItem = new ToolStripMenuItem(UiLocalization.T("Edit", "Bearbeiten", "Bewerken"), null,
                (s, e) => EditSelectedTask());
            _moreRemoveItem = new ToolStripMenuItem(UiLocalization.T("Remove", "Entfernen", "Verwijderen"), null,
                (s, e) => RemoveButton_Click(s, e));
            _moreImportItem = new ToolStripMenuItem(UiLocalization.T("Import", "Importieren", "Importeren"), null,
                (s, e) => ImportButton_Click(s, e));
            _moreSignOffItem = new ToolStripMenuItem(UiLocalization.T("Sign off", "Freigeben", "Afhaken"), null,
                (s, e) => SignOff_Click(s, e));
            menu.Items.AddRange(new ToolStripItem[]
            {
                _moreEditItem,
                _moreRemoveItem,
                _moreImportItem,
                new ToolStripSeparator(),
                _moreSignOffItem
            });
            return menu;
        }

        /// <summary>
        /// Opens the menu directly below the button's lower-left corner.
        /// </summary>
        private void ShowMoreActionsMenu(object sender, EventArgs e)
        {
            _moreActionsMenu?.Show(_moreActionsButton, new Point(0, _moreActionsButton.Height));
        }

        /// <summary>
        /// Shows the full "More actions…" label only if it fits beside the other visible buttons,
        /// otherwise a single arrow. Example: with 300 pixels available, 250 used by the others and
        /// a 90-pixel label, 340 is more than 300, so the arrow is shown.
        /// </summary>
        private void UpdateMoreActionsButtonWidth()
        {
            if (_actionRow == null || _moreActionsButton == null)
                return;

            int availableWidth = _actionRow.ClientSize.Width - _actionRow.Padding.Horizontal;
            if (availableWidth <= 0)
                return;

            int visibleOtherWidth = 0;
            foreach (Control control in _actionRow.Controls)
            {
                if (control == _moreActionsButton || !control.Visible)
                    continue;

                visibleOtherWidth += control.GetPreferredSize(Size.Empty).Width + control.Margin.Horizontal;
            }

            // The full label is set before measuring so the preferred width is that of the text
            // and not of the arrow left there by an earlier call.
            string labelText = UiLocalization.T("More actions…", "Weitere Aktionen…", "Meer acties…");
            _moreActionsButton.Text = labelText;
            int labelWidth = _moreActionsButton.GetPreferredSize(Size.Empty).Width + _moreActionsButton.Margin.Horizontal;

            _moreActionsButton.Text = visibleOtherWidth + labelWidth <= availableWidth
                ? labelText
                : "▼";
        }

        /// <summary>
        /// Rebuilds every row from _tasks with event suppression on, skipping null entries and
        /// storing each task in its row's Tag. The suppression flag is reset in finally so an
        /// exception cannot leave the grid handlers silenced.
        /// </summary>
        private void BindGrid()
        {
            _suppressGridEvents = true;
            try
            {
                _grid.Rows.Clear();
                foreach (AuditTask task in _tasks)
                {
                    if (task == null)
                        continue;
                    // Cell order must match the six columns added in BuildUi: status, "Title
                    // (Type)", target, the ProposedSnips count, flags, and the last run in local
                    // time in the short "g" format, or empty if the task never ran.
                    int rowIndex = _grid.Rows.Add(
                        FormatStatusCell(task),
                        (task.DisplayTitle ?? string.Empty) + "  (" + (task.TaskType.DisplayName ?? string.Empty) + ")",
                        task.TargetLabel,
                        task.ProposedSnips.ToString(CultureInfo.CurrentCulture),
                        BuildFlagsText(task),
                        task.LastRunUtc.HasValue
                            ? task.LastRunUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                            : string.Empty);
                    _grid.Rows[rowIndex].Tag = task;
                    // Failed and needs-attention tasks also get their message as a tooltip on the
                    // status cell, since that cell may be cut off.
                    if (!string.IsNullOrWhiteSpace(task.StatusMessage)
                        && (task.Status == AuditTaskStatus.Failed || task.Status == AuditTaskStatus.NeedsAttention))
                        _grid.Rows[rowIndex].Cells[0].ToolTipText = task.StatusMessage;
                }
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        /// <summary>
        /// Selects the first row whose task id matches taskId ignoring case and makes it current; a
        /// blank id does nothing, and no match just leaves the selection cleared.
        /// </summary>
        private void SelectTaskInGrid(string taskId)
        {
            if (string.IsNullOrWhiteSpace(taskId) || _grid == null)
                return;

            _suppressGridEvents = true;
            try
            {
                _grid.ClearSelection();
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    if (!(row.Tag is AuditTask task))
                        continue;
                    if (!string.Equals(task.TaskId, taskId, StringComparison.OrdinalIgnoreCase))
                        continue;
                    row.Selected = true;
                    if (row.Cells.Count > 0)
                        _grid.CurrentCell = row.Cells[0];
                    break;
                }
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        /// <summary>
        /// Returns the status description, with " — " and the trimmed message appended for Failed
        /// or NeedsAttention tasks that have a message.
        /// </summary>
        private static string FormatStatusCell(AuditTask task)
        {
            string status = WorkProgramStore.DescribeStatus(task.Status);
            if (task == null)
                return status;

            if ((task.Status == AuditTaskStatus.Failed
                 || task.Status == AuditTaskStatus.NeedsAttention)
                && !string.IsNullOrWhiteSpace(task.StatusMessage))
            {
                return status + " — " + task.StatusMessage.Trim();
            }

            return status;
        }

        /// <summary>
        /// While a run is active, shown by the enabled Stop button, selection changes leave the
        /// progress text alone. Otherwise the first selected task's failure message is shown if it
        /// has one, and the summary is shown if not.
        /// </summary>
        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            if (_suppressGridEvents || _stopButton?.Enabled == true)
                return;

            var task = GetSelectedTasks().FirstOrDefault();
            if (task != null
                && !string.IsNullOrWhiteSpace(task.StatusMessage)
                && (task.Status == AuditTaskStatus.Failed || task.Status == AuditTaskStatus.NeedsAttention))
            {
                SetStatus(WorkProgramStore.DescribeStatus(task.Status) + ": " + task.StatusMessage.Trim());
                return;
            }

            UpdateSummaryStatus();
        }

        /// <summary>
        /// Joins the non-zero counts into a short text; for example, 2 exceptions and 1 needing a
        /// human give "2 exc, 1 human", and two zero counts give an empty string.
        /// </summary>
        private static string BuildFlagsText(AuditTask task)
        {
            List<string> flags = new List<string>();
            if (task.ExceptionCount > 0)
                flags.Add(string.Format(CultureInfo.CurrentCulture, "{0} exc", task.ExceptionCount));
            if (task.NeedsHumanCount > 0)
                flags.Add(string.Format(CultureInfo.CurrentCulture, "{0} human", task.NeedsHumanCount));
            return string.Join(", ", flags);
        }

        /// <summary>
        /// Shows either the empty-list hint or counts of all tasks, signed-off tasks and tasks
        /// needing attention (NeedsAttention or Failed), followed by the message of the most
        /// recently run failed task.
        /// </summary>
        private void UpdateSummaryStatus()
        {
            if (_tasks.Count == 0)
            {
                SetStatus(UiLocalization.T(
                    "No tasks yet. Add a task or import Autopilot tasks from a worksheet table.",
                    "Noch keine Aufgaben. Fuegen Sie eine Aufgabe hinzu oder importieren Sie Autopilot-Aufgaben aus einer Tabelle.",
                    "Nog geen taken. Voeg een taak toe of importeer Autopilot-taken uit een werkbladtabel."));
                return;
            }

            int done = _tasks.Count(t => t.Status == AuditTaskStatus.SignedOff);
            int attention = _tasks.Count(t => t.Status == AuditTaskStatus.NeedsAttention || t.Status == AuditTaskStatus.Failed);
            string base_text = string.Format(CultureInfo.CurrentCulture,
                UiLocalization.T("{0} tasks — {1} signed off, {2} need attention. Save the workbook to persist.",
                    "{0} Aufgaben — {1} freigegeben, {2} benoetigen Aufmerksamkeit. Zum Speichern die Arbeitsmappe sichern.",
                    "{0} taken — {1} afgetekend, {2} vereisen aandacht. Sla de werkmap op om te bewaren."),
                _tasks.Count, done, attention);

            // Tasks with no LastRunUtc sort as DateTime.MinValue, so any failed task that has a
            // run time wins over one that has none.
            var lastFailed = _tasks
                .Where(t => t != null && t.Status == AuditTaskStatus.Failed && !string.IsNullOrWhiteSpace(t.StatusMessage))
                .OrderByDescending(t => t.LastRunUtc ?? DateTime.MinValue)
                .FirstOrDefault();
            if (lastFailed != null)
            {
                base_text += " " + string.Format(CultureInfo.CurrentCulture,
                    UiLocalization.T("Last failure: {0}", "Letzter Fehler: {0}", "Laatste fout: {0}"),
                    lastFailed.StatusMessage.Trim());
            }

            SetStatus(base_text);
        }

        /// <summary>
        /// Collects tasks from the selected rows and sorts them by Order, so runs and sign-offs
        /// follow program order and not the order in which rows were clicked.
        /// </summary>
        private IList<AuditTask> GetSelectedTasks()
        {
            var result = new List<AuditTask>();
            foreach (DataGridViewRow row in _grid.SelectedRows)
            {
                if (row.Tag is AuditTask task)
                    result.Add(task);
            }
            return result.OrderBy(t => t.Order).ToList();
        }

        /// <summary>
        /// Creates a new task of type invoice_extraction, tries to seed its range from Excel, and
        /// opens it in the editor; it is saved only if the editor closes with OK.
        /// </summary>
        private void AddButton_Click(object sender, EventArgs e)
        {
            Excel.Workbook workbook = WorkProgramStore.GetActiveWorkbook();
            if (workbook == null)
            {
                SetStatus(UiLocalization.T("No active workbook.", "Keine aktive Arbeitsmappe.", "Geen actieve werkmap."));
                return;
            }

            AuditTask task = AuditTask.Create("invoice_extraction", null, null);
            AuditTaskDocumentResolver.TrySeedTaskRangeFromExcel(task);
            ShowTaskEditor(task, workbook, selectAfterSave: true);
        }

        private void EditButton_Click(object sender, EventArgs e)
        {
            EditSelectedTask();
        }

        /// <summary>
        /// Header double-clicks have a negative row index and are ignored, as are clicks raised
        /// while the grid is being rebuilt.
        /// </summary>
        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (_suppressGridEvents || e.RowIndex < 0)
                return;
            EditSelectedTask();
        }

        /// <summary>
        /// A right-click on a cell records that row's task and selects that row alone unless it was
        /// already part of the selection, so the context menu acts on what was clicked. Any other
        /// press clears the recorded task.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseEventArgs e)
        {
            _contextTask = null;
            if (e.Button != MouseButtons.Right)
                return;

            DataGridView.HitTestInfo hit = _grid.HitTest(e.X, e.Y);
            if (hit.Type != DataGridViewHitTestType.Cell || hit.RowIndex < 0)
                return;

            DataGridViewRow row = _grid.Rows[hit.RowIndex];
            _contextTask = row.Tag as AuditTask;
            if (_contextTask != null && !row.Selected)
            {
                _grid.ClearSelection();
                row.Selected = true;
            }
        }

        /// <summary>
        /// Cancels the menu unless a row was right-clicked and something is selected, then mirrors
        /// the enabled state that ToggleRunningState set on the run button and overflow items, so
        /// the context menu is also locked during a run.
        /// </summary>
        private void TaskContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_contextTask == null || GetSelectedTasks().Count == 0)
            {
                e.Cancel = true;
                return;
            }

            _contextRunItem.Enabled = _runSelectedButton.Enabled;
            _contextEditItem.Enabled = _moreEditItem.Enabled;
            _contextRemoveItem.Enabled = _moreRemoveItem.Enabled;
            _contextSignOffItem.Enabled = _moreSignOffItem.Enabled;
        }

        /// <summary>
        /// Edits the given task or the first selected one, working on a clone so the instance bound
        /// to the grid stays unchanged unless the editor saves and the list is reloaded.
        /// </summary>
        private void EditSelectedTask(AuditTask task = null)
        {
            Excel.Workbook workbook = WorkProgramStore.GetActiveWorkbook();
            task = task ?? GetSelectedTasks().FirstOrDefault();
            if (workbook == null || task == null)
            {
                SetStatus(UiLocalization.T("Select a task first.", "Waehlen Sie zuerst eine Aufgabe.", "Selecteer eerst een taak."));
                return;
            }

            AuditTask editable = task.Clone();
            ShowTaskEditor(editable, workbook, selectAfterSave: false);
        }

        /// <summary>
        /// Opens the task editor without blocking. If an editor is already open it is brought
        /// forward instead and the new task is dropped. On an OK close the task is saved to the
        /// workbook and the grid is reloaded; selectAfterSave then selects the saved task by id.
        /// </summary>
        private void ShowTaskEditor(AuditTask task, Excel.Workbook workbook, bool selectAfterSave)
        {
            if (_activeTaskEditor != null && !_activeTaskEditor.IsDisposed)
            {
                _activeTaskEditor.BringToFront();
                _activeTaskEditor.Activate();
                return;
            }

            var form = new AuditTaskEditForm(task, _viewerResolver(), workbook);
            _activeTaskEditor = form;
            form.ApplyTheme(_useDarkTheme, _themeBackColor);
            form.FormClosed += (sender, args) =>
            {
                _activeTaskEditor = null;
                // Saving is skipped if the pane was disposed while the editor was open, since
                // refreshing would then touch disposed controls.
                if (form.DialogResult == DialogResult.OK && !IsDisposed)
                {
                    try
                    {
                        if (WorkProgramStore.Save(workbook, task))
                        {
                            RefreshTasks();
                            if (selectAfterSave)
                                SelectTaskInGrid(task.TaskId);
                        }
                        else
                        {
                            SetStatus(UiLocalization.T(
                                "Could not save the audit task.",
                                "Pruefungsaufgabe konnte nicht gespeichert werden.",
                                "Audittaak kon niet worden opgeslagen."));
                        }
                    }
                    catch (Exception ex)
                    {
                        SetStatus(ex.Message);
                    }
                }
            };

            try
            {
                // A floating pane lives in a top-level form that can own the editor. When docked
                // there is no such form, so Excel's main window handle is used as owner, and the
                // editor is shown unowned if no handle is available.
                Form owner = FindForm();
                if (owner != null && owner.TopLevel)
                {
                    form.Show(owner);
                }
                else
                {
                    var app = ExcelAgentRuntimeBridge.GetExcelApplication();
                    int hwnd = app != null ? app.Hwnd : 0;
                    if (hwnd != 0)
                        form.Show(new WindowHandleOwner(new IntPtr(hwnd)));
                    else
                        form.Show();
                }
            }
            catch
            {
                // If showing fails, the editor slot is released and the form disposed before
                // rethrowing, so a later edit is not blocked by a form that never appeared.
                _activeTaskEditor = null;
                form.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Removes every selected task from the workbook by id, then reloads the grid.
        /// </summary>
        private void RemoveButton_Click(object sender, EventArgs e)
        {
            Excel.Workbook workbook = WorkProgramStore.GetActiveWorkbook();
            IList<AuditTask> selected = GetSelectedTasks();
            if (workbook == null || selected.Count == 0)
            {
                SetStatus(UiLocalization.T("Select a task first.", "Waehlen Sie zuerst eine Aufgabe.", "Selecteer eerst een taak."));
                return;
            }

            foreach (AuditTask task in selected)
                WorkProgramStore.Remove(workbook, task.TaskId);
            RefreshTasks();
        }

        /// <summary>
        /// Imports tasks from the current worksheet selection, appends them to the workbook's
        /// existing tasks and writes the combined list back in one ReplaceAll. When nothing is
        /// imported, the importer's warning is preferred over the generic message.
        /// </summary>
        private void ImportButton_Click(object sender, EventArgs e)
        {
            Excel.Workbook workbook = WorkProgramStore.GetActiveWorkbook();
            if (workbook == null)
            {
                SetStatus(UiLocalization.T("No active workbook.", "Keine aktive Arbeitsmappe.", "Geen actieve werkmap."));
                return;
            }

            var imported = WorkProgramImporter.ImportFromSelection(out string warning);
            if (imported == null || imported.Count == 0)
            {
                SetStatus(warning ?? UiLocalization.T(
                    "No Autopilot task rows found in the selection.",
                    "Keine Autopilot-Aufgabenzeilen in der Auswahl gefunden.",
                    "Geen Autopilot-taakrijen gevonden in de selectie."));
                return;
            }

            var existing = WorkProgramStore.GetTasks(workbook).ToList();
            existing.AddRange(imported);
            WorkProgramStore.ReplaceAll(workbook, existing);
            RefreshTasks();
            SetStatus(string.Format(CultureInfo.CurrentCulture,
                UiLocalization.T("Imported {0} task(s).", "{0} Aufgabe(n) importiert.", "{0} taak/taken geïmporteerd."),
                imported.Count));
        }

        /// <summary>
        /// Async void because it is an event handler; RunTasksAsync catches run failures itself and
        /// reports them in the status.
        /// </summary>
        private async void RunSelected_Click(object sender, EventArgs e)
        {
            await RunTasksAsync(GetSelectedTasks());
        }

        /// <summary>
        /// Cancellation only signals the token, and the run stops when the runner next observes it.
        /// The try guards against a source disposed at the end of a run.
        /// </summary>
        private void Stop_Click(object sender, EventArgs e)
        {
            try { _runCancellation?.Cancel(); } catch { }
            SetStatus(UiLocalization.T("Stopping after the current step...", "Wird nach dem aktuellen Schritt beendet...", "Stopt na de huidige stap..."));
        }

        /// <summary>
        /// Runs the tasks only after checking, in order, for a workbook, a viewer with loaded
        /// documents, a non-empty task list, no local run in progress and a free shared run gate.
        /// Once the gate is entered, every exit passes through finally, which resets the UI, keeps
        /// the final message through a reload and releases the gate.
        /// </summary>
        private async Task RunTasksAsync(IList<AuditTask> tasks)
        {
            Excel.Workbook workbook = WorkProgramStore.GetActiveWorkbook();
            var viewer = _viewerResolver();
            if (workbook == null)
            {
                SetStatus(UiLocalization.T("No active workbook.", "Keine aktive Arbeitsmappe.", "Geen actieve werkmap."));
                return;
            }
            if (viewer == null || viewer.DocumentManager == null || viewer.DocumentManager.Count == 0)
            {
                SetStatus(UiLocalization.T(
                    "Load documents into CysaFen before running Autopilot.",
                    "Laden Sie Dokumente in CysaFen, bevor Sie Autopilot starten.",
                    "Laad documenten in CysaFen voordat u Autopilot start."));
                return;
            }

            if (tasks == null || tasks.Count == 0)
            {
                SetStatus(UiLocalization.T("Nothing to run.", "Nichts auszufuehren.", "Niets om uit te voeren."));
                return;
            }

            if (_runInProgress || _runCancellation != null)
            {
                SetStatus(UiLocalization.T(
                    "Autopilot is already running. Stop that run first.",
                    "Autopilot laeuft bereits. Beenden Sie diesen Lauf zuerst.",
                    "Autopilot is al actief. Stop die run eerst."));
                return;
            }

            // The gate is shared with other agent features; its owner tells the user which of them
            // is blocking.
            if (!ExcelAgentRunGate.TryEnter("autopilot", out string runBlockedByOwner))
            {
                SetStatus(string.Format(CultureInfo.CurrentCulture,
                    UiLocalization.T(
                        "Cannot start Autopilot while {0} is running. Stop that run first.",
                        "Autopilot kann nicht starten, solange {0} laeuft. Beenden Sie diesen Lauf zuerst.",
                        "Autopilot kan niet starten terwijl {0} actief is. Stop die run eerst."),
                    ExcelAgentRunGate.DescribeOwner(runBlockedByOwner)));
                return;
            }

            _runInProgress = true;
            _runCancellation = new CancellationTokenSource();
            ToggleRunningState(true, tasks.Count);

            try
            {
                // Progress<T> created on the UI thread posts reports back to it, and OnRunProgress
                // still routes them through SafeUI.
                var progress = new Progress<TaskRunnerProgress>(OnRunProgress);
                // ConfigureAwait(true) resumes on the UI thread, so the code after the await may
                // touch controls and the finally block's SafeUI runs at once instead of being
                // queued.
                IList<TaskRunOutcome> outcomes = await _runner.RunProgramAsync(
                    viewer,
                    workbook,
                    tasks,
                    progress,
                    _runCancellation.Token).ConfigureAwait(true);
                // Every failure is logged, but only the first failure's trimmed message is added
                // to the status text.
                int failed = outcomes.Count(o => !o.Succeeded);
                foreach (TaskRunOutcome failure in outcomes.Where(o => o != null && !o.Succeeded))
                {
                    CysaFenDebugLog.Log("Autopilot", string.Format(CultureInfo.InvariantCulture,
                        "UI summary FAILED id={0} title={1} | {2}",
                        failure.TaskId ?? string.Empty,
                        failure.TaskTitle ?? string.Empty,
                        failure.Message ?? string.Empty));
                }

                SafeUI(() =>
                {
                    if (failed > 0)
                    {
                        TaskRunOutcome firstFailure = outcomes.FirstOrDefault(o => o != null && !o.Succeeded);
                        string reason = firstFailure != null && !string.IsNullOrWhiteSpace(firstFailure.Message)
                            ? firstFailure.Message.Trim()
                            : null;
                        SetStatus(string.Format(CultureInfo.CurrentCulture,
                            UiLocalization.T(
                                "Finished {0} task(s), {1} failed.{2}",
                                "{0} Aufgabe(n) abgeschlossen, {1} fehlgeschlagen.{2}",
                                "{0} taak/taken voltooid, {1} mislukt.{2}"),
                            outcomes.Count,
                            failed,
                            string.IsNullOrWhiteSpace(reason) ? string.Empty : " " + reason));
                    }
                    else
                    {
                        SetStatus(string.Format(CultureInfo.CurrentCulture,
                        UiLocalization.T(
                            "Finished {0} task(s), {1} failed. Review evidence, then sign off.",
                            "{0} Aufgabe(n) abgeschlossen, {1} fehlgeschlagen. Evidenz pruefen, dann freigeben.",
                            "{0} taak/taken voltooid, {1} mislukt. Controleer bewijs en teken af."),
                        outcomes.Count,
                        failed));
                    }
                });
            }
            catch (OperationCanceledException)
            {
                SafeUI(() => SetStatus(UiLocalization.T("Run stopped.", "Lauf gestoppt.", "Run gestopt.")));
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("Autopilot", "UI run exception | " + (ex.Message ?? string.Empty));
                SafeUI(() => SetStatus(ex.Message));
            }
            finally
            {
                // The UI is restored before the run state is cleared. The finished message is
                // passed to the reload as an override so it is not replaced by the summary.
                SafeUI(() =>
                {
                    ToggleRunningState(false, 0);
                    string finalStatus = _statusLabel != null ? _statusLabel.Text : null;
                    RefreshTasksPreserveStatus(finalStatus);
                });
                try { _runCancellation?.Dispose(); } catch { }
                _runCancellation = null;
                _runInProgress = false;
                // Reached on every path after TryEnter succeeded, so the gate is always released.
                ExcelAgentRunGate.Exit("autopilot");
            }
        }

        /// <summary>
        /// Maps a zero-based Index to a 0-100 bar value and a one-based "[n/total]" prefix.
        /// Example: Index 2 of Total 5 gives round(40.0) = 40 and "[3/5]". A total of zero leaves
        /// the bar untouched and shows "/1".
        /// </summary>
        private void OnRunProgress(TaskRunnerProgress progress)
        {
            if (progress == null || IsDisposed)
                return;

            SafeUI(() =>
            {
                if (_progressBar.Visible && progress.Total > 0)
                {
                    int value = (int)Math.Round(100.0 * progress.Index / progress.Total);
                    _progressBar.Value = Math.Max(0, Math.Min(100, value));
                }

                SetStatus(string.Format(CultureInfo.CurrentCulture,
                    "[{0}/{1}] {2} — {3}",
                    progress.Index + 1,
                    Math.Max(1, progress.Total),
                    progress.TaskTitle ?? string.Empty,
                    progress.Message ?? string.Empty));
            });
        }

        /// <summary>
        /// Switches between idle and running: every editing command and the run button are disabled
        /// and Stop is shown during a run, and the reverse when idle. The progress bar is shown or
        /// hidden and reset to 0 each time.
        /// </summary>
        private void ToggleRunningState(bool running, int taskCount)
        {
            _addButton.Enabled = !running;
            _moreEditItem.Enabled = !running;
            _moreRemoveItem.Enabled = !running;
            _moreImportItem.Enabled = !running;
            _moreSignOffItem.Enabled = !running;
            _runSelectedButton.Enabled = !running;
            _stopButton.Enabled = running;
            _stopButton.Visible = running;
            // Showing or hiding Stop changes the width the other buttons need, so the more-actions
            // label is re-fitted.
            UpdateMoreActionsButtonWidth();
            _progressBar.Visible = running;
            _progressBar.Value = 0;
            if (running && taskCount > 0)
                _progressBar.Maximum = 100;
        }

        /// <summary>
        /// Refuses if any selected task is still Pending or Failed, and otherwise signs off each
        /// task's evidence, adding up the item counts that SignOffTask returns for the status text.
        /// </summary>
        private void SignOff_Click(object sender, EventArgs e)
        {
            Excel.Workbook workbook = WorkProgramStore.GetActiveWorkbook();
            IList<AuditTask> selected = GetSelectedTasks();
            if (workbook == null || selected.Count == 0)
            {
                SetStatus(UiLocalization.T("Select a task first.", "Waehlen Sie zuerst eine Aufgabe.", "Selecteer eerst een taak."));
                return;
            }
            if (selected.Where(t => t.Status == AuditTaskStatus.Pending || t.Status == AuditTaskStatus.Failed).ToList().Count > 0)
            {
                SetStatus(UiLocalization.T(
                    "Run a task before signing it off.",
                    "Fuehren Sie eine Aufgabe aus, bevor Sie sie freigeben.",
                    "Voer een taak uit voordat u deze aftekent."));
                return;
            }

            int totalItems = 0;
            foreach (AuditTask task in selected)
                totalItems += EvidenceSignOffService.SignOffTask(workbook, task.TaskId);

            RefreshTasks();
            SetStatus(string.Format(CultureInfo.CurrentCulture,
                UiLocalization.T(
                    "Signed off {0} task(s) and {1} evidence item(s). Save the workbook to persist.",
                    "{0} Aufgabe(n) und {1} Evidenzposten freigegeben. Zum Speichern die Arbeitsmappe sichern.",
                    "{0} taak/taken en {1} bewijsitem(s) afgetekend. Sla de werkmap op om te bewaren."),
                selected.Count, totalItems));
        }

        /// <summary>
        /// Null becomes an empty string, and calls made before the label exists are ignored.
        /// </summary>
        private void SetStatus(string message)
        {
            if (_statusLabel != null)
                _statusLabel.Text = message ?? string.Empty;
        }

        /// <summary>
        /// Refreshes the saved license on a thread-pool thread without waiting for it. Refresh
        /// errors are swallowed, and the meter is still updated on the UI thread with whatever
        /// usage the license service then holds.
        /// </summary>
        private void RefreshSmartTokenUsageFromServerAsync()
        {
            _ = Task.Run(() =>
            {
                try
                {
                    LicenseService.Instance.RefreshSavedLicenseSilently();
                }
                catch
                {
                }
                SafeUI(() => UpdateSmartTokenMeter(LicenseService.Instance.CurrentSmartTokenUsage));
            });
        }

        /// <summary>
        /// The static event may fire on any thread, so the update goes through SafeUI; events
        /// without usage data are ignored.
        /// </summary>
        private void OpenAiResponsesClient_SmartTokenUsageUpdated(object sender, SmartTokenUsageEventArgs e)
        {
            if (e == null || e.Usage == null)
                return;
            SafeUI(() => UpdateSmartTokenMeter(e.Usage));
        }

        private void UpdateSmartTokenMeter(SmartTokenUsageInfo usage)
        {
            if (_smartTokenMeter == null)
                return;
            _smartTokenMeter.UpdateUsage(usage);
        }

        /// <summary>
        /// Runs an action on the UI thread: directly if already there, posted with BeginInvoke
        /// otherwise. It does nothing once the control is disposed or has no handle yet. The
        /// disposed and invalid-operation errors that occur when the handle disappears between
        /// these checks and the call are swallowed.
        /// </summary>
        private void SafeUI(Action action)
        {
            if (action == null || IsDisposed)
                return;
            try
            {
                if (!IsHandleCreated)
                    return;
                if (InvokeRequired)
                    BeginInvoke(action);
                else
                    action();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void ApplyControlTheme(Control control)
        {
            if (control == null)
                return;
            control.BackColor = SurfaceColor;
            control.ForeColor = TextPrimaryColor;
        }

        /// <summary>
        /// Buttons use the accent colour with white text in both themes, and the border matches the
        /// fill so the flat button shows no visible outline.
        /// </summary>
        private void ApplyButtonTheme(Button button)
        {
            if (button == null)
                return;
            button.BackColor = AccentStrongColor;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = AccentStrongColor;
        }

        /// <summary>
        /// Cells sit on the card colour with accent-coloured selection, and headers use the surface
        /// colour with muted text. Header visual styles are switched off again so these header
        /// colours actually apply.
        /// </summary>
        private void ApplyGridTheme()
        {
            if (_grid == null)
                return;
            _grid.BackgroundColor = CardColor;
            _grid.DefaultCellStyle.BackColor = CardColor;
            _grid.DefaultCellStyle.ForeColor = TextPrimaryColor;
            _grid.DefaultCellStyle.SelectionBackColor = AccentStrongColor;
            _grid.DefaultCellStyle.SelectionForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = SurfaceColor;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = TextMutedColor;
            _grid.EnableHeadersVisualStyles = false;
            _grid.GridColor = Color.FromArgb(59, 63, 74);
        }

        /// <summary>
        /// Colours the menu and each of its current items; items added later would not be
        /// recoloured here.
        /// </summary>
        private void ApplyMenuTheme(ContextMenuStrip menu)
        {
            if (menu == null)
                return;
            menu.BackColor = CardColor;
            menu.ForeColor = TextPrimaryColor;
            foreach (ToolStripItem item in menu.Items)
            {
                item.BackColor = CardColor;
                item.ForeColor = TextPrimaryColor;
            }
        }
    }
}
