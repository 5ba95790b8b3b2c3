using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Excel = Microsoft.Office.Interop.Excel;
using Cyotek.Windows.Forms;
using CysaFen.Core;

namespace ExcelAddIn1
{
    /// <summary>
    /// Owns its OCR service in every case, and owns its document list unless a DocumentManager was
    /// passed in with ownsDocumentManager false; Dispose clears documents only when it owns them.
    /// </summary>
    public class ImageViewerControl : UserControl
    {
        /// <summary>
        /// Bounds for the zoom returned by CalculateInitialFitZoomPercent: a computed 5% is raised
        /// to 25, and a computed 5000% is lowered to 3200.
        /// </summary>
        private const int MinInitialZoomPercent = 25;
        private const int MaxInitialZoomPercent = 3200;

        /// <summary>
        /// Created in the constructor as a CustomImageBox. It is the visible surface in single-page
        /// mode; in continuous mode it stays alive but hidden at 1x1, and it still carries the zoom
        /// value and the current page image.
        /// </summary>
        private Cyotek.Windows.Forms.ImageBox imageViewer;
        /// <summary>
        /// Written by the document controller through ImageViewerDocumentHost, exposed read-only
        /// through CurrentFilePath, and reset to null by RefreshDocumentList when no documents
        /// remain.
        /// </summary>
        private string currentFilePath;
        /// <summary>
        /// One-based page index within the current document. Hosts read it and the document host
        /// can write it. In continuous mode it follows the page at the bottom of the viewport
        /// through SyncCurrentPageFromContinuousScroll.
        /// </summary>
        private int currentPage = 1;
        private OcrService _ocrService;
        /// <summary>
        /// Holds both imageViewer and _continuousStrip; Enter/ExitMultiPageContinuousView decide
        /// which of the two is visible. Its own AutoScroll stays off in both modes.
        /// </summary>
        private System.Windows.Forms.Panel scrollPanel; // Interactive surface (full remaining dock)
        /// <summary>
        /// Sits in the narrow right column of mainLayout; it is visible and attached to the strip
        /// only while continuous mode is active.
        /// </summary>
        private VScrollBar _continuousDocVScroll;
        private DocumentNavigationPanel _navigationPanel;
        /// <summary>
        /// The highlight under the pointer as found by Interaction_UpdateHoveredHighlight, or null.
        /// It is mirrored into HighlightManager and the strip so both surfaces draw the same hover
        /// state, and it feeds the resize-handle checks.
        /// </summary>
        private HighlightEntry _hoveredHighlight;
        private readonly ExcelService _excelService = new ExcelService();
        /// <summary>
        /// -1 means no document is selected; CurrentDocument returns null for -1 and for any index
        /// at or past DocumentManager.Count.
        /// </summary>
        private int _currentDocumentIndex = -1;
        /// <summary>
        /// Cleared by SetViewerImage when the image is removed; otherwise read and written only
        /// through the document host.
        /// </summary>
        private string _displayedDocumentPath;
        private readonly ImageViewerSearchController _searchController;
        /// <summary>
        /// Snip mode keys. TryGetSnipColor maps six of them to colors and returns false for the
        /// omit and redact keys; RestoreActiveSnipModeCursor uses a hand cursor only for the omit
        /// key.
        /// </summary>
        private const string SnipTextKey = "snip_text";
        private const string SnipTableKey = "snip_table";
        private const string SnipErrorKey = "snip_error";
        private const string SnipTickKey = "snip_tick";
        private const string SnipSumKey = "snip_sum";
        private const string SnipOmitKey = "snip_omit";
        private const string SnipNoteKey = "snip_note";
        private const string SnipRedactKey = "snip_redact";
        /// <summary>
        /// Each controller receives a host adapter wrapping this control, created in the
        /// constructor after every surface field it reads has been assigned.
        /// </summary>
        private readonly ImageViewerInteractionController _interactionController;
        private readonly ImageViewerExportController _exportController;
        private readonly ImageViewerDocumentController _documentController;
        private readonly ImageViewerStateController _stateController;
        private readonly ImageViewerZoomController _zoomController;
        /// <summary>
        /// True when no manager was supplied (a new one is created) or when the caller passes
        /// ownsDocumentManager true.
        /// </summary>
        private readonly bool _ownsDocumentManager;
        /// <summary>
        /// Middle-button pan state for the single-page ImageBox: the start pointer location in
        /// control coordinates and the scroll position read when the drag began.
        /// </summary>
        private bool _isMiddlePan;
        private Point _middlePanStart;
        private Point _middlePanScrollStart;
        /// <summary>
        /// Left-button pan state for the continuous strip. The start point is kept in screen
        /// coordinates, so the delta is measured independently of the strip's client origin; the
        /// scroll start holds the strip's logical viewport scroll.
        /// </summary>
        private bool _isContinuousStripPan;
        private Point _continuousStripPanStartScreen;
        private Point _continuousStripPanScrollStart;
        /// <summary>
        /// Minimum gap between page changes triggered by wheel scrolling past the top or bottom of
        /// a page; it stops one long wheel gesture from flipping through several pages.
        /// </summary>
        private static readonly TimeSpan WheelBoundaryPageChangeCooldown = TimeSpan.FromMilliseconds(180);
        /// <summary>
        /// DateTime.MinValue lets the first boundary page change pass the cooldown check at once.
        /// </summary>
        private DateTime _lastWheelBoundaryPageChangeUtc = DateTime.MinValue;
        /// <summary>
        /// Guards _activeSnipRequests and _nextSnipRequestId. Registration, completion and
        /// cancel-all each take it, and cancellation of the tokens happens outside it.
        /// </summary>
        private readonly object _snipRequestLock = new object();
        /// <summary>
        /// Open backend snip requests keyed by their id. An entry is removed exactly once, either
        /// by CompleteActiveSnipRequest or by CancelPendingSnipRequests, and the remover disposes
        /// its token source.
        /// </summary>
        private readonly Dictionary<int, ActiveSnipRequest> _activeSnipRequests = new Dictionary<int, ActiveSnipRequest>();
        private int _nextSnipRequestId;
        /// <summary>
        /// Continuous page strip; it shares State with the rest of the viewer, so selection and
        /// zoom state set there are seen by the controllers.
        /// </summary>
        private ContinuousPageStripPanel _continuousStrip;
        /// <summary>
        /// True between EnterMultiPageContinuousView and ExitMultiPageContinuousView; most
        /// coordinate, cursor and capture helpers branch on it to pick the strip or the ImageBox.
        /// </summary>
        private bool _continuousScrollActive;
        /// <summary>
        /// Set on entry and by RefitContinuousViewport; cleared once a fit has been applied, when
        /// there is nothing to fit, or after 40 idle attempts. While set, resizes and idle passes
        /// keep trying to refit.
        /// </summary>
        private bool _continuousAwaitingViewportZoomRefit;
        /// <summary>Application.Idle retries while waiting for non-zero scroll-host dimensions on entry.</summary>
        private int _continuousIdleZoomRefitAttempts;
        /// <summary>
        /// The landAtBottom choice from entry, reused by every later refit and restore scroll so
        /// they land on the same edge of the page.
        /// </summary>
        private bool _continuousRefitLandAtBottom;
        /// <summary>Long multi-page apply: strip and scroll restore run across several UI stages.</summary>
        private bool _continuousRestorePending;
        /// <summary>
        /// Page that the deferred restore scrolls to; it is 0 when no restore is pending.
        /// </summary>
        private int _continuousRestoreTargetPage;
        /// <summary>Control whose mouse events should drive document-viewer interactions.</summary>
        private Control _interactionMouseSource;

        // ── Last-used note style (remembered across dialog opens in this session) ──
        private static Color _lastNoteTextColor = Utils.DefaultNoteTextColor;
        /// <summary>
        /// Static, so every ImageViewerControl in the process shares the last-used note colors and
        /// size; the static constructor replaces these defaults with saved settings when those
        /// parse.
        /// </summary>
        private static Color _lastNoteBgColor = Utils.DefaultNoteBackgroundColor;
        /// <summary>Note font size (default 12pt). Used for new notes and edit/resize re-draws.</summary>
        private static float _lastNoteFontSize = Utils.DefaultNoteFontSize;

        /// <summary>
        /// Theme values stored by ApplyNavigationTheme and reused for the note editor dialog and,
        /// through the interaction host, for other dialogs.
        /// </summary>
        private bool _useDarkDialogs;
        private Color? _dialogBackColor;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Loads the saved note style once per process. An unparsable color leaves that color at
        /// its default, and any settings failure is swallowed so the defaults stay rather than type
        /// initialization failing.
        /// </summary>
        static ImageViewerControl()
        {
            try
            {
                var settings = ExcelAddIn1.Properties.Settings.Default;
                if (Utils.TryParseHex(settings.LastNoteTextColor, out var textColor))
                    _lastNoteTextColor = textColor;
                if (Utils.TryParseHex(settings.LastNoteBackgroundColor, out var bgColor))
                    _lastNoteBgColor = bgColor;
                // Positive infinity passes the greater-than-zero test, so it is rejected
                // separately; zero, negative values and NaN keep the default size.
                if (settings.LastNoteFontSize > 0f &&
                    !float.IsNaN(settings.LastNoteFontSize) && !float.IsInfinity(settings.LastNoteFontSize))
                    _lastNoteFontSize = settings.LastNoteFontSize;
            }
            catch { }
        }

        /// <summary>
        /// Bound to imageViewer in the constructor; it draws and flashes highlights on the
        /// single-page surface.
        /// </summary>
        public HighlightManager HighlightManager { get; private set; }

        public ViewerState State { get; }
        public SelectionHandler SelectionHandler { get; private set; }
        /// <summary>
        /// Either the injected manager or a new one built around this control's own OcrService.
        /// </summary>
        public DocumentManager DocumentManager { get; }

        /// <summary>
        /// Raised by the interaction host when a snip mode is enabled or disabled.
        /// </summary>
        public event EventHandler<SnipModeChangedEventArgs> SnipModeChanged;
        /// <summary>
        /// Raised with true when a tracked backend snip request starts and with false when it
        /// completes or is canceled; each request gets one false event.
        /// </summary>
        public event EventHandler<OcrRequestStateChangedEventArgs> OcrRequestStateChanged;
        /// <summary>After drag selection, before OCR/table endpoints. Set <see cref="ImageViewerSelectionEventArgs.Handled"/> to skip backend (snip-up host styling).</summary>
        public event EventHandler<ImageViewerSelectionEventArgs> SelectionCompleted;
        /// <summary>Document navigation "+" action for the hosting workbook (import flow). Set <see cref="ImageViewerAddDocumentEventArgs.Handled"/> to skip the built-in dialog.</summary>
        public event EventHandler<ImageViewerAddDocumentEventArgs> AddDocumentRequested;
        /// <summary>
        /// Re-raised with the navigation panel's arguments after a valid selection has been
        /// activated.
        /// </summary>
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        /// <summary>
        /// Raised by NotifyHighlightGeometryChanged after the strip refreshes its highlight layout.
        /// </summary>
        public event EventHandler HighlightGeometryChanged;

        /// <summary>
        /// Creates its own DocumentManager and owns it.
        /// </summary>
        public ImageViewerControl()
            : this(null, true)
        {
        }

        /// <summary>
        /// Construction order matters: the OCR service exists before the fallback DocumentManager
        /// that takes it, imageViewer exists before the zoom controller's host reads it, and the
        /// navigation panel exists before the controllers are wired to its events.
        /// </summary>
        public ImageViewerControl(DocumentManager documentManager, bool ownsDocumentManager)
        {
            State = new ViewerState();
            // Example: passing null with ownsDocumentManager false still yields true, because the
            // manager created below belongs to this control.
            _ownsDocumentManager = documentManager == null || ownsDocumentManager;
            InitializeComponent();
            // Custom painting with double buffering reduces flicker while the viewer repaints
            // during pans and zooms.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.DoubleBuffered = true;
            this.UpdateStyles();

            // Initialize OCR
            var worker = new OcrWorker();
            // The OCR service is created here and disposed in Dispose even when the
            // DocumentManager is shared.
            _ocrService = new OcrService(worker, _excelService);
            this.DocumentManager = documentManager ?? new DocumentManager(_ocrService);

            // ImageViewer
            imageViewer = new CustomImageBox();
            // The zoom host reads imageViewer on each access, so imageViewer is assigned first and
            // ApplyZoomPreference can run immediately.
            _zoomController = new ImageViewerZoomController(new ImageViewerZoomHost(this));
            _zoomController.ApplyZoomPreference();
            // Single-page mouse input: each handler records imageViewer as the mouse source before
            // forwarding to the interaction controller.
            imageViewer.MouseWheel += ImageViewer_MouseWheel;
            imageViewer.MouseClick += ImageViewer_MouseClick;
            imageViewer.MouseDoubleClick += ImageViewer_MouseDoubleClick;
            imageViewer.MouseDown += ImageViewer_MouseDown;
            imageViewer.MouseUp += ImageViewer_MouseUp;
            imageViewer.MouseMove += ImageViewer_MouseMove;

            // imageViewer was just created as a CustomImageBox, so this match succeeds. Its
            // boundary events turn wheel scrolling past a page edge into page changes, and its
            // placeholder event starts an import.
            if (imageViewer is CustomImageBox customImageBox)
            {
                customImageBox.ScrollPastTop += ImageViewer_ScrollPastTop;
                customImageBox.ScrollPastBottom += ImageViewer_ScrollPastBottom;
                customImageBox.PlaceholderImportRequested += ImageViewer_PlaceholderImportRequested;
            }
            // Adding imageViewer to scrollPanel further down moves it out of this control's
            // collection, because a WinForms control has only one parent.
            Controls.Add(imageViewer);
            // Keep keyboard focus on the user control, not the pan-only child control.
            this.SetStyle(ControlStyles.Selectable, true);
            // This control takes tab stops and keyboard focus, while imageViewer does not, so
            // KeyDown, ProcessCmdKey and PreProcessMessage here see the keys.
            this.TabStop = true;
            imageViewer.TabStop = false;
            this.MouseDown += ImageViewerControl_MouseDown;
            // A second MouseDown subscription that moves focus to this control on every press
            // inside the ImageBox.
            imageViewer.MouseDown += (s, e) => this.Focus();
            this.KeyDown += ImageViewerControl_KeyDown;            

            // AutoScroll stays off: the ImageBox scrolls itself in single-page mode, and the strip
            // with the external scroll bar scrolls in continuous mode.
            scrollPanel = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                AutoScroll = false,
                BackColor = System.Drawing.Color.Gray,
                Margin = new System.Windows.Forms.Padding(0)
            };
            scrollPanel.Controls.Add(imageViewer);
            // Starts hidden; the constructor's final ExitMultiPageContinuousView call keeps
            // single-page mode until a document enters continuous view.
            _continuousStrip = new ContinuousPageStripPanel(State) { Visible = false };
            scrollPanel.Controls.Add(_continuousStrip);
            // Both resize hooks lead to TryRefitContinuousStripZoomAfterScrollPanelResize, which
            // does nothing unless a continuous refit is pending; the scroll panel hook also
            // re-lays out the strip.
            scrollPanel.Resize += ScrollPanel_OnResizeRelayoutStrip;
            Resize += ImageViewerControl_OnResizeContinuousRefit;

            // Strip mouse events are handled like the ImageBox ones, but they also drive strip
            // panning and the strip's document cursor.
            _continuousStrip.VisiblePageChanged += ContinuousStrip_VisiblePageChanged;
            _continuousStrip.ContinuousSelectionCompleted += ContinuousStrip_ContinuousSelectionCompleted;
            _continuousStrip.ZoomPercentChanged += ContinuousStrip_ZoomPercentChanged;
            _continuousStrip.InlineNoteEditCompleted += ContinuousStrip_InlineNoteEditCompleted;
            _continuousStrip.MouseClick += ContinuousStrip_MouseClick;
            _continuousStrip.MouseDoubleClick += ContinuousStrip_MouseDoubleClick;
            _continuousStrip.MouseDown += ContinuousStrip_MouseDown;
            _continuousStrip.MouseMove += ContinuousStrip_MouseMove;
            _continuousStrip.MouseUp += ContinuousStrip_MouseUp;

            _navigationPanel = new DocumentNavigationPanel { Dock = System.Windows.Forms.DockStyle.Fill };
            _searchController = new ImageViewerSearchController(new ImageViewerSearchHost(this));
            _interactionController = new ImageViewerInteractionController(new ImageViewerInteractionHost(this));
            _documentController = new ImageViewerDocumentController(new ImageViewerDocumentHost(this));
            _exportController = new ImageViewerExportController(new ImageViewerExportHost(this));
            _stateController = new ImageViewerStateController(new ImageViewerStateHost(this));
            // Seeds the controller with the panel's initial direction; later changes arrive
            // through SnipAutoMoveDirectionChanged.
            _interactionController.SetSnipAutoMoveDirection(_navigationPanel.AutoMoveDirection);
            _navigationPanel.DocumentChanged += NavigationPanel_DocumentChanged;
            // Navigation buttons pass landAtBottom false, so page changes from the panel land at
            // the top of the page.
            _navigationPanel.PagePrevious += (s, e) => PrevPage(false);
            _navigationPanel.PageNext += (s, e) => NextPage(false);
            _navigationPanel.SearchTextChanged += NavigationPanel_SearchTextChanged;
            _navigationPanel.SearchNext += NavigationPanel_SearchNext;
            _navigationPanel.PageRequested += NavigationPanel_PageRequested;
            // Nothing happens when no document controller exists; the await resumes on the UI
            // thread.
            _navigationPanel.RunImageOcrRequested += async (s, e) =>
            {
                if (_documentController != null)
                    await _documentController.RunImageOcrForCurrentAsync().ConfigureAwait(true);
            };
            // The host gets the first chance to handle "+"; when no subscriber sets Handled, the
            // built-in dialog imports into the active workbook. Exceptions from either path are
            // swallowed so the button never throws into the panel.
            _navigationPanel.AddDocumentRequested += (s, e) =>
            {
                var args = new ImageViewerAddDocumentEventArgs();
                try { AddDocumentRequested?.Invoke(this, args); } catch { }
                if (args.Handled)
                    return;
                try { ImportDocumentsFromDialog(this, null); } catch { }
            };
            _navigationPanel.CancelSnipRequested += (s, e) => CancelSnipOperations();
            _navigationPanel.SnipAutoMoveDirectionChanged += NavigationPanel_SnipAutoMoveDirectionChanged;

            // Two rows by two columns: row 0 fills and holds scrollPanel plus the document-wide
            // scroll bar, row 1 sizes to the navigation panel, which spans both columns.
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 2
            };
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The right column is exactly one system scroll bar wide, matching
            // _continuousDocVScroll.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SystemInformation.VerticalScrollBarWidth));
            _continuousDocVScroll = new VScrollBar
            {
                Visible = false,
                TabStop = false,
                Dock = DockStyle.Fill
            };
            mainLayout.Controls.Add(scrollPanel, 0, 0);
            mainLayout.Controls.Add(_continuousDocVScroll, 1, 0);
            mainLayout.Controls.Add(_navigationPanel, 0, 1);
            mainLayout.SetColumnSpan(_navigationPanel, 2);
            Controls.Add(mainLayout);

            // Initialize highlight manager
            this.HighlightManager = new HighlightManager(imageViewer);

            // Completed drags go through ProcessSelectionRectangleAsync. IsSnipAtClientPoint is
            // passed as the suppression test for both mouse buttons, so presses on linked
            // highlights and their handles do not start a new selection.
            this.SelectionHandler = new SelectionHandler(
                imageViewer,
                this.State,
                onSelectionCompleted: async (rect, endpoint) =>
                {
                    await ProcessSelectionRectangleAsync(rect, endpoint).ConfigureAwait(true);
                },
                suppressLeftSelectionAtPoint: IsSnipAtClientPoint,
                suppressRightSelectionAtPoint: IsSnipAtClientPoint);

            // Starts in single-page layout: strip hidden and detached, ImageBox docked to fill and
            // the empty placeholder repainted; UpdatePageControls then reports zero pages.
            ExitMultiPageContinuousView();
            UpdatePageControls();
        }

        /// <summary>
        /// Returns null when no document is selected or the stored index is stale after documents
        /// were removed.
        /// </summary>
        private DocumentEntry CurrentDocument
        {
            get
            {
                if (_currentDocumentIndex < 0 || _currentDocumentIndex >= DocumentManager.Count)
                    return null;

                return DocumentManager.GetDocument(_currentDocumentIndex);
            }
        }

        private void NavigationPanel_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            if (e == null)
                return;
            // Out-of-range selections are ignored, so neither activation nor DocumentChanged
            // fires.
            if (e.SelectedIndex < 0 || e.SelectedIndex >= DocumentManager.Count)
                return;

            _documentController?.ActivateDocument(e.SelectedIndex);
            DocumentChanged?.Invoke(this, e);
        }

        /// <summary>
        /// async void event handler; the search controller's own task carries the result.
        /// </summary>
        private async void NavigationPanel_SearchTextChanged(object sender, SearchTextChangedEventArgs e)
        {
            if (_searchController == null)
                return;
            await _searchController.HandleSearchTextChangedAsync(e.SearchText);
        }

        private void NavigationPanel_SnipAutoMoveDirectionChanged(object sender, SnipAutoMoveDirectionChangedEventArgs e)
        {
            // A null argument turns auto-move off.
            _interactionController?.SetSnipAutoMoveDirection(e?.Direction ?? SnipAutoMoveDirection.Off);
        }

        // Exposed controls and properties
        public string CurrentFilePath => currentFilePath;
        public int CurrentPage => currentPage;
        public int CurrentDocumentIndex => _currentDocumentIndex;

        /// <summary>
        /// Rebuilds the picker list and fixes the selection index. Example: with 3 documents and an
        /// index of 4 the index becomes 0; with no documents it becomes -1.
        /// </summary>
        private void UpdateDocumentSelector()
        {
            var docs = new List<DocumentEntry>();
            for (int i = 0; i < DocumentManager.Count; i++)
                docs.Add(DocumentManager.GetDocument(i));

            if (DocumentManager.Count > 0)
            {
                if (_currentDocumentIndex < 0 || _currentDocumentIndex >= DocumentManager.Count)
                    _currentDocumentIndex = 0;
            }
            else
            {
                _currentDocumentIndex = -1;
            }

            _navigationPanel?.UpdateDocuments(docs, _currentDocumentIndex);
        }
        /// <summary>
        /// Order is fixed: the host event first (it may claim the selection), then request
        /// registration for backend endpoints, then the controller, and finally completion in the
        /// finally block so the end event fires even on failure or cancellation.
        /// </summary>
        private async Task ProcessSelectionRectangleAsync(Rectangle rect, string endpoint)
        {
            var args = new ImageViewerSelectionEventArgs(rect, endpoint);
            try
            {
                // Exceptions from host subscribers are swallowed so a failing handler cannot stop
                // the backend step.
                SelectionCompleted?.Invoke(this, args);
            }
            catch
            {
            }

            if (args.Handled)
                return;

            if (_interactionController == null)
                return;

            // The key is stored in the registered request, so the end event reports the mode that
            // started the request even if the mode changes while the request runs.
            var snipKey = _interactionController.CurrentSnipKey;
            var tracksBackendRequest = TracksBackendSnipRequest(endpoint);
            var requestId = 0;
            var cancellationToken = CancellationToken.None;
            if (tracksBackendRequest)
            {
                // Example: the first tracked request gets id 1 and a fresh cancellation token that
                // CancelSnipOperations can trigger.
                var registration = RegisterActiveSnipRequest(snipKey, endpoint);
                requestId = registration.requestId;
                cancellationToken = registration.cancellationToken;
                OcrRequestStateChanged?.Invoke(this, new OcrRequestStateChangedEventArgs(snipKey, endpoint, true));
            }

            try
            {
                await _interactionController.HandleSelectionAsync(rect, endpoint, cancellationToken).ConfigureAwait(true);
            }
            finally
            {
                if (tracksBackendRequest)
                {
                    // Null when CancelPendingSnipRequests already removed the request; that method
                    // already raised the false event, so none is raised twice.
                    var completedRequest = CompleteActiveSnipRequest(requestId);
                    if (completedRequest != null)
                        OcrRequestStateChanged?.Invoke(this, new OcrRequestStateChangedEventArgs(
                            completedRequest.SnipKey, completedRequest.Endpoint, false));
                }
            }
        }

        private void ScrollPanel_OnResizeRelayoutStrip(object sender, EventArgs e)
        {
            // Only relevant in continuous mode; in single-page mode the ImageBox handles its own
            // resize.
            if (!_continuousScrollActive || _continuousStrip == null)
                return;
            _continuousStrip.RelayoutForScrollHost();
            TryRefitContinuousStripZoomAfterScrollPanelResize();
        }

        private void ImageViewerControl_OnResizeContinuousRefit(object sender, EventArgs e)
        {
            TryRefitContinuousStripZoomAfterScrollPanelResize();
        }

        /// <summary>Apply fit-width zoom to the continuous strip, then scroll to the page that was visible on entry (or will be after deferred restore).</summary>
        private void TryRefitContinuousStripZoomAfterScrollPanelResize()
        {
            // Does nothing unless continuous mode is on and a refit is still pending, so ordinary
            // resizes after the fit do not reset the zoom.
            if (!_continuousScrollActive || !_continuousAwaitingViewportZoomRefit
                || _continuousStrip == null || scrollPanel == null)
                return;
            var doc = CurrentDocument;
            // A missing or empty document clears the pending flag, which stops further resize and
            // idle retries.
            if (doc == null || doc.PageCount < 1)
            {
                _continuousAwaitingViewportZoomRefit = false;
                return;
            }

            var vw = scrollPanel.ClientSize.Width;
            var vh = scrollPanel.ClientSize.Height;
            // A scroll host below 96x64, or one without a handle yet, is treated as not yet laid out.
            // The method returns without clearing the pending flag, so a later resize or
            // Application.Idle pass retries.
            if (vw < 96 || vh < 64 || !scrollPanel.IsHandleCreated)
                return;

            // During a deferred restore the fit uses the page being restored, not currentPage.
            // Example: restoring to page 12 renders page 12 and falls back to page 1 only when
            // that render returns null.
            var targetPage = _continuousRestorePending && _continuousRestoreTargetPage > 0
                ? _continuousRestoreTargetPage
                : currentPage;
            var bmp = DocumentManager.GetOrRenderPage(doc, targetPage)
                      ?? DocumentManager.GetOrRenderPage(doc, 1);
            if (bmp == null)
            {
                _continuousAwaitingViewportZoomRefit = false;
                return;
            }

            // No scroll bar reservation, because continuous mode uses the separate scroll bar
            // column. Example: a 1000 px wide page in an 800 px host gives 80.
            var fit = CalculateInitialFitZoomPercent(bmp, vw, vh, reserveWidthForNativeVerticalScrollbar: false);
            if (Math.Abs(fit - _continuousStrip.ZoomPercent) > 0)
                _continuousStrip.ZoomPercent = fit;

            // Keeps State.ZoomFactor in step with the ImageBox zoom, for example 80 becomes 0.8; a
            // failure leaves the old factor.
            try { State.ZoomFactor = imageViewer.Zoom / 100f; } catch { }

            // Cleared before scrolling, so a resize raised while scrolling does not start a second
            // refit.
            _continuousAwaitingViewportZoomRefit = false;
            var restorePage = _continuousRestorePending ? _continuousRestoreTargetPage : currentPage;
            if (restorePage < 1)
                restorePage = currentPage;
            // Relayout comes before the scroll so page offsets reflect the new zoom.
            _continuousStrip.RelayoutForScrollHost();
            if (_continuousRestorePending)
                ScrollContinuousToPageForRestore(doc, restorePage, _continuousRefitLandAtBottom);
            else
                ScrollContinuousToPage(restorePage, _continuousRefitLandAtBottom);
            _continuousStrip.Invalidate();
            // A pending restore is finished here because the fit has now landed on the restore
            // page.
            if (_continuousRestorePending)
                FinishContinuousPageRestore(restorePage);
        }

        /// <summary>Jump continuous multi-page document-wide scroll so the given page fills the viewport top/bottom edge.</summary>
        public void ScrollContinuousToPage(int pageIndex, bool landAtBottom)
        {
            // A no-op outside continuous mode, and, unlike the restore variant, page numbers
            // outside 1..PageCount are rejected rather than clamped.
            if (!_continuousScrollActive || _continuousStrip == null || scrollPanel == null)
                return;
            var doc = CurrentDocument;
            if (doc == null || pageIndex < 1 || pageIndex > doc.PageCount)
                return;

            pageIndex = Math.Max(1, Math.Min(pageIndex, doc.PageCount));
            currentPage = pageIndex;
            // Seeding the size estimate for the target page before scrolling lets the strip
            // compute the page's offset before that page has been rendered.
            _continuousStrip.SeedPageSizeEstimateForPage(pageIndex);
            _continuousStrip.ScrollParentToPage(scrollPanel, pageIndex, landAtBottom);
            // Pages near the target are prefetched after each jump so nearby page turns find them
            // ready.
            PrefetchPdfTextWindow(doc, pageIndex);
            try { State.ZoomFactor = imageViewer.Zoom / 100f; } catch { }
        }

        /// <summary>
        /// Used while entering and restoring, so it does not check _continuousScrollActive. It
        /// clamps instead of rejecting: page 50 of a 30-page document becomes 30, and a 0-page
        /// document gives page 1.
        /// </summary>
        private void ScrollContinuousToPageForRestore(DocumentEntry doc, int pageIndex, bool landAtBottom)
        {
            if (_continuousStrip == null || scrollPanel == null || doc == null)
                return;

            pageIndex = Math.Max(1, Math.Min(pageIndex, doc.PageCount));
            currentPage = pageIndex;
            _continuousStrip.SeedPageSizeEstimateForPage(pageIndex);
            _continuousStrip.ScrollParentToPage(scrollPanel, pageIndex, landAtBottom);
            PrefetchPdfTextWindow(doc, pageIndex);
            try { State.ZoomFactor = imageViewer.Zoom / 100f; } catch { }
        }

        /// <summary>
        /// Verifies the restore: after scrolling, the page at the viewport bottom is compared with
        /// the target. Example: target 9, visible 7, a difference of 2, so pages are warmed (the
        /// target is at most 24) and the scroll runs again; a difference of 10 gets no retry.
        /// </summary>
        private void FinishContinuousPageRestore(int pageIndex)
        {
            if (!_continuousRestorePending || _continuousStrip == null || scrollPanel == null)
                return;

            var doc = CurrentDocument;
            if (doc != null && pageIndex >= 1 && pageIndex <= doc.PageCount)
            {
                ScrollContinuousToPageForRestore(doc, pageIndex, _continuousRefitLandAtBottom);
                var visiblePage = _continuousStrip.GetVisiblePageAtViewportBottom(scrollPanel);
                if (visiblePage != pageIndex && Math.Abs(visiblePage - pageIndex) <= 3)
                {
                    // Warming is limited to the first 24 pages, so a restore deep in a long
                    // document does not render every earlier page.
                    if (pageIndex <= 24)
                        _continuousStrip.WarmRenderedPagesUpTo(pageIndex, pageIndex);
                    ScrollContinuousToPageForRestore(doc, pageIndex, _continuousRefitLandAtBottom);
                }
            }
            // Runs even when the document or page is invalid, so the pending restore always ends
            // here.
            CompleteContinuousPageRestore(pageIndex);
        }

        /// <summary>Board layout can still report a tiny scroll host width right after first paint.</summary>
        private void ScheduleContinuousZoomRefitOnIdle()
        {
            // Removing before adding keeps at most one subscription on the static Application.Idle
            // event.
            try
            {
                Application.Idle -= Application_IdleContinuousZoomRefit;
                Application.Idle += Application_IdleContinuousZoomRefit;
            }
            catch { }
        }

        /// <summary>
        /// Also resets the attempt counter, so the next entry or refit starts with the full retry
        /// budget.
        /// </summary>
        private void UnhookContinuousZoomRefitIdle()
        {
            try
            {
                Application.Idle -= Application_IdleContinuousZoomRefit;
            }
            catch { }
            _continuousIdleZoomRefitAttempts = 0;
        }

        /// <summary>
        /// A one-shot handler that unsubscribes first and re-subscribes only while a refit is still
        /// pending. Example: a host that reports a usable size on the fifth idle pass is fitted
        /// then; one still too small after 40 passes gives up and clears the flag.
        /// </summary>
        private void Application_IdleContinuousZoomRefit(object sender, EventArgs e)
        {
            Application.Idle -= Application_IdleContinuousZoomRefit;
            if (!_continuousScrollActive || !_continuousAwaitingViewportZoomRefit)
                return;
            TryRefitContinuousStripZoomAfterScrollPanelResize();
            _continuousIdleZoomRefitAttempts++;
            if (_continuousAwaitingViewportZoomRefit && _continuousIdleZoomRefitAttempts < 40)
            {
                try
                {
                    Application.Idle += Application_IdleContinuousZoomRefit;
                }
                catch { }
            }
            else if (_continuousAwaitingViewportZoomRefit && _continuousIdleZoomRefitAttempts >= 40)
            {
                _continuousAwaitingViewportZoomRefit = false;
            }
        }

        /// <summary>
        /// Raised by the strip as scrolling reveals a different page; the sync method ignores it
        /// during a restore.
        /// </summary>
        private void ContinuousStrip_VisiblePageChanged(object sender, EventArgs e)
        {
            SyncCurrentPageFromContinuousScroll();
        }

        /// <summary>Public bridge for host-driven zoom/fit changes (e.g. Z/X keyboard shortcuts) while
        /// document-wide scrolling is active. Hosts that change <see cref="ContinuousPageStripPanel.ZoomPercent"/>
        /// directly only update the inner ImageBox zoom; this method also re-scrolls the strip to the
        /// current page using the panel's refit-and-restore machinery so the visible content matches the
        /// single-page fit flow end-to-end.</summary>
        public void RefitContinuousViewport()
        {
            // Forces a fresh fit even after an earlier one completed, by setting the pending flag
            // and resetting the attempt counter.
            if (!_continuousScrollActive || _continuousStrip == null || scrollPanel == null)
                return;
            _continuousAwaitingViewportZoomRefit = true;
            _continuousIdleZoomRefitAttempts = 0;
            TryRefitContinuousStripZoomAfterScrollPanelResize();
            // Idle retries are scheduled only if the immediate attempt deferred, for example
            // because the host was still under 96x64.
            if (_continuousAwaitingViewportZoomRefit)
                ScheduleContinuousZoomRefitOnIdle();
        }

        private void SyncCurrentPageFromContinuousScroll()
        {
            if (!_continuousScrollActive || _continuousStrip == null || scrollPanel == null)
                return;
            // Ignored during a restore, so intermediate scroll positions during layout do not
            // overwrite the target page.
            if (_continuousRestorePending)
                return;
            // The page at the viewport bottom counts as current; values below 1 mean no page could
            // be resolved.
            int visPage = _continuousStrip.GetVisiblePageAtViewportBottom(scrollPanel);
            if (visPage < 1 || visPage == currentPage)
                return;

            currentPage = visPage;
            var doc = CurrentDocument;
            if (doc != null)
            {
                PrefetchPdfTextWindow(doc, currentPage);
                // Highlights, search marks and the hidden ImageBox image follow the new page, so
                // code working on the single-page surface sees the page the strip shows.
                HighlightManager?.SetDocument(doc, currentPage);
                _searchController?.ApplySearchHighlightsForCurrentPage(doc);
                try
                {
                    var bmp = DocumentManager.GetOrRenderPage(doc, currentPage);
                    if (bmp != null)
                        imageViewer.Image = bmp;
                }
                catch { }
                State.ZoomFactor = imageViewer.Zoom / 100f;
            }
            // The new page is stored as the last visited page, then the navigation label is
            // updated.
            _documentController?.PersistLastVisitedPage(currentPage);
            UpdatePageControls();
        }

        /// <summary>
        /// The selection's page becomes current before processing, so the interaction controller
        /// and HighlightManager work on the page the user dragged on; the rectangle already arrives
        /// in page image coordinates.
        /// </summary>
        private async void ContinuousStrip_ContinuousSelectionCompleted(object sender, ContinuousSelectionEventArgs e)
        {
            if (e == null)
                return;
            currentPage = e.Page;
            var doc = CurrentDocument;
            if (doc != null)
            {
                PrefetchPdfTextWindow(doc, currentPage);
                HighlightManager?.SetDocument(doc, currentPage);
                try
                {
                    var bmp = DocumentManager.GetOrRenderPage(doc, currentPage);
                    if (bmp != null)
                        imageViewer.Image = bmp;
                }
                catch { }
            }

            await ProcessSelectionRectangleAsync(e.RectangleInPageImageCoordinates, e.Endpoint).ConfigureAwait(true);
            _continuousStrip?.Invalidate();
        }

        /// <summary>
        /// Mirrors the strip's zoom into the hidden ImageBox and State.ZoomFactor so both modes
        /// report the same zoom.
        /// </summary>
        private void ContinuousStrip_ZoomPercentChanged(object sender, EventArgs e)
        {
            if (_continuousStrip == null)
                return;
            try
            {
                imageViewer.Zoom = _continuousStrip.ZoomPercent;
                State.ZoomFactor = imageViewer.Zoom / 100f;
            }
            catch { }
            _continuousStrip.Invalidate();
        }

        /// <summary>Document-wide continuous scrolling is always used.</summary>
        public bool UseMultiPageContinuousScroll => true;

        /// <summary>
        /// Forces layout first so ClientSize is current. When the host is still under 120x80, a
        /// size is estimated from the screen working area. Example: a 1920x1040 working area gives
        /// min(1800, 691) = 691 by min(840, 540) = 540.
        /// </summary>
        private void GetContinuousViewportClientForFit(out int vw, out int vh)
        {
            if (scrollPanel == null)
            {
                vw = vh = 1;
                return;
            }
            try
            {
                PerformLayout();
                scrollPanel.PerformLayout();
            }
            catch { }
            vw = Math.Max(1, scrollPanel.ClientSize.Width);
            vh = Math.Max(1, scrollPanel.ClientSize.Height);
            if (vw < 120 || vh < 80)
            {
                try
                {
                    var wa = Screen.GetWorkingArea(this);
                    var guessW = Math.Max(vw, Math.Min(wa.Width - 120, (int)(wa.Width * 0.36)));
                    guessW = Math.Max(120, guessW);
                    var guessH = Math.Max(vh, Math.Min(wa.Height - 200, (int)(wa.Height * 0.52)));
                    guessH = Math.Max(80, guessH);
                    vw = guessW;
                    vh = guessH;
                }
                catch
                {
                    // Used only when the working-area query throws: each dimension is raised to at
                    // least 780x1000.
                    vw = Math.Max(vw, 780);
                    vh = Math.Max(vh, 1000);
                }
            }
        }

        /// <summary>Enter multi-document vertical scroll on document-wide Y (no inner ImageBox strip scroll).</summary>
        public void EnterMultiPageContinuousView(DocumentEntry doc, int pageIndex, bool landAtBottom)
        {
            // Nothing happens without a document or the strip; the page is clamped, so page 0
            // becomes 1.
            if (doc == null || scrollPanel == null || _continuousStrip == null)
                return;
            pageIndex = Math.Max(1, Math.Min(pageIndex, doc.PageCount));
            // The restore target and pending flag are set first so visible-page events raised
            // during the layout below are ignored.
            _continuousRestoreTargetPage = pageIndex;
            _continuousRestorePending = true;

            currentPage = pageIndex;
            _continuousScrollActive = true;
            // ImageBox selection input is suspended, since drags in this mode come from the
            // strip's ContinuousSelectionCompleted.
            SelectionHandler.InputSuspended = true;
            _continuousAwaitingViewportZoomRefit = true;
            _continuousIdleZoomRefitAttempts = 0;
            _continuousRefitLandAtBottom = landAtBottom;
            // Drops any idle refit left from an earlier entry and resets the attempt counter.
            UnhookContinuousZoomRefitIdle();

            // The ImageBox is undocked, shrunk to 1x1 and hidden but keeps its image and zoom,
            // which the strip events keep updating.
            imageViewer.Dock = DockStyle.None;
            imageViewer.Size = new Size(1, 1);
            imageViewer.Location = new Point(0, 0);
            imageViewer.Visible = false;

            // Stale auto-scroll values are cleared so the panel does not add its own scroll offset
            // to the strip.
            scrollPanel.AutoScroll = false;
            scrollPanel.AutoScrollMinSize = Size.Empty;
            scrollPanel.AutoScrollPosition = Point.Empty;

            _continuousDocVScroll.Visible = true;
            _continuousStrip.Visible = true;
            _continuousStrip.BringToFront();

            // An early viewport estimate gives the strip a sensible starting zoom before the real
            // layout size is known; without a renderable page it starts at 100.
            GetContinuousViewportClientForFit(out var vwEarly, out var vhEarly);
            var bmpForStrip = DocumentManager.GetOrRenderPage(doc, pageIndex)
                              ?? DocumentManager.GetOrRenderPage(doc, 1);
            int initialContinuousZoom = bmpForStrip != null
                ? CalculateInitialFitZoomPercent(bmpForStrip, vwEarly, vhEarly, reserveWidthForNativeVerticalScrollbar: false)
                : 100;

            _continuousStrip.SetDocument(doc, DocumentManager, zoomPercent: initialContinuousZoom);
            imageViewer.Zoom = initialContinuousZoom;

            // From here the external scroll bar drives document-wide scrolling through the strip.
            _continuousStrip.AttachDocumentWideScrollBar(scrollPanel, _continuousDocVScroll);
            try { scrollPanel.PerformLayout(); }
            catch { }
            _continuousStrip.RelayoutForScrollHost();
            // A first scroll to the target, repeated after layout because the host size may still
            // change.
            ScrollContinuousToPageForRestore(doc, pageIndex, landAtBottom);
            try
            {
                // The deferred pass runs after pending layout messages: it re-lays out, scrolls
                // again, attempts the fit and finishes the restore if the fit did not. It is
                // skipped if the view was exited before it ran.
                BeginInvoke(new Action(() =>
                {
                    if (!_continuousScrollActive || _continuousStrip == null || scrollPanel == null)
                        return;
                    try
                    {
                        PerformLayout();
                        scrollPanel.PerformLayout();
                    }
                    catch { }
                    _continuousStrip.RelayoutForScrollHost();
                    ScrollContinuousToPageForRestore(doc, pageIndex, landAtBottom);
                    _continuousStrip.Invalidate();
                    TryRefitContinuousStripZoomAfterScrollPanelResize();
                    if (_continuousRestorePending)
                        FinishContinuousPageRestore(pageIndex);
                }));
            }
            catch
            {
                if (_continuousScrollActive && _continuousStrip != null && scrollPanel != null)
                {
                    try
                    {
                        PerformLayout();
                        scrollPanel.PerformLayout();
                    }
                    catch { }
                    _continuousStrip.RelayoutForScrollHost();
                    ScrollContinuousToPageForRestore(doc, pageIndex, landAtBottom);
                    _continuousStrip.Invalidate();
                    TryRefitContinuousStripZoomAfterScrollPanelResize();
                    if (_continuousRestorePending)
                        FinishContinuousPageRestore(pageIndex);
                }
            }
            // The idle handler keeps retrying the fit while the host stays too small.
            ScheduleContinuousZoomRefitOnIdle();
        }

        /// <summary>
        /// Clears the restore state even for invalid pages; only pages of 1 or more update
        /// currentPage, the stored last page, the navigation panel's per-document page and the page
        /// label.
        /// </summary>
        private void CompleteContinuousPageRestore(int pageIndex)
        {
            _continuousRestorePending = false;
            _continuousRestoreTargetPage = 0;
            if (pageIndex < 1)
                return;

            currentPage = pageIndex;
            _documentController?.PersistLastVisitedPage(pageIndex);
            if (_currentDocumentIndex >= 0)
                _navigationPanel?.SyncStoredPageForDocument(_currentDocumentIndex, pageIndex);
            UpdatePageControls();
        }

        public void ExitMultiPageContinuousView()
        {
            // Pending restore and refit state are cleared first so no deferred or idle pass acts
            // after the view has left continuous mode.
            _continuousRestorePending = false;
            _continuousRestoreTargetPage = 0;
            _continuousScrollActive = false;
            _continuousAwaitingViewportZoomRefit = false;
            UnhookContinuousZoomRefitIdle();
            SelectionHandler.InputSuspended = false;
            // The strip releases the external scroll bar, which is then hidden.
            _continuousStrip?.DetachDocumentWideScrollBar();

            if (_continuousDocVScroll != null)
                _continuousDocVScroll.Visible = false;

            if (_continuousStrip != null)
            {
                // Clearing the strip's document keeps its zoom for the next entry.
                _continuousStrip.SetDocument(null, null, _continuousStrip.ZoomPercent);
                _continuousStrip.Visible = false;
            }

            if (scrollPanel != null)
            {
                scrollPanel.AutoScroll = false;
                scrollPanel.AutoScrollMinSize = Size.Empty;
                scrollPanel.AutoScrollPosition = Point.Empty;
            }

            // The ImageBox returns as the full-size visible surface on top of the panel.
            imageViewer.Dock = DockStyle.Fill;
            imageViewer.Visible = true;
            try { imageViewer.BringToFront(); }
            catch { }
            try { scrollPanel?.PerformLayout(); }
            catch { }
            // With no image loaded, the empty-viewer placeholder is redrawn at the post-layout
            // size.
            RefreshEmptyViewerPlaceholderAfterLayout();
        }

        private void RefreshEmptyViewerPlaceholderAfterLayout()
        {
            // Only an empty viewer is repainted; with an image the normal paint is enough.
            if (imageViewer == null || imageViewer.IsDisposed || imageViewer.Image != null)
                return;
            try { imageViewer.Invalidate(true); }
            catch { }
            try
            {
                // A second repaint, with a synchronous Update, runs after queued layout so the
                // placeholder is drawn at the final size; it is skipped if an image arrived
                // meanwhile.
                BeginInvoke(new Action(() =>
                {
                    if (imageViewer == null || imageViewer.IsDisposed || imageViewer.Image != null)
                        return;
                    imageViewer.Invalidate(true);
                    imageViewer.Update();
                }));
            }
            catch { }
        }

        internal void SetContinuousStripSelectionEndpoint(string endpoint)
        {
            // Passes the active snip endpoint to the strip, which uses it for its selection
            // drawing, and repaints.
            _continuousStrip?.SetSnipEndpoint(endpoint);
            _continuousStrip?.Invalidate();
        }

        /// <summary>Tints <see cref="ContinuousPageStripPanel">continuous-scroll strip</see> selection fill/badge to match snip side-panel art.</summary>
        internal void SetContinuousStripSelectionVisual(Color color)
        {
            _continuousStrip?.SetSelectionVisual(color);
        }

        /// <summary>Restores translucent default selection on the continuous strip.</summary>
        internal void ResetContinuousStripSelectionVisuals()
        {
            _continuousStrip?.ResetSelectionVisuals();
        }

        /// <summary>
        /// In continuous mode the page is taken from the DocumentManager, because the hidden
        /// ImageBox image may not yet match currentPage; otherwise the displayed image is used.
        /// Null when no document or non-bitmap image.
        /// </summary>
        private Bitmap GetCurrentInteractionPageBitmap()
        {
            var doc = CurrentDocument;
            if (doc == null)
                return null;
            if (_continuousScrollActive)
                return DocumentManager.GetOrRenderPage(doc, currentPage);
            return imageViewer?.Image as Bitmap;
        }

        /// <summary>Prefetch nearby PDF pages for fast page turns and trim rendered pages farther away.</summary>
        private void PrefetchPdfTextWindow(DocumentEntry doc, int page)
        {
            // The trim call gets a larger ahead count (8) than the prefetch call (5). A failure in
            // either is swallowed so scrolling and page changes continue.
            try
            {
                DocumentManager?.PrefetchPdfPageWindow(doc, page, pagesAhead: 5, pagesBehind: 2);
                DocumentManager?.TrimRenderedPdfPagesAround(doc, page, pagesAhead: 8, pagesBehind: 2);
            }
            catch { }
        }

        /// <summary>
        /// Before any mouse event has been seen, the ImageBox is the source.
        /// </summary>
        private Control Interaction_MouseSource => _interactionMouseSource ?? imageViewer;

        private void SetInteractionMouseSource(object sender)
        {
            // A sender that is not a Control falls back to the ImageBox.
            _interactionMouseSource = sender as Control ?? imageViewer;
        }

        /// <summary>
        /// Converts through screen coordinates so points from the ImageBox or any other control
        /// land in strip client space.
        /// </summary>
        private Point Interaction_PointToStripClient(Control eventSource, Point clientInSource)
        {
            if (eventSource == null || _continuousStrip == null)
                return clientInSource;
            if (eventSource == _continuousStrip)
                return clientInSource;
            return _continuousStrip.PointToClient(eventSource.PointToScreen(clientInSource));
        }

        /// <summary>
        /// The out page is currentPage even on failure. In single-page mode the point must lie
        /// inside the ImageBox client area and, once mapped, inside the image bounds; a point in
        /// the gray margin around a small page fails.
        /// </summary>
        private bool Interaction_TryClientToPageImage(Control eventSource, Point clientInSource, out int page, out Point imagePoint)
        {
            page = currentPage;
            imagePoint = Point.Empty;
            if (CurrentDocument == null)
                return false;

            if (_continuousScrollActive && _continuousStrip != null)
            {
                var pt = Interaction_PointToStripClient(eventSource, clientInSource);
                return _continuousStrip.TryClientPointToPageImage(pt, out page, out imagePoint);
            }

            if (imageViewer?.Image == null)
                return false;

            var clientInViewer = imageViewer.PointToClient(eventSource.PointToScreen(clientInSource));
            var viewerRect = new Rectangle(Point.Empty, imageViewer.ClientSize);
            if (!viewerRect.Contains(clientInViewer))
                return false;

            imagePoint = imageViewer.PointToImage(clientInViewer);
            page = currentPage;
            return new Rectangle(Point.Empty, imageViewer.Image.Size).Contains(imagePoint);
        }

        /// <summary>
        /// In single-page mode only the current page can match, so asking for any other page fails.
        /// </summary>
        private bool Interaction_TryClientToImageOnPage(
            Control eventSource,
            Point clientInSource,
            int pageIndex,
            out Point imagePoint)
        {
            imagePoint = Point.Empty;
            if (pageIndex < 1)
                return false;

            if (_continuousScrollActive && _continuousStrip != null)
            {
                var pt = Interaction_PointToStripClient(eventSource, clientInSource);
                return _continuousStrip.TryClientToImageOnPage(pt, pageIndex, out imagePoint);
            }

            // The page check comes before coordinate mapping because the ImageBox shows only
            // currentPage.
            if (pageIndex != currentPage || imageViewer?.Image == null)
                return false;

            var clientInViewer = imageViewer.PointToClient(eventSource.PointToScreen(clientInSource));
            var viewerRect = new Rectangle(Point.Empty, imageViewer.ClientSize);
            if (!viewerRect.Contains(clientInViewer))
                return false;

            imagePoint = imageViewer.PointToImage(clientInViewer);
            return new Rectangle(Point.Empty, imageViewer.Image.Size).Contains(imagePoint);
        }

        /// <summary>
        /// Returns a rectangle in the event source's client coordinates. In single-page mode
        /// highlights on other pages yield Rectangle.Empty, which the hover and resize checks treat
        /// as no hit.
        /// </summary>
        private Rectangle Interaction_GetHighlightDisplayRect(Control eventSource, HighlightEntry hl)
        {
            if (hl == null || eventSource == null)
                return Rectangle.Empty;
            if (!_continuousScrollActive && hl.Page != currentPage)
                return Rectangle.Empty;

            if (_continuousScrollActive && _continuousStrip != null)
            {
                var rect = _continuousStrip.PageImageRectToClientRect(hl.Page, hl.Rect);
                if (eventSource == _continuousStrip)
                    return rect;
                return eventSource.RectangleToClient(_continuousStrip.RectangleToScreen(rect));
            }

            if (imageViewer == null)
                return Rectangle.Empty;
            // GetOffsetRectangle maps the image rectangle to ImageBox client space, including zoom
            // and scroll.
            var offset = imageViewer.GetOffsetRectangle(hl.Rect);
            if (eventSource == imageViewer)
                return offset;
            return eventSource.RectangleToClient(imageViewer.RectangleToScreen(offset));
        }

        /// <summary>
        /// The strip size is returned only when the strip is both active and the event source;
        /// otherwise the ImageBox size is used.
        /// </summary>
        private Size Interaction_GetViewportClientSize(Control eventSource)
        {
            if (_continuousScrollActive && _continuousStrip != null && eventSource == _continuousStrip)
                return _continuousStrip.ClientSize;
            return imageViewer?.ClientSize ?? Size.Empty;
        }

        /// <summary>
        /// Continuous mode needs only the strip; single-page mode needs an image in the ImageBox.
        /// </summary>
        private bool Interaction_HasDocumentSurface()
        {
            if (CurrentDocument == null)
                return false;
            if (_continuousScrollActive)
                return _continuousStrip != null;
            return imageViewer?.Image != null;
        }

        /// <summary>
        /// Both surfaces are repainted because callers do not know which one shows the change;
        /// failures on either are ignored.
        /// </summary>
        private void Interaction_InvalidateSurfaces()
        {
            try { imageViewer?.Invalidate(); }
            catch { }
            try { _continuousStrip?.Invalidate(); }
            catch { }
        }

        /// <summary>
        /// A null cursor becomes the default arrow. The strip's cursor is set only while it is
        /// active; the ImageBox cursor is set in both modes.
        /// </summary>
        private void Interaction_SetCursor(Cursor cursor)
        {
            try
            {
                if (_continuousScrollActive && _continuousStrip != null)
                    _continuousStrip.Cursor = cursor ?? Cursors.Default;
                if (imageViewer != null)
                    imageViewer.Cursor = cursor ?? Cursors.Default;
            }
            catch { }
        }

        /// <summary>
        /// Only the ImageBox has auto-pan; the strip pans through TryStartContinuousStripPan.
        /// </summary>
        private void Interaction_SetAutoPan(bool enabled)
        {
            try
            {
                if (imageViewer != null)
                    imageViewer.AutoPan = enabled;
            }
            catch { }
        }

        /// <summary>
        /// Context menus open over the strip in continuous mode and over the ImageBox otherwise.
        /// </summary>
        private Control Interaction_ContextMenuSurface =>
            _continuousScrollActive && _continuousStrip != null ? _continuousStrip : imageViewer;

        private Point Interaction_MapToContextMenuClient(Control eventSource, Point clientInSource)
        {
            var surface = Interaction_ContextMenuSurface;
            if (surface == null)
                return clientInSource;
            return surface.PointToClient(eventSource.PointToScreen(clientInSource));
        }

        /// <summary>
        /// When the point cannot be mapped onto the page, the rendered page's center is used.
        /// Example: a 1000x1400 page gives (500, 700); a page that fails to render gives
        /// Point.Empty.
        /// </summary>
        private Point Interaction_MapClientToImageForPage(Control eventSource, Point clientInSource, int page)
        {
            if (Interaction_TryClientToImageOnPage(eventSource, clientInSource, page, out var imagePoint))
                return imagePoint;

            var doc = CurrentDocument;
            var bmp = doc != null ? DocumentManager.GetOrRenderPage(doc, page) : null;
            if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0)
                return Point.Empty;
            return new Point(bmp.Width / 2, bmp.Height / 2);
        }

        /// <summary>
        /// Capture goes to one surface only: the strip when continuous mode is active, otherwise
        /// the ImageBox.
        /// </summary>
        private void Interaction_SetMouseCapture(bool capture)
        {
            try
            {
                if (_continuousScrollActive && _continuousStrip != null)
                    _continuousStrip.Capture = capture;
                else if (imageViewer != null)
                    imageViewer.Capture = capture;
            }
            catch { }
        }

        /// <summary>
        /// Search marks, table-cell overlays and highlights with a page below 1 never get handles.
        /// Redactions always do; other highlights need a linked cell, a note, or an endpoint
        /// containing "multidoc_extract" in any letter case.
        /// </summary>
        private static bool Interaction_CanHoverResizeHandles(HighlightEntry highlight)
        {
            if (highlight == null)
                return false;
            if (highlight.IsSearchHighlight)
                return false;
            if (highlight.IsTableCellReferenceOverlay)
                return false;
            if (highlight.Page < 1)
                return false;
            if (highlight.IsRedaction)
                return true;

            var endpoint = highlight.SnipEndpoint ?? string.Empty;
            bool isMultidocExtract = endpoint.IndexOf("multidoc_extract", StringComparison.OrdinalIgnoreCase) >= 0;
            return highlight.HasLinkedCell || highlight.IsNoteHighlight || isMultidocExtract;
        }

        /// <summary>
        /// Eight 16x16 zones centered on the corners and edge midpoints. Example: for (100, 100,
        /// 200, 50) the top-left zone is (92, 92, 16, 16) and the right-middle zone is (292, 117,
        /// 16, 16), so (95, 95) hits and (150, 110) does not.
        /// </summary>
        private static bool Interaction_IsPointInResizeHandleZone(Rectangle displayRect, Point clientPoint)
        {
            if (displayRect.IsEmpty)
                return false;
            const int zoneSize = 8;
            var zones = new[]
            {
                new Rectangle(displayRect.Left - zoneSize, displayRect.Top - zoneSize, zoneSize * 2, zoneSize * 2),
                new Rectangle(displayRect.Left + displayRect.Width / 2 - zoneSize, displayRect.Top - zoneSize, zoneSize * 2, zoneSize * 2),
                new Rectangle(displayRect.Right - zoneSize, displayRect.Top - zoneSize, zoneSize * 2, zoneSize * 2),
                new Rectangle(displayRect.Right - zoneSize, displayRect.Top + displayRect.Height / 2 - zoneSize, zoneSize * 2, zoneSize * 2),
                new Rectangle(displayRect.Right - zoneSize, displayRect.Bottom - zoneSize, zoneSize * 2, zoneSize * 2),
                new Rectangle(displayRect.Left + displayRect.Width / 2 - zoneSize, displayRect.Bottom - zoneSize, zoneSize * 2, zoneSize * 2),
                new Rectangle(displayRect.Left - zoneSize, displayRect.Bottom - zoneSize, zoneSize * 2, zoneSize * 2),
                new Rectangle(displayRect.Left - zoneSize, displayRect.Top + displayRect.Height / 2 - zoneSize, zoneSize * 2, zoneSize * 2)
            };
            foreach (var zone in zones)
            {
                if (zone.Contains(clientPoint))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the hovered highlight is tested, so handles respond only after the pointer has made
        /// that highlight current.
        /// </summary>
        private bool Interaction_IsPointerOverHighlightResizeHandle(Control eventSource, Point clientInSource)
        {
            if (_hoveredHighlight == null || eventSource == null)
                return false;
            if (!Interaction_CanHoverResizeHandles(_hoveredHighlight))
                return false;
            var displayRect = Interaction_GetHighlightDisplayRect(eventSource, _hoveredHighlight);
            return Interaction_IsPointInResizeHandleZone(displayRect, clientInSource);
        }

        private void ApplyContinuousStripDocumentCursor(Point clientInSource)
        {
            // Sets the strip's default pan cursor. Selection mode, an armed snip and highlight
            // manipulation keep the controller's cursor, and so does a pointer on a resize handle.
            if (_continuousStrip == null || !_continuousScrollActive)
                return;
            if (State.SelectionModeEnabled
                || (_interactionController?.HasActiveSnipMode ?? false)
                || (_interactionController?.IsManipulatingHighlight ?? false))
                return;
            if (Interaction_IsPointerOverHighlightResizeHandle(_continuousStrip, clientInSource))
                return;
            try { _continuousStrip.Cursor = Cursors.SizeAll; }
            catch { }
        }

        private void Interaction_UpdateHoveredHighlight(Control eventSource, Point clientInSource)
        {
            var doc = CurrentDocument;
            HighlightEntry hovered = null;
            // Hover detection is off while a snip mode is armed, so the hovered highlight becomes
            // null and highlight hover drawing stops during snipping.
            if (!(_interactionController?.HasActiveSnipMode ?? false) && doc != null && Interaction_HasDocumentSurface())
            {
                var multiDoc = _continuousScrollActive;
                var viewportClient = Interaction_GetViewportClientSize(eventSource);
                // Walks from the end of the list, so where highlights overlap the one later in the
                // list wins.
                for (int i = doc.Highlights.Count - 1; i >= 0; i--)
                {
                    var hl = doc.Highlights[i];
                    if (hl == null || hl.IsSearchHighlight)
                        continue;
                    // Continuous mode considers every page, since several pages can be on screen;
                    // single-page mode only the current page.
                    if (!(multiDoc || hl.Page == currentPage))
                        continue;
                    var displayRect = Interaction_GetHighlightDisplayRect(eventSource, hl);
                    var canResize = Interaction_CanHoverResizeHandles(hl);
                    bool resizeZoneHit = canResize
                        && Interaction_IsPointInResizeHandleZone(displayRect, clientInSource);
                    bool interiorHit = displayRect.Contains(clientInSource);
                    // The note test passes whether this highlight is currently hovered, since the
                    // visible note area can depend on the hover state.
                    bool noteBoundsHit = ExcelAddIn1.HighlightManager.TryGetVisibleNoteBounds(
                        displayRect,
                        hl,
                        viewportClient,
                        ReferenceEquals(hl, _hoveredHighlight),
                        out var noteBounds)
                        && noteBounds.Contains(clientInSource);
                    if (!(interiorHit || resizeZoneHit || noteBoundsHit))
                        continue;
                    hovered = hl;
                    break;
                }
            }

            // Surfaces are repainted only when the hovered highlight actually changes, not on
            // every mouse move.
            if (!ReferenceEquals(hovered, _hoveredHighlight))
            {
                _hoveredHighlight = hovered;
                if (HighlightManager != null)
                    HighlightManager.HoveredHighlight = _hoveredHighlight;
                if (_continuousStrip != null)
                    _continuousStrip.HoveredHighlight = _hoveredHighlight;
                Interaction_InvalidateSurfaces();
            }
        }

        private void ContinuousStrip_MouseClick(object sender, MouseEventArgs e)
        {
            // Clicks on the strip reach the same controller methods as ImageBox clicks; the
            // recorded source tells the helpers which surface's coordinates to use.
            SetInteractionMouseSource(sender);
            _interactionController?.HandleMouseClick(e);
        }

        private void ContinuousStrip_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            SetInteractionMouseSource(sender);
            _interactionController?.HandleMouseDoubleClick(e);
        }

        private void ContinuousStrip_MouseDown(object sender, MouseEventArgs e)
        {
            SetInteractionMouseSource(sender);
            // Focus moves to this control so keys such as Escape reach it after a press on the
            // strip.
            try { Focus(); }
            catch { }
            // Hover is updated before the controller sees the press, so it can act on the
            // highlight under the pointer; panning is tried afterwards so the controller's snip or
            // manipulation state can prevent it.
            Interaction_UpdateHoveredHighlight(_continuousStrip, e.Location);
            _interactionController?.HandleMouseDown(e);
            TryStartContinuousStripPan(e);
        }

        private void ContinuousStrip_MouseMove(object sender, MouseEventArgs e)
        {
            SetInteractionMouseSource(sender);
            // While panning, hover tracking and controller moves are skipped so a pan drag does
            // not also move or resize highlights.
            if (_isContinuousStripPan)
            {
                UpdateContinuousStripPan(e);
                return;
            }
            Interaction_UpdateHoveredHighlight(_continuousStrip, e.Location);
            _interactionController?.HandleMouseMove(e);
            ApplyContinuousStripDocumentCursor(e.Location);
        }

        private async void ContinuousStrip_MouseUp(object sender, MouseEventArgs e)
        {
            SetInteractionMouseSource(sender);
            // A pan drag ends here and its mouse-up is not forwarded, so the controller never sees
            // a release for a drag it did not see as a selection.
            if (_isContinuousStripPan)
            {
                EndContinuousStripPan();
                return;
            }
            if (_interactionController != null)
                await _interactionController.HandleMouseUpAsync(e).ConfigureAwait(true);
        }

        private void TryStartContinuousStripPan(MouseEventArgs e)
        {
            // Panning starts only for a left press in continuous mode with no selection mode,
            // armed snip or highlight manipulation.
            if (e.Button != MouseButtons.Left || scrollPanel == null || _continuousStrip == null)
                return;
            if (!_continuousScrollActive || State.SelectionModeEnabled)
                return;
            if (_interactionController?.HasActiveSnipMode ?? false)
                return;
            if (_interactionController?.IsManipulatingHighlight ?? false)
                return;

            _isContinuousStripPan = true;
            _continuousStripPanStartScreen = _continuousStrip.PointToScreen(e.Location);
            _continuousStripPanScrollStart = new Point(
                _continuousStrip.ViewportScrollX,
                _continuousStrip.ViewportScrollY);
            _continuousStrip.Cursor = Cursors.SizeAll;
            // Capture keeps mouse moves coming to the strip while the pointer leaves it during the
            // drag.
            _continuousStrip.Capture = true;
        }

        private void UpdateContinuousStripPan(MouseEventArgs e)
        {
            if (scrollPanel == null || _continuousStrip == null)
                return;

            var screenNow = _continuousStrip.PointToScreen(e.Location);
            var deltaX = screenNow.X - _continuousStripPanStartScreen.X;
            var deltaY = screenNow.Y - _continuousStripPanStartScreen.Y;
            // Example: a pan starting at scroll (0, 1000) with the pointer moving 40 px up gives
            // deltaY -40 and a new Y of 1040; moving 30 px right from X 0 gives -30, clamped to 0.
            var newScrollX = Math.Max(0, _continuousStripPanScrollStart.X - deltaX);
            var newScrollY = Math.Max(0, _continuousStripPanScrollStart.Y - deltaY);
            // Rebasing is off during the drag and flushed when it ends; visible-page notifications
            // stay on so the page label follows the pan.
            _continuousStrip.SetLogicalScrollPosition(scrollPanel, newScrollX, newScrollY, notifyVisiblePageChanged: true, allowRebase: false, sourcePhase: ContinuousScrollPhase.UserScrolling);
        }

        private void EndContinuousStripPan()
        {
            // The flag is cleared first so mouse moves that arrive while ending are no longer
            // treated as pan.
            _isContinuousStripPan = false;
            try { _continuousStrip.Capture = false; }
            catch { }
            try
            {
                var cursorInStrip = _continuousStrip.PointToClient(System.Windows.Forms.Cursor.Position);
                ApplyContinuousStripDocumentCursor(cursorInStrip);
            }
            catch { }
            if (scrollPanel != null && _continuousStrip != null)
            {
                // After the deferred rebase the current page is re-read from the final scroll
                // position.
                _continuousStrip.FlushIdleRebase(scrollPanel);
                SyncCurrentPageFromContinuousScroll();
            }
        }

        private void ImageViewerControl_MouseDown(object sender, MouseEventArgs e)
        {
            Focus();
            // Middle-button panning of the ImageBox starts here.
            if (e.Button == MouseButtons.Middle && imageViewer != null)
            {
                _isMiddlePan = true;
                _middlePanStart = e.Location;
                // AutoScrollPosition is top-left offset used for scrolling.
                _middlePanScrollStart = imageViewer.AutoScrollPosition;
                imageViewer.Cursor = Cursors.Hand;
                imageViewer.Capture = true;
            }
        }
        private void ImageViewerControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape checks run in a fixed order: armed snip cancel, then a continuous-mode drag,
            // then the interaction controller, then SelectionHandler, and finally a plain
            // snip-mode disable.
            if (e.KeyCode == Keys.Escape && TryCancelActiveSnipModeFromEscape())
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (_continuousScrollActive && _continuousStrip != null && State.SelectionModeEnabled
                && e.KeyCode == Keys.Escape && State.IsSelecting)
            {
                State.ResetSelection();
                _continuousStrip.Cursor = Cursors.Default;
                _continuousStrip.Invalidate();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (_interactionController?.HandleKeyDown(e.KeyData) ?? false)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            var wasSelecting = SelectionHandler.IsSelecting;
            if (SelectionHandler.HandleKeyDown(e.KeyCode))
            {
                // An Escape that cancelled a drag in progress keeps the snip mode armed; any other
                // key SelectionHandler handles also disables snip mode.
                if (!(e.KeyCode == Keys.Escape && wasSelecting))
                    DisableSnipMode();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Escape && HasActiveSnipMode())
            {
                DisableSnipMode();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>Ends middle-button panning, then forwards the mouse-up to the interaction controller.</summary>
        private async void ImageViewer_MouseUp(object sender, MouseEventArgs e)
        {
            // Middle-button panning stops before the release is forwarded, and capture and cursor
            // are restored.
            SetInteractionMouseSource(sender);
            // End panning
            if (e.Button == MouseButtons.Middle && _isMiddlePan)
            {
                _isMiddlePan = false;
                imageViewer.Capture = false;
                imageViewer.Cursor = Cursors.Default;
            }
            if (_interactionController != null)
                await _interactionController.HandleMouseUpAsync(e).ConfigureAwait(true);
        }

        // App shortcuts + Escape cancel (drag or armed snip) regardless of Excel/active host.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Masking with Keys.KeyCode drops modifier bits, so Shift+Escape is treated as Escape.
            // The checks mirror the KeyDown order, so the keys are caught even when focus is in a
            // host control.
            if ((keyData & Keys.KeyCode) == Keys.Escape && TryCancelActiveSnipModeFromEscape())
                return true;

            if (_continuousScrollActive && _continuousStrip != null && State.SelectionModeEnabled
                && (keyData & Keys.KeyCode) == Keys.Escape && State.IsSelecting)
            {
                State.ResetSelection();
                _continuousStrip.Cursor = Cursors.Default;
                _continuousStrip.Invalidate();
                return true;
            }
            if (_interactionController?.HandleKeyDown(keyData) ?? false)
                return true;
            var wasSelecting = SelectionHandler.IsSelecting;
            if (SelectionHandler.HandleKeyDown(keyData))
            {
                if (!((keyData & Keys.KeyCode) == Keys.Escape && wasSelecting))
                    DisableSnipMode();
                return true;
            }
            if ((keyData & Keys.KeyCode) == Keys.Escape && HasActiveSnipMode())
            {
                DisableSnipMode();
                return true;
            }
            // Keys none of the handlers took go to normal processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Catches Escape before normal key processing to cancel an active snip mode.</summary>
        public override bool PreProcessMessage(ref Message msg)
        {
            // Only messages with code 0x0100 whose WParam is Escape are checked here, and only
            // while a snip mode is armed; everything else passes to SelectionHandler and then the
            // base class.
            if (msg.Msg == 0x0100 && (int)msg.WParam == (int)Keys.Escape && TryCancelActiveSnipModeFromEscape())
                return true;

            if (SelectionHandler.HandlePreProcessMessage(ref msg))
                return true;
            return base.PreProcessMessage(ref msg);
        }

        private bool IsActivelyDrawingSnipSelection()
        {
            // Either an ImageBox drag or a strip drag in selection mode counts.
            if (SelectionHandler?.IsSelecting ?? false)
                return true;
            return _continuousScrollActive && State.SelectionModeEnabled && State.IsSelecting;
        }

        /// <summary>
        /// Clears whichever drag is in progress and restores the armed cursor, so the snip mode
        /// stays ready for a new drag.
        /// </summary>
        private void AbortActiveSnipSelection()
        {
            try
            {
                if (_continuousScrollActive && _continuousStrip != null
                    && State.SelectionModeEnabled && State.IsSelecting)
                {
                    State.ResetSelection();
                    _continuousStrip.Invalidate();
                }
            }
            catch { }

            try
            {
                if (SelectionHandler?.IsSelecting ?? false)
                    SelectionHandler.CancelSelection();
            }
            catch { }

            RestoreActiveSnipModeCursor();
        }

        private void RestoreActiveSnipModeCursor()
        {
            // Without an armed snip mode the cursor is left as it is.
            if (!HasActiveSnipMode())
                return;

            var snipKey = _interactionController?.CurrentSnipKey;
            Interaction_SetCursor(string.Equals(snipKey, SnipOmitKey, StringComparison.Ordinal)
                ? Cursors.Hand
                : Cursors.Cross);
        }

        private bool TryCancelActiveSnipModeFromEscape()
        {
            // Escape works in two steps: the first press drops a drag in progress, the next press
            // disables the mode. Without an armed mode it returns false and the key continues to
            // other handlers.
            if (!HasActiveSnipMode())
                return false;

            if (IsActivelyDrawingSnipSelection())
            {
                AbortActiveSnipSelection();
                return true;
            }

            DisableSnipMode();
            return true;
        }

        // Public methods
        public void GoToPage(int page)
        {
            // Same as DisplayPage(page); the page lands at the top.
            DisplayPage(page);
        }

        public void HighlightRegion(Rectangle rect)
        {
            // In continuous mode the rectangle becomes State.SelectionRect, which the strip
            // shares, and the strip scrolls it into view on the current page.
            if (_continuousScrollActive && _continuousStrip != null && scrollPanel != null && CurrentDocument != null)
            {
                State.SelectionRect = rect;
                _continuousStrip.ScrollPageRectVisible(scrollPanel, currentPage, rect);
                _continuousStrip.Invalidate();
                return;
            }

            _stateController?.HighlightRegion(rect);
        }

        /// <summary>Scroll the continuous strip to <paramref name="page"/> and pulse its glow rect for
        /// <paramref name="durationMs"/> at <paramref name="intervalMs"/> period. In the single-page
        /// viewer the region is highlighted and flashed instead.</summary>
        public void FlashDocumentHighlight(int page, Rectangle imageRect, Color color, int durationMs = 900, int intervalMs = 120)
        {
            // Invalid pages and empty rectangles are ignored in both modes.
            var doc = CurrentDocument;
            if (doc == null || page < 1 || page > doc.PageCount || imageRect.IsEmpty)
                return;

            if (_continuousScrollActive && _continuousStrip != null && scrollPanel != null)
            {
                _continuousStrip.ScrollPageRectVisible(scrollPanel, page, imageRect);
                _continuousStrip.BeginFlash(page, imageRect, color, durationMs, intervalMs);
            }
            else
            {
                // Single-page mode: the region is highlighted through the same path as
                // HighlightRegion, then flashed on the ImageBox.
                HighlightRegion(imageRect);
                HighlightManager?.FlashHighlight(imageRect, color, durationMs, intervalMs);
            }
        }

        /// <summary>
        /// Enter selection mode for a single snip.
        /// </summary>
        public void EnableSnipMode(string snipKey, string endpoint = "/ocr", Color? overrideColor = null, bool applyCellColor = false, bool isSumMode = false, bool keepSnipModeActive = false)
        {
            // The default "/ocr" endpoint is one that TracksBackendSnipRequest counts as a backend
            // request.
            _interactionController?.EnableSnipMode(snipKey, endpoint, overrideColor, applyCellColor, isSumMode, keepSnipModeActive);
        }

        /// <summary>
        /// Disable active snip modes and reset cursor.
        /// </summary>
        public void DisableSnipMode()
        {
            _interactionController?.DisableSnipMode();
        }

        private bool HasActiveSnipMode()
        {
            // A whitespace-only key counts as no mode.
            return !string.IsNullOrWhiteSpace(_interactionController?.CurrentSnipKey);
        }

        public void CancelSnipOperations()
        {
            // The mode is disabled first, then every open backend request is canceled and reported
            // as ended.
            DisableSnipMode();
            CancelPendingSnipRequests();
        }

        public void EnableOmitMode()
        {
            _interactionController?.EnableOmitMode(SnipOmitKey);
        }

        public void EnableNoteMode()
        {
            _interactionController?.EnableNoteMode(SnipNoteKey);
        }

        public void EnableRedactMode()
        {
            _interactionController?.EnableRedactMode(SnipRedactKey);
        }



        public void LoadDocuments(IEnumerable<string> paths, bool silentOnEmpty = false)
        {
            // Loading is delegated to the document controller; nothing happens when it is null.
            _documentController?.LoadDocuments(paths, silentOnEmpty);
        }

        public void ClearDocuments()
        {
            _documentController?.ClearDocuments();
        }

        internal int RemoveDocumentsAt(IEnumerable<int> indexes)
        {
            // Returns 0 when there is no document controller.
            return _documentController?.RemoveDocumentsAt(indexes) ?? 0;
        }

        public void RefreshAfterDocumentMutation()
        {
            _documentController?.RefreshAfterMutation();
        }

        /// <summary>Redraw snip/highlight overlays after <see cref="State.Highlights"/> was replaced (linked rows, Ctrl+K, cell recolor, etc.).</summary>
        public void RefreshHighlightsFromState()
        {
            // HighlightManager is rebound to the current page, then the strip refreshes, and both
            // surfaces repaint.
            var doc = CurrentDocument;
            if (doc != null)
                HighlightManager?.SetDocument(doc, currentPage);
            try { _continuousStrip?.RefreshAfterHighlightChange(); }
            catch { }
            try { _continuousStrip?.Invalidate(); }
            catch { }
            try { imageViewer?.Invalidate(); }
            catch { }
        }

        /// <summary>Clears the navigation accent pulse on both the single-page ImageBox and the
        /// continuous-scroll strip. Safe to call any time the owning workbook changes sheets or
        /// detaches — no-op if nothing is pulsating.</summary>
        public void ClearNavigationFlash()
        {
            // Each clear is independent, so a failure on one surface does not skip the other.
            try { HighlightManager?.ClearFlash(); }
            catch { }
            try { _continuousStrip?.ClearFlash(); }
            catch { }
        }

        private void ResetViewerAfterRemovingAllDocuments()
        {
            _documentController?.ClearDocuments();
        }

        public ExcelAddIn1.CysaFenWorkbookState CaptureState(string workbookFullName = null, ExcelAddIn1.CysaFenWorkbookState previousState = null)
        {
            // Null when there is no document controller.
            return _documentController?.CaptureState(workbookFullName, previousState);
        }

        public Task<bool> CompleteToolHostSnipAsync(
            string snipType,
            DocumentEntry document,
            Rectangle realRect,
            int selectionPage,
            Excel.Range targetCell,
            string noteText = null,
            string snipId = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Without a controller the result is a completed false task rather than an exception.
            if (_interactionController == null)
                return Task.FromResult(false);

            return _interactionController.CompleteToolHostSnipAsync(
                snipType,
                document,
                realRect,
                selectionPage,
                targetCell,
                noteText,
                snipId,
                cancellationToken);
        }

        public void ApplyPersistedState(ExcelAddIn1.CysaFenWorkbookState state, Excel.Workbook workbook = null)
        {
            _documentController?.ApplyPersistedState(state, workbook);
        }

        public bool TryFocusDocument(string path)
        {
            return TryFocusDocument(path, null);
        }

        public bool TryFocusDocument(string path, int? pageOverride)
        {
            // False when there is no document controller.
            return _documentController?.TryFocusDocument(path, pageOverride) ?? false;
        }

        internal void RefreshSearchAvailability()
        {
            _documentController?.RefreshSearchAvailability();
        }

        /// <summary>
        /// Runs document initialization and enables search through the document controller.
        /// </summary>
        private async Task RunInitializationAndEnableSearchAsync(List<string> documentPaths)
        {
            await _documentController?.RunInitializationAndEnableSearchAsync(documentPaths);
        }

        public void DisplayPage(int pageIndex)
        {
            // The public overload lands at the top of the page; the private one lets
            // wheel-boundary paging land at the bottom.
            _documentController?.DisplayPage(pageIndex, false);
        }

        private void DisplayPage(int pageIndex, bool landAtBottom)
        {
            _documentController?.DisplayPage(pageIndex, landAtBottom);
        }

        public void RefreshUserPreferences()
        {
            // Reapplies zoom, selection visual and auto-move settings after preferences change;
            // without a navigation panel the auto-move direction falls back to Down.
            _zoomController?.ApplyZoomPreference();
            _interactionController?.RefreshSelectionVisual();
            _navigationPanel?.ApplyConfiguredAutoMoveDirection();
            _interactionController?.SetSnipAutoMoveDirection(_navigationPanel?.AutoMoveDirection ?? SnipAutoMoveDirection.Down);
            // Only an active strip is told about scroll speed changes.
            if (_continuousScrollActive && _continuousStrip != null)
                _continuousStrip.NotifyScrollSpeedPreferenceChanged();
            imageViewer?.Invalidate();
        }

        public void ApplyPdfImageOcrSetting()
        {
            _documentController?.ApplyPdfImageOcrSetting();
        }

        private void NavigationPanel_PageRequested(object sender, PageRequestedEventArgs e)
        {
            // A null argument is ignored.
            if (e == null)
                return;
            DisplayPage(e.PageNumber);
        }
        private static bool TryGetSnipColor(string snipKey, out Color color)
        {
            // Keys not listed, including omit and redact, return false with Color.Empty.
            switch (snipKey)
            {
                case SnipTextKey:
                    color = SnipColors.Text;
                    return true;
                case SnipTableKey:
                    color = SnipColors.Table;
                    return true;
                case SnipErrorKey:
                    color = SnipColors.Error;
                    return true;
                case SnipTickKey:
                    color = SnipColors.Tick;
                    return true;
                case SnipSumKey:
                    color = SnipColors.Sum;
                    return true;
                case SnipNoteKey:
                    color = SnipColors.Note;
                    return true;
                default:
                    color = Color.Empty;
                    return false;
            }
        }

        public void NextPage(bool landAtBottom = false)
        {
            var doc = CurrentDocument;
            if (doc == null)
                return;

            // In continuous mode a page step scrolls by one scroll bar arrow step, the way the
            // scroll bar's arrow moves; currentPage then follows through VisiblePageChanged rather
            // than being set here.
            if (UseMultiPageContinuousScroll && _continuousScrollActive && _continuousStrip != null && scrollPanel != null)
            {
                _continuousStrip.ScrollDocumentWideLikeScrollbarLineArrow(scrollPanel, 1);
                return;
            }

            // Single-page mode stops at the last page without wrapping.
            if (currentPage < doc.PageCount)
                DisplayPage(currentPage + 1, landAtBottom);
        }

        public void PrevPage(bool landAtBottom = false)
        {
            if (CurrentDocument == null) return;

            var doc = CurrentDocument;

            if (UseMultiPageContinuousScroll && _continuousScrollActive && _continuousStrip != null && scrollPanel != null)
            {
                _continuousStrip.ScrollDocumentWideLikeScrollbarLineArrow(scrollPanel, -1);
                return;
            }

            // Single-page mode stops at page 1.
            if (currentPage > 1)
                DisplayPage(currentPage - 1, landAtBottom);
        }

        private void UpdatePageControls()
        {
            var doc = CurrentDocument;
            // With no document the label shows page currentPage of 0.
            int total = doc?.PageCount ?? 0;
            _navigationPanel?.UpdatePageStatus(currentPage, total);

            // When no document is loaded, drop AutoScrollMinSize to 0. Otherwise
            // a stale non-zero value from the previous doc makes _hScroll.Maximum > 0 and
            // the scrollbars look enabled in their "disabled" colors at app startup.
            if (total == 0 && imageViewer != null)
                imageViewer.AutoScrollMinSize = System.Drawing.Size.Empty;
        }

        private void NavigationPanel_SearchNext(object sender, EventArgs e)
        {
            _searchController?.MoveToNextResult();
        }

        private void SetViewerImage(Bitmap bmp)
        {
            // May be called from a background thread; the call is re-posted to the UI thread with
            // the same bitmap.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<Bitmap>(SetViewerImage), bmp);
                return;
            }

            imageViewer.Image = bmp;
            // A new image is fitted to the width; a null image clears the scroll extent and the
            // displayed-path marker.
            if (bmp != null)
            {
                InitializeImageView(bmp);
            }
            else
            {
                imageViewer.AutoScrollMinSize = Size.Empty;
                _displayedDocumentPath = null;
            }
        }

        /// <summary>
        /// Fit page to viewport width and put the image top-left at the viewport origin.
        /// </summary>
        private void InitializeImageView(Bitmap bmp)
        {
            // Continuous mode does its own fitting, so nothing is done then.
            if (bmp == null)
                return;

            if (_continuousScrollActive)
                return;

            // A first fit uses the current sizes; the deferred refit corrects it once layout has
            // settled, but only if the same bitmap is still shown and continuous mode has not
            // started.
            ApplyFitWidthZoomAndResetScroll(bmp);
            // Layout may finish after this message loop turn; refit using the canvas center in image space.
            var capturedBmp = bmp;
            BeginInvoke(new Action(() =>
            {
                if (_continuousScrollActive)
                    return;
                if (ReferenceEquals(imageViewer?.Image, capturedBmp))
                    ApplyFitWidthZoomKeepingViewCenter(capturedBmp);
            }));
        }

        private void ApplyFitWidthZoomAndResetScroll(Bitmap bmp)
        {
            // Example: a 1000x1400 page at 78% gives a scroll extent of 780x1092, and scrolling
            // goes back to the top-left.
            if (_continuousScrollActive)
                return;

            var fitZoomPercent = CalculateInitialFitZoomPercent(bmp);
            imageViewer.Zoom = fitZoomPercent;

            int scaledW = (int)Math.Round(bmp.Width * (fitZoomPercent / 100.0));
            int scaledH = (int)Math.Round(bmp.Height * (fitZoomPercent / 100.0));

            // Keep AutoScrollMinSize aligned with actual scaled image so the scrollbars
            // reflect reality.
            imageViewer.AutoScrollMinSize = new Size(Math.Max(0, scaledW), Math.Max(0, scaledH));
            imageViewer.AutoScrollPosition = Point.Empty;
        }

        /// <summary>
        /// Fit width (vertical scrollbar band) and keep the previously visible center in view.
        /// </summary>
        private void ApplyFitWidthZoomKeepingViewCenter(Bitmap bmp)
        {
            // Unlike the reset variant, the point at the viewport center is kept in view across
            // the zoom change.
            if (_continuousScrollActive)
                return;
            if (bmp == null || imageViewer == null)
                return;

            Point centerInImage = Point.Empty;
            // The center is taken only when the ImageBox is at least 8x8 and shows an image; it is
            // read before the zoom changes, so it is in the old zoom's image space.
            bool haveCenter = imageViewer.Image != null
                              && imageViewer.ClientSize.Width >= 8
                              && imageViewer.ClientSize.Height >= 8;
            if (haveCenter)
            {
                try
                {
                    var vc = new Point(imageViewer.ClientSize.Width / 2, imageViewer.ClientSize.Height / 2);
                    centerInImage = imageViewer.PointToImage(vc);
                }
                catch
                {
                    haveCenter = false;
                }
            }

            var fitZoomPercent = CalculateInitialFitZoomPercent(bmp);
            imageViewer.Zoom = fitZoomPercent;

            int scaledW = (int)Math.Round(bmp.Width * (fitZoomPercent / 100.0));
            int scaledH = (int)Math.Round(bmp.Height * (fitZoomPercent / 100.0));
            imageViewer.AutoScrollMinSize = new Size(Math.Max(0, scaledW), Math.Max(0, scaledH));

            if (haveCenter)
            {
                try
                {
                    var vc = new Point(imageViewer.ClientSize.Width / 2, imageViewer.ClientSize.Height / 2);
                    // ScrollTo puts the saved image point back at the viewport center under the
                    // new zoom; if that throws, scrolling resets to the top-left.
                    imageViewer.ScrollTo(centerInImage, vc);
                }
                catch
                {
                    imageViewer.AutoScrollPosition = Point.Empty;
                }
            }
            else
            {
                imageViewer.AutoScrollPosition = Point.Empty;
            }
        }

        /// <summary>
        /// Uses the image box client size; when it is too small to be a real layout size
        /// (e.g. control not laid out yet) the parent scroll panel size is used instead.
        /// </summary>
        private int CalculateInitialFitZoomPercent(Bitmap bmp)
        {
            // Example: before layout the ImageBox reports 0x0 while scrollPanel reports 700x500,
            // so the fit uses 700x500.
            int viewportWidth = imageViewer?.ClientSize.Width ?? 0;
            int viewportHeight = imageViewer?.ClientSize.Height ?? 0;

            if (viewportWidth < 8 || viewportHeight < 8)
            {
                if (scrollPanel != null)
                {
                    viewportWidth = Math.Max(viewportWidth, scrollPanel.ClientSize.Width);
                    viewportHeight = Math.Max(viewportHeight, scrollPanel.ClientSize.Height);
                }
            }

            return CalculateInitialFitZoomPercent(bmp, viewportWidth, viewportHeight);
        }

        private static int CalculateInitialFitZoomPercent(
            Bitmap bmp,
            int viewportWidth,
            int viewportHeight,
            bool reserveWidthForNativeVerticalScrollbar = true)
        {
            // Missing or zero-sized bitmaps give 100%.
            if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0)
                return 100;

            // Zero or negative viewport sizes fall back to 800x600.
            if (viewportWidth <= 0) viewportWidth = 800;
            if (viewportHeight <= 0) viewportHeight = 600;

            // Fit is by width only; height matters only for deciding whether a vertical scroll bar
            // will appear.
            double scaleX = (double)viewportWidth / bmp.Width;

            // Reserve the vertical scrollbar width when the fitted page is taller than the viewport.
            bool pageIsTallerThanViewport = viewportHeight > 0 && bmp.Height * scaleX > viewportHeight;
            // Example: a 1000x1400 page in an 800x600 viewport is taller when fitted (1120 > 600);
            // with a 17 px scroll bar the width used is 783, giving 78%, and without the
            // reservation it gives 80%.
            if (pageIsTallerThanViewport && reserveWidthForNativeVerticalScrollbar)
            {
                int reducedWidth = Math.Max(1, viewportWidth - SystemInformation.VerticalScrollBarWidth);
                scaleX = (double)reducedWidth / bmp.Width;
            }

            if (double.IsNaN(scaleX) || double.IsInfinity(scaleX) || scaleX <= 0)
                return 100;

            int zoom = (int)Math.Round(scaleX * 100.0);
            // Example: a 2000 px wide page in a 100 px viewport computes 5% and returns 25.
            if (zoom < MinInitialZoomPercent) return MinInitialZoomPercent;
            if (zoom > MaxInitialZoomPercent) return MaxInitialZoomPercent;
            return zoom;
        }

        private void ImageViewerControl_Load(object sender, EventArgs e)
        {
            
        }

        // Unified mouse event forwarding to SelectionHandler
        private void ImageViewer_MouseClick(object sender, MouseEventArgs e)
        {
            // Records the ImageBox as the mouse source before the interaction controller handles
            // the click.
            SetInteractionMouseSource(sender);
            _interactionController?.HandleMouseClick(e);
        }

        private void ImageViewer_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            SetInteractionMouseSource(sender);
            _interactionController?.HandleMouseDoubleClick(e);
        }

        private void ImageViewer_MouseDown(object sender, MouseEventArgs e)
        {
            SetInteractionMouseSource(sender);
            _interactionController?.HandleMouseDown(e);
        }

        /// <summary>Push the app's palette onto the embedded navigation panel so navigation, search
        /// boxes, and buttons swap to Dark / Custom while keeping Excel's chrome native.</summary>
        public void ApplyNavigationTheme(
            bool useDark,
            Color? customBackColor = null)
        {
            // The theme values are also kept for the note editor and other dialogs opened through
            // the interaction host.
            _useDarkDialogs = useDark;
            _dialogBackColor = customBackColor;
            _navigationPanel?.ApplyTheme(useDark, customBackColor);
        }

        public void SetCancelSnipEnabled(bool enabled)
        {
            _navigationPanel?.SetCancelSnipEnabled(enabled);
        }

        public void SetAddDocumentButtonVisible(bool visible)
        {
            _navigationPanel?.SetAddDocumentButtonVisible(visible);
        }

        /// <summary>Pad the inner navigation strip away from the viewer's painted outer border so it sits comfortably inside Excel's own horizontal frame rule.</summary>
        public void SetNavigationContentPadding(Padding padding)
        {
            _navigationPanel?.SetContentPadding(padding);
        }

        /// <summary>Dock a host-owned control on the navigation panel's right edge (after the viewer's own buttons).</summary>
        public void AddNavigationTrailingControl(Control control)
        {
            _navigationPanel?.AddTrailingControl(control);
        }

        /// <summary>Inserts a control immediately after the document picker (host toolbars such as Excel helpers).</summary>
        public void AddNavigationControlAfterDocumentPicker(Control control)
        {
            _navigationPanel?.AddControlAfterDocumentPicker(control);
        }

        /// <summary>Inserts a control immediately after the page count (before search fields).</summary>
        public void AddNavigationControlAfterPageScroller(Control control)
        {
            _navigationPanel?.AddControlAfterPageScroller(control);
        }

        /// <summary>Hides or shows the Expand-and-highlight, Extract, No Match, and Summation buttons on the navigation panel.</summary>
        public void SetSearchActionButtonsVisible(bool visible)
        {
            _navigationPanel?.SetSearchActionButtonsVisible(visible);
        }

        /// <summary>Hides or shows the Image OCR toolbar button (runs native OCR on embedded images).</summary>
        public void SetImageOcrButtonVisible(bool visible)
        {
            _navigationPanel?.SetImageOcrButtonVisible(visible);
        }

        /// <summary>Hides the Image OCR control while the current document is a PDF — for UI layers that enable OCR only for non-PDF types.</summary>
        public void SetImageOcrButtonSuppressed(bool suppressed)
        {
            _navigationPanel?.SetImageOcrButtonSuppressed(suppressed);
        }

        /// <summary>Narrows the document picker for side-panel hosts (Excel); restores a wider picker when false.</summary>
        public void SetCompactDocumentPickerMode(bool enabled)
        {
            _navigationPanel?.SetCompactDocumentPickerMode(enabled);
        }

        /// <summary>Moves page navigation under the document picker (narrow vertical rail).</summary>
        public void SetVerticalPageNavMode(bool enabled)
        {
            _navigationPanel?.SetVerticalPageNavMode(enabled);
        }

        /// <summary>
        /// Recolors the viewer's image canvas and the gap areas around the image so they under-color body gray.
        /// Used by the embedded viewer item to match surrounding panel corners.
        /// </summary>
        public void SetViewerSurfaceColors(Color canvasColor, Color? imageBackColor = null)
        {
            // The canvas color goes to this control, scrollPanel, the strip and the first table
            // layout child; the ImageBox gets imageBackColor when given.
            try { BackColor = canvasColor; }
            catch { }

            if (scrollPanel != null)
                scrollPanel.BackColor = canvasColor;

            if (imageViewer != null)
                imageViewer.BackColor = imageBackColor ?? canvasColor;
            if (_continuousStrip != null)
            {
                try { _continuousStrip.BackColor = canvasColor; }
                catch { }
            }

            // The mainLayout TableLayoutPanel sits between us and scrollPanel,
            // but it is mostly covered by scrollPanel and the navigation panel.
            // Its filler cell occasionally peeks out as a white-ish strip.
            foreach (Control child in Controls)
            {
                // The first TableLayoutPanel among the direct children is mainLayout, created in
                // the constructor.
                if (child is TableLayoutPanel layout)
                {
                    try { layout.BackColor = canvasColor; }
                    catch { }
                    break;
                }
            }
        }

        /// <summary>Refreshes the embedded navigation panel's page label and prev/next button states.</summary>
        public void RefreshPageNavigationState()
        {
            // Unlike UpdatePageControls, the ImageBox scroll extent is not touched here.
            var doc = CurrentDocument;
            int total = doc?.PageCount ?? 0;
            _navigationPanel?.UpdatePageStatus(currentPage, total);
        }

        /// <summary>Re-syncs the navigation panel's document picker with the current DocumentManager contents.</summary>
        public void RefreshDocumentList()
        {
            // With no documents everything is reset here, leaving continuous mode; otherwise the
            // document controller rebuilds from the current list.
            if (DocumentManager == null || DocumentManager.Count == 0)
            {
                _currentDocumentIndex = -1;
                currentFilePath = null;
                currentPage = 1;
                _navigationPanel?.ClearDocuments();
                ExitMultiPageContinuousView();
                UpdatePageControls();
                return;
            }

            _documentController?.RefreshAfterMutation();
        }

        private (int requestId, CancellationToken cancellationToken) RegisterActiveSnipRequest(string snipKey, string endpoint)
        {
            // Ids start at 1 and grow by one per request under the lock, so concurrent
            // registrations never share an id.
            lock (_snipRequestLock)
            {
                var requestId = ++_nextSnipRequestId;
                var request = new ActiveSnipRequest(snipKey, endpoint);
                _activeSnipRequests[requestId] = request;
                return (requestId, request.CancellationSource.Token);
            }
        }

        private ActiveSnipRequest CompleteActiveSnipRequest(int requestId)
        {
            ActiveSnipRequest request = null;
            lock (_snipRequestLock)
            {
                // Removing under the lock guarantees only one of this method and
                // CancelPendingSnipRequests disposes the token source and reports the end.
                if (_activeSnipRequests.TryGetValue(requestId, out request))
                    _activeSnipRequests.Remove(requestId);
            }

            try { request?.CancellationSource.Dispose(); }
            catch { }
            return request;
        }

        private void CancelPendingSnipRequests()
        {
            List<ActiveSnipRequest> requests;
            // The list is copied and cleared under the lock; cancellation, disposal and events run
            // outside it, so subscribers cannot block other threads waiting for the lock.
            lock (_snipRequestLock)
            {
                requests = _activeSnipRequests.Values.ToList();
                _activeSnipRequests.Clear();
            }

            foreach (var request in requests)
            {
                try { request.CancellationSource.Cancel(); }
                catch { }
                try { request.CancellationSource.Dispose(); }
                catch { }
                OcrRequestStateChanged?.Invoke(this, new OcrRequestStateChangedEventArgs(
                    request.SnipKey, request.Endpoint, false));
            }
        }

        private static bool TracksBackendSnipRequest(string endpoint)
        {
            // Null or whitespace endpoints are never tracked. Matching is a case-insensitive
            // substring test: "/OCR" and "/detect_table" are tracked, while "multidoc_extract" is
            // not.
            if (string.IsNullOrWhiteSpace(endpoint))
                return false;
            return endpoint.IndexOf("/ocr", StringComparison.OrdinalIgnoreCase) >= 0
                || endpoint.IndexOf("detect_table", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ClearLinkedCell(HighlightEntry hl)
        {
            _stateController?.ClearLinkedCell(hl);
        }

        /// <summary>
        /// Removes the highlights on <paramref name="workbookPath"/> + <paramref name="worksheetName"/>
        /// that are linked to <paramref name="cellAddress"/>.
        /// </summary>
        public int RemoveHighlightsForCell(string workbookPath, string worksheetName, string cellAddress)
        {
            // Returns 0 when there is no state controller.
            return _stateController?.RemoveHighlightsForCell(workbookPath, worksheetName, cellAddress) ?? 0;
        }

        public void ClearLinkedCellForHighlight(HighlightEntry highlight)
        {
            _stateController?.ClearLinkedCell(highlight);
        }

        public void RequestHighlightGeometryRefresh()
        {
            NotifyHighlightGeometryChanged();
        }

        private void NotifyHighlightGeometryChanged()
        {
            // The strip relayout and subscriber exceptions are swallowed so geometry notifications
            // never throw into mouse handlers.
            try
            {
                _continuousStrip?.RefreshAfterHighlightChange();
                HighlightGeometryChanged?.Invoke(this, EventArgs.Empty);
            }
            catch { }
        }

        private void ContinuousStrip_InlineNoteEditCompleted(object sender, EventArgs e)
        {
            // Notifies listeners of the changed note size before the viewer state is saved.
            NotifyHighlightGeometryChanged();
            // The note is saved as other local changes are.
            try { Globals.ThisAddIn?.PersistViewerStateForViewer(this); }
            catch { }
        }

        private void BeginInlineNoteEdit(DocumentEntry document, HighlightEntry highlight, bool isNew)
        {
            // Edits are started only for the document currently shown; any other document is
            // ignored.
            if (document == null || highlight == null || !ReferenceEquals(document, CurrentDocument))
                return;
            _continuousStrip?.BeginInlineNoteEdit(highlight, isNew);
        }

        private void GrowInlineNoteToFit(HighlightEntry highlight)
        {
            _continuousStrip?.GrowInlineNoteToFit(highlight);
        }

        private static void GetPreferredNoteStyle(out Color noteTextColor, out Color noteBgColor, out float noteFontSize)
        {
            noteTextColor = _lastNoteTextColor;
            noteBgColor = _lastNoteBgColor;
            // A non-positive stored size returns the default font size.
            noteFontSize = _lastNoteFontSize > 0f ? _lastNoteFontSize : Utils.DefaultNoteFontSize;
        }

        /// <summary>Stores the most recently used note colors and font size for later notes and persists them across sessions.</summary>
        private static void SetPreferredNoteStyle(Color noteTextColor, Color noteBgColor, float noteFontSize)
        {
            // Empty colors and non-positive sizes are replaced by defaults before storing. The
            // in-memory values are set before saving, so a failed save still affects later notes
            // in this session.
            _lastNoteTextColor = noteTextColor.IsEmpty ? Utils.DefaultNoteTextColor : noteTextColor;
            _lastNoteBgColor = noteBgColor.IsEmpty ? Utils.DefaultNoteBackgroundColor : noteBgColor;
            _lastNoteFontSize = noteFontSize > 0f ? noteFontSize : Utils.DefaultNoteFontSize;
            try
            {
                var settings = ExcelAddIn1.Properties.Settings.Default;
                settings.LastNoteTextColor = Utils.ToHex(_lastNoteTextColor);
                settings.LastNoteBackgroundColor = Utils.ToHex(_lastNoteBgColor);
                settings.LastNoteFontSize = _lastNoteFontSize;
                settings.Save();
            }
            catch { }
        }

        /// <summary>Recolor the background of the continuous strip outside the page images.</summary>
        public void SetContinuousDocumentCanvasColor(Color color)
        {
            if (_continuousStrip == null)
                return;
            _continuousStrip.BackColor = color;
            _continuousStrip.Invalidate();
        }

        /// <summary>Shows the note editor and returns the chosen text and style.</summary>
        private bool TryPromptForNote(string currentNote, bool currentShowOnImage, Color currentTextColor, Color currentBgColor, float currentFontSize, bool isStandaloneNoteBox, out string noteText, out bool showOnImage, out Color noteTextColor, out Color noteBgColor, out float noteFontSize)
        {
            // On cancel the method returns false with noteText null and the other outputs holding
            // the passed values, empty colors and non-positive sizes replaced by defaults.
            noteText = null;
            showOnImage = currentShowOnImage;
            var defText = Utils.DefaultNoteTextColor;
            var defBg = Utils.DefaultNoteBackgroundColor;
            var defFont = Utils.DefaultNoteFontSize;
            noteTextColor = currentTextColor.IsEmpty ? defText : currentTextColor;
            noteBgColor = currentBgColor.IsEmpty ? defBg : currentBgColor;
            noteFontSize = currentFontSize > 0 ? currentFontSize : defFont;
            using (var dlg = new NoteEditorForm(currentNote ?? string.Empty, currentShowOnImage, noteTextColor, noteBgColor, noteFontSize, isStandaloneNoteBox))
            {
                dlg.ApplyTheme(_useDarkDialogs, _dialogBackColor);
                // Only an OK result updates the outputs and makes the chosen style the preferred
                // one.
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                noteText = dlg.NoteText;
                showOnImage = dlg.ShowNoteOnImage;
                noteFontSize = dlg.NoteFontSize;
                noteTextColor = dlg.NoteTextColor;
                noteBgColor = dlg.NoteBackgroundColor;
                SetPreferredNoteStyle(noteTextColor, noteBgColor, noteFontSize);
                return true;
            }
        }


        private void ImageViewer_MouseMove(object sender, MouseEventArgs e)
        {
            SetInteractionMouseSource(sender);
            if (_isMiddlePan && imageViewer != null)
            {
                // AutoScrollPosition reads back negative offsets but is set with positive ones, so
                // the start is negated. Example: start read as (0, -200) and the pointer moves 30
                // px down, giving 200 - 30 = 170, so the content follows the pointer.
                int deltaX = e.Location.X - _middlePanStart.X;
                int deltaY = e.Location.Y - _middlePanStart.Y;

                // Convert natural drag delta to AutoScrollPosition (negative coordinates).
                int newScrollX = -_middlePanScrollStart.X - deltaX;
                int newScrollY = -_middlePanScrollStart.Y - deltaY;

                imageViewer.AutoScrollPosition = new Point(newScrollX, newScrollY);
            }
            else
            {
                // Without a middle-button pan, moves update hover and go to the interaction
                // controller.
                Interaction_UpdateHoveredHighlight(imageViewer, e.Location);
                _interactionController?.HandleMouseMove(e);
            }
        }

        /// <summary>
        /// Returns true when point should keep selection behavior instead of host cell-hover.
        /// Includes note/snip surfaces and snip edge-resize radius over persisted highlights.
        /// </summary>
        private bool IsSnipAtClientPoint(Point clientPoint)
        {
            try
            {
                // A highlight being moved or resized keeps selection behavior wherever the pointer
                // is.
                if (_interactionController?.IsManipulatingHighlight ?? false)
                    return true;

                var doc = CurrentDocument;
                if (doc == null || imageViewer?.Image == null)
                    return false;
                // An armed snip mode returns false, so the new snip can start anywhere, even over
                // existing highlights.
                if (_interactionController?.HasActiveSnipMode ?? false)
                    return false;

                var viewportClient = imageViewer.ClientSize;
                for (int i = doc.Highlights.Count - 1; i >= 0; i--)
                {
                    var hl = doc.Highlights[i];
                    // Only highlights on the current page that carry a linked cell or a
                    // "multidoc_extract" endpoint count; unlinked notes and redactions do not.
                    if (hl == null || hl.Page != currentPage || hl.IsSearchHighlight || hl.IsTableCellReferenceOverlay)
                        continue;
                    var ep = hl.SnipEndpoint ?? string.Empty;
                    bool isMultidocExtract = ep.IndexOf("multidoc_extract", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!hl.HasLinkedCell && !isMultidocExtract)
                        continue;

                    // Coordinates are ImageBox client points, since SelectionHandler is bound to
                    // the ImageBox.
                    var displayRect = imageViewer.GetOffsetRectangle(hl.Rect);
                    bool resizeZoneHit = Interaction_CanHoverResizeHandles(hl)
                        && Interaction_IsPointInResizeHandleZone(displayRect, clientPoint);
                    bool interiorHit = displayRect.Contains(clientPoint);
                    bool noteBoundsHit = ExcelAddIn1.HighlightManager.TryGetVisibleNoteBounds(
                        displayRect,
                        hl,
                        viewportClient,
                        ReferenceEquals(hl, _hoveredHighlight),
                        out var noteBounds)
                        && noteBounds.Contains(clientPoint);
                    if (interiorHit || resizeZoneHit || noteBoundsHit)
                        return true;
                }

                return false;
            }
            catch
            {
                // Any failure counts as no hit, so the selection proceeds.
                return false;
            }
        }

        // The empty viewer's placeholder asks for documents: import them into the active
        // workbook through the document dialog.
        private void ImageViewer_PlaceholderImportRequested(object sender, EventArgs e)
        {
            // The active workbook may be null; the import then has no workbook to store into.
            var activeOwnerWorkbook = Globals.ThisAddIn?.Application?.ActiveWorkbook;
            ImportDocumentsFromDialog(this, activeOwnerWorkbook);
        }

        /// <summary>
        /// Shows the Add Documents dialog (multi-select) and loads the chosen files after the
        /// existing ones, storing them in the workbook or in its document pack.
        /// The dialog is bound to <paramref name="owner"/> (or this control when null).
        /// </summary>
        public void ImportDocumentsFromDialog(IWin32Window owner = null, Excel.Workbook workbookContext = null)
        {
            // Viewer state is set up for the target workbook before the dialog opens; failures are
            // ignored.
            try
            {
                if (workbookContext != null)
                    Globals.ThisAddIn?.EnsureViewerStateForWorkbook(workbookContext, this);
                else
                    Globals.ThisAddIn?.EnsureViewerState(this);
            }
            catch { }

            using (var ofd = new OpenFileDialog())
            {
                // The filter lists images, PDF and Word documents together in one entry.
                ofd.Filter = "Supported files|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.pdf;*.doc;*.docx";
                ofd.Multiselect = true;
                ofd.Title = "Select Documents";
                IWin32Window chooserOwner = owner ?? this;
                // A canceled dialog or an empty selection returns without loading anything.
                if (ofd.ShowDialog(chooserOwner) != DialogResult.OK || ofd.FileNames.Length == 0)
                    return;

                var selected = new List<string>(ofd.FileNames);
                // Per-workbook targeting: the host passes its workbook so imports go into
                // the workbook that owns this viewer's tab; otherwise the active workbook is used.
                var targetWorkbook = workbookContext
                                     ?? Globals.ThisAddIn?.Application?.ActiveWorkbook;
                // Storage choice: a workbook already in pack mode gets copies in its pack;
                // otherwise the pack is offered when AlwaysUseDocumentPack is set or the total
                // reaches the threshold, and files are embedded in the workbook when no pack is
                // used.
                var packService = new DocumentPackService();
                bool packModeActive = targetWorkbook != null && packService.IsPackMode(targetWorkbook);
                int previousCount = DocumentManager?.Count ?? 0;
                int incomingCount = ofd.FileNames.Length;

                int packThreshold = 20;
                bool alwaysUsePack = false;
                try
                {
                    // The threshold is at least 1, and stays 20 if settings cannot be read.
                    // Example: 15 loaded plus 6 chosen is 21, which reaches 20 and prompts.
                    packThreshold = Math.Max(1, Properties.Settings.Default.DocumentPackThreshold);
                    alwaysUsePack = Properties.Settings.Default.AlwaysUseDocumentPack;
                }
                catch
                {
                }

                bool shouldImportIntoExistingPack = targetWorkbook != null && packModeActive;
                if (shouldImportIntoExistingPack)
                {
                    // Copies into the existing pack. Errors with no copied files stop the import;
                    // errors with some copies are shown and the copies still load.
                    selected = packService.CopyImportPathsIntoPack(targetWorkbook, ofd.FileNames, out var copyError);
                    if (!string.IsNullOrWhiteSpace(copyError))
                    {
                        if (selected == null || selected.Count == 0)
                        {
                            MessageBox.Show(copyError, "Save with documents", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        MessageBox.Show(copyError, "Save with documents", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else if (targetWorkbook != null && !packModeActive && (alwaysUsePack || previousCount + incomingCount >= packThreshold))
                {
                    // With AlwaysUseDocumentPack the prompt is skipped and treated as Yes.
                    var answer = alwaysUsePack
                        ? DialogResult.Yes
                        : MessageBox.Show(
                            $"This workbook will have {packThreshold} or more documents. Save the workbook and documents in one folder to keep Excel fast?\n\nChoose Yes to save with documents (recommended). Choose No to keep embedding files inside the workbook.",
                            "Save with documents",
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Question);

                    if (answer == DialogResult.Cancel)
                        return;

                    if (answer == DialogResult.Yes)
                    {
                        // When pack creation fails, "Canceled." stops silently, other errors are
                        // shown, and if the workbook nonetheless ended up in pack mode the files
                        // are copied into it; otherwise the import falls through to embedding
                        // below.
                        if (!packService.TryCreatePack(targetWorkbook, this, chooserOwner, out var packError))
                        {
                            if (!string.Equals(packError, "Canceled.", StringComparison.OrdinalIgnoreCase))
                            {
                                MessageBox.Show(
                                    string.IsNullOrWhiteSpace(packError)
                                        ? "Could not create the document pack."
                                        : packError,
                                    "Save with documents",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                            }

                            if (string.Equals(packError, "Canceled.", StringComparison.OrdinalIgnoreCase))
                                return;

                            if (packService.IsPackMode(targetWorkbook))
                            {
                                selected = packService.CopyImportPathsIntoPack(targetWorkbook, ofd.FileNames, out var packedCopyError);
                                if (!string.IsNullOrWhiteSpace(packedCopyError))
                                {
                                    if (selected == null || selected.Count == 0)
                                    {
                                        MessageBox.Show(
                                            packedCopyError,
                                            "Save with documents",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Warning);
                                        return;
                                    }
                                }

                                // Counts are taken again right before loading so the audit log
                                // covers only documents added by this call.
                                previousCount = DocumentManager?.Count ?? 0;
                                LoadDocuments(selected);
                                LogImportedDocuments(targetWorkbook, previousCount);
                                return;
                            }
                        }
                        else
                        {
                            // A newly created pack receives copies of the chosen files, which load
                            // from there.
                            selected = packService.CopyImportPathsIntoPack(targetWorkbook, ofd.FileNames, out var packedCopyError);
                            if (!string.IsNullOrWhiteSpace(packedCopyError))
                            {
                                if (selected == null || selected.Count == 0)
                                {
                                    MessageBox.Show(
                                        packedCopyError,
                                        "Save with documents",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                                    return;
                                }
                            }

                            previousCount = DocumentManager?.Count ?? 0;
                            LoadDocuments(selected);
                            LogImportedDocuments(targetWorkbook, previousCount);
                            return;
                        }
                    }
                }

                // Reached for No, for a failed pack creation that left no pack, for imports below
                // the threshold, and for existing-pack imports.
                previousCount = DocumentManager?.Count ?? 0;
                LoadDocuments(selected);

                // Embedding applies to "No", to a failed pack creation and to imports below the
                // threshold, and only to the files that loaded. If embedding throws, the loaded
                // documents stay after the warning.
                if (targetWorkbook != null && !shouldImportIntoExistingPack && DocumentManager != null)
                {
                    try
                    {
                        // Example: 3 documents before and 5 after the load embeds indexes 3 and 4,
                        // using each document's original path.
                        new EmbeddedSourceStore().EmbedSources(targetWorkbook, Enumerable.Range(previousCount, DocumentManager.Count - previousCount)
                            .Select(i => DocumentManager.GetDocument(i).OriginalPath).ToList());
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Embed on import failed: " + ex.Message, "Embed on Import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                // Logs only documents beyond previousCount, whichever storage path was taken.
                LogImportedDocuments(targetWorkbook, previousCount);
            }
        }

        internal bool ImportDocumentsHeadless(
            Excel.Workbook workbook,
            IEnumerable<string> sourcePaths,
            string explicitPackFolder,
            out List<string> loadedPaths,
            out string storageMode,
            out bool savedDuringImport,
            out string error)
        {
            // Outputs are set first so every early return leaves them defined: no loaded paths, no
            // storage mode, no save, and an error message when it fails.
            loadedPaths = new List<string>();
            storageMode = null;
            savedDuringImport = false;
            error = null;
            if (workbook == null)
            {
                error = "An explicit workbook is required for CysaFen import.";
                return false;
            }

            // Blank paths are dropped, the rest made absolute and de-duplicated
            // case-insensitively, so "C:\a.pdf" and "c:\A.PDF" count once.
            var selected = (sourcePaths ?? Enumerable.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (selected.Count == 0)
            {
                error = "At least one document path is required.";
                return false;
            }

            // Every path must exist before anything is changed; the first missing one is reported.
            string missing = selected.FirstOrDefault(path => !File.Exists(path));
            if (!string.IsNullOrWhiteSpace(missing))
            {
                error = "Document not found: " + missing;
                return false;
            }

            try { Globals.ThisAddIn?.EnsureViewerStateForWorkbook(workbook, this); }
            catch { }

            var packService = new DocumentPackService();
            bool packModeActive = packService.IsPackMode(workbook);
            int packThreshold = 20;
            bool alwaysUsePack = false;
            try
            {
                packThreshold = Math.Max(1, Properties.Settings.Default.DocumentPackThreshold);
                alwaysUsePack = Properties.Settings.Default.AlwaysUseDocumentPack;
            }
            catch { }
            int previousCount = DocumentManager?.Count ?? 0;
            // A pack is used when the workbook is already in pack mode, an explicit folder is
            // given, the setting demands it, or the total reaches the threshold.
            bool shouldUsePack = packModeActive
                                 || !string.IsNullOrWhiteSpace(explicitPackFolder)
                                 || alwaysUsePack
                                 || previousCount + selected.Count >= packThreshold;

            if (shouldUsePack)
            {
                if (!packModeActive)
                {
                    string folder = explicitPackFolder;
                    if (string.IsNullOrWhiteSpace(folder))
                    {
                        string workbookFolder = null;
                        string workbookName = null;
                        try
                        {
                            workbookFolder = Path.GetDirectoryName(workbook.FullName);
                            workbookName = Path.GetFileNameWithoutExtension(workbook.Name);
                        }
                        catch
                        {
                        }

                        // Without a folder and name from the workbook, for example a workbook that
                        // has not been saved, a folder must be passed explicitly.
                        if (string.IsNullOrWhiteSpace(workbookFolder) || string.IsNullOrWhiteSpace(workbookName))
                        {
                            error = "A pack_folder is required when an unsaved workbook reaches document-pack mode.";
                            return false;
                        }

                        // The default folder sits beside the workbook and is named after it with a
                        // fixed suffix.
                        folder = Path.Combine(workbookFolder, workbookName + " CysaFen Pack");
                    }

                    string packedWorkbookPath = Path.Combine(Path.GetFullPath(folder), workbook.Name);
                    string liveWorkbookPath = null;
                    try { liveWorkbookPath = Path.GetFullPath(workbook.FullName); }
                    catch { }
                    // A workbook file of the same name in the folder blocks pack creation unless
                    // it is this very workbook.
                    if (File.Exists(packedWorkbookPath)
                        && !string.Equals(packedWorkbookPath, liveWorkbookPath, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "The document-pack folder already contains an unrelated workbook with the same name: " + packedWorkbookPath;
                        return false;
                    }

                    if (!packService.TryCreatePackInFolder(workbook, this, folder, out error))
                        return false;
                    // Creating the pack saves the workbook, which callers learn through
                    // savedDuringImport.
                    savedDuringImport = true;
                }

                loadedPaths = packService.CopyImportPathsIntoPack(workbook, selected, out error);
                // A partial copy continues with the copied files and keeps the error text, so a
                // call can return true with an error set.
                if (!string.IsNullOrWhiteSpace(error) && loadedPaths.Count == 0)
                    return false;
                storageMode = "document_pack";
            }
            else
            {
                try
                {
                    var store = new EmbeddedSourceStore();
                    store.EmbedSources(workbook, selected);
                    // Embedded imports load from the paths resolved from the embedded metadata,
                    // not from the source paths.
                    loadedPaths = store.ResolveLoadPathsFromEmbeddedMetadata(workbook, selected);
                    storageMode = "embedded";
                }
                catch (Exception ex)
                {
                    error = "Embed on import failed: " + ex.Message;
                    return false;
                }
            }

            LoadDocuments(loadedPaths, silentOnEmpty: true);
            LogImportedDocuments(workbook, previousCount);
            // True when at least one path was passed to the loader.
            return loadedPaths.Count > 0;
        }
        private void LogImportedDocuments(Excel.Workbook workbook, int previousCount)
        {
            int newCount = DocumentManager?.Count ?? 0;
            // Nothing is logged without a workbook or when the document count did not grow.
            if (workbook == null || DocumentManager == null || newCount <= previousCount)
                return;

            var imported = new List<DocumentAuditInfo>();
            // Only documents appended by the import are logged; documents whose audit info is null
            // are skipped.
            for (int i = previousCount; i < DocumentManager.Count; i++)
            {
                var info = DocumentAuditInfo.FromDocument(DocumentManager.GetDocument(i));
                if (info != null)
                    imported.Add(info);
            }

            if (imported.Count > 0)
                CysaFenAuditSheet.LogImportedDocuments(workbook, imported);
        }

        private void ImageViewer_MouseWheel(object sender, MouseEventArgs e)
        {
            // Wheel zooming and scrolling are left to the zoom controller.
            _zoomController?.HandleMouseWheel(e);
        }

        private void ImageViewer_ScrollPastBottom(object sender, EventArgs e)
        {
            // Example: two bottom-boundary events 100 ms apart change the page once, because the
            // second falls inside the 180 ms cooldown.
            if (!CanProcessWheelBoundaryPageChange())
                return;

            NextPage(false);
            MarkWheelBoundaryPageChange();
        }

        private void ImageViewer_ScrollPastTop(object sender, EventArgs e)
        {
            if (!CanProcessWheelBoundaryPageChange())
                return;

            // Scrolling past the top opens the previous page at its bottom, so wheel scrolling
            // reads continuously upward.
            PrevPage(true);
            MarkWheelBoundaryPageChange();
        }

        private bool CanProcessWheelBoundaryPageChange()
        {
            return DateTime.UtcNow - _lastWheelBoundaryPageChangeUtc >= WheelBoundaryPageChangeCooldown;
        }

        private void MarkWheelBoundaryPageChange()
        {
            _lastWheelBoundaryPageChangeUtc = DateTime.UtcNow;
        }

        // Dispose the OcrService when the control is disposed
        protected override void Dispose(bool disposing)
        {
            // Open snip requests are canceled first, while subscribers are still attached to
            // receive the end events.
            if (disposing)
            {
                CancelPendingSnipRequests();
                if (_continuousStrip != null)
                {
                    _continuousStrip.MouseClick -= ContinuousStrip_MouseClick;
                    _continuousStrip.MouseDoubleClick -= ContinuousStrip_MouseDoubleClick;
                    _continuousStrip.MouseDown -= ContinuousStrip_MouseDown;
                    _continuousStrip.MouseMove -= ContinuousStrip_MouseMove;
                    _continuousStrip.MouseUp -= ContinuousStrip_MouseUp;
                }
                if (scrollPanel != null)
                    scrollPanel.Resize -= ScrollPanel_OnResizeRelayoutStrip;
                try { Resize -= ImageViewerControl_OnResizeContinuousRefit; }
                catch { }
                // Application.Idle is static, so a handler left subscribed would keep calling into
                // this control after disposal.
                UnhookContinuousZoomRefitIdle();
                _continuousStrip?.DetachDocumentWideScrollBar();

                // The OCR service is disposed in every case, while documents are cleared only when
                // this control owns the DocumentManager.
                _ocrService?.Dispose();
                this.HighlightManager?.Dispose();
                this.SelectionHandler?.Dispose();
                if (_ownsDocumentManager)
                    _documentController?.ClearDocuments();
                if (imageViewer is CustomImageBox customImageBox)
                    customImageBox.PlaceholderImportRequested -= ImageViewer_PlaceholderImportRequested;
                if (components != null)
                {
                    components.Dispose();
                    components = null;
                }
            }
            base.Dispose(disposing);
        }

        // Designer generated code
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ImageViewerControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ImageViewerControl";
            this.Load += new System.EventHandler(this.ImageViewerControl_Load);
            this.ResumeLayout(false);
        }
    // Call this from your zoom event handler
    public void SuppressNextZoomOnce() =>
        _zoomController?.SuppressNextZoomOnce();

        /// <summary>
        /// Export calls go to the export controller, which reads the document and page through its
        /// host; without it nothing happens.
        /// </summary>
        public void ExportCurrentPage(bool includeHighlights, bool redactionsOnly)
        {
            _exportController?.ExportCurrentPage(includeHighlights, redactionsOnly);
        }

        public void ExportCurrentDocument(bool includeHighlights, bool redactionsOnly)
        {
            _exportController?.ExportCurrentDocument(includeHighlights, redactionsOnly);
        }

        public void ExportCurrentPage(ExportSnipFilter snipFilter)
        {
            _exportController?.ExportCurrentPage(snipFilter);
        }

        public void ExportCurrentDocument(ExportSnipFilter snipFilter)
        {
            _exportController?.ExportCurrentDocument(snipFilter);
        }

        /// <summary>Exports <paramref name="documentIndex"/> for the given page with the chosen
        /// annotation filter.</summary>
        public void ExportDocumentWithOptions(
            int documentIndex,
            int? pageIndex,
            ExportSnipFilter snipFilter)
        {
            // The page-range overload takes a start and end page in place of one page.
            _exportController?.ExportDocumentWithOptions(documentIndex, pageIndex, snipFilter);
        }

        /// <summary>Page-range overload of <see cref="ExportDocumentWithOptions(int, int?, ExportSnipFilter)"/>.
        /// <paramref name="snipFilter"/> controls which annotations (snips / notes / redaction boxes)
        /// are included.</summary>
        public void ExportDocumentWithOptions(
            int documentIndex,
            int? startPage,
            int? endPage,
            ExportSnipFilter snipFilter)
        {
            _exportController?.ExportDocumentWithOptions(documentIndex, startPage, endPage, snipFilter);
        }

        /// <summary>
        /// Each host adapter wraps this control and reads its private fields on every access, so
        /// controllers always see current values; a null viewer throws at construction.
        /// </summary>
        private sealed class ImageViewerStateHost : IImageViewerStateHost
        {
            private readonly ImageViewerControl _viewer;

            public ImageViewerStateHost(ImageViewerControl viewer)
            {
                _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            }

            public Control OwnerControl => _viewer;
            public Cyotek.Windows.Forms.ImageBox ImageViewer => _viewer.imageViewer;
            public ViewerState State => _viewer.State;
            public DocumentManager DocumentManager => _viewer.DocumentManager;
            public ExcelService ExcelService => _viewer._excelService;
        }

        private sealed class ImageViewerZoomHost : IImageViewerZoomHost
        {
            private readonly ImageViewerControl _viewer;

            public ImageViewerZoomHost(ImageViewerControl viewer)
            {
                _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            }

            public Control OwnerControl => _viewer;
            public Cyotek.Windows.Forms.ImageBox ImageViewer => _viewer.imageViewer;
        }

        private sealed class ImageViewerSearchHost : IImageViewerSearchHost
        {
            private readonly ImageViewerControl _viewer;

            public ImageViewerSearchHost(ImageViewerControl viewer)
            {
                _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            }

            public DocumentManager DocumentManager => _viewer.DocumentManager;
            public DocumentEntry CurrentDocument => _viewer.CurrentDocument;
            public int CurrentDocumentIndex => _viewer._currentDocumentIndex;
            public int CurrentPage => _viewer.currentPage;
            public Cyotek.Windows.Forms.ImageBox ImageViewer => _viewer.imageViewer;
            public DocumentNavigationPanel NavigationPanel => _viewer._navigationPanel;

            public void DisplayPage(int pageIndex)
            {
                _viewer.DisplayPage(pageIndex);
            }

            public void ActivateDocument(int index, int? pageOverride = null)
            {
                _viewer._documentController?.ActivateDocument(index, pageOverride);
            }

            public void HighlightRegion(Rectangle rect)
            {
                _viewer.HighlightRegion(rect);
            }
        }

        private sealed class ImageViewerInteractionHost : IImageViewerInteractionHost
        {
            private readonly ImageViewerControl _viewer;

            public ImageViewerInteractionHost(ImageViewerControl viewer)
            {
                _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            }

            public DocumentManager DocumentManager => _viewer.DocumentManager;
            public DocumentEntry CurrentDocument => _viewer.CurrentDocument;
            public int CurrentPage => _viewer.currentPage;
            public string CurrentFilePath => _viewer.currentFilePath;
            /// <summary>
            /// The interaction controller gets the page bitmap chosen by mode, not the raw ImageBox
            /// image.
            /// </summary>
            public Bitmap CurrentImage => _viewer.GetCurrentInteractionPageBitmap();
            public ImageBox ImageViewer => _viewer.imageViewer;
            public HighlightManager HighlightManager => _viewer.HighlightManager;
            public HighlightEntry HoveredHighlight => _viewer._hoveredHighlight;
            public ExcelService ExcelService => _viewer._excelService;
            public OcrService OcrService => _viewer._ocrService;
            public SelectionHandler SelectionHandler => _viewer.SelectionHandler;
            public bool UseDarkDialogs => _viewer._useDarkDialogs;
            public Color? DialogBackColor => _viewer._dialogBackColor;
            public Control InteractionMouseSource => _viewer.Interaction_MouseSource;

            public void SetContinuousStripSelectionEndpoint(string endpoint)
            {
                _viewer.SetContinuousStripSelectionEndpoint(endpoint);
            }

            public void SetContinuousStripSelectionVisual(Color color)
            {
                _viewer.SetContinuousStripSelectionVisual(color);
            }

            public void ResetContinuousStripSelectionVisuals()
            {
                _viewer.ResetContinuousStripSelectionVisuals();
            }

            public bool HasInteractionDocumentSurface() => _viewer.Interaction_HasDocumentSurface();
            public bool TryClientToPageImage(Control eventSource, Point clientInSource, out int page, out Point imagePoint)
                => _viewer.Interaction_TryClientToPageImage(eventSource, clientInSource, out page, out imagePoint);
            public bool TryClientToImageOnPage(Control eventSource, Point clientInSource, int pageIndex, out Point imagePoint)
                => _viewer.Interaction_TryClientToImageOnPage(eventSource, clientInSource, pageIndex, out imagePoint);
            public Rectangle GetHighlightDisplayRect(Control eventSource, HighlightEntry hl)
                => _viewer.Interaction_GetHighlightDisplayRect(eventSource, hl);
            public Size GetInteractionViewportClientSize(Control eventSource) => _viewer.Interaction_GetViewportClientSize(eventSource);
            public void InvalidateInteractionSurfaces() => _viewer.Interaction_InvalidateSurfaces();
            public void SetInteractionCursor(Cursor cursor) => _viewer.Interaction_SetCursor(cursor);
            public void SetInteractionAutoPan(bool enabled) => _viewer.Interaction_SetAutoPan(enabled);
            public Control ContextMenuSurface => _viewer.Interaction_ContextMenuSurface;
            public Point MapToContextMenuClient(Control eventSource, Point clientInSource)
                => _viewer.Interaction_MapToContextMenuClient(eventSource, clientInSource);
            public Point MapClientToImageForPage(Control eventSource, Point clientInSource, int page)
                => _viewer.Interaction_MapClientToImageForPage(eventSource, clientInSource, page);
            public void SetInteractionMouseCapture(bool capture) => _viewer.Interaction_SetMouseCapture(capture);

            public void NotifySnipModeChanged(string snipKey, bool isActive)
            {
                // The event is raised with the viewer as sender, not the controller.
                _viewer.SnipModeChanged?.Invoke(_viewer, new SnipModeChangedEventArgs(snipKey, isActive));
            }

            public bool TryGetSnipColor(string snipKey, out Color color)
            {
                return ImageViewerControl.TryGetSnipColor(snipKey, out color);
            }

            public bool TryPromptForNote(
                string currentNote, bool currentShowOnImage,
                Color currentTextColor, Color currentBgColor, float currentFontSize,
                bool isStandaloneNoteBox,
                out string noteText, out bool showOnImage,
                out Color noteTextColor, out Color noteBgColor, out float noteFontSize)
            {
                return _viewer.TryPromptForNote(
                    currentNote,
                    currentShowOnImage,
                    currentTextColor,
                    currentBgColor,
                    currentFontSize,
                    isStandaloneNoteBox,
                    out noteText,
                    out showOnImage,
                    out noteTextColor,
                    out noteBgColor,
                    out noteFontSize);
            }

            public void GetPreferredNoteStyle(out Color noteTextColor, out Color noteBgColor, out float noteFontSize)
            {
                ImageViewerControl.GetPreferredNoteStyle(out noteTextColor, out noteBgColor, out noteFontSize);
            }

            public void SetPreferredNoteStyle(Color noteTextColor, Color noteBgColor, float noteFontSize)
            {
                ImageViewerControl.SetPreferredNoteStyle(noteTextColor, noteBgColor, noteFontSize);
            }

            public void BeginInlineNoteEdit(DocumentEntry document, HighlightEntry highlight, bool isNew)
            {
                _viewer.BeginInlineNoteEdit(document, highlight, isNew);
            }

            public void GrowInlineNoteToFit(HighlightEntry highlight)
            {
                _viewer.GrowInlineNoteToFit(highlight);
            }

            public void ClearLinkedCell(HighlightEntry highlight) => _viewer.ClearLinkedCell(highlight);
            public void NotifyHighlightGeometryChanged() => _viewer.NotifyHighlightGeometryChanged();

            public void PersistViewerStateAfterLocalChange()
            {
                try
                {
                    Globals.ThisAddIn?.PersistViewerStateForViewer(_viewer);
                }
                catch { }
            }
        }

        private sealed class ImageViewerDocumentHost : IImageViewerDocumentHost
        {
            private readonly ImageViewerControl _viewer;

            public ImageViewerDocumentHost(ImageViewerControl viewer)
            {
                _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            }

            public DocumentManager DocumentManager => _viewer.DocumentManager;
            public DocumentEntry CurrentDocument => _viewer.CurrentDocument;
            /// <summary>
            /// The setters write directly into the viewer's fields, so the document controller can
            /// change the selected document, page and path without going through public methods.
            /// </summary>
            public int CurrentDocumentIndex
            {
                get => _viewer._currentDocumentIndex;
                set => _viewer._currentDocumentIndex = value;
            }
            public int CurrentPage
            {
                get => _viewer.currentPage;
                set => _viewer.currentPage = value;
            }
            public string CurrentFilePath
            {
                get => _viewer.currentFilePath;
                set => _viewer.currentFilePath = value;
            }
            public string DisplayedDocumentPath
            {
                get => _viewer._displayedDocumentPath;
                set => _viewer._displayedDocumentPath = value;
            }
            public Panel ScrollPanel => _viewer.scrollPanel;
            public ImageBox ImageViewer => _viewer.imageViewer;
            public HighlightManager HighlightManager => _viewer.HighlightManager;
            public DocumentNavigationPanel NavigationPanel => _viewer._navigationPanel;
            public ViewerState State => _viewer.State;
            public ImageViewerSearchController SearchController => _viewer._searchController;

            public void SetViewerImage(Bitmap bmp) => _viewer.SetViewerImage(bmp);
            public void UpdatePageControls() => _viewer.UpdatePageControls();
            public void UpdateDocumentSelector() => _viewer.UpdateDocumentSelector();
            public bool UseMultiPageContinuousScroll => _viewer.UseMultiPageContinuousScroll;
            /// <summary>
            /// Reports the live continuous flag so the document controller can choose between
            /// entering the strip and scrolling it.
            /// </summary>
            public bool IsContinuousScrollActive => _viewer._continuousScrollActive;

            public void EnterMultiPageContinuousView(DocumentEntry doc, int pageIndex, bool landAtBottom)
            {
                _viewer.EnterMultiPageContinuousView(doc, pageIndex, landAtBottom);
            }

            public void ScrollContinuousToPage(int pageIndex, bool landAtBottom)
            {
                _viewer.ScrollContinuousToPage(pageIndex, landAtBottom);
            }

            public void ExitMultiPageContinuousView()
            {
                _viewer.ExitMultiPageContinuousView();
            }
        }

        private sealed class ImageViewerExportHost : IImageViewerExportHost
        {
            private readonly ImageViewerControl _viewer;

            public ImageViewerExportHost(ImageViewerControl viewer)
            {
                _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            }

            public DocumentManager DocumentManager => _viewer.DocumentManager;
            public int CurrentDocumentIndex => _viewer._currentDocumentIndex;
            public int CurrentPage => _viewer.currentPage;
        }

        /// <summary>
        /// Holds the key and endpoint reported in the end event and the token source whose token
        /// the interaction controller receives; the token source is disposed exactly once by
        /// whichever method removes the request.
        /// </summary>
        private sealed class ActiveSnipRequest
        {
            public ActiveSnipRequest(string snipKey, string endpoint)
            {
                SnipKey = snipKey;
                Endpoint = endpoint;
                CancellationSource = new CancellationTokenSource();
            }

            public string SnipKey { get; }
            public string Endpoint { get; }
            public CancellationTokenSource CancellationSource { get; }
        }
    }
}
