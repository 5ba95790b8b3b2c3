/*
 * Edits one AuditTask in a modal dialog. The constructor builds the controls, fills the procedure
 * list from the task type registry and the managed configuration, and then copies the task's
 * values into the controls. While the dialog is open it listens to Excel selection changes and
 * copies the selected sheet and address into the worksheet and range boxes, but only when the
 * selection is in the task's own workbook. For sheet-scoped procedures, AuditTaskDocumentResolver
 * matches the worksheet range against the loaded documents; matched documents are locked as
 * checked, and other checked documents are kept as extras. Save validates the target, captures the
 * range, parses the tolerance and writes every field back to the task. The flags _loadingTask,
 * _suppressDocumentItemCheck and _showingGeneratedTargetHint stop event handlers from reacting to
 * the dialog's own changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Cyotek.Windows.Forms;

namespace ExcelAddIn1
{
    internal sealed class AuditTaskEditForm : Form
    {
        /// <summary>
        /// The task object is edited in place. Ok_Click writes every edited field back, and Excel
        /// seeding in LoadTask or in the procedure switch can also fill its worksheet and range.
        /// </summary>
        private readonly AuditTask _task;
        private readonly ImageViewerControl _viewer;
        private readonly Microsoft.Office.Interop.Excel.Workbook _workbook;
        /// <summary>
        /// Excel application whose SheetSelectionChange event this form subscribes to in
        /// OnHandleCreated. It stays null when the subscription failed and is released in
        /// OnFormClosed.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application _selectionApplication;
        private TextBox _titleBox;
        private ComboBox _typeCombo;
        private TextBox _worksheetBox;
        private TextBox _rangeBox;
        private Button _newWorksheetButton;
        private TextBox _toleranceBox;
        private TextBox _instructionsBox;
        private CheckedListBox _documentList;
        private CheckBox _allDocumentsCheck;
        private Label _documentScopeHint;
        private Button _automaticSelectButton;
        private Button _selectAllDocumentsButton;
        private FlowLayoutPanel _excelPickRow;
        /// <summary>
        /// Key of the procedure whose text is in the instructions box: the company template's Id,
        /// or otherwise the definition key. A procedure switch stores the draft under this key
        /// before replacing the text.
        /// </summary>
        private string _selectedProcedureKey;
        /// <summary>
        /// Set while code checks or unchecks many items at once, so DocumentList_ItemCheck does not
        /// force sheet-matched items back to checked during those bulk updates.
        /// </summary>
        private bool _suppressDocumentItemCheck;
        private readonly ToolTip _documentToolTip = new ToolTip();
        /// <summary>
        /// True while LoadTask or TryApplyExcelSelection is writing into the controls. It makes the
        /// text and combo handlers skip Excel seeding, draft saving and per-keystroke document
        /// matching.
        /// </summary>
        private bool _loadingTask;
        /// <summary>
        /// Unsaved instruction text per procedure key, compared case-insensitively. Switching away
        /// from a procedure and back restores the reviewer's edit instead of the default text.
        /// </summary>
        private readonly Dictionary<string, string> _instructionDrafts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool _useDarkTheme;
        /// <summary>
        /// While true, the worksheet and range boxes show placeholder text for a generated table.
        /// The two strings below hold what the boxes contained before, so the text can be restored.
        /// </summary>
        private bool _showingGeneratedTargetHint;
        private string _worksheetBeforeGeneratedTargetHint;
        private string _rangeBeforeGeneratedTargetHint;
        /// <summary>
        /// Paths that the latest range refresh matched from the worksheet. In sheet scope,
        /// DocumentList_ItemCheck keeps these checked, and Ok_Click leaves them out of
        /// DocumentPaths.
        /// </summary>
        private readonly HashSet<string> _sheetMatchedDocumentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The task and workbook are required, but the viewer may be null; then the document list
        /// stays empty. BuildUi must run before LoadTask because LoadTask writes into the controls
        /// it creates.
        /// </summary>
        public AuditTaskEditForm(AuditTask task, ImageViewerControl viewer, Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            _task = task ?? throw new ArgumentNullException(nameof(task));
            _viewer = viewer;
            _workbook = workbook ?? throw new ArgumentNullException(nameof(workbook));
            Text = UiLocalization.T("Audit task", "Pruefungsaufgabe", "Audittaak");
            ShowIcon = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(620, 690);
            MinimumSize = new Size(540, 630);
            Font = new Font("Segoe UI", 9F);
            DialogWindowStateManager.Attach(this, null);
            BuildUi();
            LoadTask();
        }

        /// <summary>
        /// Walks the whole control tree recursively. Buttons get flat colours in dark mode, input
        /// controls get the input colours, and every other control gets the surface colours.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            _useDarkTheme = useDark;
            // customBackColor applies only in light mode. In dark mode the surface is always the
            // fixed dark colour, whatever is passed.
            var surface = useDark ? Color.FromArgb(29, 31, 38) : customBackColor ?? SystemColors.Control;
            var input = useDark ? Color.FromArgb(33, 36, 44) : SystemColors.Window;
            var text = useDark ? Color.WhiteSmoke : SystemColors.ControlText;
            void Apply(Control control)
            {
                if (control is Button button)
                {
                    button.FlatStyle = useDark ? FlatStyle.Flat : FlatStyle.System;
                    button.UseVisualStyleBackColor = !useDark;
                    button.BackColor = useDark ? Color.FromArgb(24, 120, 92) : SystemColors.Control;
                    button.ForeColor = useDark ? Color.White : text;
                    if (useDark)
                    {
                        button.FlatAppearance.BorderSize = 0;
                        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(31, 141, 108);
                        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(18, 96, 73);
                    }
                }
                else if (control is TextBox || control is ComboBox || control is CheckedListBox)
                {
                    control.BackColor = input;
                    control.ForeColor = text;
                    if (control is ComboBox comboBox)
                    {
                        comboBox.FlatStyle = useDark ? FlatStyle.Flat : FlatStyle.Standard;
                    }
                }
                else
                {
                    control.BackColor = surface;
                    control.ForeColor = text;
                }
                // Recursion reaches nested containers such as the document host panel and the
                // button row, so their children are themed too.
                foreach (Control child in control.Controls) Apply(child);
            }
            Apply(this);
            // The hint label is recoloured after the walk, because the walk has just given it the
            // plain text colour like any other label.
            _documentScopeHint.ForeColor = useDark ? Color.FromArgb(162, 169, 180) : Color.FromArgb(90, 96, 110);
            _documentToolTip.BackColor = useDark ? Color.FromArgb(40, 43, 51) : SystemColors.Info;
            _documentToolTip.ForeColor = text;
            // Before the window exists there is no handle to style. OnHandleCreated then applies
            // the title bar using the _useDarkTheme value stored above.
            if (IsHandleCreated) WindowIconHelper.TryApplyDarkTitleBar(Handle, useDark);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            WindowIconHelper.TryApplyDarkTitleBar(Handle, _useDarkTheme);
            // The null check stops a second subscription if the handle is recreated. If reading
            // the application or subscribing throws, the field stays null and the dialog works
            // without live selection tracking.
            if (_selectionApplication == null)
            {
                try
                {
                    _selectionApplication = _workbook.Application;
                    _selectionApplication.SheetSelectionChange += Application_SheetSelectionChange;
                }
                catch
                {
                    _selectionApplication = null;
                }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribes so Excel no longer calls into a closed form. Errors while detaching are
            // ignored, and the field is cleared in any case.
            if (_selectionApplication != null)
            {
                try { _selectionApplication.SheetSelectionChange -= Application_SheetSelectionChange; }
                catch { }
                _selectionApplication = null;
            }

            base.OnFormClosed(e);
        }

        /// <summary>
        /// Excel can raise this event off the UI thread, so the selection is marshalled with
        /// BeginInvoke. No workbook-mismatch message is shown here because the user did not press a
        /// button.
        /// </summary>
        private void Application_SheetSelectionChange(object sheet, Microsoft.Office.Interop.Excel.Range selection)
        {
            if (selection == null || IsDisposed || Disposing)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    // If BeginInvoke throws, for example because the handle is already gone, the
                    // selection is dropped silently.
                    BeginInvoke(new Action(() => TryApplyExcelSelection(selection, showWorkbookMismatch: false)));
                }
                catch
                {
                }

                return;
            }

            TryApplyExcelSelection(selection, showWorkbookMismatch: false);
        }
        private void BuildUi()
        {
            // Nine rows: five 38px field rows, a 40px row for the Excel pick buttons, then the
            // instructions (45%) and documents (55%) rows sharing the remaining height, and a 44px
            // button row.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 9, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var index = 0; index < 5; index++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            }

            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            _titleBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
            _typeCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 4, 0, 4) };
            var managedConfiguration = EnterpriseConfigService.GetCurrent(false);
            foreach (var definition in AuditTaskTypeRegistry.SelectableTypes)
            {
                // When managed configuration is on, a base_override with non-blank instructions
                // for this type key replaces the built-in instructions. The entry is still listed
                // under the definition's own name.
                var companyOverride = managedConfiguration.ManagedEnabled
                    ? managedConfiguration.Procedures.FirstOrDefault(procedure =>
                        procedure != null
                        && string.Equals(procedure.Kind, "base_override", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(procedure.TaskTypeKey, definition.Key, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(procedure.Instructions))
                    : null;
                _typeCombo.Items.Add(new TaskTypeItem(definition, companyOverride));
            }

            if (managedConfiguration.ManagedEnabled)
            {
                // A base_override for the "general" key is added as its own extra entry, and only
                // when such an override exists.
                var generalOverride = managedConfiguration.Procedures.FirstOrDefault(procedure =>
                    procedure != null
                    && string.Equals(procedure.Kind, "base_override", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(procedure.TaskTypeKey, "general", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(procedure.Instructions));
                if (generalOverride != null)
                {
                    _typeCombo.Items.Add(new TaskTypeItem(AuditTaskTypeRegistry.Resolve("general"), generalOverride));
                }
            }

            if (managedConfiguration.ManagedEnabled)
            {
                foreach (var template in managedConfiguration.Procedures)
                {
                    // Company templates are skipped when their Id, title or instructions are
                    // blank. Base overrides are skipped too, because the loops above already
                    // placed them.
                    if (template == null
                        || string.IsNullOrWhiteSpace(template.Id)
                        || string.IsNullOrWhiteSpace(template.Title)
                        || string.IsNullOrWhiteSpace(template.Instructions)
                        || string.Equals(template.Kind, "base_override", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var definition = AuditTaskTypeRegistry.Resolve(template.TaskTypeKey);
                    // Only templates whose key Resolve returns unchanged are kept. A template
                    // whose key resolves to a different definition key is dropped from the list.
                    if (string.Equals(definition.Key, template.TaskTypeKey, StringComparison.OrdinalIgnoreCase))
                    {
                        _typeCombo.Items.Add(new TaskTypeItem(definition, template));
                    }
                }
            }
            _typeCombo.SelectedIndexChanged += TypeCombo_SelectedIndexChanged;
            _worksheetBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
            _rangeBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
            // Both boxes share one handler, so a typed change in either re-matches documents for
            // sheet-scoped procedures.
            _worksheetBox.TextChanged += WorksheetOrRange_TextChanged;
            _rangeBox.TextChanged += WorksheetOrRange_TextChanged;
            _toleranceBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };

            var useCurrent = new Button { Text = UiLocalization.T("Use current sheet", "Aktuelles Blatt uebernehmen", "Huidig blad gebruiken"), AutoSize = true, FlatStyle = FlatStyle.System, Margin = new Padding(0, 4, 6, 4) };
            useCurrent.Click += UseCurrentSheet_Click;
            var useSelection = new Button { Text = UiLocalization.T("Use selection", "Auswahl uebernehmen", "Selectie gebruiken"), AutoSize = true, FlatStyle = FlatStyle.System, Margin = new Padding(0, 4, 0, 4) };
            useSelection.Click += UseSelection_Click;
            _newWorksheetButton = new Button
            {
                Text = UiLocalization.T("New sheet", "Neues Blatt", "Nieuw blad"),
                AutoSize = true,
                FlatStyle = FlatStyle.System,
                Margin = new Padding(0, 4, 0, 4),
                Visible = false
            };
            // Clearing both boxes means "create a new worksheet". For invoice extraction, Ok_Click
            // accepts a worksheet and range that are both blank.
            _newWorksheetButton.Click += (s, e) =>
            {
                _worksheetBox.Clear();
                _rangeBox.Clear();
            };
            var excelPickRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            _excelPickRow = excelPickRow;
            excelPickRow.Controls.Add(useCurrent);
            excelPickRow.Controls.Add(useSelection);
            excelPickRow.Controls.Add(_newWorksheetButton);

            _instructionsBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Margin = new Padding(0, 5, 0, 5) };
            _allDocumentsCheck = new CheckBox { Text = UiLocalization.T("All loaded documents", "Alle geladenen Dokumente", "Alle geladen documenten"), Dock = DockStyle.Top, Checked = true };
            // In sheet scope the checkbox is hidden, and the list's enabled state is set by
            // ApplyDocumentScopeUi, so toggles are ignored here.
            _allDocumentsCheck.CheckedChanged += (s, e) =>
            {
                if (_documentList == null || UsesSheetDocumentScopeForSelectedType())
                {
                    return;
                }

                _documentList.Enabled = !_allDocumentsCheck.Checked;
            };
            _automaticSelectButton = new Button
            {
                Text = UiLocalization.T("Automatic select", "Automatisch auswaehlen", "Automatisch selecteren"),
                AutoSize = true,
                FlatStyle = FlatStyle.System,
                Margin = new Padding(0, 0, 6, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _automaticSelectButton.Click += AutomaticSelect_Click;
            _documentToolTip.SetToolTip(_automaticSelectButton, UiLocalization.T("Scans your worksheet range and checks loaded documents whose names match cell values (filenames or ids like 2024-1170 / PO-4560).", "Durchsucht den Arbeitsblattbereich und hakt geladene Dokumente an, deren Namen zu Zellwerten passen (Dateinamen oder IDs wie 2024-1170 / PO-4560).", "Scant het werkbladbereik en vinkt geladen documenten aan waarvan de namen overeenkomen met celwaarden (bestandsnamen of id's zoals 2024-1170 / PO-4560)."));
            _selectAllDocumentsButton = new Button
            {
                Text = UiLocalization.T("Select all", "Alle auswaehlen", "Alles selecteren"),
                AutoSize = true,
                FlatStyle = FlatStyle.System,
                Margin = new Padding(0, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _selectAllDocumentsButton.Click += SelectAllDocuments_Click;
            _documentToolTip.SetToolTip(_selectAllDocumentsButton, UiLocalization.T("Check every loaded document. For sheet-scoped procedures, unmatched files are saved as extras.", "Hakt alle geladenen Dokumente an. Bei blattbezogenen Verfahren werden nicht gematchte Dateien als Extra gespeichert.", "Vinkt elk geladen document aan. Bij blad-scoped procedures worden niet-gematchte bestanden als extra opgeslagen."));
            var documentActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                Margin = Padding.Empty,
                Padding = new Padding(0, 0, 0, 4)
            };
            documentActions.Controls.Add(_automaticSelectButton);
            documentActions.Controls.Add(_selectAllDocumentsButton);
            // Starts disabled to match the "All loaded documents" box, which starts checked.
            // LoadTask then sets the real state from the task.
            _documentList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Enabled = false };
            _documentList.ItemCheck += DocumentList_ItemCheck;
            // The list is filled once, when the dialog is built. Documents loaded later do not
            // appear until the dialog is opened again.
            PopulateDocuments();
            var documentScopeHint = new Label
            {
                Name = "documentScopeHint",
                Dock = DockStyle.Top,
                AutoSize = true,
                MinimumSize = new Size(0, 52),
                MaximumSize = new Size(380, 0),
                Padding = new Padding(4, 8, 4, 8),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(90, 96, 110)
            };
            _documentScopeHint = documentScopeHint;
            var documentHost = new Panel { Dock = DockStyle.Fill };
            // The add order matters for docking. The last Top-docked control added is placed
            // highest, so the hint sits above the action buttons, then the checkbox, and the list
            // fills the space left.
            documentHost.Controls.Add(_documentList);
            documentHost.Controls.Add(_allDocumentsCheck);
            documentHost.Controls.Add(documentActions);
            documentHost.Controls.Add(_documentScopeHint);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var cancel = new Button { Text = UiLocalization.T("Cancel", "Abbrechen", "Annuleren"), AutoSize = true };
            // Cancel closes without reaching Ok_Click, so none of the edited fields are written
            // back.
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            var save = new Button { Text = UiLocalization.T("Save", "Speichern", "Opslaan"), AutoSize = true };
            save.Click += Ok_Click;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(save);

            layout.Controls.Add(CreateLabel(UiLocalization.T("Title", "Titel", "Titel")), 0, 0); layout.Controls.Add(_titleBox, 1, 0);
            layout.Controls.Add(CreateLabel(UiLocalization.T("Procedure", "Verfahren", "Procedure")), 0, 1); layout.Controls.Add(_typeCombo, 1, 1);
            layout.Controls.Add(CreateLabel(UiLocalization.T("Worksheet", "Arbeitsblatt", "Werkblad")), 0, 2); layout.Controls.Add(_worksheetBox, 1, 2);
            layout.Controls.Add(CreateLabel(UiLocalization.T("Range", "Bereich", "Bereik")), 0, 3); layout.Controls.Add(_rangeBox, 1, 3);
            layout.Controls.Add(CreateLabel(UiLocalization.T("Tolerance", "Toleranz", "Tolerantie")), 0, 4); layout.Controls.Add(_toleranceBox, 1, 4);
            layout.Controls.Add(new Label(), 0, 5); layout.Controls.Add(excelPickRow, 1, 5);
            layout.Controls.Add(CreateLabel(UiLocalization.T("Instructions", "Anweisungen", "Instructies")), 0, 6); layout.Controls.Add(_instructionsBox, 1, 6);
            layout.Controls.Add(CreateLabel(UiLocalization.T("Documents", "Dokumente", "Documenten")), 0, 7); layout.Controls.Add(documentHost, 1, 7);
            layout.Controls.Add(buttons, 1, 8);
            Controls.Add(layout);
            CancelButton = cancel;
        }

        private static Label CreateLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        }

        private void PopulateDocuments()
        {
            // With no viewer or document manager, the list stays empty and the document buttons
            // report that nothing is loaded.
            if (_viewer == null || _viewer.DocumentManager == null)
            {
                return;
            }

            for (var index = 0; index < _viewer.DocumentManager.Count; index++)
            {
                var document = _viewer.DocumentManager.GetDocument(index);
                // Documents without a path are left out, because the path is what checks, matching
                // and saved DocumentPaths are keyed on.
                if (document == null || string.IsNullOrWhiteSpace(document.OriginalPath))
                {
                    continue;
                }

                _documentList.Items.Add(new DocumentItem(document));
            }
        }

        private void LoadTask()
        {
            _loadingTask = true;
            try
            {
                // For any procedure other than document_table, a task missing its sheet or range
                // is seeded from Excel before its values are copied into the boxes.
                if (!string.Equals(_task.TaskTypeKey, "document_table", StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(_task.WorksheetName) || string.IsNullOrWhiteSpace(_task.RangeAddress)))
                {
                    AuditTaskDocumentResolver.TrySeedTaskRangeFromExcel(_task);
                }

                _titleBox.Text = _task.Title ?? string.Empty;
                _worksheetBox.Text = _task.WorksheetName ?? string.Empty;
                _rangeBox.Text = _task.RangeAddress ?? string.Empty;
                // Formats with up to four decimals in the current culture, for example 1.23456 as
                // "1.2346", or 0.5 as "0,5" under de-DE. TryParseTolerance tries the current
                // culture first, so this text reads back.
                _toleranceBox.Text = _task.Tolerance.HasValue ? _task.Tolerance.Value.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                // Selects the first entry whose definition key matches, in the order BuildUi added
                // them: built-in types, then the general override, then company templates. Setting
                // SelectedIndex runs TypeCombo_SelectedIndexChanged, which skips seeding and
                // drafts here because _loadingTask is set.
                var key = AuditTaskTypeRegistry.Resolve(_task.TaskTypeKey).Key;
                for (var index = 0; index < _typeCombo.Items.Count; index++)
                {
                    if (_typeCombo.Items[index] is TaskTypeItem item && string.Equals(item.Definition.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        _typeCombo.SelectedIndex = index;
                        break;
                    }
                }

                // If no entry matches the stored key, the first procedure is used rather than
                // leaving nothing selected.
                if (_typeCombo.SelectedIndex < 0 && _typeCombo.Items.Count > 0)
                {
                    _typeCombo.SelectedIndex = 0;
                }

                var selectedType = _typeCombo.SelectedItem as TaskTypeItem;
                // Uses the same key rule as TypeCombo_SelectedIndexChanged, so the first switch
                // after loading stores this draft under the right key.
                _selectedProcedureKey = selectedType?.Template?.Id ?? selectedType?.Definition.Key;
                _instructionsBox.Text = GetEditableInstructions(selectedType);
                // In sheet scope the checks come from range matches plus stored extras. Otherwise
                // the "all documents" flag and the stored paths decide the checks.
                if (UsesSheetDocumentScopeForSelectedType())
                {
                    _allDocumentsCheck.Checked = false;
                    _documentList.Enabled = true;
                    ApplyDocumentScopeUi(refreshSheetMatches: true);
                }
                else
                {
                    _allDocumentsCheck.Checked = _task.UsesAllLoadedDocuments;
                    _documentList.Enabled = !_task.UsesAllLoadedDocuments;
                    ApplyDocumentScopeUi(refreshSheetMatches: false);
                    ApplyStoredDocumentPathChecks();
                }
            }
            finally
            {
                _loadingTask = false;
            }
        }

        private void WorksheetOrRange_TextChanged(object sender, EventArgs e)
        {
            // Text set by LoadTask or TryApplyExcelSelection is ignored here. Those callers
            // refresh the matches themselves once both boxes hold their new values.
            if (_loadingTask)
            {
                return;
            }

            if (!UsesSheetDocumentScopeForSelectedType())
            {
                return;
            }

            // Runs on every keystroke for sheet-scoped procedures. Checks the reviewer added by
            // hand are kept as extras while the match set follows the typed address.
            RefreshSheetMatchedDocumentChecks(preserveExtras: true);
        }

        private string GetEditableInstructions(TaskTypeItem selectedType)
        {
            // Ok_Click always stores the full edited text and sets this flag, so a saved task
            // reopens with exactly the text that was saved.
            if (_task.InstructionsAreProcedurePrompt)
            {
                return _task.Instructions ?? string.Empty;
            }

            var procedureText = selectedType?.Template?.Instructions
                ?? selectedType?.Definition?.GetProcedureInstructions(UiLocalization.GetLanguageCode())
                ?? string.Empty;
            // For older tasks, reviewer text is appended under a heading after the procedure text.
            // For example, procedure "P" and instructions " check X " give "P", a blank line, the
            // heading, then "check X".
            return string.IsNullOrWhiteSpace(_task.Instructions)
                ? procedureText
                : procedureText + Environment.NewLine + Environment.NewLine
                    + UiLocalization.T("Additional reviewer instructions (these take precedence):", "Zusaetzliche Anweisungen des Pruefers (haben Vorrang):", "Aanvullende instructies van de reviewer (hebben voorrang):")
                    + Environment.NewLine
                    + _task.Instructions.Trim();
        }

        private void TypeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            var selectedType = _typeCombo.SelectedItem as TaskTypeItem;
            var key = selectedType?.Template?.Id ?? selectedType?.Definition.Key;
            var createsTable = selectedType != null && string.Equals(selectedType.Definition.Key, "document_table", StringComparison.OrdinalIgnoreCase);
            // The placeholder hint is switched before any seeding, so leaving document_table first
            // restores the real sheet and range text.
            UpdateGeneratedTargetHint(createsTable);
            if (!_loadingTask && selectedType != null)
            {
                // Seeds only when the new procedure needs a frozen range and a box is blank. The
                // seed is written into the task, and its values are then copied into the boxes.
                if (selectedType.Definition.RequiresFrozenRange
                    && (string.IsNullOrWhiteSpace(_worksheetBox.Text) || string.IsNullOrWhiteSpace(_rangeBox.Text)))
                {
                    AuditTaskDocumentResolver.TrySeedTaskRangeFromExcel(_task);
                    _worksheetBox.Text = _task.WorksheetName ?? string.Empty;
                    _rangeBox.Text = _task.RangeAddress ?? string.Empty;
                }

                // The outgoing procedure's edited text is stored first. The incoming procedure
                // then gets its own earlier draft, or its template or default text if it has none.
                if (!string.IsNullOrWhiteSpace(_selectedProcedureKey))
                {
                    _instructionDrafts[_selectedProcedureKey] = _instructionsBox.Text;
                }
                _instructionsBox.Text = _instructionDrafts.TryGetValue(key, out var draftInstructions)
                    ? draftInstructions
                    : selectedType.Template?.Instructions ?? selectedType.Definition.GetProcedureInstructions(UiLocalization.GetLanguageCode());
                // Choosing a company template also sets the title to the template's title.
                // Built-in types and base overrides leave the title as it is.
                if (selectedType.Template != null && !string.Equals(selectedType.Template.Kind, "base_override", StringComparison.OrdinalIgnoreCase))
                {
                    _titleBox.Text = selectedType.Template.Title;
                }
            }
            // Updated even while loading, so the draft key always names the procedure currently
            // shown.
            _selectedProcedureKey = key;
            ApplyDocumentScopeUi(refreshSheetMatches: true);
        }

        private bool UsesSheetDocumentScopeForSelectedType()
        {
            return _typeCombo?.SelectedItem is TaskTypeItem item
                && item.Definition != null
                && item.Definition.UsesSheetDocumentScope;
        }

        /// <summary>
        /// Sets the controls for the selected procedure. document_table makes the target boxes
        /// read-only and disables the pick row, invoice extraction shows the New sheet button, and
        /// sheet scope hides the all-documents option.
        /// </summary>
        private void ApplyDocumentScopeUi(bool refreshSheetMatches = true)
        {
            var sheetScoped = UsesSheetDocumentScopeForSelectedType();
            var selectedType = _typeCombo?.SelectedItem as TaskTypeItem;
            var createsTable = selectedType != null && string.Equals(selectedType.Definition.Key, "document_table", StringComparison.OrdinalIgnoreCase);
            var invoiceExtraction = selectedType != null && string.Equals(selectedType.Definition.Key, "invoice_extraction", StringComparison.OrdinalIgnoreCase);
            UpdateGeneratedTargetHint(createsTable);
            _worksheetBox.ReadOnly = createsTable;
            _rangeBox.ReadOnly = createsTable;
            _worksheetBox.TabStop = !createsTable;
            _rangeBox.TabStop = !createsTable;
            _excelPickRow.Enabled = !createsTable;
            _newWorksheetButton.Visible = invoiceExtraction;
            _automaticSelectButton.Enabled = !createsTable;
            if (_allDocumentsCheck != null)
            {
                _allDocumentsCheck.Visible = !sheetScoped;
                // In sheet scope the list must be editable, because the checks themselves are the
                // extras that Ok_Click saves.
                if (sheetScoped)
                {
                    _allDocumentsCheck.Checked = false;
                    if (_documentList != null)
                    {
                        _documentList.Enabled = true;
                    }
                }
                else if (_documentList != null)
                {
                    _documentList.Enabled = !_allDocumentsCheck.Checked;
                }
            }

            if (_documentScopeHint != null)
            {
                _documentScopeHint.Visible = invoiceExtraction || createsTable;
                _documentScopeHint.Text = invoiceExtraction
                    ? UiLocalization.T("Existing table, header row, or blank range: choose cells. Leave worksheet and range blank for a new sheet. Checked PDFs are included; with no sheet matches, all loaded PDFs are used.", "Bestehende Tabelle, Kopfzeile oder leerer Bereich: Zellen waehlen. Fuer ein neues Blatt beide Felder leer lassen. Ohne Blatt-Treffer werden alle geladenen PDFs verwendet.", "Bestaande tabel, koprij of leeg bereik: selecteer cellen. Laat werkblad en bereik leeg voor een nieuw blad. Zonder overeenkomsten worden alle geladen PDF's gebruikt.")
                    : createsTable
                        ? UiLocalization.T("No table needed. Run creates a new worksheet with one row per selected document.", "Keine Tabelle noetig. Beim Start wird ein neues Blatt mit einer Zeile je Dokument erstellt.", "Geen tabel nodig. Uitvoeren maakt een nieuw werkblad met één rij per document.")
                        : string.Empty;
            }
            // In sheet scope with refresh requested, the matches are recomputed. Outside sheet
            // scope the match set is emptied so no item stays locked, and stored checks are
            // reapplied when refresh is requested.
            if (sheetScoped && refreshSheetMatches)
            {
                RefreshSheetMatchedDocumentChecks(preserveExtras: true);
            }
            else if (!sheetScoped)
            {
                _sheetMatchedDocumentPaths.Clear();
                if (refreshSheetMatches)
                {
                    ApplyStoredDocumentPathChecks();
                }
            }
        }

        /// <summary>
        /// Handles three cases. Leaving document_table restores the hidden text. Entering it with
        /// no stored target saves the current text and shows placeholders. A task already stored as
        /// document_table with a target keeps its real values visible.
        /// </summary>
        private void UpdateGeneratedTargetHint(bool createsTable)
        {
            if (_showingGeneratedTargetHint && !createsTable)
            {
                _showingGeneratedTargetHint = false;
                // Returns at once so the restored text is not immediately replaced by placeholders
                // again.
                _worksheetBox.Text = _worksheetBeforeGeneratedTargetHint ?? string.Empty;
                _rangeBox.Text = _rangeBeforeGeneratedTargetHint ?? string.Empty;
                return;
            }

            if (!createsTable || _showingGeneratedTargetHint)
            {
                return;
            }

            var hasStoredTarget = string.Equals(_task.TaskTypeKey, "document_table", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(_task.WorksheetName)
                && !string.IsNullOrWhiteSpace(_task.RangeAddress);
            if (hasStoredTarget)
            {
                return;
            }

            // Saved before the boxes are overwritten. Ok_Click never saves the placeholders,
            // because for document_table it takes the target only from the stored task.
            _worksheetBeforeGeneratedTargetHint = _worksheetBox.Text;
            _rangeBeforeGeneratedTargetHint = _rangeBox.Text;
            _showingGeneratedTargetHint = true;
            _worksheetBox.Text = UiLocalization.T("New worksheet on run", "Neues Blatt beim Start", "Nieuw werkblad bij uitvoeren");
            _rangeBox.Text = UiLocalization.T("Generated automatically", "Wird automatisch erstellt", "Automatisch gemaakt");
        }

        private void ApplyStoredDocumentPathChecks()
        {
            if (_documentList == null)
            {
                return;
            }

            // Each item is checked when its path equals a stored path, ignoring case. With no
            // stored paths, every item ends up unchecked.
            var stored = _task.DocumentPaths ?? new List<string>();
            _suppressDocumentItemCheck = true;
            try
            {
                for (var index = 0; index < _documentList.Items.Count; index++)
                {
                    if (!(_documentList.Items[index] is DocumentItem item))
                    {
                        continue;
                    }

                    var check = stored.Count > 0
                        && stored.Any(path => string.Equals(path, item.Path, StringComparison.OrdinalIgnoreCase));
                    _documentList.SetItemChecked(index, check);
                }
            }
            finally
            {
                _suppressDocumentItemCheck = false;
            }
        }

        /// <summary>
        /// Recomputes the checks in three steps: collect extras to keep, rebuild the match set from
        /// the worksheet range, then check each item that is matched or kept. With preserveExtras
        /// false, only matched items stay checked.
        /// </summary>
        private void RefreshSheetMatchedDocumentChecks(bool preserveExtras = true)
        {
            if (_documentList == null)
            {
                return;
            }

            var selectedType = _typeCombo != null ? _typeCombo.SelectedItem as TaskTypeItem : null;
            var definition = selectedType != null ? selectedType.Definition : null;
            var loaded = EnumerateLoadedDocuments().ToList();
            // Copied before the set is cleared, so step one can tell hand-checked items from items
            // that were only checked because they matched.
            var previousSheetMatched = new HashSet<string>(_sheetMatchedDocumentPaths, StringComparer.OrdinalIgnoreCase);
            var preservedExtras = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (preserveExtras)
            {
                foreach (var path in _task.DocumentPaths ?? new List<string>())
                {
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        preservedExtras.Add(path.Trim());
                    }
                }

                // Checked items that were not matched before count as extras. For example, if A
                // was matched and B was checked by hand, and the range then stops matching A, B
                // stays checked and A is unchecked.
                for (var index = 0; index < _documentList.Items.Count; index++)
                {
                    if (!_documentList.GetItemChecked(index)
                        || !(_documentList.Items[index] is DocumentItem item)
                        || string.IsNullOrWhiteSpace(item.Path))
                    {
                        continue;
                    }

                    if (previousSheetMatched.Contains(item.Path))
                    {
                        continue;
                    }

                    preservedExtras.Add(item.Path);
                }
            }

            _sheetMatchedDocumentPaths.Clear();
            // If the range cannot be read, the match set stays empty, and only the preserved
            // extras remain checked.
            if (AuditTaskDocumentResolver.TryPeekNamedRange(
                    definition,
                    _worksheetBox != null ? _worksheetBox.Text : null,
                    _rangeBox != null ? _rangeBox.Text : null,
                    out var snapshot))
            {
                foreach (var match in AuditTaskDocumentResolver.MatchFromFrozenRange(loaded, snapshot))
                {
                    if (!string.IsNullOrWhiteSpace(match.OriginalPath))
                    {
                        _sheetMatchedDocumentPaths.Add(match.OriginalPath);
                    }
                }
            }

            _suppressDocumentItemCheck = true;
            try
            {
                for (var index = 0; index < _documentList.Items.Count; index++)
                {
                    if (!(_documentList.Items[index] is DocumentItem item))
                    {
                        continue;
                    }

                    var sheetMatched = IsSheetMatchedPath(item.Path, loaded);
                    var preserved = false;
                    if (preserveExtras && !sheetMatched)
                    {
                        // The loaded entry allows IsSameDocument to compare it with stored paths
                        // whose text differs from the item's path.
                        var loadedDocument = loaded.FirstOrDefault(d => string.Equals(d.OriginalPath, item.Path, StringComparison.OrdinalIgnoreCase));
                        foreach (var extraPath in preservedExtras)
                        {
                            if (string.Equals(extraPath, item.Path, StringComparison.OrdinalIgnoreCase)
                                || (loadedDocument != null && AuditTaskDocumentResolver.IsSameDocument(loadedDocument, extraPath)))
                            {
                                preserved = true;
                                break;
                            }
                        }
                    }

                    _documentList.SetItemChecked(index, sheetMatched || preserved);
                }
            }
            finally
            {
                _suppressDocumentItemCheck = false;
            }
        }

        private bool IsSheetMatchedPath(string path, IList<DocumentEntry> loaded)
        {
            // Blank paths never count as matched.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            if (_sheetMatchedDocumentPaths.Contains(path))
            {
                return true;
            }

            // A path that is not among the loaded documents is matched only by an exact entry in
            // the set, since IsSameDocument needs a loaded entry to compare.
            var entry = loaded != null
                ? loaded.FirstOrDefault(d => d != null && string.Equals(d.OriginalPath, path, StringComparison.OrdinalIgnoreCase))
                : null;
            if (entry == null)
            {
                return false;
            }

            foreach (var sheetPath in _sheetMatchedDocumentPaths)
            {
                if (AuditTaskDocumentResolver.IsSameDocument(entry, sheetPath))
                {
                    return true;
                }
            }

            return false;
        }

        private void AutomaticSelect_Click(object sender, EventArgs e)
        {
            // Needs loaded documents and a worksheet and range. Each missing precondition gets its
            // own message, and the current checks are left unchanged.
            if (_documentList == null || _documentList.Items.Count == 0)
            {
                MessageBox.Show(this, UiLocalization.T("Load documents into CysaFen first.", "Bitte zuerst Dokumente in CysaFen laden.", "Laad eerst documenten in CysaFen."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(_worksheetBox.Text) || string.IsNullOrWhiteSpace(_rangeBox.Text))
            {
                MessageBox.Show(this, UiLocalization.T("Set the worksheet and range first (or use current sheet / Excel selection).", "Bitte zuerst Arbeitsblatt und Bereich setzen (oder aktuelles Blatt / Excel-Auswahl uebernehmen).", "Stel eerst werkblad en bereik in (of gebruik huidig blad / Excel-selectie)."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Outside sheet scope, the all-documents option is turned off and the checks are
            // replaced by the matches alone. In sheet scope, hand-checked extras are kept.
            var preserveExtras = UsesSheetDocumentScopeForSelectedType();
            if (!preserveExtras && _allDocumentsCheck != null)
            {
                _allDocumentsCheck.Checked = false;
                if (_documentList != null)
                {
                    _documentList.Enabled = true;
                }
            }

            RefreshSheetMatchedDocumentChecks(preserveExtras: preserveExtras);
            // When nothing matched, the range is peeked again to tell an unreadable range apart
            // from a readable range with no matching names.
            if (_sheetMatchedDocumentPaths.Count == 0)
            {
                var definition = (_typeCombo?.SelectedItem as TaskTypeItem)?.Definition;
                var resolved = AuditTaskDocumentResolver.TryPeekNamedRange(
                    definition,
                    _worksheetBox.Text,
                    _rangeBox.Text,
                    out var snapshot);
                MessageBox.Show(
                    this,
                    resolved
                        ? UiLocalization.T("No loaded documents matched names or ids in that worksheet range.", "Keine geladenen Dokumente passen zu Namen oder IDs in diesem Bereich.", "Geen geladen documenten komen overeen met namen of id's in dat bereik.")
                        : UiLocalization.T("Could not read that worksheet range. Check the sheet name and address.", "Dieser Arbeitsblattbereich konnte nicht gelesen werden. Blattname und Adresse pruefen.", "Kon dat werkbladbereik niet lezen. Controleer bladnaam en adres."),
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        private void SelectAllDocuments_Click(object sender, EventArgs e)
        {
            if (_documentList == null || _documentList.Items.Count == 0)
            {
                MessageBox.Show(this, UiLocalization.T("Load documents into CysaFen first.", "Bitte zuerst Dokumente in CysaFen laden.", "Laad eerst documenten in CysaFen."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Outside sheet scope, explicit selection is switched on first, so that every checked
            // item is what gets saved.
            if (!UsesSheetDocumentScopeForSelectedType() && _allDocumentsCheck != null)
            {
                _allDocumentsCheck.Checked = false;
                _documentList.Enabled = true;
            }

            // Suppression lets matched and unmatched items be set alike. In sheet scope, the
            // unmatched ones are saved as extras by Ok_Click.
            _suppressDocumentItemCheck = true;
            try
            {
                for (var index = 0; index < _documentList.Items.Count; index++)
                {
                    _documentList.SetItemChecked(index, true);
                }
            }
            finally
            {
                _suppressDocumentItemCheck = false;
            }
        }

        /// <summary>
        /// Yields documents lazily and keeps entries with blank paths, unlike PopulateDocuments.
        /// Callers take a list snapshot because they search it several times.
        /// </summary>
        private IEnumerable<DocumentEntry> EnumerateLoadedDocuments()
        {
            if (_viewer == null || _viewer.DocumentManager == null)
            {
                yield break;
            }

            for (var index = 0; index < _viewer.DocumentManager.Count; index++)
            {
                var doc = _viewer.DocumentManager.GetDocument(index);
                if (doc != null)
                {
                    yield return doc;
                }
            }
        }

        private void DocumentList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Skipped during bulk updates and outside sheet scope. There the list is free to edit,
            // even if a previous match set exists.
            if (_suppressDocumentItemCheck || e == null)
            {
                return;
            }

            if (!UsesSheetDocumentScopeForSelectedType())
            {
                return;
            }

            if (e.Index < 0 || e.Index >= _documentList.Items.Count)
            {
                return;
            }

            var item = _documentList.Items[e.Index] as DocumentItem;
            if (item == null)
            {
                return;
            }

            var loaded = EnumerateLoadedDocuments().ToList();
            // Vetoes unchecking a sheet-matched item by flipping the new value back to Checked.
            // Checking any other item is allowed.
            if (IsSheetMatchedPath(item.Path, loaded) && e.NewValue == CheckState.Unchecked)
            {
                e.NewValue = CheckState.Checked;
            }
        }

        private void UseCurrentSheet_Click(object sender, EventArgs e)
        {
            try
            {
                var excel = ExcelAgentRuntimeBridge.GetExcelApplication();
                // Does nothing when there is no Excel application or the active sheet is not a
                // worksheet.
                if (!(excel?.ActiveSheet is Microsoft.Office.Interop.Excel.Worksheet sheet))
                {
                    return;
                }

                if (!IsTaskWorkbook(sheet.Parent as Microsoft.Office.Interop.Excel.Workbook))
                {
                    ShowWorkbookMismatchMessage();
                    return;
                }

                _worksheetBox.Text = sheet.Name;
                // Uses the sheet's used range, for example "A1:F20", or "A1" when no address could
                // be read.
                _rangeBox.Text = TryGetWorksheetUsedRangeAddress(sheet.Name) ?? "A1";
                if (UsesSheetDocumentScopeForSelectedType())
                {
                    RefreshSheetMatchedDocumentChecks(preserveExtras: true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void UseSelection_Click(object sender, EventArgs e)
        {
            try
            {
                var excel = ExcelAgentRuntimeBridge.GetExcelApplication();
                var selection = excel?.Selection as Microsoft.Office.Interop.Excel.Range;
                TryApplyExcelSelection(selection, showWorkbookMismatch: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void TryApplyExcelSelection(Microsoft.Office.Interop.Excel.Range selection, bool showWorkbookMismatch)
        {
            if (selection == null || IsDisposed || Disposing)
            {
                return;
            }

            var selectedType = _typeCombo.SelectedItem as TaskTypeItem;
            // A document_table procedure writes to a generated sheet, so selections are ignored
            // while it is chosen.
            if (selectedType != null && string.Equals(selectedType.Definition.Key, "document_table", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                var sheet = selection.Worksheet;
                if (sheet == null || !IsTaskWorkbook(sheet.Parent as Microsoft.Office.Interop.Excel.Workbook))
                {
                    if (showWorkbookMismatch)
                    {
                        ShowWorkbookMismatchMessage();
                    }

                    return;
                }

                // The address is relative, without $ signs, for example "B2:D10", which is the
                // form the range box holds.
                var address = selection.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
                // Repeated selection events for the same cells return here, so an unchanged
                // selection does not trigger another document refresh.
                if (string.Equals(_worksheetBox.Text, sheet.Name, StringComparison.Ordinal)
                    && string.Equals(_rangeBox.Text, address, StringComparison.Ordinal))
                {
                    return;
                }

                // The flag silences the two TextChanged refreshes while both boxes change. The
                // earlier value is restored afterwards, and a single refresh follows only if the
                // caller was not itself loading.
                var previousLoadingTask = _loadingTask;
                _loadingTask = true;
                try
                {
                    _worksheetBox.Text = sheet.Name;
                    _rangeBox.Text = address;
                }
                finally
                {
                    _loadingTask = previousLoadingTask;
                }

                if (!previousLoadingTask && UsesSheetDocumentScopeForSelectedType())
                {
                    RefreshSheetMatchedDocumentChecks(preserveExtras: true);
                }
            }
            catch (Exception ex)
            {
                // Errors from live selection events are ignored. Only the button path shows them.
                if (showWorkbookMismatch)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            // Saving requires Excel's active workbook to be the one the dialog was opened for.
            if (!IsTaskWorkbook(WorkProgramStore.GetActiveWorkbook()))
            {
                ShowWorkbookMismatchMessage();
                return;
            }

            var selectedType = _typeCombo.SelectedItem as TaskTypeItem;
            var type = selectedType != null ? selectedType.Definition : AuditTaskTypeRegistry.Resolve(null);
            var worksheetName = _worksheetBox.Text.Trim();
            var rangeAddress = _rangeBox.Text.Trim();
            var invoiceExtraction = string.Equals(type.Key, "invoice_extraction", StringComparison.OrdinalIgnoreCase);
            // document_table keeps the target stored with the saved task only if that task was
            // already document_table. Otherwise the target is blank, and the placeholder text is
            // never used.
            if (string.Equals(type.Key, "document_table", StringComparison.OrdinalIgnoreCase))
            {
                var matchesSavedTarget = WorkProgramStore.TryGetTask(_workbook, _task.TaskId, out var saved)
                    && string.Equals(saved.TaskTypeKey, type.Key, StringComparison.OrdinalIgnoreCase);
                worksheetName = matchesSavedTarget ? saved.WorksheetName ?? string.Empty : string.Empty;
                rangeAddress = matchesSavedTarget ? saved.RangeAddress ?? string.Empty : string.Empty;
            }

            // A worksheet without a range gets its used range, so the capture below has a concrete
            // address. Invoice extraction is excluded from this fill.
            if (type.RequiresFrozenRange && !invoiceExtraction
                && !string.IsNullOrWhiteSpace(worksheetName)
                && string.IsNullOrWhiteSpace(rangeAddress))
            {
                rangeAddress = TryGetWorksheetUsedRangeAddress(worksheetName) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(rangeAddress))
                {
                    _rangeBox.Text = rangeAddress;
                }
            }

            // Invoice extraction needs both the worksheet and the range, or neither. For example,
            // "Sheet1" with a blank range is rejected.
            if (invoiceExtraction && string.IsNullOrWhiteSpace(worksheetName) != string.IsNullOrWhiteSpace(rangeAddress))
            {
                MessageBox.Show(this, UiLocalization.T("Provide both worksheet and range, or leave both blank to create a new worksheet.", "Arbeitsblatt und Bereich angeben oder beides leer lassen, um ein neues Blatt zu erstellen.", "Vul zowel werkblad als bereik in, of laat beide leeg om een nieuw werkblad te maken."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (type.RequiresFrozenRange && !invoiceExtraction
                && (string.IsNullOrWhiteSpace(worksheetName) || string.IsNullOrWhiteSpace(rangeAddress)))
            {
                MessageBox.Show(this, UiLocalization.T("This procedure needs a worksheet and range to write into.", "Dieses Verfahren benoetigt Arbeitsblatt und Bereich als Ziel.", "Deze procedure heeft een werkblad en bereik nodig."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The capture validates the range and can return a different address, which becomes
            // the saved address and is shown in the box.
            if (type.RequiresFrozenRange && !string.IsNullOrWhiteSpace(worksheetName))
            {
                if (!AuditTaskRangeCapture.TryCaptureNamedRange(type, worksheetName, rangeAddress, out var capturedRange, out var captureError))
                {
                    MessageBox.Show(
                        this,
                        worksheetName + "!" + rangeAddress + Environment.NewLine + Environment.NewLine + (captureError ?? UiLocalization.T("Select a table with a header and at least one filled row.", "Waehlen Sie eine Tabelle mit Kopfzeile und mindestens einer ausgefuellten Zeile.", "Selecteer een tabel met een koprij en minstens een ingevulde rij.")),
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    // On a failed capture, focus goes to the range text, selected, so it can be
                    // retyped.
                    _rangeBox.Focus();
                    _rangeBox.SelectAll();
                    return;
                }

                rangeAddress = capturedRange.RangeAddress;
                _rangeBox.Text = rangeAddress;
            }

            double? tolerance;
            if (!TryParseTolerance(_toleranceBox.Text, out tolerance))
            {
                MessageBox.Show(this, UiLocalization.T("Tolerance must be a positive amount, or blank for no tolerance.", "Die Toleranz muss ein positiver Betrag oder leer sein.", "Tolerantie moet een positief bedrag zijn, of leeg."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _task.Title = _titleBox.Text.Trim();
            _task.TaskTypeKey = type.Key;
            _task.Tolerance = tolerance;
            _task.WorksheetName = worksheetName;
            _task.RangeAddress = rangeAddress;
            _task.Instructions = _instructionsBox.Text.Trim();
            // From now on the instructions hold the full prompt, so GetEditableInstructions shows
            // them verbatim when the task is reopened.
            _task.InstructionsAreProcedurePrompt = true;
            _task.DocumentPaths = new List<string>();
            var sheetScoped = type.UsesSheetDocumentScope;
            // Marks the paths as explicit only for a hand-picked list outside sheet scope.
            _task.DocumentPathsAreExplicit = !sheetScoped && !_allDocumentsCheck.Checked;
            if (sheetScoped)
            {
                // The matches are recomputed so the stored list reflects the current range. Only
                // checked items that are not sheet-matched are saved, so the paths hold extras
                // only.
                RefreshSheetMatchedDocumentChecks(preserveExtras: true);
                foreach (var item in _documentList.CheckedItems)
                {
                    var documentItem = item as DocumentItem;
                    if (documentItem == null)
                    {
                        continue;
                    }

                    if (!IsSheetMatchedPath(documentItem.Path, EnumerateLoadedDocuments().ToList()))
                    {
                        _task.DocumentPaths.Add(documentItem.Path);
                    }
                }
            }
            else if (!_allDocumentsCheck.Checked)
            {
                // Outside sheet scope, every checked document is stored. With "All loaded
                // documents" checked, the list stays empty.
                foreach (var item in _documentList.CheckedItems)
                {
                    var documentItem = item as DocumentItem;
                    if (documentItem != null)
                    {
                        _task.DocumentPaths.Add(documentItem.Path);
                    }
                }
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private bool IsTaskWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            var expectedKey = CysaFenCellLinkService.GetWorkbookKey(_workbook);
            var actualKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            // Workbooks are compared by their link-service key, ignoring case. If the task's
            // workbook has no key, every check fails, so nothing can be picked or saved.
            return !string.IsNullOrWhiteSpace(expectedKey)
                && string.Equals(expectedKey, actualKey, StringComparison.OrdinalIgnoreCase);
        }

        private void ShowWorkbookMismatchMessage()
        {
            MessageBox.Show(this, UiLocalization.T("Return to the workbook where this audit task was opened before selecting cells or saving.", "Kehren Sie vor der Zellauswahl oder dem Speichern zur urspruenglichen Arbeitsmappe zurueck.", "Ga terug naar de werkmap waarin deze audittaak is geopend voordat u cellen selecteert of opslaat."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Looks up the sheet by trimmed name, ignoring case, in Excel's active workbook. Returns
        /// null if the sheet or workbook is missing, "A1" if UsedRange fails, and otherwise the
        /// relative used-range address.
        /// </summary>
        private static string TryGetWorksheetUsedRangeAddress(string worksheetName)
        {
            if (string.IsNullOrWhiteSpace(worksheetName))
            {
                return null;
            }

            try
            {
                var excel = ExcelAgentRuntimeBridge.GetExcelApplication();
                if (excel == null || excel.ActiveWorkbook == null)
                {
                    return null;
                }

                Microsoft.Office.Interop.Excel.Worksheet sheet = null;
                foreach (Microsoft.Office.Interop.Excel.Worksheet ws in excel.ActiveWorkbook.Worksheets)
                {
                    if (ws == null)
                    {
                        continue;
                    }

                    if (string.Equals(ws.Name, worksheetName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        sheet = ws;
                        break;
                    }
                }

                if (sheet == null)
                {
                    return null;
                }

                Microsoft.Office.Interop.Excel.Range used = null;
                try
                {
                    used = sheet.UsedRange;
                }
                catch
                {
                    used = null;
                }

                if (used == null)
                {
                    return "A1";
                }

                return used.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Blank text is valid and means no tolerance (null). Negative values fail, and zero is
        /// accepted.
        /// </summary>
        private static bool TryParseTolerance(string text, out double? tolerance)
        {
            tolerance = null;
            var value = (text ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return true;
            }

            double parsed;
            // Plain numbers are tried before grouped ones, and a plain text that parses in both
            // cultures takes the current culture's meaning. For example "1,5" is 1.5 under de-DE,
            // and "0.5" stays 0.5 there instead of reading the dot as a group separator.
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsed)
                && !double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)
                && !double.TryParse(value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out parsed)
                && !double.TryParse(value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }

            if (parsed < 0)
            {
                return false;
            }

            tolerance = parsed;
            return true;
        }

        /// <summary>
        /// One combo entry: a registry definition, optionally paired with a managed-configuration
        /// procedure that supplies instructions and, for templates, a title.
        /// </summary>
        private sealed class TaskTypeItem
        {
            public TaskTypeItem(AuditTaskTypeDefinition definition, EnterpriseProcedure template = null)
            {
                Definition = definition;
                Template = template;
            }

            public AuditTaskTypeDefinition Definition { get; }
            public EnterpriseProcedure Template { get; }

            public override string ToString()
            {
                // Built-in entries and base overrides show the definition's display name. Company
                // templates show "Company: " followed by the template title.
                return Template == null || string.Equals(Template.Kind, "base_override", StringComparison.OrdinalIgnoreCase)
                    ? Definition.DisplayName
                    : "Company: " + Template.Title;
            }
        }

        /// <summary>
        /// One document list entry. It keeps the path used for checks and saving, and shows the
        /// display name, falling back to the path.
        /// </summary>
        private sealed class DocumentItem
        {
            public DocumentItem(DocumentEntry document)
            {
                Path = document.OriginalPath;
                Label = document.DisplayName ?? document.OriginalPath;
            }

            public string Path { get; }
            public string Label { get; }

            public override string ToString()
            {
                return Label;
            }
        }
    }
}
