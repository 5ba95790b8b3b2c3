/*
 * Lets a user draw page regions on one document in an embedded viewer, applies them to every
 * checked document to build a table of extracted values, and writes that table into the active
 * Excel worksheet with cell links to source rectangles. Regions are stored as 0-to-1 fractions of
 * the page, so they fit pages of any render size. Viewer overlay highlights mirror _regions
 * through endpoint tags that carry each region index, and overlay geometry changes flow back into
 * _regions. Extraction reads loaded page text, otherwise OCRs a cropped image, and records each
 * value's page and rectangle for the export links.
 */
using Docnet.Core;
using Docnet.Core.Models;
using ExcelAddIn1;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelApplication = Microsoft.Office.Interop.Excel.Application;
using ExcelWorkbook = Microsoft.Office.Interop.Excel.Workbook;
using ExcelWorksheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// Holds all state for one extraction session: the region definitions, the last results and the
    /// column template those results were built with. Closing the form removes its overlays and
    /// stored regions from the manager's documents, but leaves the highlights that were linked to
    /// exported cells in place.
    /// </summary>
    public class MultiDocExtractForm : Form
    {
        /// <summary>
        /// One output row: a whole document in per-document mode, or one page of a document in
        /// per-page mode. Values, ValuePages and ValueRects are parallel lists indexed by region
        /// column. ExtractSingleRowAsync fills all three to the template's region count, and the
        /// export reads ValuePages and ValueRects at the same index to build that cell's link.
        /// </summary>
        private sealed class ExtractionRow
        {
            /// <summary>
            /// Display name, or OriginalPath when the name is blank. It fills the Document column
            /// and is the fallback match in ResolveSourceDocumentForRow when DocumentKey finds
            /// nothing.
            /// </summary>
            public string Document { get; set; }
            /// <summary>
            /// Key from GetDocumentKey at extraction time; the export uses it first to find the
            /// source document that receives the linked highlight.
            /// </summary>
            public string DocumentKey { get; set; }
            /// <summary>
            /// Null in per-document mode, because each region reads its own page; set to the page
            /// number in per-page mode.
            /// </summary>
            public int? Page { get; set; }
            public List<string> Values { get; } = new List<string>();
            /// <summary>
            /// Page each value was read from, or null when the region's page was missing from the
            /// document.
            /// </summary>
            public List<int?> ValuePages { get; } = new List<int?>();
            /// <summary>
            /// Pixel rectangle on the rendered page for each value; null when the page was missing,
            /// the render failed or the rectangle was 2 pixels or less. A link is only built when
            /// both this and the page are present.
            /// </summary>
            public List<Rectangle?> ValueRects { get; } = new List<Rectangle?>();
        }

        private readonly DocumentManager _documentManager;
        /// <summary>
        /// Main viewer that opened the form; it may be null. It supplies document imports and the
        /// screen the window is placed on.
        /// </summary>
        private readonly ImageViewerControl _viewer;
        /// <summary>
        /// Owned by the form and disposed in OnFormClosed, after the base close handling has run.
        /// </summary>
        private readonly OcrWorker _ocrWorker = new OcrWorker();
        /// <summary>
        /// Snapshot of the manager's non-null documents, rebuilt by RefreshDocumentsFromManager.
        /// PopulateDocuments adds one combo item and one filter item per entry, so the same index
        /// addresses a document in all three lists; the checked-index and selected-index lookups
        /// depend on that.
        /// </summary>
        private readonly List<DocumentEntry> _documents;
        private readonly ComboBox _documentCombo;
        private readonly NumericUpDown _pageSelector;
        private readonly TextBox _regionName;
        private readonly Button _removeRegionButton;
        private readonly ListView _regionList;
        private readonly RadioButton _repeatDocumentRadio;
        private readonly RadioButton _repeatPageRadio;
        private readonly Panel _previewScrollPanel;
        private readonly ImageViewerControl _embeddedViewer;
        private readonly ListView _resultsView;
        private readonly CheckBox _includeHeaderCheck;
        private readonly CheckBox _includeDocumentColumnCheck;
        private readonly CheckBox _includePageColumnCheck;
        private readonly CheckedListBox _documentFilterList;
        private readonly Panel _documentFilterPanel;
        private readonly TrackBar _zoomSlider;
        private readonly Label _zoomLabel;
        private readonly Label _pageCountLabel;
        private readonly Label _docSelectionSummary;
        private readonly TextBox _resultsSearchBox;
        private readonly Button _extractButton;
        private readonly Button _cancelButton;
        private readonly Button _deleteRowsButton;
        private readonly Button _textCutModeButton;
        private readonly Button _sumCutModeButton;
        private readonly Button _exportButton;
        private readonly Button _addDocumentsButton;
        private readonly ProgressBar _processingProgress;
        private readonly Label _statusLabel;
        private readonly Label _resultsStatusLabel;
        /// <summary>
        /// Kept in fields so OnFormClosed can save both splitter distances to the settings.
        /// </summary>
        private SplitContainer _outerLayoutSplit;
        private SplitContainer _contentLayoutSplit;

        /// <summary>
        /// Live region definitions in column order. A region's list index is also the number in its
        /// overlay's endpoint tag, so removing or reordering regions renumbers the overlays when
        /// they are redrawn.
        /// </summary>
        private List<MultiDocExtractRegion> _regions = new List<MultiDocExtractRegion>();
        /// <summary>
        /// Rows of the last extraction minus any deleted rows; the list instance stays fixed and is
        /// cleared in place.
        /// </summary>
        private readonly List<ExtractionRow> _results = new List<ExtractionRow>();
        /// <summary>
        /// Cloned regions that define the result columns. It lags behind _regions while rows are
        /// held, so held rows keep the columns they were built with.
        /// </summary>
        private List<MultiDocExtractRegion> _resultsColumnTemplate = new List<MultiDocExtractRegion>();
        /// <summary>
        /// Last page bitmap rendered by LoadPreview; AddRegionFromImageRect falls back to it when
        /// the page cannot be fetched again.
        /// </summary>
        private Bitmap _currentBitmap;
        /// <summary>
        /// Cancellation source of the running extraction; the Cancel button signals it, and
        /// ExtractButton_Click clears it only if it still refers to its own run.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Blocks a second Extract while one is running and gates the Cancel and Delete rows
        /// buttons.
        /// </summary>
        private bool _isExtracting = false;
        /// <summary>
        /// The active snip key, endpoint, color and sum flag are always set together by
        /// SetActiveRegionSnipMode and passed to the viewer by EnableActiveRegionSnipMode.
        /// </summary>
        private string _activeRegionSnipKey = RegionSnipTextKey;
        private string _activeRegionEndpoint = RegionEndpointText;
        private Color _activeRegionColor = SnipColors.Text;
        /// <summary>
        /// Overlay highlights are tagged "prefix:index"; clearing and syncing match the prefix with
        /// a case-insensitive StartsWith, then TryGetRegionIndexFromOverlay parses the index after
        /// the colon.
        /// </summary>
        private const string RegionOverlayEndpoint = "multidoc_extract_region_overlay";
        /// <summary>
        /// Endpoint of highlights linked to exported cells. It does not start with the overlay
        /// prefix, so clearing overlays leaves these links alone.
        /// </summary>
        private const string ExportLinkedHighlightEndpoint = "multidoc_extract_export";
        /// <summary>
        /// Only the text and sum keys are accepted; SetActiveRegionSnipMode turns any other key
        /// into the text key.
        /// </summary>
        private const string RegionSnipTextKey = "snip_text";
        private const string RegionSnipSumKey = "snip_sum";
        /// <summary>
        /// GetEndpointForSnipKey returns this endpoint for both snip keys.
        /// </summary>
        private const string RegionEndpointText = "/ocr";
        private bool _activeRegionIsSumMode;
        /// <summary>
        /// Set while RefreshRegionList runs from the overlay sync, so a HighlightGeometryChanged
        /// raised during that refresh does not start a second sync.
        /// </summary>
        private bool _isSyncingRegionOverlays;
        /// <summary>
        /// Region whose flash waits for a page load. FocusRegionByIndex sets it and returns early
        /// when it has to change the page; the page change reaches LoadPreview, and
        /// RefreshSelectedRegionPreviewFocusAfterLoad then flashes this index and resets it to -1.
        /// </summary>
        private int _pendingRegionFocusIndex = -1;
        /// <summary>
        /// Stops RegionList_SelectedIndexChanged from focusing a region while the list items are
        /// being rebuilt and reselected.
        /// </summary>
        private bool _isRefreshingRegionList;
        /// <summary>
        /// These two flags let SyncFormFromEmbeddedViewerDocumentChange set the combo and page
        /// picker without each handler calling LoadPreview; it then calls LoadPreview once itself.
        /// </summary>
        private bool _suppressDocumentComboSelectionChanged;
        private bool _suppressPageSelectorValueChanged;
        /// <summary>
        /// wBar value that selects the horizontal scroll bar in the Win32 ShowScrollBar call.
        /// </summary>
        private const int SbHorz = 0;

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        /// <summary>
        /// Builds the controls and wires their events once. The controls are first placed in a
        /// split layout, then restyled and moved into a second card layout after Controls.Clear.
        /// The constructor ends by loading the manager's documents and arming text snip mode.
        /// </summary>
        public MultiDocExtractForm(DocumentManager documentManager, ImageViewerControl viewer)
        {
            // A manager is required; the viewer may be null, in which case the Add documents
            // button stays disabled.
            _documentManager = documentManager ?? throw new ArgumentNullException(nameof(documentManager));
            _viewer = viewer;
            _documents = new List<DocumentEntry>();
            // Starts the session with no regions stored on any document; OnFormClosed makes the
            // same call on close.
            ClearPersistedMultiDocRegionsFromDocuments();

            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;

            // The embedded viewer shares the form's document manager. The calls below hide its
            // OCR, search and add-document buttons, because this form handles selections and
            // imports itself.
            _embeddedViewer = new ImageViewerControl(_documentManager, false) { Dock = DockStyle.Fill };
            _embeddedViewer.SetViewerSurfaceColors(Color.White, Color.White);
            _embeddedViewer.ApplyNavigationTheme(false, Color.White);
            _embeddedViewer.SetImageOcrButtonSuppressed(true);
            _embeddedViewer.SetImageOcrButtonVisible(false);
            _embeddedViewer.SetSearchActionButtonsVisible(false);
            _embeddedViewer.SetCompactDocumentPickerMode(true);
            _embeddedViewer.SetVerticalPageNavMode(true);
            _embeddedViewer.SetNavigationContentPadding(new Padding(5, 3, 5, 7));
            _embeddedViewer.SetAddDocumentButtonVisible(false);
            // AddDocumentRequested is routed to the main viewer's import dialog, DocumentChanged
            // keeps the combo in step, SelectionCompleted turns a drag into a region, and
            // HighlightGeometryChanged writes overlay edits back into _regions.
            _embeddedViewer.AddDocumentRequested += EmbeddedViewer_AddDocumentRequested;
            _embeddedViewer.DocumentChanged += EmbeddedViewer_DocumentChanged;
            _embeddedViewer.SelectionCompleted += EmbeddedViewer_SelectionCompleted;
            _embeddedViewer.HighlightGeometryChanged += EmbeddedViewer_HighlightGeometryChanged;
            // The manager outlives the form, so OnFormClosed removes this subscription.
            _documentManager.DocumentsChanged += DocumentManager_DocumentsChanged;

            Text = "Multi-Document Extraction";
            // Called again after all controls exist, and EnsureWindowFitsWorkingArea corrects the
            // size once more when the form is shown.
            ConfigureInitialWindowBounds();
            WindowIconHelper.Apply(this);

            // legacySplit is removed from the form by Controls.Clear further down; the controls
            // that are still used are re-added to the card layout.
            var legacySplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 90 };
            Controls.Add(legacySplit);

            var legacyLeftLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            legacyLeftLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            legacyLeftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 130f));
            legacyLeftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            legacyLeftLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            legacySplit.Panel1.Controls.Add(legacyLeftLayout);

            var toolbarFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 5, 0, 0) };
            legacyLeftLayout.Controls.Add(toolbarFlow, 0, 0);
            toolbarFlow.Controls.Add(new Label { Text = "Document:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            _documentCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            _documentCombo.SelectedIndexChanged += DocumentCombo_SelectedIndexChanged;
            toolbarFlow.Controls.Add(_documentCombo);
            toolbarFlow.Controls.Add(new Label { Text = "Page:", AutoSize = true, Padding = new Padding(10, 6, 0, 0) });
            // Maximum stays 1 until a document is selected; DocumentCombo_SelectedIndexChanged
            // raises it to that document's page count.
            _pageSelector = new NumericUpDown { Minimum = 1, Maximum = 1, Width = 80, AutoSize = false, Height = _documentCombo.PreferredHeight };
            _pageSelector.ValueChanged += PageSelector_ValueChanged;
            toolbarFlow.Controls.Add(_pageSelector);

            var repeatFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 4, 0, 4) };
            repeatFlow.Controls.Add(new Label { Text = "Repeat per:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            // Per document is the default, so CurrentRepeatMode starts as RepeatMode.Document.
            _repeatDocumentRadio = new RadioButton { Text = "Document", Checked = true, AutoSize = true, Margin = new Padding(6, 6, 0, 0) };
            _repeatPageRadio = new RadioButton { Text = "Page", AutoSize = true, Margin = new Padding(6, 6, 0, 0) };
            // Both radios share one handler; RepeatModeChanged ignores the radio that became
            // unchecked, so a switch clears the results once.
            _repeatDocumentRadio.CheckedChanged += RepeatModeChanged;
            _repeatPageRadio.CheckedChanged += RepeatModeChanged;
            repeatFlow.Controls.Add(_repeatDocumentRadio);
            repeatFlow.Controls.Add(_repeatPageRadio);
            toolbarFlow.Controls.Add(repeatFlow);

            var hintLabel = new Label
            {
                Text = "Drag on the preview to define the snip area. Regions add automatically.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(6, 2, 0, 0)
            };
            toolbarFlow.Controls.Add(hintLabel);

            var zoomFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
            zoomFlow.Controls.Add(new Label { Text = "Zoom:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            _zoomSlider = new TrackBar
            {
                Minimum = 25,
                Maximum = 180,
                TickFrequency = 5,
                TickStyle = TickStyle.None,
                SmallChange = 1,
                LargeChange = 4,
                Value = 100,
                Width = 200
            };
            zoomFlow.Controls.Add(_zoomSlider);
            _zoomLabel = new Label { AutoSize = true, Padding = new Padding(6, 6, 0, 0), Text = "100%" };
            zoomFlow.Controls.Add(_zoomLabel);
            // The slider is never enabled; the label points to Ctrl+wheel zoom in the viewer
            // instead.
            _zoomSlider.Enabled = false;
            _zoomLabel.Text = "Use Ctrl+wheel";
            toolbarFlow.Controls.Add(zoomFlow);

            var regionLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            regionLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            regionLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            legacyLeftLayout.Controls.Add(regionLayout, 0, 1);

            var regionToolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            regionLayout.Controls.Add(regionToolbar, 0, 0);
            regionToolbar.Controls.Add(new Label { Text = "Extraction label:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            _regionName = new TextBox { Width = 180 };
            regionToolbar.Controls.Add(_regionName);
            _removeRegionButton = new Button { Text = "Delete", AutoSize = true, Enabled = false };
            _removeRegionButton.Click += RemoveRegionButton_Click;
            regionToolbar.Controls.Add(_removeRegionButton);

            _regionList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MinimumSize = new Size(0, 160),
                Scrollable = true
            };
            _regionList.Columns.Add("Label", 160);
            _regionList.Columns.Add("Page", 60);
            _regionList.Columns.Add("Selection", 160);
            _regionList.SelectedIndexChanged += RegionList_SelectedIndexChanged;
            // A left click on the single row that is already selected raises no
            // SelectedIndexChanged, so it refocuses that region directly. A right click narrows
            // the selection to the clicked row unless that row is already the only one selected,
            // so the context menu acts on one row.
            _regionList.MouseDown += (s, e) =>
            {
                var hit = _regionList.HitTest(e.Location).Item;
                if (hit == null)
                {
                    return;
                }

                if (e.Button == MouseButtons.Left && hit.Selected && _regionList.SelectedItems.Count == 1)
                {
                    // Deferred with BeginInvoke so the ListView finishes its own mouse handling
                    // before the viewer changes page.
                    BeginInvoke(new Action(() => FocusRegionByIndex(hit.Index, true)));
                    return;
                }

                if (e.Button != MouseButtons.Right)
                {
                    return;
                }

                // A right click on a row inside a multi-selection also collapses the selection to
                // that row.
                if (!hit.Selected || _regionList.SelectedItems.Count > 1)
                {
                    _regionList.SelectedItems.Clear();
                    hit.Selected = true;
                }

                hit.Focused = true;
            };

            var regionContextMenu = new ContextMenuStrip();
            var renameExtractionMenuItem = new ToolStripMenuItem("Rename");
            renameExtractionMenuItem.Click += (s, e) => BeginEditSelectedRegion();
            var deleteExtractionMenuItem = new ToolStripMenuItem("Delete");
            deleteExtractionMenuItem.Click += RemoveRegionButton_Click;
            regionContextMenu.Items.Add(renameExtractionMenuItem);
            regionContextMenu.Items.Add(deleteExtractionMenuItem);
            // Rename and Delete are enabled only while at least one row is selected when the menu
            // opens.
            regionContextMenu.Opening += (s, e) =>
            {
                bool hasSelection = _regionList.SelectedItems.Count > 0;
                renameExtractionMenuItem.Enabled = hasSelection;
                deleteExtractionMenuItem.Enabled = hasSelection;
            };
            _regionList.ContextMenuStrip = regionContextMenu;

            var regionListHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0), Padding = new Padding(0) };
            regionLayout.Controls.Add(regionListHost, 0, 1);
            regionListHost.Controls.Add(_regionList);
            // Docked to the top here; the reconfiguration below docks the list to Fill and gives
            // it a new parent frame.
            _regionList.Dock = DockStyle.Top;

            _previewScrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = Color.FromArgb(230, 230, 230) };
            _previewScrollPanel.Controls.Add(_embeddedViewer);
            legacyLeftLayout.Controls.Add(_previewScrollPanel, 0, 2);

            var statusFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(4, 4, 4, 4),
                Margin = new Padding(0)
            };
            _processingProgress = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25,
                Visible = false,
                Width = 90,
                Height = 14,
                Margin = new Padding(0, 6, 8, 0)
            };
            statusFlow.Controls.Add(_processingProgress);
            _statusLabel = new Label { AutoSize = true, Text = "Select a document and drag to create the snip.", Padding = new Padding(0, 6, 0, 0) };
            statusFlow.Controls.Add(_statusLabel);
            legacyLeftLayout.Controls.Add(statusFlow, 0, 3);

            var legacyRightLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            legacyRightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            legacyRightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 190f));
            legacyRightLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            legacyRightLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            legacySplit.Panel2.Controls.Add(legacyRightLayout);

            // MultiSelect lets Delete rows remove several rows at once; each item's Tag holds its
            // ExtractionRow.
            _resultsView = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true };
            _resultsView.SelectedIndexChanged += ResultsView_SelectedIndexChanged;
            legacyRightLayout.Controls.Add(_resultsView, 0, 0);

            // Runs before the option checkboxes and result buttons exist. RefreshRegionList
            // null-checks those buttons, and IncludeHeader and the other option properties fall
            // back to true while their checkboxes are null.
            RefreshRegionList();

            var documentFilterHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 6) };
            var documentFilterGroup = new GroupBox { Text = "Documents to include", Dock = DockStyle.Fill };
            var documentFilterLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            documentFilterLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            documentFilterLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Starting scroll height only; UpdateDocumentFilterScrollBounds resets it from the
            // item count whenever the list is filled or the panel resizes.
            _documentFilterPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, AutoScrollMinSize = new Size(0, 360) };
            _documentFilterPanel.Resize += (s, e) => UpdateDocumentFilterScrollBounds();
            _documentFilterList = new CheckedListBox { Dock = DockStyle.Fill, IntegralHeight = false, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle };
            // The summary is refreshed after the check state changes; see
            // DocumentFilterList_ItemCheck.
            _documentFilterList.ItemCheck += DocumentFilterList_ItemCheck;
            // The list is sized to show every row and the panel around it scrolls, so wheel input
            // on the list is forwarded to ScrollPanel.
            _documentFilterList.MouseWheel += DocumentFilterList_MouseWheel;
            _documentFilterList.MinimumSize = new Size(0, 70);
            _documentFilterPanel.Controls.Add(_documentFilterList);
            documentFilterLayout.Controls.Add(_documentFilterPanel, 0, 0);
            _docSelectionSummary = new Label { AutoSize = true, Padding = new Padding(4, 3, 4, 8) };
            documentFilterLayout.Controls.Add(_docSelectionSummary, 0, 1);
            documentFilterGroup.Controls.Add(documentFilterLayout);
            documentFilterHost.Controls.Add(documentFilterGroup);
            legacyRightLayout.Controls.Add(documentFilterHost, 0, 1);

            var optionsFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            _includeHeaderCheck = new CheckBox { Text = "Include header", AutoSize = true, Checked = true };
            _includeDocumentColumnCheck = new CheckBox { Text = "Include Document column", AutoSize = true, Checked = true };
            _includePageColumnCheck = new CheckBox { Text = "Include Page column", AutoSize = true, Checked = true };
            // Each option changes the column set, so the columns are rebuilt first and the rows
            // rendered after; AddResultRow builds cells by the same option flags.
            EventHandler optionsChanged = (s, e) =>
            {
                RefreshResultsColumns();
                RenderResults();
            };
            _includeHeaderCheck.CheckedChanged += optionsChanged;
            _includeDocumentColumnCheck.CheckedChanged += optionsChanged;
            _includePageColumnCheck.CheckedChanged += optionsChanged;
            optionsFlow.Controls.Add(_includeHeaderCheck);
            optionsFlow.Controls.Add(_includeDocumentColumnCheck);
            optionsFlow.Controls.Add(_includePageColumnCheck);
            legacyRightLayout.Controls.Add(optionsFlow, 0, 2);

            var buttonFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            legacyRightLayout.Controls.Add(buttonFlow, 0, 3);
            _exportButton = new Button { Text = "Export to Excel", AutoSize = true, Enabled = false };
            _exportButton.Click += ExportButton_Click;
            buttonFlow.Controls.Add(_exportButton);
            _extractButton = new Button { Text = "Extract", AutoSize = true };
            _extractButton.Click += ExtractButton_Click;
            buttonFlow.Controls.Add(_extractButton);
            _cancelButton = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
            // Cancel disables itself and only signals the token; the extraction loop ends at its
            // next token check or when AwaitWithCancellationAsync stops waiting.
            _cancelButton.Click += (s, e) =>
            {
                if (_isExtracting)
                {
                    _cancelButton.Enabled = false;
                    SetProcessingState(true, "Cancelling extraction...");
                    _cts?.Cancel();
                }
            };
            buttonFlow.Controls.Add(_cancelButton);
            _deleteRowsButton = new Button { Text = "Delete selected", AutoSize = true, Enabled = false };
            _deleteRowsButton.Click += DeleteRowsButton_Click;
            buttonFlow.Controls.Add(_deleteRowsButton);

            _textCutModeButton = new Button { Text = "Text Cut", AutoSize = false, Width = 118, Height = 34 };
            // The two mode buttons switch the viewer between text and sum snips; the mode is
            // stored on each region drawn afterwards.
            _textCutModeButton.Click += (s, e) => SetActiveRegionSnipMode(RegionSnipTextKey);
            _sumCutModeButton = new Button { Text = "Sum Cut", AutoSize = false, Width = 118, Height = 34 };
            _sumCutModeButton.Click += (s, e) => SetActiveRegionSnipMode(RegionSnipSumKey);

            _pageCountLabel = new Label { AutoSize = true, Text = "/ 1", Padding = new Padding(4, 8, 0, 0), Tag = "muted-text" };
            _resultsSearchBox = new TextBox { BorderStyle = BorderStyle.FixedSingle, Tag = "input" };
            // Every keystroke re-renders the results through GetVisibleResults, which filters on
            // the box's text.
            _resultsSearchBox.TextChanged += (s, e) => RenderResults();

            _addDocumentsButton = new Button
            {
                Text = "Add doc",
                Width = 120,
                Height = 34,
                AutoSize = false,
                Enabled = _viewer != null && !_viewer.IsDisposed,
                Tag = "soft-button"
            };
            _addDocumentsButton.Click += AddDocumentsButton_Click;

            ConfigureInitialWindowBounds();

            _documentCombo.FlatStyle = FlatStyle.Flat;
            _documentCombo.Margin = Padding.Empty;
            _documentCombo.Tag = "input";
            _pageSelector.Margin = Padding.Empty;
            _pageSelector.TextAlign = HorizontalAlignment.Center;
            _pageSelector.Tag = "input";
            _regionName.Margin = new Padding(0);
            _regionName.BorderStyle = BorderStyle.FixedSingle;
            _regionName.Tag = "input";

            // Replaces the list's three earlier columns with one header-less column and enables
            // label editing; renaming through AfterLabelEdit updates the region's label.
            _regionList.BeginUpdate();
            _regionList.Columns.Clear();
            _regionList.Columns.Add("Extraction", 220);
            _regionList.View = View.Details;
            _regionList.HeaderStyle = ColumnHeaderStyle.None;
            _regionList.FullRowSelect = true;
            _regionList.HideSelection = false;
            _regionList.LabelEdit = true;
            _regionList.BorderStyle = BorderStyle.None;
            _regionList.Dock = DockStyle.Fill;
            _regionList.Tag = "list-surface";
            _regionList.EndUpdate();
            _regionList.AfterLabelEdit += RegionList_AfterLabelEdit;
            _regionList.DoubleClick += (s, e) => BeginEditSelectedRegion();
            _regionList.KeyDown += RegionList_KeyDown;
            // Keeps the single column as wide as the client area each time the list resizes.
            _regionList.Resize += (s, e) => ResizeRegionListColumn();
            // ShowScrollBar needs a window handle, so the horizontal scroll bar is also hidden
            // once the handle is created.
            _regionList.HandleCreated += (s, e) => HideRegionListHorizontalScrollBar();

            _previewScrollPanel.BackColor = Color.FromArgb(239, 241, 244);
            _previewScrollPanel.Tag = "preview-canvas";
            _resultsView.GridLines = true;
            _resultsView.HideSelection = false;
            _resultsView.BorderStyle = BorderStyle.None;
            _resultsView.Tag = "table";
            _documentFilterPanel.Padding = Padding.Empty;
            _documentFilterPanel.Tag = "surface";
            _documentFilterList.BorderStyle = BorderStyle.None;
            _documentFilterList.Tag = "list-surface";
            _zoomSlider.Margin = new Padding(0);
            _zoomSlider.AutoSize = false;
            _zoomSlider.Height = 28;
            _zoomLabel.Padding = new Padding(8, 6, 0, 0);
            _docSelectionSummary.Padding = new Padding(4, 2, 4, 0);

            _removeRegionButton.Text = "Delete";
            // ConfigureActionButton stores a tag string on each button that ApplyTheme later reads
            // to pick its colors.
            ConfigureActionButton(_removeRegionButton, "Delete", "soft-button", 88, 34);
            _extractButton.Text = "Extract";
            ConfigureActionButton(_extractButton, "Extract", "accent-button", 100, 36);
            ConfigureActionButton(_cancelButton, "Cancel", "danger-button", 100, 36);
            _deleteRowsButton.Text = "Delete rows";
            ConfigureActionButton(_deleteRowsButton, "Delete rows", "danger-button", 100, 36);
            _textCutModeButton.Tag = "soft-button";
            _sumCutModeButton.Tag = "soft-button";
            ConfigureCutModeNavigationButton(_textCutModeButton, "Text Cut", new Padding(8, 0, 0, 6));
            ConfigureCutModeNavigationButton(_sumCutModeButton, "Sum Cut", new Padding(6, 0, 0, 6));
            // The cut-mode buttons are placed in the embedded viewer's navigation bar, after its
            // page scroller.
            _embeddedViewer.AddNavigationControlAfterPageScroller(_textCutModeButton);
            _embeddedViewer.AddNavigationControlAfterPageScroller(_sumCutModeButton);
            _exportButton.Text = "Export to Excel";
            ConfigureActionButton(_exportButton, "Export to Excel", "accent-button", 100, 36);
            _exportButton.Dock = DockStyle.Fill;
            _exportButton.Margin = new Padding(3);
            _extractButton.Dock = DockStyle.Fill;
            _extractButton.Margin = new Padding(3);
            _cancelButton.Dock = DockStyle.Fill;
            _cancelButton.Margin = new Padding(3);
            _deleteRowsButton.Dock = DockStyle.Fill;
            _deleteRowsButton.Margin = new Padding(3);
            _includeHeaderCheck.Margin = Padding.Empty;
            _includeDocumentColumnCheck.Margin = Padding.Empty;
            _includePageColumnCheck.Margin = Padding.Empty;

            // Removes legacySplit from the form. Each control reused below is added to a new
            // parent, which takes it out of the old layout.
            Controls.Clear();

            // Its tag string selects the root background color in ApplyTheme.
            var rootPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                BackColor = Color.FromArgb(243, 244, 246),
                Tag = "root-surface"
            };
            Controls.Add(rootPanel);

            var outerSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                Margin = Padding.Empty,
                SplitterWidth = 8,
                BorderStyle = BorderStyle.None,
                FixedPanel = FixedPanel.None,
                IsSplitterFixed = false
            };
            _outerLayoutSplit = outerSplit;
            rootPanel.Controls.Add(outerSplit);

            bool outerSplitInitialized = false;
            // Sets the sidebar split once the width is known. For a width of 1408 the available
            // width is 1400: panel1Min 280, panel2Min 640 and, with no saved distance, a splitter
            // at 350. For an available width of 600: panel1Min 200, panel2Min 400 and a splitter
            // at 200.
            Action initializeOuterSplit = () =>
            {
                // Zero width means the control is not laid out yet; the flag stays false so
                // SizeChanged or Shown tries again.
                if (outerSplitInitialized || outerSplit.ClientSize.Width <= 0)
                {
                    return;
                }

                int available = outerSplit.ClientSize.Width - outerSplit.SplitterWidth;
                if (available <= 1)
                {
                    return;
                }

                // Sidebar minimum is a third of the width, kept within 200 to 280.
                int panel1Min = Math.Min(280, Math.Max(200, available / 3));
                int panel2Min = Math.Min(640, Math.Max(1, available - panel1Min));
                int savedDistance = Properties.Settings.Default.MultiDocOuterSplitterDistance;
                int preferred = savedDistance > 0 ? savedDistance : 350;
                // The saved or default distance is clamped so both panels keep their minimums,
                // then kept at least 1 pixel from either edge.
                int distance = Math.Max(panel1Min, Math.Min(preferred, available - panel2Min));
                distance = Math.Max(1, Math.Min(distance, available - 1));
                // The minimums are shrunk to fit the chosen distance, so setting them below cannot
                // conflict with it.
                panel1Min = Math.Min(panel1Min, distance);
                panel2Min = Math.Min(panel2Min, available - distance);

                // SplitContainer throws InvalidOperationException when the sizes do not fit yet;
                // the flag then stays false and a later size change retries.
                try
                {
                    outerSplit.SplitterDistance = distance;
                    outerSplit.Panel1MinSize = panel1Min;
                    outerSplit.Panel2MinSize = panel2Min;
                    outerSplitInitialized = true;
                }
                catch (InvalidOperationException)
                {
                }
            };
            // Retries on every size change until the split has been set once.
            rootPanel.SizeChanged += (s, e) =>
            {
                if (!outerSplitInitialized)
                {
                    initializeOuterSplit();
                }
            };

            var sidebarLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 12,
                Padding = new Padding(16),
                Margin = Padding.Empty,
                Tag = "card"
            };
            // Rows 0 to 8 size to their content; row 9 is fixed at 200 pixels for the document
            // filter frame, and rows 10 and 11 hold the summary and the Add documents button.
            for (int row = 0; row < 9; row++)
            {
                sidebarLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            sidebarLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 200f));
            sidebarLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            sidebarLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            outerSplit.Panel1.Controls.Add(sidebarLayout);

            var extractionsTitle = new Label
            {
                Text = "Extractions",
                AutoSize = true,
                Font = new Font(this.Font, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 12),
                Tag = "section-title"
            };
            sidebarLayout.Controls.Add(extractionsTitle, 0, 0);

            var repeatModeFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 12),
                Tag = "card"
            };
            // The repeat radios are re-labelled and moved into the sidebar; their CheckedChanged
            // handler wired earlier stays in place.
            _repeatDocumentRadio.Text = "Per document";
            _repeatDocumentRadio.Margin = new Padding(0, 4, 14, 0);
            _repeatDocumentRadio.Tag = "card";
            _repeatPageRadio.Text = "Per page";
            _repeatPageRadio.Margin = new Padding(0, 4, 0, 0);
            _repeatPageRadio.Tag = "card";
            repeatModeFlow.Controls.Add(_repeatDocumentRadio);
            repeatModeFlow.Controls.Add(_repeatPageRadio);
            sidebarLayout.Controls.Add(repeatModeFlow, 0, 1);

            var labelCaption = new Label { Text = "Label", AutoSize = true, Margin = new Padding(0, 0, 0, 6), Tag = "muted-text" };
            sidebarLayout.Controls.Add(labelCaption, 0, 2);

            _regionName.Dock = DockStyle.Top;
            _regionName.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _regionName.Margin = new Padding(0, 0, 0, 10);
            sidebarLayout.Controls.Add(_regionName, 0, 3);

            var extractionsCaption = new Label { Text = "Extractions", AutoSize = true, Margin = new Padding(0, 0, 0, 6), Tag = "muted-text" };
            sidebarLayout.Controls.Add(extractionsCaption, 0, 4);

            var regionListFrame = new Panel
            {
                Dock = DockStyle.Fill,
                MinimumSize = new Size(0, 150),
                Padding = new Padding(1),
                Margin = new Padding(0, 0, 0, 12),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "surface-frame"
            };
            regionListFrame.Controls.Add(_regionList);
            sidebarLayout.Controls.Add(regionListFrame, 0, 5);

            var regionActionsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 14),
                Tag = "card"
            };
            regionActionsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var regionActionsFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Tag = "card" };
            var renameButton = new Button { Text = "Rename" };
            ConfigureActionButton(renameButton, "Rename", "soft-button", 88, 34);
            renameButton.Click += (s, e) => BeginEditSelectedRegion();
            regionActionsFlow.Controls.Add(renameButton);
            regionActionsFlow.Controls.Add(_removeRegionButton);
            regionActionsLayout.Controls.Add(regionActionsFlow, 0, 0);
            sidebarLayout.Controls.Add(regionActionsLayout, 0, 6);

            var documentsTitle = new Label
            {
                Text = "Documents included",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
                Font = new Font(this.Font, FontStyle.Bold),
                Tag = "section-title"
            };
            sidebarLayout.Controls.Add(documentsTitle, 0, 7);

            _addDocumentsButton.Text = "Add documents";
            ConfigureActionButton(_addDocumentsButton, "Add documents", "soft-button", 140, 34);
            _addDocumentsButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            var documentFilterFrame = new Panel
            {
                Dock = DockStyle.Fill,
                MinimumSize = new Size(0, 200),
                Padding = new Padding(1),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "surface-frame"
            };
            documentFilterFrame.Controls.Add(_documentFilterPanel);
            sidebarLayout.Controls.Add(documentFilterFrame, 0, 9);

            _docSelectionSummary.Margin = new Padding(4, 0, 4, 8);
            sidebarLayout.Controls.Add(_docSelectionSummary, 0, 10);
            _addDocumentsButton.Margin = new Padding(4, 0, 4, 8);
            sidebarLayout.Controls.Add(_addDocumentsButton, 0, 11);

            var contentSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                Margin = Padding.Empty,
                SplitterWidth = 8,
                BorderStyle = BorderStyle.None,
                FixedPanel = FixedPanel.None,
                IsSplitterFixed = false
            };
            _contentLayoutSplit = contentSplit;

            bool contentSplitInitialized = false;
            // Places the splitter between preview and results. For an available width of 1000,
            // GetPreferredResultsPanelWidth gives 400, resultsWidth is min(max(260, 680), 400) =
            // 400, and with no saved distance the splitter sits at 600.
            Action initializeContentSplit = () =>
            {
                if (contentSplitInitialized || contentSplit.ClientSize.Width <= 0)
                {
                    return;
                }

                int available = contentSplit.ClientSize.Width - contentSplit.SplitterWidth;
                if (available <= 1)
                {
                    return;
                }

                int savedDistance = Properties.Settings.Default.MultiDocContentSplitterDistance;
                // The results panel is at least 260 pixels, leaves the preview 320 pixels where it
                // can, and is capped by the preferred width.
                int resultsWidth = Math.Min(Math.Max(260, available - 320), GetPreferredResultsPanelWidth(available));
                int preferred = savedDistance > 0 ? savedDistance : available - resultsWidth;
                int distance = Math.Max(1, Math.Min(available - 1, preferred));

                try
                {
                    contentSplit.SplitterDistance = distance;
                    contentSplitInitialized = true;
                }
                catch (InvalidOperationException)
                {
                }
            };

            // The window is fitted to the screen first; split setup and viewer refresh are posted
            // with BeginInvoke so they run after the first layout has given the controls real
            // sizes.
            Shown += (s, e) =>
            {
                EnsureWindowFitsWorkingArea();
                if (!outerSplitInitialized)
                {
                    BeginInvoke(initializeOuterSplit);
                }

                if (!contentSplitInitialized)
                {
                    BeginInvoke(initializeContentSplit);
                }

                // After layout, the viewer reloads its document list, focuses the selected
                // document and refits its viewport to the now-sized card.
                BeginInvoke(new Action(() =>
                {
                    ResizeRegionListColumn();
                    _embeddedViewer.RefreshDocumentList();
                    EnsureEmbeddedViewerReadyForCurrentSelection();
                    _embeddedViewer.RefitContinuousViewport();
                }));
            };

            outerSplit.Panel2.Controls.Add(contentSplit);

            var previewLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Margin = Padding.Empty };
            previewLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            contentSplit.Panel1.Controls.Add(previewLayout);

            var previewCard = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(14),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "card"
            };
            // Refits the viewer whenever its card resizes or the preview-results splitter moves.
            previewCard.Resize += (s, e) => _embeddedViewer.RefitContinuousViewport();
            contentSplit.SplitterMoved += (s, e) => _embeddedViewer.RefitContinuousViewport();
            previewCard.Controls.Add(_previewScrollPanel);
            previewLayout.Controls.Add(previewCard, 0, 0);

            // Reconfigures the progress bar as a hidden block bar; SetProgressState switches it to
            // a marquee while work runs.
            _processingProgress.Dock = DockStyle.Fill;
            _processingProgress.Height = 14;
            _processingProgress.Minimum = 0;
            _processingProgress.Maximum = 1;
            _processingProgress.Value = 0;
            _processingProgress.Visible = false;
            _processingProgress.Margin = new Padding(0, 6, 0, 0);
            _processingProgress.Style = ProgressBarStyle.Blocks;
            _processingProgress.MarqueeAnimationSpeed = 0;

            var resultsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(16),
                Margin = Padding.Empty,
                Tag = "card"
            };
            resultsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            resultsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            resultsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            resultsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            resultsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentSplit.Panel2.Controls.Add(resultsLayout);

            var resultsTitle = new Label
            {
                Text = "Preview of extractions",
                AutoSize = true,
                Font = new Font(this.Font, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 12),
                Tag = "section-title"
            };
            resultsLayout.Controls.Add(resultsTitle, 0, 0);

            var resultsFrame = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(1),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 12),
                Tag = "surface-frame"
            };
            resultsFrame.Controls.Add(_resultsView);
            resultsLayout.Controls.Add(resultsFrame, 0, 1);

            var resultsOptionsFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 12),
                Tag = "card"
            };
            _includeHeaderCheck.Tag = "card";
            _includeHeaderCheck.Margin = new Padding(0, 0, 0, 4);
            _includeDocumentColumnCheck.Tag = "card";
            _includeDocumentColumnCheck.Margin = new Padding(0, 0, 0, 4);
            _includePageColumnCheck.Tag = "card";
            _includePageColumnCheck.Margin = Padding.Empty;
            resultsOptionsFlow.Controls.Add(_includeHeaderCheck);
            resultsOptionsFlow.Controls.Add(_includeDocumentColumnCheck);
            resultsOptionsFlow.Controls.Add(_includePageColumnCheck);
            resultsLayout.Controls.Add(resultsOptionsFlow, 0, 2);

            var resultsButtonsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12),
                Tag = "card"
            };
            resultsButtonsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            resultsButtonsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            resultsButtonsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            resultsButtonsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // A 2 by 2 grid: Cancel and Extract on the top row, Delete rows and Export on the
            // bottom row.
            resultsButtonsLayout.Controls.Add(_cancelButton, 0, 0);
            resultsButtonsLayout.Controls.Add(_extractButton, 1, 0);
            resultsButtonsLayout.Controls.Add(_deleteRowsButton, 0, 1);
            resultsButtonsLayout.Controls.Add(_exportButton, 1, 1);
            resultsLayout.Controls.Add(resultsButtonsLayout, 0, 3);

            _resultsStatusLabel = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(4, 0, 0, 0),
                Text = "Ready.",
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = "card"
            };
            var resultsStatusLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 10, 0, 0),
                Padding = Padding.Empty,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Tag = "card"
            };
            resultsStatusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            resultsStatusLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Fixed 14 pixel row for the progress bar under the status label.
            resultsStatusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 14f));
            resultsStatusLayout.Controls.Add(_resultsStatusLabel, 0, 0);
            resultsStatusLayout.Controls.Add(_processingProgress, 0, 1);
            resultsLayout.Controls.Add(resultsStatusLayout, 0, 4);

            ResizeRegionListColumn();
            // The first load passes false, so every document starts checked and the first one is
            // selected.
            RefreshDocumentsFromManager(false);
            try
            {
                // Arms text snip mode in the viewer; failures are swallowed because the viewer may
                // not be ready during construction.
                SetActiveRegionSnipMode(RegionSnipTextKey);
            }
            catch
            {
            }

            DialogWindowStateManager.Attach(this, null);
        }

        /// <summary>
        /// Runs the action inline on the UI thread; from another thread it posts the action with
        /// BeginInvoke and returns at once, so the action runs later. A failure to post, such as a
        /// disposed handle, is swallowed and the action does not run.
        /// </summary>
        private void SafeUI(Action action)
        {
            if (action == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(action); } catch { }
            }
            else
            {
                action();
            }
        }


        /// <summary>
        /// Copies each region into a new object, so renaming or syncing _regions later does not
        /// change a template already in use. NormalizedRect is a struct and is copied by value; a
        /// null source gives an empty list.
        /// </summary>
        private static List<MultiDocExtractRegion> CloneRegions(List<MultiDocExtractRegion> source)
        {
            if (source == null) return new List<MultiDocExtractRegion>();

            return source.Select(r => new MultiDocExtractRegion
            {
                Label = r.Label,
                NormalizedRect = r.NormalizedRect,
                Page = r.Page,
                SnipKey = r.SnipKey,
                Endpoint = r.Endpoint,
                IsSumMode = r.IsSumMode
            }).ToList();
        }

        /// <summary>
        /// Key order is OriginalPath, then DisplayName, then "doc_" plus the document's position in
        /// _documents. The fallback changes when the list order changes, and a document not in the
        /// list gets "doc_-1".
        /// </summary>
        private string GetDocumentKey(DocumentEntry doc)
        {
            if (doc == null) return null;
            if (!string.IsNullOrWhiteSpace(doc.OriginalPath)) return doc.OriginalPath;
            if (!string.IsNullOrWhiteSpace(doc.DisplayName)) return doc.DisplayName;
            return $"doc_{_documents.IndexOf(doc)}";
        }

        /// <summary>
        /// Clears the regions stored on every manager document, including documents not shown in
        /// this form.
        /// </summary>
        private void ClearPersistedMultiDocRegionsFromDocuments()
        {
            if (_documentManager == null) return;

            for (int i = 0; i < _documentManager.Count; i++)
            {
                _documentManager.GetDocument(i)?.SetMultiDocExtractRegions(null);
            }
        }

        /// <summary>
        /// A null template falls back to the current _regions; the result is always a fresh clone,
        /// and the columns are rebuilt at once.
        /// </summary>
        private void SetResultsColumnTemplate(List<MultiDocExtractRegion> template)
        {
            _resultsColumnTemplate = CloneRegions(template ?? _regions);
            RefreshResultsColumns();
        }

        /// <summary>
        /// Only the exact sum key gives "Sum"; any other key, including null, gives the text label.
        /// The match is case-sensitive, unlike IsSumSnipMode.
        /// </summary>
        private static string GetDisplayModeNameForSnipKey(string snipKey)
        {
            if (string.Equals(snipKey, RegionSnipSumKey, StringComparison.Ordinal))
            {
                return "Sum";
            }

            return "Text snip";
        }

        private static Color GetColorForSnipKey(string snipKey)
        {
            if (string.Equals(snipKey, RegionSnipSumKey, StringComparison.Ordinal))
            {
                return SnipColors.Sum;
            }

            return SnipColors.Text;
        }

        /// <summary>
        /// The region's own IsSumMode flag decides first; otherwise the color follows its snip key.
        /// </summary>
        private static Color GetColorForRegion(MultiDocExtractRegion region)
        {
            if (IsRegionSumMode(region))
            {
                return SnipColors.Sum;
            }
            return GetColorForSnipKey(region?.SnipKey);
        }

        /// <summary>
        /// Both snip keys map to the same endpoint.
        /// </summary>
        private static string GetEndpointForSnipKey(string snipKey)
            => RegionEndpointText;

        private static bool IsSumSnipMode(string snipKey)
        {
            return string.Equals(snipKey, RegionSnipSumKey, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRegionSumMode(MultiDocExtractRegion region)
        {
            return region != null && (region.IsSumMode || IsSumSnipMode(region.SnipKey));
        }

        /// <summary>
        /// Text mode trims the value and turns blank into an empty string. Sum mode keeps only the
        /// formula built by Utils.TryBuildSumFormula, else a bracketed placeholder that
        /// ShouldLinkExportValue refuses to link.
        /// </summary>
        private static string NormalizeExtractedValueForRegion(string extractedText, bool isSumMode)
        {
            if (!isSumMode)
            {
                return string.IsNullOrWhiteSpace(extractedText) ? string.Empty : extractedText.Trim();
            }

            return Utils.TryBuildSumFormula(extractedText, out var normalizedFormula)
                ? normalizedFormula
                : "[No numbers detected]";
        }

        /// <summary>
        /// Leading whitespace is ignored, so "  =SUM(1,2)" counts; the export writes sum values
        /// that pass this check as Excel formulas.
        /// </summary>
        private static bool LooksLikeExcelFormula(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.TrimStart().StartsWith("=", StringComparison.Ordinal);
        }

        /// <summary>
        /// The active mode is compared case-insensitively; texts are reset and the buttons
        /// re-measured before the border style marks the selected one.
        /// </summary>
        private void UpdateCutModeButtonSelection()
        {
            if (_textCutModeButton == null || _sumCutModeButton == null)
            {
                return;
            }

            bool textSelected = string.Equals(_activeRegionSnipKey, RegionSnipTextKey, StringComparison.OrdinalIgnoreCase);
            bool sumSelected = string.Equals(_activeRegionSnipKey, RegionSnipSumKey, StringComparison.OrdinalIgnoreCase);

            _textCutModeButton.Text = "Text Cut";
            _sumCutModeButton.Text = "Sum Cut";
            RefreshCutModeNavigationButtonSizes();

            ApplyCutModeButtonSelectionVisual(_textCutModeButton, textSelected);
            ApplyCutModeButtonSelectionVisual(_sumCutModeButton, sumSelected);
        }

        /// <summary>
        /// AutoSize with a measured minimum keeps the button from shrinking below its text width
        /// plus padding.
        /// </summary>
        private void ConfigureCutModeNavigationButton(Button button, string text, Padding margin)
        {
            if (button == null)
            {
                return;
            }

            button.Text = text;
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Padding = new Padding(12, 0, 12, 0);
            button.Margin = margin;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.UseCompatibleTextRendering = false;
            button.MinimumSize = GetCutModeNavigationButtonSize(button, text);
        }

        /// <summary>
        /// The tag string written here selects the button's palette in ApplyTheme: accent, soft or
        /// danger.
        /// </summary>
        private static void ConfigureActionButton(Button button, string text, string tag, int minWidth = 100, int minHeight = 36)
        {
            if (button == null)
            {
                return;
            }

            button.Text = text;
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.MinimumSize = GetMeasuredButtonMinimumSize(button, text, minWidth, minHeight);
            button.Padding = new Padding(12, 4, 12, 4);
            button.Margin = new Padding(6, 0, 0, 6);
            button.Tag = tag;
        }

        /// <summary>
        /// Text that measures 60 by 15 pixels gives max(100, 96) by max(36, 31) = 100 by 36; text
        /// 90 pixels wide gives a width of 126.
        /// </summary>
        private static Size GetMeasuredButtonMinimumSize(Button button, string text, int minWidth, int minHeight)
        {
            var font = button?.Font ?? SystemFonts.MessageBoxFont;
            var textSize = TextRenderer.MeasureText(
                text ?? string.Empty,
                font,
                Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            int width = Math.Max(minWidth, textSize.Width + 36);
            int height = Math.Max(minHeight, textSize.Height + 16);
            return new Size(width, height);
        }

        private void RefreshCutModeNavigationButtonSizes()
        {
            if (_textCutModeButton != null)
            {
                _textCutModeButton.MinimumSize = GetCutModeNavigationButtonSize(_textCutModeButton, _textCutModeButton.Text);
            }

            if (_sumCutModeButton != null)
            {
                _sumCutModeButton.MinimumSize = GetCutModeNavigationButtonSize(_sumCutModeButton, _sumCutModeButton.Text);
            }
        }

        /// <summary>
        /// Same measurement as for action buttons, with a floor of 96 by 34 and 14 pixels of
        /// vertical room instead of 16.
        /// </summary>
        private static Size GetCutModeNavigationButtonSize(Button button, string text)
        {
            var font = button?.Font ?? SystemFonts.MessageBoxFont;
            var textSize = TextRenderer.MeasureText(
                text ?? string.Empty,
                font,
                Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            int width = Math.Max(96, textSize.Width + 36);
            int height = Math.Max(34, textSize.Height + 14);
            return new Size(width, height);
        }

        /// <summary>
        /// The selected button gets a 2 pixel colored border, the other a 1 pixel neutral one.
        /// </summary>
        private static void ApplyCutModeButtonSelectionVisual(Button button, bool isSelected)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = isSelected ? 2 : 1;
            button.FlatAppearance.BorderColor = isSelected
                ? Color.FromArgb(11, 102, 211)
                : Color.FromArgb(207, 213, 221);
        }

        /// <summary>
        /// Snip mode is disabled and re-enabled so the viewer picks up the current key, endpoint,
        /// color and sum flag; it is called again after each region is added and after each page
        /// load.
        /// </summary>
        private void EnableActiveRegionSnipMode()
        {
            if (_embeddedViewer == null || _embeddedViewer.IsDisposed)
            {
                return;
            }

            _embeddedViewer.DisableSnipMode();
            _embeddedViewer.EnableSnipMode(
                _activeRegionSnipKey,
                _activeRegionEndpoint,
                _activeRegionColor,
                false,
                _activeRegionIsSumMode,
                true);
        }

        /// <summary>
        /// A blank key becomes the text key; a trimmed key that is neither text nor sum also falls
        /// back to text. The four active-mode fields are then set from that single key.
        /// </summary>
        private void SetActiveRegionSnipMode(string snipKey)
        {
            string normalizedSnipKey = string.IsNullOrWhiteSpace(snipKey) ? RegionSnipTextKey : snipKey.Trim();
            if (!string.Equals(normalizedSnipKey, RegionSnipTextKey, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalizedSnipKey, RegionSnipSumKey, StringComparison.OrdinalIgnoreCase))
            {
                normalizedSnipKey = RegionSnipTextKey;
            }

            _activeRegionSnipKey = normalizedSnipKey;
            _activeRegionEndpoint = GetEndpointForSnipKey(normalizedSnipKey);
            _activeRegionIsSumMode = string.Equals(normalizedSnipKey, RegionSnipSumKey, StringComparison.OrdinalIgnoreCase);
            _activeRegionColor = GetColorForSnipKey(normalizedSnipKey);

            UpdateCutModeButtonSelection();

            // Exceptions from the viewer are swallowed so a mode switch still updates the buttons
            // when the viewer cannot arm snip mode.
            try
            {
                EnableActiveRegionSnipMode();
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when both arguments are the very instances this form was built with; a null
        /// viewer matches a null viewer.
        /// </summary>
        public bool MatchesContext(DocumentManager documentManager, ImageViewerControl viewer)
            => ReferenceEquals(_documentManager, documentManager) && ReferenceEquals(_viewer, viewer);

        /// <summary>
        /// Manual placement: the size comes from the working area of the viewer's screen, and the
        /// window is centered in that area.
        /// </summary>
        private void ConfigureInitialWindowBounds()
        {
            var workingArea = GetPreferredWorkingArea();
            var minimumSize = GetResponsiveMinimumSize(workingArea);
            var initialSize = GetResponsiveInitialSize(workingArea, minimumSize);

            StartPosition = FormStartPosition.Manual;
            MinimumSize = minimumSize;
            Size = initialSize;
            Location = CenterInWorkingArea(workingArea, initialSize);
        }

        /// <summary>
        /// Skipped when maximized or minimized. The size is kept between the minimum and the
        /// working area less 24 pixels; for a 1920 by 1040 area a 2000 by 1100 form becomes 1896 by
        /// 1016.
        /// </summary>
        private void EnsureWindowFitsWorkingArea()
        {
            if (WindowState != FormWindowState.Normal)
            {
                return;
            }

            var workingArea = GetPreferredWorkingArea();
            var minimumSize = GetResponsiveMinimumSize(workingArea);
            MinimumSize = minimumSize;

            int width = this.Width;
            int height = this.Height;

            int maxWidth = Math.Max(minimumSize.Width, workingArea.Width - 24);
            int maxHeight = Math.Max(minimumSize.Height, workingArea.Height - 24);
            var adjustedSize = new Size(
                Math.Max(minimumSize.Width, Math.Min(width, maxWidth)),
                Math.Max(minimumSize.Height, Math.Min(height, maxHeight)));

            Size = adjustedSize;

            // Slides the window back inside the working area, keeping the top-left edge visible
            // when the window is wider or taller than the area.
            int left = Math.Max(workingArea.Left, Math.Min(Location.X, workingArea.Right - Width));
            int top = Math.Max(workingArea.Top, Math.Min(Location.Y, workingArea.Bottom - Height));

            // After clamping, only a window larger than the working area can still overflow;
            // CenterInWorkingArea then floors the offset at zero, pinning it to the area's
            // top-left corner.
            if (left < workingArea.Left || top < workingArea.Top ||
                left + Width > workingArea.Right || top + Height > workingArea.Bottom)
            {
                Location = CenterInWorkingArea(workingArea, adjustedSize);
            }
            else
            {
                Location = new Point(left, top);
            }
        }

        /// <summary>
        /// Prefers the main viewer's screen, then the form's own screen, then the primary screen
        /// when both lookups throw.
        /// </summary>
        private Rectangle GetPreferredWorkingArea()
        {
            try
            {
                if (_viewer != null && !_viewer.IsDisposed)
                {
                    return Screen.FromControl(_viewer).WorkingArea;
                }
            }
            catch
            {
            }

            try
            {
                return Screen.FromControl(this).WorkingArea;
            }
            catch
            {
                return Screen.PrimaryScreen.WorkingArea;
            }
        }

        /// <summary>
        /// A 1920 by 1040 area gives caps of 1872 by 992 and a minimum of 1180 by 700; a 1024 by
        /// 728 area gives 976 by 680.
        /// </summary>
        private static Size GetResponsiveMinimumSize(Rectangle workingArea)
        {
            int widthCap = Math.Max(760, workingArea.Width - 48);
            int heightCap = Math.Max(540, workingArea.Height - 48);
            return new Size(
                Math.Min(1180, widthCap),
                Math.Min(700, heightCap));
        }

        /// <summary>
        /// For a 1920 by 1040 area with minimum 1180 by 700: 94% and 92% give 1805 by 957, then the
        /// 1800 width cap and the 1016 height cap give 1800 by 957.
        /// </summary>
        private static Size GetResponsiveInitialSize(Rectangle workingArea, Size minimumSize)
        {
            int maxWidth = Math.Max(minimumSize.Width, workingArea.Width - 24);
            int maxHeight = Math.Max(minimumSize.Height, workingArea.Height - 24);

            int preferredWidth = Math.Max(minimumSize.Width, (int)Math.Round(workingArea.Width * 0.94));
            int preferredHeight = Math.Max(minimumSize.Height, (int)Math.Round(workingArea.Height * 0.92));

            preferredWidth = Math.Min(Math.Min(1800, maxWidth), preferredWidth);
            preferredHeight = Math.Min(Math.Min(1040, maxHeight), preferredHeight);

            return new Size(preferredWidth, preferredHeight);
        }

        /// <summary>
        /// Offsets are floored at zero, so a window larger than the area starts at the area's
        /// top-left corner.
        /// </summary>
        private static Point CenterInWorkingArea(Rectangle workingArea, Size size)
        {
            return new Point(
                workingArea.Left + Math.Max(0, (workingArea.Width - size.Width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - size.Height) / 2));
        }

        /// <summary>
        /// About 36% of the width, kept between 320 (under 900 pixels) or 400 and 520. An available
        /// width of 800 gives 320 and 2000 gives 520; zero or less returns 400.
        /// </summary>
        private static int GetPreferredResultsPanelWidth(int availableWidth)
        {
            if (availableWidth <= 0)
            {
                return 400;
            }

            int minWidth = availableWidth < 900 ? 320 : 400;
            int proportionalWidth = (int)Math.Round(availableWidth * 0.36);
            return Math.Min(520, Math.Max(minWidth, proportionalWidth));
        }

        /// <summary>
        /// Imports always go through the main viewer; without one a warning is shown and nothing
        /// happens.
        /// </summary>
        private void AddDocumentsButton_Click(object sender, EventArgs e)
        {
            if (_viewer == null || _viewer.IsDisposed)
            {
                MessageBox.Show("The viewer is not available to import more documents.", "Multi-Doc Extract", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _viewer.ImportDocumentsFromDialog(this);
        }

        /// <summary>
        /// The event may arrive from another thread, so the refresh is marshalled, keeping the
        /// selected document, the checks and the page across the rebuild.
        /// </summary>
        private void DocumentManager_DocumentsChanged(object sender, EventArgs e)
        {
            SafeUI(() =>
            {
                RefreshDocumentsFromManager(true);
            });
        }

        /// <summary>
        /// Marshals the viewer's document switch onto the UI thread, passing the event's selected
        /// index as a fallback.
        /// </summary>
        private void EmbeddedViewer_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            SafeUI(() =>
            {
                SyncFormFromEmbeddedViewerDocumentChange(e?.SelectedIndex ?? -1);
            });
        }

        /// <summary>
        /// Finds the viewer's document by path, else by the fallback index. When the combo already
        /// shows it nothing happens; otherwise combo and page picker are set under the suppression
        /// flags and LoadPreview runs once at the end.
        /// </summary>
        private void SyncFormFromEmbeddedViewerDocumentChange(int fallbackSelectedIndex = -1)
        {
            if (_embeddedViewer == null || _embeddedViewer.IsDisposed ||
                _documentCombo == null || _documents.Count == 0)
            {
                return;
            }

            string currentPath = null;
            try
            {
                currentPath = _embeddedViewer.CurrentFilePath;
            }
            catch
            {
                currentPath = null;
            }

            int index = FindDocumentIndexByPath(currentPath);
            if (index < 0 && fallbackSelectedIndex >= 0 && fallbackSelectedIndex < _documents.Count)
            {
                index = fallbackSelectedIndex;
            }

            if (index < 0 || index >= _documents.Count)
            {
                return;
            }

            if (_documentCombo.SelectedIndex == index)
            {
                return;
            }

            var selectedDoc = _documents[index];
            int pageCount = Math.Max(1, selectedDoc?.PageCount ?? 1);
            // The viewer's page is clamped to the new document's page count; a viewer page of 0 or
            // less starts at page 1.
            int targetPage = _embeddedViewer.CurrentPage > 0 ? _embeddedViewer.CurrentPage : 1;
            int clampedPage = Math.Max(1, Math.Min(targetPage, pageCount));

            _suppressDocumentComboSelectionChanged = true;
            _suppressPageSelectorValueChanged = true;
            try
            {
                _documentCombo.SelectedIndex = index;
                if (_pageSelector != null)
                {
                    _pageSelector.Maximum = pageCount;
                    // Maximum is set first, so the clamp uses the new document's page count.
                    decimal clampedSelectorValue = Math.Max(_pageSelector.Minimum, Math.Min(clampedPage, _pageSelector.Maximum));
                    if (_pageSelector.Value != clampedSelectorValue)
                    {
                        _pageSelector.Value = clampedSelectorValue;
                    }
                }

                if (_pageCountLabel != null)
                {
                    _pageCountLabel.Text = $"/ {pageCount}";
                }
            }
            finally
            {
                _suppressPageSelectorValueChanged = false;
                _suppressDocumentComboSelectionChanged = false;
            }

            LoadPreview();
        }

        /// <summary>
        /// Marks the event as handled and ignores zero-area drags. The combo and page picker are
        /// synced to what the viewer shows before the region is added, so the region gets that
        /// document's page size and number.
        /// </summary>
        private void EmbeddedViewer_SelectionCompleted(object sender, ImageViewerSelectionEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            e.Handled = true;

            if (e.SelectionRect.Width <= 0 || e.SelectionRect.Height <= 0)
            {
                return;
            }

            SyncDocumentComboToEmbeddedViewerDocument();
            // The document key is captured before the region is added, so the viewer can be sent
            // back to this document afterwards.
            string selectedDocumentKey = GetSelectedDocumentKey();
            SyncPageSelectorToEmbeddedViewer();

            var rectF = new RectangleF(
                e.SelectionRect.X,
                e.SelectionRect.Y,
                e.SelectionRect.Width,
                e.SelectionRect.Height);

            AddRegionFromImageRect(rectF);
            // Returns the viewer to the document the user drew on, then re-arms snip mode for the
            // next drag.
            RestoreEmbeddedViewerDocument(selectedDocumentKey);

            try
            {
                EnableActiveRegionSnipMode();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets SelectedIndex without the suppression flag, so DocumentCombo_SelectedIndexChanged
        /// runs and reloads the preview when the document changes.
        /// </summary>
        private void SyncDocumentComboToEmbeddedViewerDocument()
        {
            if (_embeddedViewer == null || _embeddedViewer.IsDisposed ||
                _documentCombo == null || _documents.Count == 0)
            {
                return;
            }

            string currentPath = null;
            try
            {
                currentPath = _embeddedViewer.CurrentFilePath;
            }
            catch
            {
                currentPath = null;
            }

            if (string.IsNullOrWhiteSpace(currentPath))
            {
                return;
            }

            int index = FindDocumentIndexByPath(currentPath);
            if (index >= 0 && index != _documentCombo.SelectedIndex)
            {
                _documentCombo.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Selects the document again and refocuses the viewer, both now and once more after
        /// already-queued messages run, so the selection ends on this document even if queued work
        /// changes it.
        /// </summary>
        private void RestoreEmbeddedViewerDocument(string documentKey)
        {
            if (string.IsNullOrWhiteSpace(documentKey) || _documentCombo == null)
            {
                return;
            }

            int index = FindDocumentIndexByKey(documentKey);
            if (index < 0)
            {
                return;
            }

            void restore()
            {
                // The posted call re-checks everything, because the form, viewer or document list
                // may have changed before it runs.
                if (_documentCombo == null || _embeddedViewer == null || _embeddedViewer.IsDisposed ||
                    index >= _documents.Count)
                {
                    return;
                }

                if (_documentCombo.SelectedIndex != index)
                {
                    _documentCombo.SelectedIndex = index;
                }
                EnsureEmbeddedViewerReadyForCurrentSelection();
            }

            restore();

            try
            {
                BeginInvoke(new Action(() => restore()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Linear scan with a case-insensitive key comparison; a blank key never matches.
        /// </summary>
        private int FindDocumentIndexByKey(string documentKey)
        {
            if (string.IsNullOrWhiteSpace(documentKey))
            {
                return -1;
            }

            for (int i = 0; i < _documents.Count; i++)
            {
                if (string.Equals(GetDocumentKey(_documents[i]), documentKey, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Compares full-path forms of the document's OriginalPath, WorkingPath and preferred path
        /// with the normalized input, case-insensitively; the first matching document wins.
        /// </summary>
        private int FindDocumentIndexByPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return -1;
            }

            string normalizedPath = NormalizePathOrEmpty(path);
            for (int i = 0; i < _documents.Count; i++)
            {
                var doc = _documents[i];
                if (doc == null)
                {
                    continue;
                }

                if (string.Equals(NormalizePathOrEmpty(doc.OriginalPath), normalizedPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(NormalizePathOrEmpty(doc.WorkingPath), normalizedPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(NormalizePathOrEmpty(GetPreferredEmbeddedPath(doc)), normalizedPath, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Prefers the viewer's current page; when the viewer reports 0 or less, the page picker's
        /// value is used.
        /// </summary>
        private int GetCurrentRegionPage()
        {
            int page = 0;
            if (_embeddedViewer != null && !_embeddedViewer.IsDisposed)
            {
                page = _embeddedViewer.CurrentPage;
            }

            if (page <= 0)
            {
                page = _pageSelector != null ? (int)_pageSelector.Value : 1;
            }

            return page;
        }

        /// <summary>
        /// Clamps the viewer's page into the picker's range. Setting Value is not suppressed here,
        /// so a change also raises ValueChanged and reloads the preview.
        /// </summary>
        private void SyncPageSelectorToEmbeddedViewer()
        {
            if (_embeddedViewer == null || _embeddedViewer.IsDisposed || _pageSelector == null)
            {
                return;
            }

            int currentPage = _embeddedViewer.CurrentPage;
            if (currentPage <= 0)
            {
                return;
            }

            decimal clampedValue = Math.Max(_pageSelector.Minimum, Math.Min(_pageSelector.Maximum, currentPage));
            if (_pageSelector.Value != clampedValue)
            {
                _pageSelector.Value = clampedValue;
            }
        }

        /// <summary>
        /// Ignored while a sync is already rebuilding the region list; otherwise the overlays are
        /// read back into _regions.
        /// </summary>
        private void EmbeddedViewer_HighlightGeometryChanged(object sender, EventArgs e)
        {
            if (_isSyncingRegionOverlays)
            {
                return;
            }

            SyncRegionsFromEmbeddedOverlaysForSelectedDocument();
        }

        /// <summary>
        /// Handled is set even when no main viewer exists, and import errors are swallowed so the
        /// embedded viewer is not disturbed.
        /// </summary>
        private void EmbeddedViewer_AddDocumentRequested(object sender, ImageViewerAddDocumentEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
            }

            try
            {
                if (_viewer != null && !_viewer.IsDisposed)
                {
                    _viewer.ImportDocumentsFromDialog(this);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Order: OriginalPath if the file exists, WorkingPath if it exists, then whichever is
        /// non-blank with OriginalPath first, or null when both are blank.
        /// </summary>
        private static string GetPreferredEmbeddedPath(DocumentEntry doc)
        {
            if (doc == null)
            {
                return null;
            }

            // Prefer documents that currently exist on disk.
            if (!string.IsNullOrWhiteSpace(doc.OriginalPath) && File.Exists(doc.OriginalPath))
            {
                return doc.OriginalPath;
            }

            if (!string.IsNullOrWhiteSpace(doc.WorkingPath) && File.Exists(doc.WorkingPath))
            {
                return doc.WorkingPath;
            }

            // Fall back to any available path if no candidate exists yet.
            if (string.IsNullOrWhiteSpace(doc.OriginalPath))
            {
                return doc.WorkingPath;
            }

            return doc.OriginalPath;
        }

        /// <summary>
        /// Candidates in order OriginalPath, WorkingPath and the preferred path, with blanks
        /// removed and case-insensitive duplicates dropped, so the first listed form of each path
        /// is kept.
        /// </summary>
        private List<string> GetEmbeddedCandidatePaths(DocumentEntry doc)
        {
            var candidates = new List<string>();
            if (doc == null)
            {
                return candidates;
            }

            if (!string.IsNullOrWhiteSpace(doc.OriginalPath))
            {
                candidates.Add(doc.OriginalPath);
            }

            if (!string.IsNullOrWhiteSpace(doc.WorkingPath))
            {
                candidates.Add(doc.WorkingPath);
            }

            string preferred = GetPreferredEmbeddedPath(doc);
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                candidates.Add(preferred);
            }

            return candidates
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Each candidate is tried as given, then as a full path; a path that GetFullPath rejects
        /// is skipped.
        /// </summary>
        private bool TryFocusEmbeddedViewer(IEnumerable<string> paths)
        {
            if (_embeddedViewer == null || _embeddedViewer.IsDisposed || paths == null)
            {
                return false;
            }

            foreach (var candidate in paths)
            {
                if (_embeddedViewer.TryFocusDocument(candidate))
                {
                    return true;
                }

                try
                {
                    string normalized = Path.GetFullPath(candidate);
                    if (_embeddedViewer.TryFocusDocument(normalized))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private bool EnsureEmbeddedViewerFocus(DocumentEntry doc)
        {
            if (_embeddedViewer == null || _embeddedViewer.IsDisposed || doc == null)
            {
                return false;
            }

            var candidates = GetEmbeddedCandidatePaths(doc);

            return TryFocusEmbeddedViewer(candidates);
        }

        /// <summary>
        /// Pages are numbered from 1; anything below 1, a null document or a render exception gives
        /// null.
        /// </summary>
        private Bitmap GetSharedPageBitmap(DocumentEntry sourceDoc, int pageIndex)
        {
            if (sourceDoc == null || pageIndex < 1)
            {
                return null;
            }

            try
            {
                return _documentManager.GetOrRenderPage(sourceDoc, pageIndex);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes this form's overlays from the selected document, then adds one overlay per
        /// region tagged with its index. Regions whose page is beyond the document, whose page
        /// cannot be rendered, or whose rectangle is 2 pixels or less get no overlay.
        /// </summary>
        private void RefreshRegionOverlaysForSelectedDocument()
        {
            if (_embeddedViewer == null || _embeddedViewer.IsDisposed)
            {
                return;
            }

            if (_documentCombo == null ||
                _documentCombo.SelectedIndex < 0 ||
                _documentCombo.SelectedIndex >= _documents.Count)
            {
                return;
            }

            var doc = _documents[_documentCombo.SelectedIndex];
            if (doc == null)
            {
                return;
            }

            if (doc.Highlights == null)
            {
                return;
            }

            // Only highlights whose endpoint starts with the overlay prefix are removed;
            // export-linked and other highlights stay.
            doc.Highlights.RemoveAll(h =>
                h != null &&
                (h.SnipEndpoint ?? string.Empty).StartsWith(RegionOverlayEndpoint, StringComparison.OrdinalIgnoreCase));

            for (int i = 0; i < _regions.Count; i++)
            {
                var region = _regions[i];
                int page = Math.Max(1, region.Page);
                if (page > Math.Max(1, doc.PageCount))
                {
                    continue;
                }

                var pageBitmap = GetSharedPageBitmap(doc, page);
                if (pageBitmap == null)
                {
                    continue;
                }

                // Fractions become pixels of this document's page; a region at (0.1, 0.0625, 0.2,
                // 0.05) on a 2000 by 1600 page becomes (200, 100, 400, 80).
                var rect = DenormalizeRect(region.NormalizedRect, pageBitmap.Size);
                var roundedRect = Rectangle.Round(rect);
                if (roundedRect.Width <= 2 || roundedRect.Height <= 2)
                {
                    continue;
                }

                doc.Highlights.Add(new HighlightEntry
                {
                    Page = page,
                    Rect = roundedRect,
                    Color = GetColorForSnipKey(region.SnipKey),
                    SnipEndpoint = $"{RegionOverlayEndpoint}:{i}"
                });
            }

            // Both viewers are repainted; a null main viewer throws inside the try and is ignored.
            try
            {
                _embeddedViewer.Invalidate();
            }
            catch
            {
            }

            try
            {
                _viewer.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Used on close; clears overlays from every manager document, not just the selected one.
        /// </summary>
        private void ClearRegionOverlaysFromAllSourceDocuments()
        {
            for (int i = 0; i < _documentManager.Count; i++)
            {
                var doc = _documentManager.GetDocument(i);
                if (doc?.Highlights == null)
                {
                    continue;
                }

                doc.Highlights.RemoveAll(h =>
                    h != null &&
                    (h.SnipEndpoint ?? string.Empty).StartsWith(RegionOverlayEndpoint, StringComparison.OrdinalIgnoreCase));
            }

            try
            {
                _viewer?.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// "prefix:12" gives 12. A missing colon, a colon at the end, a non-numeric suffix or a
        /// negative number gives false and -1 or the parsed value.
        /// </summary>
        private static bool TryGetRegionIndexFromOverlay(HighlightEntry highlight, out int regionIndex)
        {
            regionIndex = -1;
            string endpoint = highlight?.SnipEndpoint ?? string.Empty;
            if (!endpoint.StartsWith(RegionOverlayEndpoint, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The overlay prefix contains no colon, so the last colon always separates the index.
            int separatorIndex = endpoint.LastIndexOf(':');
            if (separatorIndex < 0 || separatorIndex >= endpoint.Length - 1)
            {
                return false;
            }

            return int.TryParse(endpoint.Substring(separatorIndex + 1).Trim(), out regionIndex) && regionIndex >= 0;
        }

        /// <summary>
        /// Rebuilds _regions from the overlay geometry in the viewer, in region-index order. A
        /// region whose overlay is missing drops out of _regions here, unless its page is one the
        /// selected document does not have.
        /// </summary>
        private void SyncRegionsFromEmbeddedOverlaysForSelectedDocument()
        {
            if (_isSyncingRegionOverlays)
            {
                return;
            }

            if (_embeddedViewer == null || _embeddedViewer.IsDisposed)
            {
                return;
            }

            if (_documentCombo == null ||
                _documentCombo.SelectedIndex < 0 ||
                _documentCombo.SelectedIndex >= _documents.Count)
            {
                return;
            }

            var doc = _documents[_documentCombo.SelectedIndex];
            if (doc == null)
            {
                return;
            }

            if (doc.Highlights == null)
            {
                return;
            }

            // Overlays are collected first, so the region list can be rebuilt without changing the
            // highlight list during the scan.
            var overlays = doc.Highlights
                .Where(h => h != null && (h.SnipEndpoint ?? string.Empty).StartsWith(RegionOverlayEndpoint, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var overlayByRegionIndex = new List<(int RegionIndex, HighlightEntry Overlay)>();

            foreach (var overlay in overlays)
            {
                // Indexes outside the current _regions range are ignored, so stale overlays from
                // before a deletion do not create regions.
                if (TryGetRegionIndexFromOverlay(overlay, out int regionIndex) &&
                    regionIndex >= 0 && regionIndex < _regions.Count)
                {
                    overlayByRegionIndex.Add((regionIndex, overlay));
                }
            }

            // A region on a page this document does not have gets no overlay here and is kept.
            for (int i = 0; i < _regions.Count; i++)
            {
                // These regions are paired with a null overlay and copied unchanged below.
                if (Math.Max(1, _regions[i].Page) > Math.Max(1, doc.PageCount))
                {
                    overlayByRegionIndex.Add((i, null));
                }
            }

            var updatedRegions = new List<MultiDocExtractRegion>();
            // Sorting by region index keeps the rebuilt list in column order.
            foreach (var mapping in overlayByRegionIndex.OrderBy(x => x.RegionIndex))
            {
                int regionIndex = mapping.RegionIndex;
                var overlay = mapping.Overlay;
                if (overlay == null)
                {
                    updatedRegions.Add(_regions[regionIndex]);
                    continue;
                }

                // The overlay's own page is used, so an overlay moved to another page moves the
                // region's page with it.
                var pageBitmap = GetSharedPageBitmap(doc, overlay.Page);
                if (pageBitmap == null)
                {
                    continue;
                }

                var normalized = NormalizeRect(overlay.Rect, pageBitmap.Size);
                if (normalized.Width <= 0f || normalized.Height <= 0f)
                {
                    continue;
                }

                var existingRegion = _regions[regionIndex];
                updatedRegions.Add(new MultiDocExtractRegion
                {
                    Label = existingRegion.Label,
                    Page = Math.Max(1, overlay.Page),
                    NormalizedRect = normalized,
                    SnipKey = existingRegion.SnipKey,
                    Endpoint = existingRegion.Endpoint,
                    IsSumMode = existingRegion.IsSumMode
                });
            }

            // Only count, page, rectangle and label are compared; snip key, endpoint and sum flag
            // are always copied from the existing region.
            bool hasChanges = updatedRegions.Count != _regions.Count;
            if (!hasChanges)
            {
                for (int i = 0; i < updatedRegions.Count; i++)
                {
                    var updated = updatedRegions[i];
                    var existing = _regions[i];
                    if (updated.Page != existing.Page ||
                        updated.NormalizedRect != existing.NormalizedRect ||
                        !string.Equals(updated.Label, existing.Label, StringComparison.Ordinal))
                    {
                        hasChanges = true;
                        break;
                    }
                }
            }

            if (!hasChanges)
            {
                return;
            }

            // Replaces the list instead of editing it, so templates cloned earlier keep their
            // regions.
            _regions = updatedRegions;

            _isSyncingRegionOverlays = true;
            try
            {
                RefreshRegionList();
            }
            finally
            {
                _isSyncingRegionOverlays = false;
            }
        }

        /// <summary>
        /// Focuses the viewer on the selected document, goes to the requested page or else the
        /// picker's page clamped to the page count, and redraws overlays. If the document cannot be
        /// focused, only the navigation state is refreshed.
        /// </summary>
        private void EnsureEmbeddedViewerReadyForCurrentSelection(int requestedPage = -1)
        {
            if (_embeddedViewer == null || _embeddedViewer.IsDisposed)
            {
                return;
            }

            if (_documentCombo == null ||
                _documentCombo.SelectedIndex < 0 ||
                _documentCombo.SelectedIndex >= _documents.Count)
            {
                _embeddedViewer.RefreshPageNavigationState();
                return;
            }

            var doc = _documents[_documentCombo.SelectedIndex];
            if (doc == null)
            {
                _embeddedViewer.RefreshPageNavigationState();
                return;
            }

            // Ensure the top picker and viewer are both aligned before replacing
            // any active selection/overlay state.
            bool focused = EnsureEmbeddedViewerFocus(doc);
            if (!focused)
            {
                _embeddedViewer.RefreshPageNavigationState();
                return;
            }

            int pageCount = Math.Max(1, doc.PageCount);
            int targetPage = requestedPage > 0
                ? requestedPage
                : (_pageSelector != null ? (int)_pageSelector.Value : 1);
            targetPage = Math.Max(1, Math.Min(targetPage, pageCount));

            _embeddedViewer.GoToPage(targetPage);
            _embeddedViewer.RefreshPageNavigationState();
            RefreshRegionOverlaysForSelectedDocument();
        }

        /// <summary>
        /// Null when no document is selected or the combo index is outside _documents.
        /// </summary>
        private string GetSelectedDocumentKey()
        {
            if (_documentCombo == null)
            {
                return null;
            }

            int index = _documentCombo.SelectedIndex;
            if (index < 0 || index >= _documents.Count)
            {
                return null;
            }

            return GetDocumentKey(_documents[index]);
        }

        /// <summary>
        /// Keys of every current document, compared case-insensitively; PopulateDocuments uses it
        /// to tell new documents from existing ones.
        /// </summary>
        private HashSet<string> GetExistingDocumentKeys()
        {
            return new HashSet<string>(
                _documents
                    .Select(GetDocumentKey)
                    .Where(key => !string.IsNullOrWhiteSpace(key)),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checked indexes map to _documents because the filter list is built in the same order.
        /// </summary>
        private HashSet<string> GetCheckedDocumentKeys()
        {
            var checkedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_documentFilterList == null)
            {
                return checkedKeys;
            }

            foreach (int index in _documentFilterList.CheckedIndices)
            {
                if (index < 0 || index >= _documents.Count)
                {
                    continue;
                }

                string key = GetDocumentKey(_documents[index]);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    checkedKeys.Add(key);
                }
            }

            return checkedKeys;
        }

        /// <summary>
        /// With preserveSelection, the selected key, all known keys, the checked keys and the page
        /// are captured before _documents is rebuilt, then restored by PopulateDocuments and the
        /// page clamp below.
        /// </summary>
        private void RefreshDocumentsFromManager(bool preserveSelection)
        {
            string selectedDocumentKey = null;
            HashSet<string> existingDocumentKeys = null;
            HashSet<string> checkedDocumentKeys = null;
            int preservedPage = 1;
            if (preserveSelection)
            {
                selectedDocumentKey = GetSelectedDocumentKey();
                existingDocumentKeys = GetExistingDocumentKeys();
                checkedDocumentKeys = GetCheckedDocumentKeys();
                if (_pageSelector != null)
                {
                    preservedPage = (int)_pageSelector.Value;
                }
            }

            _documents.Clear();
            for (int i = 0; i < _documentManager.Count; i++)
            {
                var doc = _documentManager.GetDocument(i);
                if (doc != null)
                {
                    _documents.Add(doc);
                }
            }

            // Re-evaluated on each refresh because the main viewer may have been disposed since
            // the form opened.
            if (_addDocumentsButton != null)
            {
                _addDocumentsButton.Enabled = _viewer != null && !_viewer.IsDisposed;
            }

            _embeddedViewer.RefreshDocumentList();
            PopulateDocuments(selectedDocumentKey, existingDocumentKeys, checkedDocumentKeys);

            // If the current selection still exists but its page count changed,
            // clamp the page picker so it never points past the last page.
            if (_documentCombo != null &&
                _documentCombo.SelectedIndex >= 0 &&
                _documentCombo.SelectedIndex < _documents.Count &&
                _pageSelector != null)
            {
                // A document that was on page 8 and now has 5 pages lands on page 5; setting Value
                // reloads the preview through ValueChanged.
                int pageCount = Math.Max(1, _documents[_documentCombo.SelectedIndex]?.PageCount ?? 1);
                decimal clampedPage = Math.Max(
                    _pageSelector.Minimum,
                    Math.Min((decimal)preservedPage, (decimal)pageCount));

                if (_pageSelector.Value != clampedPage)
                {
                    _pageSelector.Value = clampedPage;
                }
            }

            // Also runs when the page did not change, so the preview shows the rebuilt document
            // list.
            if (_documentCombo != null &&
                _documentCombo.SelectedIndex >= 0 &&
                _documentCombo.SelectedIndex < _documents.Count)
            {
                LoadPreview();
            }
        }

        /// <summary>
        /// Saves the splitter distances, ignoring settings errors, then stops listening to the
        /// manager and removes this form's overlays and stored regions from every document. The
        /// embedded viewer is unhooked and disposed before the base close runs, and the OCR worker
        /// is disposed last.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (_outerLayoutSplit != null && !_outerLayoutSplit.IsDisposed)
                {
                    Properties.Settings.Default.MultiDocOuterSplitterDistance = _outerLayoutSplit.SplitterDistance;
                }

                if (_contentLayoutSplit != null && !_contentLayoutSplit.IsDisposed)
                {
                    Properties.Settings.Default.MultiDocContentSplitterDistance = _contentLayoutSplit.SplitterDistance;
                }

                Properties.Settings.Default.Save();
            }
            catch
            {
            }

            _documentManager.DocumentsChanged -= DocumentManager_DocumentsChanged;
            ClearRegionOverlaysFromAllSourceDocuments();
            ClearPersistedMultiDocRegionsFromDocuments();
            _regions = new List<MultiDocExtractRegion>();
            if (_embeddedViewer != null)
            {
                try { _embeddedViewer.AddDocumentRequested -= EmbeddedViewer_AddDocumentRequested; } catch { }
                try { _embeddedViewer.DocumentChanged -= EmbeddedViewer_DocumentChanged; } catch { }
                try { _embeddedViewer.SelectionCompleted -= EmbeddedViewer_SelectionCompleted; } catch { }
                try { _embeddedViewer.HighlightGeometryChanged -= EmbeddedViewer_HighlightGeometryChanged; } catch { }
                try { _embeddedViewer.Dispose(); } catch { }
            }
            base.OnFormClosed(e);
            _ocrWorker?.Dispose();
        }

        /// <summary>
        /// Uses the first selected row only; an index without a matching region gives -1.
        /// </summary>
        private int GetSelectedRegionIndex()
        {
            if (_regionList == null || _regionList.IsDisposed || _regionList.SelectedIndices.Count == 0)
            {
                return -1;
            }

            int index = _regionList.SelectedIndices[0];
            return index >= 0 && index < _regions.Count ? index : -1;
        }

        /// <summary>
        /// The delete button tracks the selection even during a refresh; focusing is skipped while
        /// RefreshRegionList rebuilds items.
        /// </summary>
        private void RegionList_SelectedIndexChanged(object sender, EventArgs e)
        {
            _removeRegionButton.Enabled = _regionList.SelectedItems.Count > 0;
            if (_isRefreshingRegionList)
            {
                return;
            }

            int index = GetSelectedRegionIndex();
            if (index < 0)
            {
                _pendingRegionFocusIndex = -1;
                ClearEmbeddedViewerRegionSelectionVisual();
                return;
            }

            FocusRegionByIndex(index, true);
        }

        /// <summary>
        /// Selecting the item raises SelectedIndexChanged, which focuses the region in the preview
        /// unless a refresh is in progress.
        /// </summary>
        private void SelectRegionIndex(int index)
        {
            if (_regionList == null || _regionList.IsDisposed)
            {
                return;
            }

            if (index < 0 || index >= _regionList.Items.Count)
            {
                return;
            }

            _regionList.SelectedItems.Clear();
            var item = _regionList.Items[index];
            item.Selected = true;
            item.Focused = true;
            item.EnsureVisible();
        }

        /// <summary>
        /// When the region is on another page, the page picker is changed and the method returns;
        /// ValueChanged loads that page and RefreshSelectedRegionPreviewFocusAfterLoad finishes the
        /// focus from _pendingRegionFocusIndex. A region already on the shown page is highlighted
        /// at once.
        /// </summary>
        private void FocusRegionByIndex(int index, bool flashPreview)
        {
            if (index < 0 || index >= _regions.Count)
            {
                _pendingRegionFocusIndex = -1;
                ClearEmbeddedViewerRegionSelectionVisual();
                return;
            }

            var region = _regions[index];
            int targetPage = Math.Max(1, region.Page);
            _pendingRegionFocusIndex = index;

            if (_pageSelector != null)
            {
                // A region page beyond the current document is clamped to its last page.
                decimal clampedPage = Math.Max(
                    _pageSelector.Minimum,
                    Math.Min(_pageSelector.Maximum, targetPage));
                if (_pageSelector.Value != clampedPage)
                {
                    _pageSelector.Value = clampedPage;
                    return;
                }
            }

            EnsureEmbeddedViewerReadyForCurrentSelection(targetPage);
            UpdateEmbeddedViewerRegionSelectionVisual(index, flashPreview);
            ShowRegionFocusStatus(index);
            _pendingRegionFocusIndex = -1;
        }

        /// <summary>
        /// Shows the selected region only when the viewer is on that region's page; it flashes only
        /// if the region was waiting on this page load.
        /// </summary>
        private void RefreshSelectedRegionPreviewFocusAfterLoad()
        {
            int index = GetSelectedRegionIndex();
            if (index < 0 || index >= _regions.Count)
            {
                _pendingRegionFocusIndex = -1;
                ClearEmbeddedViewerRegionSelectionVisual();
                return;
            }

            var region = _regions[index];
            int currentPage = _embeddedViewer != null && !_embeddedViewer.IsDisposed && _embeddedViewer.CurrentPage > 0
                ? _embeddedViewer.CurrentPage
                : (_pageSelector != null ? (int)_pageSelector.Value : 1);
            int targetPage = Math.Max(1, region.Page);

            if (currentPage != targetPage)
            {
                ClearEmbeddedViewerRegionSelectionVisual();
                return;
            }

            bool shouldFlash = _pendingRegionFocusIndex == index;
            UpdateEmbeddedViewerRegionSelectionVisual(index, shouldFlash);

            if (shouldFlash)
            {
                ShowRegionFocusStatus(index);
                _pendingRegionFocusIndex = -1;
            }
        }

        /// <summary>
        /// Clears the hovered overlay and repaints; overlays themselves stay.
        /// </summary>
        private void ClearEmbeddedViewerRegionSelectionVisual()
        {
            if (_embeddedViewer?.HighlightManager == null)
            {
                return;
            }

            _embeddedViewer.HighlightManager.HoveredHighlight = null;
            try
            {
                _embeddedViewer.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the region's overlay and marks it as hovered even on another page; highlighting
        /// and flashing happen only on the current page. Without an overlay, the rectangle is
        /// computed from the region on the current page and highlighted when it is larger than 2
        /// pixels.
        /// </summary>
        private void UpdateEmbeddedViewerRegionSelectionVisual(int regionIndex, bool flashPreview)
        {
            if (_embeddedViewer == null || _embeddedViewer.IsDisposed || _embeddedViewer.HighlightManager == null)
            {
                return;
            }

            _embeddedViewer.HighlightManager.HoveredHighlight = null;

            if (regionIndex < 0 || regionIndex >= _regions.Count)
            {
                try
                {
                    _embeddedViewer.Invalidate();
                }
                catch
                {
                }
                return;
            }

            if (_documentCombo == null ||
                _documentCombo.SelectedIndex < 0 ||
                _documentCombo.SelectedIndex >= _documents.Count)
            {
                return;
            }

            var doc = _documents[_documentCombo.SelectedIndex];
            if (doc == null)
            {
                return;
            }

            // The overlay is found by its exact "prefix:index" endpoint, matching the tag written
            // by RefreshRegionOverlaysForSelectedDocument.
            string overlayEndpoint = $"{RegionOverlayEndpoint}:{regionIndex}";
            var overlay = doc.Highlights?.FirstOrDefault(h =>
                h != null &&
                string.Equals(h.SnipEndpoint, overlayEndpoint, StringComparison.OrdinalIgnoreCase));

            if (overlay != null)
            {
                _embeddedViewer.HighlightManager.HoveredHighlight = overlay;

                if (overlay.Page == _embeddedViewer.CurrentPage)
                {
                    try
                    {
                        _embeddedViewer.HighlightRegion(overlay.Rect);
                    }
                    catch
                    {
                    }

                    if (flashPreview)
                    {
                        try
                        {
                            _embeddedViewer.HighlightManager.FlashHighlight(overlay.Rect, overlay.Color, 900, 120);
                        }
                        catch
                        {
                        }
                    }
                }

                try
                {
                    _embeddedViewer.Invalidate();
                }
                catch
                {
                }

                return;
            }

            var region = _regions[regionIndex];
            int targetPage = Math.Max(1, region.Page);
            if (_embeddedViewer.CurrentPage != targetPage)
            {
                try
                {
                    _embeddedViewer.Invalidate();
                }
                catch
                {
                }

                return;
            }

            var pageBitmap = GetSharedPageBitmap(doc, targetPage);
            if (pageBitmap == null)
            {
                return;
            }

            var denormalizedRect = Rectangle.Round(DenormalizeRect(region.NormalizedRect, pageBitmap.Size));
            if (denormalizedRect.Width <= 2 || denormalizedRect.Height <= 2)
            {
                return;
            }

            try
            {
                _embeddedViewer.HighlightRegion(denormalizedRect);
            }
            catch
            {
            }

            if (flashPreview)
            {
                try
                {
                    _embeddedViewer.HighlightManager.FlashHighlight(
                        denormalizedRect,
                        GetColorForSnipKey(region.SnipKey),
                        900,
                        120);
                }
                catch
                {
                }
            }

            try
            {
                _embeddedViewer.Invalidate();
            }
            catch
            {
            }
        }

        private void ShowRegionFocusStatus(int regionIndex)
        {
            if (regionIndex < 0 || regionIndex >= _regions.Count)
            {
                return;
            }

            var region = _regions[regionIndex];
            // Blank labels are shown as "Extraction" plus the 1-based index, matching the list's
            // display text.
            string displayName = string.IsNullOrWhiteSpace(region.Label)
                ? $"Extraction {regionIndex + 1}"
                : region.Label.Trim();
            SetStatusMessage($"Showing {GetDisplayModeNameForSnipKey(region.SnipKey)} '{displayName}' on page {Math.Max(1, region.Page)}.");
        }

        /// <summary>
        /// Editing starts through BeginInvoke, so the double-click, key or menu click that asked
        /// for it finishes first; the posted call re-checks that the row still exists.
        /// </summary>
        private void BeginEditSelectedRegion()
        {
            if (_regionList == null || _regionList.IsDisposed || _regionList.SelectedItems.Count == 0)
            {
                return;
            }

            int index = _regionList.SelectedItems[0].Index;
            if (index < 0)
            {
                return;
            }

            BeginInvoke(new Action(() =>
            {
                if (_regionList == null || _regionList.IsDisposed)
                {
                    return;
                }

                if (index >= _regionList.Items.Count)
                {
                    return;
                }

                var item = _regionList.Items[index];
                item.Selected = true;
                item.Focused = true;
                _regionList.Focus();
                item.BeginEdit();
            }));
        }

        /// <summary>
        /// A null Label means the edit was cancelled. A blank label cancels the edit and keeps the
        /// old one. Result headers follow the new label only while no results are held, because
        /// RefreshRegionList leaves the column template alone otherwise.
        /// </summary>
        private void RegionList_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            if (e.Label == null || e.Item < 0 || e.Item >= _regions.Count)
            {
                return;
            }

            string trimmed = e.Label.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                e.CancelEdit = true;
                return;
            }

            _regions[e.Item].Label = trimmed;
            RefreshRegionList();
        }

        /// <summary>
        /// Delete runs the confirming delete path, and F2 starts a rename of the first selected
        /// row.
        /// </summary>
        private void RegionList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                RemoveRegionButton_Click(sender, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F2)
            {
                BeginEditSelectedRegion();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The column fills the client width less a vertical scroll bar and 4 pixels, so a 240
        /// pixel list with a 17 pixel bar gets 219; it never drops below 1.
        /// </summary>
        private void ResizeRegionListColumn()
        {
            if (_regionList == null || _regionList.Columns.Count == 0)
            {
                return;
            }

            _regionList.Columns[0].Width = Math.Max(
                1,
                _regionList.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            HideRegionListHorizontalScrollBar();
        }

        private void HideRegionListHorizontalScrollBar()
        {
            if (_regionList == null || _regionList.IsDisposed || !_regionList.IsHandleCreated)
            {
                return;
            }

            // Errors from the Win32 call are swallowed; the list still works with the bar shown.
            try { ShowScrollBar(_regionList.Handle, SbHorz, false); } catch { }
        }

        /// <summary>
        /// Rebuilds the combo and the filter list in the same order as _documents, so one index
        /// addresses the same document in all three. A document is checked when it is new or no
        /// preserved state was passed; documents seen before keep their check state.
        /// </summary>
        private void PopulateDocuments(string selectedDocumentKey = null, HashSet<string> existingDocumentKeys = null, HashSet<string> checkedDocumentKeys = null)
        {
            _documentCombo.Items.Clear();
            _documentFilterList?.Items.Clear();

            int matchingSelectionIndex = -1;

            for (int i = 0; i < _documents.Count; i++)
            {
                var doc = _documents[i];
                // A blank display name falls back to OriginalPath, matching the Document value of
                // extracted rows.
                string displayName = string.IsNullOrWhiteSpace(doc.DisplayName)
                    ? doc.OriginalPath
                    : doc.DisplayName;
                string docKey = GetDocumentKey(doc);

                _documentCombo.Items.Add(displayName);

                bool isChecked = true;
                if (existingDocumentKeys != null &&
                    checkedDocumentKeys != null &&
                    !string.IsNullOrWhiteSpace(docKey) &&
                    existingDocumentKeys.Contains(docKey))
                {
                    isChecked = checkedDocumentKeys.Contains(docKey);
                }

                _documentFilterList?.Items.Add(displayName, isChecked);

                if (matchingSelectionIndex < 0 &&
                    !string.IsNullOrWhiteSpace(selectedDocumentKey) &&
                    string.Equals(docKey, selectedDocumentKey, StringComparison.OrdinalIgnoreCase))
                {
                    matchingSelectionIndex = i;
                }
            }

            UpdateDocumentFilterSummary();
            UpdateDocumentFilterScrollBounds();

            // Setting SelectedIndex after Items.Clear always raises SelectedIndexChanged, which
            // sets the page range and loads the preview.
            if (_documentCombo.Items.Count > 0)
            {
                _extractButton.Enabled = true;
                _documentCombo.SelectedIndex = matchingSelectionIndex >= 0 ? matchingSelectionIndex : 0;
            }
            else
            {
                _extractButton.Enabled = false;
                _regions = new List<MultiDocExtractRegion>();
                RefreshRegionList();
                _currentBitmap = null;
                if (_pageSelector != null)
                {
                    _pageSelector.Maximum = 1;
                    _pageSelector.Value = 1;
                }

                if (_pageCountLabel != null)
                {
                    _pageCountLabel.Text = "/ 0";
                }

                SetStatusMessage("No documents available. Load documents first.");
            }
        }

        /// <summary>
        /// Ignored while SyncFormFromEmbeddedViewerDocumentChange sets the combo itself. The
        /// picker's maximum becomes the document's page count and its value is clamped before the
        /// preview loads.
        /// </summary>
        private void DocumentCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressDocumentComboSelectionChanged)
            {
                return;
            }

            if (_documentCombo.SelectedIndex < 0 || _documentCombo.SelectedIndex >= _documents.Count)
            {
                return;
            }

            var doc = _documents[_documentCombo.SelectedIndex];
            int pageCount = Math.Max(1, doc?.PageCount ?? 1);
            _pageSelector.Maximum = pageCount;
            if (_pageSelector.Value > pageCount)
            {
                _pageSelector.Value = pageCount;
            }
            if (_pageCountLabel != null)
            {
                _pageCountLabel.Text = $"/ {pageCount}";
            }
            LoadPreview();
        }

        /// <summary>
        /// Ignored while SyncFormFromEmbeddedViewerDocumentChange sets the page itself; otherwise
        /// every page change reloads the preview.
        /// </summary>
        private void PageSelector_ValueChanged(object sender, EventArgs e)
        {
            if (_suppressPageSelectorValueChanged)
            {
                return;
            }

            LoadPreview();
        }

        /// <summary>
        /// Renders the selected page, remembers it and updates the page label. When rendering
        /// fails, the viewer is left as it is and a status message is shown. Otherwise the viewer
        /// goes to the page, snip mode is re-armed and the selected region's highlight is
        /// refreshed.
        /// </summary>
        private void LoadPreview()
        {
            if (_documentCombo.SelectedIndex < 0 || _documentCombo.SelectedIndex >= _documents.Count)
            {
                return;
            }

            var doc = _documents[_documentCombo.SelectedIndex];
            int page = (int)_pageSelector.Value;
            int pageCount = Math.Max(1, doc?.PageCount ?? 1);

            var bitmap = _documentManager.GetOrRenderPage(doc, page);
            _currentBitmap = bitmap;
            if (_pageCountLabel != null)
            {
                _pageCountLabel.Text = $"/ {pageCount}";
            }

            if (bitmap == null)
            {
                SetStatusMessage("Unable to render preview for this page.");
                return;
            }

            try
            {
                EnsureEmbeddedViewerReadyForCurrentSelection(page);
                EnableActiveRegionSnipMode();
            }
            catch (Exception)
            {
            }

            RefreshSelectedRegionPreviewFocusAfterLoad();
        }

        /// <summary>
        /// Clips the drag to the page bitmap and stores it as fractions. On a 1000 by 800 page a
        /// drag of (900, 700, 200, 200) is clipped to (900, 700, 100, 100) and stored as (0.9,
        /// 0.875, 0.1, 0.125).
        /// </summary>
        private void AddRegionFromImageRect(RectangleF imageRect)
        {
            if (_documentCombo.SelectedIndex < 0 || _documentCombo.SelectedIndex >= _documents.Count)
            {
                return;
            }

            // The page comes from the viewer, so a region is tied to the page the user drew on,
            // not only the picker's value.
            int page = GetCurrentRegionPage();
            var doc = _documents[_documentCombo.SelectedIndex];
            var regionBitmap = GetSharedPageBitmap(doc, page) ?? _currentBitmap;
            if (regionBitmap == null)
            {
                return;
            }

            var rect = imageRect;
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            rect.Intersect(new RectangleF(0, 0, regionBitmap.Width, regionBitmap.Height));
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            var normalized = NormalizeRect(rect, regionBitmap.Size);
            if (normalized.Width <= 0 || normalized.Height <= 0)
            {
                return;
            }

            // A blank label becomes "Extraction" plus the new 1-based count; the text box is
            // cleared after use.
            string label = string.IsNullOrWhiteSpace(_regionName.Text)
                ? $"Extraction {_regions.Count + 1}"
                : _regionName.Text.Trim();

            var region = new MultiDocExtractRegion
            {
                Label = label,
                NormalizedRect = normalized,
                Page = page,
                SnipKey = _activeRegionSnipKey,
                Endpoint = _activeRegionEndpoint,
                IsSumMode = _activeRegionIsSumMode
            };

            _regions.Add(region);
            _regionName.Clear();
            RefreshRegionList();
            // Selecting the new row focuses it in the preview through SelectedIndexChanged.
            SelectRegionIndex(_regions.Count - 1);
            SetStatusMessage($"Added {GetDisplayModeNameForSnipKey(region.SnipKey)} '{label}' on page {region.Page}.");
        }

        /// <summary>
        /// Asks for confirmation, then removes the selected regions from the highest index down, so
        /// each removal leaves the lower indexes valid; selecting rows 1 and 3 removes 3 and then
        /// 1.
        /// </summary>
        private void RemoveRegionButton_Click(object sender, EventArgs e)
        {
            if (_regionList.SelectedItems.Count == 0)
            {
                return;
            }

            var deleteResult = MessageBox.Show(
                text: "Do you want to delete these extractions?",
                caption: "Delete Extractions",
                buttons: MessageBoxButtons.YesNo,
                icon: MessageBoxIcon.Warning);

            if (deleteResult != DialogResult.Yes)
            {
                return;
            }

            var indices = _regionList.SelectedIndices.Cast<int>().OrderByDescending(i => i).ToList();
            foreach (var idx in indices)
            {
                if (idx >= 0 && idx < _regions.Count)
                {
                    _regions.RemoveAt(idx);
                }
            }
            RefreshRegionList();
        }

        /// <summary>
        /// Rebuilds the list from _regions and selects the same indexes again. It then resets the
        /// results columns to the current regions while no results are held, clears results when
        /// no regions remain, and redraws overlays.
        /// </summary>
        private void RefreshRegionList()
        {
            if (_regionList == null)
            {
                return;
            }

            // Selected indexes are captured before the items are cleared and reapplied by position
            // afterwards, so after a deletion they select whatever rows now sit at those
            // positions.
            var previouslySelectedIndices = _regionList.SelectedIndices.Cast<int>().ToList();
            _isRefreshingRegionList = true;
            try
            {
                _regionList.BeginUpdate();
                _regionList.Items.Clear();
                for (int i = 0; i < _regions.Count; i++)
                {
                    var region = _regions[i];
                    string label = string.IsNullOrWhiteSpace(region.Label) ? $"Extraction {i + 1}" : region.Label;
                    // The tooltip shows the fractions to three decimals, for example "0.100,
                    // 0.063, 0.200, 0.050".
                    string coords = $"{region.NormalizedRect.X:F3}, {region.NormalizedRect.Y:F3}, {region.NormalizedRect.Width:F3}, {region.NormalizedRect.Height:F3}";
                    string selectionMode = GetDisplayModeNameForSnipKey(region.SnipKey);
                    var item = new ListViewItem(label)
                    {
                        ToolTipText = $"Page {region.Page} | {selectionMode} | {coords}"
                    };
                    _regionList.Items.Add(item);
                }

                foreach (int selectedIndex in previouslySelectedIndices)
                {
                    if (selectedIndex >= 0 && selectedIndex < _regionList.Items.Count)
                    {
                        _regionList.Items[selectedIndex].Selected = true;
                    }
                }

                if (_regionList.SelectedItems.Count > 0)
                {
                    _regionList.SelectedItems[0].Focused = true;
                }
            }
            finally
            {
                _regionList.EndUpdate();
                _isRefreshingRegionList = false;
            }
            _removeRegionButton.Enabled = _regionList.SelectedItems.Count > 0;
            ResizeRegionListColumn();

            // The results columns follow the live regions only while no rows are held, or once no
            // region is left; rows already in _results keep the template they were built with.
            if (_results.Count == 0 || _regions.Count == 0)
            {
                SetResultsColumnTemplate(_regions);
            }

            if (_regions.Count == 0)
            {
                _results.Clear();
                _resultsView?.Items.Clear();
                if (_exportButton != null)
                {
                    _exportButton.Enabled = false;
                }

                if (_deleteRowsButton != null)
                {
                    _deleteRowsButton.Enabled = false;
                }
            }

            // Rows are re-rendered for the current column set, overlays are redrawn with the new
            // indexes, and the selected region's highlight is refreshed.
            RenderResults();
            RefreshRegionOverlaysForSelectedDocument();
            RefreshSelectedRegionPreviewFocusAfterLoad();
        }

        /// <summary>
        /// Columns come from the template, or from the live regions when the template is empty.
        /// Document and Page come first when enabled, then one column per region; AddResultRow
        /// builds cells in the same order. In per-document mode headers carry the region's page, as
        /// in "Total (Pg 2)".
        /// </summary>
        private void RefreshResultsColumns()
        {
            if (_resultsView == null)
            {
                return;
            }

            var sourceRegions = _resultsColumnTemplate != null && _resultsColumnTemplate.Count > 0
                ? _resultsColumnTemplate
                : _regions;

            _resultsView.BeginUpdate();
            _resultsView.HeaderStyle = IncludeHeader ? ColumnHeaderStyle.Nonclickable : ColumnHeaderStyle.None;
            _resultsView.Columns.Clear();

            if (IncludeDocumentColumn)
            {
                _resultsView.Columns.Add("Document", 200);
            }

            if (IncludePageColumn)
            {
                _resultsView.Columns.Add("Page", 70);
            }

            for (int i = 0; i < sourceRegions.Count; i++)
            {
                var region = sourceRegions[i];
                string regionLabel = string.IsNullOrWhiteSpace(region.Label) ? $"Extraction {i + 1}" : region.Label;
                string header = CurrentRepeatMode == RepeatMode.Document
                    ? $"{regionLabel} (Pg {region.Page})"
                    : regionLabel;
                _resultsView.Columns.Add(header, 160);
            }

            _resultsView.EndUpdate();
        }

        /// <summary>
        /// Row deletion stays disabled while an extraction is running.
        /// </summary>
        private void ResultsView_SelectedIndexChanged(object sender, EventArgs e)
        {
            _deleteRowsButton.Enabled = !_isExtracting && _resultsView.SelectedItems.Count > 0;
        }

        /// <summary>
        /// Each list item's Tag holds its ExtractionRow, so rows are removed from _results by
        /// reference and the view is rebuilt; this also works when a search filter hides some rows.
        /// </summary>
        private void DeleteRowsButton_Click(object sender, EventArgs e)
        {
            if (_resultsView.SelectedItems.Count == 0)
            {
                return;
            }

            var rowsToDelete = _resultsView.SelectedItems
                .Cast<ListViewItem>()
                .Select(item => item.Tag as ExtractionRow)
                .Where(row => row != null)
                .Distinct()
                .ToList();

            foreach (var row in rowsToDelete)
            {
                _results.Remove(row);
            }

            RenderResults();
            _exportButton.Enabled = _results.Count > 0;
            _deleteRowsButton.Enabled = false;
        }

        /// <summary>
        /// A blank search returns _results itself; otherwise the filter is evaluated lazily as
        /// RenderResults enumerates it. A row matches on its document name, its page number or any
        /// value.
        /// </summary>
        private IEnumerable<ExtractionRow> GetVisibleResults()
        {
            var search = _resultsSearchBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(search))
            {
                return _results;
            }

            return _results.Where(row =>
            {
                if (MatchesSearch(row.Document, search))
                {
                    return true;
                }

                if (row.Page.HasValue && MatchesSearch(row.Page.Value.ToString(), search))
                {
                    return true;
                }

                return row.Values.Any(value => MatchesSearch(value, search));
            });
        }

        /// <summary>
        /// Tries a case-insensitive substring match first, then the same with all whitespace
        /// removed from both sides. "1 234,50" does not contain "1234", but "1234,50" does, so the
        /// second check matches.
        /// </summary>
        private static bool MatchesSearch(string candidate, string search)
        {
            if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(search))
            {
                return false;
            }

            if (candidate.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var normalizedCandidate = NormalizeSearchValue(candidate);
            var normalizedSearch = NormalizeSearchValue(search);
            if (normalizedCandidate.Length == 0 || normalizedSearch.Length == 0)
            {
                return false;
            }

            return normalizedCandidate.IndexOf(normalizedSearch, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string NormalizeSearchValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Ignore whitespace differences so searches match the underlying
            // extracted token even when the layout differs.
            return new string(value.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }

        /// <summary>
        /// Clears and re-adds every visible row inside one BeginUpdate; AddResultRow runs inline
        /// here because the rendering already happens on the UI thread.
        /// </summary>
        private void RenderResults()
        {
            void renderAction()
            {
                if (_resultsView == null)
                {
                    return;
                }

                _resultsView.BeginUpdate();
                _resultsView.Items.Clear();
                foreach (var row in GetVisibleResults())
                {
                    AddResultRow(row);
                }
                _resultsView.EndUpdate();
            }

            SafeUI(renderAction);
        }

        /// <summary>
        /// A null or blank message leaves the status text unchanged, because SetStatusMessage
        /// ignores blanks.
        /// </summary>
        private void ClearResultsPreview(string statusMessage = null)
        {
            _results.Clear();
            if (_resultsView != null)
            {
                _resultsView.Items.Clear();
            }
            if (_exportButton != null)
            {
                _exportButton.Enabled = false;
            }
            if (_deleteRowsButton != null)
            {
                _deleteRowsButton.Enabled = false;
            }
            SetStatusMessage(statusMessage);
        }

        private void SetStatusMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            if (_resultsStatusLabel != null)
            {
                _resultsStatusLabel.Text = message;
            }
        }

        private static void LogMultiDoc(string message)
        {
        }

        /// <summary>
        /// Line breaks become spaces and long values are cut: a 50-character value returns its
        /// first 40 characters plus an ellipsis; null or empty returns "&lt;empty&gt;".
        /// </summary>
        private static string PreviewValue(string value, int maxLen = 40)
        {
            if (string.IsNullOrEmpty(value)) return "<empty>";
            string s = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= maxLen ? s : s.Substring(0, maxLen) + "…";
        }

        private static string DescribeRect(Rectangle rect)
            => $"x={rect.X},y={rect.Y},w={rect.Width},h={rect.Height}";

        /// <summary>
        /// Returns an A1-style address without dollar signs, or "&lt;null&gt;" or "&lt;error&gt;"
        /// instead of throwing.
        /// </summary>
        private static string TryGetCellAddress(ExcelRange cell)
        {
            if (cell == null) return "<null>";
            try { return cell.get_Address(false, false) ?? "<empty>"; }
            catch { return "<error>"; }
        }

        /// <summary>
        /// Busy shows a moving marquee; idle stops the animation before switching back to blocks,
        /// resets the value and hides the bar.
        /// </summary>
        private static void SetProgressState(ProgressBar progressBar, bool isProcessing)
        {
            if (progressBar == null) return;

            if (isProcessing)
            {
                progressBar.Visible = true;
                progressBar.Style = ProgressBarStyle.Marquee;
                progressBar.MarqueeAnimationSpeed = 20;
            }
            else
            {
                progressBar.MarqueeAnimationSpeed = 0;
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = 0;
                progressBar.Visible = false;
            }
        }

        /// <summary>
        /// After updating the bar and the message, the parent and the form are laid out and
        /// repainted at once, so the new status is visible before the next awaited step takes the
        /// UI thread again.
        /// </summary>
        private void SetProcessingState(bool isProcessing, string message = null)
        {
            SafeUI(() =>
            {
                if (_processingProgress != null)
                {
                    SetProgressState(_processingProgress, isProcessing);
                }

                if (!string.IsNullOrEmpty(message))
                {
                    SetStatusMessage(message);
                }

                try
                {
                    _processingProgress?.Parent?.PerformLayout();
                    _processingProgress?.Parent?.Refresh();
                    Refresh();
                    Update();
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Disables every input that could change documents, regions or columns during a run; the
        /// Extract, Export, Cancel and Delete rows buttons are set by ExtractButton_Click itself.
        /// Delete region comes back only when a region row is selected.
        /// </summary>
        private void SetExtractionUiBusy(bool isBusy)
        {
            void applyBusyState()
            {
                bool enableInputs = !isBusy;

                if (_documentCombo != null) _documentCombo.Enabled = enableInputs;
                if (_pageSelector != null) _pageSelector.Enabled = enableInputs;
                if (_repeatDocumentRadio != null) _repeatDocumentRadio.Enabled = enableInputs;
                if (_repeatPageRadio != null) _repeatPageRadio.Enabled = enableInputs;
                if (_regionName != null) _regionName.Enabled = enableInputs;
                if (_regionList != null) _regionList.Enabled = enableInputs;
                if (_removeRegionButton != null)
                {
                    _removeRegionButton.Enabled = enableInputs && _regionList != null && _regionList.SelectedItems.Count > 0;
                }
                if (_textCutModeButton != null) _textCutModeButton.Enabled = enableInputs;
                if (_sumCutModeButton != null) _sumCutModeButton.Enabled = enableInputs;
                if (_documentFilterList != null) _documentFilterList.Enabled = enableInputs;
                if (_addDocumentsButton != null) _addDocumentsButton.Enabled = enableInputs;

                if (_includeHeaderCheck != null) _includeHeaderCheck.Enabled = enableInputs;
                if (_includeDocumentColumnCheck != null) _includeDocumentColumnCheck.Enabled = enableInputs;
                if (_includePageColumnCheck != null) _includePageColumnCheck.Enabled = enableInputs;

                if (_resultsSearchBox != null) _resultsSearchBox.Enabled = enableInputs;

                if (_embeddedViewer != null && !_embeddedViewer.IsDisposed)
                {
                    _embeddedViewer.Enabled = enableInputs;
                }
            }

            SafeUI(applyBusyState);
        }

        /// <summary>
        /// Snapshots the regions as the column template, clears earlier results and runs each
        /// checked document in turn. Rows are appended to _results and the view as each document
        /// finishes, so a cancelled run keeps the rows gathered so far.
        /// </summary>
        private async void ExtractButton_Click(object sender, EventArgs e)
        {
            if (_isExtracting)
            {
                return;
            }

            // The cloned regions fix the columns and region geometry for the whole run,
            // independent of later edits to _regions.
            var templateRegions = CloneRegions(_regions);
            if (templateRegions.Count == 0)
            {
                MessageBox.Show("Add at least one extraction region before running the extractor.", "Multi-Doc Extract", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var targetDocuments = GetTargetDocuments();
            if (targetDocuments.Count == 0)
            {
                MessageBox.Show("Select at least one document in the \"Documents to include\" panel.", "Multi-Doc Extract", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _isExtracting = true;
            // A fresh source for each run; the finally block disposes it.
            var runCancellation = new CancellationTokenSource();
            _cts = runCancellation;
            var token = runCancellation.Token;

            _extractButton.Enabled = false;
            _exportButton.Enabled = false;
            _cancelButton.Enabled = true;
            _deleteRowsButton.Enabled = false;
            SetExtractionUiBusy(true);
            _results.Clear();
            _resultsView.Items.Clear();
            SetResultsColumnTemplate(templateRegions);
            SetProcessingState(true, "Processing documents...");

            // Yields so the busy state and status message are painted before the first document
            // starts.
            await Task.Yield();

            // Read once, so the whole run uses one repeat mode.
            var repeatMode = CurrentRepeatMode;

            int processed = 0;
            string completionMessage = null;
            try
            {
                foreach (var doc in targetDocuments)
                {
                    token.ThrowIfCancellationRequested();

                    if (doc != null)
                    {
                        string docDisplayName = string.IsNullOrWhiteSpace(doc.DisplayName) ? doc?.OriginalPath : doc.DisplayName;
                        if (!string.IsNullOrWhiteSpace(docDisplayName))
                        {
                            SetProcessingState(true, $"Processing {docDisplayName}...");
                            await Task.Yield();
                        }

                        // The document runs on a thread-pool task, off the UI thread. Awaiting
                        // through AwaitWithCancellationAsync lets Cancel end the wait at once, and
                        // ConfigureAwait(true) brings the loop back to the UI thread to add rows.
                        var docRows = await AwaitWithCancellationAsync(
                            Task.Run(() => ExtractRowsForDocumentAsync(doc, templateRegions, null, repeatMode, token), token),
                            token).ConfigureAwait(true);
                        token.ThrowIfCancellationRequested();
                        foreach (var row in docRows)
                        {
                            _results.Add(row);
                            AddResultRow(row);
                            // Counts rows, not documents; zero rows gives the "No data extracted."
                            // message.
                            processed++;
                        }
                    }
                }
                completionMessage = processed > 0
                    ? $"Extraction completed for {_results.Count} row(s)."
                    : "No data extracted.";
            }
            catch (OperationCanceledException)
            {
                completionMessage = "Extraction cancelled.";
            }
            catch (Exception ex)
            {
                completionMessage = "Extraction failed.";
                MessageBox.Show($"Extraction failed: {ex.Message}", "Multi-Doc Extract", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _isExtracting = false;
                // Clears _cts only when it still refers to this run's source, and disposes the
                // source after that.
                if (ReferenceEquals(_cts, runCancellation))
                {
                    _cts = null;
                }

                runCancellation.Dispose();

                // The UI is restored on every exit path: success, cancel or error; Export is
                // enabled only when rows exist.
                SafeUI(() =>
                {
                    SetExtractionUiBusy(false);
                    _extractButton.Enabled = true;
                    _exportButton.Enabled = _results.Count > 0;
                    _cancelButton.Enabled = false;
                    _deleteRowsButton.Enabled = _resultsView.SelectedItems.Count > 0 && _results.Count > 0;
                    SetProcessingState(false, completionMessage ?? "Ready.");
                });
            }
        }


        /// <summary>
        /// Races the task against an infinite delay tied to the token. If the token fires first,
        /// OperationCanceledException is thrown and the task is no longer awaited; otherwise the
        /// task's result or exception comes through the final await.
        /// </summary>
        private static async Task<T> AwaitWithCancellationAsync<T>(Task<T> task, CancellationToken cancellationToken)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            // A token that can never be cancelled needs no race, so the task is awaited directly.
            if (!cancellationToken.CanBeCanceled)
            {
                return await task.ConfigureAwait(true);
            }

            var cancellationTask = Task.Delay(Timeout.Infinite, cancellationToken);
            var completedTask = await Task.WhenAny(task, cancellationTask).ConfigureAwait(true);
            if (!ReferenceEquals(completedTask, task))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            return await task.ConfigureAwait(true);
        }

        /// <summary>
        /// Loads the document's OCR and embedded text first, ignoring failures other than
        /// cancellation, then builds the rows. ExtractButton_Click passes null docRegions, so the
        /// template regions are used.
        /// </summary>
        private async Task<List<ExtractionRow>> ExtractRowsForDocumentAsync(
            DocumentEntry doc,
            List<MultiDocExtractRegion> templateRegions,
            List<MultiDocExtractRegion> docRegions,
            RepeatMode repeatMode,
            CancellationToken token)
        {
            var rows = new List<ExtractionRow>();
            if (doc != null)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    await _documentManager.EnsureOcrDataLoadedAsync(doc, false, false, null, true).ConfigureAwait(true);
                    _documentManager.TryEnsureEmbeddedText(doc);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }
            }

            var regionsForDoc = docRegions != null && docRegions.Count > 0 ? docRegions : templateRegions;

            if (regionsForDoc == null || regionsForDoc.Count == 0)
            {
                return rows;
            }

            // Per-page mode reads every region on every page from 1 to PageCount, because the
            // forced page overrides each region's own page; a region drawn on page 2 is read at
            // the same place on each page.
            if (repeatMode == RepeatMode.Page)
            {
                for (int pageIndex = 1; pageIndex <= doc.PageCount; pageIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var row = await ExtractSingleRowAsync(doc, pageIndex, null, templateRegions, docRegions, token).ConfigureAwait(true);
                    if (row != null)
                    {
                        row.Page = pageIndex;
                        rows.Add(row);
                    }
                }
            }
            else
            {
                // Per-document mode builds one row in which each region reads its own page.
                token.ThrowIfCancellationRequested();
                var row = await ExtractSingleRowAsync(doc, null, null, templateRegions, docRegions, token).ConfigureAwait(true);
                if (row != null)
                {
                    row.Page = null;
                    rows.Add(row);
                }
            }

            return rows;
        }

        /// <summary>
        /// Picks the regions of one page; when none is on that page, it uses the regions on the
        /// first region's page. Each is scaled to the page size and dropped at 2 pixels or less, so
        /// 0.1 by 0.05 on a 1000 by 1000 page becomes a 100 by 50 rectangle.
        /// </summary>
        private List<Rectangle> BuildBaseRectsForPage(Size pageSize, int pageIndex, List<MultiDocExtractRegion> templateRegions, List<MultiDocExtractRegion> docRegions)
        {
            var regionsForDoc = docRegions != null && docRegions.Count > 0 ? docRegions : templateRegions;
            if (regionsForDoc == null)
            {
                regionsForDoc = new List<MultiDocExtractRegion>();
            }

            var pageRegions = regionsForDoc.Where(r => r.Page == pageIndex).ToList();
            if (pageRegions.Count == 0)
            {
                int fallbackPage = regionsForDoc.FirstOrDefault()?.Page ?? pageIndex;
                pageRegions = regionsForDoc.Where(r => r.Page == fallbackPage).ToList();
            }

            var results = new List<Rectangle>();
            foreach (var region in pageRegions)
            {
                var regionRect = DenormalizeRect(region.NormalizedRect, pageSize);
                var r = Rectangle.Round(regionRect);
                if (r.Width <= 2 || r.Height <= 2)
                {
                    continue;
                }

                results.Add(r);
            }

            return results;
        }

        /// <summary>
        /// Heights 10, 30 and 20 sort to 10, 20, 30 and give 20; four heights 10, 20, 30 and 40
        /// give (20 + 30) / 2 = 25; an empty list gives 0.
        /// </summary>
        private static float GetMedianHeight(List<Rectangle> rects)
        {
            if (rects == null || rects.Count == 0)
            {
                return 0f;
            }

            var heights = rects.Select(r => (float)r.Height).OrderBy(h => h).ToList();
            int mid = heights.Count / 2;
            return heights.Count % 2 == 0
                ? (heights[mid - 1] + heights[mid]) / 2f
                : heights[mid];
        }

        /// <summary>
        /// A page counts as loaded when its OCR data has at least one text element.
        /// </summary>
        private static bool HasLoadedPageData(DocumentEntry doc, int pageIndex)
        {
            var ocrData = doc?.GetOcrData(pageIndex);
            return ocrData?.TextElements != null && ocrData.TextElements.Count > 0;
        }

        /// <summary>
        /// hasLoadedPageData reports whether the page has any OCR data at all; the return value
        /// reports whether the region's text is usable. Text with detected word spacing, or text
        /// that does not look like words run together, is accepted; otherwise the page is marked
        /// and acceptMissingSpaces decides.
        /// </summary>
        private static bool TryGetLoadedPageText(
            DocumentEntry doc,
            int pageIndex,
            Rectangle rect,
            out string value,
            out bool hasLoadedPageData,
            bool acceptMissingSpaces = false)
        {
            value = string.Empty;
            hasLoadedPageData = HasLoadedPageData(doc, pageIndex);
            if (!hasLoadedPageData)
            {
                return false;
            }

            var result = EmbeddedTextExtractor.ExtractText(doc, pageIndex, rect, true);
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
            {
                return false;
            }

            value = result.Text.Trim();
            if (value.Length == 0)
            {
                return false;
            }

            if (result.HasWordSpacing || !EmbeddedTextExtractor.LooksLikeMissingSpaces(value))
            {
                return true;
            }

            // Mark this page as missing word gaps; the caller decides via
            // acceptMissingSpaces whether the loaded value is still used.
            doc.MarkPageWordGapsReliable(pageIndex, false);

            return acceptMissingSpaces;
        }

        /// <summary>
        /// A row is meaningful when at least one value is non-blank and not one of the three
        /// placeholders checked in IsMeaningfulValue.
        /// </summary>
        private static bool IsMeaningfulRow(ExtractionRow row)
            => row?.Values != null && row.Values.Any(IsMeaningfulValue);

        private static bool IsMeaningfulValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            // Only these three placeholders are treated as empty, compared after trimming and
            // ignoring case.
            return !string.Equals(normalized, "[Not processed]", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized, "[Invalid region]", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized, "[No text]", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds one row with a value per template column, each starting as "[Not processed]". For
        /// each region: pick its page, render the page, scale the rectangle, then take loaded page
        /// text or, for non-PDF documents, OCR a crop. Failures become bracketed placeholders in
        /// the value, not exceptions, except cancellation.
        /// </summary>
        private async Task<ExtractionRow> ExtractSingleRowAsync(
            DocumentEntry doc,
            int? forcedPage,
            List<Rectangle> rectOverrides,
            List<MultiDocExtractRegion> templateRegions,
            List<MultiDocExtractRegion> docRegions = null,
            CancellationToken token = default,
            bool preferLoadedPageDataOnly = false)
        {
            var regionsForDoc = docRegions != null && docRegions.Count > 0 ? docRegions : templateRegions;
            if (regionsForDoc == null || regionsForDoc.Count == 0)
            {
                return null;
            }

            // A forced page outside the document gives no row at all; the caller skips null rows.
            if (forcedPage.HasValue && (forcedPage.Value < 1 || forcedPage.Value > doc.PageCount))
            {
                return null;
            }

            var row = new ExtractionRow
            {
                Document = string.IsNullOrWhiteSpace(doc.DisplayName) ? doc.OriginalPath : doc.DisplayName,
                DocumentKey = GetDocumentKey(doc)
            };

            // Pre-filling all three lists makes every column index valid before any region is
            // processed.
            for (int i = 0; i < templateRegions.Count; i++)
            {
                row.Values.Add("[Not processed]");
                row.ValuePages.Add(null);
                row.ValueRects.Add(null);
            }

            for (int regionIndex = 0; regionIndex < templateRegions.Count; regionIndex++)
            {
                var templateRegion = templateRegions[regionIndex];
                MultiDocExtractRegion region = null;

                // With docRegions null, regionsForDoc is the template, so this takes the template
                // region at the same index.
                if (regionsForDoc != null && regionIndex < regionsForDoc.Count)
                {
                    region = regionsForDoc[regionIndex];
                }
                else if (regionsForDoc != null)
                {
                    // Used only when the document has fewer overrides than columns: match by label
                    // and page, then by label alone, then fall back to the template region.
                    region = regionsForDoc.FirstOrDefault(r =>
                        string.Equals(r.Label, templateRegion.Label, StringComparison.OrdinalIgnoreCase) &&
                        r.Page == templateRegion.Page)
                        ?? regionsForDoc.FirstOrDefault(r =>
                            string.Equals(r.Label, templateRegion.Label, StringComparison.OrdinalIgnoreCase));
                }

                if (region == null)
                {
                    region = templateRegion;
                }

                // A forced page wins in per-page mode; otherwise the region's own page is read.
                int targetPage = forcedPage ?? region.Page;
                if (targetPage < 1 || targetPage > doc.PageCount)
                {
                    row.Values[regionIndex] = "[Page missing]";
                    LogMultiDoc($"extract skip doc='{row.Document}' region[{regionIndex}]='{region.Label}' " +
                                $"page={targetPage} (docPages={doc.PageCount}): page missing");
                    continue;
                }

                // The page is recorded before rendering, so a render failure leaves a page but no
                // rectangle, and TryResolveSourceRegionForCell then refuses a link.
                row.ValuePages[regionIndex] = targetPage;

                token.ThrowIfCancellationRequested();
                var fullBitmap = _documentManager.GetOrRenderPage(doc, targetPage);
                if (fullBitmap == null)
                {
                    row.Values[regionIndex] = "[Render error]";
                    LogMultiDoc($"extract skip doc='{row.Document}' region[{regionIndex}]='{region.Label}' " +
                                $"page={targetPage}: render returned null");
                    continue;
                }

                RectangleF denormalizedRectF;
                if (rectOverrides != null && regionIndex < rectOverrides.Count)
                {
                    denormalizedRectF = rectOverrides[regionIndex];
                }
                else
                {
                    denormalizedRectF = DenormalizeRect(region.NormalizedRect, fullBitmap.Size);
                }
                // Regions of 2 pixels or less in either direction are treated as invalid, matching
                // the overlay and link thresholds.
                if (denormalizedRectF.Width <= 2 || denormalizedRectF.Height <= 2)
                {
                    row.Values[regionIndex] = "[Invalid region]";
                    LogMultiDoc($"extract skip doc='{row.Document}' region[{regionIndex}]='{region.Label}' " +
                                $"page={targetPage} bmp={fullBitmap.Width}x{fullBitmap.Height} " +
                                $"norm=({region.NormalizedRect.X:0.###},{region.NormalizedRect.Y:0.###}," +
                                $"{region.NormalizedRect.Width:0.###},{region.NormalizedRect.Height:0.###}): " +
                                "invalid rect");
                    continue;
                }

                var denormalizedRect = Rectangle.Round(denormalizedRectF);
                row.ValueRects[regionIndex] = denormalizedRect;
                LogMultiDoc($"extract geometry doc='{row.Document}' region[{regionIndex}]='{region.Label}' " +
                            $"page={targetPage} {DescribeRect(denormalizedRect)} bmp={fullBitmap.Width}x{fullBitmap.Height}");
                string regionEndpoint = string.IsNullOrWhiteSpace(region.Endpoint)
                    ? GetEndpointForSnipKey(region.SnipKey)
                    : region.Endpoint;

                // Constant true, so the loaded-text branches below are always considered first.
                const bool useEmbeddedText = true;
                bool isRegionSumMode = IsRegionSumMode(region);
                // For PDFs, text that looks like words run together is still accepted.
                bool acceptMissingSpaces = doc != null && doc.IsPdf;

                // The return value means usable text for this region; hasLoadedPageDataForPage
                // only means the page has OCR data.
                bool hasLoadedPageData = TryGetLoadedPageText(
                    doc,
                    targetPage,
                    denormalizedRect,
                    out var loadedPageText,
                    out var hasLoadedPageDataForPage,
                    acceptMissingSpaces);

                if (useEmbeddedText && hasLoadedPageData)
                {
                    row.Values[regionIndex] = NormalizeExtractedValueForRegion(loadedPageText, isRegionSumMode);
                    LogMultiDoc($"extract value doc='{row.Document}' region[{regionIndex}] via=loaded-confident " +
                                $"value='{PreviewValue(row.Values[regionIndex])}'");
                }
                else if (useEmbeddedText && preferLoadedPageDataOnly && hasLoadedPageDataForPage)
                {
                    row.Values[regionIndex] = NormalizeExtractedValueForRegion(loadedPageText, isRegionSumMode);
                    LogMultiDoc($"extract value doc='{row.Document}' region[{regionIndex}] via=loaded-only " +
                                $"value='{PreviewValue(row.Values[regionIndex])}'");
                }
                else if (doc != null && doc.IsPdf)
                {
                    // For PDFs, a region without loaded page text is reported as [No text].
                    row.Values[regionIndex] = "[No text]";
                    LogMultiDoc($"extract value doc='{row.Document}' region[{regionIndex}] via=pdf-no-ocr " +
                                $"page={targetPage} hasLoadedPageData={hasLoadedPageDataForPage}");
                }
                else
                {
                    try
                    {
                        // The crop is disposed after the OCR call; the temp PNG is deleted in the
                        // finally block even when the call throws.
                        using var cropped = CropBitmap(fullBitmap, denormalizedRect);
                        var tempFile = SaveTempPng(cropped);
                        string ocrText;
                        try
                        {
                            ocrText = await _ocrWorker.SendAsync(tempFile, regionEndpoint).ConfigureAwait(true);
                        }
                        finally
                        {
                            TryDeleteTemp(tempFile);
                        }

                        var normalizedOcrValue = NormalizeExtractedValueForRegion(ocrText, isRegionSumMode);
                        row.Values[regionIndex] = normalizedOcrValue;
                        LogMultiDoc($"extract value doc='{row.Document}' region[{regionIndex}] via=ocr endpoint='{regionEndpoint}' " +
                                    $"value='{PreviewValue(normalizedOcrValue)}'");
                    }
                    catch (Exception ex)
                    {
                        row.Values[regionIndex] = "[Error]";
                        LogMultiDoc($"extract error doc='{row.Document}' region[{regionIndex}]='{region.Label}' " +
                                    $"page={targetPage}: {ex.Message}");
                    }
                }
            }

            return row;
        }

        /// <summary>
        /// Cells follow RefreshResultsColumns: Document, Page, then one value per template column,
        /// with missing values as empty strings. The Tag keeps the row for deletion.
        /// </summary>
        private void AddResultRow(ExtractionRow row)
        {
            if (row == null)
            {
                return;
            }

            SafeUI(() =>
            {
                if (_resultsView == null)
                {
                    return;
                }

                var sourceRegions = _resultsColumnTemplate != null && _resultsColumnTemplate.Count > 0
                    ? _resultsColumnTemplate
                    : _regions;

                var cells = new List<string>();
                if (IncludeDocumentColumn)
                {
                    cells.Add(row.Document ?? string.Empty);
                }

                if (IncludePageColumn)
                {
                    cells.Add(row.Page?.ToString() ?? string.Empty);
                }

                for (int i = 0; i < sourceRegions.Count; i++)
                {
                    string value = row.Values != null && i < row.Values.Count ? row.Values[i] : string.Empty;
                    cells.Add(value ?? string.Empty);
                }

                var item = new ListViewItem(cells.ToArray())
                {
                    Tag = row
                };
                _resultsView.Items.Add(item);
            });
        }

        /// <summary>
        /// Anchors the block at Excel's active cell and asks before overwriting. It clears prior
        /// links in the block, writes headers and rows, then links each real value to its source
        /// rectangle. The form closes after a successful export.
        /// </summary>
        private void ExportButton_Click(object sender, EventArgs e)
        {
            if (_results.Count == 0)
            {
                return;
            }

            // Columns follow the same template as the preview, so the export matches the headers
            // the user saw.
            var columnsSource = _resultsColumnTemplate != null && _resultsColumnTemplate.Count > 0
                ? _resultsColumnTemplate
                : _regions;
            if (columnsSource.Count == 0)
            {
                return;
            }

            var app = Globals.ThisAddIn?.Application;
            var selection = app?.ActiveCell;
            if (selection == null)
            {
                MessageBox.Show("Select a starting cell in Excel before exporting.", "Multi-Doc Extract", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // With both optional columns on, values start at offset 2. Three regions and five rows
            // with a header give a block of 6 rows by 5 columns.
            int columnOffset = 0;
            if (IncludeDocumentColumn) columnOffset++;
            if (IncludePageColumn) columnOffset++;

            int totalColumns = columnOffset + columnsSource.Count;
            int totalRows = (IncludeHeader ? 1 : 0) + _results.Count;
            // A false answer from the confirmation stops the export before anything is written.
            if (!ExcelService.ConfirmRectangleOverwriteIfNeeded(selection, totalRows, totalColumns, "multi-document extract results"))
            {
                return;
            }

            try
            {
                ExcelWorksheet worksheet = selection.Worksheet;
                if (worksheet == null)
                {
                    return;
                }

                int startRow = selection.Row;
                int startCol = selection.Column;

                string sheetName = null;
                try { sheetName = worksheet.Name; } catch { sheetName = "<unknown>"; }
                LogMultiDoc($"export start sheet='{sheetName}' anchor=R{startRow}C{startCol} " +
                            $"rows={totalRows} cols={totalColumns} results={_results.Count} " +
                            $"regions={columnsSource.Count} includeDoc={IncludeDocumentColumn} " +
                            $"includePage={IncludePageColumn} includeHeader={IncludeHeader} " +
                            $"repeat={CurrentRepeatMode}");

                // Old links, fills and linked highlights are removed from the whole block first,
                // so cells that get no new link do not keep a stale one.
                int clearedExisting = ClearExportDestinationCellLinks(worksheet, startRow, startCol, totalRows, totalColumns);
                LogMultiDoc($"export cleared {clearedExisting} prior cell link(s) in destination block");

                int excelRow = 0;
                int linkedExports = 0;
                int skippedBadValue = 0;
                int skippedNoHighlight = 0;
                var excelService = new ExcelService();
                // Offsets are 0-based from the anchor cell.
                ExcelRange Cell(int rowOff, int colOff)
                    => worksheet.Cells[startRow + rowOff, startCol + colOff] as ExcelRange;

                if (IncludeHeader)
                {
                    int colPos = 0;
                    if (IncludeDocumentColumn)
                    {
                        var header = Cell(excelRow, colPos);
                        if (header != null) header.Value2 = "Document";
                        colPos++;
                    }

                    if (IncludePageColumn)
                    {
                        var header = Cell(excelRow, colPos);
                        if (header != null) header.Value2 = "Page";
                        colPos++;
                    }

                    for (int i = 0; i < columnsSource.Count; i++)
                    {
                        string regionLabel = string.IsNullOrWhiteSpace(columnsSource[i].Label) ? $"Extraction {i + 1}" : columnsSource[i].Label;
                        // Headers use the repeat mode at export time; changing the mode clears the
                        // results, so it matches the mode the rows were built with.
                        string header = CurrentRepeatMode == RepeatMode.Document
                            ? $"{regionLabel} (Pg {columnsSource[i].Page})"
                            : regionLabel;
                        var headerCell = Cell(excelRow, colPos);
                        if (headerCell != null) headerCell.Value2 = header;
                        colPos++;
                    }

                    excelRow++;
                }

                foreach (var row in _results)
                {
                    int colPos = 0;
                    if (IncludeDocumentColumn)
                    {
                        // The Document column is always at offset 0 when enabled, since it comes
                        // first.
                        var cell = Cell(excelRow, 0);
                        if (cell != null) cell.Value2 = row.Document;
                        colPos++;
                    }

                    if (IncludePageColumn)
                    {
                        var cell = Cell(excelRow, colPos);
                        // In per-document mode Page is null and the cell is written as empty.
                        if (cell != null) cell.Value2 = row.Page.HasValue ? (object)row.Page.Value : null;
                        colPos++;
                    }

                    int valueStartOffset = columnOffset;
                    for (int i = 0; i < columnsSource.Count; i++)
                    {
                        var cell = Cell(excelRow, valueStartOffset + i);
                        if (cell == null)
                        {
                            continue;
                        }

                        string cellValue = row.Values != null && i < row.Values.Count ? row.Values[i] : string.Empty;
                        bool isSumMode = IsRegionSumMode(columnsSource[i]);
                        var snipColor = GetColorForRegion(columnsSource[i]);
                        // A sum value starting with "=" is written as a formula; if Excel rejects
                        // it, the text is written as a plain value instead.
                        if (isSumMode && LooksLikeExcelFormula(cellValue))
                        {
                            try
                            {
                                cell.Formula = cellValue;
                            }
                            catch
                            {
                                ExcelService.WriteSnipValue(cell, cellValue);
                            }
                        }
                        else
                        {
                            ExcelService.WriteSnipValue(cell, cellValue);
                        }

                        // Color the worksheet cell background to match the snip-type
                        // color used on the source document.
                        try
                        {
                            excelService.ApplySnipCellColor(cell, snipColor);
                        }
                        catch
                        {
                        }

                        string exportCellAddress = TryGetCellAddress(cell);
                        string snipLabel = string.IsNullOrWhiteSpace(columnsSource[i].Label) ? $"region{i}" : columnsSource[i].Label;

                        // Never create a Go-to-Highlight link to an empty cell or
                        // one holding a bracketed placeholder such as
                        // "[Not processed]" / "[No text]" / "[Page missing]".
                        if (!ShouldLinkExportValue(cellValue))
                        {
                            // Placeholders and blanks are counted as skipped and get no link; the
                            // value and fill written above stay.
                            skippedBadValue++;
                            LogMultiDoc($"export skip-link cell={exportCellAddress} doc='{row.Document}' " +
                                        $"region[{i}]='{snipLabel}' reason=bad-value value='{PreviewValue(cellValue)}'");
                            continue;
                        }

                        // A link needs the source document, the recorded page and rectangle, and a
                        // sheet and cell address; the detail string names the first missing part.
                        if (TryLinkExportCellToHighlight(cell, row, i, columnsSource, snipColor, out var linkDetail))
                        {
                            linkedExports++;
                            LogMultiDoc($"export linked cell={exportCellAddress} doc='{row.Document}' " +
                                        $"region[{i}]='{snipLabel}' {linkDetail} value='{PreviewValue(cellValue)}'");
                        }
                        else
                        {
                            skippedNoHighlight++;
                            LogMultiDoc($"export skip-link cell={exportCellAddress} doc='{row.Document}' " +
                                        $"region[{i}]='{snipLabel}' reason={linkDetail} value='{PreviewValue(cellValue)}'");
                        }
                    }

                    excelRow++;
                }

                // Repaint the viewers so the new export links are immediately visible.
                try { _viewer?.Invalidate(); } catch { }
                try { _embeddedViewer?.Invalidate(); } catch { }

                LogMultiDoc($"export done linked={linkedExports} skippedBadValue={skippedBadValue} " +
                            $"skippedLink={skippedNoHighlight} clearedPrior={clearedExisting}");

                SetStatusMessage(
                    $"Export complete: {linkedExports} Go-to-Highlight link(s), " +
                    $"{skippedBadValue + skippedNoHighlight} skipped. Details in Debug Output ([MultiDocExtract]).");

                MessageBox.Show("Results exported to the active worksheet.", "Multi-Doc Extract", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The form closes after a successful export; the results are not kept.
                if (!IsDisposed)
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Errors from Excel interop are shown to the user; cells already written before
                // the error stay written.
                LogMultiDoc($"export failed: {ex}");
                MessageBox.Show($"Failed to export: {ex.Message}", "Multi-Doc Extract", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clears prior export links, fill colors and linked source highlights from the
        /// destination block before writing a new export. Returns the number of removed links.
        /// </summary>
        private int ClearExportDestinationCellLinks(
            ExcelWorksheet worksheet,
            int startRow,
            int startCol,
            int rowCount,
            int columnCount)
        {
            if (worksheet == null || rowCount <= 0 || columnCount <= 0)
            {
                return 0;
            }

            // Workbook path and sheet name are read once; when Excel refuses, they stay null and
            // the highlight match treats them as empty.
            string workbookPath = null;
            string worksheetName = null;
            try
            {
                worksheetName = worksheet.Name;
                workbookPath = (worksheet.Parent as ExcelWorkbook)?.FullName;
            }
            catch
            {
            }

            int removedLinkCount = 0;
            for (int row = 0; row < rowCount; row++)
            {
                for (int col = 0; col < columnCount; col++)
                {
                    ExcelRange cell = null;
                    try
                    {
                        cell = worksheet.Cells[startRow + row, startCol + col] as ExcelRange;
                        if (cell == null)
                        {
                            continue;
                        }

                        // Existence is checked before removal, because only the check reports
                        // whether a link was there to count.
                        bool removedLink = CysaFenCellLinkService.Instance.TryGetByCell(cell, out _);
                        try
                        {
                            CysaFenCellLinkService.Instance.RemoveByCell(cell, true);
                        }
                        catch
                        {
                        }

                        // Also clear the cell fill color without disturbing
                        // values or formulas in this export block.
                        try
                        {
                            cell.Interior.ColorIndex = Excel.XlColorIndex.xlColorIndexNone;
                        }
                        catch
                        {
                        }

                        if (removedLink)
                        {
                            removedLinkCount++;
                        }

                        string cellAddress = null;
                        try
                        {
                            cellAddress = cell.get_Address(false, false);
                        }
                        catch
                        {
                        }

                        if (!string.IsNullOrWhiteSpace(cellAddress))
                        {
                            // Source-document highlights tied to this cell address are removed
                            // too, so re-exporting into the same block does not leave duplicates.
                            RemoveLinkedHighlightsForCell(workbookPath, worksheetName, cellAddress);
                        }
                    }
                    finally
                    {
                        if (cell != null)
                        {
                            // Each cell's COM reference is released as soon as the cell is done.
                            try { Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
            }

            return removedLinkCount;
        }

        /// <summary>
        /// True when the extracted cell value is a real, linkable reference. Empty
        /// strings and bracketed placeholders ("[Not processed]", "[No text]", etc.)
        /// must not produce a Go-to-Highlight link.
        /// </summary>
        private static bool ShouldLinkExportValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string v = value.Trim();
            // A value must both start with "[" and end with "]" to be skipped, so "[Error]" is
            // skipped while "[draft] total" is linked.
            if (v.StartsWith("[", StringComparison.Ordinal) && v.EndsWith("]", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Links an export cell to exactly the source region that produced its value,
        /// using the page and rectangle recorded during extraction.
        /// Returns false (with a readable <paramref name="detail"/>) when no
        /// safe link could be created.
        /// </summary>
        private bool TryLinkExportCellToHighlight(
            ExcelRange outputCell,
            ExtractionRow row,
            int regionIndex,
            List<MultiDocExtractRegion> columnsSource,
            Color snipColor,
            out string detail)
        {
            detail = "unknown";
            if (outputCell == null || row == null || columnsSource == null)
            {
                detail = "null-args";
                return false;
            }

            if (regionIndex < 0 || regionIndex >= columnsSource.Count)
            {
                detail = "bad-region-index";
                return false;
            }

            // The source document is looked up by key first, then by name or path; a document
            // without a highlight list cannot receive the link.
            var sourceDoc = ResolveSourceDocumentForRow(row);
            if (sourceDoc?.Highlights == null)
            {
                detail = $"no-source-doc key='{row.DocumentKey}' name='{row.Document}'";
                return false;
            }

            int page;
            Rectangle rect;
            if (!TryResolveSourceRegionForCell(row, regionIndex, out page, out rect))
            {
                bool hasPage = row.ValuePages != null && regionIndex < row.ValuePages.Count
                    && row.ValuePages[regionIndex].HasValue;
                bool hasRect = row.ValueRects != null && regionIndex < row.ValueRects.Count
                    && row.ValueRects[regionIndex].HasValue;
                detail = $"no-geometry hasPage={hasPage} hasRect={hasRect}" +
                         (hasPage ? $" page={row.ValuePages[regionIndex].Value}" : string.Empty) +
                         (hasRect ? $" {DescribeRect(row.ValueRects[regionIndex].Value)}" : string.Empty);
                return false;
            }

            string workbookPath = null;
            string worksheetName = null;
            string cellAddress = null;
            try
            {
                // The workbook path is allowed to be null, but a sheet name and a cell address are
                // required.
                var sheet = outputCell.Worksheet;
                worksheetName = sheet?.Name;
                workbookPath = (sheet?.Parent as Microsoft.Office.Interop.Excel.Workbook)?.FullName;
                cellAddress = outputCell.get_Address(false, false);
            }
            catch (Exception ex)
            {
                detail = $"cell-identity-failed: {ex.Message}";
                return false;
            }

            if (string.IsNullOrWhiteSpace(worksheetName) || string.IsNullOrWhiteSpace(cellAddress))
            {
                detail = "empty-sheet-or-address";
                return false;
            }

            // OriginalPath is stored in the link, or WorkingPath when OriginalPath is blank.
            string imagePath = !string.IsNullOrWhiteSpace(sourceDoc.OriginalPath)
                ? sourceDoc.OriginalPath
                : sourceDoc.WorkingPath;
            if (string.IsNullOrWhiteSpace(imagePath) || rect.Width <= 0 || rect.Height <= 0)
            {
                detail = $"bad-path-or-rect path='{imagePath}' {DescribeRect(rect)}";
                return false;
            }

            // Any highlight already tied to this exact cell is removed, so each cell ends with one
            // linked highlight.
            RemoveLinkedHighlightsForCell(workbookPath, worksheetName, cellAddress);

            bool region = IsRegionSumMode(columnsSource[regionIndex]);
            var highlight = new HighlightEntry
            {
                Page = Math.Max(1, page),
                Rect = rect,
                Color = snipColor.IsEmpty ? GetColorForRegion(columnsSource[regionIndex]) : snipColor,
                SnipEndpoint = ExportLinkedHighlightEndpoint,
                IsSumSnip = region,
                WorkbookPath = workbookPath,
                WorksheetName = worksheetName,
                CellAddress = cellAddress,
                IsSearchHighlight = false
            };

            // WriteSnipCellLink copies the stored SnipId onto the highlight; an empty SnipId
            // afterwards means the link was not stored.
            WriteSnipCellLink(outputCell, imagePath, highlight.Page, rect, highlight);

            if (string.IsNullOrWhiteSpace(highlight.SnipId))
            {
                detail = $"upsert-failed path='{imagePath}' page={highlight.Page} {DescribeRect(rect)}";
                return false;
            }

            // The highlight is added to the source document only after the link exists.
            sourceDoc.Highlights.Add(highlight);
            string snipType = region ? "sum" : "text";
            detail = $"snipId={highlight.SnipId} page={highlight.Page} {DescribeRect(rect)} color={snipType} " +
                     $"path='{Path.GetFileName(imagePath)}' sheet='{worksheetName}'";
            return true;
        }

        /// <summary>
        /// DocumentKey is matched first; otherwise the row's Document text is compared with each
        /// document's name, OriginalPath and WorkingPath, ignoring case.
        /// </summary>
        private DocumentEntry ResolveSourceDocumentForRow(ExtractionRow row)
        {
            if (row == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(row.DocumentKey))
            {
                var matchByKey = _documents.FirstOrDefault(d =>
                    string.Equals(GetDocumentKey(d), row.DocumentKey, StringComparison.OrdinalIgnoreCase));
                if (matchByKey != null)
                {
                    return matchByKey;
                }
            }

            return _documents.FirstOrDefault(d =>
                d != null &&
                (string.Equals(d.DisplayName, row.Document, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(d.OriginalPath, row.Document, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(d.WorkingPath, row.Document, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Both the page and the rectangle recorded at extraction must exist; the page must be
        /// positive and the rectangle larger than 2 pixels each way.
        /// </summary>
        private static bool TryResolveSourceRegionForCell(ExtractionRow row, int regionIndex, out int page, out Rectangle rect)
        {
            page = 1;
            rect = Rectangle.Empty;
            if (row == null || regionIndex < 0)
            {
                return false;
            }

            if (row.ValueRects == null || regionIndex >= row.ValueRects.Count ||
                !row.ValueRects[regionIndex].HasValue)
            {
                return false;
            }

            if (row.ValuePages == null || regionIndex >= row.ValuePages.Count ||
                !row.ValuePages[regionIndex].HasValue)
            {
                return false;
            }

            page = row.ValuePages[regionIndex].Value;
            rect = row.ValueRects[regionIndex].Value;
            return page > 0 && rect.Width > 2 && rect.Height > 2;
        }

        /// <summary>
        /// Removes the non-search highlights in every source document that are linked
        /// to the given workbook, worksheet and cell address.
        /// </summary>
        private void RemoveLinkedHighlightsForCell(string workbookPath, string worksheetName, string cellAddress)
        {
            // Nulls are compared as empty strings, so when the workbook path is unknown only
            // highlights without a workbook path match.
            string normalizedWorkbook = NormalizePathOrEmpty(workbookPath);
            string sheetName = worksheetName ?? string.Empty;
            string address = cellAddress ?? string.Empty;

            for (int i = 0; i < _documentManager.Count; i++)
            {
                var sourceDoc = _documentManager.GetDocument(i);
                if (sourceDoc?.Highlights == null || sourceDoc.Highlights.Count == 0)
                {
                    continue;
                }

                // Walks backwards so RemoveAt leaves the indexes still to be visited unchanged;
                // search highlights are always kept.
                for (int j = sourceDoc.Highlights.Count - 1; j >= 0; j--)
                {
                    var highlight = sourceDoc.Highlights[j];
                    if (highlight == null || highlight.IsSearchHighlight)
                    {
                        continue;
                    }

                    if (!string.Equals(
                        NormalizePathOrEmpty(highlight.WorkbookPath),
                        normalizedWorkbook,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!string.Equals(
                        highlight.WorksheetName ?? string.Empty,
                        sheetName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!string.Equals(
                        highlight.CellAddress ?? string.Empty,
                        address,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    sourceDoc.Highlights.RemoveAt(j);
                }
            }
        }

        /// <summary>
        /// Returns the full path, or the trimmed input when the path cannot be resolved, and an
        /// empty string for blank input.
        /// </summary>
        private static string NormalizePathOrEmpty(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Creates or updates the cell link for an export cell, reusing the SnipId already
        /// stored on the highlight or the cell so each export cell holds a single link,
        /// and copies the stored link's identifiers back onto the highlight.
        /// </summary>
        private static void WriteSnipCellLink(ExcelRange outputCell, string imagePath, int page, Rectangle rect, HighlightEntry highlight)
        {
            if (outputCell == null || highlight == null || string.IsNullOrWhiteSpace(imagePath) || rect.Width <= 0 || rect.Height <= 0)
            {
                LogMultiDoc($"upsert abort cell={TryGetCellAddress(outputCell)} " +
                            $"pathEmpty={string.IsNullOrWhiteSpace(imagePath)} {DescribeRect(rect)}");
                return;
            }

            // The highlight's own SnipId is preferred; otherwise the id of a link already on the
            // cell is reused, so the update replaces that link.
            string existingSnipId = highlight.SnipId;
            if (string.IsNullOrWhiteSpace(existingSnipId) &&
                CysaFenCellLinkService.Instance.TryGetByCell(outputCell, out var existing) &&
                existing != null)
            {
                existingSnipId = existing.SnipId;
            }

            var linkService = new ExcelService();
            var stored = linkService.AddOrUpdateCellLink(
                targetCell: outputCell,
                realRect: rect,
                cellColor: highlight.Color,
                page: page,
                filePath: imagePath,
                snipEndpoint: ExportLinkedHighlightEndpoint,
                existingSnipId: existingSnipId);

            // On a null result the highlight keeps no SnipId, which TryLinkExportCellToHighlight
            // treats as failure.
            if (stored == null)
            {
                LogMultiDoc($"upsert returned null cell={TryGetCellAddress(outputCell)} page={page} " +
                            $"{DescribeRect(rect)} path='{imagePath}' existingSnipId='{existingSnipId}'");
                return;
            }

            // The stored id, anchor name and extractor are copied back, so the source highlight
            // and the cell link share one identity.
            highlight.SnipId = stored.SnipId;
            highlight.AnchorName = stored.AnchorName;
            highlight.ExtractedBy = stored.ExtractedBy;
            LogMultiDoc($"upsert ok cell={TryGetCellAddress(outputCell)} snipId={stored.SnipId} " +
                        $"anchor='{stored.AnchorName}' page={stored.Page} {DescribeRect(stored.Rect)}");
        }

        /// <summary>
        /// Divides by the page size: (100, 50, 200, 40) on a 1000 by 800 page becomes (0.1, 0.0625,
        /// 0.2, 0.05).
        /// </summary>
        private RectangleF NormalizeRect(RectangleF rect, Size sourceSize)
        {
            return new RectangleF(
                rect.X / sourceSize.Width,
                rect.Y / sourceSize.Height,
                rect.Width / sourceSize.Width,
                rect.Height / sourceSize.Height);
        }

        /// <summary>
        /// Scales, rounds and clips to the page. (0.9, 0.9, 0.2, 0.2) on a 1000 by 1000 page
        /// becomes (900, 900, 200, 200) and is clipped to (900, 900, 100, 100).
        /// </summary>
        private Rectangle DenormalizeRect(RectangleF rect, Size targetSize)
        {
            int x = (int)Math.Round(rect.X * targetSize.Width);
            int y = (int)Math.Round(rect.Y * targetSize.Height);
            int width = (int)Math.Round(rect.Width * targetSize.Width);
            int height = (int)Math.Round(rect.Height * targetSize.Height);

            var r = new Rectangle(x, y, width, height);
            r.Intersect(new Rectangle(Point.Empty, targetSize));
            return r;
        }

        /// <summary>
        /// Copies the pixel rectangle into a new bitmap of that size; the caller owns and disposes
        /// it.
        /// </summary>
        private static Bitmap CropBitmap(Bitmap source, Rectangle rect)
        {
            var bmp = new Bitmap(rect.Width, rect.Height);
            using (var g = Graphics.FromImage(bmp))
            {
                g.DrawImage(source, new Rectangle(0, 0, bmp.Width, bmp.Height), rect, GraphicsUnit.Pixel);
            }
            return bmp;
        }

        /// <summary>
        /// A new GUID in each name keeps concurrent crops from colliding in the temp folder; the
        /// caller deletes the file.
        /// </summary>
        private static string SaveTempPng(Bitmap bmp)
        {
            var path = Path.Combine(Path.GetTempPath(), $"multidoc_{Guid.NewGuid():N}.png");
            bmp.Save(path, ImageFormat.Png);
            return path;
        }

        /// <summary>
        /// Delete failures are ignored.
        /// </summary>
        private static void TryDeleteTemp(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks a light or dark palette and walks the control tree. Buttons are colored by their
        /// tag, other controls by tag first and then by type. Status label, progress bar and
        /// embedded viewer are set last, so the walk does not overwrite them.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            var back = customBackColor ?? (useDark ? ColorTranslator.FromHtml("#212121") : ColorTranslator.FromHtml("#f3f4f6"));
            var fore = useDark ? Color.WhiteSmoke : ColorTranslator.FromHtml("#1f2933");
            var panel = useDark ? ColorTranslator.FromHtml("#2b2b2b") : ColorTranslator.FromHtml("#eef1f4");
            var boxBack = useDark ? Color.FromArgb(45, 45, 45) : Color.White;
            var previewCanvasBack = useDark ? (customBackColor ?? ColorTranslator.FromHtml("#212121")) : ColorTranslator.FromHtml("#eef1f4");
            var card = useDark ? ColorTranslator.FromHtml("#2f3338") : Color.White;
            var frame = useDark ? ColorTranslator.FromHtml("#434851") : ColorTranslator.FromHtml("#d7dce2");
            var softButtonBack = useDark ? ColorTranslator.FromHtml("#3a3f47") : Color.White;
            var softButtonBorder = useDark ? ColorTranslator.FromHtml("#58606c") : ColorTranslator.FromHtml("#cfd5dd");
            var dangerButtonBack = useDark ? ColorTranslator.FromHtml("#7f1d1d") : ColorTranslator.FromHtml("#fee2e2");
            var dangerButtonBorder = useDark ? ColorTranslator.FromHtml("#b91c1c") : ColorTranslator.FromHtml("#fecaca");
            var dangerButtonFore = useDark ? ColorTranslator.FromHtml("#fecaca") : ColorTranslator.FromHtml("#991b1b");
            var accentButtonBack = useDark ? ColorTranslator.FromHtml("#2f7cf6") : ColorTranslator.FromHtml("#3b82f6");
            var accentButtonFore = useDark ? Color.White : ColorTranslator.FromHtml("#111827");
            var muted = useDark ? ColorTranslator.FromHtml("#c7cdd4") : ColorTranslator.FromHtml("#667085");

            void Apply(Control ctl)
            {
                string tag = ctl.Tag as string;
                bool handledColor = false;

                if (ctl is Button btn)
                {
                    bool isAccent = string.Equals(tag, "accent-button", StringComparison.OrdinalIgnoreCase);
                    bool isSoft = string.Equals(tag, "soft-button", StringComparison.OrdinalIgnoreCase);
                    bool isDanger = string.Equals(tag, "danger-button", StringComparison.OrdinalIgnoreCase);
                    if (isAccent || isSoft || isDanger)
                    {
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderSize = 1;
                        if (isDanger)
                        {
                            btn.BackColor = dangerButtonBack;
                            btn.ForeColor = dangerButtonFore;
                            btn.FlatAppearance.BorderColor = dangerButtonBorder;
                            btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(dangerButtonBack);
                            btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(dangerButtonBack);
                        }
                        else
                        {
                            btn.BackColor = isAccent ? accentButtonBack : softButtonBack;
                            btn.ForeColor = isAccent ? accentButtonFore : fore;
                            btn.FlatAppearance.BorderColor = isAccent ? accentButtonBack : softButtonBorder;
                            btn.FlatAppearance.MouseOverBackColor = isAccent
                                ? ControlPaint.Light(accentButtonBack)
                                : ControlPaint.Light(softButtonBack);
                            btn.FlatAppearance.MouseDownBackColor = isAccent
                                ? ControlPaint.Dark(accentButtonBack)
                                : ControlPaint.Dark(softButtonBack);
                        }
                        handledColor = true;
                    }
                    else
                    {
                        btn.BackColor = back;
                        btn.ForeColor = fore;
                        handledColor = true;
                    }
                }
                else if (string.Equals(tag, "root-surface", StringComparison.OrdinalIgnoreCase))
                {
                    ctl.BackColor = back;
                    ctl.ForeColor = fore;
                    handledColor = true;
                }
                else if (string.Equals(tag, "card", StringComparison.OrdinalIgnoreCase))
                {
                    ctl.BackColor = card;
                    ctl.ForeColor = fore;
                    handledColor = true;
                }
                else if (string.Equals(tag, "surface-frame", StringComparison.OrdinalIgnoreCase))
                {
                    ctl.BackColor = frame;
                    ctl.ForeColor = fore;
                    handledColor = true;
                }
                else if (string.Equals(tag, "preview-canvas", StringComparison.OrdinalIgnoreCase))
                {
                    ctl.BackColor = previewCanvasBack;
                    ctl.ForeColor = fore;
                    handledColor = true;
                }
                else if (string.Equals(tag, "muted-text", StringComparison.OrdinalIgnoreCase))
                {
                    // Muted labels take their parent's background, which the walk has already set
                    // because a parent is themed before its children.
                    ctl.BackColor = ctl.Parent?.BackColor ?? back;
                    ctl.ForeColor = muted;
                    handledColor = true;
                }
                else if (ctl is TextBox || ctl is ComboBox || ctl is NumericUpDown || ctl is CheckedListBox || ctl is ListBox)
                {
                    ctl.BackColor = boxBack;
                }
                else if (ctl is ListView || ctl is DataGridView)
                {
                    ctl.BackColor = boxBack;
                }
                else if (ctl is Panel || ctl is GroupBox || ctl is SplitContainer || ctl is TableLayoutPanel || ctl is FlowLayoutPanel)
                {
                    ctl.BackColor = panel;
                }
                else
                {
                    ctl.BackColor = back;
                }

                // ForeColor is set here only for controls that no branch above colored.
                if (!handledColor)
                {
                    ctl.ForeColor = fore;
                }

                // Split panels are themed explicitly, and the child loop below visits them again
                // through Controls.
                if (ctl is SplitContainer split)
                {
                    Apply(split.Panel1);
                    Apply(split.Panel2);
                }

                foreach (Control child in ctl.Controls)
                {
                    Apply(child);
                }
            }

            Apply(this);

            if (_resultsStatusLabel != null)
            {
                _resultsStatusLabel.BackColor = card;
                _resultsStatusLabel.ForeColor = fore;
            }

            if (_processingProgress != null)
            {
                _processingProgress.BackColor = card;
                _processingProgress.ForeColor = accentButtonBack;
            }

            if (_embeddedViewer != null && !_embeddedViewer.IsDisposed)
            {
                var viewerSurfaceBack = useDark
                    ? (customBackColor ?? ColorTranslator.FromHtml("#212121"))
                    : Color.White;
                _embeddedViewer.SetViewerSurfaceColors(viewerSurfaceBack, Color.White);
                _embeddedViewer.SetContinuousDocumentCanvasColor(Color.White);
                _embeddedViewer.BackColor = viewerSurfaceBack;
                _embeddedViewer.ApplyNavigationTheme(
                    useDark,
                    viewerSurfaceBack);
            }
        }

        /// <summary>
        /// Each option falls back to true while its checkbox is still null during construction.
        /// </summary>
        private bool IncludeHeader => _includeHeaderCheck?.Checked ?? true;
        private bool IncludeDocumentColumn => _includeDocumentColumnCheck?.Checked ?? true;
        private bool IncludePageColumn => _includePageColumnCheck?.Checked ?? true;

        private RepeatMode CurrentRepeatMode
        {
            get
            {
                // The Page radio decides; any other state, including neither radio checked, means
                // Document.
                if (_repeatPageRadio.Checked) return RepeatMode.Page;
                return RepeatMode.Document;
            }
        }

        private void RepeatModeChanged(object sender, EventArgs e)
        {
            // Switching radios raises the event on both; the radio that became unchecked is
            // ignored.
            if (sender is RadioButton rb && !rb.Checked)
            {
                return;
            }

            // Rows built under the old mode have a different shape, so they are cleared and the
            // columns rebuilt for the new mode.
            ClearResultsPreview("Repeat mode changed. Run Extract to refresh the preview.");
            RefreshResultsColumns();
        }

        /// <summary>
        /// ItemCheck is raised before the check state changes, so the summary is posted to run
        /// after it; without a handle, it updates at once with the old count.
        /// </summary>
        private void DocumentFilterList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(UpdateDocumentFilterSummary));
            }
            else
            {
                UpdateDocumentFilterSummary();
            }
        }

        /// <summary>
        /// Shows "n of m document(s) selected", or a prompt when none is checked.
        /// </summary>
        private void UpdateDocumentFilterSummary()
        {
            if (_docSelectionSummary == null)
            {
                return;
            }

            if (_documentFilterList == null || _documentFilterList.Items.Count == 0)
            {
                _docSelectionSummary.Text = "No documents available.";
                return;
            }

            int selectedCount = _documentFilterList.CheckedItems.Count;
            _docSelectionSummary.Text = selectedCount > 0
                ? $"{selectedCount} of {_documentFilterList.Items.Count} document(s) selected."
                : "No documents selected. Select at least one to extract.";
        }

        /// <summary>
        /// Checked indexes map to _documents because both lists are built in the same order;
        /// documents come back in list order.
        /// </summary>
        private List<DocumentEntry> GetTargetDocuments()
        {
            if (_documentFilterList == null)
            {
                return new List<DocumentEntry>(_documents);
            }

            var selected = new List<DocumentEntry>();
            foreach (int index in _documentFilterList.CheckedIndices)
            {
                if (index >= 0 && index < _documents.Count)
                {
                    selected.Add(_documents[index]);
                }
            }

            return selected;
        }

        /// <summary>
        /// A delta of 120 with 3 configured lines and 8 pixels per line gives max(12, 24) = 24
        /// pixels. An unset or page-scroll line setting counts as 1 line, and a delta too small to
        /// round to a pixel still moves one line.
        /// </summary>
        private static int GetMouseWheelScrollPixels(int delta, int pixelsPerLine)
        {
            if (delta == 0)
            {
                return 0;
            }

            int configuredLines = SystemInformation.MouseWheelScrollLines;
            if (configuredLines <= 0 || configuredLines == int.MaxValue)
            {
                configuredLines = 1;
            }

            int effectivePixelsPerLine = Math.Max(12, configuredLines * Math.Max(1, pixelsPerLine));
            int pixels = (int)Math.Round((delta / 120d) * effectivePixelsPerLine);
            if (pixels == 0)
            {
                pixels = Math.Sign(delta) * Math.Max(1, pixelsPerLine);
            }

            return pixels;
        }

        private void DocumentFilterList_MouseWheel(object sender, MouseEventArgs e)
        {
            ScrollPanel(_documentFilterPanel, e);
        }

        /// <summary>
        /// AutoScrollPosition reads back negative, so it is negated into a positive offset. A
        /// positive wheel delta scrolls up; the result is clamped between 0 and the scrollable
        /// height.
        /// </summary>
        private void ScrollPanel(Panel panel, MouseEventArgs e)
        {
            if (panel == null)
            {
                return;
            }

            int currentY = -panel.AutoScrollPosition.Y;
            int maxY = Math.Max(0, panel.AutoScrollMinSize.Height - panel.ClientSize.Height);
            int delta = GetMouseWheelScrollPixels(e.Delta, 8);
            int newY = Math.Max(0, Math.Min(currentY - delta, maxY));
            panel.AutoScrollPosition = new Point(0, newY);
        }

        /// <summary>
        /// Ten items at 18 pixels need 188 pixels. The height is at least one pixel taller than the
        /// panel, so the panel's scroll range is never empty.
        /// </summary>
        private void UpdateDocumentFilterScrollBounds()
        {
            if (_documentFilterPanel == null || _documentFilterList == null)
            {
                return;
            }

            // Give the filter list enough height so every document row can be shown when scrolling.
            int rows = Math.Max(1, _documentFilterList.Items.Count);
            int rowHeight = Math.Max(18, _documentFilterList.ItemHeight);
            int minDocumentListHeight = (rowHeight * rows) + 8;
            int targetHeight = Math.Max(minDocumentListHeight, _documentFilterPanel.ClientSize.Height + 1);

            _documentFilterList.Height = targetHeight;
            _documentFilterPanel.AutoScrollMinSize = new Size(0, targetHeight);
        }

        /// <summary>
        /// Rows are at least 22 pixels, plus one row of padding; three items give 88 pixels unless
        /// the minimum height is larger.
        /// </summary>
        private void UpdateRegionListHeight()
        {
            if (_regionList == null)
            {
                return;
            }

            int rowHeight = Math.Max(22, _regionList.Font.Height + 6);
            int padding = rowHeight;
            _regionList.Height = Math.Max(_regionList.MinimumSize.Height, (_regionList.Items.Count * rowHeight) + padding);
        }
    }
}
