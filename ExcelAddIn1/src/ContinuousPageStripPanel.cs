/*
 * Draws a vertical strip of page bitmaps and keeps it scrolled inside a parent ScrollableControl.
 * Only a sliding window of up to 28 pages is laid out at a time, so the strip's height stays
 * bounded. Scroll state lives in _logicalScrollX and _logicalScrollY, measured from the top of the
 * first windowed page. ApplyProjectionScroll pushes that state to the parent's AutoScrollPosition,
 * or to the strip's own Location when a document-wide VScrollBar is attached, whose offsets come
 * from the _docPrefixBottom prefix sums. When the view nears a window edge,
 * TryRebaseWindowNearEdges shifts the window and keeps the same content under an anchor row. Wheel
 * input, zoom, drag selection, inline note editing and a timed flash outline all run through
 * RebuildLayout, SetLogicalScrollPosition and OnPaint, with three timers for debouncing and
 * animation.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// Vertically stacked page images hosted in a scrollable parent.
    /// Large PDFs use a sliding window of <see cref="WindowPageCount"/> rendered pages to keep the strip height bounded.
    /// </summary>
    internal sealed class ContinuousPageStripPanel : Panel
    {
        /// <summary>
        /// Vertical space added below every laid-out page, the last one included, both in _pageTops
        /// and in the document-wide prefix sums.
        /// </summary>
        public const int PageGapPx = 8;

        /// <summary>Number of pages laid out in the rendered window at any time.</summary>
        private const int WindowPageCount = 28;

        /// <summary>
        /// Milliseconds of scroll quiet before RebaseIdleTimer_Tick tries a window rebase; each new
        /// scroll restarts the countdown in ScheduleRebaseAfterScrollIdle. The same value also caps
        /// the document-wide bar's SmallChange in SyncDocumentWideScrollBarFromState.
        /// </summary>
        private const int RebaseAfterScrollIdleMs = 200;

        /// <summary>Windows mouse wheel delta for one notch.</summary>
        private const int WheelDeltaPerNotch = 120;

        /// <summary>Wheel pixels are proportional to viewport height; small steps are accumulated and emitted as whole pixels.</summary>
        private const float WheelViewportStepFraction = 0.1f;

        /// <summary>
        /// Bounds for the per-notch wheel step derived from the viewport: a 600 px viewport gives
        /// 60 px, a 200 px one is raised to 36 px, and a 4000 px one is lowered to 320 px.
        /// </summary>
        private const int WheelViewportStepMinPx = 36;
        private const int WheelViewportStepMaxPx = 320;
        /// <summary>
        /// Win32 message that RedrawScope sends with wParam 0 to stop a window repainting and with
        /// 1 to resume it.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;

        /// <summary>
        /// Current document and the manager that supplies its page bitmaps; SetDocument replaces
        /// both together, and most methods return early when either is null.
        /// </summary>
        private DocumentEntry _document;
        private DocumentManager _documentManager;
        /// <summary>
        /// Shared selection state; its IsSelecting and SelectionRect drive the drag-selection
        /// overlay painted in OnPaint.
        /// </summary>
        private readonly ViewerState _viewerState;

        /// <summary>
        /// Layout of the current window in strip coordinates: index p-1 holds the top of page p and
        /// index p its bottom including the gap. Slots for pages outside the window stay -1, and
        /// the slot after the last windowed page holds the strip's total height.
        /// </summary>
        private int[] _pageTops;
        /// <summary>
        /// Height of the laid-out window, at least 1 once a document is laid out; it is also the
        /// strip's Height.
        /// </summary>
        private int _totalHeight;
        private int _zoomPercent = 100;

        /// <summary>
        /// Inclusive one-based range of laid-out pages; an end below the start means no window,
        /// which makes EnsurePageInWindow or RebuildLayout call SetWindowStart on their next run.
        /// </summary>
        private int _windowStartPage = 1;
        private int _windowEndPage;

        /// <summary>
        /// Fallback page size for pages whose bitmap is missing, so unrendered pages still get a
        /// plausible slot; replaced by the first cached page size or by
        /// SeedPageSizeEstimateForPage.
        /// </summary>
        private Size _estimatedPageSize = new Size(1200, 1600);
        /// <summary>
        /// Set during rebasing and during the zoom scroll fix-up so SetLogicalScrollPosition and
        /// NotifyParentScrolled skip raising VisiblePageChanged mid-change.
        /// </summary>
        private bool _suspendVisiblePageEvents;
        /// <summary>
        /// Guards TryRebaseWindowNearEdges against re-entry; the nested RestoreViewportAnchor call
        /// also passes allowRebase false.
        /// </summary>
        private bool _isRebasingWindow;
        /// <summary>
        /// True only while ApplyProjectionScroll writes the parent's scroll position or the strip
        /// Location, so NotifyParentScrolled can tell its own writes from user scrolling.
        /// </summary>
        private bool _isApplyingProjectionScroll;
        /// <summary>
        /// Viewport offset inside the strip, measured from the top of _windowStartPage rather than
        /// the document; add DocPrefixBeforePage(_windowStartPage) to get a document offset.
        /// </summary>
        private int _logicalScrollX;
        private int _logicalScrollY;
        /// <summary>
        /// Fractional wheel pixels not yet applied: OnMouseWheel moves only whole pixels and
        /// carries the remainder to the next event. _lastWheelInputDirection lets a reversal
        /// discard that carried amount.
        /// </summary>
        private double _wheelPendingPixels;
        private int _lastWheelInputDirection;
        /// <summary>
        /// Current scroll phase, set for the lifetime of a ScrollPhaseScope and restored
        /// afterwards; NotifyParentScrolled ignores parent scroll events during programmatic,
        /// rebasing and animating phases.
        /// </summary>
        private ContinuousScrollPhase _scrollPhase;
        /// <summary>
        /// Debounce timer, created on first use; _pendingRebaseScrollParent records which scroll
        /// host the idle rebase runs against.
        /// </summary>
        private Timer _rebaseIdleTimer;
        private ScrollableControl _pendingRebaseScrollParent;
        /// <summary>
        /// Child editor shown over a note highlight while it is edited. EnsureInlineNoteEditor
        /// creates it once, and it is hidden rather than removed when editing ends. The strip owns
        /// the editor font and disposes it when the font is replaced or on Dispose.
        /// </summary>
        private RichTextBox _inlineNoteEditor;
        private Font _inlineNoteEditorFont;
        /// <summary>
        /// The highlight being edited; it is non-null exactly while IsInlineNoteEditing is true.
        /// </summary>
        private HighlightEntry _inlineNoteHighlight;
        /// <summary>
        /// Values captured at edit start so a cancel can restore an existing note's text and
        /// rectangle.
        /// </summary>
        private string _inlineNoteOriginalText;
        private Rectangle _inlineNoteOriginalRect;
        /// <summary>
        /// Live text and rectangle while typing; OnPaint draws these instead of the highlight's
        /// stored values, and a commit copies them onto the highlight.
        /// </summary>
        private string _inlineNoteDraftText;
        private Rectangle _inlineNoteDraftRect;
        /// <summary>
        /// Marks a note created by this edit; such a note stays out of the document's highlight
        /// list until a commit with non-blank text adds it back.
        /// </summary>
        private bool _inlineNoteIsNew;
        /// <summary>
        /// Re-entry guard: hiding the editor inside CompleteInlineNoteEdit may raise Leave, which
        /// would otherwise call CompleteInlineNoteEdit again.
        /// </summary>
        private bool _endingInlineNoteEdit;
        /// <summary>
        /// Set while code writes the editor's text or font so InlineNoteEditor_TextChanged does not
        /// treat those writes as typing.
        /// </summary>
        private bool _updatingInlineNoteEditor;
        /// <summary>
        /// The draft height never shrinks below the note's height at edit start, so deleting text
        /// does not collapse the box.
        /// </summary>
        private int _inlineNoteMinimumHeight;

        /// <summary>
        /// Raw user32 SendMessage, used only by RedrawScope to toggle WM_SETREDRAW on a control
        /// handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>Continuous-view scroll speed multiplier (1.0 = normal), clamped to 0.25–4. Used for wheel and scroll-bar steps.</summary>
        private static double GetContinuousScrollSpeedMultiplier()
        {
            // A failure reading the setting, or a NaN or infinite value, falls back to 1.0.
            // Otherwise the value is clamped: 0.1 becomes 0.25, 2.5 stays, and 9 becomes 4.
            try
            {
                double v = Properties.Settings.Default.ContinuousScrollSpeed;
                if (double.IsNaN(v) || double.IsInfinity(v))
                    return 1.0;
                return Math.Max(0.25, Math.Min(4.0, v));
            }
            catch
            {
                return 1.0;
            }
        }

        /// <summary>
        /// Default selection outline color; SetSelectionVisual derives the fill from whatever base
        /// color it gets, as that color at alpha 40.
        /// </summary>
        private static readonly Color DefaultSelectionBorderColor = Color.FromArgb(0, 120, 212);
        /// <summary>
        /// Gray fill and border painted where a page's bitmap is not yet cached.
        /// </summary>
        private static readonly Color PagePlaceholderFill = Color.FromArgb(235, 235, 235);
        private static readonly Color PagePlaceholderBorder = Color.FromArgb(198, 198, 198);
        /// <summary>
        /// Page on which the current drag selection started; SelectionRect is in that page's image
        /// pixels.
        /// </summary>
        private int _selectionPage = 1;
        private Color _selectionBorderColor = DefaultSelectionBorderColor;
        private Color _selectionFillColor = Color.FromArgb(40, DefaultSelectionBorderColor);
        /// <summary>
        /// Highlight that OnPaint draws with hover styling; the strip only reads it, so whoever
        /// sets it must repaint, for example through RefreshAfterHighlightChange.
        /// </summary>
        public HighlightEntry HoveredHighlight { get; set; }

        /// <summary>
        /// Raised after a drag selection ends with a non-empty rectangle clipped to its page,
        /// carrying the current snip endpoint.
        /// </summary>
        public event EventHandler<ContinuousSelectionEventArgs> ContinuousSelectionCompleted;
        /// <summary>
        /// Raised from NotifyVisiblePageChanged, which also bumps the raster preload schedule.
        /// </summary>
        public event EventHandler VisiblePageChanged;
        public event EventHandler ZoomPercentChanged;
        public event EventHandler InlineNoteEditCompleted;

        public bool IsInlineNoteEditing
        {
            get { return _inlineNoteHighlight != null; }
        }

        // ─── Highlight flash ──────────────────────────────────────────────────────────
        private Timer _flashTimer;
        /// <summary>
        /// Flash state: the page and image-space rectangle to outline, both set back to null when
        /// the flash ends. Elapsed time advances by the timer interval on each tick and drives the
        /// dash animation.
        /// </summary>
        private int? _flashPage;
        private Rectangle? _flashImageRect;
        private Color _flashColor;
        private int _flashElapsedMs;
        private int _flashDurationMs;
        #region Continuous-view raster preload

        /// <summary>
        /// Preloading waits 160 ms after the last request, then covers six pages beyond each edge
        /// of the viewport.
        /// </summary>
        private const int RasterPreloadDebounceMs = 160;
        private const int RasterPreloadPageMargin = 6;
        private Timer _rasterPreloadDebounceTimer;
        private ScrollableControl _pendingPreloadScrollParent;

        #endregion
        #region Document-wide scrolling

        /// <summary>
        /// Prefix sums of scaled page heights (including gaps) for the whole document.
        /// Index i holds the sum of heights of pages [1..i]. _docPrefixBottom[0] == 0 always.
        /// This is used by the document-wide scroll bar so it spans the entire document
        /// rather than the current rendered window.
        /// </summary>
        private int[] _docPrefixBottom;

        /// <summary>
        /// Attached document-wide bar and the host it scrolls; both are null while detached.
        /// </summary>
        private VScrollBar _documentWideVScroll;
        private ScrollableControl _documentWideScrollHost;
        /// <summary>
        /// Set while SyncDocumentWideScrollBarFromState writes the bar, so OnDocumentWideVScroll
        /// ignores any Scroll event raised meanwhile.
        /// </summary>
        private bool _suppressDocumentWideBar;
        /// <summary>
        /// True between AttachDocumentWideScrollBar and DetachDocumentWideScrollBar;
        /// ScrollParentToPage and line-step scrolling use document coordinates only in that state.
        /// </summary>
        private bool _documentWideBarAttached;

        /// <summary>
        /// Set true while a document-wide scroll bar is attached. In that mode the strip
        /// is moved manually by setting its Location instead of using the parent's
        /// AutoScrollPosition.
        /// </summary>
        private bool _useManualViewportScroll;

        /// <summary>
        /// Attach the host control and its scroll-bar as the authoritative document-wide
        /// scroll coordinator. The strip itself stops using AutoScroll; instead it writes
        /// the logical scroll position directly via <see cref="ApplyDocumentWideScrollPosition"/>.
        /// </summary>
        public void AttachDocumentWideScrollBar(ScrollableControl host, VScrollBar bar)
        {
            // Detaching first unhooks any earlier bar, so a second attach never leaves two Scroll
            // handlers; a null host or bar leaves the strip detached.
            DetachDocumentWideScrollBar();
            if (host == null || bar == null)
                return;

            _documentWideScrollHost = host;
            _documentWideVScroll = bar;
            _documentWideVScroll.Scroll += OnDocumentWideVScroll;
            _documentWideBarAttached = true;
            _useManualViewportScroll = true;
            // Sizes the bar and sets its value from the current state right away, so the thumb
            // matches the visible content before the first user scroll.
            SyncDocumentWideScrollBarFromState();
        }

        /// <summary>
        /// Unhooks the handler and returns the strip to Location 0,0, where AutoScroll mode expects
        /// it; the manual offset held in Location is discarded.
        /// </summary>
        public void DetachDocumentWideScrollBar()
        {
            if (_documentWideVScroll != null)
            {
                try { _documentWideVScroll.Scroll -= OnDocumentWideVScroll; }
                catch { /* ignore */ }
            }

            _documentWideVScroll = null;
            _documentWideScrollHost = null;
            _documentWideBarAttached = false;
            _suppressDocumentWideBar = false;
            _useManualViewportScroll = false;
            try { Location = new Point(0, 0); }
            catch { /* ignore */ }
        }

        /// <summary>Logical horizontal scroll offset currently applied to the strip.</summary>
        public int ViewportScrollX
        {
            get { return _logicalScrollX; }
        }

        /// <summary>Logical vertical scroll offset currently applied to the strip.</summary>
        public int ViewportScrollY
        {
            get { return _logicalScrollY; }
        }

        /// <summary>
        /// Handles thumb drags and arrow clicks on the bar, whose value is a document offset.
        /// Rebasing is allowed only at EndScroll; intermediate events leave it to the idle timer.
        /// </summary>
        private void OnDocumentWideVScroll(object sender, ScrollEventArgs e)
        {
            if (_suppressDocumentWideBar
                || _documentWideScrollHost == null
                || _document == null)
                return;

            VScrollBar bar = sender as VScrollBar;
            // Reads the bar's Value when the sender is the bar, falling back to the event's
            // NewValue otherwise.
            int newValue = bar != null ? bar.Value : e.NewValue;
            bool atEnd = e.Type == ScrollEventType.EndScroll;

            ApplyDocumentWideScrollPosition(_documentWideScrollHost, newValue, true, atEnd, ContinuousScrollPhase.UserScrolling);
            if (!atEnd)
                ScheduleRebaseAfterScrollIdle(_documentWideScrollHost);
        }

        /// <summary>
        /// Rebuilds the whole-document prefix sums from current page heights and zoom on every
        /// call, or clears them when the page list is shorter than PageCount. Example: two pages
        /// 1600 px tall at 50% add 800 + 8 each, giving 0, 808, 1616.
        /// </summary>
        private void EnsureDocumentPrefixSums()
        {
            if (!HasRenderableDocument())
            {
                _docPrefixBottom = null;
                return;
            }

            _docPrefixBottom = new int[_document.PageCount + 1];
            _docPrefixBottom[0] = 0;
            for (int i = 1; i <= _document.PageCount; i++)
            {
                int logical = NativePageHeight(i);
                _docPrefixBottom[i] = _docPrefixBottom[i - 1] + Scaled(logical) + PageGapPx;
            }
        }

        /// <summary>
        /// Document offset of a page's top, that is, the sum of all pages before it; out-of-range
        /// pages and missing prefix sums give 0.
        /// </summary>
        private int DocPrefixBeforePage(int pageOneBased)
        {
            if (_docPrefixBottom == null || pageOneBased < 1 || pageOneBased > _document.PageCount)
                return 0;
            return _docPrefixBottom[pageOneBased - 1];
        }

        /// <summary>
        /// Current document-wide vertical scroll offset in logical pixels.
        /// </summary>
        private int GetDocumentScrollY()
        {
            // Window start's document top plus the window-relative scroll. Example: if page 86's
            // top is at 86,000 and the logical scroll is 1,500, the result is 87,500.
            if (_document == null || _docPrefixBottom == null || _document.PageCount <= 0)
                return 0;

            if (_windowEndPage < _windowStartPage)
                return 0;

            return DocPrefixBeforePage(_windowStartPage) + _logicalScrollY;
        }

        /// <summary>
        /// Binary search for the last page whose top (prefix entry p-1) is at or before globalY.
        /// With entries 0, 1008, 2016, an offset of 1500 returns page 2, and 2016 returns page 3
        /// because that page starts exactly there. Negative offsets count as 0, and offsets past
        /// the end give the last page.
        /// </summary>
        private int FindPageAtDocumentOffset(int globalY)
        {
            if (_document == null || _docPrefixBottom == null || _document.PageCount <= 0)
                return 1;

            globalY = Math.Max(0, globalY);
            int low = 1;
            int high = _document.PageCount;
            int best = 1;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                int bottom = _docPrefixBottom[mid - 1];
                if (bottom <= globalY)
                {
                    best = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            return Math.Max(1, Math.Min(_document.PageCount, best));
        }

        /// <summary>
        /// Scroll to a specific offset in document coordinates. This function ensures
        /// a window is in place that contains the target position, adjusts the logical
        /// scroll to fit, and applies it to both the strip and the host scroll bar.
        /// </summary>
        public void ApplyDocumentWideScrollPosition(
            ScrollableControl host,
            int documentScrollY,
            bool notifyVisiblePageChanged,
            bool allowRebase,
            ContinuousScrollPhase phase = ContinuousScrollPhase.UserScrolling)
        {
            // Works in document coordinates: clamp the target, pull the pages it shows into the
            // window, lay out, then convert to a window-relative offset.
            if (host == null || _document == null)
                return;

            EnsureDocumentPrefixSums();
            if (_docPrefixBottom == null)
                return;

            // The clamp to 0..docTotal-clientH lets the last page's bottom meet the viewport
            // bottom but go no further. Example: 10,000 px of document in a 600 px host allows
            // 0..9,400.
            int clientH = Math.Max(1, host.ClientSize.Height);
            int docTotal = _docPrefixBottom[_document.PageCount];
            int maxDocScroll = Math.Max(0, docTotal - clientH);
            int targetDocY = Math.Max(0, Math.Min(maxDocScroll, documentScrollY));

            // The pages at the viewport's top and bottom rows are pulled into the window before
            // layout, so the offset computed below lands inside the laid-out strip.
            int topPage = FindPageAtDocumentOffset(targetDocY);
            int bottomPage = FindPageAtDocumentOffset(
                Math.Min(targetDocY + Math.Max(1, clientH) - 1, Math.Max(0, docTotal - 1)));

            EnsurePageInWindow(topPage);
            EnsurePageInWindow(bottomPage);
            RebuildLayout();

            // Converts the document target into an offset relative to the window start and clamps
            // it to what the laid-out window can show.
            int windowStartDocY = DocPrefixBeforePage(_windowStartPage);
            int logicalY = targetDocY - windowStartDocY;
            int maxLogicalY = Math.Max(0, _totalHeight - clientH);
            logicalY = Math.Max(0, Math.Min(maxLogicalY, logicalY));

            // If our target falls off the end of the rendered window, push it further.
            if (logicalY > maxLogicalY - 1 && maxLogicalY > 0)
            {
                // Re-centers the window on the target's top page when the clamp pinned the offset
                // to the window end, then recomputes the relative offset from the new window
                // start.
                EnsurePageInWindow(FindPageAtDocumentOffset(targetDocY));
                RebuildLayout();
                windowStartDocY = DocPrefixBeforePage(_windowStartPage);
                logicalY = Math.Max(0, Math.Min(Math.Max(0, _totalHeight - clientH), targetDocY - windowStartDocY));
            }

            // Keeps the current horizontal scroll; the write also re-syncs the document-wide bar
            // afterwards.
            SetLogicalScrollPosition(host, _logicalScrollX, logicalY,
                notifyVisiblePageChanged, allowRebase, phase);
        }

        /// <summary>
        /// Maps the document scroll range onto the bar so its Value equals the document offset of
        /// the viewport top.
        /// </summary>
        private void SyncDocumentWideScrollBarFromState()
        {
            if (!_documentWideBarAttached
                || _documentWideVScroll == null
                || _documentWideScrollHost == null
                || _document == null)
                return;

            EnsureDocumentPrefixSums();
            if (_docPrefixBottom == null)
                return;

            // Example: a 600 px host over 10,000 px of document gives LargeChange 600 and Maximum
            // 9,999, so the highest reachable Value (Maximum - LargeChange + 1) is 9,400, which
            // matches maxDocScroll.
            int clientH = Math.Max(1, _documentWideScrollHost.ClientSize.Height);
            int docTotal = _docPrefixBottom[_document.PageCount];
            int maxDocScroll = Math.Max(0, docTotal - clientH);
            int docScroll = Math.Max(0, Math.Min(maxDocScroll, GetDocumentScrollY()));

            _suppressDocumentWideBar = true;
            try
            {
                VScrollBar vsb = _documentWideVScroll;
                vsb.Minimum = 0;
                vsb.LargeChange = Math.Max(1, clientH);
                // The line step is a quarter of the page step, capped at 120 px, then scaled by
                // the user speed and clamped to 1..200. With a 600 px host, 150 drops to 120 and
                // stays 120 at speed 1.0; at speed 2.5 it becomes 300 and is capped at 200.
                int speedMul = Math.Max(1, Math.Min(WheelDeltaPerNotch, vsb.LargeChange / 4));
                int smallStep = (int)Math.Round(speedMul * GetContinuousScrollSpeedMultiplier());
                vsb.SmallChange = Math.Max(1, Math.Min(RebaseAfterScrollIdleMs, smallStep));
                int lc = vsb.LargeChange;
                vsb.Maximum = Math.Max(lc, maxDocScroll + lc - 1);
                // Keeps Value within the bar's accepted range after Maximum shrinks, as on a
                // zoom-out or resize.
                int pos = Math.Min(docScroll, vsb.Maximum - lc + 1);
                pos = Math.Max(vsb.Minimum, pos);
                if (vsb.Value != pos)
                    vsb.Value = pos;
            }
            catch
            {
                // ignore transient resize races
            }
            finally
            {
                _suppressDocumentWideBar = false;
            }
        }

        #endregion

        /// <summary>
        /// The setter clamps to 25..3200 and does nothing when the clamped value is unchanged, so
        /// setting 10 at 25 raises no event. Unlike ZoomDelta, it does not adjust the scroll offset
        /// to keep content under the pointer.
        /// </summary>
        public int ZoomPercent
        {
            get { return _zoomPercent; }
            set
            {
                int clamped = Math.Max(25, Math.Min(3200, value));
                if (clamped == _zoomPercent)
                {
                    return;
                }

                _zoomPercent = clamped;
                RebuildLayout();
                if (_inlineNoteHighlight != null)
                    UpdateInlineNoteEditorFont();
                Invalidate();
                ZoomPercentChanged?.Invoke(this, EventArgs.Empty);
                SyncDocumentWideScrollBarFromState();
            }
        }

        /// <summary>
        /// Endpoint string passed with every completed selection; blank input to SetSnipEndpoint
        /// resets it to "/ocr".
        /// </summary>
        private string _snipEndpoint = "/ocr";

        /// <summary>
        /// User painting with double buffering, because OnPaint draws the whole strip. Dock is None
        /// because RebuildLayout sets the strip's size, which can exceed its host in both
        /// directions.
        /// </summary>
        public ContinuousPageStripPanel(ViewerState viewerState)
        {
            _viewerState = viewerState ?? throw new ArgumentNullException(nameof(viewerState));
            TabStop = false;
            BackColor = Color.FromArgb(250, 250, 250);
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            Dock = DockStyle.None;

            // The flash timer lives as long as the strip; the rebase and preload timers are
            // created on first use.
            _flashTimer = new Timer();
            _flashTimer.Tick += StripFlashTimer_Tick;
        }

        /// <summary>
        /// Re-lays out against the parent's width, repaints, reschedules preloading and refreshes
        /// the document-wide bar; call it after the host changes size.
        /// </summary>
        public void RelayoutForScrollHost()
        {
            RebuildLayout();
            Invalidate();
            BumpRasterPreloadSchedule(Parent as ScrollableControl);
            SyncDocumentWideScrollBarFromState();
        }

        /// <summary>
        /// Only the bar's SmallChange depends on the speed setting ahead of time; wheel steps read
        /// the setting on each event.
        /// </summary>
        public void NotifyScrollSpeedPreferenceChanged()
        {
            SyncDocumentWideScrollBarFromState();
            Invalidate();
        }

        public void SetSnipEndpoint(string endpoint)
        {
            _snipEndpoint = string.IsNullOrWhiteSpace(endpoint) ? "/ocr" : endpoint.Trim();
        }

        /// <summary>
        /// The fill is the base color at alpha 40, whatever the base color's own alpha.
        /// </summary>
        public void SetSelectionVisual(Color baseColor)
        {
            _selectionBorderColor = baseColor;
            _selectionFillColor = Color.FromArgb(40, baseColor);
            Invalidate();
        }

        public void ResetSelectionVisuals()
        {
            SetSelectionVisual(DefaultSelectionBorderColor);
        }

        /// <summary>
        /// Loads a PDF into the continuous strip. Bitmaps come from <see cref="DocumentManager.GetOrRenderPage"/>;
        /// scroll position is relative to the first page in the current render window (see <see cref="WindowPageCount"/>).
        /// </summary>
        public void SetDocument(DocumentEntry document, DocumentManager documentManager, int zoomPercent)
        {
            // An open note edit is committed into the outgoing document before the fields switch,
            // because the draft belongs to that document.
            if (IsInlineNoteEditing)
                CompleteInlineNoteEdit(commit: true);

            _document = document;
            _documentManager = documentManager;
            _zoomPercent = Math.Max(25, Math.Min(3200, zoomPercent));
            // Resets to no window and top-left scroll; for a renderable document, RebuildLayout
            // below then creates a window starting at page 1.
            _windowStartPage = 1;
            _windowEndPage = 0;
            _logicalScrollX = 0;
            _logicalScrollY = 0;
            // The strip moves back with the reset offset before the resize below, which under Mono
            // would otherwise leave its window at the old offset.
            Location = new Point(0, 0);
            _wheelPendingPixels = 0d;
            _lastWheelInputDirection = 0;
            // A pending idle rebase would target the old layout, so its host is forgotten and its
            // timer stopped.
            _pendingRebaseScrollParent = null;
            try { _rebaseIdleTimer?.Stop(); }
            catch { /* ignore */ }
            // Seeds the size estimate from the first cached page before layout, so unrendered
            // pages get a similar slot size.
            RefreshEstimatedPageSizeFromCache();
            RebuildLayout();
            Invalidate();

            // With no document the bar is detached, which also turns off manual viewport
            // scrolling.
            if (_document == null)
            {
                DetachDocumentWideScrollBar();
                return;
            }

            SyncDocumentWideScrollBarFromState();
        }

        /// <summary>
        /// Only note highlights can be edited. A running edit is committed first, then the shared
        /// editor gets the note's colors and text. A new note starts with an empty editor even if
        /// the highlight already has text.
        /// </summary>
        public void BeginInlineNoteEdit(HighlightEntry highlight, bool isNew)
        {
            if (_document == null || highlight == null || !highlight.IsNoteHighlight)
                return;

            if (IsInlineNoteEditing)
                CompleteInlineNoteEdit(commit: true);

            EnsureInlineNoteEditor();

            _inlineNoteHighlight = highlight;
            _inlineNoteOriginalText = highlight.Note;
            _inlineNoteOriginalRect = highlight.Rect;
            _inlineNoteDraftText = highlight.Note ?? string.Empty;
            _inlineNoteDraftRect = highlight.Rect;
            _inlineNoteIsNew = isNew;
            _inlineNoteMinimumHeight = Math.Max(1, highlight.Rect.Height);
            // A new note leaves the document list during editing, so it is gone if the edit is
            // cancelled or committed blank.
            if (isNew)
                _document.Highlights?.Remove(highlight);

            UpdateInlineNoteEditorFont();

            // The text color is forced opaque for the editor; the background is made opaque only
            // when written to the editor below.
            Color foreColor = highlight.NoteTextColor.IsEmpty
                ? Utils.DefaultNoteTextColor
                : Color.FromArgb(255, highlight.NoteTextColor);
            Color backColor = highlight.NoteBackgroundColor.IsEmpty
                ? Utils.DefaultNoteBackgroundColor
                : highlight.NoteBackgroundColor;
            // The flag stops TextChanged from overwriting the draft while the text is loaded;
            // ClearUndo keeps undo from stepping back past the loaded text.
            _updatingInlineNoteEditor = true;
            try
            {
                _inlineNoteEditor.ForeColor = foreColor;
                _inlineNoteEditor.BackColor = Color.FromArgb(255, backColor);
                _inlineNoteEditor.Clear();
                _inlineNoteEditor.Text = isNew ? string.Empty : _inlineNoteDraftText;
                _inlineNoteEditor.ClearUndo();
            }
            finally
            {
                _updatingInlineNoteEditor = false;
            }

            // Grows the draft to fit the loaded text before positioning. The editor is shown only
            // when its inset bounds are non-empty, and the caret goes to the end of the text.
            GrowInlineNoteDraftToFit();
            _inlineNoteEditor.Visible = UpdateInlineNoteEditorBounds();
            _inlineNoteEditor.BringToFront();
            _inlineNoteEditor.Focus();
            _inlineNoteEditor.Select(_inlineNoteEditor.TextLength, 0);
        }

        public void CommitInlineNoteEdit()
        {
            CompleteInlineNoteEdit(commit: true);
        }

        public void CancelInlineNoteEdit()
        {
            CompleteInlineNoteEdit(commit: false);
        }

        /// <summary>
        /// Grows a stored note's rectangle to its measured text height, never shrinking it and
        /// never letting it pass the page bottom. Example: page 1600 px, top 1500, height 60, text
        /// needing 200 gives min(100, 200) = 100.
        /// </summary>
        public void GrowInlineNoteToFit(HighlightEntry highlight)
        {
            if (highlight == null || !highlight.IsNoteHighlight)
                return;

            int requiredHeight = HighlightManager.MeasureInlineNoteHeight(
                highlight.Note ?? string.Empty,
                highlight.NoteFontSize,
                highlight.Rect.Width);
            int pageHeight = NativePageHeight(highlight.Page);
            int clampedHeight = Math.Min(
                Math.Max(1, pageHeight - highlight.Rect.Top), Math.Max(highlight.Rect.Height, requiredHeight));
            if (clampedHeight != highlight.Rect.Height)
            {
                highlight.Rect = new Rectangle(
                    highlight.Rect.X,
                    highlight.Rect.Y,
                    highlight.Rect.Width,
                    clampedHeight);
                Invalidate();
            }
        }

        /// <summary>
        /// Creates the editor once and reuses it, replacing it only if it was disposed. Leaving the
        /// editor or right-clicking it commits, and Escape cancels.
        /// </summary>
        private void EnsureInlineNoteEditor()
        {
            if (_inlineNoteEditor != null && !_inlineNoteEditor.IsDisposed)
                return;

            _inlineNoteEditor = new RichTextBox
            {
                AcceptsTab = false,
                BorderStyle = BorderStyle.None,
                DetectUrls = false,
                Multiline = true,
                ScrollBars = RichTextBoxScrollBars.None,
                WordWrap = true,
                TabStop = true,
                Visible = false
            };
            _inlineNoteEditor.TextChanged += InlineNoteEditor_TextChanged;
            _inlineNoteEditor.Leave += InlineNoteEditor_Leave;
            _inlineNoteEditor.KeyDown += InlineNoteEditor_KeyDown;
            _inlineNoteEditor.MouseDown += InlineNoteEditor_MouseDown;
            Controls.Add(_inlineNoteEditor);
        }

        /// <summary>
        /// Matches the editor's font to the note's size at the current zoom, then repositions it.
        /// </summary>
        private void UpdateInlineNoteEditorFont()
        {
            if (_inlineNoteEditor == null || _inlineNoteHighlight == null)
                return;

            // Note font size is in points; scale by zoom and compensate for the editor's DPI.
            float logicalDpi = 96f;
            try
            {
                using (Graphics graphics = _inlineNoteEditor.CreateGraphics())
                    logicalDpi = graphics.DpiY > 0f ? graphics.DpiY : 96f;
            }
            catch
            {
                // Fall back to standard 96 DPI when the editor has no graphics yet.
            }

            // The old font is kept so it is disposed only after the editor holds the new one.
            // Restoring the previous flag value, rather than clearing it, keeps an outer
            // suppression in BeginInlineNoteEdit intact.
            Font nextFont = _inlineNoteEditorFont;
            bool wasUpdating = _updatingInlineNoteEditor;
            _updatingInlineNoteEditor = true;
            try
            {
                // Size is points times zoom times 96 over the device DPI, with a 1 pt floor.
                // Example: 12 pt at 150% on a 144 DPI display gives 12 x 1.5 x 0.667 = 12 pt. A
                // non-positive stored size uses the default note size.
                _inlineNoteEditorFont = new Font(
                    SystemFonts.DefaultFont.FontFamily,
                    Math.Max(
                        1f,
                        (_inlineNoteHighlight.NoteFontSize > 0f ? _inlineNoteHighlight.NoteFontSize : Utils.DefaultNoteFontSize) *
                        (_zoomPercent / 100f) * (96f / logicalDpi)),
                    FontStyle.Regular);
                _inlineNoteEditor.Font = _inlineNoteEditorFont;
            }
            finally
            {
                _updatingInlineNoteEditor = wasUpdating;
                nextFont?.Dispose();
            }
            // The insets depend on zoom, so the bounds are recomputed after every font change.
            UpdateInlineNoteEditorBounds();
        }

        /// <summary>
        /// Typing updates only the draft text and rectangle; the highlight itself is unchanged
        /// until CompleteInlineNoteEdit commits.
        /// </summary>
        private void InlineNoteEditor_TextChanged(object sender, EventArgs e)
        {
            if (_endingInlineNoteEdit || _updatingInlineNoteEditor || _inlineNoteHighlight == null)
                return;

            _inlineNoteDraftText = _inlineNoteEditor.Text;
            GrowInlineNoteDraftToFit();
            UpdateInlineNoteEditorBounds();
            Invalidate();
        }

        /// <summary>
        /// Applies the GrowInlineNoteToFit rule to the draft, but floored at the height captured at
        /// edit start. Deleting text can therefore shrink the box back to that height but not below
        /// it.
        /// </summary>
        private void GrowInlineNoteDraftToFit()
        {
            if (_inlineNoteHighlight == null)
                return;

            int requiredHeight = HighlightManager.MeasureInlineNoteHeight(
                _inlineNoteDraftText,
                _inlineNoteHighlight.NoteFontSize,
                _inlineNoteDraftRect.Width);
            int pageHeight = NativePageHeight(_inlineNoteHighlight.Page);
            int clampedHeight = Math.Min(
                Math.Max(1, pageHeight - _inlineNoteDraftRect.Top), Math.Max(_inlineNoteMinimumHeight, requiredHeight));
            if (clampedHeight != _inlineNoteDraftRect.Height)
            {
                _inlineNoteDraftRect = new Rectangle(
                    _inlineNoteDraftRect.X,
                    _inlineNoteDraftRect.Y,
                    _inlineNoteDraftRect.Width,
                    clampedHeight);
            }
        }

        /// <summary>
        /// Moving focus away commits, unless CompleteInlineNoteEdit itself caused the focus change.
        /// </summary>
        private void InlineNoteEditor_Leave(object sender, EventArgs e)
        {
            if (!_endingInlineNoteEdit)
                CompleteInlineNoteEdit(commit: true);
        }

        /// <summary>
        /// Escape cancels, and the key is swallowed so the editor does not receive it.
        /// </summary>
        private void InlineNoteEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Escape)
                return;

            e.Handled = true;
            e.SuppressKeyPress = true;
            CompleteInlineNoteEdit(commit: false);
        }

        /// <summary>
        /// A right-click in the editor ends the edit and is replayed as a right click on the strip
        /// at the same screen position, so the strip's click handling sees it. The screen point is
        /// taken before the editor is hidden.
        /// </summary>
        private void InlineNoteEditor_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || _inlineNoteEditor == null)
                return;

            Point screenPoint = _inlineNoteEditor.PointToScreen(e.Location);
            CompleteInlineNoteEdit(commit: true);
            Point clientPoint = PointToClient(screenPoint);
            OnMouseClick(new MouseEventArgs(MouseButtons.Right, 1, clientPoint.X, clientPoint.Y, 0));
        }

        /// <summary>
        /// Runs once per edit, whichever of commit, cancel, Leave, Escape or an outside click calls
        /// it. Commit trims the text: blank removes the highlight, otherwise the text and draft
        /// rectangle are stored and a new note is added back. Cancel restores an existing note and
        /// leaves a new one out. The event fires after the guard clears, so handlers may start
        /// another edit.
        /// </summary>
        private void CompleteInlineNoteEdit(bool commit)
        {
            if (_inlineNoteHighlight == null || _endingInlineNoteEdit)
                return;

            _endingInlineNoteEdit = true;
            try
            {
                HighlightEntry highlight = _inlineNoteHighlight;
                if (commit)
                {
                    string committedText = (_inlineNoteEditor?.Text ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(committedText))
                    {
                        _document?.Highlights?.Remove(highlight);
                    }
                    else
                    {
                        highlight.Note = committedText;
                        highlight.Rect = _inlineNoteDraftRect;
                        if (_inlineNoteIsNew && _document?.Highlights != null && !_document.Highlights.Contains(highlight))
                            _document.Highlights.Add(highlight);
                    }
                }
                else if (!_inlineNoteIsNew)
                {
                    highlight.Note = _inlineNoteOriginalText;
                    highlight.Rect = _inlineNoteOriginalRect;
                }

                // The editor is hidden, not disposed, and the next BeginInlineNoteEdit reuses it.
                if (_inlineNoteEditor != null)
                    _inlineNoteEditor.Visible = false;

                _inlineNoteHighlight = null;
                _inlineNoteOriginalText = null;
                _inlineNoteOriginalRect = Rectangle.Empty;
                _inlineNoteDraftText = null;
                _inlineNoteDraftRect = Rectangle.Empty;
                _inlineNoteIsNew = false;
                Invalidate();
            }
            finally
            {
                _endingInlineNoteEdit = false;
            }

            InlineNoteEditCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Places the editor inside the draft's client rectangle, inset by 12 and 10 image pixels
        /// scaled by zoom. It returns false and hides the editor when the note's page is outside
        /// the window or the inset leaves no area, as for a 20 px tall note at 100%.
        /// </summary>
        private bool UpdateInlineNoteEditorBounds()
        {
            if (_inlineNoteEditor == null || _inlineNoteHighlight == null)
                return false;

            Rectangle clientRect = PageImageRectToClientRect(_inlineNoteHighlight.Page, _inlineNoteDraftRect);
            int horizontalInset = Math.Max(1, Scaled(12));
            int verticalInset = Math.Max(1, Scaled(10));
            Rectangle editorRect = Rectangle.Inflate(clientRect, -horizontalInset, -verticalInset);
            if (editorRect.Width <= 0 || editorRect.Height <= 0)
            {
                _inlineNoteEditor.Visible = false;
                return false;
            }

            _inlineNoteEditor.Bounds = editorRect;
            return true;
        }

        /// <summary>
        /// Scrolls so the rectangle's top sits a quarter of the viewport below the viewport top,
        /// and resets horizontal scroll to 0. Layout runs before and after EnsurePageInWindow
        /// because the window may move and change _pageTops.
        /// </summary>
        public void ScrollPageRectVisible(ScrollableControl scrollParent, int pageIndex, Rectangle imageRectOnPage)
        {
            if (scrollParent == null || _document == null || pageIndex < 1 || pageIndex > _document.PageCount)
                return;

            RebuildLayout();
            EnsurePageInWindow(pageIndex);
            RebuildLayout();
            // Example: a page top at 5,000 in the strip and a rectangle top of 400 at 150% give
            // 5,600; with an 800 px viewport the scroll target is 5,400.
            int top = _pageTops[pageIndex - 1] + (int)Math.Floor(imageRectOnPage.Top * (_zoomPercent / 100d));
            int y = Math.Max(0, top - scrollParent.ClientSize.Height / 4);
            SetLogicalScrollPosition(scrollParent, 0, y,
                notifyVisiblePageChanged: true,
                allowRebase: true,
                sourcePhase: ContinuousScrollPhase.ProgrammaticScroll);
        }

        /// <summary>Renders <paramref name="pageIndex"/> so the window layout uses a realistic page size estimate.</summary>
        public void SeedPageSizeEstimateForPage(int pageIndex)
        {
            // GetOrRenderPage returns the bitmap directly; a failure or an empty bitmap leaves the
            // previous estimate in place.
            if (_document == null || _documentManager == null || pageIndex < 1 || pageIndex > _document.PageCount)
                return;
            try
            {
                Bitmap bmp = _documentManager.GetOrRenderPage(_document, pageIndex);
                if (bmp != null && bmp.Width > 0 && bmp.Height > 0)
                    _estimatedPageSize = bmp.Size;
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>Renders up to <paramref name="maxPagesToRender"/> pages ending at <paramref name="throughPage"/>, then seeds the page size estimate.</summary>
        public void WarmRenderedPagesUpTo(int throughPage, int maxPagesToRender = 32)
        {
            // Example: throughPage 100 with the default of 32 renders pages 69..100, and
            // throughPage 20 renders 1..20. A page beyond the count is lowered to the last page,
            // and failures on single pages are skipped.
            if (_document == null || _documentManager == null || throughPage < 1)
                return;
            throughPage = Math.Min(throughPage, _document.PageCount);
            maxPagesToRender = Math.Max(1, maxPagesToRender);
            int rangeStart = throughPage <= maxPagesToRender ? 1 : Math.Max(1, throughPage - maxPagesToRender + 1);
            for (int p = rangeStart; p <= throughPage; p++)
            {
                try
                {
                    _documentManager.GetOrRenderPage(_document, p);
                }
                catch
                {
                    /* ignore */
                }
            }

            SeedPageSizeEstimateForPage(throughPage);
        }

        /// <summary>
        /// Brings a page's top to the viewport top, or with alignBottom its bottom edge to the
        /// viewport bottom. With a document-wide bar the offset comes from prefix sums and no
        /// rebase is done; otherwise window coordinates are used with rebasing allowed.
        /// </summary>
        public void ScrollParentToPage(ScrollableControl scrollParent, int pageIndex, bool alignBottom,
            bool notifyVisiblePageChanged = true)
        {
            if (scrollParent == null || _document == null || pageIndex < 1 || pageIndex > _document.PageCount)
                return;

            // Seeding the estimate from the target page first makes unrendered pages around it lay
            // out at a similar size.
            SeedPageSizeEstimateForPage(pageIndex);
            EnsurePageInWindow(pageIndex);
            RebuildLayout();

            // When hosted by the document-wide scroll-bar coordinator, do the math
            // directly in document coordinates.
            if (_documentWideBarAttached)
            {
                EnsureDocumentPrefixSums();
                if (_docPrefixBottom != null)
                {
                    int viewH = Math.Max(1, scrollParent.ClientSize.Height);
                    int beforeDoc = DocPrefixBeforePage(pageIndex);
                    // Example: with 1008 px pages, page 3 ends at document offset 3,024, so a 600
                    // px view scrolls to 2,424; short documents clamp to 0.
                    if (alignBottom)
                        beforeDoc = Math.Max(0, _docPrefixBottom[pageIndex] - viewH);

                    ApplyDocumentWideScrollPosition(scrollParent, beforeDoc,
                        notifyVisiblePageChanged, allowRebase: false,
                        phase: ContinuousScrollPhase.UserScrolling);
                    return;
                }
            }

            // _pageTops[pageIndex] is the page's bottom including its gap, so alignBottom leaves
            // the gap visible below the page.
            int pageTop = _pageTops[pageIndex - 1];
            int pageBottom = _pageTops[pageIndex];
            int viewportHeight = scrollParent.ClientSize.Height;
            int targetY;
            if (alignBottom)
                targetY = Math.Max(0, pageBottom - viewportHeight);
            else
                targetY = pageTop;

            SetLogicalScrollPosition(scrollParent, 0, targetY,
                notifyVisiblePageChanged: notifyVisiblePageChanged,
                allowRebase: true,
                sourcePhase: ContinuousScrollPhase.ProgrammaticScroll);
        }

        /// <summary>
        /// Scrolls one scroll-bar line step up or down in document coordinates.
        /// Only active when a document-wide scroll bar is attached.
        /// </summary>
        public void ScrollDocumentWideLikeScrollbarLineArrow(ScrollableControl scrollParent, int direction)
        {
            // Moves by the bar's SmallChange in document coordinates; without an attached bar it
            // does nothing.
            if (scrollParent == null || _document == null || direction == 0)
                return;

            if (!_documentWideBarAttached || _documentWideVScroll == null)
            {
                // Without a document-wide scroll bar there is no document-wide step.
                return;
            }

            // Refreshing the bar first makes SmallChange reflect the current host height and speed
            // setting.
            SyncDocumentWideScrollBarFromState();

            int step = Math.Max(1, _documentWideVScroll.SmallChange);
            int target = GetDocumentScrollY() + (direction > 0 ? step : -step);
            // Each step skips rebasing; the idle timer scheduled below does it once stepping
            // pauses.
            ApplyDocumentWideScrollPosition(scrollParent, target,
                notifyVisiblePageChanged: true,
                allowRebase: false,
                phase: ContinuousScrollPhase.UserScrolling);
            ScheduleRebaseAfterScrollIdle(scrollParent);
        }

        /// <summary>
        /// Returns the page under the viewport's last pixel row. It re-reads the scroll from the
        /// host first, so it stays correct after scrolling the strip did not start.
        /// </summary>
        public int GetVisiblePageAtViewportBottom(ScrollableControl scrollParent)
        {
            if (scrollParent == null || _document == null || _document.PageCount <= 0)
                return 1;

            RebuildLayout();
            SyncLogicalFromProjection(scrollParent);
            int viewH = Math.Max(1, scrollParent.ClientSize.Height);
            int contentY = _logicalScrollY + viewH - 1;
            return HitTestPage(contentY);
        }

        /// <summary>
        /// Returns the first windowed page whose bottom lies below contentY, so a point in the gap
        /// after a page counts as that page. Example: with tops 0, 1008, 2016, y 1010 gives the
        /// second windowed page. Points above 0 give the first windowed page and points past the
        /// end give the last.
        /// </summary>
        private int HitTestPage(int contentY)
        {
            if (_pageTops == null || _document == null)
                return 1;

            int startPage = Math.Max(1, _windowStartPage);
            int endPage = Math.Min(_document.PageCount, Math.Max(startPage, _windowEndPage));
            for (int page = startPage; page <= endPage; page++)
            {
                int top = _pageTops[page - 1];
                int bottom = _pageTops[page];
                if (top >= 0 && bottom >= 0 && contentY < bottom)
                    return page;
            }

            return endPage;
        }

        /// <summary>
        /// Maps a strip client point to a page and an image pixel on it. The page is centered
        /// across the strip width, so points in the side margins or the gap below the page return
        /// false. Example: at 200%, a point 300 px right of the page's left edge and 50 px below
        /// its top maps to 150, 25.
        /// </summary>
        public bool TryClientPointToPageImage(Point clientPoint, out int page, out Point imagePoint)
        {
            page = 1;
            imagePoint = Point.Empty;
            if (_document == null || _documentManager == null || _pageTops == null)
                return false;

            RebuildLayout();
            int contentY = clientPoint.Y;
            page = HitTestPage(contentY);
            if (!IsPageInWindow(page))
                return false;

            // Layout and the hit test are repeated after this call, so the mapping uses whatever
            // page sizes hold once it returns.
            _documentManager.QueueContinuousStripPdfPageRenderIfNeeded(_document, page, this);
            RebuildLayout();
            page = HitTestPage(contentY);
            if (!IsPageInWindow(page))
                return false;

            _documentManager.QueueContinuousStripPdfPageRenderIfNeeded(_document, page, this);
            Size logicalPx = PageLogicalPixelSize(page);
            if (logicalPx.Width <= 0 || logicalPx.Height <= 0)
                return false;

            int pageTop = _pageTops[page - 1];
            int scaledH = Scaled(logicalPx.Height);
            int scaledW = Scaled(logicalPx.Width);
            int left = Math.Max(0, (Width - scaledW) / 2);

            int x = clientPoint.X - left;
            int y = contentY - pageTop;
            if (x < 0 || y < 0 || x >= scaledW || y >= scaledH)
                return false;

            imagePoint = new Point(
                (int)Math.Floor(x * 100d / _zoomPercent),
                (int)Math.Floor(y * 100d / _zoomPercent));
            // Flooring and then clamping keeps the result inside the bitmap even when rounding in
            // Scaled makes the scaled page one pixel larger than the image.
            imagePoint = new Point(
                Math.Max(0, Math.Min(logicalPx.Width - 1, imagePoint.X)),
                Math.Max(0, Math.Min(logicalPx.Height - 1, imagePoint.Y)));
            return true;
        }

        /// <summary>Map a client-space point to image coordinates on a specific page, ensuring the page is rendered in the window.</summary>
        public bool TryClientToImageOnPage(Point clientPoint, int pageIndex, out Point imagePoint)
        {
            // Unlike TryClientPointToPageImage, the caller fixes the page, so a point over another
            // page or over the gap returns false instead of switching pages.
            imagePoint = Point.Empty;
            if (_document == null || _documentManager == null || _pageTops == null)
                return false;
            if (pageIndex < 1 || pageIndex > _document.PageCount)
                return false;

            RebuildLayout();
            if (!IsPageInWindow(pageIndex))
                return false;

            _documentManager.QueueContinuousStripPdfPageRenderIfNeeded(_document, pageIndex, this);
            Size szPx = PageLogicalPixelSize(pageIndex);
            if (szPx.Width <= 0 || szPx.Height <= 0)
                return false;

            RebuildLayout();
            int pageTop = _pageTops[pageIndex - 1];
            int scaledW = Scaled(szPx.Width);
            int scaledH = Scaled(szPx.Height);
            int left = Math.Max(0, (Width - scaledW) / 2);
            Rectangle dest = new Rectangle(left, pageTop, scaledW, scaledH);
            if (!dest.Contains(clientPoint))
                return false;

            int x = clientPoint.X - left;
            int y = clientPoint.Y - pageTop;
            imagePoint = new Point(
                (int)Math.Floor(x * 100d / _zoomPercent),
                (int)Math.Floor(y * 100d / _zoomPercent));
            imagePoint = new Point(
                Math.Max(0, Math.Min(szPx.Width - 1, imagePoint.X)),
                Math.Max(0, Math.Min(szPx.Height - 1, imagePoint.Y)));
            return true;
        }

        /// <summary>
        /// Converts an image-space rectangle to strip client coordinates, rounding outward and
        /// keeping at least one pixel each way. Example: at 150%, a page at left 40 and a 5x5
        /// rectangle at 10,10 give left 55, top pageTop+15, right 40+ceil(22.5) = 63. Pages outside
        /// the window give Rectangle.Empty.
        /// </summary>
        public Rectangle PageImageRectToClientRect(int page, Rectangle imageRect)
        {
            if (_document == null || _pageTops == null || page < 1 || page > _document.PageCount)
                return Rectangle.Empty;
            if (!IsPageInWindow(page))
                return Rectangle.Empty;

            Size logicalSz;
            // A cached bitmap's size takes priority over the laid-out size, so overlays line up
            // with what OnPaint draws.
            if (_documentManager != null && _documentManager.TryGetCachedPdfPage(_document, page, out Bitmap cached) && cached != null)
                logicalSz = cached.Size;
            else
            {
                _documentManager?.QueueContinuousStripPdfPageRenderIfNeeded(_document, page, this);
                logicalSz = PageLogicalPixelSize(page);
            }
            if (logicalSz.Width <= 0 || logicalSz.Height <= 0)
                return Rectangle.Empty;

            int pageTop = _pageTops[page - 1];
            int scaledW = Scaled(logicalSz.Width);
            int scaledH = Scaled(logicalSz.Height);
            int left = Math.Max(0, (Width - scaledW) / 2);

            int x = left + (int)Math.Floor(imageRect.Left * (_zoomPercent / 100d));
            int y = pageTop + (int)Math.Floor(imageRect.Top * (_zoomPercent / 100d));
            int x2 = left + (int)Math.Ceiling(imageRect.Right * (_zoomPercent / 100d));
            int y2 = pageTop + (int)Math.Ceiling(imageRect.Bottom * (_zoomPercent / 100d));
            return Rectangle.FromLTRB(x, y, Math.Max(x + 1, x2), Math.Max(y + 1, y2));
        }

        /// <summary>
        /// Rounds to the nearest pixel with Math.Round's default ties-to-even, so 1601 at 50%
        /// (800.5) gives 800.
        /// </summary>
        private int Scaled(int pixels)
        {
            return (int)Math.Round(pixels * (_zoomPercent / 100d));
        }

        /// <summary>
        /// Also false when no window exists, because the end is then below the start.
        /// </summary>
        private bool IsPageInWindow(int page)
        {
            return _document != null && page >= _windowStartPage && page <= _windowEndPage && page >= 1 && page <= _document.PageCount;
        }

        /// <summary>
        /// Centers a 28-page window on the page, clamped to the document. Examples in 500 pages:
        /// page 100 gives start 86 (window 86..113), page 5 gives 1, and page 495 gives 473.
        /// </summary>
        private int CalculateWindowStartForPage(int page)
        {
            if (_document == null || _document.PageCount <= 0)
                return 1;

            int maxStart = Math.Max(1, _document.PageCount - WindowPageCount + 1);
            int preferredStart = page - (WindowPageCount / 2);
            return Math.Max(1, Math.Min(maxStart, preferredStart));
        }

        /// <summary>
        /// Clamps the start so a full 28-page window fits when the document is long enough; in a
        /// 10-page document any start yields 1..10.
        /// </summary>
        private void SetWindowStart(int startPage)
        {
            if (_document == null || _document.PageCount <= 0)
            {
                _windowStartPage = 1;
                _windowEndPage = 0;
                return;
            }

            int maxStart = Math.Max(1, _document.PageCount - WindowPageCount + 1);
            _windowStartPage = Math.Max(1, Math.Min(maxStart, startPage));
            _windowEndPage = Math.Min(_document.PageCount, _windowStartPage + WindowPageCount - 1);
        }

        /// <summary>
        /// Moves the window only when the page is outside it or no window exists, so pages already
        /// in the window do not shift the layout.
        /// </summary>
        private void EnsurePageInWindow(int page)
        {
            if (_document == null || page < 1 || page > _document.PageCount)
                return;

            if (_windowEndPage < _windowStartPage || !IsPageInWindow(page))
                SetWindowStart(CalculateWindowStartForPage(page));
        }

        /// <summary>
        /// Records which page a viewport row shows and how far into that page, with the row clamped
        /// to the viewport; a rebase uses it to put the same content back under the same row.
        /// </summary>
        private bool TryGetViewportAnchor(
            ScrollableControl scrollParent,
            int anchorYInViewport,
            out int page,
            out int offsetInPage,
            out int viewportAnchorY)
        {
            page = 1;
            offsetInPage = 0;
            viewportAnchorY = 0;
            if (scrollParent == null || _document == null || _pageTops == null)
                return false;

            RebuildLayout();
            int viewH = Math.Max(1, scrollParent.ClientSize.Height);
            viewportAnchorY = Math.Max(0, Math.Min(viewH - 1, anchorYInViewport));
            int contentY = _logicalScrollY + viewportAnchorY;
            page = HitTestPage(contentY);
            if (!IsPageInWindow(page))
                return false;

            int pageTop = _pageTops[page - 1];
            offsetInPage = Math.Max(0, contentY - pageTop);
            return true;
        }

        /// <summary>
        /// Scrolls so offsetInPage of the page sits at viewportAnchorY, clamped to the strip.
        /// Example: page top 2,016, offset 300, row 599 gives scroll 1,717. It neither notifies nor
        /// rebases, leaving both to the caller.
        /// </summary>
        private void RestoreViewportAnchor(
            ScrollableControl scrollParent,
            int page,
            int offsetInPage,
            int viewportAnchorY)
        {
            if (scrollParent == null || !IsPageInWindow(page) || _pageTops == null)
                return;

            int targetTop = _pageTops[page - 1] + Math.Max(0, offsetInPage) - Math.Max(0, viewportAnchorY);
            int maxTop = Math.Max(0, _totalHeight - scrollParent.ClientSize.Height);
            targetTop = Math.Max(0, Math.Min(maxTop, targetTop));
            SetLogicalScrollPosition(scrollParent, _logicalScrollX, targetTop,
                notifyVisiblePageChanged: false,
                allowRebase: false,
                sourcePhase: ContinuousScrollPhase.ProgrammaticScroll);
        }

        /// <summary>
        /// Moves the window when the viewport is within max(viewport height, 800) px of a laid-out
        /// edge that is not a document edge. Near the bottom it anchors on the last viewport row
        /// and moves the start forward at least one page; near the top it anchors on the first row
        /// and moves back. The new start centers on the anchor page. It returns true only when the
        /// window moved.
        /// </summary>
        private bool TryRebaseWindowNearEdges(
            ScrollableControl scrollParent)
        {
            if (_isRebasingWindow || _scrollPhase == ContinuousScrollPhase.Rebasing)
                return false;
            if (scrollParent == null || _document == null || _document.PageCount <= WindowPageCount)
                return false;

            RebuildLayout();
            SyncLogicalFromProjection(scrollParent);
            int scrollY = _logicalScrollY;
            int viewH = Math.Max(1, scrollParent.ClientSize.Height);
            int maxTop = Math.Max(0, _totalHeight - viewH);
            // Example: a 600 px viewport uses 800, so in a 28,000 px window a scroll of 26,600 or
            // more triggers a forward move.
            int edgeThreshold = Math.Max(viewH, 800);
            int maxStart = Math.Max(1, _document.PageCount - WindowPageCount + 1);

            int overall = _windowStartPage;
            int anchorY;
            if (_windowEndPage < _document.PageCount && scrollY >= Math.Max(0, maxTop - edgeThreshold))
                anchorY = viewH - 1;
            else if (_windowStartPage > 1 && scrollY <= edgeThreshold)
                anchorY = 0;
            else
                return false;

            int anchorPage;
            int anchorOffset;
            int anchorViewportY;
            if (!TryGetViewportAnchor(scrollParent, anchorY, out anchorPage, out anchorOffset, out anchorViewportY))
                return false;

            if (_windowEndPage < _document.PageCount && scrollY >= Math.Max(0, maxTop - edgeThreshold))
            {
                overall = CalculateWindowStartForPage(anchorPage);
                overall = Math.Max(_windowStartPage + 1, Math.Min(maxStart, overall));
            }
            else
            {
                overall = CalculateWindowStartForPage(anchorPage);
                overall = Math.Min(_windowStartPage - 1, Math.Max(1, overall));
            }

            if (overall == _windowStartPage)
                return false;

            // If the forced one-page step would leave the anchor page outside the new window, the
            // window is re-centered on the anchor page instead.
            int expectedEndPage = Math.Min(_document.PageCount, overall + WindowPageCount - 1);
            if (anchorPage < overall || anchorPage > expectedEndPage)
                overall = CalculateWindowStartForPage(anchorPage);

            if (overall == _windowStartPage)
                return false;

            // Visible-page events are suspended while the layout is half rewritten, the phase is
            // Rebasing so parent scroll events are ignored, and redraw is off for both controls so
            // the half-done state is not painted.
            _isRebasingWindow = true;
            _suspendVisiblePageEvents = true;
            try
            {
                using (EnterScrollPhase(ContinuousScrollPhase.Rebasing))
                using (new RedrawScope(scrollParent))
                using (new RedrawScope(this))
                {
                    SetWindowStart(overall);
                    RebuildLayout();
                    RestoreViewportAnchor(scrollParent, anchorPage, anchorOffset, anchorViewportY);
                }
            }
            finally
            {
                _suspendVisiblePageEvents = false;
                _isRebasingWindow = false;
            }

            Invalidate();
            scrollParent.Invalidate(true);
            try
            {
                // Laying out the host again lets its AutoScroll range follow the strip's new
                // height; failures are ignored.
                scrollParent.PerformLayout();
            }
            catch
            {
                /* ignore */
            }
            // Re-reads the offset the host actually settled on, which clamping may have changed.
            SyncLogicalFromProjection(scrollParent);
            return true;
        }

        /// <summary>
        /// Reads the offset back from where it is stored: the strip's negated Location in manual
        /// mode, otherwise the host's AutoScrollPosition, which Windows Forms reports as negative
        /// values.
        /// </summary>
        private void SyncLogicalFromProjection(ScrollableControl scrollParent)
        {
            if (scrollParent == null)
                return;

            if (_useManualViewportScroll)
            {
                _logicalScrollX = Math.Max(0, -Left);
                _logicalScrollY = Math.Max(0, -Top);
            }
            else
            {
                _logicalScrollX = Math.Max(0, -scrollParent.AutoScrollPosition.X);
                _logicalScrollY = Math.Max(0, -scrollParent.AutoScrollPosition.Y);
            }
            ClampLogicalToViewport(scrollParent);
        }

        /// <summary>
        /// In manual mode the content width is the strip's width, otherwise the host's display
        /// rectangle; the vertical range is the laid-out window height minus the viewport.
        /// </summary>
        private void ClampLogicalToViewport(ScrollableControl scrollParent)
        {
            if (scrollParent == null)
                return;

            int viewW = Math.Max(1, scrollParent.ClientSize.Width);
            int viewH = Math.Max(1, scrollParent.ClientSize.Height);
            int contentW = _useManualViewportScroll ? Math.Max(Width, viewW) : Math.Max(Width, scrollParent.DisplayRectangle.Width);
            int maxX = Math.Max(0, contentW - viewW);
            int maxY = Math.Max(0, _totalHeight - viewH);
            _logicalScrollX = Math.Max(0, Math.Min(maxX, _logicalScrollX));
            _logicalScrollY = Math.Max(0, Math.Min(maxY, _logicalScrollY));
        }

        /// <summary>
        /// AutoScrollPosition is written with positive values even though it reports negatives;
        /// manual mode instead moves the strip by the negated offset.
        /// </summary>
        private void ApplyProjectionScroll(ScrollableControl scrollParent)
        {
            if (scrollParent == null)
                return;

            ClampLogicalToViewport(scrollParent);
            // The flag lets NotifyParentScrolled drop the scroll event this write raises.
            _isApplyingProjectionScroll = true;
            try
            {
                if (_useManualViewportScroll)
                {
                    Location = new Point(-_logicalScrollX, -_logicalScrollY);
                }
                else
                {
                    scrollParent.AutoScrollPosition = new Point(_logicalScrollX, _logicalScrollY);
                }
            }
            finally
            {
                _isApplyingProjectionScroll = false;
            }
        }

        /// <summary>
        /// Disposing the returned scope restores the previous phase, so nested scopes unwind in
        /// order.
        /// </summary>
        private IDisposable EnterScrollPhase(ContinuousScrollPhase next)
        {
            return new ScrollPhaseScope(this, next);
        }

        /// <summary>
        /// The central scroll write. It stores the offset (negatives become 0), applies it, and
        /// optionally rebases and notifies inside the given phase. After the phase is restored it
        /// re-syncs the document-wide bar. Several callers that pass allowRebase false schedule an
        /// idle rebase themselves.
        /// </summary>
        public void SetLogicalScrollPosition(
            ScrollableControl scrollParent,
            int logicalX,
            int logicalY,
            bool notifyVisiblePageChanged,
            bool allowRebase,
            ContinuousScrollPhase sourcePhase = ContinuousScrollPhase.ProgrammaticScroll)
        {
            if (scrollParent == null)
                return;

            using (EnterScrollPhase(sourcePhase))
            {
                _logicalScrollX = Math.Max(0, logicalX);
                _logicalScrollY = Math.Max(0, logicalY);
                ApplyProjectionScroll(scrollParent);
                if (allowRebase)
                    TryRebaseWindowNearEdges(scrollParent);
                if (notifyVisiblePageChanged && !_suspendVisiblePageEvents)
                    NotifyVisiblePageChanged(scrollParent);
            }

            SyncDocumentWideScrollBarFromState();
        }

        /// <summary>
        /// Each call restarts a 200 ms countdown, so the rebase runs once after scrolling pauses;
        /// the last host passed wins.
        /// </summary>
        internal void ScheduleRebaseAfterScrollIdle(ScrollableControl scrollParent)
        {
            if (scrollParent == null || scrollParent.IsDisposed)
                return;
            _pendingRebaseScrollParent = scrollParent;
            if (_rebaseIdleTimer == null)
            {
                _rebaseIdleTimer = new Timer();
                _rebaseIdleTimer.Tick += RebaseIdleTimer_Tick;
            }

            _rebaseIdleTimer.Interval = RebaseAfterScrollIdleMs;
            try
            {
                _rebaseIdleTimer.Stop();
                _rebaseIdleTimer.Start();
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Cancels the countdown and runs the rebase pass at once against the given host.
        /// </summary>
        internal void FlushIdleRebase(ScrollableControl scrollParent)
        {
            try { _rebaseIdleTimer?.Stop(); }
            catch { /* ignore */ }
            _pendingRebaseScrollParent = null;
            if (scrollParent == null || scrollParent.IsDisposed)
                return;
            RunIdleRebasePasses(scrollParent);
        }

        private void RebaseIdleTimer_Tick(object sender, EventArgs e)
        {
            try { _rebaseIdleTimer?.Stop(); }
            catch { /* ignore */ }

            ScrollableControl sp = _pendingRebaseScrollParent;
            if (sp == null || sp.IsDisposed || IsDisposed)
                return;
            RunIdleRebasePasses(sp);
        }

        /// <summary>
        /// A rebase that moved the window reschedules preloading for the new window; otherwise the
        /// visible-page event fires, which also bumps preloading.
        /// </summary>
        private void RunIdleRebasePasses(ScrollableControl sp)
        {
            if (TryRebaseWindowNearEdges(sp))
                BumpRasterPreloadSchedule(sp);
            else
                NotifyVisiblePageChanged(sp);
        }

        /// <summary>
        /// Height of the page's bitmap in _document.Pages, or the estimate when the slot is
        /// missing, null or zero-sized. These sizes drive layout, while OnPaint draws from the
        /// document manager's cache.
        /// </summary>
        private int NativePageHeight(int pageIndex)
        {
            if (!HasPageSlot(pageIndex))
                return _estimatedPageSize.Height;

            Bitmap pageImage = _document.Pages[pageIndex - 1];
            if (pageImage != null && pageImage.Height > 0)
                return pageImage.Height;
            return _estimatedPageSize.Height;
        }

        private int NativePageWidth(int pageIndex)
        {
            if (!HasPageSlot(pageIndex))
                return _estimatedPageSize.Width;

            Bitmap pageImage = _document.Pages[pageIndex - 1];
            if (pageImage != null && pageImage.Width > 0)
                return pageImage.Width;
            return _estimatedPageSize.Width;
        }

        private Size PageLogicalPixelSize(int pageIndex)
        {
            return new Size(NativePageWidth(pageIndex), NativePageHeight(pageIndex));
        }

        /// <summary>
        /// Layout needs a Pages entry for every page; a shorter list empties the whole strip.
        /// </summary>
        private bool HasRenderableDocument()
        {
            return _document != null && _document.PageCount > 0 && _document.Pages != null &&
                   _document.Pages.Count >= _document.PageCount;
        }

        private bool HasPageSlot(int pageIndex)
        {
            return _document != null && _document.Pages != null && pageIndex >= 1 &&
                   pageIndex <= _document.PageCount && pageIndex <= _document.Pages.Count;
        }

        /// <summary>
        /// The border is drawn one pixel in so its right and bottom edges stay inside dest.
        /// </summary>
        private void DrawPageLoadPlaceholder(Graphics g, Rectangle dest)
        {
            if (dest.Width <= 0 || dest.Height <= 0)
                return;
            using (SolidBrush fill = new SolidBrush(PagePlaceholderFill))
            using (Pen edge = new Pen(PagePlaceholderBorder))
            {
                g.FillRectangle(fill, dest);
                g.DrawRectangle(edge, dest.X, dest.Y, dest.Width - 1, dest.Height - 1);
            }
        }

        /// <summary>
        /// Takes the size of the first non-empty page bitmap; when none exists the current estimate
        /// is kept.
        /// </summary>
        private void RefreshEstimatedPageSizeFromCache()
        {
            if (_document?.Pages == null)
                return;
            foreach (Bitmap bmp in _document.Pages)
            {
                if (bmp != null && bmp.Width > 0 && bmp.Height > 0)
                {
                    _estimatedPageSize = bmp.Size;
                    return;
                }
            }
        }

        /// <summary>
        /// Recomputes the document prefix sums, the window's page tops and the strip size from
        /// current page sizes and zoom. Most coordinate work calls it first, since bitmaps and zoom
        /// may have changed. Without a renderable document the strip collapses to one pixel tall
        /// and the window is emptied.
        /// </summary>
        private void RebuildLayout()
        {
            if (!HasRenderableDocument())
            {
                _pageTops = null;
                _docPrefixBottom = null;
                _totalHeight = 0;
                _windowStartPage = 1;
                _windowEndPage = 0;
                // The width follows the host; when the host is under 4 px wide, the form's width
                // less 48 px is used instead.
                int parentW = Math.Max(1, Parent != null ? Parent.ClientSize.Width : Width);
                if (parentW < 4)
                {
                    Form parentForm = FindForm();
                    if (parentForm != null && parentForm.ClientSize.Width > 4)
                        parentW = Math.Max(4, parentForm.ClientSize.Width - 48);
                }
                Size = new Size(parentW, 1);
                return;
            }

            int outerW = Math.Max(1, Parent != null ? Parent.ClientSize.Width : Width);
            if (outerW < 4)
            {
                Form parentForm = FindForm();
                if (parentForm != null && parentForm.ClientSize.Width > 4)
                    outerW = Math.Max(4, parentForm.ClientSize.Width - 48);
            }

            EnsureDocumentPrefixSums();
            // -1 marks pages outside the window; HitTestPage and OnPaint skip those.
            _pageTops = new int[_document.PageCount + 1];
            for (int i = 0; i < _pageTops.Length; i++)
                _pageTops[i] = -1;

            // A window past the last page (the document lost pages) is clamped too.
            if (_windowEndPage < _windowStartPage || _windowEndPage > _document.PageCount)
                SetWindowStart(_windowStartPage);

            int y = 0;
            int widestScaled = 1;
            // Example: window pages 1..3, each 1200x1600 at 50%, give tops 0, 808, 1616 and end
            // slot 2424; the total height is 2424 and the width is the larger of the host width
            // and 600.
            for (int p = _windowStartPage; p <= _windowEndPage; p++)
            {
                _pageTops[p - 1] = y;
                int logicalH = NativePageHeight(p);
                int logicalW = NativePageWidth(p);
                widestScaled = Math.Max(widestScaled, Scaled(logicalW));
                int scaledH = Scaled(logicalH) + PageGapPx;
                y += scaledH;
            }

            _pageTops[_windowEndPage] = y;
            _totalHeight = Math.Max(1, y);
            // At high zoom the strip can be wider than the host, which gives the host a horizontal
            // scroll range.
            Size = new Size(Math.Max(outerW, widestScaled), _totalHeight);
            UpdateInlineNoteEditorBounds();
        }

        /// <summary>
        /// In manual mode nothing else moves the strip, so a size change re-reads, clamps and
        /// re-applies the offset and resizes the bar's range.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RebuildLayout();

            if (_useManualViewportScroll && _document != null)
            {
                var parent = Parent as ScrollableControl;
                if (parent != null)
                {
                    SyncLogicalFromProjection(parent);
                    ClampLogicalToViewport(parent);
                    ApplyProjectionScroll(parent);
                    SyncDocumentWideScrollBarFromState();
                }
            }
        }

        /// <summary>
        /// Paints only windowed pages that meet the clip. A cached bitmap is scaled into a
        /// horizontally centered rectangle, then highlights and the draft note are overlaid. A
        /// missing bitmap gets a placeholder and a render request, so a later repaint fills it in.
        /// Selection and flash overlays come last so they sit on top.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_document == null || _documentManager == null)
                return;

            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            Rectangle clip = e.ClipRectangle;

            for (int page = _windowStartPage; page <= _windowEndPage; page++)
            {
                int top = _pageTops[page - 1];
                int bottom = _pageTops[page];
                if (top < 0 || bottom < 0 || bottom < clip.Top || top > clip.Bottom)
                    continue;

                int logicalW = NativePageWidth(page);
                int logicalH = NativePageHeight(page);
                int scaledW = Scaled(logicalW);
                int scaledH = Scaled(logicalH);
                int left = Math.Max(0, (Width - scaledW) / 2);
                Rectangle dest = new Rectangle(left, top, scaledW, scaledH);

                Bitmap bmp;
                if (_documentManager.TryGetCachedPdfPage(_document, page, out bmp) && bmp != null)
                {
                    g.DrawImage(
                        bmp,
                        dest,
                        new Rectangle(0, 0, bmp.Width, bmp.Height),
                        GraphicsUnit.Pixel);

                    if (_document.Highlights != null)
                    {
                        foreach (HighlightEntry h in _document.Highlights)
                        {
                            // The note being edited is skipped here and drawn from the draft
                            // below, so typing shows without changing the stored highlight.
                            if (h == null || h.Page != page || ReferenceEquals(h, _inlineNoteHighlight))
                                continue;
                            Rectangle hr = PageImageRectToClientRect(page, h.Rect);
                            if (hr.IntersectsWith(clip))
                                HighlightManager.DrawHighlightOverlay(
                                    g,
                                    hr,
                                    h,
                                    ClientSize,
                                    ReferenceEquals(h, HoveredHighlight));
                        }
                    }

                    if (_inlineNoteHighlight != null && _inlineNoteHighlight.Page == page)
                    {
                        // A temporary highlight carries the draft text and rectangle with the
                        // edited note's styling, always shown on the image.
                        HighlightEntry draftHighlight = new HighlightEntry
                        {
                            Page = page,
                            Rect = _inlineNoteDraftRect,
                            Color = _inlineNoteHighlight.Color,
                            Note = _inlineNoteDraftText,
                            ShowNoteOnImage = true,
                            NoteTextColor = _inlineNoteHighlight.NoteTextColor,
                            NoteBackgroundColor = _inlineNoteHighlight.NoteBackgroundColor,
                            NoteFontSize = _inlineNoteHighlight.NoteFontSize,
                            IsNoteHighlight = true
                        };
                        Rectangle draftRect = PageImageRectToClientRect(page, _inlineNoteDraftRect);
                        HighlightManager.DrawHighlightOverlay(g, draftRect, draftHighlight, ClientSize, false);
                    }
                }
                else
                {
                    DrawPageLoadPlaceholder(g, dest);
                    _documentManager.QueueContinuousStripPdfPageRenderIfNeeded(_document, page, this);
                }
            }

            // The selection rectangle is in _selectionPage image pixels; if that page has left the
            // window the converted rectangle is empty.
            if (_viewerState.IsSelecting && _viewerState.SelectionRect != Rectangle.Empty)
            {
                Rectangle sel = PageImageRectToClientRect(_selectionPage, _viewerState.SelectionRect);
                using (Pen pen = new Pen(_selectionBorderColor, 2))
                using (SolidBrush fill = new SolidBrush(_selectionFillColor))
                {
                    g.FillRectangle(fill, sel);
                    g.DrawRectangle(pen, sel.X, sel.Y, sel.Width - 1, sel.Height - 1);
                }
            }

            DrawFlashOverlay(g);
        }

        /// <summary>
        /// Starts or restarts a flash on an image rectangle. The tick interval is at least 16 ms,
        /// and a duration of 0 or less runs until ClearFlash. Empty rectangles and pages outside
        /// the document are ignored.
        /// </summary>
        public void BeginFlash(int page, Rectangle imageRect, Color color, int durationMs, int intervalMs)
        {
            if (_flashTimer == null || _document == null)
                return;
            if (page < 1 || page > _document.PageCount)
                return;
            if (imageRect.IsEmpty)
                return;

            _flashPage = page;
            _flashImageRect = imageRect;
            _flashColor = color;
            _flashElapsedMs = 0;
            _flashDurationMs = durationMs;
            _flashTimer.Interval = Math.Max(16, intervalMs);
            _flashTimer.Stop();
            _flashTimer.Start();
            Invalidate();
        }

        public void ClearFlash()
        {
            if (_flashTimer == null)
                return;
            _flashTimer.Stop();
            _flashPage = null;
            _flashImageRect = null;
            _flashElapsedMs = 0;
            Invalidate();
        }

        /// <summary>
        /// Elapsed time counts whole intervals, so a 1,000 ms flash at a 100 ms interval stops on
        /// the tenth tick.
        /// </summary>
        private void StripFlashTimer_Tick(object sender, EventArgs e)
        {
            if (_flashTimer == null)
                return;

            _flashElapsedMs += _flashTimer.Interval;

            if (_flashDurationMs > 0 && _flashElapsedMs >= _flashDurationMs)
            {
                _flashTimer.Stop();
                _flashPage = null;
                _flashImageRect = null;
                _flashElapsedMs = 0;
            }

            Invalidate();
        }

        /// <summary>
        /// Draws a white outer outline and an opaque dashed inner one in the flash color. The dash
        /// offset moves one unit per 20 ms elapsed, so each tick shifts the pattern. Rectangles 1
        /// px or smaller, including those for pages outside the window, are skipped.
        /// </summary>
        private void DrawFlashOverlay(Graphics g)
        {
            if (_flashPage == null || _flashImageRect == null || _document == null)
                return;

            int page = _flashPage.Value;
            if (page < 1 || page > _document.PageCount)
                return;

            Rectangle clientRect = PageImageRectToClientRect(page, _flashImageRect.Value);
            if (clientRect.Width <= 1 || clientRect.Height <= 1)
                return;

            using (Pen outerPen = new Pen(Color.FromArgb(210, 255, 255, 255), 2))
            using (Pen innerPen = new Pen(Color.FromArgb(255, _flashColor.R, _flashColor.G, _flashColor.B), 1.6f))
            {
                outerPen.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
                innerPen.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
                innerPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                innerPen.DashPattern = new[] { 4f, 3f };
                innerPen.DashOffset = -(_flashElapsedMs / 20f);

                g.DrawRectangle(outerPen, clientRect);
                g.DrawRectangle(innerPen, clientRect);
            }
        }

        #region Continuous-view raster preload

        /// <summary>
        /// Each call restarts a 160 ms timer and the last host wins; only PDF documents are
        /// preloaded.
        /// </summary>
        private void BumpRasterPreloadSchedule(ScrollableControl scrollParent)
        {
            if (_document == null || _documentManager == null || scrollParent == null || scrollParent.IsDisposed)
                return;
            if (!_document.IsPdf || _document.PageCount <= 0)
                return;

            _pendingPreloadScrollParent = scrollParent;
            if (_rasterPreloadDebounceTimer == null)
            {
                _rasterPreloadDebounceTimer = new Timer();
                _rasterPreloadDebounceTimer.Tick += RasterPreloadDebounceTimer_Tick;
            }

            _rasterPreloadDebounceTimer.Interval = RasterPreloadDebounceMs;
            try
            {
                _rasterPreloadDebounceTimer.Stop();
                _rasterPreloadDebounceTimer.Start();
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Preloads around the visible pages. Example: visible pages 10..12 give range 4..18 and
        /// anchor 12, so PrefetchPdfPageWindow gets 6 pages ahead and 8 behind.
        /// </summary>
        private void RasterPreloadDebounceTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                _rasterPreloadDebounceTimer?.Stop();
            }
            catch
            {
                /* ignore */
            }

            ScrollableControl scrollParent = _pendingPreloadScrollParent;
            _pendingPreloadScrollParent = null;
            if (IsDisposed || scrollParent == null || scrollParent.IsDisposed || _document == null ||
                _documentManager == null || !_document.IsPdf)
                return;

            RebuildLayout();
            SyncLogicalFromProjection(scrollParent);
            int scrollY = _logicalScrollY;
            int viewH = Math.Max(1, scrollParent.ClientSize.Height);
            // Probes one row below the viewport top and one row above its bottom.
            int probeTop = scrollY + 1;
            int probeBottom = scrollY + viewH - 1;

            int firstVp = HitTestPage(probeTop);
            int lastVp = HitTestPage(Math.Max(probeTop, probeBottom));
            if (lastVp < firstVp)
            {
                int tmp = firstVp;
                firstVp = lastVp;
                lastVp = tmp;
            }

            int preloadA = Math.Max(1, firstVp - RasterPreloadPageMargin);
            int preloadB = Math.Min(_document.PageCount, lastVp + RasterPreloadPageMargin);
            // The anchor is the page at the viewport's bottom row, clamped into the preload range.
            int primaryAnchor = GetVisiblePageAtViewportBottom(scrollParent);
            primaryAnchor = Math.Max(preloadA, Math.Min(preloadB, primaryAnchor));

            // Queue pages around the viewport, prioritising the primary anchor.
            _documentManager.QueueContinuousStripRasterPreloadInRange(_document, preloadA, preloadB, primaryAnchor, this);

            int islandBelow = preloadB - primaryAnchor;
            int islandAbove = primaryAnchor - preloadA;

            _documentManager.PrefetchPdfPageWindow(
                _document,
                primaryAnchor,
                pagesAhead: Math.Max(islandBelow, 6),
                pagesBehind: Math.Max(islandAbove, 4));
        }

        #endregion

        /// <summary>
        /// Ctrl+wheel zooms around the pointer. A plain wheel turns the delta into pixels
        /// proportional to the host height, scaled by the system lines setting and the speed
        /// multiplier, and applies whole pixels while leaving rebasing to the idle timer.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                ZoomDelta(e.Delta > 0 ? 1 : -1, e.Location);
                HandledMouseEventArgs handled = e as HandledMouseEventArgs;
                if (handled != null)
                    handled.Handled = true;
                return;
            }

            ScrollableControl scrollParent = Parent as ScrollableControl;
            if (scrollParent != null)
            {
                RebuildLayout();
                SyncLogicalFromProjection(scrollParent);
                int beforeX = _logicalScrollX;
                int beforeY = _logicalScrollY;

                int wheelDir = e.Delta == 0 ? 0 : (e.Delta > 0 ? 1 : -1);
                int sysLines = SystemInformation.MouseWheelScrollLines;
                if (sysLines <= 0)
                    sysLines = 3;
                // Example: a 600 px host gives 60 px per notch; with 3 system lines and speed 1.0,
                // a 120 delta moves 60 px and a 40 delta from a fine wheel moves 20 px.
                int viewportStepPxPerNotch = (int)Math.Round(scrollParent.ClientSize.Height * WheelViewportStepFraction);
                viewportStepPxPerNotch = Math.Max(WheelViewportStepMinPx, Math.Min(WheelViewportStepMaxPx, viewportStepPxPerNotch));
                double userSpeed = GetContinuousScrollSpeedMultiplier();
                double pixelsPerNotch = viewportStepPxPerNotch * Math.Max(1, sysLines) / 3.0 * userSpeed;
                // Reversing direction drops leftover fractional pixels so the first reversed notch
                // is not reduced by the opposite carry.
                if (wheelDir != 0 && _lastWheelInputDirection != 0 && wheelDir != _lastWheelInputDirection)
                    _wheelPendingPixels = 0;
                if (wheelDir != 0)
                    _lastWheelInputDirection = wheelDir;

                double notches = e.Delta / (double)WheelDeltaPerNotch;
                _wheelPendingPixels += notches * pixelsPerNotch;

                // Truncation toward zero works in both directions; the fraction stays for the next
                // event.
                int pixelStep = (int)Math.Truncate(_wheelPendingPixels);
                _wheelPendingPixels -= pixelStep;

                // The per-event cap is the larger of the notch step and 20% of the host height,
                // times speed: 120 px for a 600 px host at speed 1.0. Pixels beyond the cap are
                // dropped, not carried.
                int maxPixelsPerEvent = Math.Max(1, (int)Math.Round(
                    Math.Max(viewportStepPxPerNotch, scrollParent.ClientSize.Height * 0.2) * userSpeed));
                if (pixelStep > maxPixelsPerEvent)
                    pixelStep = maxPixelsPerEvent;
                else if (pixelStep < -maxPixelsPerEvent)
                    pixelStep = -maxPixelsPerEvent;

                if (pixelStep != 0)
                {
                    int maxY = Math.Max(0, _totalHeight - scrollParent.ClientSize.Height);
                    // A positive delta (wheel up) lowers the offset, moving toward the document
                    // start.
                    int ny = Math.Max(0, Math.Min(maxY, beforeY - pixelStep));
                    SetLogicalScrollPosition(scrollParent, beforeX, ny,
                        notifyVisiblePageChanged: true,
                        allowRebase: false,
                        sourcePhase: ContinuousScrollPhase.UserScrolling);

                    // At either end the carried fraction is cleared so it cannot push against the
                    // edge on the next event.
                    bool bumpedTop = (beforeY <= 0) && pixelStep > 0;
                    bool bumpedBottom = (beforeY >= maxY) && pixelStep < 0;
                    if (ny == 0 || ny == maxY || bumpedTop || bumpedBottom)
                        _wheelPendingPixels = 0;
                }

                ScheduleRebaseAfterScrollIdle(scrollParent);
                HandledMouseEventArgs handled = e as HandledMouseEventArgs;
                if (handled != null)
                    handled.Handled = true;
            }
            else
            {
                base.OnMouseWheel(e);
            }
        }

        /// <summary>
        /// Steps zoom by a tenth of its value (100 to 110, 25 to 27) within 25..3200, so zooming
        /// out at 25 does nothing. The scroll is then reset so the document point under the pointer
        /// stays in place: its image pixel rescaled when it is over a page, otherwise its fraction
        /// of the strip height.
        /// </summary>
        private void ZoomDelta(int direction, Point wheelLocationInStrip)
        {
            RebuildLayout();
            ScrollableControl scrollParent = Parent as ScrollableControl;
            int oldZoom = _zoomPercent;
            int oldTotal = Math.Max(1, _totalHeight);
            if (scrollParent != null)
            {
                SyncLogicalFromProjection(scrollParent);
            }

            int oldX = scrollParent != null ? _logicalScrollX : 0;
            bool anchorOk = TryClientPointToPageImage(wheelLocationInStrip, out int anchorPage, out Point anchorImagePt);
            // The pointer's position in host coordinates is taken before the zoom; the new scroll
            // puts the anchor back at that position.
            Point anchorClientInScroll = scrollParent != null
                ? StripPointToScrollParentClient(scrollParent, wheelLocationInStrip)
                : wheelLocationInStrip;
            double anchorRatio = 0;
            if (oldTotal > 0)
                anchorRatio = wheelLocationInStrip.Y / (double)oldTotal;

            int step = Math.Max(1, oldZoom / 10);
            int target = direction > 0 ? oldZoom + step : oldZoom - step;
            target = Math.Max(25, Math.Min(3200, target));
            if (target == oldZoom)
                return;

            _zoomPercent = target;
            RebuildLayout();

            if (_inlineNoteHighlight != null)
                UpdateInlineNoteEditorFont();

            try
            {
                scrollParent?.PerformLayout();
            }
            catch
            {
                /* ignore */
            }

            ZoomPercentChanged?.Invoke(this, EventArgs.Empty);

            if (scrollParent != null)
            {
                // Fallback: a pointer 30% down a 10,000 px strip maps to 30% of the new height.
                int newY = (int)Math.Round(anchorRatio * Math.Max(1, _totalHeight));
                int pad = 0;
                bool canAnchorX = anchorOk
                    && _document != null && _documentManager != null && _pageTops != null
                    && IsPageInWindow(anchorPage);
                if (canAnchorX)
                {
                    Size anchorSz = PageLogicalPixelSize(anchorPage);
                    if (anchorSz.Width > 0 && anchorSz.Height > 0)
                    {
                        int pageTopAnchor = _pageTops[anchorPage - 1];
                        int scaledWAnchor = Scaled(anchorSz.Width);
                        int leftAnchor = Math.Max(0, (Width - scaledWAnchor) / 2);
                        int ix = Math.Max(0, Math.Min(anchorSz.Width - 1, anchorImagePt.X));
                        int iy = Math.Max(0, Math.Min(anchorSz.Height - 1, anchorImagePt.Y));
                        pad = leftAnchor + Scaled(ix);
                        // Example: at 110%, an anchor pixel 500 down a page whose top is now 2,000
                        // lands at 2,550; with the pointer 200 px into the host, the scroll
                        // becomes 2,350.
                        newY = pageTopAnchor + Scaled(iy);
                        _documentManager.QueueContinuousStripPdfPageRenderIfNeeded(_document, anchorPage, this);
                    }
                    else
                    {
                        canAnchorX = false;
                    }
                }

                int viewW = scrollParent.ClientSize.Width;
                int maxY = Math.Max(0, _totalHeight - scrollParent.ClientSize.Height);
                int ny = Math.Max(0, Math.Min(maxY, newY - anchorClientInScroll.Y));

                int nx = oldX;
                int contentW = _useManualViewportScroll ? Math.Max(Width, viewW) : Math.Max(Width, scrollParent.DisplayRectangle.Width);
                // Horizontal anchoring applies only when the content is wider than the host;
                // otherwise the old horizontal offset is kept.
                if (canAnchorX && contentW > viewW + 1)
                {
                    int maxX = Math.Max(0, contentW - viewW);
                    nx = Math.Max(0, Math.Min(maxX, pad - anchorClientInScroll.X));
                }

                // Events are held off during the scroll write and raised once afterwards, with the
                // new scroll in place.
                _suspendVisiblePageEvents = true;
                try
                {
                    SetLogicalScrollPosition(scrollParent, nx, ny,
                        notifyVisiblePageChanged: false,
                        allowRebase: false,
                        sourcePhase: ContinuousScrollPhase.ProgrammaticScroll);
                }
                finally
                {
                    _suspendVisiblePageEvents = false;
                }

                NotifyVisiblePageChanged(scrollParent);
                ScheduleRebaseAfterScrollIdle(scrollParent);
            }

            Invalidate();
            scrollParent?.Invalidate(true);
        }

        /// <summary>
        /// Converts through screen coordinates; any failure returns the point unchanged.
        /// </summary>
        private Point StripPointToScrollParentClient(ScrollableControl scrollParent, Point stripPoint)
        {
            if (scrollParent == null)
                return stripPoint;
            try
            {
                return scrollParent.PointToClient(PointToScreen(stripPoint));
            }
            catch
            {
                return stripPoint;
            }
        }

        /// <summary>
        /// Called from the host's scroll event. It refreshes the logical offset, but only user
        /// scrolls raise VisiblePageChanged, schedule a rebase and update the bar. The strip's own
        /// writes, rebases and programmatic scrolls do none of these.
        /// </summary>
        public void NotifyParentScrolled(ScrollableControl scrollParent)
        {
            if (scrollParent == null)
                return;

            SyncLogicalFromProjection(scrollParent);

            if (_isApplyingProjectionScroll || _suspendVisiblePageEvents)
                return;

            if (_scrollPhase == ContinuousScrollPhase.ProgrammaticScroll
                || _scrollPhase == ContinuousScrollPhase.Rebasing
                || _scrollPhase == ContinuousScrollPhase.Animating)
                return;

            NotifyVisiblePageChanged(scrollParent);
            ScheduleRebaseAfterScrollIdle(scrollParent);
            SyncDocumentWideScrollBarFromState();
        }

        private void NotifyVisiblePageChanged(ScrollableControl scrollParent)
        {
            if (scrollParent == null)
                return;
            VisiblePageChanged?.Invoke(this, EventArgs.Empty);
            BumpRasterPreloadSchedule(scrollParent);
        }

        /// <summary>
        /// Each timer is stopped and its handler removed before disposal; the editor font is
        /// released and the document-wide bar detached.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _flashTimer != null)
            {
                try
                {
                    _flashTimer.Stop();
                    _flashTimer.Tick -= StripFlashTimer_Tick;
                    _flashTimer.Dispose();
                }
                catch
                {
                    // ignore
                }
                _flashTimer = null;
            }

            if (disposing && _rasterPreloadDebounceTimer != null)
            {
                try
                {
                    _rasterPreloadDebounceTimer.Stop();
                    _rasterPreloadDebounceTimer.Tick -= RasterPreloadDebounceTimer_Tick;
                    _rasterPreloadDebounceTimer.Dispose();
                }
                catch
                {
                    /* ignore */
                }
                _rasterPreloadDebounceTimer = null;
            }

            if (disposing && _rebaseIdleTimer != null)
            {
                try
                {
                    _rebaseIdleTimer.Stop();
                    _rebaseIdleTimer.Tick -= RebaseIdleTimer_Tick;
                    _rebaseIdleTimer.Dispose();
                }
                catch
                {
                    /* ignore */
                }
                _rebaseIdleTimer = null;
            }

            if (disposing)
            {
                try { _inlineNoteEditorFont?.Dispose(); }
                catch { /* ignore */ }
                _inlineNoteEditorFont = null;
                DetachDocumentWideScrollBar();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// While a note is being edited, a non-right click inside it returns focus to the editor,
        /// and any other click commits the edit and carries on. In selection mode, a left or right
        /// press over a page starts a selection in that page's image pixels.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (IsInlineNoteEditing)
            {
                Rectangle editorClientRect = PageImageRectToClientRect(_inlineNoteHighlight.Page, _inlineNoteDraftRect);
                if (e.Button == MouseButtons.Right || !editorClientRect.Contains(e.Location))
                    CompleteInlineNoteEdit(commit: true);
                else
                {
                    _inlineNoteEditor?.Focus();
                    return;
                }
            }

            base.OnMouseDown(e);
            if (!_viewerState.SelectionModeEnabled)
                return;
            if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right)
                return;

            int pg;
            Point pt;
            if (!TryClientPointToPageImage(e.Location, out pg, out pt))
                return;

            _selectionPage = pg;
            _viewerState.StartSelection(pt);
            Cursor = Cursors.Cross;
        }

        /// <summary>
        /// While selecting over another page, the end point is clamped to the start page: its top
        /// row when above, its bottom row when below, with x kept within the page width. Points off
        /// every page leave the selection unchanged but still repaint.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_viewerState.IsSelecting)
                return;

            int pg;
            Point pt;
            if (TryClientPointToPageImage(e.Location, out pg, out pt))
            {
                if (pg != _selectionPage)
                {
                    Size szOrig = PageLogicalPixelSize(_selectionPage);
                    if (szOrig.Width > 0 && szOrig.Height > 0)
                    {
                        int x = Math.Max(0, Math.Min(szOrig.Width - 1, pt.X));
                        int y = pt.Y < 0 ? 0 : Math.Min(szOrig.Height - 1, pt.Y);
                        if (pg < _selectionPage)
                            y = 0;
                        else
                            y = szOrig.Height - 1;
                        _viewerState.UpdateSelection(new Point(x, y));
                        _documentManager?.QueueContinuousStripPdfPageRenderIfNeeded(_document, _selectionPage, this);
                    }
                }
                else
                    _viewerState.UpdateSelection(pt);
            }

            Invalidate();
        }

        /// <summary>
        /// The final point counts only if it is on the starting page. The rectangle is clipped to
        /// the page, and the event fires only for a non-empty result; the selection is reset either
        /// way.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_viewerState.IsSelecting)
                return;

            int pg;
            Point pt;
            if (TryClientPointToPageImage(e.Location, out pg, out pt) && pg == _selectionPage)
                _viewerState.UpdateSelection(pt);

            _viewerState.IsSelecting = false;
            Cursor = Cursors.Default;

            Rectangle raw = _viewerState.SelectionRect;
            Size szPage = PageLogicalPixelSize(_selectionPage);
            if (szPage.Width > 0 && szPage.Height > 0 && raw.Width > 0 && raw.Height > 0)
            {
                Rectangle clamp = raw;
                // Example: on a 1,200x1,600 page, a raw 300x300 rectangle at 1,100,1,500 clips to
                // 100x100.
                clamp.Intersect(new Rectangle(Point.Empty, szPage));
                if (clamp.Width > 0 && clamp.Height > 0)
                    ContinuousSelectionCompleted?.Invoke(this, new ContinuousSelectionEventArgs(_selectionPage, clamp, _snipEndpoint));
            }

            _documentManager?.QueueContinuousStripPdfPageRenderIfNeeded(_document, _selectionPage, this);
            _viewerState.ResetSelection();
            Invalidate();
        }

        public void RefreshAfterHighlightChange()
        {
            Invalidate();
        }

        /// <summary>
        /// Sets the owner's phase on construction and restores the phase seen at that moment on the
        /// first Dispose; later Dispose calls do nothing.
        /// </summary>
        private sealed class ScrollPhaseScope : IDisposable
        {
            private readonly ContinuousPageStripPanel _owner;
            private readonly ContinuousScrollPhase _previous;
            private bool _disposed;

            public ScrollPhaseScope(ContinuousPageStripPanel owner, ContinuousScrollPhase next)
            {
                _owner = owner;
                _previous = owner._scrollPhase;
                owner._scrollPhase = next;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _owner._scrollPhase = _previous;
            }
        }

        /// <summary>
        /// Stops redraw for a control that has a handle. On Dispose it re-enables redraw and
        /// invalidates the control and its children, so the final state paints once. Controls
        /// without handles are left alone.
        /// </summary>
        private sealed class RedrawScope : IDisposable
        {
            private readonly Control _control;
            private bool _disposed;

            public RedrawScope(Control control)
            {
                _control = control;
                if (_control == null || !_control.IsHandleCreated)
                    return;
                SendMessage(_control.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                if (_control == null || _control.IsDisposed || !_control.IsHandleCreated)
                    return;
                SendMessage(_control.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
                _control.Invalidate(true);
            }
        }
    }
}
