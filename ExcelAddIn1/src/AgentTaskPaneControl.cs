/*
 * A task pane built in code that shows the live selection and a list of ticked documents, then
 * runs a prompt in two awaited stages. The agent service produces a run result, the commit service
 * writes it through the UI bridge, and a report of both fills the output box. _runCancellation
 * doubles as the running flag. While it is non-null, a second start is ignored and the document
 * list is not refilled. The run gate is entered before the token source exists and left in the
 * finally block, so each started run releases it exactly once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Timer = System.Windows.Forms.Timer;

namespace ExcelAddIn1
{
    /// <summary>
    /// The Excel Agent task pane: a prompt about the current Excel selection and the ticked
    /// CysaFen documents. ExcelAgentService runs the model with the agent tools (which read the
    /// live selection), and ExcelAgentCommitService then writes the proposed cells and snips into
    /// the active workbook. Runs take the shared ExcelAgentRunGate so they never overlap an
    /// Autopilot or MCP fill-in.
    /// </summary>
    internal sealed class AgentTaskPaneControl : UserControl
    {
        /// <summary>
        /// Picks one of the three given translations through UiLocalization.
        /// </summary>
        static string T(string english, string german, string dutch) =>
            UiLocalization.T(english, german, dutch);

        /// <summary>
        /// The resolver is called on each refresh and each run, so the pane follows whichever
        /// viewer is current. A null resolver is replaced by one that returns null.
        /// </summary>
        private readonly Func<ImageViewerControl> _viewerResolver;
        private readonly ExcelAgentService _agentService = new ExcelAgentService();
        private readonly ExcelAgentCommitService _commitService = new ExcelAgentCommitService();
        private readonly TableLayoutPanel _root;
        private readonly Label _selectionLabel;
        private readonly CheckedListBox _documentList;
        private readonly TextBox _promptBox;
        private readonly Button _runButton;
        private readonly Button _stopButton;
        private readonly Label _statusLabel;
        private readonly TextBox _outputBox;
        /// <summary>
        /// Null while idle. It is set for the whole run and cleared in the run's finally block.
        /// </summary>
        private CancellationTokenSource _runCancellation;
        /// <summary>
        /// Replaced on each AnimateEntrance call and disposed with the control.
        /// </summary>
        private Timer _entranceTimer;

        public AgentTaskPaneControl(Func<ImageViewerControl> viewerResolver)
        {
            _viewerResolver = viewerResolver ?? (() => null);
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            Dock = DockStyle.Fill;

            // There are seven rows, matching the row indexes used below: selection, documents
            // caption, list, prompt caption, prompt, buttons and output. The two percent rows
            // split whatever the auto-sized rows and the fixed 110-pixel prompt row leave.
            _root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 30f));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110f));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 70f));
            Controls.Add(_root);

            _selectionLabel = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
            _root.Controls.Add(_selectionLabel, 0, 0);
            _root.Controls.Add(new Label { Text = T("Documents", "Dokumente", "Documenten"), AutoSize = true }, 0, 1);
            _documentList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.None };
            _root.Controls.Add(_documentList, 0, 2);
            _root.Controls.Add(new Label { Text = T("Prompt", "Anweisung", "Opdracht"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, 3);
            _promptBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
            // Ctrl+Enter runs the prompt; a plain Enter is a new line.
            _promptBox.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    // RunButton_Click ignores this key press when a run is already active.
                    RunButton_Click(s, e);
                }
            };
            _root.Controls.Add(_promptBox, 0, 4);

            var actionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 6, 0, 6) };
            _runButton = new Button { Text = T("Run", "Starten", "Starten"), AutoSize = true };
            _stopButton = new Button { Text = T("Stop", "Stopp", "Stop"), AutoSize = true, Enabled = false };
            _statusLabel = new Label { AutoSize = true, Margin = new Padding(8, 8, 0, 0) };
            _runButton.Click += RunButton_Click;
            // Cancel only signals the token. The run stops when the awaited service or commit
            // observes it.
            _stopButton.Click += (s, e) => _runCancellation?.Cancel();
            actionRow.Controls.AddRange(new Control[] { _runButton, _stopButton, _statusLabel });
            _root.Controls.Add(actionRow, 0, 5);

            _outputBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
            _root.Controls.Add(_outputBox, 0, 6);
            // The pane starts dark until the host calls ApplyTheme with its own choice.
            ApplyTheme(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Cancelling here stops a run that is still in flight. Errors are swallowed so
                    // that base disposal always runs, and the run's finally block checks
                    // IsDisposed before it touches the buttons.
                    _runCancellation?.Cancel();
                    _entranceTimer?.Dispose();
                }
                catch
                {
                }
            }

            base.Dispose(disposing);
        }

        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            // The custom back color is used only in the light theme; the dark theme ignores it.
            var surface = useDark ? Color.FromArgb(29, 31, 38) : (customBackColor ?? Color.FromArgb(246, 247, 249));
            var input = useDark ? Color.FromArgb(33, 36, 44) : Color.White;
            var text = useDark ? Color.WhiteSmoke : Color.FromArgb(31, 36, 43);
            void Apply(Control control)
            {
                // The recursion repaints every descendant. Buttons then get a fixed green
                // regardless of theme.
                control.BackColor = control is TextBox || control is CheckedListBox ? input : surface;
                control.ForeColor = text;
                if (control is Button button)
                {
                    button.FlatStyle = FlatStyle.Flat;
                    button.UseVisualStyleBackColor = false;
                    button.FlatAppearance.BorderSize = 0;
                    button.BackColor = Color.FromArgb(24, 120, 92);
                    button.ForeColor = Color.White;
                }
                foreach (Control child in control.Controls) Apply(child);
            }
            Apply(this);
            // This runs after the recursion, so the selection label keeps a muted color instead of
            // the general text color.
            _selectionLabel.ForeColor = useDark ? Color.FromArgb(162, 169, 180) : Color.FromArgb(105, 113, 125);
        }

        /// <summary>
        /// Shows the current Excel selection and the documents of the active viewer. Ticks are
        /// kept for documents already listed; new documents start ticked.
        /// </summary>
        public void RefreshContext(bool focusInput)
        {
            _selectionLabel.Text = DescribeSelection();
            // While a run is active, the list stays as it was at the start, because it is disabled
            // and the run already holds its documents.
            if (_runCancellation == null)
            {
                AiExtractionForm.FillDocumentList(_documentList, _viewerResolver()?.DocumentManager);
            }

            if (focusInput)
            {
                _promptBox.Focus();
            }
        }

        /// <summary>
        /// Slides the content in from the right over about 200 ms when the pane opens.
        /// </summary>
        public void AnimateEntrance()
        {
            // Disposing the previous timer stops two timers from writing Padding at once.
            _entranceTimer?.Dispose();
            const int steps = 10;
            int step = 0;
            // Example: with a width of 400 the offset is 100. Each tick removes a tenth, giving 90
            // after the first tick and 0 after the tenth.
            int offset = Width / 4;
            Padding = new Padding(offset, 0, 0, 0);
            _entranceTimer = new Timer { Interval = 20 };
            _entranceTimer.Tick += (s, e) =>
            {
                step++;
                // Math.Max keeps the padding from going negative if a tick arrives after the last
                // step.
                Padding = new Padding(offset * Math.Max(0, steps - step) / steps, 0, 0, 0);
                if (step >= steps)
                {
                    // The timer is stopped but not disposed; the next AnimateEntrance or Dispose
                    // releases it.
                    _entranceTimer.Stop();
                }
            };
            _entranceTimer.Start();
        }

        private static string DescribeSelection()
        {
            try
            {
                Excel.Application application = ExcelAgentRuntimeBridge.GetExcelApplication();
                // A selection that is not a range, such as a chart, gives null and falls through
                // to the no-selection text. COM errors take the same path through the catch.
                var selection = application?.Selection as Excel.Range;
                if (selection != null)
                {
                    // Relative addresses give "B2:C5" rather than "$B$2:$C$5".
                    return string.Format(CultureInfo.CurrentCulture, T("Selection: {0}!{1}", "Auswahl: {0}!{1}", "Selectie: {0}!{1}"),
                        selection.Worksheet.Name, selection.get_Address(false, false));
                }
            }
            catch
            {
            }

            return T("No Excel selection.", "Keine Excel-Auswahl.", "Geen Excel-selectie.");
        }

        /// <summary>
        /// This is an async void event handler, so every exception is caught inside it rather than
        /// escaping to the message loop.
        /// </summary>
        private async void RunButton_Click(object sender, EventArgs e)
        {
            // Guards against Ctrl+Enter or a second click while a run is active.
            if (_runCancellation != null)
            {
                return;
            }

            // The viewer and the ticked documents are captured before the gate is taken, so the
            // run uses the state at the moment of the click.
            var viewer = _viewerResolver();
            var documents = AiExtractionForm.CheckedDocuments(_documentList);
            // When another owner holds the gate, only the status changes. No token is created, and
            // the finally block that would exit the gate is never reached.
            if (!ExcelAgentRunGate.TryEnter(ExcelAgentRunGate.OwnerExcelAgent, out string blockedBy))
            {
                _statusLabel.Text = string.Format(CultureInfo.CurrentCulture,
                    T("Cannot start while {0} is running.", "Start nicht moeglich, solange {0} laeuft.", "Kan niet starten terwijl {0} actief is."),
                    ExcelAgentRunGate.DescribeOwner(blockedBy));
                return;
            }

            _runCancellation = new CancellationTokenSource();
            SetRunning(true);
            // Refreshed so the label shows the selection as the run starts.
            _selectionLabel.Text = DescribeSelection();
            try
            {
                // Progress is created on the UI thread, so its messages are posted back to it and
                // can set the label.
                var progress = new Progress<string>(message => _statusLabel.Text = message);
                // ConfigureAwait(true) resumes on the UI context, which the following lines need
                // because they touch controls.
                ExcelAgentRunResult runResult = await _agentService
                    .RunAsync(viewer, documents, _promptBox.Text, progress, _runCancellation.Token)
                    .ConfigureAwait(true);
                _statusLabel.Text = T("Writing to the workbook...", "Schreibe in die Arbeitsmappe...", "Schrijven naar de werkmap...");
                // The commit runs through the UI bridge with the same token, and only after the
                // agent run has completed.
                ExcelAgentCommitResult commitResult = await ExcelAgentUiBridge.InvokeOnUiAsync(
                    () => _commitService.Commit(viewer, runResult), _runCancellation.Token).ConfigureAwait(true);
                // The output box is replaced only when both stages succeed; a stopped or failed
                // run leaves the previous report in place.
                _outputBox.Text = BuildReport(runResult, commitResult);
                _statusLabel.Text = T("Done.", "Fertig.", "Klaar.");
            }
            catch (OperationCanceledException)
            {
                _statusLabel.Text = T("Run stopped.", "Lauf gestoppt.", "Run gestopt.");
            }
            catch (Exception ex)
            {
                // Failures are logged under the Autopilot tag, and their message is shown in the
                // status line.
                CysaFenDebugLog.Log("Autopilot", "Excel Agent pane run failed | " + ex.Message);
                _statusLabel.Text = ex.Message;
            }
            finally
            {
                // The token is cleared and the gate released before the controls are reset. The
                // reset is skipped once the control is disposed.
                _runCancellation.Dispose();
                _runCancellation = null;
                ExcelAgentRunGate.Exit(ExcelAgentRunGate.OwnerExcelAgent);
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
            _documentList.Enabled = !running;
            // The prompt becomes read-only rather than disabled, so its text stays selectable
            // during a run.
            _promptBox.ReadOnly = running;
        }

        /// <summary>
        /// Null results are tolerated: a missing commit result reports zero counts and no messages.
        /// </summary>
        private static string BuildReport(ExcelAgentRunResult runResult, ExcelAgentCommitResult commitResult)
        {
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(runResult?.Summary))
            {
                lines.Add(runResult.Summary.Trim());
                lines.Add(string.Empty);
            }

            lines.Add(string.Format(CultureInfo.CurrentCulture,
                T("Cells written: {0}, snips created: {1}, skipped: {2}.", "Zellen geschrieben: {0}, Snips erstellt: {1}, uebersprungen: {2}.", "Cellen geschreven: {0}, snips gemaakt: {1}, overgeslagen: {2}."),
                commitResult?.CellsWritten ?? 0, commitResult?.SnipsCreated ?? 0, commitResult?.SkippedTargets ?? 0));
            // The review line appears only when the commit flagged at least one cell.
            if (commitResult != null && commitResult.NeedsHumanCount > 0)
            {
                lines.Add(T("Needs review: ", "Pruefen: ", "Te controleren: ") + string.Join(", ", commitResult.NeedsHumanCells));
            }
            lines.AddRange(commitResult?.Messages ?? Enumerable.Empty<string>());
            return string.Join(Environment.NewLine, lines);
        }
    }
}
