/*
 * A modeless form built in code: documents on the left and field definitions on the right, then
 * full-width instructions, actions and results. Extract takes the ticked documents and the named
 * field rows and awaits the extraction service. The result is kept in _lastResult, which fills the
 * result grid, where each row is tagged with its field for the evidence double-click, and later
 * feeds Write to Excel. Writing places a two-dimensional array at the active cell in one
 * assignment, then hands snip proposals to the Excel Agent commit service. FillDocumentList and
 * CheckedDocuments are shared with the Excel Agent pane.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// AI Extract: the user picks documents and defines the fields to extract, AiExtractionService
    /// reads each document with the model, and the values come back in a grid. A row opens its
    /// evidence in the viewer; "Write to Excel" puts one row per document at the active cell.
    /// The form is modeless and tied to one document manager and viewer (MatchesContext).
    /// </summary>
    internal sealed class AiExtractionForm : Form
    {
        /// <summary>
        /// Picks one of the three given translations through UiLocalization.
        /// </summary>
        static string T(string english, string german, string dutch) =>
            UiLocalization.T(english, german, dutch);

        /// <summary>
        /// The manager and viewer are fixed for the form's lifetime. MatchesContext compares
        /// against them by reference.
        /// </summary>
        private readonly DocumentManager _documentManager;
        private readonly ImageViewerControl _viewer;
        private readonly AiExtractionService _service = new AiExtractionService();
        private readonly CheckedListBox _documentList;
        private readonly DataGridView _fieldGrid;
        private readonly TextBox _instructionsBox;
        private readonly Button _runButton;
        private readonly Button _stopButton;
        private readonly Button _writeButton;
        private readonly Label _statusLabel;
        private readonly DataGridView _resultGrid;
        /// <summary>
        /// Non-null only while an extraction runs. It blocks a second start and stops the document
        /// list from being refilled.
        /// </summary>
        private CancellationTokenSource _runCancellation;
        /// <summary>
        /// Replaced only by a successful run. A stopped or failed run keeps the previous result, so
        /// Write to Excel can still write it.
        /// </summary>
        private AiExtractionRunResult _lastResult;
        /// <summary>
        /// Remembered so that a window handle created after ApplyTheme still gets the matching
        /// title bar.
        /// </summary>
        private bool _useDarkTheme;

        public AiExtractionForm(DocumentManager documentManager, ImageViewerControl viewer)
        {
            _documentManager = documentManager;
            _viewer = viewer;
            Text = T("AI Extract", "AI-Extraktion", "AI-extractie");
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(760, 640);
            MinimumSize = new Size(560, 520);
            WindowIconHelper.Apply(this);

            // The rows are: captions, list and grid (40%), instructions caption, instructions
            // (fixed 60 pixels), actions, and results (60%). The later full-width controls span
            // both columns.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            Controls.Add(layout);

            layout.Controls.Add(CreateCaption(T("Documents", "Dokumente", "Documenten")), 0, 0);
            layout.Controls.Add(CreateCaption(T("Fields to extract", "Zu extrahierende Felder", "Te extraheren velden")), 1, 0);

            _documentList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
            layout.Controls.Add(_documentList, 0, 1);

            _fieldGrid = CreateGrid(false);
            _fieldGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = T("Name", "Name", "Naam"), FillWeight = 30 });
            _fieldGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = T("Description", "Beschreibung", "Omschrijving"), FillWeight = 50 });
            var typeColumn = new DataGridViewComboBoxColumn { Name = "Type", HeaderText = T("Type", "Typ", "Type"), FillWeight = 20, FlatStyle = FlatStyle.Flat };
            typeColumn.Items.AddRange(AiExtractionValueTypes.All);
            _fieldGrid.Columns.Add(typeColumn);
            // New rows default to the Text type, so a field with only a name still reaches the
            // service with a type.
            _fieldGrid.DefaultValuesNeeded += (s, e) => e.Row.Cells["Type"].Value = AiExtractionValueTypes.Text;
            layout.Controls.Add(_fieldGrid, 1, 1);

            var instructionsCaption = CreateCaption(T("Additional instructions (optional)", "Zusaetzliche Anweisungen (optional)", "Extra instructies (optioneel)"));
            layout.Controls.Add(instructionsCaption, 0, 2);
            layout.SetColumnSpan(instructionsCaption, 2);
            _instructionsBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
            layout.Controls.Add(_instructionsBox, 0, 3);
            layout.SetColumnSpan(_instructionsBox, 2);

            var actionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 6) };
            _runButton = new Button { Text = T("Extract", "Extrahieren", "Extraheren"), AutoSize = true };
            _stopButton = new Button { Text = T("Stop", "Stopp", "Stop"), AutoSize = true, Enabled = false };
            _writeButton = new Button { Text = T("Write to Excel", "In Excel schreiben", "Naar Excel schrijven"), AutoSize = true, Enabled = false };
            _statusLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(8, 8, 0, 0) };
            _runButton.Click += RunButton_Click;
            _stopButton.Click += (s, e) => _runCancellation?.Cancel();
            _writeButton.Click += (s, e) => WriteResultsToExcel();
            actionRow.Controls.AddRange(new Control[] { _runButton, _stopButton, _writeButton, _statusLabel });
            layout.Controls.Add(actionRow, 0, 4);
            layout.SetColumnSpan(actionRow, 2);

            _resultGrid = CreateGrid(true);
            // These columns have no names; their order must match the values passed to Rows.Add in
            // ShowResults.
            foreach (var column in new[]
            {
                T("Document", "Dokument", "Document"), T("Field", "Feld", "Veld"), T("Value", "Wert", "Waarde"),
                T("Confidence", "Konfidenz", "Betrouwbaarheid"), T("Page", "Seite", "Pagina"), T("Evidence", "Nachweis", "Bewijs")
            })
            {
                _resultGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = column });
            }
            // A double-click on the header gives row index -1, which ShowEvidence rejects.
            _resultGrid.CellDoubleClick += (s, e) => ShowEvidence(e.RowIndex);
            layout.Controls.Add(_resultGrid, 0, 5);
            layout.SetColumnSpan(_resultGrid, 2);

            // Documents loaded while the form stays open are picked up when it is activated again.
            Activated += (s, e) => RefreshDocuments();
            // Closing the form cancels a run in flight. The run's finally block skips SetRunning
            // once the form is disposed.
            FormClosing += (s, e) => _runCancellation?.Cancel();
            // Fills the list once up front, before the first activation.
            RefreshDocuments();
            DialogWindowStateManager.Attach(this);
        }

        public bool MatchesContext(DocumentManager documentManager, ImageViewerControl viewer)
        {
            // Matching is by reference, so another manager holding the same documents does not
            // match.
            return ReferenceEquals(_documentManager, documentManager) && ReferenceEquals(_viewer, viewer);
        }

        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            _useDarkTheme = useDark;
            // Unlike the Excel Agent pane, the custom back color applies in both themes here.
            var surface = customBackColor ?? (useDark ? ColorTranslator.FromHtml("#212121") : SystemColors.Control);
            var input = useDark ? Color.FromArgb(45, 45, 45) : SystemColors.Window;
            var text = useDark ? Color.WhiteSmoke : SystemColors.ControlText;
            void Apply(Control control)
            {
                // Buttons take the input color, so they stand apart from the surface in the dark
                // theme.
                control.BackColor = control is TextBox || control is CheckedListBox || control is Button ? input : surface;
                control.ForeColor = text;
                if (control is Button button)
                {
                    button.UseVisualStyleBackColor = !useDark;
                    button.FlatStyle = useDark ? FlatStyle.Flat : FlatStyle.Standard;
                }
                else if (control is DataGridView grid)
                {
                    grid.BackgroundColor = input;
                    grid.DefaultCellStyle.BackColor = input;
                    grid.DefaultCellStyle.ForeColor = text;
                    grid.ColumnHeadersDefaultCellStyle.BackColor = surface;
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = text;
                    grid.EnableHeadersVisualStyles = false;
                }
                foreach (Control child in control.Controls) Apply(child);
            }
            Apply(this);
            // The title bar can only be changed once a handle exists; otherwise OnHandleCreated
            // applies it.
            if (IsHandleCreated) WindowIconHelper.TryApplyDarkTitleBar(Handle, useDark);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            WindowIconHelper.TryApplyDarkTitleBar(Handle, _useDarkTheme);
        }

        private static Label CreateCaption(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 4, 0, 4), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        }

        /// <summary>
        /// A read-only grid is the result grid, with full-row selection and no added or deleted
        /// rows. An editable grid is the field grid, where users can add rows.
        /// </summary>
        private static DataGridView CreateGrid(bool readOnly)
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = readOnly,
                AllowUserToAddRows = !readOnly,
                AllowUserToDeleteRows = !readOnly,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = !readOnly,
                SelectionMode = readOnly ? DataGridViewSelectionMode.FullRowSelect : DataGridViewSelectionMode.CellSelect,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        private void RefreshDocuments()
        {
            // The list is not refilled during a run, so the ticks match the documents that were
            // sent.
            if (_runCancellation == null)
            {
                FillDocumentList(_documentList, _documentManager);
            }
        }

        /// <summary>
        /// Lists the loaded documents of a manager. A document keeps its tick across refreshes; a
        /// new one starts ticked. The Excel Agent pane lists its documents the same way.
        /// </summary>
        internal static void FillDocumentList(CheckedListBox list, DocumentManager manager)
        {
            // The ticks and the set of known documents are read before Clear. Example: A was
            // ticked and B unticked, and the manager now holds A, B and C. After the refill, A
            // stays ticked, B stays unticked, and C starts ticked because it is new.
            var ticked = new HashSet<DocumentEntry>(CheckedDocuments(list));
            var known = new HashSet<DocumentEntry>(list.Items.OfType<DocumentItem>().Select(item => item.Document));
            list.BeginUpdate();
            list.Items.Clear();
            // A null manager leaves an empty list, and null documents are skipped.
            for (int i = 0; i < (manager?.Count ?? 0); i++)
            {
                var document = manager.GetDocument(i);
                if (document != null)
                {
                    list.Items.Add(new DocumentItem(document), ticked.Contains(document) || !known.Contains(document));
                }
            }
            list.EndUpdate();
        }

        internal static List<DocumentEntry> CheckedDocuments(CheckedListBox list)
        {
            // The order follows the list, which follows the manager's order.
            return list.CheckedItems.OfType<DocumentItem>().Select(item => item.Document).ToList();
        }

        private List<AiExtractionFieldDefinition> ReadFieldDefinitions()
        {
            // The grid's placeholder new row is excluded and rows with a blank name are dropped;
            // description and type may still be null.
            return _fieldGrid.Rows.Cast<DataGridViewRow>()
                .Where(row => !row.IsNewRow)
                .Select(row => new AiExtractionFieldDefinition
                {
                    Name = Convert.ToString(row.Cells["Name"].Value, CultureInfo.InvariantCulture),
                    Description = Convert.ToString(row.Cells["Description"].Value, CultureInfo.InvariantCulture),
                    ValueType = Convert.ToString(row.Cells["Type"].Value, CultureInfo.InvariantCulture)
                })
                .Where(field => !string.IsNullOrWhiteSpace(field.Name))
                .ToList();
        }

        private async void RunButton_Click(object sender, EventArgs e)
        {
            if (_runCancellation != null)
            {
                return;
            }

            // Commits a cell still being edited; without this, a value typed but not yet confirmed
            // would be missed.
            _fieldGrid.EndEdit();
            var documents = CheckedDocuments(_documentList);
            var fields = ReadFieldDefinitions();
            _runCancellation = new CancellationTokenSource();
            SetRunning(true);
            try
            {
                var progress = new Progress<string>(message => _statusLabel.Text = message);
                // Without ConfigureAwait(false) the await resumes on the UI thread, which the
                // following grid and label updates need.
                _lastResult = await _service.RunAsync(_viewer, documents, fields, _instructionsBox.Text, progress, _runCancellation.Token);
                ShowResults(_lastResult);
                _statusLabel.Text = string.Format(CultureInfo.CurrentCulture,
                    T("Extracted {0} document(s). Double-click a row to see its evidence.", "{0} Dokument(e) extrahiert. Doppelklick auf eine Zeile zeigt den Nachweis.", "{0} document(en) geextraheerd. Dubbelklik op een rij voor het bewijs."),
                    _lastResult.Documents.Count);
            }
            catch (OperationCanceledException)
            {
                _statusLabel.Text = T("Extraction stopped.", "Extraktion gestoppt.", "Extractie gestopt.");
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("AiExtract", "Run failed | " + ex.Message);
                _statusLabel.Text = ex.Message;
            }
            finally
            {
                _runCancellation.Dispose();
                _runCancellation = null;
                if (!IsDisposed)
                {
                    SetRunning(false);
                }
            }
        }

        private void SetRunning(bool running)
        {
            _runButton.Enabled = !running;
            _stopButton.Enabled = running;
            // Writing is enabled only when the last result holds at least one document.
            _writeButton.Enabled = !running && _lastResult != null && _lastResult.Documents.Count > 0;
            _documentList.Enabled = !running;
            // The field grid turns read-only rather than disabled, so it stays scrollable during a
            // run.
            _fieldGrid.ReadOnly = running;
        }

        private void ShowResults(AiExtractionRunResult result)
        {
            _resultGrid.Rows.Clear();
            foreach (var document in result.Documents)
            {
                // Each document gives one row per non-null field, in the order the result lists
                // them.
                foreach (var field in document.Fields.Where(field => field != null))
                {
                    int index = _resultGrid.Rows.Add(
                        document.DisplayName,
                        field.FieldName,
                        field.HasValue ? field.Value : T("(not found)", "(nicht gefunden)", "(niet gevonden)"),
                        field.Confidence.ToString("P0", CultureInfo.CurrentCulture),
                        field.SourcePage.HasValue ? field.SourcePage.Value.ToString(CultureInfo.CurrentCulture) : string.Empty,
                        field.EvidenceText);
                    // The tag carries the field result that ShowEvidence reads back on
                    // double-click.
                    _resultGrid.Rows[index].Tag = field;
                }
            }
        }

        /// <summary>
        /// Opens the field's source document at its page in the viewer and flashes the matched
        /// evidence when a box was found.
        /// </summary>
        private void ShowEvidence(int rowIndex)
        {
            // Rows without a field tag, and out-of-range indexes, end the method without doing
            // anything.
            var field = rowIndex >= 0 && rowIndex < _resultGrid.Rows.Count ? _resultGrid.Rows[rowIndex].Tag as AiExtractionFieldResult : null;
            if (field == null || _viewer == null || _viewer.IsDisposed || string.IsNullOrWhiteSpace(field.SourceDocumentPath))
            {
                return;
            }

            // If the viewer cannot focus the document, nothing is highlighted.
            if (!_viewer.TryFocusDocument(field.SourceDocumentPath, field.SourcePage))
            {
                return;
            }

            if (field.SourcePage.HasValue && field.BoundingBox != null)
            {
                _viewer.FlashDocumentHighlight(field.SourcePage.Value, field.BoundingBox.ToRectangle(), SnipColors.Text);
            }
        }

        /// <summary>
        /// Writes a header row (Document, then one column per field) and one row per document,
        /// starting at the active cell. Values land as text exactly as extracted; a missing value
        /// leaves its cell empty. A value with a matched page and box is linked to its evidence
        /// snip the way the Excel Agent commits its snips.
        /// </summary>
        private void WriteResultsToExcel()
        {
            // Read once into a local variable, so the whole write uses one result.
            var result = _lastResult;
            var application = ExcelAgentRuntimeBridge.GetExcelApplication();
            Excel.Range anchor = application?.ActiveCell;
            // A missing result and a missing active cell show the same prompt.
            if (result == null || anchor == null)
            {
                MessageBox.Show(this, T("Select a cell in a workbook first.", "Waehlen Sie zuerst eine Zelle in einer Arbeitsmappe.", "Selecteer eerst een cel in een werkmap."),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var fields = result.FieldDefinitions;
            // Example: 3 documents and 2 fields give a 4-by-3 array. Row 0 and column 0 hold the
            // headers and document names.
            var values = new object[result.Documents.Count + 1, fields.Count + 1];
            // This result carries only snip proposals; the commit service uses it to create the
            // evidence snips.
            var evidence = new ExcelAgentRunResult { TaskTypeKey = AuditTaskTypeRegistry.DocumentTableKey };
            values[0, 0] = T("Document", "Dokument", "Document");
            for (int column = 0; column < fields.Count; column++)
            {
                values[0, column + 1] = fields[column].Name;
            }
            for (int row = 0; row < result.Documents.Count; row++)
            {
                var document = result.Documents[row];
                values[row + 1, 0] = document.DisplayName;
                for (int column = 0; column < fields.Count; column++)
                {
                    // Fields are found by definition name. A missing field or a field without a
                    // value leaves null, which writes an empty cell.
                    var field = document.FindField(fields[column].Name);
                    values[row + 1, column + 1] = field != null && field.HasValue ? field.Value : null;
                    if (field != null && field.HasValue && field.SourcePage.HasValue && field.BoundingBox != null)
                    {
                        evidence.SnipProposals.Add(new ExcelAgentSnipProposal
                        {
                            DocumentPath = field.SourceDocumentPath, Page = field.SourcePage.Value, BoundingBox = field.BoundingBox,
                            WorksheetName = anchor.Worksheet.Name, CellAddress = anchor.get_Offset(row + 1, column + 1).get_Address(false, false),
                            Reason = field.Reason, MatchedText = field.MatchedText, Confidence = field.Confidence
                        });
                    }
                }
            }

            try
            {
                // One Value2 assignment writes the whole block and overwrites whatever the cells
                // held.
                anchor.Resize[values.GetLength(0), values.GetLength(1)].Value2 = values;
                // Snips are committed only after the block is written, so a failed write creates
                // no snips.
                new ExcelAgentCommitService().Commit(_viewer, evidence, true);
                _statusLabel.Text = T("Results written to Excel.", "Ergebnisse in Excel geschrieben.", "Resultaten naar Excel geschreven.");
            }
            catch (Exception ex)
            {
                // Failures are shown in the status line only; unlike a failed run, they are not
                // logged.
                _statusLabel.Text = ex.Message;
            }
        }

        /// <summary>
        /// Wraps an entry so the checked list shows its name and can hand the entry back.
        /// </summary>
        private sealed class DocumentItem
        {
            public DocumentItem(DocumentEntry document)
            {
                Document = document;
            }

            public DocumentEntry Document { get; }

            /// <summary>
            /// Falls back to the original path, then to an empty string, when there is no display
            /// name.
            /// </summary>
            public override string ToString() => Document.DisplayName ?? Document.OriginalPath ?? string.Empty;
        }
    }
}
