/*
 * Hosts a task-pane review list of evidence cuts from the active Excel workbook, where a reviewer
 * can filter cuts, jump to each one, change its review status, add or read comments, sign off
 * tasks and export a CSV. RefreshItems rebuilds the in-memory list from the workbook. FilterItems
 * narrows that list by the four filter controls, and BindGridRows redraws the grid, with each
 * row's Tag pointing back at its item. Status and comment actions write through the cell-link
 * service first and update the item and its row only on success, so the grid mirrors what the
 * workbook accepted. The shared _suppressGridEvents flag marks updates made by code, so the change
 * handlers don't treat them as user edits, and colors live in static fields that ApplyTheme
 * rewrites and every themed control reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    public sealed partial class EvidenceReviewTaskPaneControl : UserControl
    {
        /// <summary>
        /// Sentinel first entry of the task filter; FilterItems skips task filtering while it is
        /// selected.
        /// </summary>
        private const string AllTasksOption = "All tasks";
        private const string NeedsAttentionOption = "Needs attention";
        /// <summary>
        /// Full label and compact glyph for the More-actions button; UpdateMoreActionsButtonWidth
        /// switches between them depending on the room left in the action row.
        /// </summary>
        private const string MoreActionsText = "More actions…";
        private const string MoreActionsCompactText = "▼";

        /// <summary>
        /// The palette is shared by all instances because the fields are static; ApplyTheme
        /// overwrites them, and these starting values match its dark branch.
        /// </summary>
        private static Color SurfaceColor = Color.FromArgb(29, 31, 38);
        private static Color CardColor = Color.FromArgb(40, 43, 51);
        private static Color InputColor = Color.FromArgb(33, 36, 44);
        private static Color TextPrimaryColor = Color.WhiteSmoke;
        private static Color TextMutedColor = Color.FromArgb(162, 169, 180);
        private static Color AccentStrongColor = Color.FromArgb(24, 120, 92);

        /// <summary>
        /// Supplies colors to the drop-down menu's renderer; each property reads the static palette
        /// fields when painting, so the menu follows the latest ApplyTheme call without being
        /// rebuilt.
        /// </summary>
        private sealed class EvidenceReviewMenuColorTable : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return CardColor; } }
            public override Color ImageMarginGradientBegin { get { return CardColor; } }
            public override Color ImageMarginGradientMiddle { get { return CardColor; } }
            public override Color ImageMarginGradientEnd { get { return CardColor; } }
            public override Color MenuItemSelected { get { return AccentStrongColor; } }
            public override Color MenuItemSelectedGradientBegin { get { return AccentStrongColor; } }
            public override Color MenuItemSelectedGradientEnd { get { return AccentStrongColor; } }
            public override Color MenuItemPressedGradientBegin { get { return AccentStrongColor; } }
            public override Color MenuItemPressedGradientMiddle { get { return AccentStrongColor; } }
            public override Color MenuItemPressedGradientEnd { get { return AccentStrongColor; } }
            public override Color MenuItemBorder { get { return AccentStrongColor; } }
            /// <summary>
            /// The separator's dark line uses the muted color and its light line blends into the
            /// card, so it shows as a single thin rule.
            /// </summary>
            public override Color SeparatorDark { get { return TextMutedColor; } }
            public override Color SeparatorLight { get { return CardColor; } }
        }

        private readonly Func<ImageViewerControl> _viewerResolver;
        /// <summary>
        /// Full unfiltered list from the last refresh; filters, status counts and the task filter
        /// choices all derive from it, while the grid only shows a filtered copy.
        /// </summary>
        private readonly List<EvidenceReviewItem> _allItems = new List<EvidenceReviewItem>();
        /// <summary>
        /// True while code itself is changing grid rows, cell values or the task filter's items, so
        /// handlers that check it skip work that only a user change should trigger.
        /// </summary>
        private bool _suppressGridEvents;
        private bool _workbookEventsHooked;
        /// <summary>
        /// Starting dock state; CreateMoreActionsMenu passes it to SetDockedMode so the dock menu
        /// item gets its first label.
        /// </summary>
        private bool _isDocked = true;

        private Excel.AppEvents_Event _appEvents;
        private TableLayoutPanel _root;
        private Label _titleLabel;
        private Label _statusLabel;
        private ComboBox _reviewFilterCombo;
        private ComboBox _typeFilterCombo;
        private ComboBox _taskFilterCombo;
        private TextBox _searchBox;
        private Button _refreshButton;
        private Button _readyButton;
        private Button _acceptButton;
        private Button _declineButton;
        private Button _moreActionsButton;
        private ContextMenuStrip _moreActionsMenu;
        private ToolStripMenuItem _dockModeMenuItem;
        private FlowLayoutPanel _actionRow;
        private DataGridView _grid;

        public EvidenceReviewTaskPaneControl(Func<ImageViewerControl> viewerResolver)
        {
            // A null resolver is replaced by one returning null, so the field is never null.
            _viewerResolver = viewerResolver ?? (() => null);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            Dock = DockStyle.Fill;
            // BuildUi has to run before ApplyTheme, since the theme helpers only color controls
            // that already exist and skip null ones.
            BuildUi();
            ApplyTheme(true);
            HookWorkbookEvents();
            // Items are first read when the control loads, not in the constructor.
            Load += (s, e) => RefreshItems();
        }

        /// <summary>
        /// In light mode customBackColor, when given, becomes the pane surface; dark mode ignores
        /// it, and the accent is the same in both modes.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            SurfaceColor = useDark ? Color.FromArgb(29, 31, 38) : (customBackColor ?? Color.FromArgb(246, 247, 249));
            CardColor = useDark ? Color.FromArgb(40, 43, 51) : Color.White;
            InputColor = useDark ? Color.FromArgb(33, 36, 44) : Color.White;
            TextPrimaryColor = useDark ? Color.WhiteSmoke : Color.FromArgb(31, 36, 43);
            TextMutedColor = useDark ? Color.FromArgb(162, 169, 180) : Color.FromArgb(105, 113, 125);
            AccentStrongColor = Color.FromArgb(24, 120, 92);

            BackColor = SurfaceColor;
            ForeColor = TextPrimaryColor;

            // The null checks let this run before BuildUi has created the layout panels.
            if (_root != null) _root.BackColor = SurfaceColor;
            if (_actionRow != null) _actionRow.BackColor = SurfaceColor;
            ApplyControlTheme(_titleLabel);
            ApplyControlTheme(_statusLabel);
            ApplyInputTheme(_reviewFilterCombo);
            ApplyInputTheme(_typeFilterCombo);
            ApplyInputTheme(_taskFilterCombo);
            ApplyInputTheme(_searchBox);
            ApplyButtonTheme(_refreshButton);
            ApplyButtonTheme(_readyButton);
            ApplyButtonTheme(_acceptButton);
            ApplyButtonTheme(_declineButton);
            ApplyButtonTheme(_moreActionsButton);
            ApplyMenuTheme(_moreActionsMenu);
            ApplyGridTheme();
        }

        /// <summary>
        /// Reflect current dock mode in the More-actions menu wording.
        /// </summary>
        public void SetDockedMode(bool isDocked)
        {
            // The flag is kept so a menu built later picks up the current mode; before the menu
            // item exists only the flag changes.
            _isDocked = isDocked;
            if (_dockModeMenuItem != null)
                _dockModeMenuItem.Text = isDocked ? "Undock" : "Dock";
        }

        /// <summary>
        /// Raised by the dock menu item. The control doesn't change its own docking; a subscriber
        /// has to act on this event, and SetDockedMode only updates the menu wording.
        /// </summary>
        public event EventHandler DockModeToggleRequested;

        /// <summary>
        /// Reloads all cuts from the active workbook, rebuilds the task filter, rebinds the grid
        /// and writes a summary to the status line. A failed workbook lookup is swallowed and
        /// leaves an empty list.
        /// </summary>
        public void RefreshItems(bool readCellValues = true)
        {
            Excel.Workbook workbook = null;
            try { workbook = Globals.ThisAddIn?.Application?.ActiveWorkbook; }
            catch { workbook = null; }
            if (workbook != null)
            {
                // Runs before BuildForWorkbook, and any failure is ignored so that building the
                // items is still attempted.
                try { Globals.ThisAddIn?.EnsureEvidenceReviewStateLoaded(workbook); }
                catch { }
            }

            // The old list is cleared before loading, so on a load failure the grid is bound to an
            // empty list rather than to stale items.
            _allItems.Clear();
            if (workbook != null)
            {
                try
                {
                    _allItems.AddRange(EvidenceReviewItem.BuildForWorkbook(workbook));
                }
                catch (Exception ex)
                {
                    // On failure the task filter is not rebuilt and keeps its previous choices,
                    // and the method returns before writing the summary.
                    SetStatus("Failed to load cuts: " + ex.Message);
                    BindGridRows(FilterItems());
                    return;
                }
            }

            RebuildTaskFilter();
            BindGridRows(FilterItems());

            var workbookName = string.Empty;
            // The cast to _Workbook reaches Name on the interop interface; any COM failure leaves
            // the name empty.
            try { workbookName = (workbook != null ? ((Excel._Workbook)workbook).Name : null) ?? string.Empty; }
            catch { }

            // With no items, the message depends only on whether a workbook name was read, so an
            // unreadable name also shows "No active workbook.".
            if (_allItems.Count == 0)
            {
                SetStatus(string.IsNullOrWhiteSpace(workbookName)
                    ? "No active workbook."
                    : "No CysaFen cuts in this workbook.");
            }
            else
            {
                // Example: 10 cuts, 3 of them accepted, and 2 of the other 7 needing attention
                // give "10 cut(s) — 7 awaiting sign-off, 2 need attention — " followed by the
                // workbook name. The attention count covers only unreviewed items, which are the
                // same rows BindGridRows draws in red.
                var open = _allItems.Count(i => !i.IsReviewed);
                var attention = _allItems.Count(i => !i.IsReviewed && i.NeedsAttention);
                SetStatus($"{_allItems.Count} cut(s) — {open} awaiting sign-off, {attention} need attention — {workbookName}");
            }
        }

        /// <summary>
        /// Refills the task filter with "All tasks" followed by the distinct non-blank task titles,
        /// deduplicated and sorted case-insensitively, and keeps the earlier choice when that title
        /// is still present.
        /// </summary>
        private void RebuildTaskFilter()
        {
            if (_taskFilterCombo == null) return;
            var previous = _taskFilterCombo.SelectedItem as string;
            // Clearing and refilling raise SelectedIndexChanged; the flag stops the task combo's
            // handler from rebinding the grid midway, and the caller binds once afterwards.
            _suppressGridEvents = true;
            try
            {
                _taskFilterCombo.Items.Clear();
                _taskFilterCombo.Items.Add(AllTasksOption);
                foreach (var title in _allItems
                    .Select(i => i.TaskTitle ?? string.Empty)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
                {
                    _taskFilterCombo.Items.Add(title);
                }

                // IndexOf matches exact text, so a previous title that now survives deduplication
                // only in a different case falls back to index 0, "All tasks".
                var idx = previous == null ? -1 : _taskFilterCombo.Items.IndexOf(previous);
                _taskFilterCombo.SelectedIndex = idx >= 0 ? idx : 0;
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        /// <summary>
        /// The menu is not in the Controls collection, so it is disposed here explicitly, next to
        /// unhooking the workbook events.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                UnhookWorkbookEvents();
                _moreActionsMenu?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the five-row layout: title, filter row, action buttons, grid and status line, and
        /// wires every control to its handler.
        /// </summary>
        private void BuildUi()
        {
            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(16, 14, 16, 12)
            };
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));

            _titleLabel = new Label
            {
                Text = "Evidence Review",
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold)
            };

            var filterRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Margin = new Padding(0)
            };
            // Column shares add up to 100%: status filter 24, type filter 22, task filter 30,
            // search box 24.
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24F));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24F));

            _reviewFilterCombo = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 4, 4, 4)
            };
            // FilterItems matches these labels by their text, so renaming one here needs the same
            // change there.
            _reviewFilterCombo.Items.AddRange(new object[]
            {
                "All", "Open", "Ready for sign-off", "Accepted", "Declined", NeedsAttentionOption
            });
            _reviewFilterCombo.SelectedIndex = 0;
            // Each filter change filters _allItems again and rebinds the whole grid.
            _reviewFilterCombo.SelectedIndexChanged += (s, e) => BindGridRows(FilterItems());

            _typeFilterCombo = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(4, 4, 4, 4)
            };
            // Compared case-insensitively with each item's CutType; "All types" turns the filter
            // off.
            _typeFilterCombo.Items.AddRange(new object[] { "All types", "text", "table", "sum", "error", "tick", "note", "redact" });
            _typeFilterCombo.SelectedIndex = 0;
            _typeFilterCombo.SelectedIndexChanged += (s, e) => BindGridRows(FilterItems());

            _taskFilterCombo = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(4, 4, 4, 4)
            };
            _taskFilterCombo.Items.Add(AllTasksOption);
            _taskFilterCombo.SelectedIndex = 0;
            // Only this handler checks _suppressGridEvents, because RebuildTaskFilter changes this
            // combo's items and selection from code.
            _taskFilterCombo.SelectedIndexChanged += (s, e) =>
            {
                if (!_suppressGridEvents) BindGridRows(FilterItems());
            };

            _searchBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 4, 0, 4)
            };
            // Runs on every change to the text, filtering again on each keystroke.
            _searchBox.TextChanged += (s, e) => BindGridRows(FilterItems());

            filterRow.Controls.Add(_reviewFilterCombo, 0, 0);
            filterRow.Controls.Add(_typeFilterCombo, 1, 0);
            filterRow.Controls.Add(_taskFilterCombo, 2, 0);
            filterRow.Controls.Add(_searchBox, 3, 0);

            // Sized to its buttons with wrapping off, so the buttons stay on one line and
            // UpdateMoreActionsButtonWidth shortens the last one when space runs out.
            _actionRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Margin = new Padding(0, 0, 0, 4),
                Padding = new Padding(0, 6, 0, 2)
            };

            _refreshButton = CreateButton("Refresh", RefreshButton_Click);
            // SetItemsStatus normalizes these status strings; Decline asks for a reason before
            // anything is written.
            _readyButton = CreateButton("Ready", (s, e) => SetSelectedStatus("ReadyForSignOff"));
            _acceptButton = CreateButton("Accept", (s, e) => SetSelectedStatus("Accepted"));
            _declineButton = CreateButton("Decline", (s, e) => SetSelectedStatus("Declined", requireComment: true));
            _moreActionsMenu = CreateMoreActionsMenu();
            _moreActionsButton = CreateButton(MoreActionsText, ShowMoreActionsMenu);
            _moreActionsButton.AccessibleName = "More actions";
            _moreActionsButton.AccessibleDescription = "Open additional Evidence Review actions.";

            _actionRow.Controls.Add(_refreshButton);
            _actionRow.Controls.Add(_readyButton);
            _actionRow.Controls.Add(_acceptButton);
            _actionRow.Controls.Add(_declineButton);
            _actionRow.Controls.Add(_moreActionsButton);
            // Recomputes the More-actions label whenever the row is resized; the call below sets
            // it once at the start.
            _actionRow.SizeChanged += (s, e) => UpdateMoreActionsButtonWidth();
            UpdateMoreActionsButtonWidth();

            // Full-row multi-selection feeds GetSelectedItems. The grid is editable only so the
            // checkbox column can be toggled; every other column is read-only.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ScrollBars = ScrollBars.Both,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                ReadOnly = false,
                BackgroundColor = CardColor,
                BorderStyle = BorderStyle.FixedSingle,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 34,
                EnableHeadersVisualStyles = false
            };
            _grid.RowTemplate.Height = 32;

            // Column names serve as keys in UpdateReviewedCellsInGrid and the event handlers, and
            // the column order must match the value array in BindGridRows.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Reviewed",
                HeaderText = "✓",
                Width = 36,
                MinimumWidth = 28,
                ReadOnly = false,
                ThreeState = false,
                ToolTipText = "Accepted"
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Status",
                HeaderText = "Status",
                Width = 120,
                MinimumWidth = 80,
                ReadOnly = true
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Task",
                HeaderText = "Task",
                Width = 120,
                MinimumWidth = 70,
                ReadOnly = true
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Type", Width = 64, MinimumWidth = 48, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sheet", HeaderText = "Sheet", Width = 90, MinimumWidth = 60, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cell", HeaderText = "Cell", Width = 60, MinimumWidth = 44, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Document", HeaderText = "Document", Width = 160, MinimumWidth = 80, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Page", HeaderText = "Pg", Width = 40, MinimumWidth = 32, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ExtractedBy",
                HeaderText = "Extracted by",
                Width = 120,
                MinimumWidth = 70,
                ReadOnly = true
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Comment",
                HeaderText = "Latest comment",
                Width = 180,
                MinimumWidth = 90,
                ReadOnly = true
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ReviewedBy",
                HeaderText = "Reviewed by",
                Width = 110,
                MinimumWidth = 70,
                ReadOnly = true
            });

            // Checkbox edits go through CurrentCellDirtyStateChanged and CellContentClick, which
            // commit at once, and then CellValueChanged, which writes the new status.
            // Double-click, Enter and single selection drive navigation and toggling.
            _grid.CellContentClick += Grid_CellContentClick;
            _grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
            _grid.CellValueChanged += Grid_CellValueChanged;
            _grid.CellDoubleClick += Grid_ActivateRow;
            _grid.PreviewKeyDown += Grid_PreviewKeyDown;
            _grid.KeyDown += Grid_KeyDown;
            _grid.SelectionChanged += Grid_SelectionChanged;

            _statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };

            _root.Controls.Add(_titleLabel, 0, 0);
            _root.Controls.Add(filterRow, 0, 1);
            _root.Controls.Add(_actionRow, 0, 2);
            _root.Controls.Add(_grid, 0, 3);
            _root.Controls.Add(_statusLabel, 0, 4);
            Controls.Add(_root);
        }

        /// <summary>
        /// AutoSize fits each button to its text with a 28 px minimum height.
        /// </summary>
        private Button CreateButton(string text, EventHandler onClick)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(0, 28),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 4, 4),
                Padding = new Padding(8, 1, 8, 1)
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Each brace entry calls Items.Add(text, image, handler) with no image. The dock toggle
        /// item comes last and gets its label through SetDockedMode, so it reads "Undock" or "Dock"
        /// according to _isDocked.
        /// </summary>
        private ContextMenuStrip CreateMoreActionsMenu()
        {
            var menu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Renderer = new ToolStripProfessionalRenderer(new EvidenceReviewMenuColorTable()),
                Items =
                {
                    { "Add comment…", null, CommentSelected_Click },
                    { "View comments…", null, ViewCommentsSelected_Click },
                    new ToolStripSeparator(),
                    { "Export CSV…", null, ExportCsv_Click },
                    { "Clear status (Open)", null, (s, e) => SetSelectedStatus("Open") },
                    { "Sign off task", null, SignOffTask_Click },
                    new ToolStripSeparator()
                }
            };
            _dockModeMenuItem = new ToolStripMenuItem();
            _dockModeMenuItem.Click += (s, e) => DockModeToggleRequested?.Invoke(this, EventArgs.Empty);
            menu.Items.Add(_dockModeMenuItem);
            SetDockedMode(_isDocked);
            return menu;
        }

        private void ShowMoreActionsMenu(object sender, EventArgs e)
        {
            if (_moreActionsButton == null || _moreActionsMenu == null) return;
            // Anchors the menu at the button's lower-left corner, so it drops down just below it.
            _moreActionsMenu.Show(_moreActionsButton, new Point(0, _moreActionsButton.Height));
        }

        /// <summary>
        /// Picks the full or the compact More-actions label by adding the other buttons' widths to
        /// the full label's width and comparing the total with the row's inner width.
        /// </summary>
        private void UpdateMoreActionsButtonWidth()
        {
            if (_actionRow == null || _moreActionsButton == null) return;

            int availableWidth = _actionRow.ClientSize.Width - _actionRow.Padding.Horizontal;
            // The width is zero or negative before layout, and the label is then left as it is.
            if (availableWidth <= 0) return;

            int otherWidth = 0;
            foreach (Control control in _actionRow.Controls)
            {
                if (ReferenceEquals(control, _moreActionsButton)) continue;
                otherWidth += control.GetPreferredSize(Size.Empty).Width + control.Margin.Horizontal;
            }

            // The text is set to the full label only for measuring and then restored, so the
            // measurement doesn't depend on which label is showing.
            string originalText = _moreActionsButton.Text;
            _moreActionsButton.Text = MoreActionsText;
            int fullWidth = _moreActionsButton.GetPreferredSize(Size.Empty).Width + _moreActionsButton.Margin.Horizontal;
            _moreActionsButton.Text = originalText;

            // Example: 300 px available, other buttons 240 px and a full label of 90 px give 330 >
            // 300, so the compact "▼" is used; the full label returns once the row reaches 330 px.
            string nextText = otherWidth + fullWidth <= availableWidth
                ? MoreActionsText
                : MoreActionsCompactText;
            if (!string.Equals(_moreActionsButton.Text, nextText, StringComparison.Ordinal))
                _moreActionsButton.Text = nextText;
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            RefreshItems();
        }

        /// <summary>
        /// Adds one comment to every selected cut that has a snip id; blank input or a cancelled
        /// prompt ends the action without a message.
        /// </summary>
        private void CommentSelected_Click(object sender, EventArgs e)
        {
            var items = GetSelectedItems().ToList();
            if (items.Count == 0)
            {
                SetStatus("Select one or more rows first.");
                return;
            }

            if (!SnipReviewPrompt.TryGetComment("Add review comment", "Comment:", out var body) || string.IsNullOrWhiteSpace(body))
                return;

            Excel.Workbook workbook = null;
            try { workbook = Globals.ThisAddIn?.Application?.ActiveWorkbook; }
            catch { }
            if (workbook == null)
            {
                SetStatus("No active workbook.");
                return;
            }

            int added = 0;
            foreach (var item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.SnipId)) continue;
                // The local LatestComment is set only when the service reports success, using the
                // current user label and the trimmed text.
                if (CysaFenCellLinkService.Instance.AddReviewComment(workbook, item.SnipId, body))
                {
                    item.LatestComment = CysaFenUserIdentity.GetCurrentUserLabel() + ": " + body.Trim();
                    added++;
                }
            }

            // Rewrites the selected rows from their items, so the new latest comment appears
            // without a full refresh.
            UpdateReviewedCellsInGrid(items);
            SetStatus(added == 0
                ? "No comments added."
                : $"{added} comment(s) added. Save the workbook to persist.");
        }

        /// <summary>
        /// Shows the full comment history for exactly one selected cut; zero or several selected
        /// rows only set a status message.
        /// </summary>
        private void ViewCommentsSelected_Click(object sender, EventArgs e)
        {
            var items = GetSelectedItems().ToList();
            if (items.Count == 0)
            {
                SetStatus("Select a row first.");
                return;
            }
            if (items.Count > 1)
            {
                SetStatus("Select a single row to view comments.");
                return;
            }

            var item = items[0];
            if (item == null || string.IsNullOrWhiteSpace(item.SnipId))
            {
                SetStatus("Selected cut has no snip id.");
                return;
            }

            Excel.Workbook workbook = null;
            try { workbook = Globals.ThisAddIn?.Application?.ActiveWorkbook; }
            catch { }
            if (workbook == null)
            {
                SetStatus("No active workbook.");
                return;
            }

            if (!CysaFenCellLinkService.Instance.TryGetReviewComments(workbook, item.SnipId, out var comments))
            {
                SetStatus("Unable to load comments for this cut.");
                return;
            }

            // The label is "Sheet!A1" when a cell address exists, otherwise the document name, or
            // "Cut" when that is also null.
            string label = string.IsNullOrWhiteSpace(item.CellAddress)
                ? (item.DocumentName ?? "Cut")
                : $"{item.SheetName ?? string.Empty}!{item.CellAddress}";

            SnipReviewPrompt.ShowCommentHistory("Review comments — " + label, comments);
        }

        /// <summary>
        /// Exports the rows that pass the current filters, not the selection, in the same order the
        /// grid shows them.
        /// </summary>
        private void ExportCsv_Click(object sender, EventArgs e)
        {
            var items = FilterItems();
            if (items == null || items.Count == 0)
            {
                SetStatus("Nothing to export — adjust filters or refresh.");
                return;
            }

            Excel.Workbook workbook = null;
            try { workbook = Globals.ThisAddIn?.Application?.ActiveWorkbook; }
            catch { }
            if (workbook == null)
            {
                SetStatus("No active workbook.");
                return;
            }

            var defaultName = "EvidenceReview.csv";
            try
            {
                // Example: a workbook named "Budget.xlsx" suggests "Budget_EvidenceReview.csv"; a
                // failed or blank name keeps "EvidenceReview.csv".
                var wbName = ((Excel._Workbook)workbook).Name;
                if (!string.IsNullOrWhiteSpace(wbName))
                    defaultName = Path.GetFileNameWithoutExtension(wbName) + "_EvidenceReview.csv";
            }
            catch { }

            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "Export Evidence Review";
                dialog.Filter = "CSV (*.csv)|*.csv";
                dialog.DefaultExt = "csv";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                dialog.FileName = defaultName;
                // The pane's form owns the dialog; cancelling returns without a message.
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;

                try
                {
                    WriteEvidenceReviewCsv(dialog.FileName, workbook, items);
                    SetStatus($"Exported {items.Count} cut(s) to {Path.GetFileName(dialog.FileName)}");
                }
                catch (Exception ex)
                {
                    SetStatus("Export failed: " + ex.Message);
                    MessageBox.Show("Export failed: " + ex.Message, "Evidence Review",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Writes a header line and then one line per item in the same 14 columns, with every field
        /// passed through EscapeCsv.
        /// </summary>
        private static void WriteEvidenceReviewCsv(string path, Excel.Workbook workbook, IList<EvidenceReviewItem> items)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", new[]
            {
                EscapeCsv("SnipId"), EscapeCsv("Status"), EscapeCsv("Type"), EscapeCsv("Sheet"), EscapeCsv("Cell"),
                EscapeCsv("Document"), EscapeCsv("DocumentPath"), EscapeCsv("Page"), EscapeCsv("ExtractedBy"),
                EscapeCsv("ReviewedBy"), EscapeCsv("ReviewedUtc"), EscapeCsv("LatestComment"),
                EscapeCsv("CommentCount"), EscapeCsv("Comments")
            }));

            foreach (var item in items)
            {
                if (item == null) continue;

                IList<SnipReviewComment> comments = null;
                // Comments are looked up per item from the workbook; a missing snip id or a failed
                // lookup leaves an empty list instead of null.
                if (!string.IsNullOrWhiteSpace(item.SnipId))
                    CysaFenCellLinkService.Instance.TryGetReviewComments(workbook, item.SnipId, out comments);
                comments = comments ?? new List<SnipReviewComment>();
                // Null comments and comments with blank bodies are left out of the count.
                int commentCount = comments.Count(c => c != null && !string.IsNullOrWhiteSpace(c.Body));
                // The "o" format writes the round-trip ISO 8601 form; unreviewed items get an
                // empty cell.
                string reviewedUtc = item.ReviewedUtc.HasValue ? item.ReviewedUtc.Value.ToString("o") : string.Empty;

                sb.AppendLine(string.Join(",", new[]
                {
                    EscapeCsv(item.SnipId),
                    EscapeCsv(SnipReviewStatus.DisplayLabel(item.ReviewStatus)),
                    EscapeCsv(item.CutType),
                    EscapeCsv(item.SheetName),
                    EscapeCsv(item.CellAddress),
                    EscapeCsv(item.DocumentName),
                    EscapeCsv(item.DocumentPath),
                    EscapeCsv(item.Page.ToString()),
                    EscapeCsv(item.ExtractedBy),
                    EscapeCsv(item.ReviewedBy),
                    EscapeCsv(reviewedUtc),
                    EscapeCsv(item.LatestComment),
                    EscapeCsv(commentCount.ToString()),
                    EscapeCsv(SnipReviewComment.FormatHistoryForCsv(comments))
                }));
            }

            // The UTF-8 byte-order mark lets Excel recognise the encoding when it opens the file
            // directly.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        /// <summary>
        /// Builds one CSV field. Null or empty input becomes an empty field, a leading formula
        /// character gets an apostrophe prefix, and quotes are doubled with the whole field wrapped
        /// in quotes when needed.
        /// </summary>
        private static string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // A leading =, +, -, @, tab or carriage return gets an apostrophe prefix, so a
            // spreadsheet opening the file shows the text instead of evaluating it; for example,
            // =SUM(A1) is written as '=SUM(A1).
            if ("=+-@\t\r".IndexOf(value[0]) >= 0) value = "'" + value;
            // Commas, quotes, line breaks, and whitespace at either end all require quoting; for
            // example, Say "hi", ok becomes "Say ""hi"", ok".
            bool needsQuotes = value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 || char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[value.Length - 1]);
            string escaped = value.Replace("\"", "\"\"");
            return needsQuotes ? "\"" + escaped + "\"" : escaped;
        }

        /// <summary>
        /// Applies a status to the selected rows; when requireComment is set, a blank or cancelled
        /// reason stops the action before any write.
        /// </summary>
        private void SetSelectedStatus(string status, bool requireComment = false)
        {
            var items = GetSelectedItems().ToList();
            if (items.Count == 0)
            {
                SetStatus("Select one or more rows first.");
                return;
            }

            string commentBody = null;
            if (requireComment)
            {
                if (!SnipReviewPrompt.TryGetComment("Decline cut", "Reason (required):", out commentBody) ||
                    string.IsNullOrWhiteSpace(commentBody))
                {
                    SetStatus("Decline cancelled — a reason is required.");
                    return;
                }
            }

            SetItemsStatus(items, status, commentBody, requireComment);
        }

        /// <summary>
        /// Checkbox and Enter toggling map onto two statuses only: checked means Accepted and
        /// unchecked means Open.
        /// </summary>
        private void SetItemsReviewed(IList<EvidenceReviewItem> items, bool reviewed)
        {
            SetItemsStatus(items, reviewed ? "Accepted" : "Open", null, false);
        }

        /// <summary>
        /// Writes the status for each item through the cell-link service and copies each success
        /// into the item. It then refreshes the affected rows, syncs task completion and reports
        /// how many cuts changed.
        /// </summary>
        private void SetItemsStatus(IList<EvidenceReviewItem> items, string status, string commentBody, bool requireComment)
        {
            Excel.Workbook workbook = null;
            try { workbook = Globals.ThisAddIn?.Application?.ActiveWorkbook; }
            catch { workbook = null; }
            if (workbook == null)
            {
                SetStatus("No active workbook.");
                return;
            }

            if (items == null || items.Count == 0)
            {
                SetStatus("Select one or more rows first.");
                return;
            }

            // Normalized once, so the service call, the item and the "Open" comparison below all
            // use the same spelling.
            var normalized = SnipReviewStatus.Normalize(status);
            int changed = 0;
            foreach (var item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.SnipId)) continue;
                // Items whose write fails keep their old values. The grid refresh below then
                // resets their checkbox and status to those values, which undoes a click the
                // service refused.
                if (CysaFenCellLinkService.Instance.SetReviewStatus(workbook, item.SnipId, normalized, commentBody, requireComment))
                {
                    item.ReviewStatus = normalized;
                    item.IsReviewed = SnipReviewStatus.IsAccepted(normalized);
                    item.ReviewedUtc = DateTime.UtcNow;
                    item.ReviewedBy = CysaFenUserIdentity.GetCurrentUserLabel();
                    // Example: declining with the reason " wrong page " gives the user label, ":
                    // ", the Declined display label and " — wrong page".
                    if (!string.IsNullOrWhiteSpace(commentBody))
                        item.LatestComment = item.ReviewedBy + ": " + SnipReviewStatus.DisplayLabel(normalized) + " — " + commentBody.Trim();
                    else
                        item.LatestComment = item.ReviewedBy + ": " + SnipReviewStatus.DisplayLabel(normalized);
                    // Reopening clears the reviewer and time after LatestComment was built, so the
                    // comment still names who reopened the cut.
                    if (string.Equals(normalized, "Open", StringComparison.Ordinal))
                    {
                        item.ReviewedUtc = null;
                        item.ReviewedBy = string.Empty;
                    }
                    changed++;
                }
            }

            UpdateReviewedCellsInGrid(items);
            // Task completion is recalculated for the task of every item passed in, changed or
            // not; a failure here doesn't undo the status writes.
            try { EvidenceSignOffService.SyncTaskCompletion(workbook, items.Where(i => i != null).Select(i => i.TaskId)); }
            catch { }

            SetStatus(changed == 0
                ? "No review changes applied."
                : $"{changed} cut(s) set to {SnipReviewStatus.DisplayLabel(normalized)}. Save the workbook to persist.");
        }

        /// <summary>
        /// Copies review fields from the given items onto bound row items with the same snip id,
        /// compared case-insensitively with the first match winning, and rewrites those rows'
        /// visible cells.
        /// </summary>
        private void UpdateReviewedCellsInGrid(IEnumerable<EvidenceReviewItem> items)
        {
            var lookup = items
                .Where(i => i != null && !string.IsNullOrWhiteSpace(i.SnipId))
                .GroupBy(i => i.SnipId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Setting cell values raises CellValueChanged; the flag keeps that handler from
            // writing the status a second time.
            _suppressGridEvents = true;
            try
            {
                // Rows whose items are not in the lookup are left unchanged. When the items came
                // from the grid's own selection, source and row item are the same object, so only
                // the cells are rewritten.
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    var item = row.Tag as EvidenceReviewItem;
                    EvidenceReviewItem source;
                    if (item != null && !string.IsNullOrWhiteSpace(item.SnipId) && lookup.TryGetValue(item.SnipId, out source) && source != null)
                    {
                        item.IsReviewed = source.IsReviewed;
                        item.ReviewedUtc = source.ReviewedUtc;
                        item.ReviewedBy = source.ReviewedBy;
                        item.ReviewStatus = source.ReviewStatus;
                        item.LatestComment = source.LatestComment;
                        row.Cells["Reviewed"].Value = item.IsReviewed;
                        row.Cells["Status"].Value = SnipReviewStatus.DisplayLabel(item.ReviewStatus);
                        if (_grid.Columns.Contains("Task"))
                            row.Cells["Task"].Value = item.TaskTitle ?? string.Empty;
                        row.Cells["ExtractedBy"].Value = item.ExtractedBy ?? string.Empty;
                        row.Cells["Comment"].Value = item.LatestComment ?? string.Empty;
                        row.Cells["ReviewedBy"].Value = item.ReviewedBy ?? string.Empty;
                    }
                }
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        /// <summary>
        /// Signs off each distinct task among the selected rows and adds up the evidence counts the
        /// service returns.
        /// </summary>
        private void SignOffTask_Click(object sender, EventArgs e)
        {
            Excel.Workbook workbook = null;
            try { workbook = Globals.ThisAddIn?.Application?.ActiveWorkbook; }
            catch { workbook = null; }
            if (workbook == null)
            {
                SetStatus("No active workbook.");
                return;
            }

            // Task ids are compared case-insensitively, so three rows in task "T1" and one in "t1"
            // give a single id.
            var taskIds = GetSelectedItems()
                .Where(i => i != null && !string.IsNullOrWhiteSpace(i.TaskId))
                .Select(i => i.TaskId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (taskIds.Count == 0)
            {
                SetStatus("Select rows that belong to a work-program task first.");
                return;
            }

            var totalEvidence = taskIds.Sum(taskId => EvidenceSignOffService.SignOffTask(workbook, taskId));
            // The full reload picks up the status changes the sign-off made; the sign-off summary
            // then replaces the status line the reload wrote.
            RefreshItems();
            SetStatus($"Signed off {taskIds.Count} task(s) and {totalEvidence} evidence item(s). Save the workbook to persist.");
        }

        /// <summary>
        /// Lazily yields the items tagged on the selected rows in SelectedRows order, skipping rows
        /// without an item tag.
        /// </summary>
        private IEnumerable<EvidenceReviewItem> GetSelectedItems()
        {
            foreach (DataGridViewRow row in _grid.SelectedRows)
            {
                if (row.Tag is EvidenceReviewItem item)
                    yield return item;
            }
        }

        /// <summary>
        /// Applies the status, type, task and search filters to _allItems in turn, with every
        /// comparison ignoring case, and returns a new list without nulls.
        /// </summary>
        private List<EvidenceReviewItem> FilterItems()
        {
            IEnumerable<EvidenceReviewItem> items = _allItems;
            var statusFilter = _reviewFilterCombo?.SelectedItem as string ?? "All";

            // Status choices other than "All" compare the normalized status, except Accepted,
            // which uses IsAccepted. The needs-attention choice here includes reviewed cuts,
            // unlike the count on the status line.
            if (string.Equals(statusFilter, "Open", StringComparison.OrdinalIgnoreCase))
                items = items.Where(i => i != null && string.Equals(SnipReviewStatus.Normalize(i.ReviewStatus), "Open", StringComparison.Ordinal));
            else if (string.Equals(statusFilter, "Ready for sign-off", StringComparison.OrdinalIgnoreCase))
                items = items.Where(i => i != null && string.Equals(SnipReviewStatus.Normalize(i.ReviewStatus), "ReadyForSignOff", StringComparison.Ordinal));
            else if (string.Equals(statusFilter, "Accepted", StringComparison.OrdinalIgnoreCase))
                items = items.Where(i => i != null && SnipReviewStatus.IsAccepted(i.ReviewStatus));
            else if (string.Equals(statusFilter, "Declined", StringComparison.OrdinalIgnoreCase))
                items = items.Where(i => i != null && string.Equals(SnipReviewStatus.Normalize(i.ReviewStatus), "Declined", StringComparison.Ordinal));
            else if (string.Equals(statusFilter, NeedsAttentionOption, StringComparison.OrdinalIgnoreCase))
                items = items.Where(i => i != null && i.NeedsAttention);

            var typeFilter = _typeFilterCombo?.SelectedItem as string ?? "All types";
            if (!string.Equals(typeFilter, "All types", StringComparison.OrdinalIgnoreCase))
                items = items.Where(i => i != null && string.Equals(i.CutType, typeFilter, StringComparison.OrdinalIgnoreCase));

            var taskFilter = _taskFilterCombo?.SelectedItem as string ?? AllTasksOption;
            if (!string.Equals(taskFilter, AllTasksOption, StringComparison.OrdinalIgnoreCase))
                items = items.Where(i => i != null && string.Equals(i.TaskTitle, taskFilter, StringComparison.OrdinalIgnoreCase));

            // The search text is trimmed and matched as a substring in any of ten fields; for
            // example, "inv" matches a DocumentName of "Invoice.pdf".
            var search = (_searchBox?.Text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(search))
            {
                items = items.Where(i => i != null &&
                    (Contains(i.DocumentName, search) ||
                     Contains(i.DocumentPath, search) ||
                     Contains(i.SheetName, search) ||
                     Contains(i.CellAddress, search) ||
                     Contains(i.ExtractedBy, search) ||
                     Contains(i.ReviewedBy, search) ||
                     Contains(i.LatestComment, search) ||
                     Contains(SnipReviewStatus.DisplayLabel(i.ReviewStatus), search) ||
                     Contains(i.TaskTitle, search) ||
                     Contains(i.CutType, search)));
            }

            // Nothing is enumerated until this ToList, so the chained filters run in one pass.
            return items.Where(i => i != null).ToList();
        }

        /// <summary>
        /// Blank or null text never matches.
        /// </summary>
        private static bool Contains(string haystack, string needle)
        {
            return !string.IsNullOrWhiteSpace(haystack) &&
                   haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Replaces all grid rows with the given items; a null list leaves the grid empty, and the
        /// finally block still clears the flag.
        /// </summary>
        private void BindGridRows(IList<EvidenceReviewItem> items)
        {
            _suppressGridEvents = true;
            try
            {
                _grid.Rows.Clear();
                if (items == null) return;
                foreach (var item in items)
                {
                    // Values follow the column order set in BuildUi; Rows.Add returns the index
                    // that is then used to tag and color the new row.
                    var index = _grid.Rows.Add(new object[]
                    {
                        item.IsReviewed,
                        SnipReviewStatus.DisplayLabel(item.ReviewStatus),
                        item.TaskTitle ?? string.Empty,
                        item.CutType ?? string.Empty,
                        item.SheetName ?? string.Empty,
                        item.CellAddress ?? string.Empty,
                        item.DocumentName ?? string.Empty,
                        item.Page,
                        item.ExtractedBy ?? string.Empty,
                        item.LatestComment ?? string.Empty,
                        item.ReviewedBy ?? string.Empty
                    });
                    // Every handler gets from a row back to its item through this Tag.
                    _grid.Rows[index].Tag = item;
                    // Unreviewed cuts that need attention are drawn in the error color; rows keep
                    // this color until the grid is bound again.
                    if (item.NeedsAttention && !item.IsReviewed)
                        _grid.Rows[index].DefaultCellStyle.ForeColor = SnipColors.Error;
                }
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        /// <summary>
        /// A checkbox click leaves the cell dirty until it loses focus; committing here makes
        /// CellValueChanged fire straight away.
        /// </summary>
        private void Grid_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (_suppressGridEvents) return;
            if (_grid.IsCurrentCellDirty &&
                _grid.CurrentCell is DataGridViewCheckBoxCell &&
                string.Equals(_grid.Columns[_grid.CurrentCell.ColumnIndex].Name, "Reviewed", StringComparison.Ordinal))
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Commits the same way when a click reaches the checkbox content while the cell is still
        /// dirty.
        /// </summary>
        private void Grid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (_suppressGridEvents || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!string.Equals(_grid.Columns[e.ColumnIndex].Name, "Reviewed", StringComparison.Ordinal)) return;
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// Turns a committed checkbox change into a status write for that one row.
        /// </summary>
        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_suppressGridEvents || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!string.Equals(_grid.Columns[e.ColumnIndex].Name, "Reviewed", StringComparison.Ordinal)) return;

            var item = _grid.Rows[e.RowIndex].Tag as EvidenceReviewItem;
            if (item == null || string.IsNullOrWhiteSpace(item.SnipId)) return;

            bool reviewed;
            // A value that can't be converted counts as the opposite of the item's current state.
            try { reviewed = Convert.ToBoolean(_grid.Rows[e.RowIndex].Cells["Reviewed"].Value); }
            catch { reviewed = !item.IsReviewed; }

            // Nothing is written when the checkbox already matches the item.
            if (item.IsReviewed == reviewed) return;
            SetItemsReviewed(new[] { item }, reviewed);
        }

        /// <summary>
        /// Marks Enter as an input key, so the grid raises KeyDown for it instead of handling it as
        /// a dialog key.
        /// </summary>
        private void Grid_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
                e.IsInputKey = true;
        }

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (_suppressGridEvents) return;
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key stops the grid's default move to the next row.
                e.Handled = true;
                e.SuppressKeyPress = true;
                ToggleSelectedReviewed();
            }
        }

        /// <summary>
        /// Falls back to the current row when no rows are selected.
        /// </summary>
        private void ToggleSelectedReviewed()
        {
            var items = GetSelectedItems().ToList();
            if (items.Count == 0 && _grid.CurrentRow?.Tag is EvidenceReviewItem current)
                items.Add(current);

            if (items.Count == 0)
            {
                SetStatus("Select one or more rows first.");
                return;
            }

            // If any chosen cut is not accepted, all of them become Accepted; they are reopened
            // only when every one is already accepted. For example, two accepted cuts and one open
            // cut all become Accepted.
            bool reviewed = items.Any(i => i != null && !i.IsReviewed);
            SetItemsReviewed(items, reviewed);
        }

        /// <summary>
        /// Double-click navigation ignores the checkbox column, so quick toggling doesn't also jump
        /// to the cut; a header row index of -1 is ignored as well.
        /// </summary>
        private void Grid_ActivateRow(object sender, DataGridViewCellEventArgs e)
        {
            if (_suppressGridEvents || e.RowIndex < 0) return;
            if (e.ColumnIndex >= 0 &&
                string.Equals(_grid.Columns[e.ColumnIndex].Name, "Reviewed", StringComparison.Ordinal))
            {
                return;
            }

            ActivateRow(_grid.Rows[e.RowIndex].Tag as EvidenceReviewItem);
        }

        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            if (_suppressGridEvents) return;
            // Only a single-row selection navigates, so building up a multi-row selection doesn't
            // jump.
            if (_grid.SelectedRows.Count != 1) return;
            ActivateRow(_grid.SelectedRows[0].Tag as EvidenceReviewItem);
        }

        /// <summary>
        /// Asks the add-in to navigate to the cut; the add-in's own message wins, and otherwise a
        /// generic success or failure text is shown.
        /// </summary>
        private void ActivateRow(EvidenceReviewItem item)
        {
            if (item == null) return;

            string navStatus = null;
            bool navigated = Globals.ThisAddIn != null && Globals.ThisAddIn.TryNavigateEvidenceReview(item, out navStatus);
            SetStatus(string.IsNullOrWhiteSpace(navStatus) ? (navigated ? "Jumped to cut." : "Unable to jump.") : navStatus);
        }

        private void SetStatus(string message)
        {
            if (_statusLabel != null)
                _statusLabel.Text = message ?? string.Empty;
        }

        /// <summary>
        /// BeginInvoke defers the refresh to the control's message loop instead of running it
        /// inside the Excel event; if posting fails, for example before the handle exists, the
        /// refresh runs inline.
        /// </summary>
        private void Application_WorkbookActivate(Excel.Workbook Wb)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke((Action)(() => RefreshItems()));
            }
            catch
            {
                RefreshItems();
            }
        }

        private void ApplyControlTheme(Control control)
        {
            if (control == null) return;
            control.BackColor = SurfaceColor;
            control.ForeColor = TextPrimaryColor;
        }

        private void ApplyInputTheme(Control control)
        {
            if (control == null) return;
            control.BackColor = InputColor;
            control.ForeColor = TextPrimaryColor;
        }

        /// <summary>
        /// Buttons keep white text on the accent color in both themes.
        /// </summary>
        private void ApplyButtonTheme(Button button)
        {
            if (button == null) return;
            button.BackColor = AccentStrongColor;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = AccentStrongColor;
        }

        /// <summary>
        /// Sets colors on the strip and on each item; the renderer's color table covers
        /// backgrounds, selection and separators.
        /// </summary>
        private void ApplyMenuTheme(ContextMenuStrip menu)
        {
            if (menu == null) return;
            menu.BackColor = CardColor;
            menu.ForeColor = TextPrimaryColor;

            foreach (ToolStripItem item in menu.Items)
            {
                item.BackColor = CardColor;
                item.ForeColor = TextPrimaryColor;
            }
        }

        /// <summary>
        /// EnableHeadersVisualStyles has to be false, or the header colors set here give way to the
        /// system style. The grid line color is the same in both themes.
        /// </summary>
        private void ApplyGridTheme()
        {
            if (_grid == null) return;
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
    }
}
