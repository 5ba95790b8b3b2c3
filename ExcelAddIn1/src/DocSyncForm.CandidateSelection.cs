/*
 * Shows a dialog for picking one of several scored document matches for a source value, and
 * defines the data types that describe matching settings, saved UI state, presets, parsed cell
 * values and mapping rows. The dialog lists candidates from highest score down and preselects the
 * best one. Each selection change is passed to a preview callback. The user's decision is recorded
 * in SelectedCandidate and SelectionResult, and closing the window any other way reports Cancel.
 * DocSyncTaskPaneControl hosts a DocSyncForm as a borderless child. It rebuilds that form whenever
 * its context is set and re-raises the form's close and dock-toggle events as its own.
 */
using Cyotek.Windows.Forms;
using CysaFen.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using WordDoc = Microsoft.Office.Interop.Word.Document;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordApp = Microsoft.Office.Interop.Word.Application;
using StringBuilder = System.Text.StringBuilder;


namespace ExcelAddIn1
{
    public sealed partial class DocSyncForm : Form
    {

        private sealed partial class CandidateSelectionForm : Form
        {
            /// <summary>
            /// Builds the whole dialog in code: a three-row table holding an info label, a details
            /// list of candidates and a wrapping strip of buttons. candidates is enumerated, so it
            /// must not be null. previewCallback may be null because every call goes through
            /// ?.Invoke. initialLocation is used only once the form is shown.
            /// </summary>
            public CandidateSelectionForm(string sourceValue, List<MatchCandidate> candidates, ImageViewerControl viewer, Action<MatchCandidate> previewCallback, Point? initialLocation)
            {
                // Stored first because selecting the top item further down already sends a preview
                // through this callback.
                _previewCallback = previewCallback;

                Text = "Review matches";
                AutoScaleMode = AutoScaleMode.Dpi;
                Font = SystemFonts.MessageBoxFont;
                // These sizes come from the primary screen's working area before any location is
                // known. EnsureWindowFitsWorkingArea fits them again on Shown for the screen
                // actually used.
                MinimumSize = GetResponsiveMinimumSize();
                ClientSize = GetResponsiveClientSize();
                StartPosition = FormStartPosition.Manual;
                FormBorderStyle = FormBorderStyle.Sizable;
                MaximizeBox = false;
                MinimizeBox = false;
                WindowIconHelper.Apply(this);

                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(10)
                };
                // The middle row takes all remaining height, so the list grows with the window
                // while the label and the button strip keep their natural heights.
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                Controls.Add(layout);

                var info = new Label
                {
                    AutoSize = true,
                    Text = string.IsNullOrWhiteSpace(sourceValue)
                        ? "Multiple plausible matches were found. Choose the correct one."
                        : $"Multiple plausible matches for \"{sourceValue}\". Choose the correct one.",
                    Margin = new Padding(0, 0, 0, 8)
                };
                // Caps the label width so a long source value wraps instead of widening the form,
                // with a floor of 360. Example: client width 820 with 10px padding on each side
                // gives 820 - 20 - 8 = 792.
                void UpdateInfoWrapWidth()
                {
                    var wrapWidth = Math.Max(360, ClientSize.Width - layout.Padding.Horizontal - 8);
                    info.MaximumSize = new Size(wrapWidth, 0);
                }
                UpdateInfoWrapWidth();
                // Recomputed on every layout pass so the wrap width follows resizing.
                Layout += (_, __) => UpdateInfoWrapWidth();
                layout.Controls.Add(info, 0, 0);

                _listView = new ListView
                {
                    Dock = DockStyle.Fill,
                    View = View.Details,
                    FullRowSelect = true,
                    MultiSelect = false
                };
                _listView.Columns.Add("Document", 240);
                _listView.Columns.Add("Page", 60);
                _listView.Columns.Add("Score", 80);
                _listView.Columns.Add("Matched Text", 220);
                _listView.Columns.Add("Explanation", 260);

                // Every selection change previews the candidate, so browsing with the arrow keys
                // previews each row. The first item is selected before _okButton is created, which
                // is why the button may still be null here.
                _listView.SelectedIndexChanged += (_, __) =>
                {
                    if (_okButton != null)
                        _okButton.Enabled = _listView.SelectedItems.Count > 0;
                    PreviewSelected();
                };
                _listView.DoubleClick += (_, __) => PreviewSelected();

                layout.Controls.Add(_listView, 0, 1);

                // Highest score first, so index 0 is the best candidate and the one preselected.
                // OrderByDescending is stable, so candidates with equal scores keep their input
                // order.
                foreach (var candidate in candidates.OrderByDescending(c => c.Score))
                {
                    // Tries the document's display name first, then the file name of its original
                    // path.
                    var displayName = candidate.Document?.DisplayName
                        ?? Path.GetFileName(candidate.Document?.OriginalPath ?? string.Empty)
                        ?? "[Document]";
                    var item = new ListViewItem(displayName);
                    // The page column never shows less than 1; a PageIndex of 0 or below is
                    // displayed as 1.
                    item.SubItems.Add(Math.Max(1, candidate.PageIndex).ToString());
                    // P1 formats a fraction as a percentage with one decimal, so 0.873 shows as
                    // 87.3 % (spacing depends on culture).
                    item.SubItems.Add($"{candidate.Score:P1}");
                    // Prefers the explicit matched text, then the element's text, then an empty
                    // cell.
                    item.SubItems.Add(candidate.MatchedText ?? candidate.Element?.Text ?? string.Empty);
                    item.SubItems.Add(string.IsNullOrWhiteSpace(candidate.Explanation) ? "-" : candidate.Explanation);
                    // The row keeps its candidate in Tag, so handlers read the object back
                    // directly instead of mapping indexes into the sorted list.
                    item.Tag = candidate;
                    _listView.Items.Add(item);
                }

                // With no candidates nothing is selected, nothing is previewed, and Use match
                // starts disabled.
                if (_listView.Items.Count > 0)
                {
                    _listView.Items[0].Selected = true;
                    PreviewSelected();
                }

                // Right-to-left flow puts the first control added at the far right, so Use match
                // sits rightmost with the check boxes to its left. Wrapping moves controls to a
                // new line when the window is narrow.
                var buttonPanel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    AutoSize = true,
                    WrapContents = true,
                    Padding = new Padding(0, 6, 0, 0)
                };

                // A button with a DialogResult closes the modal dialog with that result when
                // clicked. The Click handlers below also fill SelectedCandidate and
                // SelectionResult.
                _okButton = CreateDialogButton("Use match", DialogResult.OK);
                _okButton.Enabled = _listView.Items.Count > 0;
                _skipButton = CreateDialogButton("Skip", DialogResult.Ignore);
                _cancelButton = CreateDialogButton("Cancel", DialogResult.Cancel);
                // Has no DialogResult, so clicking it leaves the dialog open and only sends the
                // current selection to the preview callback again.
                _jumpButton = CreateDialogButton("Jump to source");
                // Checked by default, unlike the ignore box below.
                _rememberCheckBox = new CheckBox
                {
                    Text = "Remember this choice for identical values",
                    AutoSize = true,
                    Checked = true,
                    Margin = new Padding(8, 10, 8, 0)
                };
                _ignoreCheckBox = new CheckBox
                {
                    Text = "Ignore this candidate for this workbook",
                    AutoSize = true,
                    Margin = new Padding(8, 10, 8, 0)
                };

                _okButton.Click += (_, __) => ConfirmSelection();
                _skipButton.Click += (_, __) => CloseWithResult(DialogResult.Ignore);
                _cancelButton.Click += (_, __) => CloseWithResult(DialogResult.Cancel);
                _jumpButton.Click += (_, __) => PreviewSelected();

                buttonPanel.Controls.Add(_okButton);
                buttonPanel.Controls.Add(_skipButton);
                buttonPanel.Controls.Add(_cancelButton);
                buttonPanel.Controls.Add(_jumpButton);
                buttonPanel.Controls.Add(_rememberCheckBox);
                buttonPanel.Controls.Add(_ignoreCheckBox);

                layout.Controls.Add(buttonPanel, 0, 2);

                // Enter triggers Use match and Esc triggers Cancel.
                AcceptButton = _okButton;
                CancelButton = _cancelButton;
                // Positioning waits until Shown so the final size after DPI scaling is known when
                // the window is clamped to the screen.
                Shown += (_, __) => EnsureWindowFitsWorkingArea(initialLocation);
                // Saves the last position for later use. A close through the title bar or Alt+F4
                // leaves SelectionResult at None, so it is turned into Cancel and callers never
                // see None.
                FormClosing += (_, e) =>
                {
                    LastWindowLocation = Location;
                    if (SelectionResult == DialogResult.None)
                        SelectionResult = DialogResult.Cancel;
                };
                DialogWindowStateManager.Attach(this);
            }

            /// <summary>
            /// Buttons size to their text but never shrink below the measured minimum.
            /// </summary>
            private static Button CreateDialogButton(string text, DialogResult dialogResult = DialogResult.None)
            {
                return new Button
                {
                    Text = text,
                    DialogResult = dialogResult,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    MinimumSize = GetButtonMinimumSize(text),
                    Padding = new Padding(12, 4, 12, 4),
                    Margin = new Padding(8, 0, 0, 4)
                };
            }

            /// <summary>
            /// Measures the caption in the message-box font and adds room for the 12px side padding
            /// and borders. Example: a caption measured at 60×15 gives max(92, 94) × max(34, 29) =
            /// 94×34.
            /// </summary>
            private static Size GetButtonMinimumSize(string text)
            {
                var measured = TextRenderer.MeasureText(text ?? string.Empty, SystemFonts.MessageBoxFont, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                return new Size(Math.Max(92, measured.Width + 34), Math.Max(34, measured.Height + 14));
            }

            /// <summary>
            /// Clamps the working area less 80px into 620–760 wide and 320–360 high. Example: a
            /// 640×480 area gives max(620, 560) = 620 wide and min(360, 400) = 360 high.
            /// </summary>
            private static Size GetResponsiveMinimumSize()
            {
                var workingArea = GetSafeWorkingArea();
                return new Size(Math.Min(760, Math.Max(620, workingArea.Width - 80)), Math.Min(360, Math.Max(320, workingArea.Height - 80)));
            }

            /// <summary>
            /// Clamps the working area less 120px into 820–1200 wide and 420–520 high. Example:
            /// 1920×1040 gives 1200×520, and 1024×728 gives 904×520.
            /// </summary>
            private static Size GetResponsiveClientSize()
            {
                var workingArea = GetSafeWorkingArea();
                return new Size(Math.Min(1200, Math.Max(820, workingArea.Width - 120)), Math.Min(520, Math.Max(420, workingArea.Height - 120)));
            }

            /// <summary>
            /// First shrinks the window to the working area less a 24px margin, never below
            /// MinimumSize. It then clamps the position so the window stays inside. Without a
            /// requested location the window is centred. Example: area 0,0,1920,1040 and a 1200×600
            /// window give x = 360 and y = 220.
            /// </summary>
            private void EnsureWindowFitsWorkingArea(Point? requestedLocation)
            {
                var workingArea = requestedLocation.HasValue ? GetSafeWorkingArea(requestedLocation.Value) : GetSafeWorkingArea();

                Size = new Size(
                    Math.Max(MinimumSize.Width, Math.Min(Width, workingArea.Width - 24)),
                    Math.Max(MinimumSize.Height, Math.Min(Height, workingArea.Height - 24)));

                int x = requestedLocation?.X ?? workingArea.Left + Math.Max(0, (workingArea.Width - Width) / 2);
                int y = requestedLocation?.Y ?? workingArea.Top + Math.Max(0, (workingArea.Height - Height) / 2);

                // Max is applied after Min, so a window larger than the area is pinned to the
                // area's top-left corner rather than pushed off-screen.
                Location = new Point(
                    Math.Max(workingArea.Left, Math.Min(x, workingArea.Right - Width)),
                    Math.Max(workingArea.Top, Math.Min(y, workingArea.Bottom - Height)));
            }

            /// <summary>
            /// If the screen query throws, a fixed 1024×768 area at the origin is used.
            /// </summary>
            private static Rectangle GetSafeWorkingArea()
            {
                try { return Screen.PrimaryScreen.WorkingArea; }
                catch { return new Rectangle(0, 0, 1024, 768); }
            }

            /// <summary>
            /// Uses the working area of the monitor that contains the point, or the primary
            /// screen's area if that lookup throws.
            /// </summary>
            private static Rectangle GetSafeWorkingArea(Point location)
            {
                try { return Screen.FromPoint(location).WorkingArea; }
                catch { return GetSafeWorkingArea(); }
            }

            /// <summary>
            /// With nothing selected, SelectionResult is left as it is. If the window closes
            /// anyway, the FormClosing handler then reports Cancel.
            /// </summary>
            private void ConfirmSelection()
            {
                if (_listView.SelectedItems.Count == 0)
                {
                    SelectedCandidate = null;
                    return;
                }

                // The as cast gives null if a row's Tag is not a candidate.
                SelectedCandidate = _listView.SelectedItems[0].Tag as MatchCandidate;
                // SelectionResult is set together with DialogResult so the outcome can still be
                // read after the form has closed.
                SelectionResult = DialogResult.OK;
                DialogResult = DialogResult.OK;
                Close();
            }

            /// <summary>
            /// Used by Skip (Ignore) and Cancel. Clearing the candidate means a previewed row is
            /// never reported as the choice.
            /// </summary>
            private void CloseWithResult(DialogResult result)
            {
                SelectedCandidate = null;
                SelectionResult = result;
                DialogResult = result;
                Close();
            }

            /// <summary>
            /// Does nothing when no row is selected or the row's Tag is not a candidate.
            /// </summary>
            private void PreviewSelected()
            {
                if (_listView.SelectedItems.Count == 0)
                    return;

                if (_listView.SelectedItems[0].Tag is MatchCandidate candidate)
                    _previewCallback?.Invoke(candidate);
            }
        }

        /// <summary>
        /// Snapshot of the main form's settings that CaptureUiState produces and ApplyUiState takes
        /// back. The list properties start empty rather than null.
        /// </summary>
        public sealed class DocSyncUiState
        {
            public int ActiveStep { get; set; }
            public int HeaderRow { get; set; }
            public bool FirstRowIncludesHeaders { get; set; }
            public bool UseFuzzyMatching { get; set; }
            public bool AllowPartialMatches { get; set; }
            public double NumericTolerance { get; set; }
            public double ConfidenceThreshold { get; set; }
            public int MaxReviewCandidates { get; set; }
            public bool AutoChooseBestCandidate { get; set; }
            public bool MatchingOptionsExpanded { get; set; }
            public string ActiveDocumentGroupId { get; set; }
            public List<string> CheckedDocumentPaths { get; set; } = new List<string>();
            public List<DocSyncUiGroup> Groups { get; set; } = new List<DocSyncUiGroup>();
            public List<DocSyncUiMapping> Mappings { get; set; } = new List<DocSyncUiMapping>();
        }

        /// <summary>
        /// A named document group and the document paths checked for it.
        /// </summary>
        public sealed class DocSyncUiGroup
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public List<string> CheckedDocumentPaths { get; set; } = new List<string>();
        }

        /// <summary>
        /// One mapping line, tied to a group by GroupId.
        /// </summary>
        public sealed class DocSyncUiMapping
        {
            public string GroupId { get; set; }
            public bool UseOcr { get; set; }
            public string Input { get; set; }
            public string Output { get; set; }
        }

        /// <summary>
        /// A named saved configuration. Its mappings carry both the group id and the group name.
        /// </summary>
        private sealed class DocSyncPreset
        {
            public string Name { get; set; }
            public int HeaderRow { get; set; }
            public bool UseFuzzy { get; set; }
            public bool AllowPartial { get; set; }
            public double NumericTolerance { get; set; }
            public double Confidence { get; set; }
            public int MaxReviewCandidates { get; set; }
            public bool AutoChooseBestCandidate { get; set; }
            public List<DocSyncPresetGroup> Groups { get; set; } = new List<DocSyncPresetGroup>();
            public List<DocSyncMapping> Mappings { get; set; } = new List<DocSyncMapping>();
        }

        private sealed class DocSyncPresetGroup
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }

        private sealed class DocSyncMapping
        {
            public string GroupId { get; set; }
            public string GroupName { get; set; }
            public bool UseOcr { get; set; }
            public string Input { get; set; }
            public string Output { get; set; }
        }


        /// <summary>
        /// Immutable parsed cell value. The constructor is private, so Create is the only way to
        /// build one.
        /// </summary>
        private sealed class RowValue
        {
            private RowValue(string rawText, RowValueType type, string normalized, double? numericValue, DateTime? dateValue)
            {
                RawText = rawText;
                Type = type;
                NormalizedText = normalized;
                NumericValue = numericValue;
                DateValue = dateValue;
            }

            public string RawText { get; }
            public RowValueType Type { get; }
            public string NormalizedText { get; }
            public double? NumericValue { get; }
            public DateTime? DateValue { get; }

            /// <summary>
            /// The order of the checks decides the type: text that parses as a number becomes
            /// Number even if it would also parse as a date. Blank input, and text input whose
            /// normalized form is empty, return null, so callers must handle null.
            /// </summary>
            public static RowValue Create(string input)
            {
                if (string.IsNullOrWhiteSpace(input))
                    return null;

                var raw = input.Trim();
                if (TryParseDouble(raw, out var num))
                    return new RowValue(raw, RowValueType.Number, NormalizeText(raw), num, null);

                if (TryParseDate(raw, out var dt))
                    return new RowValue(raw, RowValueType.Date, NormalizeText(raw), null, dt);

                var normalized = NormalizeText(raw);
                if (string.IsNullOrEmpty(normalized))
                    return null;

                return new RowValue(raw, RowValueType.Text, normalized, null, null);
            }
        }

        private sealed class MatchingOptions
        {
            public bool UseFuzzyMatching { get; set; }
            public bool AllowPartialMatches { get; set; }
            public double NumericToleranceFraction { get; set; }
            public double ConfidenceThreshold { get; set; }
            public int MaxReviewCandidates { get; set; }
            public bool AutoChooseBestCandidate { get; set; }
        }

        /// <summary>
        /// The explanation is never null, because null is stored as an empty string. None is a zero
        /// score with no explanation.
        /// </summary>
        private readonly struct MatchScore
        {
            public MatchScore(double score, string explanation)
            {
                Score = score;
                Explanation = explanation ?? string.Empty;
            }
            public double Score { get; }
            public string Explanation { get; }
            public static readonly MatchScore None = new MatchScore(0.0, string.Empty);
        }

        /// <summary>
        /// One place where a source value was found: a document, a page and an element, with its
        /// score, explanation and the text matched. MatchStartIndex and MatchLength are optional.
        /// </summary>
        private sealed class MatchCandidate
        {
            public DocumentEntry Document { get; set; }
            public int PageIndex { get; set; }
            public TextElement Element { get; set; }
            public double Score { get; set; }
            public double Confidence { get; set; }
            public string Explanation { get; set; }
            public string SourceValueText { get; set; }
            public double? SourceNumericValue { get; set; }
            public string MatchedText { get; set; }
            public string OutputText { get; set; }
            public int? MatchStartIndex { get; set; }
            public int? MatchLength { get; set; }
        }

        /// <summary>
        /// Carries only the key it was built with.
        /// </summary>
        private sealed class MatchChoice
        {
            public MatchChoice(string key)
            {
                Key = key;
            }

            public string Key { get; }
        }

        /// <summary>
        /// Bounds of a worksheet selection and the rows selected in each column. Null collections
        /// are replaced with empty ones so consumers can enumerate without null checks.
        /// </summary>
        private sealed class SelectionProfile
        {
            public SelectionProfile(int firstRow, int lastRow, int firstColumn, int lastColumn, IReadOnlyList<int> columnIndexes, IReadOnlyDictionary<int, HashSet<int>> selectedRowsByColumn)
            {
                FirstRow = firstRow;
                LastRow = lastRow;
                FirstColumn = firstColumn;
                LastColumn = lastColumn;
                ColumnIndexes = columnIndexes ?? Array.Empty<int>();
                SelectedRowsByColumn = selectedRowsByColumn ?? new Dictionary<int, HashSet<int>>();
            }

            public int FirstRow { get; }
            public int LastRow { get; }
            public int FirstColumn { get; }
            public int LastColumn { get; }
            public IReadOnlyList<int> ColumnIndexes { get; }
            public IReadOnlyDictionary<int, HashSet<int>> SelectedRowsByColumn { get; }
        }

        private sealed class SampleInputColumn
        {
            public SampleInputColumn(string columnLetter, string displayText)
            {
                ColumnLetter = columnLetter;
                DisplayText = displayText;
            }

            public string ColumnLetter { get; }
            public string DisplayText { get; }

            /// <summary>
            /// Text shown for this item, such as in a combo box, falling back to the column letter
            /// and then to an empty string.
            /// </summary>
            public override string ToString()
            {
                return DisplayText ?? ColumnLetter ?? string.Empty;
            }
        }

        private sealed class ColumnMapping
        {
            public string GroupId { get; set; }
            public string GroupName { get; set; }
            public bool UseOcr { get; set; }
            public string InputColumn { get; set; }
            public string OutputColumn { get; set; }
            public int InputColumnIndex { get; set; }
            public int OutputColumnIndex { get; set; }
        }

        private sealed class DocSyncGroupDefinition
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool AutoSelectAllAvailableDocuments { get; set; }
            /// <summary>
            /// Compared without regard to case, so paths that differ only in letter case count as
            /// one entry.
            /// </summary>
            public HashSet<string> CheckedDocumentPaths { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public override string ToString()
            {
                if (!string.IsNullOrWhiteSpace(Name))
                    return Name;

                return "[Group]";
            }
        }

        private sealed class DocumentListItem
        {
            public DocumentListItem(DocumentEntry document, string displayName)
            {
                Document = document;
                // An explicit display name wins over the document's own name.
                DisplayName = displayName ?? document?.DisplayName;
            }

            public DocumentEntry Document { get; }
            private string DisplayName { get; }

            public override string ToString()
            {
                return DisplayName ?? "[Unnamed document]";
            }
        }

        /// <summary>
        /// Groups the controls of one mapping line so they can be disposed together. Dispose skips
        /// any control that is null.
        /// </summary>
        private sealed class MappingRow : IDisposable
        {
            public MappingRow(
                ComboBox groupCombo,
                CheckBox useOcrCheckBox,
                ComboBox inputCombo,
                ComboBox outputCombo,
                Button deleteButton)
            {
                GroupCombo = groupCombo;
                UseOcrCheckBox = useOcrCheckBox;
                InputCombo = inputCombo;
                OutputCombo = outputCombo;
                DeleteButton = deleteButton;
            }

            public ComboBox GroupCombo { get; }

            public CheckBox UseOcrCheckBox { get; }

            public ComboBox InputCombo { get; }

            public ComboBox OutputCombo { get; }

            public Button DeleteButton { get; }

            public void Dispose()
            {
                GroupCombo?.Dispose();
                UseOcrCheckBox?.Dispose();
                InputCombo?.Dispose();
                OutputCombo?.Dispose();
                DeleteButton?.Dispose();
            }
        }

        /// <summary>
        /// Explicit values fix each member's number, independent of declaration order.
        /// </summary>
        private enum RowValueType
        {
            Text = 0,
            Number = 1,
            Date = 2
        }
    }

    /// <summary>
    /// User control that holds a DocSyncForm as a borderless child filling its area. It passes UI
    /// state and theme calls through to that form and re-raises the form's events with itself as
    /// sender.
    /// </summary>
    public sealed class DocSyncTaskPaneControl : UserControl
    {
        private DocSyncForm _form;
        private DocumentManager _documentManager;
        private ImageViewerControl _viewer;

        public event EventHandler InnerFormClosed;
        public event EventHandler DockModeToggleRequested;

        public DocSyncTaskPaneControl(DocumentManager documentManager, ImageViewerControl viewer)
        {
            Dock = DockStyle.Fill;
            // UpdateContext always rebuilds the inner form, even for the same manager and viewer.
            // MatchesContext lets callers avoid a needless rebuild.
            UpdateContext(documentManager, viewer);
        }

        public void UpdateContext(DocumentManager documentManager, ImageViewerControl viewer)
        {
            _documentManager = documentManager;
            _viewer = viewer;
            RebuildInnerForm();
        }

        /// <summary>
        /// True only when both references are the same objects and the hosted form exists and is
        /// not disposed.
        /// </summary>
        public bool MatchesContext(DocumentManager documentManager, ImageViewerControl viewer)
        {
            return ReferenceEquals(_documentManager, documentManager)
                && ReferenceEquals(_viewer, viewer)
                && _form != null
                && !_form.IsDisposed;
        }

        /// <summary>
        /// Any exception from the inner form is swallowed, and nothing happens if there is no form.
        /// </summary>
        public void ApplyUiState(DocSyncForm.DocSyncUiState state)
        {
            try { _form?.ApplyUiState(state); } catch { }
        }

        public DocSyncForm.DocSyncUiState CaptureUiState()
        {
            // Returns null when there is no form or when capturing throws.
            try { return _form?.CaptureUiState(); } catch { return null; }
        }

        public DocumentManager DocumentManager => _documentManager;

        public ImageViewerControl Viewer => _viewer;

        /// <summary>
        /// Handlers are detached before the old form is removed and disposed, so that form's events
        /// no longer reach this control.
        /// </summary>
        private void RebuildInnerForm()
        {
            SuspendLayout();

            if (_form != null)
            {
                _form.DockModeToggleRequested -= Form_DockModeToggleRequested;
                _form.FormClosed -= Form_FormClosed;
                try { Controls.Remove(_form); } catch { }
                try { _form.Dispose(); } catch { }
                _form = null;
            }

            // Without a document manager the pane is left empty and _form stays null.
            if (_documentManager == null)
            {
                ResumeLayout();
                return;
            }

            // A Form can only be added as a child control once TopLevel is false.
            _form = new DocSyncForm(_documentManager, _viewer, true, true)
            {
                TopLevel = false,
                FormBorderStyle = FormBorderStyle.None,
                Dock = DockStyle.Fill
            };

            _form.DockModeToggleRequested += Form_DockModeToggleRequested;
            _form.FormClosed += Form_FormClosed;
            Controls.Add(_form);
            // A child form stays hidden until Show is called.
            _form.Show();

            ResumeLayout();
        }

        public void ApplyTheme(bool useDark, Color? navColor = null)
        {
            try { _form?.ApplyTheme(useDark, navColor); } catch { }
        }

        /// <summary>
        /// Unsubscribes from the inner form before disposing it, then lets the base class finish.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _form != null)
            {
                _form.DockModeToggleRequested -= Form_DockModeToggleRequested;
                _form.FormClosed -= Form_FormClosed;
                try { _form.Dispose(); } catch { }
                _form = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Re-raised with this control as sender. Exceptions from subscribers are swallowed.
        /// </summary>
        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            try { InnerFormClosed?.Invoke(this, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// Forwarded the same way as the close event, so the host can switch dock mode without
        /// knowing the inner form.
        /// </summary>
        private void Form_DockModeToggleRequested(object sender, EventArgs e)
        {
            try { DockModeToggleRequested?.Invoke(this, EventArgs.Empty); } catch { }
        }
    }
}
